// Stand-in for BepInEx (assembly BepInEx), written for JallaFen: Paths, the BepInEx folders. Not BepInEx's code.
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        // Until the host calls SetRoot, the folder of the running program stands in for the game folder.
        static Paths()
        {
            SetRoot(AppContext.BaseDirectory);
        }

        public static string BepInExRootPath { get; private set; }

        public static string ConfigPath { get; private set; }

        public static string CachePath { get; private set; }

        public static string PluginPath { get; private set; }

        // Host side: the game folder BepInEx was installed in.
        public static void SetRoot(string gameFolder)
        {
            if (gameFolder == null)
            {
                throw new ArgumentNullException(nameof(gameFolder));
            }
            BepInExRootPath = Path.Combine(Path.GetFullPath(gameFolder), "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            CachePath = Path.Combine(BepInExRootPath, "cache");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(CachePath);
            Directory.CreateDirectory(PluginPath);
        }
    }
}
