using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using Xunit;

namespace ChamberMod.Tests
{
    // The plugin's statics and patches are process-wide, so every test shares one world, started
    // the way the example starts it, with the user's optional files written beforehand.
    public sealed partial class World : ILogListener
    {
        public static readonly string Plugins = AppContext.BaseDirectory;
        public readonly List<string> Lines = new List<string>();
        public readonly CharacterMaster Player;

        public World()
        {
            BepInEx.Logging.Logger.Listeners.Add(this);
            WriteBundleFiles(Plugins);
            WriteSoundFiles(Plugins);
            WriteImageFiles(Plugins);
            Player = ChamberExample.Program.StartSession(Plugins);
        }

        public CharacterBody Body => Player.GetBody();

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            lock (Lines) Lines.Add(eventArgs.Level + ": " + eventArgs.Data);
        }

        public bool Logged(string part, string level = null)
        {
            lock (Lines) return Lines.Exists(l => l.Contains(part) && (level == null || l.StartsWith(level)));
        }

        // The user's optional files beside the plugin, written by the tests that need them.
        static partial void WriteBundleFiles(string folder);
        static partial void WriteSoundFiles(string folder);
        static partial void WriteImageFiles(string folder);
    }

    [CollectionDefinition("world")]
    public sealed class WorldCollection : ICollectionFixture<World> { }
}
