/*
 * Tracks the loot items of a round by integer id and reduces them to an eight-integer summary.
 * That summary can be flattened to an array and checked when it is read back. SealInitial freezes
 * the starting values. Each pass then calls BeginObservation and then Observe for every item still
 * present, so an item that is not observed drops out of the remaining totals. Collect retires an
 * item and adds soul items to the haul, and Snapshot reads all of this state at once.
 */
using System;
using ExitGames.Client.Photon;
using UnityEngine;
using IncreaseHardMod.Modifiers;

namespace IncreaseHardMod.Patches.Effects
{
    // Totals of a round's loot: what the level started with, what is still left and how much of
    // that was never found, plus the soul haul and the income credited for it.
    internal sealed class RoundLootSummary
    {
        internal int InitialValue, InitialCount, RemainingValue, RemainingCount, UnfoundValue, UnfoundCount, SoulHaul, SoulIncome;

        /// <summary>
        /// The order is fixed and Deserialize reads the same indexes, so the two must change
        /// together.
        /// </summary>
        internal int[] Serialize() { return new[] { InitialValue, InitialCount, RemainingValue, RemainingCount, UnfoundValue, UnfoundCount, SoulHaul, SoulIncome }; }

        // Rejects negative values and more unfound than remaining.
        internal static RoundLootSummary Deserialize(int[] data)
        {
            if (data == null || data.Length != 8) return null;
            foreach (int item in data) if (item < 0) return null;
            // Indexes 4 and 5 are the unfound value and count, and 2 and 3 the remaining ones.
            // Snapshot only counts unfound items inside the remaining set, so a larger unfound
            // figure cannot come from it.
            if (data[4] > data[2] || data[5] > data[3]) return null;
            return new RoundLootSummary { InitialValue = data[0], InitialCount = data[1], RemainingValue = data[2], RemainingCount = data[3], UnfoundValue = data[4], UnfoundCount = data[5], SoulHaul = data[6], SoulIncome = data[7] };
        }
    }

    /// <summary>
    /// Keeps one entry per loot item for the round. Totals are rebuilt by Snapshot rather than kept
    /// running, except the two soul sums.
    /// </summary>
    internal sealed class RoundLootLedger
    {
        private sealed class Entry
        {
            internal int Original;
            internal int Current;
            internal bool Initial;
            internal bool Soul;
            /// <summary>
            /// Set by Observe and cleared by BeginObservation and Collect; only items seen in the
            /// latest pass count as remaining.
            /// </summary>
            internal bool Alive;
            internal bool Found;
            internal bool Collected;
        }

        private readonly System.Collections.Generic.Dictionary<int, Entry> _items =
            new System.Collections.Generic.Dictionary<int, Entry>();
        private bool _sealed;
        private int _soulHaul;
        private int _soulIncome;

        internal void Register(int id, int original, bool initial, bool soul)
        {
            if (!_items.TryGetValue(id, out Entry entry))
            {
                // Negative values are clamped to zero, and a soul item is never marked initial, so
                // it never enters the initial totals.
                _items[id] = entry = new Entry { Original = Math.Max(0, original), Initial = initial && !soul, Soul = soul };
                return;
            }
            // A repeat registration only refreshes an uncollected item before sealing, and Initial
            // can be turned on but never off.
            if (!_sealed && !entry.Collected)
            {
                entry.Original = Math.Max(0, original);
                entry.Initial |= initial && !soul;
            }
        }

        internal void SealInitial() { _sealed = true; }

        internal void BeginObservation()
        {
            foreach (Entry entry in _items.Values) entry.Alive = false;
        }

        internal void Observe(int id, int value, bool discovered)
        {
            if (!_items.TryGetValue(id, out Entry entry) || entry.Collected) return;
            entry.Current = Math.Max(0, value);
            entry.Found |= discovered;
            entry.Alive = true;
        }

        internal bool Collect(int id, int value)
        {
            // Returns false for an unknown or repeated id, so a soul item adds to the haul only
            // once.
            if (!_items.TryGetValue(id, out Entry entry) || entry.Collected) return false;
            entry.Collected = true;
            entry.Alive = false;
            if (entry.Soul) _soulHaul += Math.Max(0, value);
            return true;
        }

        internal void CreditSoulShare(int soulValue, int totalValue, int currencyIncrease)
        {
            if (soulValue <= 0 || totalValue <= 0 || currencyIncrease <= 0) return;
            // The share is capped at the whole increase. For example, an increase of 3 with souls
            // worth 500 out of 1000 gives 3 × 1000 × 500 / 1000 = 1500.
            double exact = currencyIncrease * 1000.0 * Math.Min(soulValue, totalValue) / totalValue;
            // Clamped so the running total stops at int.MaxValue instead of overflowing.
            _soulIncome += (int)Math.Min(int.MaxValue - _soulIncome, Math.Round(exact, MidpointRounding.AwayFromZero));
        }

        internal RoundLootSummary Snapshot()
        {
            var summary = new RoundLootSummary { SoulHaul = _soulHaul, SoulIncome = _soulIncome };
            foreach (Entry entry in _items.Values)
            {
                if (entry.Initial)
                {
                    summary.InitialValue += entry.Original;
                    summary.InitialCount++;
                }
                if (!entry.Soul && !entry.Collected && entry.Alive && entry.Current > 0)
                {
                    summary.RemainingValue += entry.Current;
                    summary.RemainingCount++;
                    if (!entry.Found)
                    {
                        summary.UnfoundValue += entry.Current;
                        summary.UnfoundCount++;
                    }
                }
            }
            return summary;
        }
    }
}
