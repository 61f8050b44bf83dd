// Stand-in for the PC-98 emulator np21x64w.exe, a host program that is not rebuilt here.
// Started, it writes started.txt in its working folder: that it started there and which
// HDD1FILE the [NekoProject21] section of the np21x64w.ini beside it names. Then it exits.
using System;
using System.IO;

class Np21Stub
{
    static void Main()
    {
        string hdd = "", section = "";
        string ini = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "np21x64w.ini");
        if (File.Exists(ini))
            foreach (string line in File.ReadAllLines(ini))
                if (line.StartsWith("[")) section = line.Trim();
                else if (section.Equals("[NekoProject21]", StringComparison.OrdinalIgnoreCase)
                         && line.StartsWith("HDD1FILE=", StringComparison.OrdinalIgnoreCase)) { hdd = line.Substring(9); break; }
        File.WriteAllText("started.txt", "started in " + Environment.CurrentDirectory + "\nHDD1FILE=" + hdd + "\n");
    }
}
