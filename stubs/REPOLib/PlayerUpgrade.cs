// Stand-in for REPOLib's PlayerUpgrade (REPOLib.Modules): one upgrade's levels by Steam id.
using System;
using System.Collections.Generic;

namespace REPOLib.Modules
{
    public class PlayerUpgrade
    {
        private readonly Action<PlayerAvatar, int> _upgradeAction;
        private Dictionary<string, int> _playerDictionary = new Dictionary<string, int>();

        public readonly string UpgradeId;
        public readonly Item Item;

        internal PlayerUpgrade(string upgradeId, Item item, Action<PlayerAvatar, int> upgradeAction)
        {
            UpgradeId = upgradeId;
            Item = item;
            _upgradeAction = upgradeAction;
        }

        // The game's StatsManager.dictionaryOfDictionaries["playerUpgrade" + UpgradeId]; rebound
        // through Upgrades.RegisterUpgrades whenever the live StatsManager holds another dictionary.
        public Dictionary<string, int> PlayerDictionary
        {
            get
            {
                var stats = StatsManager.instance;
                if (stats != null && !(stats.dictionaryOfDictionaries.TryGetValue("playerUpgrade" + UpgradeId, out var live)
                        && ReferenceEquals(live, _playerDictionary)))
                    Upgrades.RegisterUpgrades();
                return _playerDictionary;
            }
            set => _playerDictionary = value ?? new Dictionary<string, int>();
        }

        public int GetLevel(PlayerAvatar player) => player == null ? 0 : GetLevel(player.steamID);

        public int GetLevel(string steamId) =>
            !string.IsNullOrEmpty(steamId) && PlayerDictionary.TryGetValue(steamId, out int level) ? level : 0;

        public void SetLevel(PlayerAvatar player, int level)
        {
            if (player != null)
                SetLevel(player.steamID, level);
        }

        public void SetLevel(string steamId, int level)
        {
            if (string.IsNullOrEmpty(steamId))
                return;
            PlayerDictionary[steamId] = level;
            var player = FindPlayer(steamId);
            if (player != null)
                _upgradeAction?.Invoke(player, level);
        }

        public void RemoveLevel(PlayerAvatar player, int amount = 1)
        {
            if (player != null)
                SetLevel(player.steamID, Math.Max(0, GetLevel(player.steamID) - amount));
        }

        private static PlayerAvatar FindPlayer(string steamId)
        {
            var players = GameDirector.instance != null ? GameDirector.instance.PlayerList : null;
            if (players == null)
                return null;
            foreach (var player in players)
                if (player != null && player.steamID == steamId)
                    return player;
            return null;
        }
    }
}
