using HarmonyLib;
using UnityEngine;

namespace IncreaseHardMod.Skills;

internal static class DeathHeadPerks
{
    internal const float RechargePerLevel = 0.5f;
    internal const float LeapDistancePerLevel = 0.2f;

    /// <summary>
    /// For example, level 2 gives 1.4 times the base distance.
    /// </summary>
    internal static float LeapDistance(int level) => 1f + LeapDistancePerLevel * Mathf.Max(0, level);

    [HarmonyPatch(typeof(SpectateCamera), nameof(SpectateCamera.HeadEnergyLogic))]
    private static class Recharge
    {
        [HarmonyPostfix]
        private static void Postfix(SpectateCamera __instance)
        {
            var level = SkillEffects.LocalLevel("IHM_ST_HeadRecharge");
            if (level <= 0 || __instance.headEnergyPauseTimer > 0f || !__instance.CheckState(SpectateCamera.State.Head)) return;
            // At level 1 this adds 0.005 per second, so an empty bar refills in 200 s.
            __instance.headEnergy = Mathf.Clamp01(__instance.headEnergy + Time.deltaTime / 100f * RechargePerLevel * level);
            // Recomputed here because the energy has just changed.
            __instance.headEnergyEnough = __instance.headEnergy >= 0.25f;
        }
    }

    [HarmonyPatch(typeof(PlayerDeathHead), nameof(PlayerDeathHead.FixedUpdate))]
    private static class Leap
    {
        [HarmonyPrefix]
        private static void Prefix(PlayerDeathHead __instance)
        {
            if (__instance == null || __instance.spectatedJumpForce <= 0f || __instance.overrideSpectated
                || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            var level = SkillStore.Level(__instance.playerAvatar, "IHM_ST_HeadLeap");
            if (level <= 0) return;
            // Uses the square root because, for a ballistic leap, distance grows with the square
            // of launch speed. Level 2 therefore multiplies the force by about 1.18.
            __instance.spectatedJumpForce *= Mathf.Sqrt(LeapDistance(level));
        }
    }
}
