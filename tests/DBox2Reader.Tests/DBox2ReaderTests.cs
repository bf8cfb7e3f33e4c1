/*
 * Tests the tray application end to end. xUnit builds a fresh instance per test, whose constructor
 * points both target settings into a new temp folder, turns both copy flags off and creates the
 * app; Dispose quits it through its menu and deletes the folder. Private fields (trayIcon, dd,
 * tgtDirForm) are read by reflection. A plugged-in key is a folder bind-mounted under the temp
 * folder, and the message loop is pumped until the detector reports that mount.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Dolinay;
using Microsoft.Win32;
using Xunit;
using Settings = DBox2Reader.Settings;

// Runs under xvfb-run as root: the tray icon needs a display, a plugged-in key is a `mount --bind`.
public class DBox2ReaderTests : IDisposable
{
    /// <summary>
    /// The Guid keeps each test's folder apart, so files left by one test never reach another.
    /// </summary>
    private readonly string tmp = Path.Combine(Path.GetTempPath(), "DBox2Reader.Tests-" + Guid.NewGuid());
    private readonly string card, tacho;
    private readonly DBox2Reader.DBox2Reader app;

    public DBox2ReaderTests()
    {
        Directory.CreateDirectory(tmp);
        card = Path.Combine(tmp, "card");
        tacho = Path.Combine(tmp, "tacho");
        Settings.Default.targetDirectoryCARD = card;
        Settings.Default.targetDirectoryTACHO = tacho;
        // Each test starts with overwriteOldData and deleteDBoxData off and turns one on where it
        // needs it.
        Settings.Default["overwriteOldData"] = false;
        Settings.Default["deleteDBoxData"] = false;
        // The Info test creates its registry key under this same name.
        Settings.Default["manufacturer"] = "DBox2Reader.Tests";
        app = new DBox2Reader.DBox2Reader();
    }

    public void Dispose()
    {
        MenuItem("DBox2Reader b&eenden").PerformClick();
        // takes the quit message that Application.Exit() posted, so the next test's loops run
        Application.DoEvents();
        // PlugIn unmounts in a finally block, so no bind mount is left under tmp when this
        // recursive delete runs.
        Directory.Delete(tmp, true);
    }

    private T Field<T>(string name)
    {
        // An unknown name gives a null FieldInfo and GetValue then throws, so these strings must
        // track the app's field names.
        return (T)typeof(DBox2Reader.DBox2Reader).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app);
    }

    private MenuItem MenuItem(string text)
    {
        // Single throws unless exactly one item matches, and the texts include the & mnemonic
        // markers.
        return Field<NotifyIcon>("trayIcon").ContextMenu.MenuItems.Cast<MenuItem>().Single(m => m.Text == text);
    }

    private static void Run(string command, string arguments)
    {
        // WaitForExit makes mount and umount finish before the caller goes on to pump or assert.
        Process.Start(new ProcessStartInfo(command, arguments) { UseShellExecute = false }).WaitForExit();
    }

    // a key folder holding the given files ("CARD/a.ddd"), each with its own name as content
    private string Key(params string[] files)
    {
        // Every call fills the same key folder, so a second call in one test would add to the
        // first key's files.
        string key = Path.Combine(tmp, "key");
        foreach (string file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(key, file)));
            File.WriteAllText(Path.Combine(key, file), file);
        }
        return key;
    }

    // mounts the key, pumps the message loop until the detector has handled it, unmounts it again
    private bool PlugIn(string key)
    {
        string mountPoint = Path.Combine(tmp, "mnt");
        Directory.CreateDirectory(mountPoint);
        bool arrived = false;
        // The detector appends a separator to each drive root, so a Linux mount point is reported
        // as the path plus "/".
        Field<DriveDetector>("dd").DeviceArrived += (s, e) => arrived |= e.Drive == mountPoint + "/";
        Run("mount", "--bind " + key + " " + mountPoint);
        try { Pump(() => arrived); }
        finally { Run("umount", mountPoint); }
        // False means no DeviceArrived for this mount point came within Pump's three seconds.
        return arrived;
    }

    // runs the message loop for at most three seconds, until done
    private static void Pump(Func<bool> done)
    {
        // The detector ticks every 1000 ms, so waiting up to three seconds in 20 ms steps leaves
        // room for about two ticks without hanging a test.
        for (Stopwatch sw = Stopwatch.StartNew(); !done() && sw.Elapsed.TotalSeconds < 3; )
        {
            Application.DoEvents();
            System.Threading.Thread.Sleep(20);
        }
    }

    [Fact]
    public void PluggedInKeyIsCopiedIntoTargetFolders()
    {
        Assert.True(PlugIn(Key("CARD/a.ddd", "TACHO/b.ddd")));

        Assert.Equal("CARD/a.ddd", File.ReadAllText(Path.Combine(card, "a.ddd")));
        Assert.Equal("TACHO/b.ddd", File.ReadAllText(Path.Combine(tacho, "b.ddd")));
        // With deleteDBoxData off, the source file stays on the key after copying.
        Assert.True(File.Exists(Path.Combine(tmp, "key", "CARD", "a.ddd")));
    }

    [Fact]
    public void KeyPluggedInAgainIsCopiedAgain()
    {
        string key = Key("CARD/a.ddd", "TACHO/b.ddd");
        Assert.True(PlugIn(key));
        // Removing the CARD folder lets the second plug-in show a fresh copy.
        Directory.Delete(card, true);
        // unplugged long enough for the detector to see it gone
        Pump(() => false);

        // During the three-second pause a tick dropped the unmounted path from the known drives,
        // so the same mount point counts as new again.
        Assert.True(PlugIn(key));
        Assert.True(File.Exists(Path.Combine(card, "a.ddd")));
    }

    [Fact]
    public void KeyWithoutTachoFolderCopiesNothing()
    {
        Assert.True(PlugIn(Key("CARD/a.ddd")));

        // With no TACHO folder on the key, not even the CARD file is copied.
        Assert.False(Directory.Exists(card));
    }

    [Fact]
    public void DeleteDBoxDataRemovesCopiedFilesFromKey()
    {
        Settings.Default["deleteDBoxData"] = true;

        Assert.True(PlugIn(Key("CARD/a.ddd", "TACHO/b.ddd")));

        Assert.True(File.Exists(Path.Combine(tacho, "b.ddd")));
        Assert.Empty(Directory.GetFiles(Path.Combine(tmp, "key"), "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void ExistingTargetFileKeepsItsContentAndKeyFileWithoutOverwriteOldData()
    {
        Settings.Default["deleteDBoxData"] = true;
        Directory.CreateDirectory(card);
        File.WriteAllText(Path.Combine(card, "a.ddd"), "old");
        Directory.CreateDirectory(tacho);
        File.WriteAllText(Path.Combine(tacho, "b.ddd"), "old");

        // Only c.ddd has no existing target file, so it alone is copied and then deleted from the
        // key.
        Assert.True(PlugIn(Key("CARD/a.ddd", "CARD/c.ddd", "TACHO/b.ddd")));

        Assert.Equal("old", File.ReadAllText(Path.Combine(card, "a.ddd")));
        Assert.True(File.Exists(Path.Combine(card, "c.ddd")));
        // a file that was not copied stays on the key
        Assert.Equal(new[] { "CARD/a.ddd", "TACHO/b.ddd" },
            Directory.GetFiles(Path.Combine(tmp, "key"), "*", SearchOption.AllDirectories).Select(File.ReadAllText).OrderBy(f => f));
    }

    [Fact]
    public void EmptyTargetFolderSettingCopiesNothingAndThrowsNothing()
    {
        // An empty TACHO setting stops the CARD copy as well.
        Settings.Default.targetDirectoryTACHO = "";

        Assert.True(PlugIn(Key("CARD/a.ddd", "TACHO/b.ddd")));

        Assert.False(File.Exists(Path.Combine(card, "a.ddd")));
    }

    [Fact]
    public void OptionenOkSetsTargetFolders()
    {
        MenuItem("&Optionen").PerformClick();
        TargetDirectoryFormInput("/data/card", "/data/tacho");
        ((Button)Field<Form>("tgtDirForm").AcceptButton).PerformClick();

        // After OK, the form is closed and disposed, not merely hidden.
        Assert.True(Field<Form>("tgtDirForm").IsDisposed);
        Assert.Equal("/data/card", Settings.Default.targetDirectoryCARD);
        Assert.Equal("/data/tacho", Settings.Default.targetDirectoryTACHO);
    }

    [Fact]
    public void OptionenClosedWithoutOkKeepsTargetFolders()
    {
        MenuItem("&Optionen").PerformClick();
        Form form = Field<Form>("tgtDirForm");
        TargetDirectoryFormInput("/data/card", "/data/tacho");
        // a second click closes the open form
        MenuItem("&Optionen").PerformClick();

        Assert.True(form.IsDisposed);
        Assert.Equal(card, Settings.Default.targetDirectoryCARD);
        Assert.Equal(tacho, Settings.Default.targetDirectoryTACHO);
    }

    private void TargetDirectoryFormInput(string cardDirectory, string tachoDirectory)
    {
        TextBox[] boxes = Field<Form>("tgtDirForm").Controls.OfType<TextBox>().ToArray();
        // The boxes come back in the order they were added, CARD first, so boxes[0] is the CARD
        // box.
        Assert.Equal(new[] { card, tacho }, boxes.Select(tb => tb.Text));
        boxes[0].Text = cardDirectory;
        boxes[1].Text = tachoDirectory;
    }

    [Fact]
    public void BeendenAfterOptionenClosedStopsCopying()
    {
        MenuItem("&Optionen").PerformClick();
        // The form is closed directly, without going through its OK button.
        Field<Form>("tgtDirForm").Close();

        MenuItem("DBox2Reader b&eenden").PerformClick();

        // After quitting, no arrival is reported and nothing is copied.
        Assert.False(PlugIn(Key("CARD/a.ddd", "TACHO/b.ddd")));
        Assert.False(Directory.Exists(card));
    }

    [Fact]
    public void InfoShowsVersionFromRegistry()
    {
        // The path joins the manufacturer set in the constructor with the application name.
        Registry.CurrentUser.CreateSubKey(@"Software\DBox2Reader.Tests\DBox2Reader").SetValue("version", "1.2.3");
        try
        {
            Assert.Equal("Info", InfoBoxCaption());
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(@"Software\DBox2Reader.Tests"); }

        // Once the key is deleted, Info shows an error box instead.
        Assert.Equal("Fehler", InfoBoxCaption());
    }

    // clicks Info and closes the message box it shows, returning the box's caption
    private string InfoBoxCaption()
    {
        string caption = null;
        // The Info click returns only after its box is closed, so this timer, which ticks inside
        // the box's message loop, closes each open form and keeps the last caption it saw.
        Timer timer = new Timer() { Interval = 200 };
        timer.Tick += (s, e) =>
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
            {
                caption = f.Text;
                f.Close();
            }
        };
        timer.Start();
        MenuItem("&Info").PerformClick();
        // Disposing right after the click stops the timer from closing forms in later steps.
        timer.Dispose();
        return caption;
    }
}
