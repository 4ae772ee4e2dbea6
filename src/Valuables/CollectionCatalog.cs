/*
 * Static table of collectible loot. Each entry holds a key, a flag set of the maps where it may
 * spawn, a mass, a value range and a fragility class. Helper methods turn a fragility class into
 * fragility and durability numbers. They also add the skeleton's part masses, map a level asset
 * name to one map flag and test whether an entry may appear on a map.
 */
using System.Collections.Generic;

namespace IncreaseHardMod.Valuables
{
    /// <summary>
    /// Pairs a fragility figure with a durability figure; DurabilityFor keeps the two moving in
    /// opposite directions.
    /// </summary>
    internal readonly struct LootDurability
    {
        internal LootDurability(float fragility, float durability)
        {
            Fragility = fragility;
            Durability = durability;
        }
        internal readonly float Fragility;
        internal readonly float Durability;
    }

    internal sealed class CollectionEntry
    {
        /// <summary>
        /// Fragility defaults to Normal when the caller leaves it out.
        /// </summary>
        internal CollectionEntry(string key, LootMap maps, float mass, float min, float max, LootFragility fragility = LootFragility.Normal)
        { Key = key; Maps = maps; Mass = mass; Min = min; Max = max; Fragility = fragility; }
        internal readonly string Key;
        internal readonly LootMap Maps;
        internal readonly float Mass;
        internal readonly float Min;
        internal readonly float Max;
        internal readonly LootFragility Fragility;
    }

    internal static class CollectionCatalog
    {
        /// <summary>
        /// Min and Max bound the entry's value and may be equal, as for cannon; Maps is a bitwise
        /// OR of every allowed map.
        /// </summary>
        internal static readonly IReadOnlyList<CollectionEntry> Entries = new[]
        {
            new CollectionEntry("crystal_skull", LootMap.Sunstone | LootMap.Swiftbroom | LootMap.McJannek, 0.25f, 2500f, 4000f, LootFragility.VeryFragile),
            new CollectionEntry("bomb", LootMap.McJannek, 9f, 28000f, 35000f, LootFragility.Reinforced),
            new CollectionEntry("bath_gift_set", LootMap.Sunstone | LootMap.Manor | LootMap.Museum, 0.8f, 2000f, 3000f, LootFragility.Normal),
            new CollectionEntry("cannon", LootMap.Sunstone | LootMap.Manor | LootMap.Museum, 8f, 15000f, 15000f, LootFragility.Reinforced),
            new CollectionEntry("water_timer", LootMap.Swiftbroom | LootMap.McJannek | LootMap.Manor | LootMap.Museum, 0.65f, 2200f, 3200f, LootFragility.Fragile),
            new CollectionEntry("centrifuge", LootMap.McJannek, 4.5f, 7000f, 9500f, LootFragility.Sturdy),
            new CollectionEntry("skeleton", LootMap.Sunstone | LootMap.McJannek | LootMap.Museum, 1.8f, 12000f, 15000f, LootFragility.Sturdy),
            new CollectionEntry("robot_vacuum", LootMap.Manor | LootMap.Museum, 3.5f, 6000f, 8000f, LootFragility.Sturdy),
            new CollectionEntry("graphics_card", LootMap.McJannek | LootMap.Museum, 0.75f, 4500f, 5500f, LootFragility.VeryFragile),
            new CollectionEntry("ram_pair", LootMap.McJannek | LootMap.Museum, 0.15f, 4500f, 5500f, LootFragility.VeryFragile),
            new CollectionEntry("monoblock_pc", LootMap.Sunstone | LootMap.McJannek | LootMap.Manor | LootMap.Museum, 3f, 6000f, 8000f, LootFragility.Normal),
            new CollectionEntry("gold_ingot", LootMap.Sunstone | LootMap.McJannek, 3f, 3500f, 4800f, LootFragility.Reinforced),
            new CollectionEntry("maneki_neko", LootMap.Manor | LootMap.Museum, 6f, 12000f, 16000f, LootFragility.Fragile),
            new CollectionEntry("plush_corgi", LootMap.Sunstone | LootMap.McJannek | LootMap.Manor | LootMap.Museum, 1.5f, 3000f, 4000f, LootFragility.Sturdy),
            new CollectionEntry("whiskey_bottle", LootMap.Swiftbroom | LootMap.McJannek | LootMap.Manor | LootMap.Museum, 3f, 5000f, 6500f, LootFragility.Fragile),
            new CollectionEntry("rgb_mouse", LootMap.McJannek, 0.25f, 500f, 700f, LootFragility.Normal),
            new CollectionEntry("rgb_keyboard", LootMap.McJannek, 0.6f, 900f, 1300f, LootFragility.Normal),
        };

        /// <summary>
        /// Part indices 0 to 2 weigh 0.16, and every index from 3 up weighs 0.06.
        /// </summary>
        internal static float SkeletonPartMass(int index) => index >= 3 ? 0.06f : 0.16f;
        /// <summary>
        /// Only the skeleton gains part mass: 1.8 + 3 × 0.16 + 12 × 0.06 = 3.0. Every other entry
        /// returns its Mass unchanged.
        /// </summary>
        internal static float TotalMass(CollectionEntry entry) => entry.Mass + (entry.Key == "skeleton" ? 3f * SkeletonPartMass(0) + 12f * SkeletonPartMass(3) : 0f);
        /// <summary>
        /// Normal and any value without an arm share the same middle pair (35, 65). For example,
        /// Reinforced gives fragility 10 and durability 95.
        /// </summary>
        internal static LootDurability DurabilityFor(LootFragility kind) => kind switch
        {
            LootFragility.VeryFragile => new LootDurability(100f, 5f),
            LootFragility.Fragile => new LootDurability(85f, 20f),
            LootFragility.Sturdy => new LootDurability(22f, 85f),
            LootFragility.Reinforced => new LootDurability(10f, 95f),
            _ => new LootDurability(35f, 65f),
        };

        /// <summary>
        /// Only the exact asset names below are recognised; narrative does not affect the result,
        /// and any other name yields None.
        /// </summary>
        internal static LootMap Identify(string assetName, string narrative) => assetName switch
        {
            "Level - Desert" => LootMap.Sunstone,
            "Level - Wizard" => LootMap.Swiftbroom,
            "Level - Arctic" => LootMap.McJannek,
            "Level - Manor" => LootMap.Manor,
            "Level - Museum" => LootMap.Museum,
            _ => LootMap.None,
        };
        /// <summary>
        /// None is never allowed. Otherwise every bit of map must be in entry.Maps, so a combined
        /// map value passes only if the entry lists all of its maps. For example, bomb on McJannek
        /// passes and bomb on Manor fails.
        /// </summary>
        internal static bool Allows(CollectionEntry entry, LootMap map)
            => map != LootMap.None && (entry.Maps & map) == map;
    }
}
