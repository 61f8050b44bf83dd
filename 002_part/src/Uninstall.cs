/*
 * Installs a translation patch into a game folder and launches the game, or reverses the patch
 * when started as an uninstaller. Both modes first find the game folder: next to the executable,
 * from a saved registry value, or by asking the user. Install unpacks the embedded payload.zip
 * over that folder, backing up listed originals first, then writes registry settings and starts
 * the game. Uninstall restores those backups, deletes patch files and registry keys, and counts
 * each step as done, failed or not needed to build its summary. Every step logs to a file under
 * local application data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

static class Program
{
    const string GAME_EXE  = "KeibiT.exe";
    const string CN_EXE    = "KeibiT.exe";
    const string CN_VER    = "cn-1.0";
    const string REG_KEY   = @"Software\GamePatch\KeibiT_CN";
    const string ROOT_VALUE = "";
    const string FONT_FILE = "";
    const string FONT_REG  = "";

    const string TITLE = "警备员～扭曲的职务日志～ 翻译版";
    const string DATA_GLOB   = @"data\*.fpk";
    const int    DATA_COUNT  = 22;
    const string UNINSTALL_DIR = "";

    static readonly string[,] REG_DEFAULTS = new string[0, 0];

    static readonly string[] DPI_EXES = new string[] { "KeibiT.exe" };

    /// <summary>
    /// Each row pairs a backup name with the file it protects, both relative to the game folder.
    /// Install copies column 1 to column 0 before overwriting it, and Uninstall copies column 0
    /// back over column 1.
    /// </summary>
    static readonly string[,] RESTORE_ORIG = new string[,] { { "KeibiT.exe.orig", "KeibiT.exe" }, { @"data\DATA.fpk.orig", @"data\DATA.fpk" }, { @"data\Sysbmp.fpk.orig", @"data\Sysbmp.fpk" } };

    static readonly string[] UNINSTALL_FILES = new string[] { "DDraw.dll", "ddraw.ini" };

    static readonly string[] REG_MIRRORS = new string[0];

    /// <summary>
    /// File names that MoveInstallerLeftovers moves out of the game folder into _installer_backup
    /// each time the game is prepared.
    /// </summary>
    static readonly string[] INSTALLER_LEFTOVERS = new string[] { "_SETUP.DLL", "_SETUP.LIB", "_INST32I.EX_", "_ISDEL.EXE", "SETUP.EXE", "SETUP.INS", "SETUP.PKG", "AUTORUN.EXE", "AUTORUN.INF", "AUTORUN.ICO" };
    /// <summary>
    /// EngineFix and CleanGameReg decode this with Encoding.Default to form a registry path under
    /// HKCU, so the resulting text depends on the running system's default encoding.
    /// </summary>
    static readonly byte[] GAME_REG_RAW = new byte[] { 83, 111, 102, 116, 87, 97, 114, 101, 92, 131, 67, 131, 147, 131, 94, 129, 91, 131, 110, 129, 91, 131, 103, 92, 144, 69, 150, 177, 147, 250, 142, 143 };

    /// <summary>
    /// Win32 functions used to load a per-user font into the session and announce the change to
    /// running windows.
    /// </summary>
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    static extern int AddFontResourceExW(string name, uint fl, IntPtr res);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    static extern bool RemoveFontResourceExW(string name, uint fl, IntPtr res);
    [DllImport("user32.dll")]
    static extern int SendMessageTimeout(IntPtr h, uint msg, IntPtr w, IntPtr l, uint flags, uint timeout, out IntPtr res);

    /// <summary>
    /// WinForms dialogs, including FolderBrowserDialog, need a single-threaded apartment.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        // Uninstall mode returns before Run, so an uninstall never installs or launches anything.
        if (IsUninstallRequest(args)) { UninstallGuarded(); return; }
        // Any exception from Run is logged with its full text and shown to the user.
        try { Run(); }
        catch (Exception ex) { Log("EXCEPTION: " + ex); MessageBox.Show(ex.Message, TITLE, MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
    /// <summary>
    /// True when the executable's own name contains either uninstall marker, or when any argument
    /// is /uninstall or -uninstall, case ignored. Renaming a copy of the launcher is therefore
    /// enough to switch modes.
    /// </summary>
    static bool IsUninstallRequest(string[] args)
    {
        string me = Path.GetFileNameWithoutExtension(Application.ExecutablePath) ?? "";
        if (me.IndexOf("卸载", StringComparison.Ordinal) >= 0) return true;
        if (me.IndexOf("uninstall", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        if (args != null)
            foreach (string a in args)
                if (string.Equals(a, "/uninstall", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(a, "-uninstall", StringComparison.OrdinalIgnoreCase))
                    return true;
        return false;
    }

    /// <summary>
    /// Install is skipped when NeedInstall finds the patch complete, but the font, registry
    /// preparation and launch run on every start, so settings lost since the last run are written
    /// again.
    /// </summary>
    static void Run()
    {
        string game = FindGameDir();
        if (game == null) { Log("cancel"); return; }
        Log("game = " + game);
        bool needInstall = NeedInstall(game);
        Log("need install = " + needInstall);
        if (needInstall)
        {
            using (BusyForm ui = new BusyForm())
            {
                ui.Show(); ui.Set(2, "正在安装翻译版，请稍候…");
                Install(game, ui);
                ui.Hide();
            }
        }
        EnsureFont();
        Prepare(game);
        Launch(game);
    }

    /// <summary>
    /// Searches in order: the launcher's own folder, the CNDir value saved by Install, then a
    /// folder picker that repeats until the chosen folder holds GAME_EXE. Returns null only when
    /// the user cancels the picker.
    /// </summary>
    static string FindGameDir()
    {
        string app = Path.GetDirectoryName(Application.ExecutablePath);
        if (File.Exists(Path.Combine(app, GAME_EXE))) return app;

        string saved = null;
        if (REG_KEY.Length > 0)
        {
            // A missing or unreadable key leaves saved null, and the search falls through to the
            // picker.
            try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(REG_KEY)) if (k != null) saved = k.GetValue("CNDir") as string; }
            catch { }
        }
        if (!string.IsNullOrEmpty(saved) && File.Exists(Path.Combine(saved, GAME_EXE))) return saved;

        while (true)
        {
            string pick;
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = "请选择游戏目录（包含 " + GAME_EXE + " 的文件夹）";
                if (dlg.ShowDialog() != DialogResult.OK) return null;
                pick = dlg.SelectedPath;
            }
            if (File.Exists(Path.Combine(pick, GAME_EXE))) return pick;
            MessageBox.Show("这个目录里没有 " + GAME_EXE + "，请重新选择。", "路径不对",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Any doubt counts as needing install: a missing executable, a data folder with fewer than
    /// DATA_COUNT matching files, an I/O error, or a CNVer registry value that differs from CN_VER.
    /// </summary>
    static bool NeedInstall(string game)
    {
        if (!File.Exists(Path.Combine(game, CN_EXE))) return true;
        if (DATA_GLOB.Length > 0)
        {
            string sub  = DataDir();
            // With DATA_GLOB "data\*.fpk", sub is "data", so pat becomes "*.fpk" and dir becomes
            // game\data. Directory.GetFiles needs the folder and the pattern passed separately.
            string pat  = sub.Length > 0 ? DATA_GLOB.Substring(sub.Length + 1) : DATA_GLOB;
            string dir  = sub.Length > 0 ? Path.Combine(game, sub) : game;
            try { if (!Directory.Exists(dir) || Directory.GetFiles(dir, pat).Length < DATA_COUNT) return true; }
            catch { return true; }
        }
        if (REG_KEY.Length > 0)
        {
            try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(REG_KEY)) { if (k == null || (k.GetValue("CNVer") as string) != CN_VER) return true; } }
            catch { return true; }
        }
        return false;
    }

    /// <summary>
    /// Returns the text before the first backslash of DATA_GLOB, or "" when there is none or it is
    /// at index 0. For example, "data\*.fpk" gives "data".
    /// </summary>
    static string DataDir()
    {
        if (DATA_GLOB.Length == 0) return "";
        int i = DATA_GLOB.IndexOf('\\');
        return i > 0 ? DATA_GLOB.Substring(0, i) : "";
    }
    /// <summary>
    /// Per-user fonts folder under local application data, so placing the font there needs no
    /// administrator rights.
    /// </summary>
    static string FontPath()
    {
        string la = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(Path.Combine(la, @"Microsoft\Windows\Fonts"), FONT_FILE);
    }
    /// <summary>
    /// The embedded resource is copied to a temporary file first because ZipFile.OpenRead takes a
    /// path. The finally block deletes that file even if extraction throws.
    /// </summary>
    static void Install(string game, BusyForm ui)
    {
        string tmp = Path.Combine(Path.GetTempPath(), "payload_tmp.zip");
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
        {
            if (s == null) throw new Exception("程序不完整（缺少内置数据）。");
            using (FileStream f = File.Create(tmp)) s.CopyTo(f);
        }
        try
        {
            using (ZipArchive zip = ZipFile.OpenRead(tmp))
            {
                int total = zip.Entries.Count, done = 0;
                foreach (ZipArchiveEntry e in zip.Entries)
                {
                    done++;
                    // Entries ending in "/" are folders; CreateDirectory below creates folders as
                    // their files are written.
                    if (e.FullName.EndsWith("/")) continue;
                    string rel = e.FullName.Replace('/', '\\');
                    // The font entry is left to EnsureFont, which puts it in the per-user fonts
                    // folder instead of the game folder.
                    if (FONT_FILE.Length > 0 && rel.Equals(FONT_FILE, StringComparison.OrdinalIgnoreCase)) continue;
                    // Must run before File.Create, which would otherwise replace the original
                    // before it could be copied.
                    BackupOrig(game, rel);
                    string dst = Path.Combine(game, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(dst));
                    using (Stream r = e.Open()) using (FileStream w = File.Create(dst)) r.CopyTo(w);
                    // Progress is redrawn on every eighth entry and on the last one. With 40
                    // entries, entry 8 shows 5 + 8*85/40 = 22 percent and the last shows 90,
                    // leaving 94 to 100 for the steps after extraction.
                    if (done % 8 == 0 || done == total)
                        ui.Set(5 + (done * 85 / total), "正在安装翻译版…（" + done + "/" + total + "）");
                }
            }
        }
        finally { try { File.Delete(tmp); } catch { } }
        ui.Set(94, "正在安装字体…");
        EnsureFont();
        ui.Set(98, "正在写入游戏路径…");

        // CNVer is written only after every file is extracted, so a first install that stops
        // partway is not recorded and NeedInstall runs it again next start.
        if (REG_KEY.Length > 0)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(REG_KEY))
            {
                k.SetValue("CNVer", CN_VER, RegistryValueKind.String);
                k.SetValue("CNDir", game, RegistryValueKind.String);
            }
        }
        ui.Set(100, "安装完成，正在启动游戏…");
    }
    /// <summary>
    /// Only files listed in RESTORE_ORIG are backed up, and an existing backup is never
    /// overwritten, so reinstalling keeps the first untouched copy rather than an already patched
    /// file. Failures are logged and ignored so the install continues.
    /// </summary>
    static void BackupOrig(string game, string rel)
    {
        for (int i = 0; i < RESTORE_ORIG.GetLength(0); i++)
        {
            if (!string.Equals(RESTORE_ORIG[i, 1], rel, StringComparison.OrdinalIgnoreCase)) continue;
            string orig = Path.Combine(game, RESTORE_ORIG[i, 0]);
            try
            {
                if (File.Exists(orig)) return;
                string cur = Path.Combine(game, rel);
                if (!File.Exists(cur)) return;
                File.Copy(cur, orig, false);
                Log("backup " + rel + " -> " + RESTORE_ORIG[i, 0]);
            }
            catch (Exception ex) { Log("backup failed " + rel + ": " + ex.Message); }
            return;
        }
    }
    /// <summary>
    /// Returns at once when FONT_FILE is empty. If the font file is already in place it only
    /// re-registers it; otherwise it extracts the font entry from the same embedded archive and
    /// installs it. A missing resource or entry skips the font without raising an error.
    /// </summary>
    static void EnsureFont()
    {
        if (FONT_FILE.Length == 0) return;
        string dst = FontPath();
        if (File.Exists(dst)) { RegisterFont(dst); return; }
        string tmp = Path.Combine(Path.GetTempPath(), "font_tmp.zip");
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
        {
            if (s == null) return;
            using (FileStream f = File.Create(tmp)) s.CopyTo(f);
        }
        try
        {
            using (ZipArchive zip = ZipFile.OpenRead(tmp))
            {
                ZipArchiveEntry e = zip.GetEntry(FONT_FILE);
                if (e == null) return;
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                e.ExtractToFile(dst, true);
            }
            Log("font extracted");
            InstallFont(dst);
        }
        finally { try { File.Delete(tmp); } catch { } }
    }
    /// <summary>
    /// Unloads any earlier copy from the session, then records the font path in the per-user Fonts
    /// registry key and loads it now. Finally it broadcasts WM_FONTCHANGE to all top-level windows
    /// with a one-second timeout, skipping hung windows.
    /// </summary>
    static void InstallFont(string dst)
    {
        try { RemoveFontResourceExW(dst, 0, IntPtr.Zero); } catch { }
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Fonts"))
            k.SetValue(FONT_REG, dst, RegistryValueKind.String);
        AddFontResourceExW(dst, 0, IntPtr.Zero);
        IntPtr result;
        SendMessageTimeout(new IntPtr(0xffff), 0x001D, IntPtr.Zero, IntPtr.Zero, 0x2, 1000, out result);
    }
    /// <summary>
    /// Writes the registry value and loads the font only when that value is absent or empty, so
    /// repeated starts do not add the resource again. Any error is swallowed.
    /// </summary>
    static void RegisterFont(string dst)
    {
        try
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Fonts"))
            {
                if (String.IsNullOrEmpty(k.GetValue(FONT_REG) as string))
                {
                    k.SetValue(FONT_REG, dst, RegistryValueKind.String);
                    AddFontResourceExW(dst, 0, IntPtr.Zero);
                    IntPtr result;
                    SendMessageTimeout(new IntPtr(0xffff), 0x001D, IntPtr.Zero, IntPtr.Zero, 0x2, 1000, out result);
                }
            }
        }
        catch { }
    }
    /// <summary>
    /// Runs on every launch: stashes installer leftovers and points the game's own registry keys at
    /// this folder. It also fills in absent REG_DEFAULTS values without touching existing ones,
    /// writes ROOT_VALUE with exactly one trailing backslash, and marks each exe in DPI_EXES as
    /// high-DPI aware in the per-user compatibility layers.
    /// </summary>
    static void Prepare(string game)
    {
        MoveInstallerLeftovers(game);
        EngineFix(game);
        if (REG_KEY.Length > 0)
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(REG_KEY))
        {
            for (int i = 0; i < REG_DEFAULTS.GetLength(0); i++)
                if (k.GetValue(REG_DEFAULTS[i, 0]) == null)
                    k.SetValue(REG_DEFAULTS[i, 0], REG_DEFAULTS[i, 1], RegistryValueKind.String);
            if (ROOT_VALUE.Length > 0)
                k.SetValue(ROOT_VALUE, game.TrimEnd('\\') + "\\", RegistryValueKind.String);
        }
        if (DPI_EXES.Length > 0)
        {
            using (RegistryKey layers = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers"))
                foreach (string exe in DPI_EXES)
                    layers.SetValue(Path.Combine(game, exe), "~ HIGHDPIAWARE", RegistryValueKind.String);
        }
    }
    /// <summary>
    /// The stash folder is created only when the first leftover is found. If a file of that name is
    /// already stashed, the copy in the game folder is deleted instead of moved, because File.Move
    /// fails on an existing target.
    /// </summary>
    static void MoveInstallerLeftovers(string game)
    {
        try
        {
            string stash = Path.Combine(game, "_installer_backup");
            bool made = false;
            foreach (string name in INSTALLER_LEFTOVERS)
            {
                string src = Path.Combine(game, name);
                if (!File.Exists(src)) continue;
                if (!made) { Directory.CreateDirectory(stash); made = true; }
                string dst = Path.Combine(stash, name);
                try
                {
                    if (File.Exists(dst)) File.Delete(src);
                    else File.Move(src, dst);
                    Log("moved installer leftover: " + name);
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Writes SetUpDir without trailing backslashes and InstallType 0 under the decoded key and the
    /// fixed fallback path. The fallback is added only when it differs from the decoded text, and a
    /// failure on one key is logged without stopping the other.
    /// </summary>
    static void EngineFix(string game)
    {
        string dir = game.TrimEnd('\\');
        List<string> keys = new List<string>();
        try { keys.Add(Encoding.Default.GetString(GAME_REG_RAW)); } catch { }
        string fb = "Software\\インターハート\\職務日誌";
        if (!keys.Contains(fb)) keys.Add(fb);
        foreach (string path in keys)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(path))
                {
                    k.SetValue("SetUpDir", dir, RegistryValueKind.String);
                    k.SetValue("InstallType", 0, RegistryValueKind.DWord);
                }
                Log("reg " + path + " = " + dir);
            }
            catch (Exception ex) { Log("EngineFix failed (" + path + "): " + ex.Message); }
        }
    }

    static void AlignStamp(string path)
    {
        try
        {
            byte[] d = File.ReadAllBytes(path);
            if (d.Length < 4) return;
            uint target = BitConverter.ToUInt32(d, 0);
            if (target >= 86400) return;
            DateTime t = File.GetLastWriteTime(path);
            if (Math.Abs(t.TimeOfDay.TotalSeconds - target) <= 20) return;
            DateTime nt = t.Date.AddSeconds(target);
            if (nt > DateTime.Now) nt = new DateTime(2000, 1, 1).AddSeconds(target);
            File.SetLastWriteTime(path, nt);
        }
        catch { }
    }
    /// <summary>
    /// UseShellExecute false starts the executable directly, and the working directory is the game
    /// folder so relative data paths resolve there. A missing executable throws, and Main shows the
    /// message.
    /// </summary>
    static void Launch(string game)
    {
        string exe = Path.Combine(game, CN_EXE);
        if (!File.Exists(exe)) throw new Exception("找不到 " + CN_EXE + "，安装可能未完成。");
        ProcessStartInfo psi = new ProcessStartInfo(exe);
        psi.WorkingDirectory = game;
        psi.UseShellExecute = false;
        Process.Start(psi);
    }

    /// <summary>
    /// Reports any exception from Uninstall in its own message box, since this path bypasses the
    /// handler in Main.
    /// </summary>
    static void UninstallGuarded()
    {
        try { Log("=== uninstall " + Application.ExecutablePath); Uninstall(); Log("=== uninstall done"); }
        catch (Exception ex) { Log("EXCEPTION: " + ex); MessageBox.Show("卸载失败：\r\n\r\n" + ex.Message, TITLE, MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>
    /// Stops if the game from this folder is running, and proceeds only after the user confirms.
    /// Each step returns 1 when it changed something, 0 when there was nothing to do and -1 on
    /// failure. Tally turns these results into the counts behind the final message.
    /// </summary>
    static void Uninstall()
    {
        string game = FindGameDir();
        if (game == null) { Log("cancel"); return; }
        Log("game = " + game);
        if (IsGameRunning(game))
        {
            MessageBox.Show("游戏正在运行，请先退出游戏再卸载。", TITLE, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (MessageBox.Show("确定要卸载翻译补丁吗？\r\n\r\n会还原原版文件并删除译文数据，存档不受影响。",
                TITLE, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { Log("cancel"); return; }

        int ok = 0, fail = 0;

        // Each backup is copied over its live file and then deleted; a row with no backup counts
        // as nothing to do.
        for (int i = 0; i < RESTORE_ORIG.GetLength(0); i++)
            Tally(Restore(game, RESTORE_ORIG[i, 0], RESTORE_ORIG[i, 1]), ref ok, ref fail);

        foreach (string f in UNINSTALL_FILES) Tally(Remove(game, f), ref ok, ref fail);

        if (UNINSTALL_DIR.Length > 0)
            Tally(RemoveDir(game, UNINSTALL_DIR), ref ok, ref fail);

        foreach (string key in AllRegKeys()) Tally(DeleteKey(key), ref ok, ref fail);
        Tally(CleanGameReg(game), ref ok, ref fail);

        Log("uninstalled ok=" + ok + " fail=" + fail);
        // Both counts at zero means no backup, patch file, folder or key was found, which the
        // message attributes to a wrong folder or an earlier uninstall.
        if (ok == 0 && fail == 0)
            MessageBox.Show("没有找到需要还原的文件，补丁可能已经卸载过，或者游戏目录不对。\r\n\r\n游戏目录：" + game,
                            TITLE, MessageBoxButtons.OK, MessageBoxIcon.Information);
        else if (fail > 0)
            MessageBox.Show("卸载完成，但有 " + fail + " 项没处理成功（文件可能被占用），重启后再试一次。\r\n\r\n已处理 " + ok + " 项。\r\n\r\n游戏目录：" + game,
                            TITLE, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        else
            MessageBox.Show("卸载完成。\r\n\r\n已处理 " + ok + " 项。\r\n\r\n游戏目录：" + game,
                            TITLE, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
    /// <summary>
    /// Clears SetUpDir and InstallType only under keys whose SetUpDir names this game folder,
    /// compared without case or trailing backslashes, so a key pointing at another install is left
    /// alone. Returns 1 if any key was cleared and 0 otherwise; errors are logged per key and never
    /// yield -1.
    /// </summary>
    static int CleanGameReg(string game)
    {
        string dir = game.TrimEnd('\\');
        List<string> keys = new List<string>();
        try { keys.Add(Encoding.Default.GetString(GAME_REG_RAW)); } catch { }
        string fb = "Software\\インターハート\\職務日誌";
        if (!keys.Contains(fb)) keys.Add(fb);
        int deleted = 0;
        foreach (string path in keys)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(path, true))
                {
                    if (k == null) continue;
                    string v = k.GetValue("SetUpDir") as string;
                    if (String.IsNullOrEmpty(v) || !String.Equals(v.TrimEnd('\\'), dir, StringComparison.OrdinalIgnoreCase)) continue;
                    try { k.DeleteValue("SetUpDir"); } catch { }
                    try { k.DeleteValue("InstallType"); } catch { }
                    deleted = 1;
                    Log("unreg " + path);
                }
            }
            catch (Exception ex) { Log("unreg failed (" + path + "): " + ex.Message); }
        }
        return deleted;
    }
    /// <summary>
    /// A zero result changes neither count.
    /// </summary>
    static void Tally(int ret, ref int ok, ref int fail)
    {
        if (ret > 0) ok++;
        else if (ret < 0) fail++;
    }

    /// <summary>
    /// Checks processes named after either executable and compares each one's folder with the game
    /// folder. Processes whose main module cannot be read are skipped, and every Process is
    /// disposed.
    /// </summary>
    static bool IsGameRunning(string game)
    {
        string[] names = new string[] { Path.GetFileNameWithoutExtension(GAME_EXE), Path.GetFileNameWithoutExtension(CN_EXE) };
        foreach (string nm in names)
        {
            if (String.IsNullOrEmpty(nm)) continue;
            Process[] ps;
            try { ps = Process.GetProcessesByName(nm); }
            catch { continue; }
            foreach (Process p in ps)
            {
                try
                {
                    string d = Path.GetDirectoryName(p.MainModule.FileName);
                    if (String.Equals(d.TrimEnd('\\'), game.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch { }
                finally { p.Dispose(); }
            }
        }
        return false;
    }
    /// <summary>
    /// Returns REG_KEY and any non-empty mirror paths, in that order. Empty entries are dropped so
    /// DeleteKey never receives a blank path.
    /// </summary>
    static string[] AllRegKeys()
    {
        List<string> keys = new List<string>();
        if (REG_KEY.Length > 0) keys.Add(REG_KEY);
        foreach (string k in REG_MIRRORS) if (!String.IsNullOrEmpty(k)) keys.Add(k);
        return keys.ToArray();
    }

    /// <summary>
    /// Copies first and deletes after, so if the copy fails the backup stays for another attempt
    /// and the step counts as failed.
    /// </summary>
    static int Restore(string game, string from, string to)
    {
        try
        {
            string src = Path.Combine(game, from), dst = Path.Combine(game, to);
            if (!File.Exists(src)) return 0;
            File.Copy(src, dst, true);
            File.Delete(src);
            Log("restored " + to);
            return 1;
        }
        catch (Exception ex) { Log("restore failed " + from + ": " + ex.Message); return -1; }
    }
    static int Remove(string game, string name)
    {
        try
        {
            string p = Path.Combine(game, name);
            if (!File.Exists(p)) return 0;
            File.Delete(p);
            Log("removed " + name);
            return 1;
        }
        catch (Exception ex) { Log("remove failed " + name + ": " + ex.Message); return -1; }
    }
    static int RemoveDir(string game, string name)
    {
        try
        {
            string p = Path.Combine(game, name);
            if (!Directory.Exists(p)) return 0;
            Directory.Delete(p, true);
            Log("removed dir " + name);
            return 1;
        }
        catch (Exception ex) { Log("remove dir failed " + name + ": " + ex.Message); return -1; }
    }
    /// <summary>
    /// Opens the key first only to tell a missing key (0) from a deleted one (1). DeleteSubKeyTree
    /// also removes all subkeys.
    /// </summary>
    static int DeleteKey(string key)
    {
        try
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key)) { if (k == null) return 0; }
            Registry.CurrentUser.DeleteSubKeyTree(key, false);
            Log("deleted reg " + key);
            return 1;
        }
        catch (Exception ex) { Log("delete reg failed " + key + ": " + ex.Message); return -1; }
    }

    /// <summary>
    /// Appends a timestamped line to launcher.log under local application data. Every error is
    /// swallowed, so logging cannot break install or uninstall.
    /// </summary>
    static void Log(string s)
    {
        try
        {
            string la = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string dir = Path.Combine(la, "GamePatch");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "launcher.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + s + "\r\n");
        }
        catch { }
    }
}

/// <summary>
/// Small progress window shown during extraction. Install runs on the UI thread, so Set has to pump
/// messages for the window to repaint.
/// </summary>
class BusyForm : Form
{
    Label lbl;
    public BusyForm()
    {
        this.Text = "正在安装翻译版";
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.MaximizeBox = false; this.MinimizeBox = false;
        this.StartPosition = FormStartPosition.CenterScreen;
        // Automatic scaling is off; S scales sizes by hand using the screen DPI over 96, never
        // below 1. At 144 DPI the scale is 1.5, so S(420) gives 630.
        this.AutoScaleMode = AutoScaleMode.None;
        using (Graphics g = this.CreateGraphics()) scale = g.DpiX / 96f;
        if (scale < 1f) scale = 1f;
        this.ClientSize = new Size(S(420), S(104));
        this.Font = new Font("Microsoft YaHei UI", 9F);
        lbl = new Label(); lbl.Text = "正在安装翻译版，请稍候…"; lbl.AutoSize = true;
        lbl.Location = new Point(S(18), S(18));
        bar = new ProgressBar(); bar.Minimum = 0; bar.Maximum = 100;
        bar.Location = new Point(S(18), S(52)); bar.Size = new Size(S(384), S(20));
        this.Controls.Add(lbl); this.Controls.Add(bar);
    }
    public void Set(int pct, string text)
    {
        // Clamps the percentage to the bar's 0 to 100 range, because ProgressBar.Value throws
        // outside it.
        bar.Value = Math.Min(bar.Maximum, Math.Max(bar.Minimum, pct));
        lbl.Text = text;
        // Lets the window repaint between entries while the caller keeps the UI thread busy.
        Application.DoEvents();
    }
    ProgressBar bar;
    int S(int v) { return (int)Math.Round(v * scale); }
    float scale = 1f;
}
