/*
 * Prepares and starts an emulator that sits in the same folder as this program. It loads the
 * emulator's INI file as a list of lines, or builds a minimal one if the file is missing or empty.
 * It then points the first hard-disk slot at a .hdi image found in the folder, clears the other
 * disk slots and drops the font keys. SetKey and RemoveKey edit that shared list in place, and
 * Main saves it before starting the emulator.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

class Pc98Launcher
{
    static void Main(string[] args)
    {
        string baseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
        string exe = Path.Combine(baseDir, "np21x64w.exe");
        if (!File.Exists(exe))
        {
            MessageBox.Show("找不到 np21x64w.exe，请把本程序放在游戏文件夹里。", "启动器");
            return;
        }

        string hdd = null;
        // Only the first name GetFiles returns is kept; with no image, hdd stays null and HDD1FILE
        // is written empty.
        foreach (string f in Directory.GetFiles(baseDir, "*.hdi"))
        {
            hdd = Path.GetFileName(f);
            break;
        }

        string ini = Path.Combine(baseDir, "np21x64w.ini");
        List<string> lines = new List<string>();
        // Reading and writing both use Encoding.Default, so existing text keeps the same code
        // page.
        if (File.Exists(ini)) lines.AddRange(File.ReadAllLines(ini, Encoding.Default));

        // 极简最小配置：只保留启动PC-98所需基础项
        if (lines.Count == 0)
        {
            lines.Add("[NekoProject21]");
            lines.Add("pc_model=VX");
            lines.Add("clk_base=2457600");
            lines.Add("clk_mult=20");
            lines.Add("DIPswtch=3e 73 7b");
            lines.Add("MEMswtch=48 05 04 00 01 00 00 6e");
            lines.Add("ExMemory=3");
        }

        SetKey(lines, "use_hdrv", "true");
        SetKey(lines, "STATSAVE", "true");
        SetKey(lines, "HDD1FILE", hdd ?? "");
        SetKey(lines, "FDD1FILE", "");
        SetKey(lines, "HDD2FILE", "");
        RemoveKey(lines, "fontfile");
        RemoveKey(lines, "fontface");

        File.WriteAllLines(ini, lines, Encoding.Default);

        ProcessStartInfo psi = new ProcessStartInfo(exe);
        psi.WorkingDirectory = baseDir;
        psi.UseShellExecute = true;
        // Main exits right after starting the emulator, without waiting for it.
        Process.Start(psi);
    }

    static void SetKey(List<string> lines, string key, string value)
    {
        // The match is a case-insensitive prefix on "key=" in any section, so a line written as
        // "key =" is missed and a second line gets added.
        for (int i = 0; i < lines.Count; i++)
        {
            if (lines[i].StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
            {
                lines[i] = key + "=" + value;
                return;
            }
        }
        // A missing key goes at the end of the [NekoProject21] section, the one the emulator reads.
        int at = lines.Count;
        bool main = false;
        // For ["[A]","[NekoProject21]","y=1","[B]"], at becomes 3, just before "[B]". If that
        // section is missing or last, the line is appended at the end.
        for (int i = 0; i < lines.Count; i++)
        {
            if (!lines[i].StartsWith("[")) continue;
            if (main) { at = i; break; }
            main = lines[i].Trim().Equals("[NekoProject21]", StringComparison.OrdinalIgnoreCase);
        }
        lines.Insert(at, key + "=" + value);
    }

    static void RemoveKey(List<string> lines, string key)
    {
        // The loop runs backward so that RemoveAt doesn't skip the line after a removed one.
        for (int i = lines.Count - 1; i >= 0; i--)
        {
            if (lines[i].StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
            {
                lines.RemoveAt(i);
            }
        }
    }
}
