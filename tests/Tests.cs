/*
 * Tests drive the Installer wizard and the Uninstaller through reflection on their private
 * members. Each test gets a fresh temporary folder, and the registry key that the wizard reads is
 * removed again in Dispose. Message boxes are answered automatically by Boxes, which also records
 * which boxes appeared. Tests run one at a time because they share that registry key and the
 * application's open forms.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// One test a job, through the code that the programs run; unpacking, shortcuts, deletion and
// --self-test need drive letters, "\\" paths or WScript.Shell, which only Windows has.
public class Tests : IDisposable {
  /// <summary>
  /// Covers static and instance non-public members, so one set of flags serves both Field and the
  /// GetMethod calls.
  /// </summary>
  const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
  /// <summary>
  /// Read from Installer itself, so the tests write and clean up the same key the wizard looks up.
  /// </summary>
  static readonly string RegPath = (string)typeof(Installer).GetField("RegPath", Private).GetValue(null);
  readonly string dir = Path.Combine(Path.GetTempPath(), "rendabex-test-" + Guid.NewGuid().ToString("N"));
  string marker => Path.Combine(dir, "rendabex-mail-install.marker");

  public Tests() { Directory.CreateDirectory(dir); }
  /// <summary>
  /// Passing false lets Dispose succeed when a test never created the key, and the recursive delete
  /// also removes any files the test wrote.
  /// </summary>
  public void Dispose() { Registry.CurrentUser.DeleteSubKeyTree(RegPath, false); Directory.Delete(dir, true); }

  static object Field(object owner, string name) { return owner.GetType().GetField(name, Private).GetValue(owner); }

  // Runs act while a timer notes each message box as its caption and number of buttons, then clicks
  // its last button: OK, or No.
  static string Boxes(Action act) {
    var seen = ""; var timer = new Timer { Interval = 200 };
    // Each modal form adds its caption and button count, e.g. "caption1;", and then its last
    // button is clicked. The ticks fire while the box's own modal loop is pumping messages.
    timer.Tick += (s, e) => { foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList()) { var buttons = box.Controls.OfType<Button>().ToList(); seen += box.Text + buttons.Count + ";"; buttons.Last().PerformClick(); } };
    // The finally block stops the timer even when act throws, so it cannot click boxes in a later
    // test.
    timer.Start(); try { act(); } finally { timer.Stop(); timer.Dispose(); }
    return seen;
  }

  [Fact]
  public void WizardTakesPreviousInstallOnlyWhileItsMarkerStays() {
    File.WriteAllText(marker, "RendabexMailWorkbench-v1");
    using (var key = Registry.CurrentUser.CreateSubKey(RegPath)) key.SetValue("InstallLocation", dir);
    using (var wizard = new Installer()) Assert.Equal(dir, ((TextBox)Field(wizard, "directory")).Text);
    File.Delete(marker);
    using (var wizard = new Installer()) Assert.Equal("", ((TextBox)Field(wizard, "directory")).Text);
  }

  [Fact]
  public void InstallRefusesFolderWithOtherFiles() {
    var user = Path.Combine(dir, "user.txt"); File.WriteAllText(user, "");
    using (var wizard = new Installer()) {
      wizard.Show(); ((TextBox)Field(wizard, "directory")).Text = dir;
      Assert.Equal("请选择安装目录1;", Boxes(((Button)Field(wizard, "install")).PerformClick));
    }
    Assert.Equal(new[] { user }, Directory.GetFileSystemEntries(dir));
  }

  [Fact]
  public void FolderRules() {
    // Invoke wraps any thrown exception in TargetInvocationException, and unwrapping it lets both
    // refusals and accepted paths be compared as strings.
    Func<string, string> validate = value => { try { return (string)typeof(Installer).GetMethod("ValidateDirectory", Private).Invoke(null, new object[] { value }); } catch (TargetInvocationException e) { return e.InnerException.Message; } };
    Assert.Equal("本机没有 D 盘，请先选择安装目录。", validate(""));
    Assert.Equal("请选择完整的安装路径。", validate("relative"));
    Assert.Equal("请为软件选择独立文件夹，不要直接安装在磁盘根目录。", validate(Path.GetPathRoot(dir)));
    Assert.Equal("请选择独立的软件文件夹。", validate(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
    Assert.Equal(dir, validate(dir));
  }

  [Fact]
  public void PayloadHoldsBothProgramsAndNoPrivateData() {
    using (var archive = new ZipArchive(typeof(Installer).Assembly.GetManifestResourceStream("payload.zip"))) {
      // Ordinal ordering keeps the expected order of the Chinese names independent of culture
      // collation.
      Assert.Equal(new[] { "九域邮件工作台.exe", "卸载九域邮件工作台.exe", "程序文件/resources/app/login.css" }, archive.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
      // Loading the entry as an assembly and finding Uninstaller shows the packed uninstaller is a
      // managed program.
      using (var entry = archive.GetEntry("卸载九域邮件工作台.exe").Open()) using (var bytes = new MemoryStream()) { entry.CopyTo(bytes); Assert.NotNull(Assembly.Load(bytes.ToArray()).GetType("Uninstaller")); }
    }
  }

  [Fact]
  public void UninstallRefusesWithoutRightMarkerAndKeepsFilesOnNo() {
    var user = Path.Combine(dir, "user.txt"); File.WriteAllText(user, "");
    Action uninstall = () => typeof(Uninstaller).GetMethod("Main", Private).Invoke(null, new object[] { new[] { dir } });
    Assert.Equal("九域邮件工作台1;", Boxes(uninstall));
    File.WriteAllText(marker, "other");
    Assert.Equal("九域邮件工作台1;", Boxes(uninstall));
    File.WriteAllText(marker, "RendabexMailWorkbench-v1");
    // Only the matching marker leads to the two-button question, and Boxes answers No, so nothing
    // is deleted.
    Assert.Equal("九域邮件工作台2;", Boxes(uninstall));
    Assert.True(File.Exists(user) && File.Exists(marker));
  }
}
