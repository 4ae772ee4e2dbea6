// Stand-in for Unity's Application, Screen and SystemInfo (UnityEngine): a running, focused player on a 1920x1080 screen.
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        private static string _persistentDataPath;

        public static event LogCallback logMessageReceived;

        public static bool isPlaying => true;

        public static bool isFocused => true;

        // A folder under the current directory unless the host sets StubHost.PersistentDataPath; created on first use.
        public static string persistentDataPath
        {
            get
            {
                string path = _persistentDataPath ?? Path.Combine(Directory.GetCurrentDirectory(), "PersistentData");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        internal static void SetPersistentDataPath(string path) => _persistentDataPath = path;

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }
    }

    public static class Screen
    {
        public static int width => 1920;

        public static int height => 1080;
    }

    public static class SystemInfo
    {
        public static bool supportsAsyncGPUReadback => false;
    }
}
