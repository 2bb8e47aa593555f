/*
 * Exercises the FocusVeil installer in two ways: as a child process run under mono with its own
 * HOME, and in-process through its entry point and SetupForm. Child runs are checked by reading
 * the registry XML that Mono writes under that HOME. In-process runs share the test's own HKCU,
 * which the static constructor confines to a dedicated HOME and each test's constructor clears of
 * the uninstall key and autostart value. Form tests reach private controls and message-box text by
 * reflection, and a timer closes the boxes so that modal calls return.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

public class SetupTests
{
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\FocusVeil";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private static readonly string[] PayloadFiles = { "FocusVeil.exe", "FocusVeilUpdater.exe", "FocusVeilRollback.exe", "VisualDesktopSemanticHelperV4.exe", "Uninstall.ps1", "LEGAL/EULA.txt", "LEGAL/TERMS_OF_SALE.txt", "LEGAL/REFUND_POLICY.txt", "LEGAL/PRIVACY_POLICY.txt", "LEGAL/SELLER_INFORMATION.txt" };
    private static readonly string Setup = "\"" + typeof(SetupForm).Assembly.Location + "\"";

    static SetupTests()
    {
        // The in-process tests write HKCU, so they run only under the HOME that tests.runsettings sets.
        string home = Environment.GetEnvironmentVariable("HOME");
        // Throwing in the static constructor makes every test of the class fail before any of them
        // touches HKCU.
        if (home != "/tmp/FocusVeilSetup.Tests.home") throw new InvalidOperationException("HOME is not the test folder: " + home);
        // Deleting the whole HOME drops registry data left from an earlier run, so the in-process
        // tests start with an empty HKCU.
        if (Directory.Exists(home)) Directory.Delete(home, true);
    }

    /// <summary>
    /// xUnit builds a new instance for each test, so this reset runs before every test.
    /// </summary>
    public SetupTests()
    {
        // The false argument keeps a missing key from throwing.
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        // CreateSubKey opens the Run key or creates it, so DeleteValue always has a key, and false
        // tolerates an absent value.
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey)) k.DeleteValue("FocusVeil", false);
    }

    private static string NewFolder()
    {
        // A random name under the temp folder gives each call a fresh, empty folder.
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    }

    /// <summary>Runs a program with HOME at the given folder, so that it sees a user of its own.</summary>
    private static int Run(string home, string file, string arguments)
    {
        // UseShellExecute must be false for the EnvironmentVariables changes to reach the child.
        ProcessStartInfo psi = new ProcessStartInfo(file, arguments) { UseShellExecute = false };
        psi.EnvironmentVariables["HOME"] = home;
        // Removing XDG_DATA_HOME lets any per-user data folder the child derives follow the new
        // HOME instead of the test's environment.
        psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
        // Waits with no timeout, so a child that never exits hangs the test.
        using (Process p = Process.Start(psi)) { p.WaitForExit(); return p.ExitCode; }
    }

    /// <summary>Reads a value that a child process wrote to HKCU; Mono keeps it as XML under the child's HOME.</summary>
    private static string ChildValue(string home, string key, string name)
    {
        // For UninstallKey this gives
        // home/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/focusveil/values.xml.
        string file = Path.Combine(home, ".mono/registry/CurrentUser", key.ToLowerInvariant().Replace('\\', '/'), "values.xml");
        // Yields null when the key file is missing or no value has that name, and otherwise the
        // text of the first match.
        return File.Exists(file) ? XDocument.Load(file).Root.Elements("value").Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).FirstOrDefault() : null;
    }

    private static string Value(string key, string name)
    {
        // Yields null both for a missing key and for a value that is not a string.
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key)) return k == null ? null : k.GetValue(name) as string;
    }

    /// <summary>
    /// Simulates an earlier install; the Run value "x" is a placeholder that later assertions
    /// expect the installer to overwrite.
    /// </summary>
    private static void Register(string dir, bool startup)
    {
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallKey)) k.SetValue("InstallLocation", dir);
        if (startup) using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey)) k.SetValue("FocusVeil", "x");
    }

    /// <summary>
    /// Calls the installer's entry point in this process, so its registry writes land in the test's
    /// HKCU; the cast needs the entry point to return int.
    /// </summary>
    private static int Main(params string[] args)
    {
        return (int)typeof(SetupForm).Assembly.EntryPoint.Invoke(null, new object[] { args });
    }

    private static T Field<T>(object o, string name)
    {
        // Only private instance fields are searched; for an unknown name GetField returns null and
        // this line throws.
        return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    private static string Quoted(string dir)
    {
        // The expected Run value is the app path in quotes, so a path with spaces stays one
        // command.
        return "\"" + Path.Combine(dir, "FocusVeil.exe") + "\"";
    }

    [Fact]
    public void VerifyPayloadFindsEveryRequiredFile()
    {
        // A fresh HOME means no registered install, so exit code 0 depends only on the payload
        // check.
        Assert.Equal(0, Run(NewFolder(), "mono", Setup + " --verify-payload"));
    }

    [Fact]
    public void SilentInstallIntoGivenFolderRegistersItWithoutAutostart()
    {
        // The folder name has a space, and the next line quotes the whole option so that it
        // arrives as one argument.
        string home = NewFolder(), dir = Path.Combine(home, "Install Dir");
        Assert.Equal(0, Run(home, "mono", Setup + " --silent \"--install-dir=" + dir + "\""));
        foreach (string file in PayloadFiles) Assert.True(File.Exists(Path.Combine(dir, file)), file);
        Assert.Equal(dir, ChildValue(home, UninstallKey, "InstallLocation"));
        Assert.Equal("1.0.3", ChildValue(home, UninstallKey, "DisplayVersion"));
        // A silent install with no autostart option leaves the Run value unset.
        Assert.Null(ChildValue(home, RunKey, "FocusVeil"));
    }

    [Fact]
    public void SilentReinstallWithoutFolderUsesRegisteredFolderAndKeepsAutostart()
    {
        string dir = NewFolder();
        Register(dir, true);
        // With no folder given, the silent install falls back to the registered InstallLocation.
        Assert.Equal(0, Main("/S"));
        Assert.True(File.Exists(Path.Combine(dir, "FocusVeil.exe")));
        // The placeholder "x" being replaced by the quoted path shows that autostart was kept and
        // rewritten for this folder.
        Assert.Equal(Quoted(dir), Value(RunKey, "FocusVeil"));
    }

    [Fact]
    public void SilentInstallIntoFolderThatCannotBeCreatedExits30()
    {
        // A file standing where a parent directory should be makes the install folder impossible
        // to create.
        string file = Path.Combine(NewFolder(), "file");
        File.WriteAllText(file, "");
        // Exit code 30 comes with no InstallLocation written.
        Assert.Equal(30, Main("--silent", "--install-dir=" + Path.Combine(file, "FocusVeil")));
        Assert.Null(Value(UninstallKey, "InstallLocation"));
    }

    [Fact]
    public void FormOffersDefaultFolderOrTheRegisteredOneWithItsAutostart()
    {
        using (SetupForm form = new SetupForm())
        {
            // With nothing registered, the form offers LocalApplicationData/Programs/FocusVeil
            // with autostart unchecked.
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "FocusVeil"), Field<TextBox>(form, "pathBox").Text);
            Assert.False(Field<CheckBox>(form, "startupBox").Checked);
        }
        string dir = NewFolder();
        Register(dir, true);
        using (SetupForm form = new SetupForm())
        {
            Assert.Equal(dir, Field<TextBox>(form, "pathBox").Text);
            Assert.True(Field<CheckBox>(form, "startupBox").Checked);
        }
    }

    [Fact]
    public void WindowInstallNeedsEulaAndFolderThenInstallsAndStartsTheApp()
    {
        // The earlier install holds a file of the user's, and the new folder is chosen inside it.
        string old = NewFolder(), dir = Path.Combine(old, "FocusVeil");
        Assert.Equal(0, Main("--silent", "--install-dir=" + old));
        File.WriteAllText(Path.Combine(old, "notes.txt"), "");
        List<string> shown = new List<string>();
        // A Forms timer ticks on the UI thread, so it keeps firing while a message box runs its
        // own modal loop.
        using (Timer closer = new Timer { Interval = 200 })
        {
            // Each message box the forms open is read and closed, which ends its MessageBox.Show.
            closer.Tick += delegate
            {
                // ToArray takes a copy before any box closes, because closing changes
                // Application.OpenForms during the loop.
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => !(f is SetupForm)).ToArray()) { shown.Add(Field<string>(box, "msgbox_text")); box.Close(); }
            };
            closer.Start();
            using (SetupForm form = new SetupForm())
            {
                form.Show();
                Button install = Field<Button>(form, "installButton");
                // The install button stays disabled until the EULA box is checked.
                Assert.False(install.Enabled);
                Field<CheckBox>(form, "eulaBox").Checked = true;
                Assert.True(install.Enabled);

                // An empty path gives exactly one message, and the registration still points at
                // the earlier folder.
                Field<TextBox>(form, "pathBox").Text = "";
                install.PerformClick();
                Assert.Equal(new[] { "请选择有效的安装目录。" }, shown);
                Assert.Equal(old, Value(UninstallKey, "InstallLocation"));

                Field<TextBox>(form, "pathBox").Text = dir;
                Field<CheckBox>(form, "startupBox").Checked = true;
                install.PerformClick();
                // The second message is the success notice, so no extra prompt appeared for moving
                // out of the old folder.
                Assert.Equal(2, shown.Count);
                Assert.StartsWith("FocusVeil 1.0.3 已安装。", shown[1]);
            }
            Assert.Equal(dir, Value(UninstallKey, "InstallLocation"));
            // Only the earlier install's own files leave its folder.
            Assert.False(Directory.Exists(Path.Combine(old, "LEGAL")));
            Assert.True(File.Exists(Path.Combine(old, "notes.txt")));
            // The same folder written with a trailing separator is no other folder.
            using (SetupForm form = new SetupForm())
            {
                form.Show();
                Field<CheckBox>(form, "eulaBox").Checked = true;
                Field<TextBox>(form, "pathBox").Text = dir + Path.DirectorySeparatorChar;
                Field<Button>(form, "installButton").PerformClick();
                // The third message is again the success notice.
                Assert.StartsWith("FocusVeil 1.0.3 已安装。", shown[2]);
            }
        }
        foreach (string file in PayloadFiles) Assert.True(File.Exists(Path.Combine(dir, file)), file);
        // Autostart was checked on the first window install, so the Run value holds the quoted new
        // path.
        Assert.Equal(Quoted(dir), Value(RunKey, "FocusVeil"));
        // Mono lists the started app as mono, so it is found by its command line; a process may end
        // while the list is read (the helper it starts exits at once here).
        string[] apps = Directory.GetDirectories("/proc").Where(p =>
        {
            // /proc cmdline separates arguments with NUL characters; replacing them with spaces
            // lets the path and --settings be matched as one string.
            try { return File.ReadAllText(p + "/cmdline").Replace('\0', ' ').Contains(Path.Combine(dir, "FocusVeil.exe") + " --settings"); }
            catch (IOException) { return false; }
        }).ToArray();
        // Two matches fit the two window installs, each of which started the app.
        Assert.Equal(2, apps.Length);
        // Each /proc entry's folder name is the process id.
        foreach (string app in apps) Process.GetProcessById(int.Parse(Path.GetFileName(app))).Kill();
    }

    [Fact]
    public void UninstallScriptRemovesTheInstallFolder()
    {
        string home = NewFolder(), dir = Path.Combine(home, "FocusVeil"), notes = Path.Combine(dir, "notes.txt");
        // Bypass lets pwsh run the installed script whatever the execution policy is.
        string uninstall = "-NoProfile -ExecutionPolicy Bypass -File \"" + Path.Combine(dir, "Uninstall.ps1") + "\"";
        // A folder that also holds the user's own files keeps them, and loses only the installer's.
        Directory.CreateDirectory(dir);
        File.WriteAllText(notes, "mine");
        Assert.Equal(0, Run(home, "mono", Setup + " --silent --install-dir=" + dir));
        Assert.Equal(0, Run(home, "pwsh", uninstall));
        // After uninstall, only the user's notes file remains.
        Assert.Equal(new[] { notes }, Directory.GetFileSystemEntries(dir));
        File.Delete(notes);
        Assert.Equal(0, Run(home, "mono", Setup + " --silent --install-dir=" + dir));
        Assert.Equal(0, Run(home, "pwsh", uninstall));
        // With no user file left, uninstall removes the folder itself.
        Assert.False(Directory.Exists(dir));
    }
}
