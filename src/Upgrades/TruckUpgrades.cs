using System;
using System.Linq;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;

namespace IncreaseHardMod.Upgrades;

/// <summary>
/// Truck upgrades sold in the shop. They're team upgrades: every upgrade applies to
/// everyone, with the level resolved as the team maximum.
///
/// - Heal Power: all healing heals more per level, compounding multiplicatively.
/// - Charge Efficiency: every level multiplies the truck charging station's remaining
///   energy drain; at least 5% of the drain always remains.
/// - Loot Cash-In: a one-time unlock that automatically sells the level's leftover
///   loose valuables once every extraction point is completed. Requires the truck
///   upgrades switch.
/// </summary>
internal static class TruckUpgrades
{
    public const string HealId = "IHM_TruckHeal";
    public const string ChargeId = "IHM_TruckCharge";
    public const string SellId = "IHM_TruckSell";

    // Shared upgrades: one team-wide level per upgrade. The level is stored in the run
    // stats and pushed into every member's PlayerUpgrade level, so members below the
    // highest level are brought up to it.
    private static readonly string[] SharedIds = new[] { HealId, ChargeId, SellId }
        .Concat(ShopUpgrades.Ids).ToArray();
    internal static bool IsShared(string id) => Array.IndexOf(SharedIds, id) >= 0;
    internal static void StoreShared(string id, int level)
    {
        // Only the host (or a solo game) writes the shared level; ids outside the shared list are
        // ignored.
        if (!IsShared(id) || !SemiFunc.IsMasterClientOrSingleplayer() || StatsManager.instance == null)
            return;
        var realId = "IHM_Shared_" + id;
        // Stored under a prefixed key so it cannot collide with the game's own run stats;
        // TeamLevel reads the same key back.
        StatsManager.instance.runStats[realId] = level;          // synced, stable run store
        if (PunManager.instance != null)
            PunManager.instance.UpdateStat("runStats", realId, level);
        ShareLevels();
    }
    internal static void ShareLevels()
    {
        // Host-only, so clients never write levels themselves; they receive the raised values
        // instead.
        if (!SemiFunc.IsMasterClientOrSingleplayer() ||
            GameDirector.instance == null || GameDirector.instance.PlayerList == null)
            return;
        foreach (var id in SharedIds)
        {
            var upgrade = REPOLib.Modules.Upgrades.GetUpgrade(id);
            if (upgrade == null)
                continue;
            var level = TeamLevel(id);
            var def = PlayerUpgradeRegistry.FindDefinition(id);
            // Clamped again here so a stored level above a lowered max level is never pushed to
            // players.
            if (def != null)
                level = Mathf.Min(level, def.MaxLevel);
            foreach (var player in GameDirector.instance.PlayerList)
            {
                // Only raises levels, never lowers them, so a member already at or above the team
                // level is left alone; entries without a steam ID are skipped.
                if (player != null && !string.IsNullOrEmpty(player.steamID)
                    && upgrade.GetLevel(player) < level)
                    upgrade.SetLevel(player, level);
            }
        }
    }

    public static void Register()
    {
        // With either switch off, nothing is defined, so TeamLevel finds no upgrade and every
        // effect stays at vanilla.
        if (!ModConfig.PlayerUpgradesEnabled.Value || !ModConfig.TruckUpgradesEnabled.Value)
            return;

        PlayerUpgradeRegistry.Define(new PlayerUpgradeRegistry.Definition
        {
            Id = HealId,
            DisplayName = "Heal Power",
            Description =
                $"Truck upgrade (whole team): all healing heals " +
                $"{ModConfig.TruckHealPercentPerLevel.Value * 100f:0.#}% more per level, " +
                "compounding (each level multiplies the previous heal).",
            DescriptionRu =
                $"Улучшение машины (вся команда): всё лечение лечит на " +
                $"{ModConfig.TruckHealPercentPerLevel.Value * 100f:0.#}% больше за уровень, " +
                "с накоплением (каждый уровень умножает предыдущий).",
            MaxLevel = Mathf.Max(1, ModConfig.TruckHealMaxLevel.Value),
            BaseShopPrice = ModConfig.TruckHealBaseCost.Value,
            IconFile = "Upgrade_Truck_Heal-Power.png",
        });

        PlayerUpgradeRegistry.Define(new PlayerUpgradeRegistry.Definition
        {
            Id = ChargeId,
            DisplayName = "Charge Efficiency",
            Description =
                "Truck upgrade (whole team): each level multiplies the charging station's " +
                "remaining energy drain; at least 5% drain remains.",
            DescriptionRu =
                "Улучшение машины (вся команда): каждый уровень уменьшает расход энергии " +
                "зарядной станции; минимум 5% расхода остаётся.",
            MaxLevel = Mathf.Max(1, ModConfig.TruckChargeMaxLevel.Value),
            BaseShopPrice = ModConfig.TruckChargeBaseCost.Value,
            IconFile = "Upgrade_Truck_Charge-Power.png",
        });

        PlayerUpgradeRegistry.Define(new PlayerUpgradeRegistry.Definition
        {
            Id = SellId,
            DisplayName = "Loot Cash-In",
            Description =
                "Truck upgrade (whole team): once owned, leftover valuables are auto-cashed when " +
                "every quota is closed. One-time unlock.",
            DescriptionRu =
                "Улучшение машины (вся команда): когда все квоты закрыты, оставшиеся ценности " +
                "продаются автоматически. Покупается один раз.",
            MaxLevel = 1,
            BaseShopPrice = ModConfig.TruckSellCost.Value,
            IconFile = "Upgrade_Truck_Cache.png",
        });

        // Shop upgrades register after the truck upgrades, and only when both switches are on.
        ShopUpgrades.Register();
    }

    /// <summary>
    /// The team's level for a truck upgrade: the highest of the stored shared level and
    /// every known member's PlayerUpgrade level, clamped to the definition's max level.
    /// </summary>
    public static int TeamLevel(string id)
    {
        if (!ModConfig.PlayerUpgradesEnabled.Value || !ModConfig.TruckUpgradesEnabled.Value)
            return 0;

        var upgrade = REPOLib.Modules.Upgrades.GetUpgrade(id);
        if (upgrade == null)
            return 0;

        // Starts at the stored shared level, then takes the maximum over every player entry, so
        // the highest owner sets the team level.
        var level = 0;
        if (StatsManager.instance != null
            && StatsManager.instance.runStats.TryGetValue("IHM_Shared_" + id, out var shared))
            level = shared;

        foreach (var entry in upgrade.PlayerDictionary.Values)
            level = Mathf.Max(level, entry);

        var definition = PlayerUpgradeRegistry.FindDefinition(id);
        // With no definition only negatives are removed; with one the level is clamped to
        // 0..MaxLevel.
        return definition == null ? Mathf.Max(0, level) : Mathf.Clamp(level, 0, definition.MaxLevel);
    }

    /// <summary>
    /// Percent is clamped to 0..1, so each level multiplies healing by at most 2. Example: 0.2 per
    /// level at level 3 gives 1.2^3 = 1.728.
    /// </summary>
    public static float HealMultiplier =>
        Mathf.Pow(1f + Mathf.Clamp(ModConfig.TruckHealPercentPerLevel.Value, 0f, 1f), TeamLevel(HealId));

    /// <summary>
    /// Remaining-drain multiplier for the charging station: 1 => vanilla.
    /// Floored at 5% so charging never stops draining station energy entirely.
    /// </summary>
    public static float ChargeDrainMultiplier =>
        Mathf.Max(0.05f, Mathf.Pow(
            1f - Mathf.Clamp(ModConfig.TruckChargePercentPerLevel.Value, 0f, 0.95f),
            TeamLevel(ChargeId)));

    /// <summary>True once the team owns Loot Cash-In.</summary>
    public static bool SellUnlocked => TeamLevel(SellId) > 0;

    /// <summary>
    /// Whether the automatic sell can fire: the unlock is owned, this is the host, and
    /// all extraction points are completed.
    /// </summary>
    public static bool CanSellNow()
    {
        return SellUnlocked
            && SemiFunc.IsMasterClientOrSingleplayer()
            && RoundDirector.instance != null
            && RoundDirector.instance.allExtractionPointsCompleted;
    }

    /// <summary>
    /// Cash out all loose valuables still on the level for run currency. The sold value
    /// (scaled by the configured fraction) converts at dollarValueCurrent / 1000, capped
    /// by the configured share of the level's haul goal.
    /// </summary>
    public static int SellRemainingLoot()
    {
        // Repeats the host and extraction checks, so a direct call on a client or before
        // completion sells nothing and returns 0.
        if (!CanSellNow())
            return 0;

        var fraction = Mathf.Clamp01(ModConfig.TruckSellFraction.Value);
        var totalValue = 0f;

        foreach (var valuable in UnityEngine.Object.FindObjectsByType<ValuableObject>(
                     FindObjectsSortMode.None))
        {
            // Worthless or already-sold valuables are skipped; zeroing the rest means a second
            // pass finds nothing left to sell.
            if (valuable.dollarValueCurrent <= 0f)
                continue;

            totalValue += valuable.dollarValueCurrent;
            valuable.dollarValueCurrent = 0f;
        }

        // Rounds up, so any positive sold value yields at least 1 currency. Example: 25,000 value
        // at fraction 0.5 gives ceil(12.5) = 13.
        var currency = Mathf.CeilToInt(totalValue * fraction / 1000f);
        var quota = RoundDirector.instance != null ? RoundDirector.instance.haulGoal : 0;

        // Cap the per-level take at a share of the level's quota.
        if (quota > 0)
            currency = Mathf.Min(currency, Mathf.CeilToInt(quota
                * Mathf.Max(0f, ModConfig.TruckSellMaxQuotaShare.Value) / 1000f));

        // The value is zeroed even when the result is 0, so loot is used up without any payout.
        if (currency > 0)
            SemiFunc.StatSetRunCurrency(SemiFunc.StatGetRunCurrency() + currency);

        Plugin.Log.LogInfo(
            $"[TruckUpgrades] Loot Cash-In sold leftovers worth {totalValue:0} for {currency} currency (level quota {quota}).");
        return currency;
    }

    internal sealed class SellController : MonoBehaviour
    {
        private const float CheckInterval = 1f;

        private float _timer;
        private bool _soldThisLevel;
        private float _shareTimer;

        private void Update()
        {
            if (!ModConfig.TruckUpgradesEnabled.Value)
                return;

            // Uses unscaled time so level sharing keeps running while the game is paused or
            // time-scaled, and it runs outside levels too.
            _shareTimer -= Time.unscaledDeltaTime;
            if (_shareTimer <= 0f)
            {
                _shareTimer = 1f;
                ShareLevels();
            }

            if (RunManager.instance == null || RunManager.instance.levelCurrent == null)
                return;
            if (!SemiFunc.RunIsLevel())
            {
                // The flag resets whenever the run leaves a level, which rearms the sell for the
                // next level.
                _soldThisLevel = false;
                return;
            }

            _timer -= Time.deltaTime;
            if (_timer > 0f)
                return;

            _timer = CheckInterval;

            if (_soldThisLevel)
                return;

            // The flag is set only after a sell actually happens, so the check repeats every
            // second until the conditions are met.
            if (CanSellNow())
            {
                SellRemainingLoot();
                _soldThisLevel = true;
            }
        }
    }
}
