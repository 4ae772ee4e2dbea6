// Stand-in for BepInEx's Paths (BepInEx): the loader's folders, settable by the host, under ./BepInEx by default.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        private static string _bepInExRootPath;
        private static string _configPath;

        // Host hook: the example and the tests may point these at their own folders.
        public static string BepInExRootPath
        {
            get => _bepInExRootPath ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
            set => _bepInExRootPath = value;
        }

        public static string ConfigPath
        {
            get => _configPath ?? Path.Combine(BepInExRootPath, "config");
            set => _configPath = value;
        }
    }
}
