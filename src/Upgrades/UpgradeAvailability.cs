using System;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;

namespace IncreaseHardMod.Upgrades;

/// <summary>
/// Shop availability for this mod's upgrade items: StatsManager.GetItemsUpgradesPurchasedTotal
/// is adjusted for our items so an item stays purchasable while any player still has room
/// and is reported as exhausted once the level cap is reached.
/// </summary>
internal static class UpgradeAvailability
{
    // Same item-name prefix the shop upgrade items carry.
    private const string ItemPrefix = "IHM Upgrade ";

    /// <summary>True once every considered player owns maxLevel.</summary>
    internal static bool Exhausted(string id, int maxLevel)
    {
        // Shared upgrades are exhausted once the team level reaches the cap, whatever any single
        // player holds.
        if (TruckUpgrades.IsShared(id))
            return TruckUpgrades.TeamLevel(id) >= maxLevel;
        var upgrade = REPOLib.Modules.Upgrades.GetUpgrade(id);
        var players = GameDirector.instance != null ? GameDirector.instance.PlayerList : null;
        if (upgrade == null || players == null)
            return false;
        var any = false;
        foreach (var player in players)
        {
            if (player == null || string.IsNullOrEmpty(player.steamID))
                continue;
            any = true;
            if (upgrade.GetLevel(player) < maxLevel)
                return false;
        }
        // With no valid players it reports false, so the item stays on sale.
        return any;
    }


    /// <summary>
    /// Reports the max level for exhausted non-consumable upgrade items and at most
    /// max - 1 otherwise, so the item stays purchasable until the cap is reached.
    /// </summary>
    [HarmonyPatch(typeof(StatsManager), "GetItemsUpgradesPurchasedTotal")]
    private static class PurchaseTotal
    {
        [HarmonyPostfix]
        private static void Postfix(string itemName, ref int __result)
        {
            // Only items named with the mod's prefix are adjusted; all other items keep the game's
            // count.
            if (itemName == null || !itemName.StartsWith(ItemPrefix, StringComparison.Ordinal))
                return;
            var definition = PlayerUpgradeRegistry.FindDefinition(
                itemName.Substring(ItemPrefix.Length));
            if (definition == null || definition.Consumable)
                return;
            var max = Mathf.Max(1, definition.MaxLevel);
            // Below the cap the count is held at no more than max - 1, so the shop always sees
            // room left. Example: max 5, not exhausted, count 7 becomes 4.
            __result = UpgradeAvailability.Exhausted(definition.Id, max) ? max : Mathf.Min(__result, max - 1);
        }
    }
}
