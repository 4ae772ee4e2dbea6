/*
 * Holds a fixed table of economy events and tracks which one is active, exposing that event's
 * loot, quota and pay multipliers to the rest of the mod. The static constructor fills the table
 * once and numbers events from 1 in the order they are added, so an id is a list index plus one
 * and id 0 means no event. RollForNextLevel may pick an event by tier-weighted random choice, then
 * applies and broadcasts the id. Set is the only place the active event changes. The multipliers
 * read 1 whenever there is no event or surprises are disabled in config.
 */
using System.Collections.Generic;
using UnityEngine;
using IncreaseHardMod.Modifiers;
using IncreaseHardMod.Networking;

namespace IncreaseHardMod.Economy
{
    /// <summary>
    /// One row of the table; its fields are filled only by Add.
    /// </summary>
    internal sealed class EconomyEvent
    {
        /// <summary>
        /// Position in All plus one, assigned by Add; Set depends on All[id - 1] being this event.
        /// </summary>
        public int Id;
        public string Name;
        public string Description;
        public EconomyTier Tier;
        // Each is the event's multiplier for its own dimension, as a fraction.
        public float Loot = 1f;
        /// <summary>
        /// 1 leaves the quota unchanged; for example 0.85 lowers it by 15% and 1.25 raises it by
        /// 25%.
        /// </summary>
        public float Quota = 1f;
        public float Pay = 1f;
    }

    /// <summary>
    /// Per-level economy events, rolled by the host: each tunes one or more of
    /// loot value, quota and extraction pay.
    /// </summary>
    internal static class EconomyEvents
    {
        /// <summary>
        /// Ids sent by BroadcastEconomy are positions in this list, so inserting or reordering
        /// entries changes which event an id means.
        /// </summary>
        public static readonly List<EconomyEvent> All = new List<EconomyEvent>();

        /// <summary>
        /// The raw selection, read through Current so the config toggle can hide it without
        /// clearing it.
        /// </summary>
        private static EconomyEvent _current;

        /// <summary>
        /// Id = All.Count + 1 makes the first event 1, the second 2, and so on.
        /// </summary>
        private static void Add(string name, EconomyTier tier, float loot, float quota, float pay, string desc)
        {
            All.Add(new EconomyEvent
            {
                Id = All.Count + 1,
                Name = name,
                Tier = tier,
                Loot = loot,
                Quota = quota,
                Pay = pay,
                Description = desc,
            });
        }

        /// <summary>
        /// Runs once before first use and adds 20 events: 3 very good, 5 good, 5 mixed, 4 bad, 3
        /// very bad.
        /// </summary>
        static EconomyEvents()
        {
            // Very good (3)
            Add("Gold Rush", EconomyTier.VeryGood, loot: 1.35f, quota: 1f, pay: 1f, "Loot is worth 35% more.");
            Add("Windfall", EconomyTier.VeryGood, loot: 1f, quota: 1f, pay: 1.30f, "Extractions pay 30% more.");
            Add("Grand Contract", EconomyTier.VeryGood, loot: 1.15f, quota: 0.85f, pay: 1.15f, "More valuable loot, a lighter quota and better pay.");

            // Good (5)
            Add("Rich Vein", EconomyTier.Good, loot: 1.15f, quota: 1f, pay: 1f, "Loot is worth 15% more.");
            Add("Light Quota", EconomyTier.Good, loot: 1f, quota: 0.75f, pay: 1f, "The quota is 25% lower.");
            Add("Modest Quota", EconomyTier.Good, loot: 1f, quota: 0.85f, pay: 1f, "The quota is 15% lower.");
            Add("Generous Client", EconomyTier.Good, loot: 1f, quota: 1f, pay: 1.15f, "Extractions pay 15% more.");
            Add("Tax Break", EconomyTier.Good, loot: 1f, quota: 1f, pay: 1.10f, "A small rebate: extractions pay 10% more.");

            // Mixed (5)
            Add("High Stakes", EconomyTier.Mixed, loot: 1.30f, quota: 1.30f, pay: 1f, "Loot is worth 30% more, but the quota is 30% higher.");
            Add("Fire Sale", EconomyTier.Mixed, loot: 0.80f, quota: 0.80f, pay: 1f, "Loot is worth 20% less, and so is the quota.");
            Add("Hazard Pay", EconomyTier.Mixed, loot: 1f, quota: 1.15f, pay: 1.25f, "Extractions pay 25% more, the quota is 15% higher.");
            Add("Budget Cuts", EconomyTier.Mixed, loot: 1f, quota: 0.85f, pay: 0.80f, "Extractions pay 20% less, the quota is 15% lower.");
            Add("Inflated Loot", EconomyTier.Mixed, loot: 1.20f, quota: 1f, pay: 0.80f, "Loot is worth 20% more, extractions pay 20% less.");

            // Bad (4)
            Add("Tax Season", EconomyTier.Bad, loot: 0.85f, quota: 1f, pay: 1f, "Loot is worth 15% less.");
            Add("Heavy Quota", EconomyTier.Bad, loot: 1f, quota: 1.25f, pay: 1f, "The quota is 25% higher.");
            Add("Tight Budget", EconomyTier.Bad, loot: 1f, quota: 1f, pay: 0.85f, "Extractions pay 15% less.");
            Add("Poor Facility", EconomyTier.Bad, loot: 1f, quota: 1f, pay: 0.70f, "Extractions pay 30% less.");

            // Very bad (3)
            Add("Bankruptcy", EconomyTier.VeryBad, loot: 0.65f, quota: 1f, pay: 1f, "Loot is worth 35% less.");
            Add("Tax Audit", EconomyTier.VeryBad, loot: 1f, quota: 1.10f, pay: 0.75f, "Extractions pay 25% less and the quota is 10% higher.");
            Add("Crushing Quota", EconomyTier.VeryBad, loot: 1f, quota: 1.40f, pay: 1f, "The quota is 40% higher.");
        }

        /// <summary>
        /// With surprises switched off this returns null even when _current is set, so all three
        /// multipliers fall back to 1 at once.
        /// </summary>
        public static EconomyEvent Current => ModConfig.SurprisesEnabled.Value ? _current : null;

        /// <summary>Loot value multiplier.</summary>
        public static float LootMult => Current == null ? 1f : Current.Loot;
        /// <summary>Quota multiplier.</summary>
        public static float QuotaMult => Current == null ? 1f : Current.Quota;
        /// <summary>Extraction-pay multiplier.</summary>
        public static float PayMult => Current == null ? 1f : Current.Pay;

        /// <summary>
        /// Any id outside 1..All.Count, including 0, clears the event; for example Set(2) selects
        /// Windfall. Nothing is logged while surprises are off, though the selection is still
        /// stored.
        /// </summary>
        public static void Set(int id)
        {
            _current = id > 0 && id <= All.Count ? All[id - 1] : null;
            if (Current != null) Plugin.Log.LogInfo($"[Economy] {Current.Name}: {Current.Description}");
        }

        /// <summary>
        /// One roll per level (host): the pool is weighted by tier rather than
        /// uniform. As the difficulty ramp climbs, bad events grow more likely
        /// and good ones less; banned or clashing events are skipped.
        /// </summary>
        public static void RollForNextLevel(int levelsCompleted)
        {
            // Stays 0, meaning no event, unless all three checks pass.
            int id = 0;
            // Random.Range with int bounds yields 0 to 99, so the chance is a percentage: 25 lets
            // 25 of the 100 values through, 0 never passes and 100 always does.
            if (ModConfig.SurprisesEnabled.Value && levelsCompleted >= ModConfig.EconomyStartLevel.Value
                && Random.Range(0, 100) < ModConfig.EconomyEventChance.Value)
            {
                id = PickWeighted();
            }
            // Set and broadcast even for id 0, so a previous level's event is cleared locally and
            // on peers.
            Set(id);
            ModNetwork.Instance?.BroadcastEconomy(id);
        }

        public static void Clear()
        {
            // The local reset always happens; only the master or a singleplayer game broadcasts
            // it.
            Set(0);
            if (SemiFunc.IsMasterClientOrSingleplayer()) ModNetwork.Instance?.BroadcastEconomy(0);
        }

        private static int PickWeighted()
        {
            // The bad-tier factor grows by 0.06 per ramp step and caps at 2.5 after 25 steps; at
            // 10 steps bad is 1.6 and good is about 0.79.
            float bad = Mathf.Clamp(1f + 0.06f * Difficulty.Steps, 1f, 2.5f);
            float good = 1f / Mathf.Sqrt(bad);
            // Per-event weights; at step 0 they are 2, 5, 4, 5 and 2, and the default arm covers
            // VeryBad.
            float Weight(EconomyTier t) => t switch
            {
                EconomyTier.VeryGood => 2f * good,
                EconomyTier.Good => 5f * good,
                EconomyTier.Mixed => 4f,
                EconomyTier.Bad => 5f * bad,
                _ => 2f * bad,
            };
            float W(EconomyEvent i) => BlackMarket.IsBanned(BlackMarket.Kind.Economy, i.Id.ToString()) || Clashes(i) ? 0f : Weight(i.Tier);

            float total = 0f;
            foreach (EconomyEvent e in All) total += W(e);
            // When every event is banned or clashing, no event is picked.
            if (total <= 0f) return 0;

            // Scales Random.value to the total, then subtracts weights until the result is no
            // longer positive. The W(e) > 0 check stops a zero-weight event from being chosen when
            // pick is exactly 0.
            float pick = Random.value * total;
            foreach (EconomyEvent e in All)
            {
                pick -= W(e);
                if (pick <= 0f && W(e) > 0f) return e.Id;
            }
            // Reached only if float rounding leaves pick just above 0 after the last event.
            return 0;
        }

        // Don't stack an event on top of a level modifier that already pushes
        // the same way.
        private static bool Clashes(EconomyEvent e)
        {
            // Without level modifiers nothing clashes. With the thresholds below, Tax Break (pay
            // 1.10), Hazard Pay (quota 1.15) and Inflated Loot (loot exactly 1.20) never clash,
            // while Tax Audit's 0.75 pay clashes with MoneyLossOnDeath.
            LevelModifiers m = ModifierManager.Current;
            if (m == null) return false;
            if (e.Pay < 0.9f && m.Has(ModifierType.MoneyLossOnDeath)) return true;
            if (e.Quota > 1.2f && m.Has(ModifierType.LevelTimer)) return true;
            if (e.Loot < 0.9f && m.Has(ModifierType.FragileLoot)) return true;
            if (e.Loot > 1.2f && m.Has(ModifierType.BiggerSoulDrops)) return true;
            return false;
        }
    }
}
