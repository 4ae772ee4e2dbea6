/*
 * Hands out quest rewards: money through QuestMoney.Grant, personal money capped per actor per
 * level, skill points or healing for each squad member, and random items or cosmetic boxes dropped
 * at a random level point. Item rewards build a pool from StatsManager.itemDictionary, filter it,
 * then pick one uniformly with UnityEngine.Random.Range. SpawnItem chooses the position,
 * SpawnItemAt does the networked or local instantiation, and Label turns the item into the name
 * the caller gets back. The spawn and squad-wide methods return early unless this machine is the
 * master client or singleplayer. The only shared state is the personal-money ledger, which is
 * reset whenever the level key changes.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace IncreaseHardMod.Quests
{
    /// <summary>
    /// The pieces a quest can hand out when it completes.
    /// </summary>
    public static class QuestRewards
    {
        /// <summary>Pays quest money into the run's wallet.</summary>
        public static void GrantMoney(int amount)
        {
            // QuestMoney.Grant rounds up to whole wallet thousands and also skips non-host
            // machines, so 1500 becomes (1500 + 999) / 1000 = 2 wallet units.
            QuestMoney.Grant(amount);
        }

        /// <summary>
        /// A third personal payment for the same actor within one level key is refused.
        /// </summary>
        private const int PersonalPaymentsPerLevel = 2;
        /// <summary>
        /// The level key the personal-payment counts belong to. It starts null, so the first call
        /// always sees a change and clears the dictionary.
        /// </summary>
        private static string _moneyLevel;

        /// <summary>
        /// Personal-quest money, paid at most twice per actor per level so a re-sent
        /// request cannot add money again.
        /// </summary>
        public static bool GrantPersonalMoney(int actor, int amount)
        {
            // Non-positive amounts return before any counting, so they never use up one of the
            // actor's payment slots.
            if (amount <= 0)
            {
                return false;
            }

            RunManager run = RunManager.instance;
            // Including levelsCompleted gives a new key when the same level name comes up again
            // later in the run, for example "3:Name" and then "4:Name". Without a RunManager or a
            // current level, every call shares the "" key.
            string levelKey = run != null && run.levelCurrent != null
                ? run.levelsCompleted + ":" + run.levelCurrent.name
                : "";
            if (levelKey != _moneyLevel)
            {
                PersonalMoneyPaid.Clear();
                _moneyLevel = levelKey;
            }

            // An actor with no entry reads as 0 payments.
            PersonalMoneyPaid.TryGetValue(actor, out int payments);
            if (payments >= PersonalPaymentsPerLevel)
            {
                Plugin.Log.LogWarning($"[Quests] Actor {actor} asked for personal-quest money again this level (${amount}); ignored.");
                return false;
            }

            // The slot is counted before the money is granted. For one actor in one level the
            // calls go 0 to 1 (paid), 1 to 2 (paid), then 2 (logged and refused).
            PersonalMoneyPaid[actor] = payments + 1;
            GrantMoney(amount);
            return true;
        }

        /// <summary>
        /// Maps Photon actor number to payments made under _moneyLevel, and is emptied whenever
        /// that key changes.
        /// </summary>
        private static readonly Dictionary<int, int> PersonalMoneyPaid = new Dictionary<int, int>();

        // ------------------------------------------------- rank-derived grants

        /// <summary>
        /// Skill points for every player in the squad. Master-only.
        /// </summary>
        public static void GrantSkillPointsToAll(int points, string quest)
        {
            if (points <= 0 || !SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            // Each avatar in the player list with a non-empty steamID gets the full point amount.
            // Avatars without an ID are skipped, not retried.
            List<PlayerAvatar> squad = SemiFunc.PlayerGetList();
            if (squad == null)
            {
                return;
            }

            foreach (PlayerAvatar player in squad)
            {
                if (player != null && !string.IsNullOrEmpty(player.steamID))
                {
                    // Skill points are stored per Steam ID, and the reason string names the quest
                    // that paid them.
                    IncreaseHardMod.Skills.SkillStore.GrantPoints(player.steamID, points, "team quest: " + quest);
                }
            }
        }

        /// <summary>
        /// Health for every player in the squad at once, through the game's own HealOther.
        /// Master-only, same as the skill grant above.
        /// </summary>
        public static void HealAll(int amount)
        {
            if (amount <= 0 || !SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            List<PlayerAvatar> squad = SemiFunc.PlayerGetList();
            if (squad == null)
            {
                return;
            }

            foreach (PlayerAvatar player in squad)
            {
                if (player != null && player.playerHealth != null)
                {
                    // Each living avatar with a PlayerHealth is healed by the same amount. Null
                    // avatars or health components are skipped silently.
                    player.playerHealth.HealOther(amount, true);
                }
            }

            // Logged once for the whole squad, not once per player.
            Plugin.Log.LogInfo($"[Quests] Reward: healed squad for {amount}.");
        }

        /// <summary>
        /// A random available upgrade whose tier the rank has unlocked, preferring the
        /// requested tier and falling back to any unlocked one.
        /// </summary>
        public static string SpawnTieredUpgrade(UpgradeTier tier, QuestRank rank)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return null;
            }

            List<Item> pool = CollectUpgradeItems();
            // The pool keeps only upgrades still under their purchase cap whose tier the given
            // rank has unlocked.
            pool.RemoveAll(it => !IsUpgradeAvailable(it)
                || !QuestUpgradePool.TierUnlocked(QuestUpgradePool.TierOf(it), rank));
            if (pool.Count == 0)
            {
                return null;
            }

            // The tier preference is soft. If no unlocked upgrade has the requested tier, the draw
            // comes from every unlocked tier, so null is returned only when nothing is available
            // or the spawn fails.
            List<Item> matching = pool.FindAll(it => QuestUpgradePool.TierOf(it) == tier);
            List<Item> choices = matching.Count > 0 ? matching : pool;
            return SpawnItem(choices[UnityEngine.Random.Range(0, choices.Count)]);
        }

        /// <summary>
        /// True while the item can still be purchased under its per-item limit.
        /// </summary>
        private static bool IsUpgradeAvailable(Item item)
        {
            if (item == null)
            {
                return false;
            }

            StatsManager stats = StatsManager.instance;
            if (stats == null)
            {
                // With no StatsManager there is no purchase history to check, so the item counts
                // as available.
                return true;
            }

            // Only items flagged maxPurchase are capped. With maxPurchaseAmount 3 and 3 already
            // bought, the item leaves every upgrade pool.
            if (item.maxPurchase && stats.GetItemsUpgradesPurchasedTotal(item.name) >= item.maxPurchaseAmount)
            {
                return false;
            }
            return true;
        }

        /// <summary>A random general shop item (weapons, tools, health packs and the like).</summary>
        public static string SpawnGeneralItem()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return null;
            }

            StatsManager stats = StatsManager.instance;
            if (stats == null)
            {
                return null;
            }

            List<Item> pool = new List<Item>();
            // Draws uniformly from every dictionary item whose type IsGeneralShopItem accepts.
            // Disabled or prefab-less items are not filtered here, and SpawnItem returns null for
            // a missing prefab.
            foreach (Item item in stats.itemDictionary.Values)
            {
                if (item != null && IsGeneralShopItem(item.itemType))
                {
                    pool.Add(item);
                }
            }

            if (pool.Count == 0)
            {
                return null;
            }

            return SpawnItem(pool[UnityEngine.Random.Range(0, pool.Count)]);
        }

        /// <summary>
        /// The general reward pool covers these eight item types. Upgrades and any type not listed
        /// never appear in it.
        /// </summary>
        private static bool IsGeneralShopItem(SemiFunc.itemType type)
        {
            switch (type)
            {
                case SemiFunc.itemType.grenade:
                case SemiFunc.itemType.melee:
                case SemiFunc.itemType.healthPack:
                case SemiFunc.itemType.gun:
                case SemiFunc.itemType.tracker:
                case SemiFunc.itemType.mine:
                case SemiFunc.itemType.tool:
                case SemiFunc.itemType.cart_cannon:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Spawns the item one unit above a random level point.</summary>
        private static string SpawnItem(Item item)
        {
            if (item == null || item.prefab == null)
            {
                return null;
            }

            // The drop spot is a uniformly random level point, raised one unit so the item does
            // not spawn inside the floor.
            List<LevelPoint> points = SemiFunc.LevelPointsGetAll();
            if (points == null || points.Count == 0)
            {
                return null;
            }

            LevelPoint point = points[UnityEngine.Random.Range(0, points.Count)];
            if (point == null)
            {
                return null;
            }

            Vector3 pos = point.transform.position + Vector3.up;
            if (!SpawnItemAt(item, pos, Quaternion.identity))
            {
                return null;
            }
            // The returned label is what callers show as the reward, and null means nothing was
            // spawned.
            return Label(item);
        }

        /// <summary>
        /// Mod-made upgrade items carry this prefix. The rest of the object name is the key looked
        /// up in PlayerUpgradeRegistry.
        /// </summary>
        private const string UpgradeItemPrefix = "IHM Upgrade ";

        /// <summary>A player-facing name for an item.</summary>
        internal static string Label(Item item)
        {
            if (item == null)
            {
                return "item";
            }

            // Names are tried in order: registry display name, then itemName unless it is blank,
            // "N/A" or an untranslated "ITEM." key, then the object name.
            if (item.name != null && item.name.StartsWith(UpgradeItemPrefix, StringComparison.Ordinal))
            {
                IncreaseHardMod.Upgrades.PlayerUpgradeRegistry.Definition definition =
                    IncreaseHardMod.Upgrades.PlayerUpgradeRegistry.FindDefinition(item.name.Substring(UpgradeItemPrefix.Length));
                if (definition != null && !string.IsNullOrEmpty(definition.DisplayName))
                {
                    return definition.DisplayName;
                }
            }

            if (!string.IsNullOrWhiteSpace(item.itemName)
                && item.itemName != "N/A"
                && !item.itemName.StartsWith("ITEM.", StringComparison.Ordinal))
            {
                return item.itemName;
            }

            // Last fallback strips "(Clone)" and a leading "Item ", so "Item Foo(Clone)" becomes
            // "Foo".
            string name = (item.name ?? "item").Replace("(Clone)", "").Trim();
            return name.StartsWith("Item ", StringComparison.Ordinal) ? name.Substring(5) : name;
        }

        internal static bool SpawnItemAt(Item item, Vector3 pos, Quaternion rotation)
        {
            if (item == null || item.prefab == null || !SemiFunc.IsMasterClientOrSingleplayer())
            {
                return false;
            }

            // In multiplayer the item is a Photon room object created from its resource path, so
            // it belongs to the room rather than to this client. Singleplayer instantiates the
            // prefab locally.
            if (SemiFunc.IsMultiplayer())
            {
                PhotonNetwork.InstantiateRoomObject(item.prefab.ResourcePath, pos, rotation);
            }
            else
            {
                UnityEngine.Object.Instantiate(item.prefab.Prefab, pos, rotation);
            }

            Plugin.Log.LogInfo($"[Rewards] Spawned item '{item.name}' at {pos}.");
            return true;
        }

        /// <summary>
        /// A random upgrade that can still be purchased and has a prefab.
        /// </summary>
        internal static Item PickAvailableUpgrade()
        {
            // Only picks an upgrade and does not spawn it. Prefab-less items are removed so the
            // caller can spawn the result directly.
            List<Item> pool = CollectUpgradeItems();
            pool.RemoveAll(it => !IsUpgradeAvailable(it) || it.prefab == null);
            return pool.Count > 0 ? pool[UnityEngine.Random.Range(0, pool.Count)] : null;
        }

        /// <summary>
        /// A weapon, grenade or mine from the shop's item dictionary.
        /// </summary>
        internal static Item PickWeaponOrGrenade()
        {
            StatsManager stats = StatsManager.instance;
            if (stats == null)
            {
                return null;
            }

            List<Item> pool = new List<Item>();
            foreach (Item item in stats.itemDictionary.Values)
            {
                // Disabled and prefab-less items are left out. Compared with IsGeneralShopItem,
                // health packs, trackers and tools are excluded.
                if (item == null || item.prefab == null || item.disabled)
                {
                    continue;
                }
                switch (item.itemType)
                {
                    case SemiFunc.itemType.grenade:
                    case SemiFunc.itemType.melee:
                    case SemiFunc.itemType.gun:
                    case SemiFunc.itemType.mine:
                    case SemiFunc.itemType.cart_cannon:
                        pool.Add(item);
                        break;
                }
            }

            return pool.Count > 0 ? pool[UnityEngine.Random.Range(0, pool.Count)] : null;
        }

        public static string SpawnUpgradeItem()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return null;
            }

            List<Item> pool = CollectUpgradeItems();
            // Any available upgrade regardless of tier or rank. The mod's tree-owned vanilla
            // upgrades are already excluded by CollectUpgradeItems.
            pool.RemoveAll(it => !IsUpgradeAvailable(it));
            if (pool.Count == 0)
            {
                return null;
            }

            return SpawnItem(pool[UnityEngine.Random.Range(0, pool.Count)]);
        }

        /// <summary>
        /// A rank-appropriate cosmetic reward box from the game's own cosmetic world object
        /// setups, spawned as a networked room object in multiplayer.
        /// </summary>
        public static string SpawnCosmetic(QuestRank rank)
        {
            // Without a position override, the box lands above a random level point.
            return SpawnCosmetic(rank, null);
        }

        public static string SpawnCosmetic(QuestRank rank, Vector3? at)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return null;
            }

            ValuableDirector director = ValuableDirector.instance;
            List<ValuableDirector.CosmeticWorldObjectSetup> setups =
                director != null ? director.cosmeticWorldObjectSetups : null;
            if (setups == null || setups.Count == 0)
            {
                return null;
            }

            List<LevelPoint> points = SemiFunc.LevelPointsGetAll();
            // Level points are required even when a position is passed in, because a point is
            // drawn and null-checked either way.
            if (points == null || points.Count == 0)
            {
                return null;
            }

            ValuableDirector.CosmeticWorldObjectSetup pick = PickCosmetic(setups, rank);
            LevelPoint point = points[UnityEngine.Random.Range(0, points.Count)];
            if (pick == null || pick.prefab == null || point == null)
            {
                return null;
            }

            // An explicit position replaces the level point, and the one-unit lift applies only to
            // the level point.
            Vector3 pos = at ?? point.transform.position + Vector3.up;
            if (SemiFunc.IsMultiplayer())
            {
                PhotonNetwork.InstantiateRoomObject(pick.prefab.ResourcePath, pos, Quaternion.identity);
            }
            else
            {
                UnityEngine.Object.Instantiate(pick.prefab.Prefab, pos, Quaternion.identity);
            }

            Plugin.Log.LogInfo($"[Quests] Reward: spawned cosmetic box ({pick.rarity}) at {pos}.");
            // The rarity name is returned as the reward label.
            return pick.rarity.ToString();
        }

        /// <summary>
        /// Uniform base roll, then up to two rerolls taken with probability 0.08 per rank step,
        /// each keeping the rarer setup.
        /// </summary>
        private static ValuableDirector.CosmeticWorldObjectSetup PickCosmetic(
            List<ValuableDirector.CosmeticWorldObjectSetup> setups, QuestRank rank)
        {
            // Worked example at rank value 5: chance is 0.4, so the first reroll happens 40% of
            // the time and the second 16%. Rank value 0 never rerolls. A failed roll ends all
            // rerolls.
            int best = UnityEngine.Random.Range(0, setups.Count);
            float chance = 0.08f * (byte)rank;
            for (int upgradeAttempts = 0; upgradeAttempts < 2; upgradeAttempts++)
            {
                if (UnityEngine.Random.value >= chance)
                {
                    break;
                }
                int candidate = UnityEngine.Random.Range(0, setups.Count);
                // Rarity is compared by enum order, so a reroll can only keep or raise the pick,
                // never lower it.
                if (setups[candidate].rarity > setups[best].rarity)
                {
                    best = candidate;
                }
            }
            return setups[best];
        }

        private static List<Item> CollectUpgradeItems()
        {
            // Always returns a list, empty when StatsManager is missing, so callers can RemoveAll
            // and test Count without a null check.
            List<Item> pool = new List<Item>();
            StatsManager stats = StatsManager.instance;
            if (stats == null)
            {
                return pool;
            }

            // With the mod's player upgrades on, vanilla items whose stat a skill tree owns
            // are left out.
            bool modAvailable = ModConfig.PlayerUpgradesEnabled.Value;
            foreach (Item item in stats.itemDictionary.Values)
            {
                if (item == null)
                {
                    continue;
                }
                // Both the item_upgrade and player_upgrade types count as upgrades.
                if (item.itemType != SemiFunc.itemType.item_upgrade
                    && item.itemType != SemiFunc.itemType.player_upgrade)
                {
                    continue;
                }
                if (modAvailable
                    && IncreaseHardMod.Skills.SkillShopPatch.IsTreeOwnedVanilla(item))
                {
                    continue;
                }

                pool.Add(item);
            }

            return pool;
        }
    }
}
