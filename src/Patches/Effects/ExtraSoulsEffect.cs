using HarmonyLib;
using IncreaseHardMod.Modifiers;
using UnityEngine;

namespace IncreaseHardMod.Patches.Effects;

/// <summary>
/// Extra Souls (curse): every defeated enemy may release more valuables. Harmony Postfix
/// on EnemyHealth.Awake raises spawnValuableMax to the level's ExtraSouls value when that
/// is higher than the enemy's own cap. The per-soul value is unchanged.
/// </summary>
[HarmonyPatch(typeof(EnemyHealth), nameof(EnemyHealth.Awake))]
internal static class ExtraSoulsEffect
{
    [HarmonyPostfix]
    private static void Postfix(EnemyHealth __instance)
    {
        LevelModifiers active = ModifierManager.Current;
        if (!active.Has(ModifierType.ExtraSouls))
            return;

        // Keep the enemy's own cap when it is already higher than the level's value.
        __instance.spawnValuableMax = Mathf.Max(__instance.spawnValuableMax, active.ExtraSouls);
    }
}
