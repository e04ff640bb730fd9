using System;
using BepInEx.Logging;
using UnityEngine;

namespace SunMirror.Example
{
    /// <summary>
    /// The host's part: builds the world, loads the plug-in, prints the log to the console and runs
    /// the player loop from standard input until its end or "quit", then unloads the plug-in.
    /// Start it with "menu" to begin outside a room, as the game's main menu does.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Logger.Listeners.Add(new ConsoleLogListener());
            Application.logMessageReceived += (text, stack, type) => Console.WriteLine("[" + type + "] " + text);
            var world = World.Build(inRoom: !(args.Length > 0 && args[0] == "menu"));
            world.LoadPlugin();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try { if (!world.Run(line)) break; }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
                {
                    Console.WriteLine("? " + e.Message);
                }
            }
            world.Unload();
        }
    }
}
