/*
 * Shop price events: a fixed catalogue of named events, each carrying multipliers for items,
 * upgrades, health packs and power crystals. RollForShop decides by the configured chance whether
 * an event happens. Pick then draws one, weighted by tier and difficulty, skipping events banned
 * in BlackMarket, and Set makes it Current and logs it. The chosen id, or 0 for none, is broadcast
 * through ModNetwork. The multiplier properties read 1 unless the feature is enabled and an event
 * is set, and the Harmony postfixes apply them to upgrade, health pack and crystal prices.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;
using Photon.Pun;
using IncreaseHardMod.Networking;

namespace IncreaseHardMod.Economy;

// ===================================================================
//  Shop prices
// ===================================================================

internal sealed class ShopEconomyEvent
{
    /// <summary>
    /// Holds the 1-based position in All, which serves as the network id and the BlackMarket ban
    /// key.
    /// </summary>
    public int Id;
    public string Name = null!, Description = null!;
    public EconomyTier Tier;
    /// <summary>
    /// Price multipliers; a value of 1 leaves a price unchanged.
    /// </summary>
    public float Item = 1, Upgrade = 1, Health = 1, Crystal = 1;
}

internal static class ShopEconomy
{
    public static readonly List<ShopEconomyEvent> All = [];

    private static void Add(string name, EconomyTier tier,
        float item, float upgrade, float health, float crystal, string desc)
    {
        // Ids follow insertion order, so reordering the Add calls below changes which event an id
        // means on peers.
        All.Add(new ShopEconomyEvent
        {
            Id = All.Count + 1, Name = name, Tier = tier, Item = item,
            Upgrade = upgrade, Health = health, Crystal = crystal, Description = desc
        });
    }

    static ShopEconomy()
    {
        Add("Black Friday", EconomyTier.VeryGood, .55f, .55f, .55f, .55f, "Everything is 45% off.");
        Add("Grand Opening", EconomyTier.VeryGood, .6f, .6f, .7f, .7f, "Opening-week prices: 30-40% off.");
        Add("Weekend Sale", EconomyTier.Good, .8f, 1f, 1f, 1f, "Items are 20% off.");
        Add("Upgrade Discount", EconomyTier.Good, 1f, .6f, 1f, 1f, "Upgrades are 40% off.");
        Add("Medic Sale", EconomyTier.Good, 1f, 1f, .5f, 1f, "Health packs are half price.");
        Add("Crystal Clearance", EconomyTier.Good, 1f, 1f, 1f, .6f, "Power crystals are 40% off.");
        Add("Loyalty Program", EconomyTier.Good, .85f, .85f, .85f, .85f, "Everything is 15% off.");
        Add("Boutique Day", EconomyTier.Mixed, 1.3f, .7f, 1f, 1f, "Items cost 30% more, upgrades are 30% off.");
        Add("Field Hospital", EconomyTier.Mixed, 1f, 1f, .6f, 1.4f, "Health packs are 40% off, crystals cost 40% more.");
        Add("Arms Race", EconomyTier.Mixed, .75f, 1.3f, 1f, 1f, "Items are 25% off, upgrades cost 30% more.");
        Add("Supply Run", EconomyTier.Mixed, 1.2f, 1f, 1f, .7f, "Crystals are 30% off, items cost 20% more.");
        Add("Inflation", EconomyTier.Bad, 1.3f, 1.3f, 1.3f, 1.3f, "Everything costs 30% more.");
        Add("Import Tax", EconomyTier.Bad, 1.25f, 1f, 1f, 1f, "Items cost 25% more.");
        Add("Luxury Tax", EconomyTier.Bad, 1.4f, 1f, 1f, 1f, "Items cost 40% more.");
        Add("Upgrade Surcharge", EconomyTier.Bad, 1f, 1.4f, 1f, 1f, "Upgrades cost 40% more.");
        Add("Medical Shortage", EconomyTier.Bad, 1f, 1f, 1.5f, 1f, "Health packs cost 50% more.");
        Add("Crystal Shortage", EconomyTier.Bad, 1f, 1f, 1f, 1.5f, "Power crystals cost 50% more.");
        Add("Market Manipulation", EconomyTier.VeryBad, 1.6f, 1.6f, 1.6f, 1.6f, "Everything costs 60% more.");
        Add("Hyper Inflation", EconomyTier.VeryBad, 1.9f, 1.7f, 1.7f, 1.7f, "Prices are 70-90% higher.");
        Add("Security Tax", EconomyTier.VeryBad, 1.5f, 1.5f, 1f, 1f, "Items and upgrades cost 50% more.");
    }

    public static ShopEconomyEvent? Current { get; private set; }
    /// <summary>
    /// Disabling the config turns every multiplier back to 1 without clearing Current.
    /// </summary>
    private static bool On => ModConfig.ShopEconomyEnabled.Value && Current != null;

    public static float ItemMult => On ? Current!.Item : 1;
    public static float UpgradeMult => On ? Current!.Upgrade : 1;
    public static float HealthMult => On ? Current!.Health : 1;
    public static float CrystalMult => On ? Current!.Crystal : 1;

    public static void Set(int id)
    {
        // Id 0 or any out-of-range id clears the event.
        Current = id > 0 && id <= All.Count ? All[id - 1] : null;
        if (Current != null) Plugin.Log.LogInfo($"[ShopEconomy] {Current.Name}: {Current.Description}");
    }

    public static void RollForShop()
    {
        var id = 0;
        // Random.Range with ints returns 0 to 99, so a chance of 30 gives a 30% roll and a chance
        // of 0 never picks.
        if (ModConfig.ShopEconomyEnabled.Value && Random.Range(0, 100) < ModConfig.ShopEconomyChance.Value)
            id = Pick();
        Set(id);
        // Broadcasts even when no event was picked, so peers also clear a previous one.
        ModNetwork.Instance?.BroadcastShopEconomy(id);
    }

    public static void Clear()
    {
        Set(0);
        // Only the host or singleplayer broadcasts the clear; other clients reset only their local
        // state.
        if (SemiFunc.IsMasterClientOrSingleplayer())
            ModNetwork.Instance?.BroadcastShopEconomy(0);
    }

    private static int Pick()
    {
        // Bad-event weight grows 6% per difficulty step, capped at 2.5, and good weight shrinks by
        // its square root. Example: 10 steps give bad 1.6 and good about .79, so the weights are
        // VeryGood 1.19, Good 3.95, Mixed 3, Bad 8 and VeryBad 2.4.
        var bad = Mathf.Clamp(1f + .06f * Difficulty.Steps, 1f, 2.5f);
        var good = 1f / Mathf.Sqrt(bad);
        float Weight(EconomyTier tier) => tier switch
        {
            EconomyTier.VeryGood => 1.5f * good,
            EconomyTier.Good => 5f * good,
            EconomyTier.Mixed => 3f,
            EconomyTier.Bad => 5f * bad,
            _ => 1.5f * bad
        };

        var total = 0f;
        foreach (var e in All)
            if (!BlackMarket.IsBanned(BlackMarket.Kind.ShopEconomy, e.Id.ToString())) total += Weight(e.Tier);
        // If every event is banned there is no weight left, which means no event.
        if (total <= 0) return 0;

        // Subtracts weights in list order until the roll is used up. The final return 0 covers
        // float rounding that runs past the last event.
        var roll = Random.value * total;
        foreach (var e in All)
        {
            if (BlackMarket.IsBanned(BlackMarket.Kind.ShopEconomy, e.Id.ToString())) continue;
            roll -= Weight(e.Tier);
            if (roll <= 0) return e.Id;
        }

        return 0;
    }

    [HarmonyPatch(typeof(ShopManager), nameof(ShopManager.UpgradeValueGet))]
    private static class UpgradePrice
    {
        [HarmonyPostfix]
        private static void Postfix(ref float __result) =>
            __result = Mathf.Ceil(__result * UpgradeMult);
    }

    [HarmonyPatch(typeof(ShopManager), nameof(ShopManager.HealthPackValueGet))]
    private static class HealthPrice
    {
        [HarmonyPostfix]
        private static void Postfix(ref float __result) => __result = Mathf.Ceil(__result * HealthMult);
    }

    [HarmonyPatch(typeof(ShopManager), nameof(ShopManager.CrystalValueGet))]
    private static class CrystalPrice
    {
        [HarmonyPostfix]
        private static void Postfix(ref float __result) => __result = Mathf.Ceil(__result * CrystalMult);
    }
}
