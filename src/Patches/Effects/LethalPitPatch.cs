/*
 * Makes death pits kill outright. A transpiler swaps each PlayerHealth.Hurt call in
 * HurtCollider.PlayerHurt for ResolveHit, which passes non-pit hits on unchanged and calls
 * PlayerDeath for pit hits that pass its checks.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection.Emit;

namespace IncreaseHardMod.Patches.Effects
{
    [HarmonyPatch(typeof(HurtCollider), "PlayerHurt")]
    internal static class LethalPitPatch
    {
        /// <summary>
        /// Cause value passed to PlayerDeath to mark a pit death.
        /// </summary>
        internal const int PitDeath = -2;

        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var hurt = AccessTools.Method(typeof(PlayerHealth), nameof(PlayerHealth.Hurt));
            var resolve = AccessTools.Method(typeof(LethalPitPatch), nameof(ResolveHit));
            foreach (var code in instructions)
            {
                if (!code.Calls(hurt))
                {
                    yield return code;
                    continue;
                }

                // The Hurt arguments are already on the stack. Pushing the HurtCollider adds it as
                // ResolveHit's last parameter, so ResolveHit must keep Hurt's parameters in order
                // plus the collider. Moving labels and exception blocks keeps jumps landing on the
                // replacement.
                yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code).MoveBlocksFrom(code);
                yield return new CodeInstruction(OpCodes.Call, resolve);
            }
        }

        private static void ResolveHit(PlayerHealth health, int damage, bool savingGrace, int enemyIndex,
            bool hurtByHeal, HurtCollider collider)
        {
            // Leave every non-pit hit on its original path.
            if (!collider.deathPit || !collider.playerKill)
            {
                health.Hurt(damage, savingGrace, enemyIndex, hurtByHeal);
                return;
            }

            PlayerAvatar player = health.playerAvatar;
            // Players who are already dead, disabled, in god mode or invincible, hits outside the
            // Main state, and players whose health isn't set while a late join is waiting all take
            // no pit damage at all.
            if (player == null || player.deadSet || player.isDisabled || health.godMode ||
                health.invincibleTimer > 0f || GameDirector.instance == null ||
                GameDirector.instance.currentState != GameDirector.gameState.Main ||
                (!health.healthSet && LateJoinProgress.Waiting))
            {
                return;
            }

            player.PlayerDeath(PitDeath);
        }
    }
}
