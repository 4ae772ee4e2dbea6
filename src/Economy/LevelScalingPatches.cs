/*
 * Patches that rescale a level as it is built on the host or in singleplayer: valuable prices,
 * enemy count and roster, tile-grid size, extraction count and the moon level. Most scalings
 * multiply a level-modifier stat by a config growth term based on Depth. Depth counts completed
 * levels past a configured start and is never negative. Loot grows geometrically, while enemy
 * count and level size grow linearly; each of these three is capped by a config maximum. The moon
 * postfix also syncs the moon level across a Photon room, and a report logs the resulting
 * multipliers after generation on every machine.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;
using IncreaseHardMod.Localization;
using IncreaseHardMod.Modifiers;
using IncreaseHardMod.Monsters;

namespace IncreaseHardMod.Economy
{
    /// <summary>
    /// Per-level scaling on the host: loot value, enemy count, level size,
    /// extractions and the moon level rise with completed levels, on top of
    /// the level modifiers and economy events.
    /// </summary>
    internal static class LevelScalingPatches
    {
        internal const string MoonProperty = "ihm_moon";

        /// <summary>
        /// For example, 7 levels completed with start 3 gives 4; before the start it gives 0, so
        /// growth terms are 1.
        /// </summary>
        private static int Depth(int start) => Mathf.Max(0, Difficulty.LevelsCompleted - start);

        // -------------------------------------------------------- the value --

        [HarmonyPatch(typeof(ValuableObject), "DollarValueSetLogic")]
        private static class MapValue
        {
            /// <summary>
            /// Records whether a value was already set, so the postfix scales only the call that
            /// first assigns it.
            /// </summary>
            [HarmonyPrefix]
            private static void Prefix(ValuableObject __instance, out bool __state) => __state = __instance.dollarValueSet;

            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ValuableObject __instance, bool __state)
            {
                if (__state || !SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel()) return;
                if (__instance.dollarValueOverride != 0) return; // designer-fixed value
                // Rounded to hundreds so quota sums do not come out as oddly
                // exact numbers.
                float factor = EconomyEvents.LootMult * StatModifiers.Mult(StatAxis.LootValue);
                // Compound growth capped by the maximum: a 0.05 rate at depth 4 gives 1.05^4,
                // about 1.2155.
                if (ModConfig.ScaleMapValue.Value)
                    factor *= Mathf.Min(ModConfig.MapValueMax.Value,
                        Mathf.Pow(1f + ModConfig.MapValuePerLevel.Value, Depth(ModConfig.MapValueStartLevel.Value)));
                // Skipped when the factor is effectively 1, so vanilla prices are not rounded.
                if (Mathf.Approximately(factor, 1f)) return;
                // For example, 1234 at factor 1.2 is 1480.8, which rounds to 15 hundreds, giving
                // 1500; the 100 floor keeps cheap items above zero.
                __instance.dollarValueOriginal = Mathf.Max(100f, Mathf.Round(__instance.dollarValueOriginal * factor / 100f) * 100f);
                // The current value is reset to the new original so the two agree.
                __instance.dollarValueCurrent = __instance.dollarValueOriginal;
            }
        }

        // ---------------------------------------------------------- enemies --

        [HarmonyPatch(typeof(EnemyDirector), "AmountSetup")]
        private static class EnemyCap
        {
            [HarmonyPostfix]
            private static void Postfix(EnemyDirector __instance)
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
                // The count of the list vanilla just built is the base for the delta.
                __instance.totalAmount = __instance.enemyListCurrent.Count;
                float multiplier = EnemyBalance.Stat(Modifiers.StatAxis.EnemyCount);
                if (ModConfig.ScaleEnemyCap.Value)
                    multiplier *= Mathf.Min(ModConfig.EnemyCapMax.Value,
                        1f + ModConfig.EnemyCapPerLevel.Value * Depth(ModConfig.EnemyCapStartLevel.Value));
                // For example, 6 enemies at multiplier 1.3 gives round(1.8) = 2 added; at 0.8 it
                // gives round(-1.2) = -1, so one is removed.
                int delta = Mathf.RoundToInt(__instance.totalAmount * (multiplier - 1f));
                if (delta == 0) return;

                if (delta < 0)
                {
                    // Removes from the end and never more than the list holds.
                    int cut = Mathf.Min(-delta, __instance.enemyListCurrent.Count);
                    __instance.enemyListCurrent.RemoveRange(__instance.enemyListCurrent.Count - cut, cut);
                    // Keep the live respawn list (late joiners) in step.
                    int live = Mathf.Min(cut, Mathf.Max(0, __instance.enemyList.Count - __instance.enemyListIndex));
                    // Only entries past enemyListIndex are trimmed; with 6 entries and index 4, at
                    // most 2 are removed.
                    __instance.enemyList.RemoveRange(__instance.enemyList.Count - live, live);
                    __instance.totalAmount = __instance.enemyListCurrent.Count;
                    return;
                }

                // Uses the hardest pool whose difficulty multiplier is positive.
                var pool = SemiFunc.RunGetDifficultyMultiplier3() > 0f ? __instance.enemiesDifficulty3
                         : SemiFunc.RunGetDifficultyMultiplier2() > 0f ? __instance.enemiesDifficulty2
                         : __instance.enemiesDifficulty1;
                for (int i = 0; i < delta; i++)
                {
                    int before = __instance.enemyListCurrent.Count;
                    // A pool that yields nothing falls back to the easier pools.
                    __instance.PickEnemies(pool);
                    // Only tried when the chosen pool added nothing and is not already that pool.
                    if (__instance.enemyListCurrent.Count == before && pool != __instance.enemiesDifficulty2)
                        __instance.PickEnemies(__instance.enemiesDifficulty2);
                    if (__instance.enemyListCurrent.Count == before && pool != __instance.enemiesDifficulty1)
                        __instance.PickEnemies(__instance.enemiesDifficulty1);
                    // All pools have failed, so further iterations would add nothing.
                    if (__instance.enemyListCurrent.Count == before) break;
                }
                // Recounted because a call may add a different number than one.
                __instance.totalAmount = __instance.enemyListCurrent.Count;
            }
        }

        /// <summary>
        /// Replaces the list argument with a filtered one, so vanilla picks only from survivors.
        /// </summary>
        [HarmonyPatch(typeof(EnemyDirector), "PickEnemies")]
        private static class EnemyRoster
        {
            // The vanilla filters by runs played and levels completed, plus the
            // mod's roster rules.
            [HarmonyPrefix]
            private static bool Prefix(EnemyDirector __instance, ref List<EnemySetup> _enemiesList)
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel()) return true;
                int runs = DataDirector.instance.SettingValueFetch(DataDirector.Setting.RunsPlayed);
                int depth = Difficulty.LevelsCompleted;
                // A levelsCompletedMax of 0 means the setup has no upper bound.
                _enemiesList = _enemiesList.FindAll(setup => setup != null && runs >= setup.runsPlayed
                    && (!setup.levelsCompletedCondition || (depth >= setup.levelsCompletedMin && (setup.levelsCompletedMax == 0 || depth <= setup.levelsCompletedMax)))
                    && MonsterRegistry.AllowedInRoster(setup));
                _enemiesList = MonsterRegistry.RollRoster(_enemiesList);
                // An empty list skips the original, adds nothing, and lets EnemyCap's fallback
                // run.
                return _enemiesList.Count > 0;
            }
        }

        // ------------------------------------------------------ level size --

        [HarmonyPatch(typeof(LevelGenerator), "TileGeneration")]
        private static class LevelSize
        {
            [HarmonyPrefix]
            private static void Prefix(LevelGenerator __instance)
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel()) return;
                float factor = StatModifiers.Mult(StatAxis.LevelSize);
                if (ModConfig.ScaleLevelSize.Value)
                    factor *= Mathf.Min(ModConfig.LevelSizeMax.Value,
                        1f + ModConfig.LevelSizePerLevel.Value * Depth(ModConfig.LevelSizeStartLevel.Value));
                // Set only when scaling applies; for example, a modifier of 1 with rate 0.1 at
                // depth 3 gives 1.3.
                if (!Mathf.Approximately(factor, 1f)) __instance.DebugLevelSize = factor;
            }

            /// <summary>
            /// Wraps the generation coroutine. AddExtractions runs once, after the original's first
            /// step has executed and before that step's value is yielded.
            /// </summary>
            [HarmonyPostfix]
            private static System.Collections.IEnumerator Postfix(System.Collections.IEnumerator __result, LevelGenerator __instance)
            {
                bool first = true;
                while (__result.MoveNext())
                {
                    if (first)
                    {
                        first = false;
                        AddExtractions(__instance);
                    }
                    yield return __result.Current;
                }
            }

            // Extra extraction points, applied on the first step of tile
            // generation.
            private static void AddExtractions(LevelGenerator gen)
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel()) return;
                // Levels without extractions are left alone.
                if (gen.ExtractionAmount <= 0) return;
                int bonus = StatModifiers.Add(StatAxis.Extractions);
                if (ModConfig.ScaleExtractions.Value)
                    bonus += Depth(0) / Mathf.Max(1, ModConfig.ExtractionBonusInterval.Value);
                if (bonus == 0) return;
                // Raises the cap to the current amount when it is lower. For example, amount 3
                // with bonus 2 and max 5 gives a cap of 4, so the amount becomes 4; the floor of 1
                // keeps at least one.
                int cap = Mathf.Max(ModConfig.ExtractionMax.Value - 1, gen.ExtractionAmount);
                gen.ExtractionAmount = Mathf.Clamp(gen.ExtractionAmount + bonus, 1, cap);
            }
        }

        // ------------------------------------------------ report and moon --

        [HarmonyPatch(typeof(LevelGenerator), "GenerateDoneApply")]
        private static class ScalingReport
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                try
                {
                    if (!SemiFunc.RunIsLevel()) return;                      // hub or shop
                    // Mirrors the growth term EnemyCap applies.
                    float count = ModConfig.ScaleEnemyCap.Value ? Mathf.Min(ModConfig.EnemyCapMax.Value, 1f + ModConfig.EnemyCapPerLevel.Value * Depth(ModConfig.EnemyCapStartLevel.Value)) : 1f;
                    Plugin.Log.LogInfo($"[Scaling] Level {Difficulty.LevelsCompleted + 1} ({Difficulty.LevelsCompleted} completed, ramp step {Difficulty.Steps}"
                        + $" = every {Mathf.Max(1, ModConfig.RampLevelsPerStep.Value)} level(s) after {ModConfig.RampStartLevel.Value}): "
                        + $"monster HP x{EnemyBalance.Health(null):0.00}, damage x{EnemyBalance.Damage:0.00}, speed x{EnemyBalance.Speed:0.00}, "
                        + $"respawn wait x{EnemyBalance.Respawn:0.00}, count x{count * EnemyBalance.Stat(Modifiers.StatAxis.EnemyCount):0.00}, moon {SemiFunc.MoonLevel()}"
                        + (SemiFunc.IsMasterClientOrSingleplayer() ? " (host settings)." : " (from the host)."));
                }
                catch (Exception e)
                {
                    // The report is cosmetic; it must never abort generation.
                    Plugin.Log.LogWarning("[Scaling] Report failed harmlessly: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Runs last so its value is the one kept.
        /// </summary>
        [HarmonyPatch(typeof(RunManager), "CalculateMoonLevel")]
        private static class Moon
        {
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(int _levelsCompleted, ref int __result)
            {
                // Replaces vanilla's moon: 8 completed with 3 per phase gives 9 / 3 = 3.
                if (ModConfig.ScaleMoon.Value)
                    __result = Mathf.Max(0, (_levelsCompleted + 1) / Mathf.Max(1, ModConfig.MoonLevelsPerPhase.Value));
                // Moons 5 to 7 are the extended ones (ExtendedMoons).
                __result = Mathf.Clamp(__result, 0, 7);
                // Outside a room, the locally computed value stands.
                if (!PhotonNetwork.InRoom) return;
                // The master publishes its value and keeps it.
                if (PhotonNetwork.IsMasterClient) { MoonSync.Publish(__result); return; }
                // A client keeps its own computation until the host's value is known.
                if (MoonSync.HostMoon(out int host)) __result = host; // client keeps the host's level
            }
        }
    }
}
