// Stand-in for the game client (autopack/win32/k.exe): it appends its arguments, one line a start,
// to k-launches.txt in its working directory and prints them.
using System;
using System.IO;

class K
{
    static void Main(string[] args)
    {
        string line = string.Join(" ", args);
        File.AppendAllText("k-launches.txt", line + Environment.NewLine);
        Console.WriteLine(line);
    }
}
