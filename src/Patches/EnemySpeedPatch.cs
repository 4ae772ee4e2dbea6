/*
 * Scales enemy navigation agents' speed and acceleration by EnemyBalance.Speed while letting the
 * game keep writing its own unscaled values. Apply does the scaling and is called from postfixes
 * on Awake, OverrideAgent, UpdateAgent and Update. A per-agent State remembers the last unscaled
 * (raw) values and the scaled (applied) values. A prefix on Update first puts the raw values back,
 * so the game's per-frame logic sees unscaled numbers, and the postfix then scales them again. A
 * transpiler also scales DefaultSpeed reads inside the listed enemy state methods.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace IncreaseHardMod.Patches
{
    [HarmonyPatch(typeof(EnemyNavMeshAgent), nameof(EnemyNavMeshAgent.Awake))]
    internal static class EnemySpeedPatch
    {
        /// <summary>
        /// Rescales the agent from its stored raw values. A speed that no longer matches the last
        /// applied value was written by something else, so it becomes the new raw speed. With
        /// rawWrite, the current value is always taken as raw, even if it happens to equal the
        /// applied one. Example: raw 4 and factor 1.5 give applied 6; if the game then sets 5, that
        /// differs from 6, so raw becomes 5 and the agent gets 7.5.
        /// </summary>
        internal static void Apply(EnemyNavMeshAgent nav, bool rawWrite = false)
        {
            var agent = nav.Agent;
            if (agent == null) return;

            // On first sight, raw and applied both hold the current values, so the comparisons
            // below treat those values as raw.
            var state = States.GetValue(nav, _ => new State
            {
                RawSpeed = agent.speed,
                RawAcceleration = agent.acceleration,
                AppliedSpeed = agent.speed,
                AppliedAcceleration = agent.acceleration
            });

            if (rawWrite || !Mathf.Approximately(agent.speed, state.AppliedSpeed))
                state.RawSpeed = agent.speed;
            if (rawWrite || !Mathf.Approximately(agent.acceleration, state.AppliedAcceleration))
                state.RawAcceleration = agent.acceleration;

            float factor = EnemyBalance.Speed;
            agent.speed = state.AppliedSpeed = state.RawSpeed * factor;
            agent.acceleration = state.AppliedAcceleration = state.RawAcceleration * factor;
            // Recorded so the Update prefix can tell whether the game changed its defaults since
            // this scaling.
            state.DefaultSpeed = nav.DefaultSpeed;
            state.DefaultAcceleration = nav.DefaultAcceleration;
        }

        [HarmonyPostfix]
        static void Postfix(EnemyNavMeshAgent __instance) => Apply(__instance, true);

        // Enemy state methods that read DefaultSpeed directly; their reads get scaled too.
        internal static readonly (Type Type, string Method)[] DirectPaths =
        {
            (typeof(EnemyBang), "StateMoveUnder"),
            (typeof(EnemyBang), "StateMoveOver"),
            (typeof(EnemyBang), "StateMoveBack"),
            (typeof(EnemyBirthdayBoy), "StateAttackUnder"),
            (typeof(EnemyBirthdayBoy), "StateAttackUnderEnd"),
            (typeof(EnemyBirthdayBoy), "StateAttackOver"),
            (typeof(EnemyBombThrower), "BackAwayLogic"),
            (typeof(EnemyDuck), "StateGoToPlayerUnder"),
            (typeof(EnemyDuck), "StateGoToPlayerOver"),
            (typeof(EnemyDuck), "StateMoveBackToNavMesh"),
            (typeof(EnemyElsa), "StateGoToPlayerOverBig"),
            (typeof(EnemyGnome), "StateMoveUnder"),
            (typeof(EnemyGnome), "StateMoveOver"),
            (typeof(EnemyGnome), "StateMoveBack"),
            (typeof(EnemyHeadGrabber), "GotoOverLogic"),
            (typeof(EnemySlowMouth), "StateGoToPlayerOver"),
            (typeof(EnemySlowMouth), "StateGoToPlayerUnder"),
            (typeof(EnemySlowMouth), "StateMoveBackToNavmesh"),
            (typeof(EnemyTick), "StateMoveBackToNavMesh"),
        };

        /// <summary>
        /// The table holds its keys weakly, so an entry goes away once its agent component is
        /// collected and needs no manual cleanup.
        /// </summary>
        static readonly ConditionalWeakTable<EnemyNavMeshAgent, State> States = new();

        sealed class State
        {
            internal float RawSpeed;
            internal float RawAcceleration;
            internal float AppliedSpeed;
            internal float AppliedAcceleration;
            internal float DefaultSpeed;
            internal float DefaultAcceleration;
        }

        // External agent entries can replace the base speed and acceleration.
        [HarmonyPatch(typeof(EnemyNavMeshAgent), nameof(EnemyNavMeshAgent.OverrideAgent))]
        static class Override
        {
            /// <summary>
            /// Without rawWrite, a value that OverrideAgent left equal to the applied one keeps the
            /// stored raw base instead of being scaled a second time.
            /// </summary>
            [HarmonyPostfix]
            static void Postfix(EnemyNavMeshAgent __instance) => Apply(__instance);
        }

        [HarmonyPatch(typeof(EnemyNavMeshAgent), nameof(EnemyNavMeshAgent.UpdateAgent))]
        static class Set
        {
            [HarmonyPostfix]
            static void Postfix(EnemyNavMeshAgent __instance) => Apply(__instance, true);
        }

        // Before Update, restore the raw values while the agent still holds the scaled ones.
        [HarmonyPatch(typeof(EnemyNavMeshAgent), nameof(EnemyNavMeshAgent.Update))]
        static class Live
        {
            [HarmonyPrefix]
            static void Prefix(EnemyNavMeshAgent __instance)
            {
                if (__instance.Agent == null || !States.TryGetValue(__instance, out var state)) return;
                // The raw value is restored only when neither the default nor the agent value has
                // changed since Apply. Otherwise the current value stays, and the postfix adopts
                // it as the new raw value.
                if (Mathf.Approximately(__instance.DefaultSpeed, state.DefaultSpeed)
                    && Mathf.Approximately(__instance.Agent.speed, state.AppliedSpeed))
                    __instance.Agent.speed = state.RawSpeed;
                if (Mathf.Approximately(__instance.DefaultAcceleration, state.DefaultAcceleration)
                    && Mathf.Approximately(__instance.Agent.acceleration, state.AppliedAcceleration))
                    __instance.Agent.acceleration = state.RawAcceleration;
            }

            [HarmonyPostfix]
            static void Postfix(EnemyNavMeshAgent __instance) => Apply(__instance);
        }

        [HarmonyPatch]
        static class DirectMotion
        {
            [HarmonyTargetMethods]
            static IEnumerable<MethodBase> Targets()
            {
                // A method missing from the running game is skipped instead of failing the patch.
                foreach (var path in DirectPaths)
                {
                    var method = AccessTools.DeclaredMethod(path.Type, path.Method);
                    if (method != null) yield return method;
                }
            }

            // Multiply each read of DefaultSpeed by the speed factor.
            [HarmonyTranspiler]
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var field = AccessTools.Field(typeof(EnemyNavMeshAgent), nameof(EnemyNavMeshAgent.DefaultSpeed));
                var factor = AccessTools.PropertyGetter(typeof(EnemyBalance), nameof(EnemyBalance.Speed));
                foreach (var instruction in instructions)
                {
                    yield return instruction;
                    // The two added instructions leave DefaultSpeed times the factor on the stack.
                    // The getter is called with no instance, so it must be static. Reads of
                    // DefaultAcceleration are not changed.
                    if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, field))
                    {
                        yield return new CodeInstruction(OpCodes.Call, factor);
                        yield return new CodeInstruction(OpCodes.Mul);
                    }
                }
            }
        }
    }
}
