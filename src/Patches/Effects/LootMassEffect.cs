using HarmonyLib;
using IncreaseHardMod.Modifiers;
using UnityEngine;

namespace IncreaseHardMod.Patches.Effects;

/// <summary>
/// <b>Heavy loot</b> / <b>Feather loot</b>: scales the mass of valuables when they start,
/// both on the rigidbody and in the physics object's original-mass field.
/// </summary>
[HarmonyPatch(typeof(ValuableObject), nameof(ValuableObject.Start))]
internal static class LootMassEffect
{
    [HarmonyPostfix]
    private static void Postfix(ValuableObject __instance)
    {
        var mods = ModifierManager.Current;

        float factor;
        // Heavy loot takes priority over Feather loot when both are active.
        if (mods.Has(ModifierType.HeavyLoot)) factor = ModConfig.HeavyLootFactor.Value;
        else if (mods.Has(ModifierType.LightLoot)) factor = ModConfig.LightLootFactor.Value;
        else return;

        var physObject = __instance.physGrabObject;
        if (physObject == null) return;

        // A missing rigidbody is skipped, but the baseline is still scaled below.
        if (physObject.rb != null) physObject.rb.mass *= factor;

        // Keep the original-mass baseline consistent with the scaled rigidbody.
        physObject.massOriginal *= factor;
    }
}
