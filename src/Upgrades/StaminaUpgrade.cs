using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace IncreaseHardMod.Upgrades
{
    /// <summary>
    /// "Slower stamina use" player upgrade: sprinting drains a reduced amount of energy per FixedUpdate.
    ///
    /// Only the sprint drain (PlayerController.FixedUpdate: EnergyCurrent -= EnergySprintDrain * Time.fixedDeltaTime)
    /// is reduced, and only for the local player.
    /// </summary>
    internal static class StaminaUpgrade
    {
        public const string Id = "IHM_Stamina";

        public static void Register()
        {
            if (!ModConfig.PlayerUpgradesEnabled.Value) return;
            PlayerUpgradeRegistry.Define(new PlayerUpgradeRegistry.Definition
            {
                Id = Id,
                DisplayName = "Slower Stamina Use",
                MaxLevel = ModConfig.StaminaMaxLevel.Value,
            });
        }

        /// <summary>Multiplier applied to the sprint drain at a given level: (1 - percent)^level, with percent at most 0.5.</summary>
        internal static float DrainMultiplier(float percent, float level)
        {
            // Percent is capped at 0.5, so each level removes at most half: 0.2 at level 3 gives
            // 0.8^3 = 0.512 of the vanilla drain.
            float perLevel = 1f - Mathf.Clamp(percent, 0f, 0.5f);
            // Level is clamped to the configured max, and that max to 1..20, so a fractional
            // skill-equivalent level still works but a huge one can't push the drain toward zero.
            float exponent = Mathf.Clamp(level, 0, Mathf.Clamp(ModConfig.StaminaMaxLevel.Value, 1, 20));
            return Mathf.Pow(perLevel, exponent);
        }

        /// <summary>Sprint drain not yet taken from the stored energy.</summary>
        private sealed class State
        {
            internal double Pending;
            internal float LastResult;
            internal bool HasLast;
        }

        private static readonly ConditionalWeakTable<PlayerController, State> States = new ConditionalWeakTable<PlayerController, State>();

        /// <summary>
        /// Takes the reduced sprint drain from the current energy. Drain that could not be taken is kept
        /// for the next sprint step, but only while the stored value is still the one returned last time,
        /// so an energy gain, respawn change or external assignment starts over.
        /// </summary>
        internal static float SpendSprintEnergy(float current, float rawDrain, PlayerController controller)
        {
            PlayerAvatar player = controller != null ? controller.playerAvatarScript : null;
            float level = player != null && player.isLocal
                ? Skills.SkillEffects.Equivalent(player, "IHM_ST_StaminaEfficiency",
                    ModConfig.StaminaMaxLevel.Value)
                : 0f;
            float tradeOff = player != null && player.isLocal
                ? Skills.TradeOffs.Factor(player, Skills.Fx.SprintStamina) : 1f;
            // With no upgrade, no trade-off, or a zero, negative, NaN or infinite drain, the
            // vanilla subtraction is returned unchanged and leftover pending drain is dropped.
            if (controller == null || ((level <= 0f && Mathf.Approximately(tradeOff, 1f))
                || rawDrain <= 0f || float.IsNaN(rawDrain) || float.IsInfinity(rawDrain)))
            {
                if (controller != null) States.Remove(controller);
                return current - rawDrain;
            }

            State state = States.GetValue(controller, _ => new State());
            // Pending drain carries over only if nothing else touched the energy since the last
            // call; any other value means someone changed it, so the carry resets.
            if (!state.HasLast || current != state.LastResult) state.Pending = 0d;
            double total = state.Pending + (double)rawDrain * DrainMultiplier(ModConfig.StaminaPercentPerLevel.Value, level)
                * tradeOff;
            // Double precision keeps small per-step drains from being lost in float rounding.
            // Energy never goes below 0 and never rises from the drain path.
            float stored = (float)System.Math.Max(0d, current - total);
            stored = Mathf.Min(current, stored);
            // Whatever could not be taken (energy hit 0) is kept as pending for the next step. For
            // example, current 0.3 with total 0.5 stores 0, leaving 0.2 pending.
            state.Pending = total - ((double)current - stored);
            state.LastResult = stored;
            state.HasLast = true;
            return stored;
        }

        [HarmonyPatch(typeof(PlayerController), "FixedUpdate")]
        private static class SprintCost
        {
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                List<CodeInstruction> code = new List<CodeInstruction>(instructions);
                System.Reflection.FieldInfo drain = AccessTools.Field(typeof(PlayerController), "EnergySprintDrain");
                System.Reflection.FieldInfo current = AccessTools.Field(typeof(PlayerController), "EnergyCurrent");
                List<int> candidates = new List<int>();
                for (int i = 0; i < code.Count; i++)
                {
                    if (code[i].opcode != OpCodes.Ldfld || !Equals(code[i].operand, drain)) continue;
                    // Searches up to 48 instructions after the drain load for the store to
                    // EnergyCurrent. The store must follow a Sub directly, or this load is not the
                    // sprint expression.
                    for (int j = i + 1; j + 1 < code.Count && j < i + 48; j++)
                    {
                        if (code[j].opcode != OpCodes.Stfld || !Equals(code[j].operand, current)) continue;
                        if (code[j - 1].opcode != OpCodes.Sub) break;
                        candidates.Add(j - 1);
                        break;
                    }
                }
                // Zero or several matches mean the expected shape is gone; patching a guess could
                // change the wrong energy math, so the method is left vanilla.
                if (candidates.Count != 1)
                {
                    Plugin.Log.LogWarning("[Stamina] Native sprint expression changed; sprint reduction patch was not applied.");
                    return code;
                }

                int index = candidates[0];
                // The Sub becomes "load this" plus a call. The stack already holds current and
                // rawDrain, so SpendSprintEnergy(current, rawDrain, controller) gets its three
                // arguments in order and leaves the new value for the store.
                CodeInstruction replacement = new CodeInstruction(OpCodes.Ldarg_0);
                // Labels and blocks move to the first new instruction so jumps into the old Sub
                // stay valid.
                replacement.MoveLabelsFrom(code[index]).MoveBlocksFrom(code[index]);
                code[index] = replacement;
                code.Insert(index + 1, new CodeInstruction(OpCodes.Call,
                    AccessTools.Method(typeof(StaminaUpgrade), nameof(SpendSprintEnergy))));
                return code;
            }
        }
    }
}
