// Stand-in for the game client, a host program that is not rebuilt here. The release server
// stand-in places it at the game executable's path in every release; when the launcher starts it,
// it appends a line to game-started.log beside itself and exits.
using System;
using System.IO;

internal static class StandInGame
{
    private static void Main(string[] args)
    {
        string trace = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game-started.log");
        File.AppendAllText(trace, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  game started in " + Environment.CurrentDirectory + Environment.NewLine);
    }
}
