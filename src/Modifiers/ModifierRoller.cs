using System;
using System.Collections.Generic;
using UnityEngine;
using IncreaseHardMod.Economy;

namespace IncreaseHardMod.Modifiers
{
    /// <summary>
    /// Rolls 0..N level modifiers at the end of each level.
    /// Pulls from every economy tier - CDDA / Oblivion style "surprise" roll.
    /// </summary>
    public static class ModifierRoller
    {
        // Mutually exclusive groups: once one is rolled, the rest of the group is excluded.
        private static readonly ModifierType[][] ConflictGroups = {
            new[] { ModifierType.HeavyLoot, ModifierType.LightLoot },
            new[] { ModifierType.FragileLoot, ModifierType.ProtectedLoot },
            new[] { ModifierType.LightMonsters, ModifierType.HeavyMonsters },
            new[] { ModifierType.SpreadUpgrades, ModifierType.MysteryBoxes },
            new[] { ModifierType.SilentNight, ModifierType.LoudFacility },
        };

        /// <summary>One weighted candidate - a legacy glitch flag or a stat modifier.</summary>
        private sealed class Entry
        {
            public ModifierType Flag;
            public StatModifier Stat;
            public EconomyTier Tier;
            public float Odds = 1f;
        }

        public static LevelModifiers Roll(int levelsCompleted)
        {
            var result = LevelModifiers.Empty;
            if (!ModConfig.SurprisesEnabled.Value) return result;
            if (levelsCompleted < ModConfig.SurprisesStartLevel.Value) return result;
            // SpecialLevelChancePercent works as a percent: at 30, only draws 0..29 out of 0..99
            // roll a special level, and 100 or more always does.
            if (UnityEngine.Random.Range(0, 100) >= ModConfig.SpecialLevelChancePercent.Value)
                return result;

            var pool = new List<Entry>();
            // The black market scales each candidate's odds; zero odds take it out of the pool.
            foreach (var kv in ModConfig.ModifierEnabled)
            {
                float odds = Economy.BlackMarket.OddsMultiplier(kv.Key.ToString());
                if (kv.Value.Value && odds > 0f)
                    pool.Add(new Entry { Flag = kv.Key, Tier = BlackMarket.TierOfModifier(kv.Key), Odds = odds });
            }
            foreach (var stat in StatModifiers.All)
            {
                float odds = Economy.BlackMarket.OddsMultiplier("stat:" + stat.Id);
                if (ModConfig.StatModifierEnabled.TryGetValue(stat.Id, out var cfg)
                    && cfg.Value && EnemyBalance.Allows(stat) && odds > 0f)
                    pool.Add(new Entry { Stat = stat, Tier = stat.Tier, Odds = odds });
            }
            if (pool.Count == 0) return result;

            // Draw between the configured minimum and maximum, never more than the pool holds.
            var stats = new List<StatModifier>();
            // At least one modifier is drawn once a level is special, and a maximum below the
            // minimum is raised to it.
            int min = Mathf.Max(1, ModConfig.ModifiersPerLevelMin.Value);
            int max = Mathf.Max(min, ModConfig.ModifiersPerLevelMax.Value);
            // Range's upper bound is exclusive with ints, hence max + 1; the pool size caps the
            // count.
            int count = Mathf.Min(UnityEngine.Random.Range(min, max + 1), pool.Count);
            for (int r = 0; r < count && pool.Count > 0; r++)
            {
                var e = PickWeighted(pool);
                // Removed by reference so the same candidate cannot be drawn twice.
                pool.Remove(e);

                if (e.Stat != null) stats.Add(e.Stat);
                else
                {
                    result.Active |= e.Flag;
                    // Conflict groups hold only flags, so only a picked flag excludes its
                    // partners.
                    RemoveConflicts(pool, e.Flag);
                }

                // Drop same-axis duplicates and quota/health/damage contradictions.
                pool.RemoveAll(other => Clashes(other, result, stats));
            }
            // Only the ids travel in the result; StatModifiers.Get turns them back into modifiers.
            result.Stats = stats.ConvertAll(s => s.Id).ToArray();

            RollParameters(result);

            return result;
        }

        /// <summary>Draws one candidate, weighted by its tier and its odds.</summary>
        private static Entry PickWeighted(List<Entry> pool)
        {
            // Along the run the odds shift toward drawbacks (capped at 2.5x), while benefits
            // lose only a square root's worth of that weight.
            float bad  = Mathf.Clamp(1f + 0.06f * Difficulty.Steps, 1f, 2.5f);
            // Example: at 25 steps bad = 2.5 and good is about 0.63, so a Bad entry weighs 12.5
            // against about 3.2 for a Good one.
            float good = 1f / Mathf.Sqrt(bad);
            float Weight(EconomyTier t) => t switch
            {
                EconomyTier.VeryGood => 2f * good,
                EconomyTier.Good     => 5f * good,
                EconomyTier.Mixed    => 4f,
                EconomyTier.Bad      => 5f * bad,
                _                    => 2f * bad, // VeryBad
            };
            float total = 0f;
            foreach (var e in pool) total += Weight(e.Tier) * e.Odds;

            // Random.value may return exactly 1, so the loop can run past the last entry by
            // rounding; the final return covers that.
            float roll = UnityEngine.Random.value * total;
            foreach (var e in pool)
            {
                roll -= Weight(e.Tier) * e.Odds;
                if (roll <= 0f) return e;
            }
            // Fallback for float rounding leaving roll just above zero after the whole pool.
            return pool[pool.Count - 1];
        }

        /// <summary>Does <paramref name="s"/> push this axis strongly in the given direction?</summary>
        private static bool Pushes(StatModifier s, StatAxis axis, bool up) =>
            s.Effects.TryGetValue(axis, out float f) && (up ? f > 1.2f : f < 0.9f);

        /// <summary>
        /// Is <paramref name="e"/> contradictory to what has already been picked: a stat on an
        /// axis already taken, or one that worsens the level timer, reduced health or fragile loot?
        /// </summary>
        private static bool Clashes(Entry e, LevelModifiers picked, List<StatModifier> stats)
        {
            if (e.Stat != null)
            {
                // Any shared axis clashes, so at most one stat modifier touches each axis in a
                // level.
                foreach (var s in stats)
                    foreach (var axis in e.Stat.Effects.Keys)
                        if (s.Effects.ContainsKey(axis)) return true;
                if (picked.Has(ModifierType.LevelTimer) && Pushes(e.Stat, StatAxis.Quota, true)) return true;
                if (picked.Has(ModifierType.ReducedPlayerHp) && Pushes(e.Stat, StatAxis.PlayerDamage, true)) return true;
                if (picked.Has(ModifierType.FragileLoot) && Pushes(e.Stat, StatAxis.LootValue, false)) return true;
                return false;
            }

            // The same three contradictions, checked from the flag side so picking order does not
            // matter.
            foreach (var s in stats)
            {
                if (e.Flag == ModifierType.LevelTimer && Pushes(s, StatAxis.Quota, true)) return true;
                if (e.Flag == ModifierType.ReducedPlayerHp && Pushes(s, StatAxis.PlayerDamage, true)) return true;
                if (e.Flag == ModifierType.FragileLoot && Pushes(s, StatAxis.LootValue, false)) return true;
            }
            return false;
        }

        private static void RemoveConflicts(List<Entry> pool, ModifierType picked)
        {
            foreach (var group in ConflictGroups)
            {
                if (Array.IndexOf(group, picked) < 0) continue;
                foreach (var other in group)
                    if (other != picked) pool.RemoveAll(e => e.Stat == null && e.Flag == other);
            }
        }

        /// <summary>Rolls values for the parameterized glitches, picked at level start.</summary>
        private static void RollParameters(LevelModifiers m)
        {
            if (m.Has(ModifierType.ExtraSouls))
                m.ExtraSouls = UnityEngine.Random.Range(4, 11);              // 4-10
            if (m.Has(ModifierType.ReducedPlayerHp))
                m.PlayerHpPercent = UnityEngine.Random.Range(1, 10) * 10;    // 10..90 in steps of 10
            if (m.Has(ModifierType.MoneyLossOnDeath))
                m.MoneyLossPercent = UnityEngine.Random.Range(5, 26);        // 5..25
        }
    }
}
