using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs the built programs as a user does (mono, MONO_IOMAP=all, a HOME of their own) and
// answers their dialogs with xdotool; reaches their private static members by reflection.
// The runner itself has a HOME of its own too (README), for the registry and log of those calls.
static class Exe
{
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

    public static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "t" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static void CopyTo(string dir, string exe, string name = null)
    {
        File.Copy(Path.Combine(Bin, exe), Path.Combine(dir, name ?? exe));
    }

    public static Process Start(string dir, string exe, string home, string args = "")
    {
        ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args);
        psi.UseShellExecute = false;
        psi.WorkingDirectory = dir;
        psi.EnvironmentVariables["HOME"] = home;
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        return Process.Start(psi);
    }

    public static void Finish(Process p)
    {
        Assert.True(p.WaitForExit(60000), "the program did not exit");
    }

    // Waits for a dialog's button, then clicks it.
    public static void Click(string button)
    {
        ProcessStartInfo psi = new ProcessStartInfo("timeout",
            "30 xdotool search --sync --onlyvisible --name ^" + button + "$ mousemove --window %1 5 5 click 1");
        psi.UseShellExecute = false;
        using (Process p = Process.Start(psi))
        {
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, "no dialog with " + button);
        }
    }

    // A stand-in writes the file after the launcher may have exited.
    public static string WaitFor(string file)
    {
        for (int i = 0; i < 300 && !File.Exists(file); i++) Thread.Sleep(100);
        Thread.Sleep(200);
        return File.ReadAllText(file);
    }

    public static object Call(string exe, string type, string method, params object[] args)
    {
        Type t = Assembly.LoadFrom(Path.Combine(Bin, exe)).GetType(type);
        return t.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
    }
}
