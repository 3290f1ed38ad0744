/*
 * Installs a packaged application for the current user, either through a form that collects a
 * target folder and a desktop-shortcut choice, or through a silent command-line path driven by
 * switches. Both paths end in InstallerCore.Install. It refuses to run while the application is
 * running, writes the embedded zip resource to a fresh temp folder and extracts it there. It then
 * copies the extracted tree over the target and creates shortcuts plus per-user registry entries
 * for uninstalling and for a URL protocol. The temp folder is removed afterwards whether the
 * install succeeded or not.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MiniTogoSetup {
  static class InstallerCore {
    /// <summary>
    /// Per-user location under LocalApplicationData\Programs; both the form's prefilled path and
    /// silent mode without /target= use it.
    /// </summary>
    public static string DefaultTarget {
      get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "MiniTogo"); }
    }

    /// <summary>
    /// Each destination path is built by cutting the source prefix off the enumerated path; for
    /// example, source C:\t\payload and file C:\t\payload\bin\a.dll give "\bin\a.dll", trimmed to
    /// "bin\a.dll" and joined to target. Existing files are overwritten, and files already in
    /// target that are not in the payload are left in place.
    /// </summary>
    static void CopyDirectory(string source, string target) {
      Directory.CreateDirectory(target);
      // Directories are created in a first pass so that empty folders in the payload are
      // reproduced too.
      foreach (string directory in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
        Directory.CreateDirectory(Path.Combine(target, directory.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar)));
      foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories)) {
        string destination = Path.Combine(target, file.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(destination));
        File.Copy(file, destination, true);
      }
    }

    /// <summary>
    /// The shell object is late-bound through its ProgID and dynamic, so no interop assembly is
    /// referenced. The shortcut exists only in memory until Save is called.
    /// </summary>
    static void CreateShortcut(string shortcutPath, string targetPath, string workingDirectory) {
      // The Start Menu path includes an application subfolder that may not exist yet.
      Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath));
      Type shellType = Type.GetTypeFromProgID("WScript.Shell");
      dynamic shell = Activator.CreateInstance(shellType);
      dynamic shortcut = shell.CreateShortcut(shortcutPath);
      shortcut.TargetPath = targetPath;
      shortcut.WorkingDirectory = workingDirectory;
      shortcut.Description = "MiniTogo 游戏创作工作台";
      // ",0" selects the first icon resource inside the executable.
      shortcut.IconLocation = targetPath + ",0";
      shortcut.Save();
    }

    /// <summary>
    /// The shortcuts are written first, then the uninstall entry, then the URL protocol keys, all
    /// under the current user.
    /// </summary>
    static void RegisterApplication(string target, bool desktopShortcut) {
      string exe = Path.Combine(target, "MiniTogo.exe");
      string uninstaller = Path.Combine(target, "MiniTogoUninstall.exe");
      string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "MiniTogo", "MiniTogo.lnk");
      CreateShortcut(startMenu, exe, target);

      string desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "MiniTogo.lnk");
      // Unchecking the option on a reinstall deletes a desktop shortcut left by an earlier run, so
      // the result matches the current choice.
      if (desktopShortcut) CreateShortcut(desktop, exe, target);
      else if (File.Exists(desktop)) File.Delete(desktop);

      using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\MiniTogo")) {
        key.SetValue("DisplayName", "MiniTogo");
        key.SetValue("DisplayVersion", "2026.07.18.2");
        key.SetValue("Publisher", "MiniTogo");
        key.SetValue("DisplayIcon", exe);
        key.SetValue("InstallLocation", target);
        // The uninstaller path is quoted so that an install folder containing spaces still
        // resolves as one path.
        key.SetValue("UninstallString", "\"" + uninstaller + "\"");
        // The DWORD value 1 for NoModify and NoRepair hides those actions in the
        // installed-programs list.
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
      }

      using (RegistryKey root = Registry.CurrentUser.CreateSubKey(@"Software\Classes\minitogo")) {
        root.SetValue("", "URL:MiniTogo");
        // An empty "URL Protocol" value is what marks this class key as a URL scheme handler.
        root.SetValue("URL Protocol", "");
      }
      using (RegistryKey icon = Registry.CurrentUser.CreateSubKey(@"Software\Classes\minitogo\DefaultIcon"))
        icon.SetValue("", exe + ",0");
      // "%1" receives the whole URL and is quoted so that it reaches the executable as a single
      // argument.
      using (RegistryKey command = Registry.CurrentUser.CreateSubKey(@"Software\Classes\minitogo\shell\open\command"))
        command.SetValue("", "\"" + exe + "\" \"%1\"");
    }

    /// <summary>
    /// Callers handle exceptions: the form shows the message and silent mode writes it to a log.
    /// </summary>
    public static void Install(string target, bool desktopShortcut, bool launch) {
      // The check is by process name only, so files in use are not overwritten midway.
      if (Process.GetProcessesByName("MiniTogo").Length > 0)
        throw new InvalidOperationException("请先关闭正在运行的 MiniTogo，再继续安装。");

      // The "N" format gives 32 hex digits with no dashes. Each run therefore gets its own folder,
      // and ExtractToDirectory, which fails on existing files, always writes into an empty one.
      string temp = Path.Combine(Path.GetTempPath(), "minitogo_setup_" + Guid.NewGuid().ToString("N"));
      string payload = Path.Combine(temp, "payload.zip");
      string extracted = Path.Combine(temp, "payload");
      Directory.CreateDirectory(temp);
      try {
        // The lookup returns null when no resource has exactly this name, which is turned into an
        // error here.
        using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("MiniTogoPayload")) {
          if (resource == null) throw new InvalidOperationException("安装包内容不完整。");
          using (FileStream output = File.Create(payload)) resource.CopyTo(output);
        }
        ZipFile.ExtractToDirectory(payload, extracted);
        CopyDirectory(extracted, target);
        RegisterApplication(target, desktopShortcut);
        // Launching happens only after registration, so the shortcuts and protocol already exist
        // when the app starts.
        if (launch) Process.Start(Path.Combine(target, "MiniTogo.exe"));
      } finally {
        // Cleanup errors are swallowed so that they cannot replace an install exception or turn a
        // finished install into a failure.
        try { if (Directory.Exists(temp)) Directory.Delete(temp, true); } catch { }
      }
    }
  }

  sealed class SetupForm : Form {
    readonly TextBox pathBox = new TextBox();
    readonly CheckBox desktopShortcut = new CheckBox();
    readonly Button installButton = new Button();
    readonly Button browseButton = new Button();
    readonly Label status = new Label();

    public SetupForm() {
      Text = "安装 MiniTogo";
      StartPosition = FormStartPosition.CenterScreen;
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;
      MinimizeBox = false;
      ClientSize = new Size(720, 430);
      BackColor = Color.FromArgb(247, 249, 248);
      Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

      Panel hero = new Panel { Location = new Point(0, 0), Size = new Size(720, 116), BackColor = Color.FromArgb(13, 111, 91) };
      Controls.Add(hero);
      // The banner image reuses the form icon, which was extracted from the running setup
      // executable.
      PictureBox mark = new PictureBox { Location = new Point(34, 27), Size = new Size(64, 64), SizeMode = PictureBoxSizeMode.Zoom, Image = Icon.ToBitmap() };
      hero.Controls.Add(mark);
      hero.Controls.Add(new Label { Text = "MiniTogo", ForeColor = Color.White, Font = new Font("Microsoft YaHei UI", 23F, FontStyle.Bold), AutoSize = true, Location = new Point(116, 24) });
      hero.Controls.Add(new Label { Text = "把一个游戏想法，做成真正能玩的作品", ForeColor = Color.FromArgb(220, 245, 238), Font = new Font("Microsoft YaHei UI", 10F), AutoSize = true, Location = new Point(119, 70) });

      Controls.Add(new Label { Text = "安装游戏创作工作台", Font = new Font("Microsoft YaHei UI", 15F, FontStyle.Bold), AutoSize = true, Location = new Point(34, 145) });
      Controls.Add(new Label { Text = "对话制作  ·  即时试玩  ·  分享与发布", ForeColor = Color.FromArgb(68, 82, 78), Font = new Font("Microsoft YaHei UI", 10F), AutoSize = true, Location = new Point(37, 181) });
      Controls.Add(new Label { Text = "安装位置", Font = new Font("Microsoft YaHei UI", 9F), AutoSize = true, Location = new Point(37, 230) });

      pathBox.Text = InstallerCore.DefaultTarget;
      pathBox.Location = new Point(38, 255);
      pathBox.Size = new Size(532, 30);
      pathBox.Font = new Font("Segoe UI", 10F);
      Controls.Add(pathBox);
      browseButton.Text = "浏览";
      browseButton.Location = new Point(582, 253);
      browseButton.Size = new Size(96, 34);
      browseButton.Click += Browse;
      Controls.Add(browseButton);

      desktopShortcut.Text = "在桌面创建 MiniTogo 快捷方式";
      desktopShortcut.Checked = true;
      desktopShortcut.Font = new Font("Microsoft YaHei UI", 9F);
      desktopShortcut.AutoSize = true;
      desktopShortcut.Location = new Point(38, 307);
      Controls.Add(desktopShortcut);

      status.Text = "安装会保留已有账号、设备连接和本地游戏资料。";
      status.ForeColor = Color.FromArgb(83, 96, 92);
      status.Font = new Font("Microsoft YaHei UI", 9F);
      status.AutoSize = true;
      status.Location = new Point(38, 342);
      Controls.Add(status);

      installButton.Text = "立即安装";
      installButton.Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold);
      installButton.ForeColor = Color.White;
      installButton.BackColor = Color.FromArgb(13, 132, 107);
      installButton.FlatStyle = FlatStyle.Flat;
      installButton.FlatAppearance.BorderSize = 0;
      installButton.Location = new Point(526, 367);
      installButton.Size = new Size(152, 42);
      installButton.Click += Install;
      Controls.Add(installButton);
    }

    /// <summary>
    /// The dialog starts at the currently typed path, and the box changes only when the user
    /// confirms with OK.
    /// </summary>
    void Browse(object sender, EventArgs args) {
      using (FolderBrowserDialog dialog = new FolderBrowserDialog()) {
        dialog.Description = "选择 MiniTogo 安装位置";
        dialog.SelectedPath = pathBox.Text;
        if (dialog.ShowDialog() == DialogResult.OK) pathBox.Text = dialog.SelectedPath;
      }
    }

    /// <summary>
    /// The install runs synchronously on the UI thread. Buttons are disabled and Refresh forces the
    /// status text to repaint before the window stops responding. A blank or whitespace-only path
    /// is ignored without any message.
    /// </summary>
    void Install(object sender, EventArgs args) {
      string target = pathBox.Text.Trim();
      if (target.Length == 0) return;
      installButton.Enabled = false;
      browseButton.Enabled = false;
      status.Text = "正在安装，请稍候...";
      Refresh();
      try {
        // The form always asks for the app to be launched after installing.
        InstallerCore.Install(target, desktopShortcut.Checked, true);
        status.Text = "安装完成，正在打开 MiniTogo。";
        MessageBox.Show("MiniTogo 已安装完成。\n\n登录后即可开始制作、试玩和发布游戏。", "MiniTogo", MessageBoxButtons.OK, MessageBoxIcon.Information);
        Close();
      } catch (Exception error) {
        status.Text = "安装没有完成。";
        MessageBox.Show(error.Message, "MiniTogo 安装失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        // After a failure both buttons are re-enabled so the user can change the path and retry.
        installButton.Enabled = true;
        browseButton.Enabled = true;
      }
    }
  }

  static class Program {
    /// <summary>
    /// WinForms dialogs and the COM shell object used for shortcuts need a single-threaded
    /// apartment.
    /// </summary>
    [STAThread]
    static int Main(string[] args) {
      // The other switches are read only when /silent is present; otherwise the form is shown and
      // all arguments are ignored.
      bool silent = Array.Exists(args, delegate(string item) { return item.Equals("/silent", StringComparison.OrdinalIgnoreCase); });
      if (silent) {
        string target = InstallerCore.DefaultTarget;
        bool desktop = !Array.Exists(args, delegate(string item) { return item.Equals("/nodesktop", StringComparison.OrdinalIgnoreCase); });
        bool launch = !Array.Exists(args, delegate(string item) { return item.Equals("/nolaunch", StringComparison.OrdinalIgnoreCase); });
        // The value starts after the 8-character "/target=" prefix, and surrounding quotes are
        // removed; for example, /target="D:\Apps\X" becomes D:\Apps\X. If the switch is repeated,
        // the last one wins.
        foreach (string arg in args) if (arg.StartsWith("/target=", StringComparison.OrdinalIgnoreCase)) target = arg.Substring(8).Trim('"');
        try {
          InstallerCore.Install(target, desktop, launch);
          return 0;
        } catch (Exception error) {
          // The exit code is 1 on failure, and the full exception text goes to a fixed file in the
          // temp folder, overwritten each time.
          File.WriteAllText(Path.Combine(Path.GetTempPath(), "MiniTogoSetup.error.log"), error.ToString());
          return 1;
        }
      }
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      Application.Run(new SetupForm());
      // Interactive mode returns 0 whether or not the install succeeded.
      return 0;
    }
  }
}
