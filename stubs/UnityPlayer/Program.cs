// The start: plays the Unity player's part for the game, and no more. It runs the game's
// [RuntimeInitializeOnLoadMethod]s in Unity's order, loads the first scene (the main menu), then runs
// frames at a fixed step and reads commands, one a line, from a script file or from standard input.
// Usage: dotnet run --project stubs/UnityPlayer -- [script-file] [-qa-off] [-qa-smoke] ...
// The arguments reach the game's Environment.GetCommandLineArgs() as a player's do.
using System;
using System.IO;
using System.Linq;

namespace UnityPlayer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var script = args.FirstOrDefault(a => !a.StartsWith("-") && File.Exists(a));
            using var input = script != null ? new StreamReader(script) : Console.In;
            // The local application data folder exists on a player's machine (the QA audit writes under it).
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
            var player = new Player();
            player.Boot();
            string line;
            while (!player.Quit && (line = input.ReadLine()) != null)
            {
                try { player.Run(line); }
                catch (Exception e) { Console.Error.WriteLine($"! {line}: {e.Message}"); }
            }
            if (!player.Quit) player.Run("quit");
            // The player shuts down as Unity's does: OnApplicationQuit to every object, then every object is destroyed.
            foreach (var t in UnityEngine.Object.FindObjectsByType<UnityEngine.Transform>(UnityEngine.FindObjectsSortMode.None))
                t.gameObject.SendMessage("OnApplicationQuit", UnityEngine.SendMessageOptions.DontRequireReceiver);
            UnityEngine.EngineLoop.ResetAll();
            return player.ExitCode;
        }
    }
}
