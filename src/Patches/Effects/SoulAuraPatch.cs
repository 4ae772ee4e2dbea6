using HarmonyLib;
using UnityEngine;

namespace IncreaseHardMod.Patches.Effects
{
    /// <summary>
    /// Background glowing soultuple: apply the shared orb aura only to enemy
    /// valuables discovered through BiggerSoulDrops' soultuple rules.
    /// </summary>
    [HarmonyPatch(typeof(ValuableObject), "Start")]
    internal static class SoulAuraPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ValuableObject __instance)
        {
            // Only valuables the soul-drop rules mark as enemy valuables get the aura; all other
            // valuables are untouched.
            if (__instance == null || !BiggerSoulDropsEffect.IsEnemyValuable(__instance)) return;
            Visuals.HeroAura.Mark(__instance.gameObject, true, true);
        }
    }
}
