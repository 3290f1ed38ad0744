using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using MiniTogoSetup;
using Xunit;

public class SetupTests
{
    static readonly string Setup = Sandbox.Built("MiniTogoSetup.exe");

    [Fact]
    public void SilentInstallCopiesThePayloadIntoTheLastTargetAndKeepsOtherFiles()
    {
        using (Sandbox box = new Sandbox())
        {
            string first = Path.Combine(box.Root, "first");
            string target = Path.Combine(box.Root, "Mini Togo");
            Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(target, "notes.txt"), "mine");

            box.Run(Setup, "/silent \"/target=\\\"" + first + "\\\"\" \"/target=" + target + "\" /nodesktop /nolaunch");

            Assert.True(File.Exists(Path.Combine(target, "MiniTogo.exe")));
            Assert.True(File.Exists(Path.Combine(target, "MiniTogoUninstall.exe")));
            Assert.Equal("mine", File.ReadAllText(Path.Combine(target, "notes.txt")));
            Assert.False(Directory.Exists(first));
        }
    }

    [Fact]
    public void SilentInstallRefusesWhileMiniTogoRuns()
    {
        using (Sandbox box = new Sandbox())
        {
            string target = Path.Combine(box.Root, "target");
            // A process whose executable is named MiniTogo, as the running application's is.
            string running = Path.Combine(box.Root, "MiniTogo");
            File.Copy("/bin/sleep", running);
            using (Process miniTogo = box.Start(running, "60"))
            {
                try
                {
                    Assert.Equal(1, box.Run(Setup, "/silent /target=" + target + " /nolaunch"));
                }
                finally
                {
                    miniTogo.Kill();
                }
            }
            Assert.Contains("请先关闭正在运行的 MiniTogo", File.ReadAllText(Path.Combine(box.Temp, "MiniTogoSetup.error.log")));
            Assert.False(Directory.Exists(target));
        }
    }

    [Fact(Timeout = 60000)]
    public async Task WindowInstallsOnlyWithAPathAndStaysUsableAfterAFailure()
    {
        using (Sandbox box = new Sandbox())
            await Task.Run(() =>
            {
                string oldDirectory = Environment.CurrentDirectory;
                Environment.CurrentDirectory = box.WorkDir;
                try
                {
                    using (SetupForm form = new SetupForm())
                    {
                        form.Show();
                        TextBox pathBox = form.Controls.OfType<TextBox>().Single();
                        Button install = form.Controls.OfType<Button>().Single(button => button.Text == "立即安装");
                        Button browse = form.Controls.OfType<Button>().Single(button => button.Text == "浏览");
                        Label status = form.Controls.OfType<Label>().Last();
                        Assert.Equal("安装 MiniTogo", form.Text);
                        Assert.Equal(InstallerCore.DefaultTarget, pathBox.Text);
                        Assert.True(form.Controls.OfType<CheckBox>().Single().Checked);

                        // 浏览: the folder picker opens on a path that does not exist yet; Personal is picked.
                        WhenShown("Browse For Folder", dialog =>
                        {
                            TreeView tree = dialog.Controls.OfType<TreeView>().Single();
                            tree.SelectedNode = tree.Nodes[0].Nodes.Cast<TreeNode>().Single(node => node.Text == "Personal");
                            dialog.Controls.OfType<Button>().Single(button => button.Text == "OK").PerformClick();
                        });
                        browse.PerformClick();
                        Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.Personal), pathBox.Text);

                        string before = status.Text;
                        pathBox.Text = "  ";
                        install.PerformClick();
                        Assert.Equal(before, status.Text);
                        Assert.True(install.Enabled && browse.Enabled);

                        // Here the install stops at the shortcut, after the copy: WScript.Shell is not to be had.
                        string target = Path.Combine(box.Root, "target");
                        pathBox.Text = target;
                        WhenShown("MiniTogo 安装失败", dialog => dialog.Controls.OfType<Button>().Single().PerformClick());
                        install.PerformClick();
                        Assert.True(File.Exists(Path.Combine(target, "MiniTogo.exe")));
                        Assert.Equal("安装没有完成。", status.Text);
                        Assert.True(install.Enabled && browse.Enabled && form.Visible);
                    }
                }
                finally
                {
                    // The disposed window's X windows go only when its messages are handled.
                    Application.DoEvents();
                    Environment.CurrentDirectory = oldDirectory;
                }
            });
    }

    // Answers a dialog of this process once it shows, from within its modal loop.
    static void WhenShown(string title, Action<Form> answer)
    {
        Timer timer = new Timer { Interval = 100 };
        timer.Tick += delegate
        {
            Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == title && form.Visible);
            if (dialog == null) return;
            timer.Dispose();
            answer(dialog);
        };
        timer.Start();
    }
}
