// Stand-in for the game client, built as TelriZoTranhHung.exe (UpdateEngine.GameExe): it writes
// the arguments it was started with to arguments.txt in its working directory and exits.
using System;
using System.IO;

internal static class Game
{
    private static void Main(string[] args)
    {
        File.WriteAllText("arguments.txt", string.Join(" ", args) + Environment.NewLine);
    }
}
