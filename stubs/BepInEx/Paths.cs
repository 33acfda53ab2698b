// Stand-in for BepInEx.Paths (BepInEx 5): the game folder and the BepInEx folders under it.
// Stand-in extra: SetGameRoot(root) points every path under a host-chosen game folder. Until it is
// called, the paths lie under a per-process folder in the system temp directory.
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }

        static Paths()
        {
            // Folders are made only when something is written there (ConfigFile.Save creates its own).
            Assign(Path.Combine(Path.GetTempPath(), "bepinex-standin-" + System.Diagnostics.Process.GetCurrentProcess().Id));
        }

        /// <summary>
        /// Stand-in only. GameRootPath = root, BepInExRootPath = root/BepInEx,
        /// ConfigPath = root/BepInEx/config, PluginPath = root/BepInEx/plugins; the config and plug-in
        /// folders are created.
        /// </summary>
        public static void SetGameRoot(string root)
        {
            if (string.IsNullOrEmpty(root)) throw new ArgumentException("root must not be empty", nameof(root));
            Assign(root);
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }

        private static void Assign(string root)
        {
            GameRootPath = Path.GetFullPath(root);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
        }
    }
}
