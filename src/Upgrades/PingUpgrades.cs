/*
 * Builds the mod's own player upgrades from definitions and keeps their levels tied to the save.
 * PingUpgrades.Register and similar callers add definitions with Define. After
 * StatsManager.RunStartStats, EnsureRegistered clones a stock player-upgrade prefab into one shop
 * item per definition and registers each with REPOLib's Upgrades. After Upgrades.RegisterUpgrades,
 * each matching upgrade's PlayerDictionary is pointed at the dictionary StatsManager loaded.
 * During play, PlayerUpgradeHook raises a level or runs OnUse when an item is used, and
 * PreventOverCap drops uses at the cap. Definitions must be added before the first successful
 * EnsureRegistered, because building walks the static list only once.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using IncreaseHardMod.Localization;
using IncreaseHardMod.Skills;
using UnityEngine;

namespace IncreaseHardMod.Upgrades
{
    using REPOLib.Modules;

    internal static class PingUpgrades
    {
        /// <summary>
        /// These ids are registry ids and, with "playerUpgrade" put in front, keys into
        /// StatsManager.dictionaryOfDictionaries.
        /// </summary>
        public const string PingAnywhereId = "IHM_PingAnywhere";
        public const string PingInfoId = "IHM_PingInfo";
        internal const string LegacyPinId = "IHM_Pin"; // saves made before Ping Info existed

        public static void Register()
        {
            // If either toggle is off, nothing is defined, so EnsureRegistered builds no Ping
            // items. Both definitions are single-level (MaxLevel 1).
            if (!ModConfig.PlayerUpgradesEnabled.Value || !ModConfig.PingEnabled.Value)
                return;
            PlayerUpgradeRegistry.Define(new PlayerUpgradeRegistry.Definition
                { Id = PingAnywhereId, DisplayName = "Ping Anywhere", MaxLevel = 1 });
            PlayerUpgradeRegistry.Define(new PlayerUpgradeRegistry.Definition
                { Id = PingInfoId, DisplayName = "Ping Info", MaxLevel = 1 });
        }

        /// <summary>Pin became Ping Info: a save that owned Pin is granted
        /// Ping Anywhere instead.</summary>
        internal static void MigrateLegacyPins()
        {
            var stats = StatsManager.instance;
            if (stats == null)
                return;
            var all = stats.dictionaryOfDictionaries;
            // EnsureRegistered and BindSavedLevels both call this. The method returns early when
            // no legacy dictionary exists or it is already empty, so calls after the first
            // migration do nothing.
            if (!all.TryGetValue("playerUpgrade" + LegacyPinId, out var pin) || pin.Count == 0)
                return;
            if (!all.TryGetValue("playerUpgrade" + PingAnywhereId, out var ping))
                all["playerUpgrade" + PingAnywhereId] = ping = new Dictionary<string, int>();
            // Any player key with a Pin level above zero gets Ping Anywhere level 1, and other
            // Ping Anywhere entries are kept. For example, Pin {A:2, B:0} sets ping[A]=1 and
            // leaves B as it was.
            foreach (var e in pin)
                if (e.Value > 0)
                    ping[e.Key] = 1;
            // Emptying the legacy dictionary makes the early return above fire next time, so
            // owners are not granted again.
            pin.Clear();
            // The registered upgrade is pointed at the same dictionary object. This keeps it
            // working when the dictionary was just created above.
            var upgrade = Upgrades.GetUpgrade(PingAnywhereId);
            if (upgrade != null)
                upgrade.PlayerDictionary = ping;
        }

        /// <summary>
        /// Ownership is read from skill-tree ids through SkillEffects.LocalHas, not from the
        /// upgrade ids declared above.
        /// </summary>
        public static bool OwnsPingAnywhere() => SkillEffects.LocalHas("IHM_ST_Ping");
        public static bool OwnsPingInfo() => SkillEffects.LocalHas("IHM_ST_TargetInfo");
        public static bool OwnsEnemyHp() => SkillEffects.LocalHas("IHM_ST_EnemyHp");
        public static bool OwnsLootCondition() => SkillEffects.LocalHas("IHM_ST_LootCondition");
        public static bool OwnsWeight() => SkillEffects.LocalHas("IHM_ST_Weight");
        public static bool OwnsThreat() => SkillEffects.LocalHas("IHM_ST_Threat");
    }

    /// <summary>Bridges REPOLib upgrade events back to our use-aware definitions.</summary>
    internal sealed class PlayerUpgradeHook : MonoBehaviour
    {
        /// <summary>
        /// Set by BuildAndRegister right after AddComponent, before Start runs.
        /// </summary>
        public string UpgradeId;

        private ItemToggle _toggle;
        /// <summary>
        /// Guards against adding OnUpgrade to the event a second time.
        /// </summary>
        private bool _wired;

        private void Start()
        {
            // OnUpgrade reads playerTogglePhotonID from this toggle to find the player who used
            // the item.
            _toggle = GetComponent<ItemToggle>();
            var itemUpgrade = GetComponent<ItemUpgrade>();
            if (itemUpgrade != null && itemUpgrade.upgradeEvent != null && !_wired)
            {
                itemUpgrade.upgradeEvent.AddListener(OnUpgrade);
                _wired = true;
            }
        }

        private void OnUpgrade()
        {
            var avatar = SemiFunc.PlayerAvatarGetFromPhotonID(_toggle.playerTogglePhotonID);
            // Level changes are applied only on the master client or in singleplayer, and only for
            // a player avatar that resolves.
            if (avatar == null || !SemiFunc.IsMasterClientOrSingleplayer())
                return;

            // A definition with OnUse runs that action in place of raising a level.
            var def = PlayerUpgradeRegistry.FindDefinition(UpgradeId);
            if (def != null && def.OnUse != null)
            {
                def.OnUse(avatar);
                return;
            }

            if (Upgrades.TryGetUpgrade(UpgradeId, out var upgrade))
            {
                // The upgrade exists but has no definition here, so no cap is known and nothing is
                // changed.
                if (def == null)
                    return;
                // Shared (truck) upgrades count from the team level, others from this avatar's
                // level.
                int now = TruckUpgrades.IsShared(UpgradeId)
                    ? TruckUpgrades.TeamLevel(UpgradeId)
                    : upgrade.GetLevel(avatar);
                if (now >= def.MaxLevel)
                    return;
                // Raises the level by one, kept within MaxLevel. For example, MaxLevel 3 and now 1
                // gives stamp 2.
                int stamp = Mathf.Min(def.MaxLevel, now + 1);
                upgrade.SetLevel(avatar, stamp);
                // Shared upgrades also write the new level back to the team store so the next
                // TeamLevel read sees it.
                if (TruckUpgrades.IsShared(UpgradeId))
                    TruckUpgrades.StoreShared(UpgradeId, stamp);
            }
            else
            {
                Plugin.Log.LogError(
                    $"[Upgrades] Hook fired for unknown upgrade id '{UpgradeId}'.");
            }
        }

        /// <summary>
        /// Drops an activation that would raise an upgrade past its cap instead
        /// of consuming it, showing a short hint to the local player.
        /// Definitions with an OnUse action are never capped.
        /// </summary>
        [HarmonyPatch(typeof(ItemUpgrade), "PlayerUpgrade")]
        private static class PreventOverCap
        {
            /// <summary>
            /// Time before which no new hint is shown; it limits the MAX LEVEL text to once per
            /// second across all items.
            /// </summary>
            private static float _nextHint;

            [HarmonyPrefix]
            private static bool Prefix(ItemUpgrade __instance)
            {
                // Non-registry ItemUpgrades are unaffected.
                var hook = __instance.GetComponent<PlayerUpgradeHook>();
                // Returning true lets the original PlayerUpgrade run unchanged.
                if (hook == null)
                    return true;

                var toggle = __instance.GetComponent<ItemToggle>();
                if (toggle == null || !toggle.toggleState)
                    return true; // empty press

                var avatar = SemiFunc.PlayerAvatarGetFromPhotonID(toggle.playerTogglePhotonID);
                var def = PlayerUpgradeRegistry.FindDefinition(hook.UpgradeId);
                var upgrade = Upgrades.GetUpgrade(hook.UpgradeId);
                // When the player, definition or upgrade cannot be resolved, returning false skips
                // the original method.
                if (avatar == null || def == null || upgrade == null)
                    return false;

                if (def.OnUse != null)
                    return true; // skill trees: no level to cap

                // Shared (truck) upgrades cap against the team level.
                int current = TruckUpgrades.IsShared(hook.UpgradeId)
                    ? TruckUpgrades.TeamLevel(hook.UpgradeId)
                    : upgrade.GetLevel(avatar);
                // Below the cap the use goes ahead; the level itself is raised later by OnUpgrade.
                if (current < def.MaxLevel)
                    return true;

                // The hint is shown only on the using player's own client, and only while
                // MissionUI exists.
                if (avatar.isLocal
                    && MissionUI.instance != null
                    && Time.unscaledTime >= _nextHint)
                {
                    _nextHint = Time.unscaledTime + 1f;
                    SemiFunc.UIFocusText($"MAX LEVEL: {def.DisplayName}", Color.white, Color.white, 1f);
                }
                // Skipping the original method leaves the activation unapplied.
                return false;
            }
        }
    }

    /// <summary>
    /// Clones any stock player upgrade prefab (inheriting its particle/sound rig)
    /// into an independent item + <see cref="Upgrades"/> entry per definition.
    /// </summary>
    internal static class PlayerUpgradeRegistry
    {
        /// <summary>
        /// Converts shop price to the item's Value. For example, BaseShopPrice 4000 gives valueMin
        /// = valueMax = 1000.
        /// </summary>
        private const float PriceToValue = 0.25f;

        /// <summary>
        /// Describes one upgrade. StartAction and UpgradeAction are handed to
        /// Upgrades.RegisterUpgrade, MaxLevel caps levels and purchases, and Consumable turns off
        /// the purchase limit.
        /// </summary>
        internal sealed class Definition
        {
            public string Id, DisplayName, Description;
            public string DescriptionRu;
            public int MaxLevel;
            public int BaseShopPrice;
            public int ShopCopies = 1;
            public bool Consumable;
            public Action<PlayerAvatar, int> StartAction, UpgradeAction;
            public string IconFile;
            /// <summary>Invoked on use instead of raising the level; such uses
            /// are never capped.</summary>
            public Action<PlayerAvatar> OnUse;
        }
        /// <summary>
        /// Kept in the order of Define calls. FindDefinition returns the first match, so a
        /// duplicate id is never looked up.
        /// </summary>
        private static readonly List<Definition> _definitions = new();
        /// <summary>
        /// Set once the build loop has run, so later calls only migrate pins.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// Inactive, scene-persistent parent for the clones, so they stay inactive and survive
        /// scene loads.
        /// </summary>
        private static GameObject _templateHolder;
        /// <summary>
        /// Item names are this prefix plus the id, which DefinitionOf strips again.
        /// </summary>
        private const string ItemPrefix = "IHM Upgrade ";

        private static bool LivesInSkillTree(string id) =>
            IncreaseHardMod.Skills.SkillMigration.IsTreeCovered(id);

        public static void Define(Definition def) => _definitions.Add(def);

        internal static Definition FindDefinition(string id) =>
            _definitions.Find(d => d.Id == id);

        /// <summary>
        /// For example, an item named "IHM Upgrade IHM_PingInfo" maps to the definition with id
        /// IHM_PingInfo. Null or unprefixed items give null.
        /// </summary>
        internal static Definition DefinitionOf(Item item)
        {
            if (item == null || item.name == null || !item.name.StartsWith(ItemPrefix, StringComparison.Ordinal))
                return null;
            return FindDefinition(item.name.Substring(ItemPrefix.Length));
        }

        internal static string DescriptionOf(Item item)
        {
            var def = DefinitionOf(item);
            // The Russian text is used only when the game language is Russian and the definition
            // has one. Otherwise the item's own description is used, or null for a null item.
            if (def != null && GameLanguage.Russian && !string.IsNullOrEmpty(def.DescriptionRu))
                return def.DescriptionRu;
            return item != null ? item.description : null;
        }

        public static void EnsureRegistered()
        {
            PingUpgrades.MigrateLegacyPins();
            if (_registered)
                return;

            var statsManager = StatsManager.instance;
            // Returns without setting _registered, so a later call retries.
            if (statsManager == null)
            {
                Plugin.Log.LogWarning("[Upgrades] StatsManager missing at registration time; skipping.");
                return;
            }

            GameObject template = FindTemplatePrefab(statsManager, out Item templateItem);
            // Also returns with _registered unset, so the next RunStartStats tries again.
            if (template == null)
            {
                Plugin.Log.LogError("[Upgrades] Could not find a vanilla player upgrade prefab to clone. Custom upgrades disabled this session.");
                return;
            }

            _templateHolder = new GameObject("IHM_UpgradeTemplates");
            // Clones instantiated under this inactive parent are inactive in the hierarchy, so
            // their stock behaviours don't start.
            _templateHolder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_templateHolder);

            int built = 0;
            foreach (var def in _definitions)
            {
                // Each definition is built on its own, so one exception does not stop the rest.
                try
                {
                    if (BuildAndRegister(def, template, templateItem))
                        built++;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"[Upgrades] Failed to build upgrade '{def.Id}': {e}");
                }
            }

            // Set even when some builds failed, so failed definitions are not retried this
            // session.
            _registered = true;
            Plugin.Log.LogInfo($"[Upgrades] Registered {built}/{_definitions.Count} custom shop upgrades.");
        }

        private static GameObject FindTemplatePrefab(StatsManager statsManager, out Item templateItem)
        {
            templateItem = null;

            // The health upgrade is preferred. Otherwise the first entry found whose prefab has an
            // ItemUpgrade marked isPlayerUpgrade is used.
            if (statsManager.itemDictionary.TryGetValue("Item Upgrade Player Health", out var health)
                && TryResolvePrefab(health, out var prefab))
            {
                templateItem = health;
                return prefab;
            }

            foreach (var entry in statsManager.itemDictionary.Values)
            {
                if (entry == null || entry.itemType != SemiFunc.itemType.player_upgrade)
                    continue;
                if (!TryResolvePrefab(entry, out prefab))
                    continue;
                var itemUpgrade = prefab.GetComponent<ItemUpgrade>();
                if (itemUpgrade != null && itemUpgrade.isPlayerUpgrade)
                {
                    templateItem = entry;
                    return prefab;
                }
            }
            return null;
        }

        private static bool TryResolvePrefab(Item item, out GameObject prefab)
        {
            prefab = item != null && item.prefab != null ? item.prefab.Prefab : null;
            // A prefab counts only if it carries ItemUpgrade, which BuildAndRegister needs on the
            // clone.
            return prefab != null && prefab.GetComponent<ItemUpgrade>() != null;
        }

        private static bool BuildAndRegister(Definition def, GameObject template, Item templateItem)
        {
            // Ids covered by the skill tree are registered with a null item, which keeps their
            // levels storable without a shop entry.
            if (LivesInSkillTree(def.Id))
            {
                // No item: registered as stored, not sold.
                Upgrades.RegisterUpgrade(def.Id, null, def.StartAction,
                    def.UpgradeAction == null ? null : (avatar, level) => def.UpgradeAction(avatar, level));
                Plugin.Log.LogInfo($"[Upgrades] '{def.Id}' moved to the skill tree: stored, not sold.");
                return true;
            }

            GameObject clone = UnityEngine.Object.Instantiate(template, _templateHolder.transform);
            clone.name = $"IHM_Upgrade_{def.Id}";

            // Drop the stock effect behaviour so only our hook reacts (otherwise
            // e.g. ItemUpgradePlayerHealth would apply a hard-coded health bonus).
            foreach (var comp in clone.GetComponents<MonoBehaviour>())
            {
                // ItemUpgrade itself does not match this prefix, so it stays on the clone.
                if (comp != null && comp.GetType().Name.StartsWith("ItemUpgradePlayer", StringComparison.Ordinal))
                    UnityEngine.Object.DestroyImmediate(comp);
            }

            var itemUpgrade = clone.GetComponent<ItemUpgrade>();
            // A fresh event drops the template's listeners. PlayerUpgradeHook then adds OnUpgrade
            // to it in Start.
            itemUpgrade.upgradeEvent = new UnityEngine.Events.UnityEvent();
            itemUpgrade.isPlayerUpgrade = true;

            var hook = clone.AddComponent<PlayerUpgradeHook>();
            hook.UpgradeId = def.Id;

            var value = ScriptableObject.CreateInstance<Value>();
            value.name = "IHM Value " + def.Id;
            value.valueMin = value.valueMax = def.BaseShopPrice * PriceToValue;

            var item = ScriptableObject.CreateInstance<Item>();
            item.name = ItemPrefix + def.Id;
            item.itemName = def.DisplayName;
            item.description = def.Description;
            item.itemType = SemiFunc.itemType.player_upgrade;
            // Volume, icon, colour, rotation and physicality are copied from the template item so
            // the clone looks and fits the same.
            item.itemVolume = templateItem.itemVolume;
            item.emojiIcon = templateItem.emojiIcon;
            item.colorPreset = templateItem.colorPreset;
            item.value = value;
            // Limits are at least 1 even for a MaxLevel of 0.
            item.maxAmount = Mathf.Max(1, def.MaxLevel);
            item.maxAmountInShop = Mathf.Max(1, def.ShopCopies);
            item.maxPurchase = !def.Consumable;
            item.maxPurchaseAmount = Mathf.Max(1, def.MaxLevel);
            item.minPlayerCount = 1;
            item.spawnRotationOffset = templateItem.spawnRotationOffset;
            item.physicalItem = templateItem.physicalItem;

            var attributes = clone.GetComponent<ItemAttributes>();
            // Points the clone at the new Item; this assumes the template carries ItemAttributes.
            attributes.item = item;

            if (!string.IsNullOrEmpty(def.IconFile))
                UpgradeAppearance.Apply(clone, def.Id, def.IconFile);

            // A refused item returns false and is not counted as built.
            if (Items.RegisterItem(attributes) == null)
            {
                Plugin.Log.LogError($"[Upgrades] REPOLib refused to register item for '{def.Id}'.");
                return false;
            }

            // The wrapper runs the definition's action and then refreshes StatsUI for the local
            // player, so the new level shows at once.
            Upgrades.RegisterUpgrade(
                def.Id,
                item,
                def.StartAction,
                (avatar, level) =>
                {
                    def.UpgradeAction?.Invoke(avatar, level);
                    if (avatar != null && avatar.isLocal && StatsUI.instance != null && PlayerController.instance != null)
                        StatsUI.instance.Fetch();
                });

            var stats = StatsManager.instance;
            // Adds a display entry only when none exists, which keeps an existing one.
            if (stats != null && stats.upgradesInfo != null && !stats.upgradesInfo.ContainsKey(def.Id))
                stats.upgradesInfo[def.Id] = new StatsManager.UpgradeInfo { displayName = def.DisplayName };

            Plugin.Log.LogInfo($"[Upgrades] Built '{def.Id}' ({def.DisplayName}) maxLvl={def.MaxLevel} price~{def.BaseShopPrice}.");
            return true;
        }

        /// <summary>
        /// Binds our upgrades and the skill-tree ids to the dictionaries
        /// StatsManager loaded from the save, which preserves existing levels.
        /// </summary>
        [HarmonyPatch(typeof(Upgrades), "RegisterUpgrades")]
        private static class BindSavedLevels
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                PingUpgrades.MigrateLegacyPins();
                var stats = StatsManager.instance;
                if (stats == null)
                    return;

                // Only our registry defs and the skill-tree ids are bound.
                foreach (var up in Upgrades.PlayerUpgrades)
                {
                    // Only ids in this registry or with the IHM_ST_ prefix are rebound. After
                    // that, the upgrade reads and writes the saved levels in place. Migration runs
                    // first, so a Ping Anywhere dictionary it created is found here.
                    if ((FindDefinition(up.UpgradeId) != null
                            || up.UpgradeId.StartsWith("IHM_ST_", StringComparison.Ordinal))
                        && stats.dictionaryOfDictionaries.TryGetValue(
                            "playerUpgrade" + up.UpgradeId, out var saved))
                        up.PlayerDictionary = saved;
                }
            }
        }

        /// <summary>
        /// Maps any definition's playerUpgrade key to its registered display
        /// name before vanilla's lookup runs.
        /// </summary>
        [HarmonyPatch(typeof(StatsUI), "GetUpgradeDisplayName")]
        private static class DisplayNamePatch
        {
            [HarmonyPrefix]
            private static bool Prefix(string key, ref string __result)
            {
                if (string.IsNullOrEmpty(key))
                    return true;
                // For example, "playerUpgradeIHM_PingInfo" becomes "IHM_PingInfo" and resolves to
                // "Ping Info". A key without the prefix is matched as it is.
                string id = key.StartsWith("playerUpgrade", StringComparison.Ordinal)
                    ? key.Substring("playerUpgrade".Length)
                    : key;
                foreach (var def in _definitions)
                {
                    if (def.Id == id)
                    {
                        __result = def.DisplayName;
                        // Returning false skips the vanilla lookup. Unmatched keys fall through to
                        // it.
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Registers our definitions after RunStartStats has set up the run's stats.
        /// </summary>
        [HarmonyPatch(typeof(StatsManager), "RunStartStats")]
        private static class RegisterPatch
        {
            /// <summary>
            /// HarmonyBefore orders this postfix ahead of REPOLib's patches on RunStartStats.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyBefore("REPOLib")]
            private static void Postfix() => EnsureRegistered();
        }
    }
}
