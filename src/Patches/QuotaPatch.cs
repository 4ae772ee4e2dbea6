/*
 * After a round rolls its haul goal, the host scales it by difficulty, economy events and voted
 * modifiers, rounding up. It then clamps the goal to a configured fraction of haulGoalMax.
 */
using HarmonyLib;

namespace IncreaseHardMod.Patches
{
    [HarmonyPatch(typeof(RoundDirector), nameof(RoundDirector.StartRoundLogic))]
    internal static class QuotaPatch
    {
        [HarmonyPostfix]
        static void Postfix(RoundDirector __instance)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

            // Scale the rolled quota by difficulty, economy events and voted modifiers.
            float scale = ModConfig.ScaleQuota.Value
                ? Difficulty.Multiplier(ModConfig.QuotaPerLevel.Value, ModConfig.QuotaMax.Value)
                : 1f;
            scale *= IncreaseHardMod.Economy.EconomyEvents.QuotaMult;
            scale *= IncreaseHardMod.Modifiers.StatModifiers.Mult(IncreaseHardMod.Modifiers.StatAxis.Quota);

            if (!UnityEngine.Mathf.Approximately(scale, 1f))
                __instance.haulGoal = UnityEngine.Mathf.CeilToInt(__instance.haulGoal * scale);

            // Keep the goal within the configured fraction of haulGoalMax.
            if (__instance.haulGoalMax > 0)
            {
                // The cap applies even when the scale is 1. Example: haulGoal 1000 scaled by 1.25
                // gives 1250; with haulGoalMax 2000 and fraction 0.5 the cap is 1000, so the goal
                // becomes 1000.
                int cap = UnityEngine.Mathf.FloorToInt(__instance.haulGoalMax * ModConfig.QuotaMaxLootFraction.Value);
                if (__instance.haulGoal > cap)
                    __instance.haulGoal = cap;
            }
        }
    }
}
