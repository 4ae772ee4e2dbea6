/*
 * Harmony patches that let utility drones change game behaviour. A valuable under ghost protection
 * loses less value when it breaks and is kept off the dollar haul list, while sound volumes and
 * enemy investigate radii are scaled by a noise factor sampled where they happen. A silenced
 * player's voice chat volume is cut after each update. Every patch leaves the decision to
 * UtilityDrone and the amounts to UtilityGearRules or ModConfig, so these classes only route
 * arguments into them.
 */
using HarmonyLib;
using IncreaseHardMod.Gear;
using UnityEngine;

namespace IncreaseHardMod.Drones
{
    internal static class DronePatches
    {
        [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "Break")]
        private static class GhostCargoProtection
        {
            [HarmonyPrefix]
            [HarmonyPriority(Priority.HigherThanNormal)]
            private static void Prefix(PhysGrabObjectImpactDetector __instance, ref float valueLost)
            {
                // Only the host or a singleplayer game cuts the loss, and only for valuables with
                // a positive loss; HigherThanNormal priority runs this before normal-priority
                // Break prefixes such as the shield one, so they see the reduced valueLost.
                if (SemiFunc.IsMasterClientOrSingleplayer() && valueLost > 0f && __instance.isValuable
                    && __instance.physGrabObject != null && UtilityDrone.ProtectsGhost(__instance.physGrabObject))
                    valueLost = UtilityGearRules.GhostLoss(valueLost);
            }
        }

        [HarmonyPatch(typeof(ValuableObject), "AddToDollarHaulList")]
        private static class SkipGhostHaul
        {
            [HarmonyPrefix]
            private static bool Prefix(ValuableObject __instance) => !UtilityDrone.IsGhosted(__instance);
        }

        /// <summary>
        /// Each Play overload is picked by its exact parameter types and patched on its own, taking
        /// its position from whichever argument that overload has.
        /// </summary>
        [HarmonyPatch(typeof(Sound), "Play", new[] { typeof(Vector3), typeof(float), typeof(float), typeof(float), typeof(float) })]
        private static class QuietPlayAt
        {
            [HarmonyPrefix]
            private static void Prefix(Vector3 position, ref float volumeMultiplier)
            {
                // A factor below 1 quietens the sound, e.g. a factor of 0.5 turns a multiplier of
                // 0.8 into 0.4.
                volumeMultiplier *= UtilityDrone.NoiseFactorAt(position);
            }
        }

        [HarmonyPatch(typeof(Sound), "Play", new[] { typeof(Transform), typeof(float), typeof(float), typeof(float), typeof(float) })]
        private static class QuietPlayFollow
        {
            [HarmonyPrefix]
            private static void Prefix(Transform followTarget, ref float volumeMultiplier)
            {
                // With no target there is no position to sample, so the volume stays as passed.
                if (followTarget != null)
                    volumeMultiplier *= UtilityDrone.NoiseFactorAt(followTarget.position);
            }
        }

        [HarmonyPatch(typeof(Sound), "Play", new[] { typeof(Transform), typeof(Vector3), typeof(float), typeof(float), typeof(float), typeof(float) })]
        private static class QuietPlayContact
        {
            [HarmonyPrefix]
            private static void Prefix(Vector3 contactPoint, ref float volumeMultiplier)
            {
                volumeMultiplier *= UtilityDrone.NoiseFactorAt(contactPoint);
            }
        }

        [HarmonyPatch(typeof(Sound), "PlayLoop")]
        private static class QuietLoop
        {
            [HarmonyPrefix]
            private static void Prefix(Sound __instance, ref float volumeMultiplier)
            {
                // Loops are sampled at their audio source; without a source the volume is left
                // alone.
                if (__instance.Source != null)
                    volumeMultiplier *= UtilityDrone.NoiseFactorAt(__instance.Source.transform.position);
            }
        }

        [HarmonyPatch(typeof(EnemyDirector), "SetInvestigate")]
        private static class QuietInvestigate
        {
            [HarmonyPrefix]
            private static void Prefix(Vector3 position, ref float radius)
            {
                // The radius handed to the original shrinks with the factor, e.g. 0.5 turns a
                // radius of 10 into 5.
                radius *= UtilityDrone.NoiseFactorAt(position);
            }
        }

        [HarmonyPatch(typeof(PlayerVoiceChat), "Update")]
        private static class QuietVoice
        {
            [HarmonyPostfix]
            private static void Postfix(PlayerVoiceChat __instance)
            {
                // As a postfix, the scaling applies on top of whatever volume the original Update
                // left for this frame; players who are not silenced are untouched.
                if (!UtilityDrone.IsPlayerSilenced(__instance.playerAvatar))
                    return;

                float factor = ModConfig.SilencerNoiseMultiplier.Value;
                // Either low-pass component may be missing, so each is scaled only if present.
                if (__instance.lowPassLogic != null)
                    __instance.lowPassLogic.Volume *= factor;
                if (__instance.lowPassLogicTTS != null)
                    __instance.lowPassLogicTTS.Volume *= factor;
            }
        }
    }
}
