using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace IncreaseHardMod.Patches.Effects;

// Companion to MoreStandsForShops: after ShopManager.GetAllItemsFromStatsManager has
// filled the potential upgrade pool (running after MoreStands' own patch), the grab
// strength upgrade is guaranteed a place in the pool. If it is missing it is added;
// if it is already there, that entry is moved to the end of the pool. Nothing happens
// once the upgrade has been bought up to its purchase limit.
//
// Only active when MoreStandsForShops is installed (presence check below).
[HarmonyPatch(typeof(ShopManager), nameof(ShopManager.GetAllItemsFromStatsManager))]
internal static class GuaranteedStrengthUpgrade
{
    private const string MoreStandsGuid = "ExampleAuthor.MoreStandsForShops";
    // Stats key of the grab strength upgrade.
    private const string StrengthItem = "Item Upgrade Player Grab Strength";

    internal static bool MoreStandsInstalled
    {
        get
        {
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(MoreStandsGuid))
                return true;
            // Fallback in case the plugin is installed under a different GUID.
            return BepInEx.Bootstrap.Chainloader.PluginInfos.Values.Any(
                p => p?.Metadata?.GUID != null
                && p.Metadata.GUID.IndexOf("MoreStandsForShops", StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }

    /// <summary>
    /// This runs after the MoreStands patch, so the pool it edits is already final.
    /// </summary>
    [HarmonyAfter(MoreStandsGuid)]
    [HarmonyPriority(Priority.Last)]
    [HarmonyPostfix]
    private static void Postfix(ShopManager __instance)
    {
        if (!ModConfig.GuaranteedStrengthEnabled.Value
            || __instance == null
            || !SemiFunc.IsMasterClientOrSingleplayer()
            || !MoreStandsInstalled
            || StatsManager.instance == null)
        {
            return;
        }

        // Any exception is caught, so a failure here only logs a warning instead of breaking shop
        // generation.
        try
        {
            Item strength;
            if (!StatsManager.instance.itemDictionary.TryGetValue(StrengthItem, out strength)
                || strength == null)
            {
                return;
            }

            // Already bought up to the limit: leave the pool alone.
            if (strength.maxPurchase
                && StatsManager.instance.GetItemsUpgradesPurchasedTotal(strength.name)
                    >= strength.maxPurchaseAmount)
            {
                return;
            }

            List<Item> pool = __instance.potentialItemUpgrades;
            if (pool == null)
                pool = __instance.potentialItemUpgrades = new List<Item>();

            // Add the upgrade when missing; otherwise move the existing entry to the end.
            int first = pool.FindIndex(i => i != null && i.name == StrengthItem);
            bool inserted = first < 0;
            if (inserted)
            {
                pool.Add(strength);
            }
            else
            {
                Item kept = pool[first];
                pool.RemoveAt(first);
                pool.Add(kept);
            }
            Plugin.Log.LogInfo($"[Shop] Strength upgrade guaranteed with MoreStandsForShops ({(inserted ? "added to" : "moved up in")} an upgrade pool of {pool.Count}).");
        }
        catch (Exception ex)
        {
            // Never let the shop logic crash the shop spawn.
            Plugin.Log.LogWarning($"[Shop] Strength guarantee failed harmlessly: {ex.Message}");
        }
    }
}
