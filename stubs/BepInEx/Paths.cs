// Stand-in for the loader's folder locations (BepInEx.Paths), set by the chainloader from the game folder the host gives.
namespace BepInEx
{
    public static class Paths
    {
        public static string GameRootPath { get; private set; }

        public static string BepInExRootPath { get; private set; }

        public static string ConfigPath { get; private set; }

        public static string CachePath { get; private set; }

        public static string PluginPath { get; private set; }

        internal static void Set(string gameRoot, string pluginFolder)
        {
            GameRootPath = System.IO.Path.GetFullPath(gameRoot);
            BepInExRootPath = System.IO.Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = System.IO.Path.Combine(BepInExRootPath, "config");
            CachePath = System.IO.Path.Combine(BepInExRootPath, "cache");
            PluginPath = System.IO.Path.GetFullPath(pluginFolder);
        }
    }
}
