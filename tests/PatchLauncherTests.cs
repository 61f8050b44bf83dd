using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

public class PatchLauncherTests
{
    const string Exe2 = "PatchLauncher.exe";
    const string EngineKey = "Software\\インターハート\\職務日誌";

    static object Call(string method, params object[] args)
    {
        return Exe.Call(Exe2, "Program", method, args);
    }

    static string[] Snapshot(string dir)
    {
        return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f)
            .Select(f => f + "=" + File.ReadAllText(f)).ToArray();
    }

    [Fact]
    public void UninstallRestoresTheBackupsAndASecondOneFindsNothing()
    {
        string home = Exe.TempDir(), game = Exe.TempDir(), data = Path.Combine(game, "data");
        Directory.CreateDirectory(data);
        File.WriteAllText(Path.Combine(game, "KeibiT.exe"), "cn exe");
        File.WriteAllText(Path.Combine(game, "KeibiT.exe.orig"), "original exe");
        File.WriteAllText(Path.Combine(data, "DATA.fpk"), "cn data");
        File.WriteAllText(Path.Combine(data, "DATA.fpk.orig"), "original data");
        File.WriteAllText(Path.Combine(game, "DDraw.dll"), "");
        File.WriteAllText(Path.Combine(game, "ddraw.ini"), "");
        Exe.CopyTo(game, Exe2, "卸载.exe");

        var p = Exe.Start(game, "卸载.exe", home);
        Exe.Click("Yes");
        Exe.Click("OK");
        Exe.Finish(p);

        Assert.Equal(new[] { "KeibiT.exe", "卸载.exe" }, Directory.GetFiles(game).Select(Path.GetFileName).OrderBy(f => f));
        Assert.Equal("original exe", File.ReadAllText(Path.Combine(game, "KeibiT.exe")));
        Assert.Equal(new[] { "DATA.fpk" }, Directory.GetFiles(data).Select(Path.GetFileName));
        Assert.Equal("original data", File.ReadAllText(Path.Combine(data, "DATA.fpk")));

        Exe.CopyTo(game, Exe2);
        string[] before = Snapshot(game);
        p = Exe.Start(game, Exe2, home, "-uninstall");
        Exe.Click("Yes");
        Exe.Click("OK");
        Exe.Finish(p);

        Assert.Equal(before, Snapshot(game));
        string log = File.ReadAllText(Path.Combine(home, ".local/share/GamePatch/launcher.log"));
        Assert.Contains("uninstalled ok=4 fail=0", log);
        Assert.Contains("uninstalled ok=0 fail=0", log);
    }

    [Fact]
    public void UninstallIsAskedForByArgument()
    {
        Assert.True((bool)Call("IsUninstallRequest", (object)new[] { "x", "/Uninstall" }));
        Assert.True((bool)Call("IsUninstallRequest", (object)new[] { "-uninstall" }));
        Assert.False((bool)Call("IsUninstallRequest", (object)new[] { "uninstall" }));
        Assert.False((bool)Call("IsUninstallRequest", (object)null));
    }

    [Fact]
    public void RestoreTellsRestoredNothingFoundOrFailedAndTallyCountsThem()
    {
        string game = Exe.TempDir();
        File.WriteAllText(Path.Combine(game, "a.orig"), "original");
        File.WriteAllText(Path.Combine(game, "a"), "patched");
        File.WriteAllText(Path.Combine(game, "b.orig"), "original");

        Assert.Equal(1, Call("Restore", game, "a.orig", "a"));
        Assert.Equal("original", File.ReadAllText(Path.Combine(game, "a")));
        Assert.False(File.Exists(Path.Combine(game, "a.orig")));
        Assert.Equal(0, Call("Restore", game, "a.orig", "a"));
        Assert.Equal(-1, Call("Restore", game, "b.orig", "missing/b"));
        Assert.True(File.Exists(Path.Combine(game, "b.orig")));

        object[] counts = { 0, 0, 0 };
        foreach (int ret in new[] { 1, 0, -1, 1 })
        {
            counts[0] = ret;
            Exe.Call(Exe2, "Program", "Tally", counts);
        }
        Assert.Equal(new object[] { 1, 2, 1 }, counts);
    }

    [Fact]
    public void CleanGameRegClearsOnlyASetUpDirNamingThisFolder()
    {
        string game = Exe.TempDir();
        SetEngineKey(game + "-other");
        Assert.Equal(0, Call("CleanGameReg", game));
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(EngineKey))
            Assert.Equal(game + "-other", k.GetValue("SetUpDir"));

        SetEngineKey(game + "\\");
        Assert.Equal(1, Call("CleanGameReg", game));
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(EngineKey))
            Assert.Equal(new string[0], k.GetValueNames());
    }

    static void SetEngineKey(string dir)
    {
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(EngineKey))
        {
            k.SetValue("SetUpDir", dir);
            k.SetValue("InstallType", 0);
        }
    }
}
