using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The display is shared, and keys go to the focused window, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// A folder of its own for each run: HOME, TMPDIR and the working directory point into it.
sealed class Sandbox : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "minitogo_test_" + Guid.NewGuid().ToString("N"));
    public string Home { get { return Path.Combine(Root, "home"); } }
    public string Temp { get { return Path.Combine(Root, "tmp"); } }
    public string WorkDir { get { return Path.Combine(Root, "work"); } }

    public Sandbox()
    {
        Directory.CreateDirectory(Home);
        Directory.CreateDirectory(Temp);
        Directory.CreateDirectory(WorkDir);
    }

    // The built programs are copied beside the tests.
    public static string Built(string name)
    {
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
    }

    public Process Start(string file, string arguments, string pathFirst = null)
    {
        ProcessStartInfo info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, WorkingDirectory = WorkDir };
        info.EnvironmentVariables["HOME"] = Home;
        info.EnvironmentVariables["TMPDIR"] = Temp;
        if (pathFirst != null) info.EnvironmentVariables["PATH"] = pathFirst + ":" + info.EnvironmentVariables["PATH"];
        return Process.Start(info);
    }

    public int Run(string exe, string arguments)
    {
        using (Process process = Start("mono", "\"" + exe + "\" " + arguments))
        {
            Assert.True(process.WaitForExit(60000), exe + " did not exit");
            return process.ExitCode;
        }
    }

    // Presses the keys in the first shown window whose title matches, once it shows.
    public static void Answer(string title, string keys = "Return")
    {
        using (Process xdotool = Process.Start(new ProcessStartInfo("xdotool", "search --sync --onlyvisible --name \"" + title + "\" sleep 0.5 key --delay 100 " + keys) { UseShellExecute = false }))
        {
            bool shown = xdotool.WaitForExit(30000);
            // A search left waiting would answer the next test's window.
            if (!shown) xdotool.Kill();
            Assert.True(shown, "no window " + title);
        }
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, true); } catch { }
    }
}
