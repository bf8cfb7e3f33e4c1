using System.Drawing;

namespace DBox2Reader.Properties
{
    /// <summary>
    /// Resources embedded in the exe. TrayIcon.ico is a blank placeholder for the tray icon's art.
    /// </summary>
    internal static class Resources
    {
        internal static Icon TrayIcon
        {
            get { return new Icon(typeof(Resources).Assembly.GetManifestResourceStream("DBox2Reader.Properties.TrayIcon.ico")); }
        }
    }
}
