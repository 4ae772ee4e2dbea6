using HarmonyLib;
using IncreaseHardMod.Modifiers;
using UnityEngine;

namespace IncreaseHardMod.Patches.Effects;

/// <summary>
/// Dangerous Loot (curse): valuables deal more damage. Harmony Prefix/Postfix on
/// HurtCollider.PlayerHurt temporarily multiplies playerDamage before the body runs,
/// then restores it in the Postfix, so later reads of playerDamage see the original.
/// </summary>
[HarmonyPatch(typeof(HurtCollider), nameof(HurtCollider.PlayerHurt))]
internal static class DangerousLootEffect
{
    /// <summary>
    /// Static state: this assumes PlayerHurt never re-enters itself between the Prefix and the
    /// Postfix.
    /// </summary>
    private static bool _boosted;
    private static int _originalDamage;

    [HarmonyPrefix]
    private static void Prefix(HurtCollider __instance)
    {
        // The flag is reset first, so a Postfix after an early return never restores a stale
        // value.
        _boosted = false;

        if (!ModifierManager.Current.Has(ModifierType.DangerousLoot))
            return;
        // Scope to valuables only — regular enemies that bump the player must not benefit.
        if (__instance.GetComponentInParent<ValuableObject>() == null)
            return;

        float factor = Mathf.Max(1f, ModConfig.DangerousLootDamageFactor.Value);
        _originalDamage = __instance.playerDamage;
        // The Max keeps rounding from dropping the damage below the original.
        __instance.playerDamage = Mathf.Max(_originalDamage, Mathf.RoundToInt(_originalDamage * factor));
        _boosted = true;
    }

    [HarmonyPostfix]
    private static void Postfix(HurtCollider __instance)
    {
        if (!_boosted)
            return;

        __instance.playerDamage = _originalDamage;
        _boosted = false;
    }
}
