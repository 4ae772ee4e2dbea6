/*
 * Builds a fixed catalogue of stat modifiers and folds the active ones for the current level into
 * a per-axis value. The static constructor fills All in order, and each entry's Id is its position
 * plus one. The roller draws entries from All and stores only their ids in the level's Stats
 * array. ModifierManager then hands that array to Recalculate, which combines every listed entry's
 * effects into Cache. Mult and Add read Cache, so they reflect whichever set was recalculated
 * last.
 */
using System.Collections.Generic;
using UnityEngine;
using IncreaseHardMod.Economy;

namespace IncreaseHardMod.Modifiers
{
    /// <summary>
    /// One catalogue entry. Each axis in Effects holds a single factor, except Extractions, whose
    /// value is a count to add.
    /// </summary>
    internal sealed class StatModifier
    {
        /// <summary>
        /// 1-based position in All, assigned by Add. Get maps an id back by position, so reordering
        /// or removing catalogue lines changes which modifier a stored id means.
        /// </summary>
        public int Id;
        public string Name;
        public string Description;
        /// <summary>
        /// Sets the entry's base weight in the roller's weighted draw.
        /// </summary>
        public EconomyTier Tier;
        public StatCategory Category;
        /// <summary>
        /// The roller also reads the keys here: a stat that shares any axis with one already picked
        /// is dropped from the pool.
        /// </summary>
        public readonly Dictionary<StatAxis, float> Effects = new Dictionary<StatAxis, float>();
    }

    /// <summary>
    /// The modifier catalogue. Unlike the old glitch pills these change a number that is already
    /// there (a value, a quota, a count) instead of overriding behaviour.
    /// </summary>
    internal static class StatModifiers
    {
        /// <summary>
        /// Its order defines the ids, so new modifiers belong at the end.
        /// </summary>
        public static readonly List<StatModifier> All = new List<StatModifier>();
        /// <summary>
        /// Combined value per axis for the current level. It is rebuilt from scratch on each
        /// Recalculate, and an absent axis means neutral.
        /// </summary>
        private static readonly Dictionary<StatAxis, float> Cache = new Dictionary<StatAxis, float>();

        /// <summary>
        /// Shares its name with the public Add(StatAxis) below but not its signature. If fx lists
        /// an axis twice, the later factor overwrites the earlier one.
        /// </summary>
        private static StatModifier Add(string name, EconomyTier tier, StatCategory cat, string desc,
            params (StatAxis, float)[] fx)
        {
            // Id is taken before the append, so the first entry gets 1 and the n-th gets n.
            var m = new StatModifier { Id = All.Count + 1, Name = name, Tier = tier, Category = cat, Description = desc };
            foreach (var (axis, f) in fx) m.Effects[axis] = f;
            All.Add(m);
            return m;
        }

        /// <summary>
        /// Runs once, before All is first touched, so the catalogue is complete whenever the roller
        /// or Get reads it.
        /// </summary>
        static StatModifiers()
        {
            // --------------------------------- loot -------------------------------------------
            Add("Gilded Loot",    EconomyTier.Good,     StatCategory.Loot, "Valuables are worth 25% more.",
                (StatAxis.LootValue, 1.25f));
            // This entry covers two axes, so once it is picked, any later stat touching LootValue
            // or Quota is excluded.
            Add("Rich Pickings",  EconomyTier.VeryGood, StatCategory.Loot, "Valuables are worth 50% more, the quota 25% higher.",
                (StatAxis.LootValue, 1.5f), (StatAxis.Quota, 1.25f));
            // A factor of 0.8 is below the roller's 0.9 cut for a strong LootValue drop, so
            // Fragile Loot rules it out.
            Add("Cheap Trinkets", EconomyTier.Bad,      StatCategory.Loot, "Valuables are worth 20% less.",
                (StatAxis.LootValue, 0.8f));
            Add("Light Load",     EconomyTier.Good,     StatCategory.Loot, "The quota is 20% lower.",
                (StatAxis.Quota, 0.8f));
            Add("Heavy Load",     EconomyTier.Bad,      StatCategory.Loot, "The quota is 25% higher.",
                (StatAxis.Quota, 1.25f));

            // --------------------------------- monsters ---------------------------------------
            Add("Frail Monsters",  EconomyTier.Good,     StatCategory.Enemy, "Monsters have 25% less health.",
                (StatAxis.EnemyHealth, 0.75f));
            Add("Docile Monsters", EconomyTier.Good,     StatCategory.Enemy, "Monsters hit 25% softer.",
                (StatAxis.EnemyDamage, 0.75f));
            Add("Sluggish Monsters", EconomyTier.Good,   StatCategory.Enemy, "Monsters move 20% slower.",
                (StatAxis.EnemySpeed, 0.8f));
            Add("Slow Respawns",   EconomyTier.Good,     StatCategory.Enemy, "Monsters take 50% longer to come back.",
                (StatAxis.EnemyRespawn, 1.5f));
            Add("Thin Patrols",    EconomyTier.Good,     StatCategory.Enemy, "25% fewer monsters.",
                (StatAxis.EnemyCount, 0.75f));
            Add("Tough Monsters",  EconomyTier.Bad,      StatCategory.Enemy, "Monsters have 40% more health.",
                (StatAxis.EnemyHealth, 1.4f));
            Add("Brutal Monsters", EconomyTier.Bad,      StatCategory.Enemy, "Monsters hit 35% harder.",
                (StatAxis.EnemyDamage, 1.35f));
            Add("Hasty Monsters",  EconomyTier.Bad,      StatCategory.Enemy, "Monsters move 25% faster.",
                (StatAxis.EnemySpeed, 1.25f));
            Add("Relentless Respawns", EconomyTier.Bad,  StatCategory.Enemy, "Monsters come back 40% sooner.",
                (StatAxis.EnemyRespawn, 0.6f));
            Add("Infestation",     EconomyTier.Bad,      StatCategory.Enemy, "35% more monsters.",
                (StatAxis.EnemyCount, 1.35f));
            Add("Apex Hunters",    EconomyTier.VeryBad,  StatCategory.Enemy, "Monsters are tougher, harder-hitting and faster.",
                (StatAxis.EnemyHealth, 1.3f), (StatAxis.EnemyDamage, 1.3f), (StatAxis.EnemySpeed, 1.15f));
            Add("Swarm",           EconomyTier.VeryBad,  StatCategory.Enemy, "60% more monsters, but each with 15% less health.",
                (StatAxis.EnemyCount, 1.6f), (StatAxis.EnemyHealth, 0.85f));

            // --------------------------------- player -----------------------------------------
            Add("Padded Suits",   EconomyTier.Good,      StatCategory.Player, "Players take 20% less damage.",
                (StatAxis.PlayerDamage, 0.8f));
            Add("Stimulants",     EconomyTier.Good,      StatCategory.Player, "All healing is 40% stronger.",
                (StatAxis.Healing, 1.4f));
            Add("Glass Cannons",  EconomyTier.Mixed,     StatCategory.Player, "Players take 30% more damage, monsters have 30% less health.",
                (StatAxis.PlayerDamage, 1.3f), (StatAxis.EnemyHealth, 0.7f));
            Add("Thin Skin",      EconomyTier.Bad,       StatCategory.Player, "Players take 30% more damage.",
                (StatAxis.PlayerDamage, 1.3f));
            Add("Poor Medicine",  EconomyTier.Bad,       StatCategory.Player, "All healing is 40% weaker.",
                (StatAxis.Healing, 0.6f));
            Add("Fragile Everything", EconomyTier.VeryBad,  StatCategory.Player, "Players take 50% more damage and heal 30% less.",
                (StatAxis.PlayerDamage, 1.5f), (StatAxis.Healing, 0.7f));

            // --------------------------------- environment ------------------------------------
            Add("Sprawling Facility", EconomyTier.Mixed, StatCategory.Environment, "A 25% bigger level with 15% more valuable loot.",
                (StatAxis.LevelSize, 1.25f), (StatAxis.LootValue, 1.15f));
            Add("Compact Facility",   EconomyTier.Mixed, StatCategory.Environment, "A 20% smaller level with 15% fewer monsters.",
                (StatAxis.LevelSize, 0.8f), (StatAxis.EnemyCount, 0.85f));
            // Extractions values are counts: +1 here and -1 below, summed rather than multiplied.
            Add("Extra Dock",    EconomyTier.Good, StatCategory.Environment, "One more extraction point.",
                (StatAxis.Extractions, 1f));
            Add("Cramped Dock",  EconomyTier.Bad,  StatCategory.Environment, "One fewer extraction point.",
                (StatAxis.Extractions, -1f));

            // Appended after the earlier groups, which keeps the existing ids stable.
            Add("Gold Rush",      EconomyTier.Mixed,     StatCategory.Loot, "Valuables are worth 40% more, and 25% more monsters guard them.",
                (StatAxis.LootValue, 1.4f), (StatAxis.EnemyCount, 1.25f));
            Add("Bargain Bin",    EconomyTier.Mixed,     StatCategory.Loot, "Valuables are worth 30% less, and the quota is 30% lower.",
                (StatAxis.LootValue, 0.7f), (StatAxis.Quota, 0.7f));
            // Quota 1.15 is not above the 1.2 threshold, so this entry does not count as pushing
            // the quota up against the Level Timer.
            Add("Skeleton Crew",  EconomyTier.Good,      StatCategory.Enemy, "40% fewer monsters, but the quota is 15% higher.",
                (StatAxis.EnemyCount, 0.6f), (StatAxis.Quota, 1.15f));
            Add("Glass Jaw Monsters", EconomyTier.Mixed, StatCategory.Enemy, "Monsters have 40% less health but hit 30% harder.",
                (StatAxis.EnemyHealth, 0.6f), (StatAxis.EnemyDamage, 1.3f));
            Add("Blitz",          EconomyTier.Bad,       StatCategory.Enemy, "Monsters are 30% faster and come back 30% sooner, with 20% less health.",
                (StatAxis.EnemySpeed, 1.3f), (StatAxis.EnemyRespawn, 0.7f), (StatAxis.EnemyHealth, 0.8f));
            Add("Marathon",       EconomyTier.Mixed,     StatCategory.Environment, "A 40% bigger level with one more extraction point.",
                (StatAxis.LevelSize, 1.4f), (StatAxis.Extractions, 1f));
            // PlayerDamage 1.1 stays under the 1.2 cut, so Reduced Player HP does not exclude this
            // entry, while Thin Skin at 1.3 is excluded.
            Add("Field Hospital", EconomyTier.Good,      StatCategory.Player, "Healing is 60% stronger, but players take 10% more damage.",
                (StatAxis.Healing, 1.6f), (StatAxis.PlayerDamage, 1.1f));
            // Quota 1.2 exactly fails the strict greater-than test, so Level Timer does not block
            // this entry.
            Add("Iron Lungs",     EconomyTier.Good,      StatCategory.Player, "Players take 30% less damage, but the quota is 20% higher.",
                (StatAxis.PlayerDamage, 0.7f), (StatAxis.Quota, 1.2f));
        }

        /// <summary>
        /// Returns null for 0, negatives or ids past the end. Recalculate skips those, so an
        /// unknown id received from the host has no effect.
        /// </summary>
        public static StatModifier Get(int id) => id >= 1 && id <= All.Count ? All[id - 1] : null;

        /// <summary>Replaces the cached product for the current level.</summary>
        public static void Recalculate(int[] active)
        {
            // Cleared first so the previous level's effects never carry over. A null array leaves
            // every axis neutral.
            Cache.Clear();
            if (active == null) return;
            foreach (int id in active)
            {
                var m = Get(id);
                // Unknown ids are skipped instead of throwing, and the rest of the array still
                // applies.
                if (m == null) continue;
                foreach (var kv in m.Effects)
                {
                    // Extractions start at 0 and add: Extra Dock plus Marathon gives 0+1+1 = 2.
                    // Other axes start at 1 and multiply: Gilded Loot with Sprawling Facility
                    // gives 1.25 × 1.15 = 1.4375 on LootValue.
                    if (kv.Key == StatAxis.Extractions)
                        Cache[kv.Key] = (Cache.TryGetValue(kv.Key, out float c) ? c : 0f) + kv.Value;
                    else
                        Cache[kv.Key] = (Cache.TryGetValue(kv.Key, out float c) ? c : 1f) * kv.Value;
                }
            }
        }

        /// <summary>Multiplier for <paramref name="axis"/>; 1.0 when nothing applies.</summary>
        public static float Mult(StatAxis axis) => Cache.TryGetValue(axis, out float v) ? v : 1f;

        /// <summary>Additive <paramref name="axis"/> total; 0 when nothing applies.</summary>
        public static int Add(StatAxis axis) =>
            Cache.TryGetValue(axis, out float v) ? Mathf.RoundToInt(v) : 0;
    }
}
