// Stand-in for REPOLib's Upgrades module (REPOLib.Modules): registers per-player upgrades kept in the game's stats.
using System;
using System.Collections.Generic;

namespace REPOLib.Modules
{
    public static class Upgrades
    {
        private static readonly Dictionary<string, PlayerUpgrade> _upgrades = new Dictionary<string, PlayerUpgrade>();

        public static IReadOnlyList<PlayerUpgrade> PlayerUpgrades => new List<PlayerUpgrade>(_upgrades.Values);

        public static PlayerUpgrade RegisterUpgrade(string upgradeId, Item item, Action<PlayerAvatar, int> startAction,
            Action<PlayerAvatar, int> upgradeAction)
        {
            if (string.IsNullOrEmpty(upgradeId) || _upgrades.ContainsKey(upgradeId))
                return null;
            GameHooks.Ensure();
            var upgrade = new PlayerUpgrade(upgradeId, item, upgradeAction);
            _upgrades[upgradeId] = upgrade;
            if (StatsManager.instance != null)
                Bind(upgrade, StatsManager.instance);
            return upgrade;
        }

        public static PlayerUpgrade GetUpgrade(string upgradeId) =>
            upgradeId != null && _upgrades.TryGetValue(upgradeId, out var upgrade) ? upgrade : null;

        public static bool TryGetUpgrade(string upgradeId, out PlayerUpgrade playerUpgrade)
        {
            playerUpgrade = GetUpgrade(upgradeId);
            return playerUpgrade != null;
        }

        // Binds every registered upgrade to its "playerUpgrade" + id dictionary of the current stats.
        // Called on each scene load and whenever an upgrade finds itself unbound from the live
        // StatsManager (see PlayerUpgrade.PlayerDictionary).
        internal static void RegisterUpgrades()
        {
            var stats = StatsManager.instance;
            if (stats == null)
                return;
            foreach (var upgrade in _upgrades.Values)
                Bind(upgrade, stats);
        }

        private static void Bind(PlayerUpgrade upgrade, StatsManager stats)
        {
            string key = "playerUpgrade" + upgrade.UpgradeId;
            if (!stats.dictionaryOfDictionaries.TryGetValue(key, out var levels))
                stats.dictionaryOfDictionaries[key] = levels = new Dictionary<string, int>();
            upgrade.PlayerDictionary = levels;
        }
    }
}
