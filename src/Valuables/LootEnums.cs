/*
 * Enums for loot: how easily an item breaks, which maps it may appear on as combinable flags, and
 * why loot was topped up.
 */
using System;

namespace IncreaseHardMod.Valuables
{
    internal enum LootFragility
    {
        Normal = 0,
        Fragile = 1,
        VeryFragile = 2,
        Sturdy = 3,
        Reinforced = 4,
    }

    /// <summary>
    /// Each map is its own bit, so one value can name several maps at once, e.g. 24 is Manor |
    /// Museum.
    /// </summary>
    [Flags]
    internal enum LootMap
    {
        None = 0,
        Sunstone = 1,
        Swiftbroom = 2,
        McJannek = 4,
        Manor = 8,
        Museum = 16,
    }

    public enum LootTopUpReason
    {
        None = 0,
        Shortfall = 1,
    }
}
