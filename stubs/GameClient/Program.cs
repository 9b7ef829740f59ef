/*
 * Stand-in for the game client "Multi Theft Auto.exe", which cannot be had here; it is served among the game files.
 * It writes the arguments it was started with to mta_args.txt beside itself, then runs the game process until that
 * is ended. Mono names a managed process "mono-sgen", so the game process is a copy of sleep named gta_sa, one of
 * the names by which the launcher's gameStop finds the game.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace GameClient
{
    static class Program
    {
        static void Main(string[] args)
        {
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mta_args.txt"), string.Join(" ", args));
            Console.WriteLine("Multi Theft Auto started: " + string.Join(" ", args));

            string game = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "gta_sa");
            Directory.CreateDirectory(Path.GetDirectoryName(game));
            File.Copy("/bin/sleep", game);
            using (Process process = Process.Start(game, "infinity"))
                process.WaitForExit();
            Directory.Delete(Path.GetDirectoryName(game), true);
        }
    }
}
