/*
 * Keeps the skill-tree ledger and the rules for buying, refunding and repairing skill levels.
 * SkillNode entries come from SkillCatalog, which is looked up by id. SkillLoadout stores levels
 * in two dictionaries: Bought, which is charged against Earned points, and Free. SkillRules checks
 * and changes a loadout through CanBuy and Buy, the respec methods and GrantQuestLevel. Sanitize
 * runs its repair steps in a fixed order: clamp, prerequisites, tier gates, overspend. Each step
 * relies on the entries the earlier steps left behind.
 */
using System;
using System.Collections.Generic;

namespace IncreaseHardMod.Skills
{
    /// <summary>
    /// One catalog entry. Nodes with Tier 0 are ordinary upgrades that count toward their page's
    /// bar, and nodes with Tier above 0 are trade-off picks gated by that bar.
    /// </summary>
    internal sealed class SkillNode
    {
        public string Id;
        public SkillPage Page;
        public string Branch;
        public string Name;
        public string NameRu;
        public int Cost;
        public int MaxLevel;
        /// <summary>
        /// Defaults to empty so CanBuy and Sanitize can loop over it without a null check.
        /// </summary>
        public string[] Requires = Array.Empty<string>();
        public VanillaUpgrade Vanilla;
        public bool Root;
        public bool QuestOnly;
        public int Tier;
        public bool RequiresMaxed;

        // Full-branch price: what completely finishing the upgrade costs.
        public int TotalCost => Cost * MaxLevel;
    }

    // The ledger for one earn: what the character spends on skills and what comes back when it
    // respecs.
    //
    // A node's level is bought + free, capped at its MaxLevel.
    internal sealed class SkillLoadout
    {
        public int Earned;
        /// <summary>
        /// Holds paid levels and also the quest-only levels that GrantQuestLevel adds. Spent
        /// charges for these, but not for Free.
        /// </summary>
        public readonly Dictionary<string, int> Bought = new Dictionary<string, int>(StringComparer.Ordinal);
        public readonly Dictionary<string, int> Free = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// A null id returns 0 before any lookup, since Dictionary rejects null keys. Stored
        /// negatives read as 0.
        /// </summary>
        public int BoughtLevel(string id) => (id != null && Bought.TryGetValue(id, out int l)) ? Math.Max(0, l) : 0;

        public int FreeLevel(string id) => (id != null && Free.TryGetValue(id, out int l)) ? Math.Max(0, l) : 0;

        public int Level(string id)
        {
            var node = SkillCatalog.Find(id);
            int raw = BoughtLevel(id) + FreeLevel(id);
            // Ids unknown to the catalog stay uncapped. For example, Bought 2 plus Free 2 on a
            // MaxLevel 3 node gives 3.
            return node != null ? Math.Min(raw, node.MaxLevel) : raw;
        }

        /// <summary>
        /// Only known ids with positive Bought levels are charged, so Bought {a: 2} with a costing
        /// 3 gives 6.
        /// </summary>
        public int Spent
        {
            get
            {
                int s = 0;
                foreach (var kv in Bought)
                {
                    var node = SkillCatalog.Find(kv.Key);
                    if (node != null && kv.Value > 0) s += kv.Value * node.Cost;
                }

                return s;
            }
        }

        /// <summary>
        /// Can be negative for a loaded loadout; Sanitize's last loop lowers Bought levels until it
        /// is at least 0.
        /// </summary>
        public int Available => Earned - Spent;

        /// <summary>
        /// Copies both dictionaries, so buying on the clone leaves the original unchanged.
        /// </summary>
        public SkillLoadout Clone()
        {
            var c = new SkillLoadout { Earned = Earned };
            foreach (var kv in Bought) c.Bought[kv.Key] = kv.Value;
            foreach (var kv in Free) c.Free[kv.Key] = kv.Value;
            return c;
        }
    }

    // Rules only - no UI, no Harmony.
    internal static class SkillRules
    {
        /// <summary>
        /// The first failing check names the reason. For example, a MaxLevel 3 node at level 2
        /// asked for count 2 returns Maxed even when points are also short.
        /// </summary>
        internal static BuyBlock CanBuy(SkillLoadout loadout, string id, int count = 1)
        {
            if (count < 1) return BuyBlock.BadCount;
            var node = SkillCatalog.Find(id);
            if (node == null) return BuyBlock.UnknownNode;
            if (loadout.BoughtLevel(id) + loadout.FreeLevel(id) + count > node.MaxLevel) return BuyBlock.Maxed;
            if (node.QuestOnly) return BuyBlock.QuestOnly;
            foreach (var req in node.Requires)
            {
                var prereq = loadout.Level(req);
                // With RequiresMaxed the prerequisite must be at its own MaxLevel. An unknown
                // prerequisite needs 1, and its uncapped Level is usually 0.
                var needed = node.RequiresMaxed ? (SkillCatalog.Find(req)?.MaxLevel ?? 1) : 1;
                if (prereq < needed) return BuyBlock.MissingPrerequisite;
            }

            if (node.Tier > 0)
            {
                var gate = TradeOffBlock(loadout, node);
                if (gate != BuyBlock.None) return gate;
            }
            // Points are checked last, against the price of all count levels at once.
            if (loadout.Available < node.Cost * count) return BuyBlock.NotEnoughPoints;
            return BuyBlock.None;
        }

        // Full levels of a page, the trade-off bar.
        internal static int PageSpent(SkillLoadout loadout, SkillPage page)
        {
            // Free levels, quest-only nodes and tier picks do not raise the bar.
            int s = 0;
            foreach (var kv in loadout.Bought)
            {
                var node = SkillCatalog.Find(kv.Key);
                if (node != null && node.Page == page && node.Tier == 0 && !node.QuestOnly && kv.Value > 0)
                    s += kv.Value * node.Cost;
            }

            return s;
        }

        // The id of the tier this page has taken, or null.
        internal static string TierPick(SkillLoadout loadout, SkillPage page, int tier)
        {
            // Returns the first match in dictionary order.
            foreach (var kv in loadout.Bought)
            {
                var node = SkillCatalog.Find(kv.Key);
                if (node != null && node.Page == page && node.Tier == tier && kv.Value > 0) return node.Id;
            }

            return null;
        }

        // A page buys one entry per tier, by its own threshold. The ladder climbs in order.
        static BuyBlock TradeOffBlock(SkillLoadout loadout, SkillNode node)
        {
            // A node's own existing pick does not block it; only a different id on the same page
            // and tier does.
            var taken = TierPick(loadout, node.Page, node.Tier);
            if (taken != null && taken != node.Id) return BuyBlock.TierTaken;
            if (PageSpent(loadout, node.Page) < TradeOffRules.Gate(node.Page, node.Tier)) return BuyBlock.GateNotMet;
            if (node.Tier > 1 && TierPick(loadout, node.Page, node.Tier - 1) == null)
                return BuyBlock.NeedLowerTier;
            return BuyBlock.None;
        }

        internal static int TradeOffSpent(SkillLoadout loadout)
        {
            int s = 0;
            foreach (var kv in loadout.Bought)
            {
                var node = SkillCatalog.Find(kv.Key);
                if (node != null && node.Tier > 0 && kv.Value > 0) s += kv.Value * node.Cost;
            }

            return s;
        }

        // Removes every tier pick and returns the points they had cost.
        internal static int RespecTradeOffs(SkillLoadout loadout)
        {
            // Iterates a copy of the keys so entries can be removed. Unknown ids stay, because a
            // null Tier compared with 0 is false.
            int s = TradeOffSpent(loadout);
            foreach (var id in new List<string>(loadout.Bought.Keys))
                if (SkillCatalog.Find(id)?.Tier > 0) loadout.Bought.Remove(id);
            return s;
        }

        // count pays for that many levels at once. Anything that fails changes nothing.
        internal static BuyBlock Buy(SkillLoadout loadout, string id, int count = 1)
        {
            var reason = CanBuy(loadout, id, count);
            if (reason == BuyBlock.None) loadout.Bought[id] = loadout.BoughtLevel(id) + count;
            return reason;
        }

        // Spent points come back; earned points do not.
        internal static int Respec(SkillLoadout loadout)
        {
            // The refund is taken before removal. Unknown ids are removed too, since a null
            // QuestOnly is not true.
            int refunded = loadout.Spent;
            foreach (var id in new List<string>(loadout.Bought.Keys))
                if (SkillCatalog.Find(id)?.QuestOnly != true) loadout.Bought.Remove(id);
            return refunded;
        }

        // Quest-earned levels are free: no cost, no prerequisite, and respecs leave them alone.
        internal static bool GrantQuestLevel(SkillLoadout loadout, string id)
        {
            var node = SkillCatalog.Find(id);
            // Free levels count toward the cap. No points or prerequisites are checked.
            if (node == null || !node.QuestOnly || loadout.Level(id) >= node.MaxLevel) return false;
            loadout.Bought[id] = loadout.BoughtLevel(id) + 1;
            return true;
        }

        // Make an untrusted loadout consistent. Drops what it cannot afford (biggest cost first,
        // leaf upgrades before the roots they depend on).
        internal static List<string> Sanitize(SkillLoadout loadout)
        {
            var log = new List<string>();
            if (loadout.Earned < 0)
            {
                log.Add($"earned {loadout.Earned} -> 0");
                loadout.Earned = 0;
            }

            foreach (var id in new List<string>(loadout.Bought.Keys))
            {
                var node = SkillCatalog.Find(id);
                var level = loadout.Bought[id];
                if (node == null || level <= 0)
                {
                    loadout.Bought.Remove(id);
                    // A zero level on a known node is dropped without a log line.
                    if (level != 0 || node == null) log.Add($"{id}: removed");
                    continue;
                }

                // For example, MaxLevel 5 with Free 2 allows 3 bought. Free above MaxLevel gives
                // 0, and the entry is removed below.
                int cap = Math.Max(0, node.MaxLevel - loadout.FreeLevel(id));
                if (level > cap)
                {
                    loadout.Bought[id] = cap;
                    log.Add($"{id}: {level} -> {cap} (cap)");
                }

                if (loadout.Bought[id] == 0) loadout.Bought.Remove(id);
            }

            // Repeats until a pass removes nothing, since each removal can break another node. If
            // C needs B and B lost A, C goes on a later pass. Only level 1 is required here, not
            // RequiresMaxed. Find cannot return null because unknown ids were dropped above.
            var again = true;
            while (again)
            {
                again = false;
                foreach (var id in new List<string>(loadout.Bought.Keys))
                foreach (var req in SkillCatalog.Find(id).Requires)
                    if (loadout.Level(req) < 1)
                    {
                        loadout.Bought.Remove(id);
                        log.Add($"{id}: removed (needs {req})");
                        again = true;
                        // Leaves only the Requires loop; the outer loop goes on with the next id.
                        break;
                    }
            }

            // Tier gates and bars, checked bottom up: each tier stays in the loadout only if the
            // tier below it survived this pass.
            for (var tier = 1; tier <= 3; tier++)
                foreach (var id in new List<string>(loadout.Bought.Keys))
                {
                    var node = SkillCatalog.Find(id);
                    if (node == null || node.Tier != tier) continue;
                    // The pick is taken out first so TierPick sees only rivals. If it survives, it
                    // is put back at level 1. When two picks share a page and tier, the one
                    // checked first sees the other and is dropped. Tier 1 runs first so the
                    // NeedLowerTier check sees only survivors.
                    loadout.Bought.Remove(id);
                    var block = TradeOffBlock(loadout, node);
                    if (block == BuyBlock.None) loadout.Bought[id] = 1;
                    else log.Add($"{id}: removed ({block})");
                }

            // Each pass removes a level or clears everything, so the loop ends. For example,
            // Earned 10 with a at 3 levels costing 4 gives Available -2. One pass leaves 2 levels,
            // so Spent is 8 and the loop stops.
            while (loadout.Available < 0)
            {
                string worst = null;
                foreach (var id in loadout.Bought.Keys)
                    if (!IsRequiredByOwned(loadout, id) &&
                        (worst == null || SkillCatalog.Find(id).Cost > SkillCatalog.Find(worst).Cost))
                        worst = id;
                if (worst == null)
                {
                    // Reached only when every owned entry is needed by another; quest-only entries
                    // are cleared as well.
                    loadout.Bought.Clear();
                    log.Add("overspent: reset");
                    break;
                }

                // One level at a time - a refund may cover exactly one more.
                int left = loadout.Bought[worst] - 1;
                if (left > 0) loadout.Bought[worst] = left;
                else loadout.Bought.Remove(worst);
                log.Add($"{worst}: -1 (overspent)");
            }

            return log;
        }

        static bool IsRequiredByOwned(SkillLoadout loadout, string id)
        {
            // A level above 1 can lose one and still meet the level-1 prerequisite test. Free
            // levels count here too.
            if (loadout.Level(id) > 1) return false;
            foreach (var node in SkillCatalog.All)
                if (loadout.Level(node.Id) > 0 && Array.IndexOf(node.Requires, id) >= 0)
                    return true;
            return false;
        }
    }
}
