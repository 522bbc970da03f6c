// Stand-in for the game (bin/Jaldevo.exe): it only says that it started, and in which folder.
using System;
using System.IO;

internal static class Jaldevo
{
    private static void Main()
    {
        string line = "Jaldevo iniciado em " + Environment.CurrentDirectory;
        Console.WriteLine(line);
        File.AppendAllText("jaldevo_iniciado.txt", line + "\n");
    }
}
