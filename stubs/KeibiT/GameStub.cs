// Stand-in for the game KeibiT.exe, a host program that is not rebuilt here.
// Started, it writes started.txt in its working folder to say that it started there, then exits.
using System;
using System.IO;

class GameStub
{
    static void Main()
    {
        File.WriteAllText("started.txt", "started in " + Environment.CurrentDirectory + "\n");
    }
}
