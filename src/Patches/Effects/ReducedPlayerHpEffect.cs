/*
 * Lowers the maximum player health that StatsManager.GetPlayerHealth returns to the level's
 * ReducedPlayerHp percentage, but only on run levels where that modifier is active.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using IncreaseHardMod.Modifiers;

namespace IncreaseHardMod.Patches.Effects
{
    // Modifier: scales the player max HP to the level's percent (below 100), floored at 1.
    [HarmonyPatch(typeof(StatsManager), "GetPlayerHealth")]
    internal static class ReducedPlayerHpEffect
    {
        [HarmonyPostfix]
        private static void Postfix(ref int __result)
        {
            if (!SafeRunIsLevel())
                return;
            LevelModifiers mods = ModifierManager.Current;
            if (!mods.Has(ModifierType.ReducedPlayerHp))
                return;
            // Percent is clamped to 1–100. At 100 the health is unchanged, and a health of 1 or
            // less is never touched.
            int percent = Mathf.Clamp(mods.PlayerHpPercent, 1, 100);
            if (percent >= 100)
                return;
            if (__result <= 1)
                return;
            // Example: 100 at 35% gives 35, and 3 at 10% rounds 0.3 to 0, which is floored to 1.
            __result = Mathf.Max(1, Mathf.RoundToInt(__result * (percent / 100f)));
        }

        private static bool SafeRunIsLevel()
        {
            // An exception counts as "not a level", so the health is left unchanged.
            try { return SemiFunc.RunIsLevel(); }
            catch { return false; }
        }
    }
}
