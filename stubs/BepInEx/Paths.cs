// Stand-in for BepInEx's Paths, written from the plug-in's calls. SetDataFolder is a stand-in helper for the host.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        private static string dataFolder = Directory.GetCurrentDirectory();

        public static string BepInExRootPath => Path.Combine(dataFolder, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        /// <summary>Stand-in helper: puts BepInEx's folders under dir and creates BepInEx/config.</summary>
        public static void SetDataFolder(string dir)
        {
            dataFolder = Path.GetFullPath(dir);
            Directory.CreateDirectory(ConfigPath);
        }
    }
}
