using System;
using System.Collections.Generic;

namespace IncreaseHardMod.Skills
{
    /// <summary>Converts old upgrade ladder levels into a skill-tree loadout. Each ladder's level is
    /// re-expressed as the same fraction of its node's levels; any fractional remainder is refunded
    /// as points, and every requirement of a granted node is granted too.</summary>
    internal static class SkillMigration
    {
        /// <summary>The old map upgrade ladder's id.</summary>
        internal const string OldMapId = "IHM_Map";

        /// <summary>Whether an old upgrade id is carried into the skill tree: the map ladder or any
        /// converted ladder.</summary>
        internal static bool IsTreeCovered(string oldId)
        {
            if (oldId == OldMapId) return true;
            // A linear scan over the ladder list is used; the list is short.
            foreach (var (old, _) in Ladders)
                if (old == oldId) return true;
            return false;
        }

        /// <summary>(old upgrade id, new allocation id), in ladder order.</summary>
        internal static readonly (string Old, string Node)[] Ladders =
        {
            ("IHM_Stamina", "IHM_ST_StaminaEfficiency"),
            ("IHM_HpRegen", "IHM_ST_HpRegen"),
            ("IHM_GunBatteryBullet", "IHM_ST_BulletShots"),
            ("IHM_GunBatteryLaser", "IHM_ST_LaserShots"),
            ("IHM_GunBatteryTranq", "IHM_ST_TranqShots"),
            ("IHM_DroneBattery", "IHM_ST_DroneBattery"),
            ("IHM_MeleeDamage", "IHM_ST_MeleeDamage"),
            ("IHM_GrenadeDamage", "IHM_ST_GrenadeDamage"),
            ("IHM_TumbleDamage", "IHM_ST_TumbleDamage"),
            ("IHM_Armor", "IHM_ST_Armor"),
            ("IHM_Overcharge", "IHM_ST_Overcharge"),
            ("IHM_Autoscan", "IHM_ST_Autoscan"),
            ("IHM_InventorySlots", "IHM_ST_InventorySlot"),
            ("IHM_PingAnywhere", "IHM_ST_Ping"),
            ("IHM_PingInfo", "IHM_ST_TargetInfo"),
        };

        /// <summary>Map ladder level -> the map-feature nodes granted at it.</summary>
        internal static readonly string[][] MapLadder =
        {
            new[] { "IHM_ST_MapUplink" },                           // level 1
            new[] { "IHM_ST_MapUplink" },                           // level 2
            new[] { "IHM_ST_ActiveMonsters" },                      // level 3
            new[] { "IHM_ST_RespawnTimers" },                       // level 4
            new[] { "IHM_ST_QuotaHeading", "IHM_ST_ValuableTracker" }, // level 5
            new[] { "IHM_ST_MapPings" },                            // level 6
            new[] { "IHM_ST_ZoomOne" },                             // level 7
            new[] { "IHM_ST_ZoomTwo" },                             // level 8
            new[] { "IHM_ST_CosmeticTracker" },                     // level 9
            new[] { "IHM_ST_MonsterDots" },                         // level 10
        };

        internal sealed class Result
        {
            public SkillLoadout Loadout;
            public int Refund;
            public readonly List<string> Lines = new List<string>();
        }

        /// <param name="oldLevels">Structured upgrade id -> level (current or snapshot).</param>
        /// <param name="oldMax">Structured upgrade id -> its max at snapshot time, when known; otherwise
        /// the node's own max is used.</param>
        internal static Result Convert(IReadOnlyDictionary<string, int> oldLevels,
                                       IReadOnlyDictionary<string, int> oldMax,
                                       int headBattery = 0, int tumbleWings = 0)
        {
            var result = new Result { Loadout = new SkillLoadout() };
            var loadout = result.Loadout;

            foreach (var (oldId, nodeId) in Ladders)
            {
                int level = Get(oldLevels, oldId);
                if (level <= 0) continue;
                var node = SkillCatalog.Find(nodeId);
                // The snapshot max is used only when it is positive. Otherwise the node's max is
                // used, and the result is always at least 1 so it never divides by zero.
                int oldTrack = Math.Max(1, oldMax != null && oldMax.TryGetValue(oldId, out int snapshotMax) && snapshotMax > 0
                    ? snapshotMax : node.MaxLevel);
                double exact = (double)level * node.MaxLevel / oldTrack;
                // The epsilon keeps values like 2.9999999 from flooring to 2. Example: level 3 of
                // an old track of 5 on a 4-level node gives 2.4, so 2 levels are granted.
                int floor = Math.Min(node.MaxLevel, (int)Math.Floor(exact + 1e-9));
                double fraction = exact - floor;
                // The leftover fraction of one level is refunded at that node's cost, rounded up.
                // Example: a fraction of 0.4 at cost 3 refunds 2 points.
                int refund = fraction > 1e-9 ? (int)Math.Ceiling(fraction * node.Cost - 1e-9) : 0;
                if (floor > 0) Grant(loadout, nodeId, floor);
                result.Refund += refund;
                result.Lines.Add($"{oldId} {level}/{oldTrack} -> {nodeId} {floor}/{node.MaxLevel}" + (refund > 0 ? $" +{refund} pt" : ""));
            }

            // Map: each old level grants its row of map-feature nodes.
            int mapLevel = Math.Min(Get(oldLevels, OldMapId), MapLadder.Length);
            for (int i = 0; i < mapLevel; i++)
                foreach (var nodeId in MapLadder[i])
                    Grant(loadout, nodeId, loadout.BoughtLevel(nodeId) + 1);
            if (mapLevel > 0) result.Lines.Add($"{OldMapId} {mapLevel}/{MapLadder.Length} -> {mapLevel} map feature level(s)");

            // Grant every requirement of a bought node, repeating until nothing new is granted.
            bool granted = true;
            // The pass repeats because a granted requirement can have requirements of its own. It
            // ends because a grant only raises levels, and a granted requirement then reads as
            // level 1 or more.
            while (granted)
            {
                granted = false;
                foreach (var node in SkillCatalog.All)
                {
                    if (loadout.BoughtLevel(node.Id) <= 0) continue;
                    foreach (string requirement in node.Requires)
                        if (loadout.Level(requirement) < 1)
                        {
                            Grant(loadout, requirement, 1);
                            result.Lines.Add($"{requirement} granted (needed by {node.Id})");
                            granted = true;
                        }
                }
            }

            // Head battery and tumble wings go into the free allocation and so are not counted in
            // points spent.
            if (headBattery > 0) loadout.Free["IHM_ST_HeadBattery"] = headBattery;
            if (tumbleWings > 0) loadout.Free["IHM_ST_TumbleWings"] = tumbleWings;

            // Refunded points stay unspent.
            loadout.Earned = loadout.Spent + result.Refund;
            return result;
        }

        private static int Get(IReadOnlyDictionary<string, int> levels, string id)
            => levels != null && levels.TryGetValue(id, out int level) ? level : 0;

        /// <summary>Raises a node's bought level to at least the given level, capped at its max.</summary>
        private static void Grant(SkillLoadout loadout, string id, int level)
        {
            // A grant never lowers a level that is already bought. Find is not null-checked, so
            // each id must exist in the catalog.
            loadout.Bought[id] = Math.Min(SkillCatalog.Find(id).MaxLevel, Math.Max(loadout.BoughtLevel(id), level));
        }
    }
}
