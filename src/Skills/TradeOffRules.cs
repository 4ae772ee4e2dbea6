using System;
using System.Collections.Generic;

namespace IncreaseHardMod.Skills
{
    // A Trade-Offs skill is a choice, not an upgrade: an "up" and a "down"
    // paired in one definition.
    public sealed class TradeOff
    {
        /// <summary>
        /// Key in the rule table; defining the same id again replaces the earlier entry.
        /// </summary>
        public string Id;
        public int Tier;
        public (Fx Effect, float Value)[] Effects;
        /// <summary>
        /// Up lines are the benefit text, Down lines the drawback.
        /// </summary>
        public string Up, Down;       // English
        public string UpRu, DownRu;   // Russian
        public bool Special;
    }

    public static class TradeOffRules
    {
        public const int Tiers = 3;

        // Points required on a page before a tier opens.
        internal static int Gate(SkillPage page, int tier)
        {
            // Out-of-range tiers and unknown pages return int.MaxValue so they never open.
            if (tier < 1 || tier > Tiers) return int.MaxValue;
            return page switch
            {
                SkillPage.Recon    => new[] { 8, 16, 24 }[tier - 1],
                SkillPage.Combat   => new[] { 12, 24, 36 }[tier - 1],
                SkillPage.Survival => new[] { 10, 20, 30 }[tier - 1],
                SkillPage.Utility  => new[] { 9, 18, 27 }[tier - 1],
                SkillPage.Arsenal  => new[] { 12, 24, 36 }[tier - 1],
                _ => int.MaxValue,
            };
        }

        /// <summary>
        /// Tiers 1 to 3 give "TradeOffs1" to "TradeOffs3".
        /// </summary>
        internal static string Branch(int tier) => "TradeOffs" + tier;

        /// <summary>
        /// Ordinal comparison: ids match exactly, case included.
        /// </summary>
        private static readonly Dictionary<string, TradeOff> ById =
            new Dictionary<string, TradeOff>(StringComparer.Ordinal);

        internal static IEnumerable<TradeOff> All => ById.Values;

        internal static TradeOff Find(string id)
        {
            return id != null && ById.TryGetValue(id, out var offer) ? offer : null;
        }

        internal static TradeOff Define(string id, int tier, string up, string down,
            params (Fx, float)[] effects)
        {
            var offer = new TradeOff { Id = id, Tier = tier, Up = up, Down = down, Effects = effects };
            // Indexer assignment: a later Define with the same id overwrites.
            ById[id] = offer;
            return offer;
        }

        // ---- Multiplies every owned effect, clamped at a floor. -------------

        // owned() is whether a player holds the skill.
        public static float Factor(Func<string, bool> owned, Fx fx)
        {
            // With no owned effect for fx the result is 1, neutral for a multiplier.
            var f = 1f;
            foreach (var offer in ById.Values)
            {
                if (!owned(offer.Id)) continue;
                foreach (var (effect, modifier) in offer.Effects)
                {
                    if (effect != fx) continue;
                    // Effects stack multiplicatively; 0.8 and 0.5 give 0.4.
                    f *= modifier;
                }
            }
            // Floored at 0.05 so a stack of penalties never zeroes a stat.
            return Math.Max(0.05f, f);
        }

        // The additive form.
        public static float Sum(Func<string, bool> owned, Fx fx)
        {
            var total = 0f;
            foreach (var offer in ById.Values)
            {
                if (!owned(offer.Id)) continue;
                foreach (var (effect, modifier) in offer.Effects)
                {
                    if (effect != fx) continue;
                    total += modifier;
                }
            }
            // Unlike Factor, no floor; with nothing owned the sum is 0.
            return total;
        }

        // A factor below 1 shortens a status; above 1 it lengthens it up to
        // the cap, but never below its own length.
        public static float StatusSeconds(float seconds, float factor, float cap)
        {
            // Zero or negative lengths and a factor within 0.0001 of 1 pass through unchanged.
            if (seconds <= 0f || Math.Abs(factor - 1f) < 0.0001f) return seconds;
            if (factor < 1f) return seconds * factor;
            // e.g. 5 s with factor 3 and cap 8 gives 8; 10 s with the same gives 10, since the cap
            // never shortens.
            return Math.Max(seconds, Math.Min(seconds * factor, cap));
        }
    }
}
