/*
 * Installs an application from a zip archive embedded as a manifest resource, either through a
 * Windows Forms dialog or, with a command-line switch, without any UI. Both paths run the same
 * steps in the same order: stop the product's running processes, extract the archive into the
 * target folder, write a Start menu shortcut, set or clear the per-user Run entry, write the
 * per-user uninstall key, then strip the payload files from a previous install location if it
 * differs. The uninstall key's InstallLocation value is written by each install and read at start
 * to find the previous location, which links one run to the next. A separate switch only checks
 * that the archive holds a fixed list of files and returns an exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Windows.Forms;

/// <summary>
/// The dialog holds the chosen path, the autostart choice and EULA consent. oldInstallDir is read
/// once at construction and later decides whether an old copy is stripped after installing.
/// </summary>
internal class SetupForm : Form
{
    private const string Version = "1.0.3";
    private TextBox pathBox = new TextBox();
    private CheckBox startupBox = new CheckBox();
    private CheckBox eulaBox = new CheckBox();
    private LinkLabel legalLink = new LinkLabel();
    private Button installButton = new Button();
    private Button browseButton = new Button();
    private Label status = new Label();
    /// <summary>
    /// Empty when no previous install is registered; InstallNow compares it with the new path to
    /// decide whether old files are removed.
    /// </summary>
    private string oldInstallDir = "";

    public SetupForm()
    {
        Text = "FocusVeil 安装程序";
        ClientSize = new Size(620, 390);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = true;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10F);
        // A failed icon extraction is swallowed so the form still opens with the default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        BackColor = Color.FromArgb(245, 250, 253);

        Label title = new Label();
        title.Text = "FocusVeil " + Version;
        title.Left = 28; title.Top = 24; title.Width = 360; title.Height = 34;
        title.Font = new Font("Segoe UI", 18F, FontStyle.Bold);
        title.ForeColor = Color.FromArgb(10, 31, 64);

        Label subtitle = new Label();
        subtitle.Text = "选择安装位置，并决定是否随 Windows 自动启动。";
        subtitle.Left = 30; subtitle.Top = 64; subtitle.Width = 540; subtitle.Height = 24;
        subtitle.ForeColor = Color.FromArgb(91, 111, 139);

        Label pathLabel = new Label();
        pathLabel.Text = "安装位置";
        pathLabel.Left = 30; pathLabel.Top = 108; pathLabel.Width = 100; pathLabel.Height = 24;
        pathLabel.ForeColor = Color.FromArgb(10, 31, 64);

        pathBox.SetBounds(30, 136, 455, 32);
        browseButton.Text = "浏览…";
        browseButton.SetBounds(497, 135, 90, 34);
        browseButton.Click += delegate { Browse(); };

        startupBox.Text = "开机自动启动 FocusVeil";
        startupBox.SetBounds(30, 190, 280, 28);
        eulaBox.Text = "我已阅读并同意 FocusVeil 最终用户许可协议（EULA）";
        eulaBox.SetBounds(30, 228, 430, 26);
        // Consent alone gates the install button; SetBusy repeats this test so a failed install
        // does not re-enable the button without consent.
        eulaBox.CheckedChanged += delegate { installButton.Enabled = eulaBox.Checked; };

        legalLink.Text = "查看 EULA / 销售条款 / 退款政策 / 隐私政策";
        legalLink.SetBounds(48, 257, 390, 24);
        legalLink.LinkClicked += delegate { OpenLegal(); };

        status.SetBounds(30, 290, 540, 24);
        status.ForeColor = Color.FromArgb(91, 111, 139);
        status.Text = "不会覆盖你的 FocusVeil 个人设置与许可证状态。";

        installButton.Text = "安装";
        installButton.SetBounds(430, 328, 157, 42);
        installButton.BackColor = Color.FromArgb(0, 159, 190);
        installButton.ForeColor = Color.White;
        installButton.FlatStyle = FlatStyle.Flat;
        installButton.FlatAppearance.BorderSize = 0;
        installButton.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        installButton.Click += delegate { InstallNow(); };
        // Starts disabled because the EULA box starts unchecked and CheckedChanged fires only on a
        // change.
        installButton.Enabled = false;

        Button cancel = new Button();
        cancel.Text = "取消"; cancel.Left = 328; cancel.Top = 328; cancel.Width = 90; cancel.Height = 42;
        cancel.Click += delegate { Close(); };

        Controls.AddRange(new Control[] { title, subtitle, pathLabel, pathBox, browseButton, startupBox, eulaBox, legalLink, status, installButton, cancel });
        oldInstallDir = ExistingInstallDir();
        // With no previous install the default is LocalApplicationData\Programs\FocusVeil;
        // otherwise the registered location is reused so an upgrade lands in place.
        pathBox.Text = string.IsNullOrWhiteSpace(oldInstallDir) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "FocusVeil") : oldInstallDir;
        // Fresh installs default to no autostart; upgrades keep whether the Run entry currently
        // exists.
        startupBox.Checked = string.IsNullOrWhiteSpace(oldInstallDir) ? false : StartupEnabled();
        AcceptButton = installButton;
        CancelButton = cancel;
    }

    /// <summary>
    /// Reads InstallLocation from the per-user uninstall key that RegisterInstall writes; a missing
    /// key, a non-string value or any registry error all give an empty string, so callers only test
    /// for blank.
    /// </summary>
    private static string ExistingInstallDir()
    {
        try
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\FocusVeil"))
                return k == null ? "" : k.GetValue("InstallLocation") as string ?? "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// True when the Run key has a FocusVeil value of any content; it does not check which folder
    /// that value points to.
    /// </summary>
    private static bool StartupEnabled()
    {
        try
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                return k != null && k.GetValue("FocusVeil") != null;
        }
        catch { return false; }
    }

    private void Browse()
    {
        using (FolderBrowserDialog dialog = new FolderBrowserDialog())
        {
            dialog.Description = "选择 FocusVeil 安装目录";
            dialog.SelectedPath = Directory.Exists(pathBox.Text) ? pathBox.Text : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Appends a FocusVeil subfolder unless the chosen folder already has that name:
            // picking C:\Tools gives C:\Tools\FocusVeil, while picking C:\Tools\FocusVeil keeps
            // it, since combining with an empty string leaves a trailing separator that TrimEnd
            // then removes.
            if (dialog.ShowDialog(this) == DialogResult.OK)
                pathBox.Text = Path.Combine(dialog.SelectedPath, Path.GetFileName(dialog.SelectedPath).Equals("FocusVeil", StringComparison.OrdinalIgnoreCase) ? "" : "FocusVeil").TrimEnd(Path.DirectorySeparatorChar);
        }
    }

    private void OpenLegal()
    {
        try { Process.Start(new ProcessStartInfo("https://vendor.example/legal/eula.html") { UseShellExecute = true }); } catch { }
    }

    /// <summary>
    /// Kills every process with that name and waits up to 5 seconds for each, so their files are
    /// released before Extract overwrites them; failures to enumerate or kill are ignored, so a
    /// process that survives can make a later file write fail.
    /// </summary>
    private static void StopProcess(string name)
    {
        try
        {
            foreach (Process p in Process.GetProcessesByName(name))
            {
                try { p.Kill(); p.WaitForExit(5000); } catch { }
                finally { p.Dispose(); }
            }
        }
        catch { }
    }

    private static void Extract(string appDir)
    {
        Directory.CreateDirectory(appDir);
        // The trailing separator stops the prefix check below from accepting a sibling such as
        // ...\FocusVeil2 when the target is ...\FocusVeil.
        string full = Path.GetFullPath(appDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("FocusVeil.Payload"))
        {
            // A missing resource throws; the callers turn that into an error box or exit code 30.
            if (stream == null) throw new Exception("安装资源缺失。");
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // An entry that resolves outside appDir, through ".." or a rooted name, throws
                    // here; entries extracted before it stay on disk.
                    string target = Path.GetFullPath(Path.Combine(appDir, entry.FullName));
                    if (!target.StartsWith(full, StringComparison.OrdinalIgnoreCase)) throw new Exception("安装包路径校验失败。");
                    // An empty Name means a directory entry whose FullName ends with a separator,
                    // so only the folder is created.
                    if (string.IsNullOrEmpty(entry.Name)) { Directory.CreateDirectory(target); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // FileMode.Create overwrites existing files, which is how an upgrade replaces
                    // older binaries; files not in the archive are left alone.
                    using (Stream input = entry.Open()) using (FileStream output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None)) input.CopyTo(output);
                }
        }
    }

    /// <summary>
    /// Deletes from dir only the files that the payload puts there, then the folders that this
    /// leaves empty, so that other files in a shared folder, or a new install inside it, stay.
    /// </summary>
    private static void RemovePayload(string dir)
    {
        // Gathers the folder of every entry, duplicates included, for the empty-folder pass after
        // the files are gone.
        List<string> folders = new List<string>();
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("FocusVeil.Payload"))
        using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string target = Path.Combine(dir, entry.FullName);
                if (!string.IsNullOrEmpty(entry.Name) && File.Exists(target)) File.Delete(target);
                // For a directory entry ending in a separator this records the folder itself; for
                // a file, the folder that holds it.
                folders.Add(Path.GetDirectoryName(target));
            }
        // Deepest first, so that a subfolder is gone before its parent is tried.
        folders.Sort((a, b) => b.Length.CompareTo(a.Length));
        // A folder is deleted only when empty, so foreign files or a nested new install keep it
        // alive; dir itself is in the list whenever the archive has a top-level file, and goes too
        // if nothing is left in it.
        foreach (string folder in folders)
            if (Directory.Exists(folder) && Directory.GetFileSystemEntries(folder).Length == 0) Directory.Delete(folder);
    }

    /// <summary>
    /// Writes the Start menu shortcut through the WScript.Shell COM object. If that ProgID is not
    /// registered, or the runtime has no COM at all, the step is skipped silently.
    /// </summary>
    private static void Shortcut(string appDir)
    {
        // Declared outside the try so the finally block can release whatever was created before a
        // failure.
        dynamic shell = null;
        dynamic shortcut = null;
        try
        {
            Type t;
            // Only NotImplementedException is caught; a failure later, such as in Save, propagates
            // and fails the whole install.
            try { t = Type.GetTypeFromProgID("WScript.Shell"); } catch (NotImplementedException) { return; }
            if (t == null) return;
            shell = Activator.CreateInstance(t);
            shortcut = shell.CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "FocusVeil.lnk"));
            shortcut.TargetPath = Path.Combine(appDir, "FocusVeil.exe");
            shortcut.WorkingDirectory = appDir;
            // The ",0" suffix selects the first icon stored in the executable.
            shortcut.IconLocation = Path.Combine(appDir, "FocusVeil.exe") + ",0";
            shortcut.Description = "FocusVeil";
            shortcut.Save();
        }
        finally
        {
            // The shortcut object is released before the shell that created it.
            if (shortcut != null && Marshal.IsComObject(shortcut)) Marshal.FinalReleaseComObject(shortcut);
            if (shell != null && Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
        }
    }

    /// <summary>
    /// The executable path is quoted so a folder with spaces still launches; disabling deletes the
    /// value and does not throw if it is already absent.
    /// </summary>
    private static void ConfigureStartup(string appDir, bool enabled)
    {
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
        {
            if (k == null) return;
            if (enabled) k.SetValue("FocusVeil", "\"" + Path.Combine(appDir, "FocusVeil.exe") + "\"", RegistryValueKind.String);
            else k.DeleteValue("FocusVeil", false);
        }
    }

    /// <summary>
    /// Creates or overwrites the per-user uninstall entry; InstallLocation here is what
    /// ExistingInstallDir reads on the next run. Both uninstall commands run the payload's
    /// Uninstall.ps1 through PowerShell, the quiet one with a hidden window.
    /// </summary>
    private static void RegisterInstall(string appDir)
    {
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\FocusVeil"))
        {
            if (k == null) return;
            string exe = Path.Combine(appDir, "FocusVeil.exe");
            string uninstall = Path.Combine(appDir, "Uninstall.ps1");
            k.SetValue("DisplayName", "FocusVeil");
            k.SetValue("DisplayVersion", Version);
            k.SetValue("Publisher", "FocusVeil");
            k.SetValue("InstallLocation", appDir);
            k.SetValue("DisplayIcon", exe);
            k.SetValue("URLInfoAbout", "https://vendor.example/");
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            k.SetValue("UninstallString", "powershell.exe -NoProfile -ExecutionPolicy Bypass -File \"" + uninstall + "\"");
            k.SetValue("QuietUninstallString", "powershell.exe -NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + uninstall + "\"");
        }
    }

    /// <summary>
    /// Exit codes: 32 when the path cannot be resolved, 30 for any exception during the install, 31
    /// when FocusVeil.exe is absent afterwards, 0 on success.
    /// </summary>
    internal static int InstallSilent(string requestedDir)
    {
        string oldDir = ExistingInstallDir();
        bool explicitDir = !string.IsNullOrWhiteSpace(requestedDir);
        string appDir;
        try
        {
            // Quotes and whitespace are stripped before GetFullPath, so a relative path resolves
            // against the current directory.
            appDir = explicitDir
                ? Path.GetFullPath(requestedDir.Trim().Trim('"'))
                : (string.IsNullOrWhiteSpace(oldDir) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "FocusVeil") : Path.GetFullPath(oldDir));
        }
        catch { return 32; }
        try
        {
            StopProcess("FocusVeil"); StopProcess("VisualDesktopSemanticHelperV4"); StopProcess("FocusVeilUpdater"); StopProcess("FocusVeilRollback");
            Extract(appDir);
            Shortcut(appDir);
            // Autostart stays on only for an upgrade into the registered location whose Run entry
            // exists; an explicit directory or a fresh install always clears it.
            bool startup = !explicitDir && !string.IsNullOrWhiteSpace(oldDir) && StartupEnabled();
            ConfigureStartup(appDir, startup);
            RegisterInstall(appDir);
            // The old install is removed only when no directory was requested and the resolved
            // target differs from it. Comparison is case-insensitive and ignores a trailing
            // separator. A failed delete is ignored.
            if (!explicitDir && !string.IsNullOrWhiteSpace(oldDir)) { string oldFull = Path.GetFullPath(oldDir).TrimEnd(Path.DirectorySeparatorChar), newFull = appDir.TrimEnd(Path.DirectorySeparatorChar); if (!string.Equals(oldFull, newFull, StringComparison.OrdinalIgnoreCase)) try { if (Directory.Exists(oldDir)) RemovePayload(oldDir); } catch { } }
            if (!File.Exists(Path.Combine(appDir, "FocusVeil.exe"))) return 31;
            return 0;
        }
        catch { return 30; }
    }

    /// <summary>
    /// Disables every input while busy and calls DoEvents so the status text and wait cursor paint
    /// before the blocking work that follows on the UI thread.
    /// </summary>
    private void SetBusy(bool busy, string text)
    {
        installButton.Enabled = !busy && eulaBox.Checked;
        browseButton.Enabled = !busy;
        pathBox.Enabled = !busy;
        startupBox.Enabled = !busy;
        eulaBox.Enabled = !busy;
        legalLink.Enabled = !busy;
        status.Text = text;
        UseWaitCursor = busy;
        Application.DoEvents();
    }

    private void InstallNow()
    {
        string appDir;
        try
        {
            // GetFullPath throws on an empty or malformed path, which the catch turns into the
            // warning box; the blank test is a second guard.
            appDir = Path.GetFullPath(pathBox.Text.Trim().Trim('"'));
            if (string.IsNullOrWhiteSpace(appDir)) throw new Exception();
        }
        catch { MessageBox.Show(this, "请选择有效的安装目录。", "FocusVeil", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

        try
        {
            SetBusy(true, "正在安装 FocusVeil…");
            // Same step order as InstallSilent, so both paths leave the same files and registry
            // state.
            StopProcess("FocusVeil"); StopProcess("VisualDesktopSemanticHelperV4"); StopProcess("FocusVeilUpdater"); StopProcess("FocusVeilRollback");
            Extract(appDir);
            Shortcut(appDir);
            // Unlike the silent path, the user's checkbox alone decides autostart.
            ConfigureStartup(appDir, startupBox.Checked);
            RegisterInstall(appDir);
            if (!string.IsNullOrWhiteSpace(oldInstallDir))
            {
                // The old install's files are deleted only after the new copy and registry entries
                // are written, so a failure before this point leaves them in place.
                string oldFull = Path.GetFullPath(oldInstallDir).TrimEnd(Path.DirectorySeparatorChar);
                string newFull = appDir.TrimEnd(Path.DirectorySeparatorChar);
                if (!string.Equals(oldFull, newFull, StringComparison.OrdinalIgnoreCase))
                    try { if (Directory.Exists(oldInstallDir)) RemovePayload(oldInstallDir); } catch { }
            }
            string launcher = Path.Combine(appDir, "FocusVeil.exe");
            if (!File.Exists(launcher)) throw new Exception("主程序安装失败。");
            // Starts the installed program with --settings through the shell; if the start fails,
            // the catch shows an error and re-enables the form although the files are already
            // installed.
            ProcessStartInfo psi = new ProcessStartInfo(launcher, "--settings");
            psi.WorkingDirectory = appDir;
            psi.UseShellExecute = true;
            Process.Start(psi);
            MessageBox.Show(this, "FocusVeil " + Version + " 已安装。\n\n首次使用可免费体验 7 天，也可以直接激活许可证。\n法律文件已保存到安装目录的 LEGAL 文件夹。", "FocusVeil", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Reached only on success; after a failure the form stays open so the user can retry.
            Close();
        }
        catch (Exception ex)
        {
            SetBusy(false, "安装失败。");
            MessageBox.Show(this, "安装失败：" + ex.Message, "FocusVeil", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}

internal static class Program
{
    /// <summary>
    /// Exit codes: 20 when the resource is missing, 21 when any required entry is absent, 0
    /// otherwise. Backslashes in entry names become forward slashes and case is ignored, so
    /// "legal\eula.txt" matches "LEGAL/EULA.txt".
    /// </summary>
    private static int VerifyPayload()
    {
        string[] required = new string[] { "FocusVeil.exe", "FocusVeilUpdater.exe", "FocusVeilRollback.exe", "VisualDesktopSemanticHelperV4.exe", "Uninstall.ps1", "LEGAL/EULA.txt", "LEGAL/TERMS_OF_SALE.txt", "LEGAL/REFUND_POLICY.txt", "LEGAL/PRIVACY_POLICY.txt", "LEGAL/SELLER_INFORMATION.txt" };
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("FocusVeil.Payload"))
        {
            if (stream == null) return 20;
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
                foreach (string need in required)
                {
                    bool found = false;
                    foreach (ZipArchiveEntry entry in archive.Entries)
                        if (string.Equals(entry.FullName.Replace('\\', '/'), need, StringComparison.OrdinalIgnoreCase)) { found = true; break; }
                    if (!found) return 21;
                }
        }
        return 0;
    }

    /// <summary>
    /// Windows Forms, the folder dialog and the COM shell object need a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // Honoured only as the first argument, and it skips all other handling.
        if (args != null && args.Length > 0 && string.Equals(args[0], "--verify-payload", StringComparison.OrdinalIgnoreCase)) return VerifyPayload();
        bool silent = false;
        string installDir = null;
        // Arguments may come in any order and unknown ones are ignored; --silent, --quiet and /S
        // are equivalent, and a later --install-dir= overrides an earlier one.
        if (args != null)
            foreach (string arg in args)
                if (string.Equals(arg, "--silent", StringComparison.OrdinalIgnoreCase) || string.Equals(arg, "--quiet", StringComparison.OrdinalIgnoreCase) || string.Equals(arg, "/S", StringComparison.OrdinalIgnoreCase)) silent = true;
                else if (arg.StartsWith("--install-dir=", StringComparison.OrdinalIgnoreCase)) installDir = arg.Substring("--install-dir=".Length).Trim().Trim('"');
        // Silent mode returns the install's exit code; a null installDir means the registered or
        // default location.
        if (silent) return SetupForm.InstallSilent(installDir);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new SetupForm());
        // The interactive path exits with 0 whether the user installed or cancelled.
        return 0;
    }
}
