/*
 * Uninstalls MiniTogo for the current user after a Yes/No confirmation by removing the desktop
 * shortcut, the Start-menu folder, the per-user uninstall entry and the Software\Classes\minitogo
 * key. Each removal ignores its own errors so the later steps still run. It then shows a notice
 * and starts a hidden cmd.exe that deletes the install folder, which holds this running
 * executable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class MiniTogoUninstall
{
    private static void DeleteShortcut(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
        }
    }

    [STAThread]
    private static int Main()
    {
        Application.EnableVisualStyles();
        DialogResult answer = MessageBox.Show(
            "确定卸载 MiniTogo？\n\n账号登录、设备凭证和本地游戏资料会保留，重新安装后可继续使用。",
            "卸载 MiniTogo",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);
        if (answer != DialogResult.Yes) return 0;

        // Trimming the trailing separator makes the quoted path passed to rmdir end at the folder
        // name.
        string installDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        DeleteShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "MiniTogo.lnk"));
        string programsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "MiniTogo");
        try
        {
            if (Directory.Exists(programsDir)) Directory.Delete(programsDir, true);
        }
        catch
        {
        }
        try
        {
            // Passing false means a missing key is not treated as an error.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\MiniTogo", false);
        }
        catch
        {
        }
        try
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\minitogo", false);
        }
        catch
        {
        }

        MessageBox.Show("MiniTogo 已卸载，本地账号和游戏资料仍然保留。", "MiniTogo", MessageBoxButtons.OK, MessageBoxIcon.Information);

        // The ping makes a delay of about two seconds, so Main can return and this process can
        // release its files before rmdir removes the folder without prompting.
        string arguments = "/c ping 127.0.0.1 -n 3 > nul & rmdir /s /q \"" + installDir + "\"";
        ProcessStartInfo startInfo = new ProcessStartInfo("cmd.exe", arguments);
        startInfo.CreateNoWindow = true;
        startInfo.WindowStyle = ProcessWindowStyle.Hidden;
        Process.Start(startInfo);
        return 0;
    }
}
