/*
 * Uninstalls a folder's files, first copying itself to the temp folder and relaunching from there
 * with the install folder as its only argument. The second run checks a marker file, asks for
 * confirmation, and refuses if any process runs from the folder. It then deletes the listed files,
 * emptied subfolders, matching shortcuts and the per-user uninstall key, and shows any exception
 * as an error box.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

class Uninstaller {
  const string Product = "九域邮件工作台";
  const string RegPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RendabexMailWorkbench";
  [STAThread]
  static void Main(string[] args) {
    Application.EnableVisualStyles();
    try {
      // With no arguments this is the copy inside the install folder; running from temp lets that
      // folder, this executable included, be deleted.
      if (args.Length == 0) {
        string me = Assembly.GetExecutingAssembly().Location;
        string copy = Path.Combine(Path.GetTempPath(), "RendabexMailUninstall-" + Guid.NewGuid().ToString("N") + ".exe");
        File.Copy(me, copy);
        // Quoting keeps a folder path with spaces as one argument.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(copy, "\"" + Path.GetDirectoryName(me) + "\"") { UseShellExecute = true });
        return;
      }
      string root = Path.GetFullPath(args[0]).TrimEnd('\\');
      // Length under 4 rejects a bare drive such as "C:" after trimming.
      if (root.Length < 4 || !File.Exists(Path.Combine(root, "rendabex-mail-install.marker")) || File.ReadAllText(Path.Combine(root, "rendabex-mail-install.marker")) != "RendabexMailWorkbench-v1") throw new Exception("未找到有效的安装信息，已停止卸载。");
      if (MessageBox.Show("卸载九域邮件工作台？\n本机的会员会话、邮箱登录数据和模板将保留。", Product, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
      // A process whose module path can't be read is treated as outside the folder.
      foreach(var p in System.Diagnostics.Process.GetProcesses()) { bool inside=false; try{ inside=p.MainModule.FileName.StartsWith(root+"\\",StringComparison.OrdinalIgnoreCase);}catch{} if(inside) throw new Exception("请先关闭九域邮件工作台，再卸载。"); }
      string list=Path.Combine(root,"installed-files.txt");
      string[] files=File.ReadAllLines(list).Select(f=>Path.GetFullPath(Path.Combine(root,f))).ToArray();
      // Entries like "..\x" resolve outside root and stop the run before any deletion.
      if(files.Any(f=>!f.StartsWith(root+"\\",StringComparison.OrdinalIgnoreCase))) throw new Exception("安装文件清单无效，已停止卸载。");
      foreach(string f in files) if(File.Exists(f)) File.Delete(f);
      // Deepest folders first; each climbs upward deleting empty parents but never root itself.
      foreach(string d in files.Select(f=>Path.GetDirectoryName(f)).Distinct().OrderByDescending(f=>f.Length)) { string cur=d; while(cur.StartsWith(root+"\\",StringComparison.OrdinalIgnoreCase)&&Directory.Exists(cur)&&!Directory.EnumerateFileSystemEntries(cur).Any()) { Directory.Delete(cur); cur=Path.GetDirectoryName(cur); } }
      string[] dirs={Environment.GetFolderPath(Environment.SpecialFolder.Programs),Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)};
      foreach(string dir in dirs){ string link=Path.Combine(dir,"九域邮件工作台.lnk"); if(File.Exists(link)){ dynamic s=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")); var sc=s.CreateShortcut(link); if(string.Equals((string)sc.TargetPath,Path.Combine(root,"九域邮件工作台.exe"),StringComparison.OrdinalIgnoreCase))File.Delete(link);} }
      // The key is closed before its tree is deleted.
      using(RegistryKey key=Registry.CurrentUser.OpenSubKey(RegPath)) if(key!=null && string.Equals((string)key.GetValue("InstallLocation"),root,StringComparison.OrdinalIgnoreCase)) { key.Close(); Registry.CurrentUser.DeleteSubKeyTree(RegPath,false); }
      File.Delete(list); File.Delete(Path.Combine(root,"rendabex-mail-install.marker")); if(!Directory.EnumerateFileSystemEntries(root).Any()) Directory.Delete(root);
      MessageBox.Show("卸载完成。", Product);
    } catch(Exception ex) { MessageBox.Show(ex.Message, Product, MessageBoxButtons.OK, MessageBoxIcon.Error); }
  }
}
