// Stand-in for BepInEx's PluginInfo and Chainloader (BepInEx): the table of loaded plug-ins by GUID.
using System.Collections.Generic;

namespace BepInEx
{
    public class PluginInfo
    {
        public PluginInfo(BepInPlugin metadata, BaseUnityPlugin instance)
        {
            Metadata = metadata;
            Instance = instance;
        }

        public BepInPlugin Metadata { get; }

        public BaseUnityPlugin Instance { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // A plug-in adds itself when it is created; the host may add others.
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
