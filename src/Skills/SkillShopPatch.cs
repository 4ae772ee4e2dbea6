/*
 * Removes upgrades that the skill tree grants from the shop and the upgrade stand, but only while
 * the player-upgrades option is on. After the shop manager fills its candidate lists, the host
 * strips matching entries from every list and moves the skill point item to the end of the upgrade
 * list. When the upgrade stand's weighted pick is a tree upgrade, it is drawn again, and
 * shop-level spawns of such prefabs are cancelled. All three paths share the same component-based
 * test for tree-owned upgrades.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using IncreaseHardMod.Skills;
using REPOLib.Modules;
using UnityEngine;

namespace IncreaseHardMod.Skills
{
    // Keeps the upgrades the skill tree grants out of the shop's stock lists, and moves the
    // tree's point item to the end of the upgrade list.
    [HarmonyPatch(typeof(ShopManager), nameof(ShopManager.GetAllItemsFromStatsManager))]
    internal static class SkillShopPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ShopManager __instance)
        {
            // Only the host or a single player edits the lists, and other clients skip the whole
            // pass.
            if (!ModConfig.PlayerUpgradesEnabled.Value || !SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }
            // Each Strip call returns how many entries it removed, so the sum counts every tree
            // upgrade taken out of the four lists.
            int vanilla = Strip(__instance.potentialItemUpgrades) + Strip(__instance.potentialItems)
                + Strip(__instance.potentialItemConsumables) + Strip(__instance.potentialItemHealthPacks);
            if (__instance.potentialSecretItems != null)
            {
                foreach (List<Item> list in __instance.potentialSecretItems.Values)
                {
                    vanilla += Strip(list);
                }
            }
            var pool = __instance.potentialItemUpgrades;
            // Only the last copy of the point item is moved. For example, in a five-entry pool
            // with it at index 1, it is removed and re-added at index 4. An index of -1 (item
            // absent or pool null) skips the move.
            int markIndex = pool != null ? pool.FindLastIndex(IsSkillPoint) : -1;
            if (markIndex >= 0 && markIndex != pool.Count - 1)
            {
                Item mark = pool[markIndex];
                pool.RemoveAt(markIndex);
                pool.Add(mark);
            }
            Plugin.Log.LogInfo($"[Skills] Shop: removed {vanilla} vanilla tree upgrade entr(ies); "
                + $"Skill Point {(markIndex >= 0 ? "stocked first" : "not offered")}.");
        }

        private static int Strip(List<Item> list)
        {
            // A null list counts as zero removed, and RemoveAll filters the list in place.
            return list == null ? 0 : list.RemoveAll(IsTreeOwnedVanilla);
        }

        // Identifies the point item by its asset name, not by display text.
        internal static bool IsSkillPoint(Item item)
        {
            return item != null && item.name == "IHM Upgrade IHM_ST_PointItem";
        }

        internal static bool IsTreeOwnedVanilla(Item item)
        {
            // Items without a prefab reference are never treated as tree-owned.
            return item != null && item.prefab != null && IsTreeOwnedVanilla(item.prefab.Prefab);
        }

        // Identified by the game's own upgrade components — never by name text.
        internal static bool IsTreeOwnedVanilla(GameObject prefab)
        {
            // Passing true makes the search include inactive children, so a component on a
            // disabled child object still marks the prefab.
            return prefab != null && (prefab.GetComponentInChildren<ItemUpgradeMapPlayerCount>(true) != null
                || prefab.GetComponentInChildren<ItemUpgradePlayerTumbleWings>(true) != null
                || prefab.GetComponentInChildren<ItemUpgradeDeathHeadBattery>(true) != null);
        }

        // When the upgrade stand picks a tree-owned upgrade, re-draw the weighted pick until it
        // is an item the tree does not own.
        [HarmonyPatch(typeof(UpgradeStand), nameof(UpgradeStand.GetWeightedUpgradeExcluding))]
        private static class RerollStand
        {
            /// <summary>
            /// Set while the postfix calls the original method itself, so those nested calls return
            /// their raw pick instead of re-entering this logic.
            /// </summary>
            private static bool _repicking;

            [HarmonyPostfix]
            private static void Postfix(UpgradeStand __instance, Item excludeItem,
                Dictionary<string, int> displayedCounts, Dictionary<string, int> selectedDuringReroll,
                bool secondAttempt, ref Item __result)
            {
                if (_repicking || !ModConfig.PlayerUpgradesEnabled.Value || !IsTreeOwnedVanilla(__result))
                {
                    return;
                }
                var barred = __result;
                _repicking = true;
                try
                {
                    // Makes up to 12 fresh draws with the same arguments, and the first one the
                    // tree does not own replaces the result.
                    for (int i = 0; i < 12; i++)
                    {
                        var next = __instance.GetWeightedUpgradeExcluding(
                            excludeItem, displayedCounts, selectedDuringReroll, secondAttempt);
                        if (!IsTreeOwnedVanilla(next))
                        {
                            __result = next;
                            return;
                        }
                    }
                    __result = null; // nothing but tree entries in the pool: leave the slot empty
                }
                finally
                {
                    // Runs on both the early return and the fall-through, so the guard is always
                    // cleared and the log names the barred item and what replaced it.
                    _repicking = false;
                    Plugin.Log.LogInfo($"[Skills] Reroll stand: replaced {barred.name} with "
                        + $"{(__result != null ? __result.name : "nothing (slot kept)")}.");
                }
            }
        }

        // Blocks tree-owned upgrades from spawning on a shop shelf.
        [HarmonyPatch(typeof(PunManager), nameof(PunManager.ItemSpawnApply))]
        private static class BlockSpawn
        {
            [HarmonyPrefix]
            private static bool Prefix(PunManager.ItemSpawn _spawn)
            {
                // Outside shop levels, or with the option off, every spawn goes ahead unchanged.
                if (!ModConfig.PlayerUpgradesEnabled.Value || !SemiFunc.RunIsShop())
                {
                    return true;
                }
                GameObject prefab = null;
                try
                {
                    // Any exception while reading the prefab leaves it null, which lets the spawn
                    // proceed.
                    prefab = _spawn.prefab != null ? _spawn.prefab.Prefab : null;
                }
                catch
                {
                }
                if (!IsTreeOwnedVanilla(prefab))
                {
                    return true;
                }
                Plugin.Log.LogInfo($"[Skills] Shop: blocked {prefab.name} from a shelf (the skill tree owns it).");
                // Returning false makes Harmony skip ItemSpawnApply, so the item is not placed.
                return false;
            }
        }
    }
}
