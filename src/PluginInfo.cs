/*
 * Constants that identify the plugin: its unique ID, display name and version string.
 */
namespace IncreaseHardMod
{
    public static class PluginInfo
    {
        public const string PLUGIN_GUID = "com.lanrorio.increasehardmod";
        public const string PLUGIN_NAME = "IncreaseDifficultyMod";
        public const string PLUGIN_VERSION = "0.10.13";
    }
}
