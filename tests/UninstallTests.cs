using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

public class UninstallTests
{
    [Fact]
    public void UninstallChangesNothingOnNoAndRemovesEverythingOnYes()
    {
        using (Sandbox box = new Sandbox())
        {
            string installDir = Path.Combine(box.Root, "Mini Togo");
            Directory.CreateDirectory(installDir);
            string uninstaller = Path.Combine(installDir, "MiniTogoUninstall.exe");
            File.Copy(Sandbox.Built("MiniTogoUninstall.exe"), uninstaller);
            // Where the uninstaller looks under Mono: the desktop in HOME, the Start-menu folder in the
            // working directory, and HKCU under HOME.
            string desktopShortcut = Path.Combine(box.Home, "Desktop", "MiniTogo.lnk");
            string startMenu = Path.Combine(box.WorkDir, "MiniTogo");
            string registry = Path.Combine(box.Home, ".mono", "registry", "CurrentUser", "software");
            string[] keys = { Path.Combine(registry, "microsoft", "windows", "currentversion", "uninstall", "minitogo"), Path.Combine(registry, "classes", "minitogo", "shell", "open", "command") };
            Directory.CreateDirectory(Path.GetDirectoryName(desktopShortcut));
            File.WriteAllText(desktopShortcut, "");
            Directory.CreateDirectory(startMenu);
            File.WriteAllText(Path.Combine(startMenu, "MiniTogo.lnk"), "");
            foreach (string key in keys) Directory.CreateDirectory(key);
            string stubs = Path.GetFullPath(Path.Combine(Sandbox.Built(""), "..", "..", "..", "..", "stubs"));

            // No (Tab moves from Yes to No).
            using (Process uninstall = box.Start("mono", "\"" + uninstaller + "\"", stubs))
            {
                Sandbox.Answer(" MiniTogo$", "Tab Return");
                Assert.True(uninstall.WaitForExit(30000));
                Assert.Equal(0, uninstall.ExitCode);
            }
            Assert.True(File.Exists(desktopShortcut) && Directory.Exists(startMenu) && Directory.Exists(keys[0]) && Directory.Exists(keys[1]) && File.Exists(uninstaller));

            // Yes, then OK on the last message.
            using (Process uninstall = box.Start("mono", "\"" + uninstaller + "\"", stubs))
            {
                Sandbox.Answer(" MiniTogo$");
                // The last message is left open past the two-second wait: the folder stays while the uninstaller runs.
                Thread.Sleep(3500);
                Assert.True(File.Exists(uninstaller));
                Sandbox.Answer("^MiniTogo$");
                Assert.True(uninstall.WaitForExit(30000));
            }
            for (int wait = 0; wait < 100 && Directory.Exists(installDir); wait++) Thread.Sleep(100);
            Assert.False(Directory.Exists(installDir));
            Assert.False(File.Exists(desktopShortcut) || Directory.Exists(startMenu) || Directory.Exists(keys[0]) || Directory.Exists(Path.Combine(registry, "classes", "minitogo")));
        }
    }
}
