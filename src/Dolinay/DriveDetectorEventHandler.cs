/*
 * Defines the handler signature that drive-detection events, such as DeviceArrived, use.
 */
using System;
using System.Windows.Forms;

namespace Dolinay
{
    /// <summary>
    /// Handlers take e.Drive as the path prefix, as USBInserted does.
    /// </summary>
    public delegate void DriveDetectorEventHandler(Object sender,DriveDetectorEventArgs e);
}
