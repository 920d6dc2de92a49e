/*
 * A Windows Forms installer that unpacks a zip embedded as the "payload.zip" resource into a
 * user-chosen folder, then adds Start menu and optional desktop shortcuts and a per-user uninstall
 * entry in the registry. The form's install handler validates the folder, refuses if a program is
 * running from it, runs Extract on a worker thread and finishes the shortcut and registry steps
 * back on the UI thread. A marker file written into the install folder lets a later run reuse or
 * overwrite that folder. Passing "--self-test" runs automated checks instead of showing the form.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

internal class Installer : Form {
    private const string Product = "九域邮件工作台";
    /// <summary>
    /// Lives under HKEY_CURRENT_USER, so installing needs no elevation; the constructor reads
    /// InstallLocation from here to offer the previous folder.
    /// </summary>
    private const string RegPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RendabexMailWorkbench";
    /// <summary>
    /// Extract writes this file into the folder first. A non-empty folder is accepted only when it
    /// holds this marker.
    /// </summary>
    private const string Marker = "rendabex-mail-install.marker";
    private TextBox directory = new TextBox();
    private Button browse = new Button(), install = new Button();
    private Label status = new Label();
    private ProgressBar progress = new ProgressBar();
    private CheckBox desktop = new CheckBox();
    /// <summary>
    /// True from the start of extraction until success or failure; while set, FormClosing cancels
    /// the close.
    /// </summary>
    private bool busy;

    [STAThread]
    private static void Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Any failed check in SelfTest throws out of Main, so the run ends with an unhandled
        // exception instead of writing the pass file.
        if (args.Length == 1 && args[0] == "--self-test") { SelfTest(); return; }
        Application.Run(new Installer());
    }

    /// <summary>
    /// Returns an empty string when there is no D: drive, which forces the user to browse. The
    /// constructor's status text keys on that empty value.
    /// </summary>
    private static string DefaultDirectory(bool hasD) {
        return hasD ? @"D:\九域邮件工作台" : "";
    }

    /// <summary>
    /// Returns the full path with trailing backslashes removed. Callers append "\\" for prefix
    /// tests, so a kept trailing slash would double it.
    /// </summary>
    private static string ValidateDirectory(string value) {
        if (string.IsNullOrWhiteSpace(value)) throw new Exception("本机没有 D 盘，请先选择安装目录。");
        if (!Path.IsPathRooted(value)) throw new Exception("请选择完整的安装路径。");
        var full = Path.GetFullPath(value);
        var trimmed = full.TrimEnd('\\');
        // Rejects drive roots: "D:\" trims to "D:" (length 2, below 4), while "D:\a" (length 4,
        // not the root) passes.
        if (trimmed.Length < 4 || trimmed == Path.GetPathRoot(full).TrimEnd('\\')) throw new Exception("请为软件选择独立文件夹，不要直接安装在磁盘根目录。");
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Only exact matches are refused. Subfolders of the Windows or profile folder still pass.
        if (string.Equals(trimmed, windows.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) || string.Equals(trimmed, profile.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) throw new Exception("请选择独立的软件文件夹。");
        return trimmed;
    }

    private static void SelfTest() {
        if (DefaultDirectory(true) != @"D:\九域邮件工作台" || DefaultDirectory(false) != "") throw new Exception("default directory");
        foreach (var invalid in new[] { "", @"D:\", @"C:\", "relative" }) {
            var rejected = false; try { ValidateDirectory(invalid); } catch { rejected = true; }
            if (!rejected) throw new Exception("invalid path accepted");
        }
        ValidateDirectory(@"D:\九域邮件工作台");
        using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
        using (var archive = new ZipArchive(s, ZipArchiveMode.Read)) {
            if (!archive.Entries.Any(e => e.FullName == "九域邮件工作台.exe") || !archive.Entries.Any(e => e.FullName == "卸载九域邮件工作台.exe")) throw new Exception("missing entries");
            // Fails if any entry name looks like saved login, session or cookie data.
            if (archive.Entries.Any(e => e.FullName.Contains("login-profile") || e.FullName.Contains("member-session") || e.FullName.Contains("Cookies"))) throw new Exception("private data");
        }
        var target = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".tests", "installer-extract");
        // Extract runs before the control is created, so IsHandleCreated is false and no progress
        // updates are posted.
        var probe = new Installer(); probe.Extract(target);
        probe.CreateControl(); Application.DoEvents();
        // Renders the form to a PNG beside the executable so its layout can be inspected.
        using (var b=new Bitmap(probe.Width,probe.Height)) { probe.DrawToBitmap(b,new Rectangle(0,0,probe.Width,probe.Height)); b.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"installer-preview.png")); }
        if (!File.Exists(Path.Combine(target,"程序文件","resources","app","login.css"))) throw new Exception("extract failed");
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installer-self-test.txt"), "PASS: D drive default; missing D requires selection; root and relative paths rejected; payload complete and no private login data.");
    }

    public Installer() {
        Text = "九域邮件工作台 安装向导 v3.0.7"; Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); ClientSize = new Size(640, 385); Font = new Font("Microsoft YaHei UI", 10F);
        StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; BackColor = Color.White;
        var title = new Label { Text = "安装 九域邮件工作台", Font = new Font(Font.FontFamily, 20F), AutoSize = true, Location = new Point(30, 25) }; Controls.Add(title);
        var subtitle = new Label { Text = "多账号管理 · AI 文案 · 多语言转换\n请选择安装位置，安装后可从桌面或开始菜单启动。", AutoSize = true, Location = new Point(32, 78) }; Controls.Add(subtitle);
        var label = new Label { Text = "安装目录", AutoSize = true, Location = new Point(32, 145) }; Controls.Add(label);
        // A previous InstallLocation replaces the default only if the marker file still exists
        // there, so a stale registry entry is ignored.
        directory.SetBounds(32, 175, 475, 30); directory.Text = DefaultDirectory(Directory.Exists(@"D:\")); using (var existing = Registry.CurrentUser.OpenSubKey(RegPath)) { var previous = existing!=null ? existing.GetValue("InstallLocation") as string : null; if (!string.IsNullOrWhiteSpace(previous) && File.Exists(Path.Combine(previous,Marker))) directory.Text=previous; } Controls.Add(directory);
        browse.Text = "浏览…"; browse.SetBounds(520, 174, 85, 33);
        // Starts the dialog at the current folder only when it exists. Choosing a folder clears
        // any old status message.
        browse.Click += (s,e)=>{ using (var dialog=new FolderBrowserDialog{Description="请选择或新建九域邮件工作台的安装文件夹",ShowNewFolderButton=true}) { if (Directory.Exists(directory.Text)) dialog.SelectedPath=directory.Text; if (dialog.ShowDialog(this)==DialogResult.OK) { directory.Text=dialog.SelectedPath; status.Text=""; } } }; Controls.Add(browse);
        desktop.Text = "创建桌面快捷方式"; desktop.Checked = true; desktop.SetBounds(32, 222, 300, 28); Controls.Add(desktop);
        progress.SetBounds(32, 270, 573, 16); Controls.Add(progress);
        status.SetBounds(32, 296, 573, 32); status.Text = directory.Text == "" ? "未检测到 D 盘，请点击“浏览”选择安装目录。" : "默认安装到 D 盘，也可点击“浏览”更换。"; Controls.Add(status);
        install.Text = "开始安装"; install.SetBounds(460, 337, 145, 35); install.BackColor = Color.FromArgb(36, 99, 235); install.ForeColor = Color.White; install.FlatStyle = FlatStyle.Flat; install.Click += BeginInstall; Controls.Add(install);
        FormClosing += (s,e)=>{ if(busy){ e.Cancel=true; MessageBox.Show(this,"正在安装，请稍候。",Product); } };
    }

    private async void BeginInstall(object sender, EventArgs e) {
        string target;
        try {
            target = ValidateDirectory(directory.Text);
            foreach (var process in Process.GetProcesses()) {
                var running = false;
                // Reading MainModule throws for processes this user cannot inspect. Those are
                // treated as not running from the target.
                try { running = process.MainModule.FileName.StartsWith(target + "\\", StringComparison.OrdinalIgnoreCase); } catch { }
                if (running) throw new Exception("请先关闭正在运行的九域邮件工作台，再安装。");
            }
            // A missing or empty folder is fine. A folder with other files but no marker is
            // refused, so the install never mixes with unrelated files.
            if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any() && !File.Exists(Path.Combine(target, Marker))) throw new Exception("该文件夹中已有其他文件。请新建一个空文件夹安装，避免混用。");
        } catch (Exception error) { MessageBox.Show(this, error.Message, "请选择安装目录", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        // Read now, on the UI thread, because the code after the await uses this value.
        var createDesktopShortcut = desktop.Checked;
        busy = true; install.Enabled=browse.Enabled=directory.Enabled=desktop.Enabled=false; status.Text="正在安装，请稍候…";
        try {
            // Only extraction runs on the thread pool. Shortcuts, registry writes and control
            // updates resume on the UI thread.
            await System.Threading.Tasks.Task.Run(() => Extract(target));
            CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "九域邮件工作台.lnk"), target);
            if (createDesktopShortcut) CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "九域邮件工作台.lnk"), target);
            using (var key = Registry.CurrentUser.CreateSubKey(RegPath)) {
                key.SetValue("DisplayName", Product); key.SetValue("DisplayVersion", "3.0.7"); key.SetValue("Publisher", "solteria");
                // The uninstaller path is quoted because the install folder may contain spaces.
                key.SetValue("InstallLocation", target); key.SetValue("UninstallString", "\"" + Path.Combine(target,"卸载九域邮件工作台.exe") + "\"");
                key.SetValue("DisplayIcon", Path.Combine(target, "九域邮件工作台.exe")); key.SetValue("NoModify", 1, RegistryValueKind.DWord); key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
            // The install button becomes a close button by removing BeginInstall before adding the
            // close handler, so a second click cannot reinstall.
            progress.Value = 100; status.Text = "安装完成！可从桌面或开始菜单启动。"; install.Text = "完成"; install.Click -= BeginInstall; install.Click += (s,a)=>Close(); busy=false; install.Enabled=true;
        } catch (Exception error) { busy=false; install.Enabled=browse.Enabled=directory.Enabled=desktop.Enabled=true; status.Text="安装未完成，可修正问题后重试。"; MessageBox.Show(this, error.Message, "安装失败", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    private void Extract(string target) {
        // The marker is written before any payload file, so even an interrupted extraction leaves
        // a folder recognised as this product's.
        Directory.CreateDirectory(target); File.WriteAllText(Path.Combine(target, Marker), "RendabexMailWorkbench-v1");
        using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
        using (var archive = new ZipArchive(s, ZipArchiveMode.Read)) {
            var done = 0; var copied = new System.Collections.Generic.List<string>();
            foreach (var entry in archive.Entries) {
                var file = Path.GetFullPath(Path.Combine(target, entry.FullName));
                // Resolving the combined path and checking the prefix stops entries such as "../x"
                // from writing outside the target. The check runs before the folder-entry skip, so
                // folder entries are checked too.
                if (!file.StartsWith(target + "\\", StringComparison.OrdinalIgnoreCase)) throw new Exception("安装包包含无效路径。");
                // Zip folder entries end in "/" and hold no data; their folders are created as
                // files need them.
                if (entry.FullName.EndsWith("/")) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // File.Create overwrites existing files, which is how a reinstall replaces the old
                // version.
                using (var input = entry.Open()) using (var output = File.Create(file)) input.CopyTo(output);
                copied.Add(entry.FullName);
                // Integer progress capped at 95 leaves room for the final 100. For example, with
                // 40 entries, file 20 gives 20*95/40 = 47. The count includes skipped folder
                // entries, so the bar may stop below 95. BeginInvoke moves the update to the UI
                // thread.
                var value = (++done) * 95 / archive.Entries.Count; if (IsHandleCreated) BeginInvoke((Action)(() => progress.Value = value));
            }
            // Lists only the entry names actually written, without folder entries.
            File.WriteAllLines(Path.Combine(target, "installed-files.txt"), copied);
        }
    }

    private static void CreateShortcut(string shortcut, string target) {
        Directory.CreateDirectory(Path.GetDirectoryName(shortcut));
        // Late-bound COM through the WScript.Shell ProgID. Save writes the .lnk file to the given
        // shortcut path.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        dynamic link = shell.CreateShortcut(shortcut);
        link.TargetPath = Path.Combine(target, "九域邮件工作台.exe"); link.WorkingDirectory = target; link.Description = Product; link.Save();
    }
}
