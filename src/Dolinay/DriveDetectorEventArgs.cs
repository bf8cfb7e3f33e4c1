using System;

namespace Dolinay
{
    /// <summary>
    /// Arguments of DriveDetector.DeviceArrived.
    /// </summary>
    public class DriveDetectorEventArgs : EventArgs
    {
        /// <summary>
        /// Root of the arrived drive, ending in one directory separator ("E:\", "/mnt/key/").
        /// </summary>
        public string Drive;
    }
}
