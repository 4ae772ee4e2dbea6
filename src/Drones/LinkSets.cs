/*
 * Gives each Link drone A or B part a set number and stores it in runStats under a prefixed
 * inventory key; LinkManager pairs parts that share a number. Numbers come from a counter kept in
 * runStats and are written only by the host or singleplayer. Buying an A part, bracketed by
 * BeforePurchase and AfterPurchase, also buys a B part and binds both to a new set. A part whose
 * key is not there yet gets a pending reserve instead. The ItemAdd postfix and the periodic
 * migration claim those reserves, then pair any leftover loose parts.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using IncreaseHardMod.Localization;
using UnityEngine;
using UnityEngine.AI;

namespace IncreaseHardMod.Drones
{
    internal static class LinkSets
    {
        /// <summary>
        /// Prefix + inventory key holds that part's set number.
        /// </summary>
        private const string Prefix = "IHM_LinkSet_";
        /// <summary>
        /// The run stat holding the last allocated set number.
        /// </summary>
        private const string Next = "IHM_LinkNextSet";
        /// <summary>
        /// Snapshot taken before an A purchase: the inventory keys, plus the purchase count that
        /// AfterPurchase compares against.
        /// </summary>
        internal sealed class Purchase { internal HashSet<string> Keys; internal int Count; }
        /// <summary>
        /// Migration is throttled to once per second, and re-runs at once when the StatsManager
        /// instance changes.
        /// </summary>
        private static float _nextMigration;
        private static StatsManager _migrationStats;

        /// <summary>
        /// Returns 0 when there are no attributes, the instance name is empty, or the inventory no
        /// longer contains the key.
        /// </summary>
        internal static int SetOf(ItemAttributes attributes)
        {
            return attributes != null && !string.IsNullOrEmpty(attributes.instanceName)
                && StatsManager.instance != null && StatsManager.instance.item.ContainsKey(attributes.instanceName)
                ? SetOf(attributes.instanceName) : 0;
        }
        private static int SetOf(string instance)
        {
            var stats = StatsManager.instance;
            return stats != null && !string.IsNullOrEmpty(instance)
                && stats.runStats.TryGetValue(Prefix + instance, out int set) ? set : 0;
        }

        /// <summary>
        /// Returns null unless the host is buying an A part, and a null snapshot makes
        /// AfterPurchase do nothing.
        /// </summary>
        internal static Purchase BeforePurchase(StatsManager stats, string itemName)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || itemName != "Item Drone Link A") return null;
            EnsureLegacyPairs();
            // Parts still without a set each get their own before the purchase.
            foreach (string key in stats.item.Keys)
                if ((IsPart(key, "Item Drone Link A") || IsPart(key, "Item Drone Link B")) && SetOf(key) == 0)
                    Save(Prefix + key, Allocate());
            // The count before the purchase lets AfterPurchase tell whether the purchase was
            // actually counted.
            bool counted = stats.itemsPurchased.TryGetValue(itemName, out int count);
            return new Purchase { Keys = new HashSet<string>(stats.item.Keys, StringComparer.Ordinal), Count = counted ? count : 0 };
        }

        internal static void AfterPurchase(StatsManager stats, string itemName, Purchase before)
        {
            // Only a real, counted purchase of a physical A part buys its B part and binds the pair.
            if (before == null || !SemiFunc.IsMasterClientOrSingleplayer() || itemName != "Item Drone Link A"
                || !stats.itemDictionary.ContainsKey("Item Drone Link B")
                || !stats.itemDictionary[itemName].physicalItem
                || !stats.itemsPurchased.TryGetValue(itemName, out int after) || after <= before.Count) return;
            // The A key is the first key not present in the pre-purchase snapshot, or null if none
            // appeared.
            string a = Added(stats, before.Keys, "Item Drone Link A");
            // This snapshot is taken after A was added, so the B lookup can't pick up the new A
            // key.
            var between = new HashSet<string>(stats.item.Keys, StringComparer.Ordinal);
            stats.ItemPurchase("Item Drone Link B");
            string b = Added(stats, between, "Item Drone Link B");
            int set = Allocate();
            // A result of 0 means the counter is exhausted, and nothing is bound.
            if (set <= 0) return;
            // A part that has no inventory key yet gets a pending reserve for this set.
            if (a != null) Save(Prefix + a, set); else Save(PendingPrefix(itemName) + set, 1);
            if (b != null) Save(Prefix + b, set); else Save(PendingPrefix("Item Drone Link B") + set, 1);
        }

        /// <summary>
        /// Reserves are run stats of the form pending prefix + set number. Only entries whose value
        /// is 1 count as open.
        /// </summary>
        private static void AssignPending(string key, bool replaceStale = false)
        {
            // A part that already has a set keeps it unless replaceStale is asked for; otherwise it
            // takes the lowest pending reserve of its side, and that reserve is cleared.
            if (!replaceStale && SetOf(key) > 0) return;
            string side = IsPart(key, "Item Drone Link A") ? PendingPrefix("Item Drone Link A")
                : IsPart(key, "Item Drone Link B") ? PendingPrefix("Item Drone Link B") : null;
            if (side == null) return;
            // The lowest open reserve is chosen, so older purchases are claimed first.
            int best = int.MaxValue;
            foreach (var kv in StatsManager.instance.runStats)
                if (kv.Value == 1 && kv.Key.StartsWith(side, StringComparison.Ordinal)
                    && int.TryParse(kv.Key.Substring(side.Length), out int set)
                    && set > 0) best = Math.Min(best, set);
            if (best == int.MaxValue) return;
            Save(Prefix + key, best);
            // Writing 0 closes the reserve, so it can't be claimed a second time.
            Save(side + best, 0);
        }

        private static string Added(StatsManager stats, HashSet<string> before, string asset)
        {
            // Returns the first new key in dictionary order, or null if none appeared.
            foreach (string key in stats.item.Keys) if (IsPart(key, asset) && !before.Contains(key)) return key;
            return null;
        }
        /// <summary>
        /// Part keys look like asset name + "/" + suffix.
        /// </summary>
        private static bool IsPart(string key, string asset) { return key.StartsWith(asset + "/", StringComparison.Ordinal); }
        private static void Save(string key, int value)
        {
            // Goes through PunManager.UpdateStat when it exists; otherwise the local runStats
            // entry is written directly.
            if (PunManager.instance != null) PunManager.instance.UpdateStat("runStats", key, value);
            else StatsManager.instance.runStats[key] = value;
        }

        private static int Allocate()
        {
            int next = StatsManager.instance.runStats.TryGetValue(Next, out int value) ? value : 0;
            // Returns 0 at int.MaxValue instead of overflowing.
            if (next == int.MaxValue) return 0;
            // A missing counter reads as 0, so the first set allocated is 1.
            Save(Next, ++next);
            return next;
        }

        internal static void Bind(string a, string b)
        {
            if (StatsManager.instance == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            int set = Allocate();
            if (set <= 0) return;
            Save(Prefix + a, set);
            Save(Prefix + b, set);
        }

        internal static void TickMigration()
        {
            var stats = StatsManager.instance;
            if (_migrationStats == stats && Time.unscaledTime < _nextMigration) return;
            _migrationStats = stats; _nextMigration = Time.unscaledTime + 1f;
            EnsureLegacyPairs();
        }
        internal static void EnsureLegacyPairs()
        {
            var s = StatsManager.instance;
            if (s == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            // Pending reserves are claimed first, so only parts still without a set are paired below.
            foreach (string key in s.item.Keys) AssignPending(key);
            var looseA = new List<string>();
            var looseB = new List<string>();
            foreach (string key in s.item.Keys)
            {
                if (SetOf(key) > 0) continue;
                if (IsPart(key, "Item Drone Link A")) looseA.Add(key);
                else if (IsPart(key, "Item Drone Link B")) looseB.Add(key);
            }
            // Remaining loose A and B parts are paired in ordinal key order.
            looseA.Sort(StringComparer.Ordinal); looseB.Sort(StringComparer.Ordinal);
            // Extra parts on the longer side stay unbound until a partner appears.
            for (int i = 0; i < Math.Min(looseA.Count, looseB.Count); i++) Bind(looseA[i], looseB[i]);
        }

        /// <summary>
        /// The side is chosen by the item name's last character: a name ending in "A" gets the A
        /// prefix, and anything else gets the B prefix.
        /// </summary>
        private static string PendingPrefix(string item) { return "IHM_LinkPending" + (item.EndsWith("A") ? "A_" : "B_"); }

        [HarmonyPatch(typeof(StatsManager), "ItemAdd")]
        private static class Delivery
        {
            [HarmonyPrefix]
            private static void Prefix(StatsManager __instance, out HashSet<string> __state)
            {
                // The snapshot is taken only on the host; clients pass null, and the postfix then
                // does nothing.
                __state = SemiFunc.IsMasterClientOrSingleplayer() ? new HashSet<string>(__instance.item.Keys) : null;
            }
            [HarmonyPostfix]
            private static void Postfix(StatsManager __instance, HashSet<string> __state)
            {
                if (__state == null) return;
                // Newly added keys take a pending reserve even if a stale set number already sits
                // under their key.
                foreach (string key in __instance.item.Keys) if (!__state.Contains(key)) AssignPending(key, replaceStale: true);
            }
        }
        [HarmonyPatch(typeof(ItemAttributes), "Update")]
        private static class PartName
        {
            [HarmonyPrefix]
            private static void Prefix(ItemAttributes __instance)
            {
                // Runs every frame for every item, and skips parts without a set.
                int set = SetOf(__instance); if (set <= 0 || __instance.item == null) return;
                string asset = __instance.item.name;
                string setText = GameLanguage.Russian ? "Комплект" : "Set";
                string name = asset == "Item Drone Link A" ? "Link Drone A / " + setText + " " + set
                    : asset == "Item Drone Link B" ? "Link Drone B / " + setText + " " + set : null;
                if (name == null) return;
                // Both the cached and the live name are overwritten, so the set number shows
                // wherever the name is read.
                __instance.cachedItemName = name; __instance.itemName = name;
            }
        }
    }
}
