using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace JallaFen.Tests
{
    // Starts the example's world afresh for a test: every object of the last one destroyed (the plug-in's
    // OnDestroy takes its patches away), the gamepad off, BepInEx's folders and PlayerPrefs new and empty, an optional .cfg file written and other mods loaded first.
    internal static class Game
    {
        internal static string Root;

        internal static Player Start(string config = null, params Type[] mods)
        {
            // A new folder per start, so no file from an earlier test is seen.
            Root = Path.Combine(Path.GetTempPath(), "jallafen-tests", Guid.NewGuid().ToString("N"));
            return Restart(config, mods);
        }

        // The game started again in the same folder, by the same user: the files and PlayerPrefs (kept in the folder) stay.
        internal static Player Restart(string config = null, params Type[] mods)
        {
            // The last world goes first, taking the plug-in's patches with it, before anything new
            // is set up.
            Host.Reset();
            ZInput.Gamepad = false;
            // Set before the world builds, so the PlayerPrefs read at start come from Root.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
            Paths.SetRoot(Root);
            // Written before World.Build, so the plug-in reads it when it loads.
            if (config != null) File.WriteAllText(ConfigFile, config);
            // Loaded before the world builds, so these mods come before the plug-in.
            if (mods.Length > 0) Chainloader.Load(mods);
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
