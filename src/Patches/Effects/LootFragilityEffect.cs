using HarmonyLib;
using IncreaseHardMod.Modifiers;
using UnityEngine;

namespace IncreaseHardMod.Patches.Effects;

/// <summary>
/// <b>Fragile loot</b> / <b>Protected loot</b>: scales the fragility of valuables when
/// their impact detector starts.
/// </summary>
[HarmonyPatch(typeof(PhysGrabObjectImpactDetector), nameof(PhysGrabObjectImpactDetector.Start))]
internal static class LootFragilityEffect
{
    [HarmonyPostfix]
    private static void Postfix(PhysGrabObjectImpactDetector __instance)
    {
        // Non-valuables keep their fragility.
        if (!__instance.isValuable) return;

        var mods = ModifierManager.Current;
        // Only one factor applies: when both modifiers are active, Fragile loot wins.
        if (mods.Has(ModifierType.FragileLoot))
            __instance.fragility *= ModConfig.FragileLootFactor.Value;
        else if (mods.Has(ModifierType.ProtectedLoot))
            __instance.fragility *= ModConfig.ProtectedLootFactor.Value;
    }
}
