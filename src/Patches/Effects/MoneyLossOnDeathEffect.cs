using HarmonyLib;
using IncreaseHardMod.Modifiers;
using UnityEngine;

namespace IncreaseHardMod.Patches.Effects;

/// <summary>
/// <b>Money loss on death</b>: when a player dies, the host removes the configured
/// percentage of the run's currency.
/// </summary>
[HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.PlayerDeathRPC))]
internal static class MoneyLossOnDeathEffect
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        var mods = ModifierManager.Current;
        if (!mods.Has(ModifierType.MoneyLossOnDeath)) return;

        // Only the host changes currency; this postfix also runs on clients receiving the death
        // RPC.
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

        int totalCurrency = SemiFunc.StatGetRunCurrency();
        // With no currency there is nothing to take.
        if (totalCurrency <= 0) return;

        // Rounded down, for example 15% of 50 is 7; small totals can come to 0, which is skipped.
        int lost = Mathf.FloorToInt(totalCurrency * (mods.MoneyLossPercent / 100f));
        if (lost <= 0) return;

        SemiFunc.StatSetRunCurrency(totalCurrency - lost);
    }
}
