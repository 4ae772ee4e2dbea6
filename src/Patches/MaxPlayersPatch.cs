using HarmonyLib;
using UnityEngine;

namespace IncreaseHardMod.Patches
{
    /// <summary>
    /// Raises the lobby's player cap to the configured number of players (2 to 20).
    /// </summary>
    [HarmonyPatch(typeof(GameManager), nameof(GameManager.SetMaxPlayers))]
    internal static class MaxPlayersPatch
    {
        [HarmonyPrefix]
        static void Prefix(GameManager __instance, ref int _target)
        {
            if (!ModConfig.MorePlayersEnabled.Value) return;

            // The configured value is clamped to 2..20. The cap is only ever raised, never lowered
            // below the requested or current Photon maximum.
            var max = Mathf.Clamp(ModConfig.MorePlayersMax.Value, 2, 20);
            if (__instance.maxPlayersPhoton < max) __instance.maxPlayersPhoton = max;
            // A non-positive target is treated as unset and replaced by the configured maximum.
            if (_target <= 0 || max > _target) _target = max;
        }
    }
}
