/*
 * Checks a PC-98 emulator launcher that rewrites the emulator's ini before starting it, first by
 * running it in a scratch folder and then by calling its SetKey and RemoveKey line helpers
 * directly.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

public class Pc98LauncherTests
{
    [Fact]
    public void SetsTheIniAndStartsTheEmulator()
    {
        string dir = Exe.TempDir(), ini = Path.Combine(dir, "np21x64w.ini");
        Exe.CopyTo(dir, "Pc98Launcher.exe");
        Exe.CopyTo(dir, "np21x64w.exe");
        File.WriteAllLines(ini, new[] { "[NekoProject21]", "pc_model=VX", "hdd1file=old.hdi", "fontfile=f.ttf", "FDD1FILE=a.d88", "keep=1", "[NP2 tool]", "tool=1" });
        File.WriteAllText(Path.Combine(dir, "a.hdi"), "");
        File.WriteAllText(Path.Combine(dir, "b.hdi"), "");
        // The test takes the first hdi in the directory's own listing order instead of assuming
        // a.hdi.
        string first = Path.GetFileName(Directory.GetFiles(dir, "*.hdi")[0]);

        Exe.Finish(Exe.Start(dir, "Pc98Launcher.exe", Exe.TempDir()));

        Assert.Equal("started in " + dir + "\nHDD1FILE=" + first + "\n", Exe.WaitFor(Path.Combine(dir, "started.txt")));
        // Only the [NekoProject21] section changes: the disk keys are set, fontfile is removed,
        // and the missing keys are appended to the end of that section, before [NP2 tool].
        Assert.Equal(new[] { "[NekoProject21]", "pc_model=VX", "HDD1FILE=" + first, "FDD1FILE=", "keep=1", "use_hdrv=true", "STATSAVE=true", "HDD2FILE=", "[NP2 tool]", "tool=1" },
                     File.ReadAllLines(ini));
    }

    [Fact]
    public void WithoutTheEmulatorOnlyTellsTheUser()
    {
        string dir = Exe.TempDir();
        Exe.CopyTo(dir, "Pc98Launcher.exe");

        var p = Exe.Start(dir, "Pc98Launcher.exe", Exe.TempDir());
        Exe.Click("OK");
        Exe.Finish(p);

        // Without the emulator, no ini or other file is created.
        Assert.Equal(new[] { "Pc98Launcher.exe" }, Directory.GetFiles(dir).Select(Path.GetFileName));
    }

    [Fact]
    public void SetKeyReplacesTheFirstMatchOrAppendsAndRemoveKeyDropsEveryMatch()
    {
        // Keys match in any case but only as the whole name before '=': myfontfile survives, only
        // the first use_hdrv is replaced, and the absent STATSAVE is appended.
        var lines = new List<string> { "[A]", "Use_Hdrv=false", "use_hdrv=old", "fontfile=a", "x=1", "FONTFILE=b", "myfontfile=c" };
        Exe.Call("Pc98Launcher.exe", "Pc98Launcher", "SetKey", lines, "use_hdrv", "true");
        Exe.Call("Pc98Launcher.exe", "Pc98Launcher", "SetKey", lines, "STATSAVE", "true");
        Exe.Call("Pc98Launcher.exe", "Pc98Launcher", "RemoveKey", lines, "fontfile");
        Assert.Equal(new[] { "[A]", "use_hdrv=true", "use_hdrv=old", "x=1", "myfontfile=c", "STATSAVE=true" }, lines);
    }
}
