/*
 * Exercises a game patch launcher end to end: it starts copies of the launcher in scratch game
 * folders, or calls its Program methods one at a time, and then checks the files on disk, the
 * registry values under the current user and the launcher's log. GameFolder builds the fixture
 * every test starts from: twenty numbered data archives, DATA.fpk, Sysbmp.fpk, SETUP.EXE, and the
 * game and launcher executables. Launch tests pass their own home folder, and the log is read from
 * under it. Within a test, install, relaunch and uninstall run in order, because each step relies
 * on what the one before left behind.
 */
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

public class PatchLauncherTests
{
    const string LauncherExe = "PatchLauncher.exe";
    /// <summary>
    /// Current-user key holding CNVer, which NeedInstall compares; deleting the whole tree is how a
    /// test gives it no recorded version.
    /// </summary>
    const string RegKey = "Software\\GamePatch\\KeibiT_CN";
    /// <summary>
    /// Key holding SetUpDir and InstallType, which CleanGameReg clears.
    /// </summary>
    const string EngineKey = "Software\\インターハート\\職務日誌";

    /// <summary>
    /// Runs a named static method of the launcher's Program class and returns its boxed result, so
    /// callers cast it or compare it with boxed ints and bools.
    /// </summary>
    static object Call(string method, params object[] args)
    {
        return Exe.Call(LauncherExe, "Program", method, args);
    }

    /// <summary>
    /// Records every file under dir as path=content in sorted order, so two snapshots are equal
    /// only if nothing was added, removed or changed.
    /// </summary>
    static string[] Snapshot(string dir)
    {
        return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f)
            .Select(f => f + "=" + File.ReadAllText(f)).ToArray();
    }

    static string GameFolder()
    {
        string game = Exe.TempDir(), data = Path.Combine(game, "data");
        Directory.CreateDirectory(data);
        // Writes 2.fpk through 21.fpk; with DATA.fpk and Sysbmp.fpk that makes the 22 data files
        // the uninstall test counts.
        for (int i = 2; i < 22; i++) File.WriteAllText(Path.Combine(data, i + ".fpk"), "");
        File.WriteAllText(Path.Combine(data, "DATA.fpk"), "original data");
        File.WriteAllText(Path.Combine(data, "Sysbmp.fpk"), "");
        // SETUP.EXE is here so the first install can move it into _installer_backup.
        File.WriteAllText(Path.Combine(game, "SETUP.EXE"), "");
        Exe.CopyTo(game, "KeibiT.exe");
        Exe.CopyTo(game, LauncherExe);
        return game;
    }

    static string Read(string game, string rel)
    {
        return File.ReadAllText(Path.Combine(game, rel));
    }

    [Fact]
    public void FirstLaunchInstallsThePayloadAndStartsTheGame()
    {
        string game = GameFolder();

        // A fresh, unused home folder makes this the first launch.
        Exe.Finish(Exe.Start(game, LauncherExe, Exe.TempDir()));

        Assert.Equal("started in " + game + "\n", Exe.WaitFor(Path.Combine(game, "started.txt")));
        Assert.Equal("original data", Read(game, "data/DATA.fpk.orig"));
        // Joining the three reads checks that all of them are empty in one assertion: DATA.fpk was
        // replaced and DDraw.dll and ddraw.ini were added.
        Assert.Equal("", Read(game, "data/DATA.fpk") + Read(game, "DDraw.dll") + Read(game, "ddraw.ini"));
        Assert.True(File.Exists(Path.Combine(game, "KeibiT.exe.orig")));
        Assert.True(File.Exists(Path.Combine(game, "_installer_backup/SETUP.EXE")));
        Assert.False(File.Exists(Path.Combine(game, "SETUP.EXE")));
    }

    [Fact]
    public void LaterLaunchesOnlyStartTheGameFoundHereOrThroughCNDir()
    {
        string home = Exe.TempDir(), game = GameFolder(), other = Exe.TempDir();
        string started = Path.Combine(game, "started.txt"), ddraw = Path.Combine(game, "DDraw.dll");
        Exe.Finish(Exe.Start(game, LauncherExe, home));
        Exe.WaitFor(started);
        // Removing the marker and DDraw.dll lets the next launches show both whether they start
        // the game and whether they install anything again.
        File.Delete(started);
        File.Delete(ddraw);

        Exe.Finish(Exe.Start(game, LauncherExe, home));
        Assert.Equal("started in " + game + "\n", Exe.WaitFor(started));
        File.Delete(started);

        // A launcher copy in an unrelated folder, sharing the same home, must still find the game
        // through CNDir; DDraw.dll staying absent shows that no launch reinstalled.
        Exe.CopyTo(other, LauncherExe);
        Exe.Finish(Exe.Start(other, LauncherExe, home));
        Assert.Equal("started in " + game + "\n", Exe.WaitFor(started));
        Assert.False(File.Exists(ddraw));
    }

    [Fact]
    public void UninstallRestoresTheBackupsAndASecondOneFindsNothing()
    {
        string home = Exe.TempDir(), game = GameFolder();
        File.WriteAllText(Path.Combine(game, "KeibiT.exe.orig"), "original exe");
        File.WriteAllText(Path.Combine(game, "data/DATA.fpk.orig"), "original data");
        File.WriteAllText(Path.Combine(game, "data/DATA.fpk"), "cn data");
        File.WriteAllText(Path.Combine(game, "DDraw.dll"), "");
        File.WriteAllText(Path.Combine(game, "ddraw.ini"), "");
        // The uninstaller is the same launcher binary copied under another file name.
        Exe.CopyTo(game, LauncherExe, "卸载.exe");

        var p = Exe.Start(game, "卸载.exe", home);
        // Uninstall asks for confirmation and then reports its result, so both dialogs must be
        // dismissed before the process can finish.
        Exe.Click("Yes");
        Exe.Click("OK");
        Exe.Finish(p);

        // Only the four executables remain at the top level, and the log records this run as ok=4
        // fail=0.
        Assert.Equal(new[] { "KeibiT.exe", LauncherExe, "SETUP.EXE", "卸载.exe" }, Directory.GetFiles(game).Select(Path.GetFileName).OrderBy(f => f));
        Assert.Equal("original exe", Read(game, "KeibiT.exe"));
        Assert.Equal("original data", Read(game, "data/DATA.fpk"));
        Assert.Equal(22, Directory.GetFiles(Path.Combine(game, "data")).Length);

        Exe.CopyTo(game, LauncherExe, "UnInstall.exe");
        // The second uninstall runs on an already restored folder, so the snapshot must not change
        // and its log line counts nothing.
        string[] before = Snapshot(game);
        p = Exe.Start(game, "UnInstall.exe", home);
        Exe.Click("Yes");
        Exe.Click("OK");
        Exe.Finish(p);

        Assert.Equal(before, Snapshot(game));
        string log = Read(home, ".local/share/GamePatch/launcher.log");
        Assert.Contains("uninstalled ok=4 fail=0", log);
        Assert.Contains("uninstalled ok=0 fail=0", log);
    }

    [Fact]
    public void NeedInstallUntilTheDataIsCompleteAndCNVerMatches()
    {
        string game = GameFolder(), fpk = Path.Combine(game, "data/2.fpk");
        // With every data file present and CNVer at cn-1.0, no install is needed.
        SetCNVer("cn-1.0");
        Assert.False((bool)Call("NeedInstall", game));

        // One missing numbered archive is enough to require an install.
        File.Delete(fpk);
        Assert.True((bool)Call("NeedInstall", game));
        File.WriteAllText(fpk, "");

        // An older CNVer, and then no key at all, each require an install again.
        SetCNVer("cn-0.9");
        Assert.True((bool)Call("NeedInstall", game));
        Registry.CurrentUser.DeleteSubKeyTree(RegKey);
        Assert.True((bool)Call("NeedInstall", game));
    }

    static void SetCNVer(string ver)
    {
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegKey))
            k.SetValue("CNVer", ver);
    }

    [Fact]
    public void BackupOrigKeepsTheFirstBackupOfListedFilesOnly()
    {
        string game = GameFolder();
        Call("BackupOrig", game, "data\\DATA.fpk");
        File.WriteAllText(Path.Combine(game, "data/DATA.fpk"), "cn data");
        // The second call, made after DATA.fpk has changed, must leave the first .orig untouched.
        Call("BackupOrig", game, "data\\DATA.fpk");
        Assert.Equal("original data", Read(game, "data/DATA.fpk.orig"));

        // 2.fpk is not a file BackupOrig backs up, so no .orig appears for it.
        Call("BackupOrig", game, "data\\2.fpk");
        Assert.False(File.Exists(Path.Combine(game, "data/2.fpk.orig")));
    }

    [Fact]
    public void UninstallIsAskedForByArgument()
    {
        // The array is cast to object so it goes in as one argument instead of filling params;
        // /uninstall and -uninstall match in any case, while a bare word or null does not.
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

        // Restore returns 1 when it puts the .orig back over the target, 0 when no .orig exists,
        // and -1 when it fails, here because the target's folder is missing, leaving the .orig in
        // place.
        Assert.Equal(1, Call("Restore", game, "a.orig", "a"));
        Assert.Equal("original", File.ReadAllText(Path.Combine(game, "a")));
        Assert.False(File.Exists(Path.Combine(game, "a.orig")));
        Assert.Equal(0, Call("Restore", game, "a.orig", "a"));
        Assert.Equal(-1, Call("Restore", game, "b.orig", "missing/b"));
        Assert.True(File.Exists(Path.Combine(game, "b.orig")));

        // counts is passed as the argument array itself: slot 0 carries each result in, and the
        // two slots after it come back as success and failure counts, so 1,0,-1,1 gives two
        // successes and one failure, while 0 counts as neither.
        object[] counts = { 0, 0, 0 };
        foreach (int ret in new[] { 1, 0, -1, 1 })
        {
            counts[0] = ret;
            Call("Tally", counts);
        }
        Assert.Equal(new object[] { 1, 2, 1 }, counts);
    }

    [Fact]
    public void CleanGameRegClearsOnlyASetUpDirNamingThisFolder()
    {
        string game = Exe.TempDir();
        SetEngineKey(game + "-other");
        // A SetUpDir naming another folder, even one that starts with this folder's path, is left
        // alone, and the call returns 0.
        Assert.Equal(0, Call("CleanGameReg", game));
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(EngineKey))
            Assert.Equal(game + "-other", k.GetValue("SetUpDir"));

        // A trailing backslash still matches this folder; every value under the key, InstallType
        // included, is then removed and the call returns 1.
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
