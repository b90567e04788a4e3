using System;
using System.IO;
using BepInEx;
using UnityEngine;

namespace JallaFen.Tests
{
    // Starts the example's world afresh for a test: every object of the last one destroyed (the plug-in's
    // OnDestroy takes its patches away), the gamepad off, BepInEx's folders new and empty, an optional .cfg file written first.
    internal static class Game
    {
        internal static string Root;

        internal static Player Start(string config = null)
        {
            Host.Reset();
            ZInput.Gamepad = false;
            Root = Path.Combine(Path.GetTempPath(), "jallafen-tests", Guid.NewGuid().ToString("N"));
            Paths.SetRoot(Root);
            if (config != null) File.WriteAllText(ConfigFile, config);
            World.Build();
            return World.Player;
        }

        internal static string ConfigFile => Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");

        // Frames: each line is typed as the example types it.
        internal static void Enter(params string[] lines)
        {
            foreach (string line in lines) World.Enter(line);
        }
    }
}
