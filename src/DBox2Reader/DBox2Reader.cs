using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Dolinay;

namespace DBox2Reader
{
    /// <summary>
    /// Tray-only application: no main form, the message loop is started by Application.Run()
    /// without arguments and ends only through Application.Exit().
    /// </summary>
    class DBox2Reader
    {
        // constants
        private const string APP_NAME = "DBox2Reader";

        // application members
        private System.Windows.Forms.NotifyIcon trayIcon;
        private TargetDirectoryForm tgtDirForm;
        private Dolinay.DriveDetector dd;

        /// <summary>
        /// Held in a static field for the whole run, so the named mutex stays owned and a second
        /// instance finds it taken.
        /// </summary>
        private static Mutex mutex;

        //members for displaying one single tooltip for multiple messages
        private List<string> ttList;


        // constructor
        public DBox2Reader()
        {
            // The detector is created before the tray icon exists, so a balloon raised from
            // USBInserted depends on trayIcon being assigned by then.
            AddInsertUSBHandler();

            setupTrayIcon();

            //members
            ttList = new List<string>();
            // Every message since the last device arrival is collected here and cleared at the end
            // of USBInserted.
            ttList.Clear();

        }

        /// <summary>
        /// Each call shows all collected lines as one balloon, so a new message replaces the
        /// previous tip instead of stacking a separate one.
        /// </summary>
        private void showTTBalloon(int time, string title, System.Windows.Forms.ToolTipIcon icon)
        {
            if (ttList != null)
            {
                string msg = "";
                foreach (string _msg in ttList)
                {
                    msg += _msg + "\n";
                }
                trayIcon.ShowBalloonTip(time, title, msg, icon);
            }
        }

        /// <summary>
        /// The line is kept until ttList is cleared, so later balloons for the same device still
        /// show it.
        /// </summary>
        private void addLineToBalloon(string line, int time, string title, System.Windows.Forms.ToolTipIcon icon)
        {
            if (ttList != null)
            {
                ttList.Add(line);
            }
            showTTBalloon(time, title, icon);

        }

        private void AddInsertUSBHandler()
        {
            dd = new DriveDetector();
            dd.DeviceArrived += new DriveDetectorEventHandler(USBInserted);
        }

        // check target output dirs and create if not existing
        private void checkOutputDirectories()
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(Settings.Default.targetDirectoryCARD);
                if (!di.Exists) { di.Create(); }

                di = new DirectoryInfo(Settings.Default.targetDirectoryTACHO);
                if (!di.Exists) { di.Create(); }

            }
            catch (Exception)
            {
                // Error is reported in the balloon and then rethrown; the caller aborts the whole
                // copy run for this device.
                addLineToBalloon("Fehler beim Erstellen der Zielverzeichnisse. \nBitte kontrollieren Sie den Pfad erneut!",
                    3000, "Fehler", ToolTipIcon.Error);

                //throwing out of application
                throw;
            }

        }

        #region Eventhandler
        /// <summary>
        /// Eventhandler for DriveDetector.
        /// Will copy content of CARD dir and TACHO dir into correct target directory
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void USBInserted(object sender, DriveDetectorEventArgs e)
        {
            // e.Drive is concatenated directly, so the subDir settings must fit it without an
            // extra separator.
            DirectoryInfo diCARD = new DirectoryInfo(e.Drive + Settings.Default.subDirCARD);
            DirectoryInfo diTACHO = new DirectoryInfo(e.Drive + Settings.Default.subDirTACHO);

            //check source dirs and start copy if they exist
            if ((diCARD.Exists) && (diTACHO.Exists))
            {
                // Both source folders must exist; a drive with only one of them is ignored
                // entirely.
                try
                {
                    // Any exception here, including a failed directory creation, ends the run
                    // with an error line in the balloon.
                    checkOutputDirectories();

                    // copy all files from CARD dir
                    foreach (FileInfo fi in diCARD.GetFiles())
                    {
                        bool copied = false;
                        try
                        {
                            // With overwriteOldData false, an existing target file makes CopyTo
                            // throw; that error is reported and the loop goes on.
                            fi.CopyTo(Path.Combine(Settings.Default.targetDirectoryCARD, fi.Name)
                                , Settings.Default.overwriteOldData);
                            copied = true;
                        }
                        catch (Exception)
                        {
                            addLineToBalloon("Datei [" + fi.Name + "] konnte nicht kopiert werden!", 3000,
                                                        "Fehler", ToolTipIcon.Error);
                        }

                        //delete source file from DBox2
                        try
                        {
                            // Only a file that was copied is removed from the key.
                            if (Settings.Default.deleteDBoxData && copied)
                            {
                                fi.Delete();
                            }
                        }
                        catch (Exception)
                        {
                            addLineToBalloon("Datei [" + fi.Name + "] konnte nicht gelöscht werden!", 3000,
                                                        "Fehler", ToolTipIcon.Error);
                        }

                    }

                    // Reported after the loop; a file that failed to copy has its own line above.
                    addLineToBalloon("Kopieren der CARD-Daten abgeschlossen!", 3000, "Info", ToolTipIcon.Info);

                    // copy all files from TACHO dir
                    foreach (FileInfo fi in diTACHO.GetFiles())
                    {
                        bool copied = false;
                        try
                        {
                            fi.CopyTo(Path.Combine(Settings.Default.targetDirectoryTACHO, fi.Name)
                                , Settings.Default.overwriteOldData);
                            copied = true;
                        }
                        catch (Exception)
                        {
                            addLineToBalloon("Datei [" + fi.Name + "] konnte nicht kopiert werden!", 3000,
                                                                        "Fehler", ToolTipIcon.Error);
                        }


                        //delete source file from DBox2
                        try
                        {

                            if (Settings.Default.deleteDBoxData && copied)
                            {

                                fi.Delete();
                            }
                        }
                        catch (Exception)
                        {
                            addLineToBalloon("Datei [" + fi.Name + "] konnte nicht gelöscht werden!", 3000,
                                                                        "Fehler", ToolTipIcon.Error);
                        }

                    }

                    addLineToBalloon("Kopieren der TACHO-Daten abgeschlossen!", 3000, "Info", ToolTipIcon.Info);
                }
                catch (Exception)
                {
                    addLineToBalloon("Kopieren abgebrochen!", 3000, "Fehler", ToolTipIcon.Error);
                }
            }

            // Runs whether or not the device had the expected folders, so each new device starts
            // with an empty balloon.
            ttList.Clear();
        }
        #endregion

        #region Startup
        [STAThread]
        public static void Main(string[] astrArg)
        {
            //check instances
            mutex = new Mutex(true, APP_NAME);
            // Zero timeout: a second instance does not wait and exits at once without showing
            // anything.
            if (mutex.WaitOne(0, false))
            {
                // Create application
                new DBox2Reader();

                Application.ApplicationExit += new EventHandler(Application_ApplicationExit);

                // Blocks until tiCloseApp calls Application.Exit().
                Application.Run();
            }
        }

        /// <summary>
        /// Runs only when the message loop ends through Application.Exit(), so settings are not
        /// saved if the process is killed.
        /// </summary>
        static void Application_ApplicationExit(object sender, EventArgs e)
        {
            // this must be called on exit for saving user settings (like paths to target directory!)

            Settings.Default.Save();
        }
        #endregion

        #region TrayIcon and TrayIcon EventHandler
        private void setupTrayIcon()
        {
            //setup context menu entries
            ContextMenu cMenu = new ContextMenu();
            MenuItem menuItem;
            // Menu entries appear in the order of the incrementing Index: Info, Options, Quit.
            int i = 0;


            // info menu item
            menuItem = new MenuItem();
            menuItem.Index = i++;
            menuItem.Text = "&Info";
            menuItem.Click += new EventHandler(tiInfo);
            cMenu.MenuItems.Add(menuItem);

            // target directory dialog
            menuItem = new MenuItem();
            menuItem.Index = i++;
            menuItem.Text = "&Optionen";
            menuItem.Click += new EventHandler(tiOpenTgtDirDialog);
            cMenu.MenuItems.Add(menuItem);

            // quit menu item
            menuItem = new MenuItem();
            menuItem.Index = i++;
            menuItem.Text = "DBox2Reader b&eenden";
            menuItem.Click += new EventHandler(tiCloseApp);
            cMenu.MenuItems.Add(menuItem);


            //define tray icon
            trayIcon = new NotifyIcon();
            trayIcon.Icon = global::DBox2Reader.Properties.Resources.TrayIcon;
            trayIcon.Text = "DBox2Reader: Doppelklick für Optionen";
            trayIcon.Visible = true;
            trayIcon.ContextMenu = cMenu;
            trayIcon.DoubleClick += new EventHandler(tiOpenTgtDirDialog);
        }

        /// <summary>
        /// show some info about the application
        /// eventhandler: tray icon info menu item
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tiInfo(Object sender, EventArgs e)
        {
            // Version comes from the current user's registry hive, so it is missing when installed
            // for another user.
            RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\" + Settings.Default.manufacturer + "\\"
                                                        + Settings.Default.appName);
            if (key != null)
            {
                MessageBox.Show("Version: " + key.GetValue("version"), "Info", MessageBoxButtons.OK);
                key.Close();
            }
            else { MessageBox.Show("Konnte Version nicht aus Registry auslesen.\nBitte Installation überprüfen!", "Fehler", MessageBoxButtons.OK); }
        }

        /// <summary>
        /// close application
        /// event handler: tray icon quit menu item
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tiCloseApp(Object sender, EventArgs e)
        {
            if (tgtDirForm != null) { tgtDirForm.Close(); }

            // Disposing the detector stops further DeviceArrived events before the tray icon is
            // removed.
            if (dd != null) { dd.Dispose(); }
            
            trayIcon.Dispose();

            Application.Exit();
        }
        
        /// <summary>
        /// EventHandler - opens TargetDirectoryForm (on btn click/doubleClick)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tiOpenTgtDirDialog(object sender, EventArgs e)
        {
            openTgtFormControlled();
        }

        /// <summary>
        /// Opens TargetDirectoryForm and sends it to Foreground.
        /// </summary>
        private void openTgtFormControlled()
        {
            // Acts as a toggle: a second double-click or menu click closes an open form instead of
            // focusing it.
            if ((tgtDirForm == null) || (tgtDirForm.IsDisposed))
            {
                Console.WriteLine("Opening Target Dir Form...");
                //dialog not open and can be opened

                tgtDirForm = new TargetDirectoryForm();
                tgtDirForm.Show();
            }
            else
            {
                Console.WriteLine("Closing Target Dir Form...");
                //dialog is open and can be closed
                tgtDirForm.Close();
                tgtDirForm = null;
            }
        }

        #endregion








    }
}
