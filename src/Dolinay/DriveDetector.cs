using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace Dolinay
{
    /// <summary>
    /// Raises DeviceArrived for each drive that becomes ready. It looks at the drives once a
    /// second instead of hooking Windows' device messages, so it runs on Windows and under Mono.
    /// The timer ticks on the message loop, so handlers run on the UI thread.
    /// </summary>
    public class DriveDetector : IDisposable
    {
        public event DriveDetectorEventHandler DeviceArrived;

        private Timer timer;
        private HashSet<string> knownDrives;

        public DriveDetector()
        {
            knownDrives = readyDrives();
            timer = new Timer();
            timer.Interval = 1000;
            timer.Tick += new EventHandler(timerTick);
            timer.Start();
        }

        private static HashSet<string> readyDrives()
        {
            HashSet<string> drives = new HashSet<string>();
            foreach (DriveInfo di in DriveInfo.GetDrives())
            {
                if (di.IsReady)
                {
                    // under Mono on Linux the name has no trailing separator
                    drives.Add(di.Name.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
                }
            }
            return drives;
        }

        private void timerTick(object sender, EventArgs e)
        {
            HashSet<string> lastDrives = knownDrives;
            knownDrives = readyDrives();
            foreach (string drive in knownDrives)
            {
                if (!lastDrives.Contains(drive) && (DeviceArrived != null))
                {
                    DriveDetectorEventArgs args = new DriveDetectorEventArgs();
                    args.Drive = drive;
                    DeviceArrived(this, args);
                }
            }
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
