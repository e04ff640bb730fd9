/*
 * Builds the example world, writes a settings file from "Section/Key = value" strings into a fresh
 * temp folder, and loads the plug-in against that folder when Load is called. It listens both to
 * the BepInEx logger and to Unity's log event, so every line either side writes lands in Lines,
 * which Logged and Count search by substring. Frames, Key and Seconds advance the world. Dispose
 * unloads the plug-in before detaching the listeners, so unload messages are kept too. The logger
 * and the log event are process-wide, which is why the assembly attribute runs tests one at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using SunMirror.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SunMirror.Tests
{
    /// <summary>
    /// The example's world with the plug-in loaded as the loader does, a settings file of the
    /// test's own, and every log line kept.
    /// </summary>
    public sealed class Harness : ILogListener, IDisposable
    {
        public readonly World World;
        /// <summary>
        /// A new GUID per harness keeps each test's settings file apart, so values saved by one
        /// test never reach the next.
        /// </summary>
        public readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "sunmirror-tests", Guid.NewGuid().ToString("N"));
        /// <summary>
        /// May hold nulls, since a log event can carry no data; Logged and Count skip them.
        /// </summary>
        public readonly List<string> Lines = new List<string>();
        public string ConfigFile => Path.Combine(ConfigDir, "Valtelix.SunMirror.cfg");

        /// <param name="settings">"Section/Key = value" lines written to the .cfg before loading.</param>
        public Harness(bool inRoom = true, params string[] settings)
        {
            // The world is built before the plug-in exists. Load is kept separate so a test can
            // change the world, the player or files in between.
            World = World.Build(inRoom);
            Directory.CreateDirectory(ConfigDir);
            // Each setting becomes its own section header and key line: 'Debug/DebugKeys = true'
            // becomes '[Debug]' and 'DebugKeys = true'. Every entry needs a '/' and an '=', and
            // the value may be empty.
            File.WriteAllLines(ConfigFile, settings.SelectMany(s =>
            {
                string[] kv = s.Split('=', 2), sk = kv[0].Trim().Split('/');
                return new[] { "[" + sk[0] + "]", sk[1] + " = " + kv[1].Trim() };
            }));
            // Listening starts before Load so the plug-in's load lines are kept.
            Logger.Listeners.Add(this);
            Application.logMessageReceived += OnGameLine;
        }

        public Harness Load()
        {
            World.LoadPlugin(ConfigDir);
            return this;
        }

        void OnGameLine(string text, string stack, LogType type) => Lines.Add(text);
        public void LogEvent(object sender, LogEventArgs e) => Lines.Add(e.Data?.ToString());

        public bool Logged(string part) => Lines.Any(l => l != null && l.Contains(part));
        public int Count(string part) => Lines.Count(l => l != null && l.Contains(part));
        public void Key(string keys, int frames = 1) => World.Hold(keys.Split(' '), frames);
        public void Frames(int n) => World.Frames(n);
        /// <summary>
        /// Rounds up to whole frames, so at least the requested time is stepped.
        /// </summary>
        public void Seconds(float s) => World.Frames((int)Math.Ceiling(s / World.Step));

        public void Dispose()
        {
            // Unload runs while the listeners are still attached, so its log lines land in Lines.
            World.Unload();
            Logger.Listeners.Remove(this);
            Application.logMessageReceived -= OnGameLine;
            // Removing the temp folder is best effort; an IOException is ignored.
            try { Directory.Delete(ConfigDir, true); } catch (IOException) { }
        }
    }
}
