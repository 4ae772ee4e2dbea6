/*
 * Keeps per-player round tallies and a loot ledger on the host or in singleplayer by hooking game
 * methods with Harmony, with all state held in static fields. A real level load clears everything
 * and turns tracking on. Valuables are registered as they are priced, and the initial loot is
 * sealed once generation finishes. While the level runs, Tick polls who holds valuables and death
 * heads, and the patches compare values before and after boxes absorb items, items break,
 * extraction or auto-sale. Leaving the level snapshots the ledger, then publishes the rows or just
 * zeroes them; Reset drops all round state and stops tracking.
 */
using HarmonyLib;
using IncreaseHardMod.Quests;
using IncreaseHardMod.Upgrades;
using System.Collections.Generic;
using UnityEngine;

namespace IncreaseHardMod.Patches.Effects
{
    /// <summary>
    /// Per-player round tallies: delivered loot, broken valuables, deaths and revives, plus the round's
    /// loot ledger. Carriers are read off the grab state of valuables and death heads while tracking.
    /// Each tally lives on the player who earned it and is zeroed when a new level starts.
    /// </summary>
    internal static class RoundStats
    {
        /// <summary>
        /// Seconds between polls in Tick; the countdown is fed by the dt passed in.
        /// </summary>
        private const float ScanInterval = 0.25f;
        /// <summary>
        /// One row per player key from KeyOf; Publish hands these same row objects to the results
        /// screen and the broadcast.
        /// </summary>
        private static readonly Dictionary<string, PlayerRoundStat> Table = new Dictionary<string, PlayerRoundStat>();

        // Valuable instance id -> the last player seen holding that object.
        private static readonly Dictionary<int, string> Carrier = new Dictionary<int, string>();

        // Dead player -> the last player seen holding their head, used by ReviveRPC.
        private static readonly Dictionary<string, string> HeadCarrier = new Dictionary<string, string>();

        /// <summary>
        /// Replaced by a new ledger on Reset rather than cleared, so every round starts from an
        /// empty ledger.
        /// </summary>
        private static RoundLootLedger _loot = new RoundLootLedger();
        /// <summary>
        /// Instance ids of non-enemy valuables that exist while the level is generating;
        /// RegisterValuable passes membership here to the ledger as the initial flag.
        /// </summary>
        private static readonly HashSet<int> InitialIds = new HashSet<int>();
        /// <summary>
        /// Running totals per extraction point, summed over its extractions until
        /// OnExtractionPayout consumes them once and sets Paid.
        /// </summary>
        private static readonly Dictionary<ExtractionPoint, ExtractionTotals> Extracted = new Dictionary<ExtractionPoint, ExtractionTotals>();
        /// <summary>
        /// Pieces each box has taken in, with their values at that moment; an entry stays until the
        /// box's OnExtracted runs.
        /// </summary>
        private static readonly Dictionary<ItemValuableBox, List<Receipt>> BoxContents = new Dictionary<ItemValuableBox, List<Receipt>>();
        private sealed class ExtractionTotals { internal int Total; internal int Souls; internal bool Paid; }
        /// <summary>
        /// Snapshot of a valuable taken before it leaves the map, so the value and carrier survive
        /// the object's destruction; Packed marks a share split from a box.
        /// </summary>
        private sealed class Receipt
        {
            internal GameObject Object;
            internal ValuableObject Valuable;
            internal int Id;
            internal int Value;
            internal float OriginalValue;
            internal bool Soul;
            internal bool Packed;
            internal PlayerRoundStat Who;
        }
        private static float _scanTimer;
        /// <summary>
        /// Set only by OnGenerationBegin, and only on the host or in singleplayer; Reset turns it
        /// off.
        /// </summary>
        private static bool _tracking;

        // The last published round, kept for the results screen until the next level starts.
        public static RoundLootSummary ResultsSummary;
        /// <summary>
        /// Stays set across Reset, so the results screen keeps its rows until ClearResults runs at
        /// the next level load.
        /// </summary>
        public static List<PlayerRoundStat> Results;
        /// <summary>
        /// Unscaled time at which the current results were applied.
        /// </summary>
        public static float ResultsShownAt;

        /// <summary>
        /// Uses steamID when it is non-empty, otherwise playerName, so two players without a
        /// steamID and with the same name share one row.
        /// </summary>
        private static string KeyOf(PlayerAvatar p) =>
            p == null ? null : (string.IsNullOrEmpty(p.steamID) ? p.playerName : p.steamID);

        /// <summary>
        /// Creates the row on first use and refreshes Name on every call, so a row shows the
        /// player's latest name; returns null for a null avatar.
        /// </summary>
        private static PlayerRoundStat Get(PlayerAvatar p)
        {
            var key = KeyOf(p);
            if (key == null) return null;
            if (!Table.TryGetValue(key, out var stat)) Table[key] = stat = new PlayerRoundStat();
            stat.Name = p.playerName;
            return stat;
        }

        /// <summary>
        /// Linear search of the live player list; returns null when the player with that key is no
        /// longer listed.
        /// </summary>
        private static PlayerAvatar Find(string key)
        {
            var list = GameDirector.instance != null ? GameDirector.instance.PlayerList : null;
            if (list == null) return null;
            foreach (var p in list)
                if (p != null && KeyOf(p) == key) return p;
            return null;
        }

        // A broken valuable belongs to whoever is holding it when it shatters, falling back to the
        // last player seen holding it.
        private static PlayerRoundStat CarrierStat(ValuableObject v)
        {
            if (v == null) return null;
            var pgo = v.GetComponent<PhysGrabObject>();
            if (pgo != null && pgo.lastPlayerGrabbing != null) return Get(pgo.lastPlayerGrabbing);
            return Carrier.TryGetValue(v.GetInstanceID(), out var key) && Table.TryGetValue(key, out var stat) ? stat : null;
        }

        /// <summary>
        /// Host-only poll, throttled to ScanInterval: refreshes the ledger, then records head
        /// carriers, then valuable carriers.
        /// </summary>
        public static void Tick(float dt)
        {
            if (!_tracking || !SemiFunc.IsMasterClientOrSingleplayer() || ValuableDirector.instance == null) return;
            // Example with dt 0.1: after Reset the timer is 0, so the first call runs; after that
            // the timer goes 0.25, 0.15, 0.05, -0.05, so every third call runs.
            _scanTimer -= dt;
            if (_scanTimer > 0f) return;
            _scanTimer = ScanInterval;
            RefreshLoot();

            // Remember who is holding a dead player's head, so a revive can be credited to them.
            var players = GameDirector.instance != null ? GameDirector.instance.PlayerList : null;
            if (players != null)
                foreach (var p in players)
                {
                    var head = p != null ? p.playerDeathHead : null;
                    var pgo = head != null ? head.physGrabObject : null;
                    var grabber = pgo != null ? KeyOf(pgo.lastPlayerGrabbing) : null;
                    // Skips heads held by nobody or by their own player, so a self-grab never
                    // overwrites the recorded carrier.
                    if (grabber != null && grabber != KeyOf(p))
                    {
                        HeadCarrier[KeyOf(p)] = grabber;
                        // Makes sure the carrier has a row, which CarrierStat and the results
                        // need.
                        Get(pgo.lastPlayerGrabbing);
                    }
                }

            // Overwrites each valuable's carrier on every scan, so Carrier always holds the latest
            // grabber seen.
            foreach (var valuable in ValuableDirector.instance.valuableList)
            {
                if (valuable == null) continue;
                var pgo = valuable.GetComponent<PhysGrabObject>();
                if (pgo == null || pgo.lastPlayerGrabbing == null) continue;
                var key = KeyOf(pgo.lastPlayerGrabbing);
                if (key == null) continue;
                Carrier[valuable.GetInstanceID()] = key;
                Get(pgo.lastPlayerGrabbing); // spawns the row, so the player who earned and broke nothing still shows
            }
        }

        /// <summary>
        /// Drops all round state and stops tracking; Results and ResultsSummary are left alone, so
        /// published results stay visible.
        /// </summary>
        public static void Reset()
        {
            Table.Clear();
            Carrier.Clear();
            HeadCarrier.Clear();
            InitialIds.Clear();
            Extracted.Clear();
            BoxContents.Clear();
            _loot = new RoundLootLedger();
            _scanTimer = 0f;
            _tracking = false;
        }

        /// <summary>
        /// Copies the rows out first because Reset clears Table; a round with no rows publishes
        /// nothing and leaves the previous results in place.
        /// </summary>
        public static void Publish(RoundLootSummary summary)
        {
            var rows = new List<PlayerRoundStat>();
            foreach (var stat in Table.Values) rows.Add(stat);
            Reset();
            if (rows.Count == 0) return;
            ApplyResults(rows, summary);
            IncreaseHardMod.Networking.ModNetwork.Instance?.BroadcastRoundStats(rows, summary);
        }

        /// <summary>
        /// Stores the rows and summary for display and stamps the time they arrived; the summary
        /// may be null.
        /// </summary>
        public static void ApplyResults(List<PlayerRoundStat> rows, RoundLootSummary summary = null)
        {
            Results = rows;
            ResultsSummary = summary;
            ResultsShownAt = Time.unscaledTime;
        }

        /// <summary>
        /// ResultsShownAt is left unchanged.
        /// </summary>
        public static void ClearResults()
        {
            Results = null;
            ResultsSummary = null;
        }

        /// <summary>
        /// Registers only priced valuables while tracking; the id is the Unity instance id, the
        /// original value is rounded, and a valuable with an EnemyValuable component counts as soul
        /// loot.
        /// </summary>
        private static void RegisterValuable(ValuableObject valuable)
        {
            if (!_tracking || valuable == null || !valuable.dollarValueSet)
                return;

            int id = valuable.GetInstanceID();
            bool soul = valuable.GetComponent<EnemyValuable>() != null;
            _loot.Register(id, Mathf.RoundToInt(valuable.dollarValueOriginal), InitialIds.Contains(id), soul);
        }

        /// <summary>
        /// Starts an observation pass, then reports each priced valuable's rounded current value
        /// and discovered flag, then each packed piece at its share of its box's current value.
        /// </summary>
        private static void RefreshLoot()
        {
            // Runs before the director check, so an observation pass still begins when there is no
            // director.
            _loot.BeginObservation();
            var director = ValuableDirector.instance;
            if (director == null)
                return;

            foreach (var valuable in director.valuableList)
            {
                if (valuable == null || !valuable.dollarValueSet)
                    continue;

                RegisterValuable(valuable);
                _loot.Observe(
                    valuable.GetInstanceID(),
                    Mathf.RoundToInt(valuable.dollarValueCurrent),
                    valuable.discovered);
            }

            foreach (var box in BoxContents.Keys)
            {
                // Destroyed boxes compare equal to null in Unity and are skipped while their entry
                // remains.
                if (box == null)
                    continue;

                foreach (var receipt in BoxReceipts(box, box.CurrentValue))
                    _loot.Observe(receipt.Id, receipt.Value, discovered: true);
            }
        }

        /// <summary>
        /// Splits a box's value over its pieces in proportion to their recorded values. Example:
        /// pieces of 300 and 100 make 400; a box worth 200 gives scale 0.5, so 150 and 50; a box
        /// worth 500 is clamped to scale 1, so 300 and 100.
        /// </summary>
        private static IEnumerable<Receipt> BoxReceipts(ItemValuableBox box, float value)
        {
            if (!BoxContents.TryGetValue(box, out var pieces))
                yield break;

            int total = 0;
            foreach (var piece in pieces)
                total += piece.Value;

            // A box with no recorded value gives scale 0, so every piece yields 0.
            float scale = total > 0 ? Mathf.Clamp01(value / total) : 0f;
            foreach (var piece in pieces)
            {
                // Builds a new receipt on each call, so repeated splits never change the stored
                // pieces.
                yield return new Receipt {
                    Id = piece.Id,
                    Value = Mathf.RoundToInt(piece.Value * scale),
                    OriginalValue = piece.OriginalValue,
                    Packed = true,
                    Object = piece.Object,
                    Soul = piece.Soul,
                    Who = piece.Who,
                };
            }
        }

        /// <summary>
        /// Reads a valuable's current value and carrier before it leaves the map; returns null for
        /// objects that are not priced, grabbable valuables.
        /// </summary>
        private static Receipt Capture(GameObject go)
        {
            // Only grabbable objects with a set price are captured; anything else returns null and
            // is skipped by the callers.
            if (go == null || go.GetComponent<PhysGrabObject>() == null)
                return null;

            var valuable = go.GetComponent<ValuableObject>();
            if (valuable == null || !valuable.dollarValueSet)
                return null;

            // Registers first so the ledger already knows the id when Commit later calls Collect.
            RegisterValuable(valuable);
            return new Receipt {
                Object = go,
                Valuable = valuable,
                Id = valuable.GetInstanceID(),
                Value = Mathf.Max(0, (int)valuable.dollarValueCurrent),
                OriginalValue = valuable.dollarValueOriginal,
                Soul = valuable.GetComponent<EnemyValuable>() != null,
                Who = CarrierStat(valuable),
            };
        }

        /// <summary>
        /// Adds the value to the carrier's Delivered only when the ledger's Collect accepts the id.
        /// It returns the value for soul loot and 0 otherwise, so callers can sum the soul part of
        /// an extraction.
        /// </summary>
        private static int Commit(Receipt receipt)
        {
            if (receipt == null || !_loot.Collect(receipt.Id, receipt.Value))
                return 0;

            if (receipt.Who != null) receipt.Who.Delivered += receipt.Value;
            return receipt.Soul ? receipt.Value : 0;
        }

        /// <summary>
        /// Non-positive totals are ignored, so a point gets an entry only after it has actually
        /// extracted something.
        /// </summary>
        private static void AddExtraction(ExtractionPoint point, int total, int souls)
        {
            if (total <= 0)
                return;

            if (!Extracted.TryGetValue(point, out var entry))
                Extracted[point] = entry = new ExtractionTotals();

            entry.Total += total;
            entry.Souls += souls;
        }

        // -- a fresh level: nothing carried over from the last one ------------------------------------

        [HarmonyPatch(typeof(LevelGenerator), "Start")]
        private static class OnGenerationBegin
        {
            /// <summary>
            /// Runs before generation starts, so the tables are empty before any valuable spawns.
            /// </summary>
            [HarmonyPrefix]
            private static void Prefix()
            {
                var run = RunManager.instance;
                // Ends early unless the run manager and current level exist and
                // SemiFunc.RunIsLevel holds.
                if (run == null || run.levelCurrent == null || !SemiFunc.RunIsLevel())
                    return; // not a real level load; nothing to reset

                ClearResults(); // the previous round's results are no longer shown
                Reset();
                // Clients never track, so every host-only patch below stays idle on them.
                _tracking = SemiFunc.IsMasterClientOrSingleplayer();
            }
        }

        [HarmonyPatch(typeof(ValuableObject), "Start")]
        private static class OnValuableSpawn
        {
            [HarmonyPostfix]
            private static void Postfix(ValuableObject __instance)
            {
                // Valuables that start before the generator reports Generated count as initial
                // loot; enemy valuables are excluded.
                if (RoundStats._tracking && LevelGenerator.Instance != null && !LevelGenerator.Instance.Generated &&
                    __instance.GetComponent<EnemyValuable>() == null)
                    RoundStats.InitialIds.Add(__instance.GetInstanceID());
            }
        }

        /// <summary>Registers a valuable as soon as its price is set.</summary>
        [HarmonyPatch(typeof(ValuableObject), "DollarValueSetLogic")]
        private static class OnValuablePriced
        {
            /// <summary>
            /// Runs after other postfixes on this method, so the valuable is registered once its
            /// price is set.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ValuableObject __instance) => RoundStats.RegisterValuable(__instance);
        }

        // -- level generated: the run actually starts now --------------------------------------------

        /// <summary>
        /// Initial loot must be sealed before any absorption or sale can occur.
        /// </summary>
        [HarmonyPatch(typeof(LevelGenerator), "GenerateDoneApply")]
        private static class OnLevelStart
        {
            /// <summary>
            /// Adds every non-enemy valuable present at this point to InitialIds, which also
            /// catches any whose Start has not run yet.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix()
            {
                if (!_tracking) return;

                var director = ValuableDirector.instance;
                if (director != null)
                    foreach (var valuable in director.valuableList)
                    {
                        if (valuable == null || valuable.GetComponent<EnemyValuable>() != null) continue;
                        InitialIds.Add(valuable.GetInstanceID());
                    }

                RefreshLoot();
                // Sealing comes after RefreshLoot, so every initial valuable is already registered
                // and observed.
                _loot.SealInitial();

                var players = GameDirector.instance != null ? GameDirector.instance.PlayerList : null;
                // Each listed player gets a row, so even players who earn and break nothing appear
                // in the results.
                if (players != null) foreach (var p in players) Get(p); // everyone gets a row, whatever they earn
            }
        }

        // -- packed: a box takes in a valuable ------------------------------------------------------

        /// <summary>
        /// Records each valuable a box takes in, with its value at that moment, so the box's later
        /// value can be split over its pieces.
        /// </summary>
        [HarmonyPatch(typeof(ItemValuableBox), "StartAbsorbLocal")]
        private static class OnBoxAbsorb
        {
            /// <summary>
            /// Captures the target and the box's absorption count before the call, so the postfix
            /// can tell whether the box accepted it.
            /// </summary>
            [HarmonyPrefix]
            private static void Prefix(ItemValuableBox __instance, PhysGrabObject target, out (Receipt, int) __state)
            {
                // A default state has a null receipt, which makes the postfix return at once.
                __state = default;
                if (!RoundStats._tracking || !SemiFunc.IsMasterClientOrSingleplayer() || target == null)
                    return;
                __state = (RoundStats.Capture(target.gameObject), __instance.activeAbsorptions.Count);
            }

            [HarmonyPostfix]
            private static void Postfix(ItemValuableBox __instance, (Receipt, int) __state)
            {
                if (__state.Item1 == null || __instance.activeAbsorptions.Count <= __state.Item2)
                    return; // the box was already full and turned it away

                // Starts a list for a box on its first accepted piece.
                if (!RoundStats.BoxContents.TryGetValue(__instance, out var pieces))
                    RoundStats.BoxContents[__instance] = pieces = new List<Receipt>();
                pieces.Add(__state.Item1);
            }
        }

        [HarmonyPatch(typeof(ItemValuableBox), "OnExtracted")]
        private static class ClearExtractedBox
        {
            /// <summary>
            /// Found by Harmony through its Postfix name; it drops the box's pieces so RefreshLoot
            /// stops observing them, and it runs whether or not tracking is on.
            /// </summary>
            private static void Postfix(ItemValuableBox __instance) => RoundStats.BoxContents.Remove(__instance);
        }

        // -- broken: charged to whoever carried the valuable ------------------------------------------

        [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), nameof(PhysGrabObjectImpactDetector.BreakRPC))]
        private static class OnBreak
        {
            /// <summary>
            /// Acts only when the break actually lost value, and only on the host.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix(PhysGrabObjectImpactDetector __instance, float valueLost, bool _loseValue)
            {
                if (!_loseValue || !SemiFunc.IsMasterClientOrSingleplayer())
                    return;
                var valuable = __instance.valuableObject;
                if (valuable == null)
                    return;
                var who = RoundStats.CarrierStat(valuable);
                if (who == null)
                    return;

                // The loss is clamped to the original price and rounded; a loss of 1200 on a 1000
                // valuable charges 1000.
                who.BrokenValue += Mathf.RoundToInt(Mathf.Clamp(valueLost, 0f, valuable.dollarValueOriginal));
                who.BrokenCount++;
            }
        }

        // -- extracted: the two methods that turn haul into run currency -----------------------------

        /// <summary>
        /// The first haul item is captured beforehand; the amount totalHaul rises by is what was extracted.
        /// </summary>
        [HarmonyPatch(typeof(ExtractionPoint), nameof(ExtractionPoint.DestroyTheFirstPhysObjectsInHaulList))]
        private static class OnExtractOne
        {
            /// <summary>
            /// Records totalHaul before the call and captures the first haul item, which is the one
            /// this method extracts.
            /// </summary>
            [HarmonyPrefix]
            private static void Prefix(out (Receipt, int) __state)
            {
                __state = default;
                if (!RoundStats._tracking || !SemiFunc.IsMasterClientOrSingleplayer())
                    return;
                var director = RoundDirector.instance;
                __state.Item2 = director.totalHaul;
                if (director.dollarHaulList.Count > 0) __state.Item1 = RoundStats.Capture(director.dollarHaulList[0]);
            }

            [HarmonyPostfix]
            private static void Postfix(ExtractionPoint __instance, (Receipt, int) __state)
            {
                if (!RoundStats._tracking || !SemiFunc.IsMasterClientOrSingleplayer())
                    return;
                var director = RoundDirector.instance;
                // The rise in totalHaul is the value this call extracted.
                int total = director.totalHaul - __state.Item2;
                if (total <= 0)
                    return; // nothing was extracted

                // only credit the item if it actually left the haul list
                int souls = __state.Item1 != null && !director.dollarHaulList.Contains(__state.Item1.Object)
                    ? RoundStats.Commit(__state.Item1) : 0;
                // The whole rise counts toward the point's total even when the item was not
                // committed; only committed soul loot adds to souls.
                RoundStats.AddExtraction(__instance, total, souls);
            }
        }

        /// <summary>
        /// Captures every haul item and every packed box piece beforehand, then credits those that left
        /// the haul list once the extracted total is known.
        /// </summary>
        [HarmonyPatch(typeof(ExtractionPoint), nameof(ExtractionPoint.DestroyAllPhysObjectsInHaulList))]
        private static class OnExtractAll
        {
            /// <summary>
            /// Captures loose haul items at their current value and packed pieces at their share of
            /// each box's ExtractionValue.
            /// </summary>
            [HarmonyPrefix]
            private static void Prefix(out (List<Receipt>, int) __state)
            {
                __state = default;
                if (!RoundStats._tracking || !SemiFunc.IsMasterClientOrSingleplayer())
                    return;
                __state.Item1 = new List<Receipt>();
                __state.Item2 = RoundDirector.instance.totalHaul;

                foreach (var go in RoundDirector.instance.dollarHaulList)
                {
                    var receipt = RoundStats.Capture(go);
                    if (receipt != null) __state.Item1.Add(receipt);
                }
                foreach (var box in RoundDirector.instance.valuableBoxHaulList)
                {
                    if (box == null)
                        continue;
                    // The split is enumerated here, before the boxes are destroyed, because
                    // BoxReceipts is lazy.
                    __state.Item1.AddRange(RoundStats.BoxReceipts(box, box.ExtractionValue));
                }
            }

            [HarmonyPostfix]
            private static void Postfix(ExtractionPoint __instance, (List<Receipt>, int) __state)
            {
                // A null list means the prefix did not track this call.
                if (__state.Item1 == null)
                    return;
                var director = RoundDirector.instance;
                int total = director.totalHaul - __state.Item2;
                if (total <= 0)
                    return;

                int souls = 0;
                foreach (var receipt in __state.Item1)
                {
                    // still in the haul list: not extracted
                    if (director.dollarHaulList.Contains(receipt.Object))
                        continue;
                    souls += RoundStats.Commit(receipt);
                    // Only packed pieces with a positive share are reported to QuestManager here.
                    if (receipt.Packed && receipt.Value > 0)
                        QuestManager.OnValuableExtracted(receipt.Id, receipt.Value, receipt.OriginalValue, receipt.Soul);
                }
                RoundStats.AddExtraction(__instance, total, souls);
            }
        }

        /// <summary>
        /// Splits the currency an extraction point pays out between soul loot and other loot, once per point.
        /// </summary>
        [HarmonyPatch]
        private static class OnExtractionPayout
        {
            /// <summary>
            /// Both payout states share the same prefix and postfix.
            /// </summary>
            private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(ExtractionPoint), "StateComplete");
                yield return AccessTools.Method(typeof(ExtractionPoint), "StateTaxReturn");
            }

            [HarmonyPrefix]
            private static void Prefix(ExtractionPoint __instance, out (ExtractionTotals, int) __state)
            {
                __state = default;
                // Skips points with no recorded extraction and points already paid out.
                if (!RoundStats._tracking || !SemiFunc.IsMasterClientOrSingleplayer()
                    || !RoundStats.Extracted.TryGetValue(__instance, out var entry) || entry.Paid)
                    return;
                __state = (entry, SemiFunc.StatGetRunCurrency());
            }

            [HarmonyPostfix]
            private static void Postfix((ExtractionTotals, int) __state)
            {
                if (__state.Item1 == null)
                    return;
                // Paid is set only after the currency has actually risen, so a call with no payout
                // leaves the point for a later call. Example: currency 5000 becomes 5800 with 200
                // souls of 800 total, giving CreditSoulShare(200, 800, 800).
                int paid = SemiFunc.StatGetRunCurrency() - __state.Item2;
                if (paid <= 0)
                    return;
                RoundStats._loot.CreditSoulShare(__state.Item1.Souls, __state.Item1.Total, paid);
                __state.Item1.Paid = true;
            }
        }

        /// <summary>
        /// Auto-sale credits the run currency directly and must therefore reconcile through the same
        /// ledger; the whole sale is reconciled once instead of per piece.
        /// </summary>
        [HarmonyPatch(typeof(TruckUpgrades), nameof(TruckUpgrades.SellRemainingLoot))]
        private static class OnAutoSale
        {
            /// <summary>
            /// Captures every priced valuable with a positive current value before the sale runs.
            /// </summary>
            [HarmonyPrefix]
            private static void Prefix(out (List<Receipt>, int) __state)
            {
                __state = default;
                if (!RoundStats._tracking || !TruckUpgrades.CanSellNow())
                    return;
                __state.Item1 = new List<Receipt>();
                __state.Item2 = SemiFunc.StatGetRunCurrency();
                // Searches every loaded ValuableObject, not only the director's list.
                var list = UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None);
                foreach (var valuable in list)
                {
                    if (valuable.dollarValueCurrent <= 0f)
                        continue;
                    var receipt = RoundStats.Capture(valuable.gameObject);
                    if (receipt != null) __state.Item1.Add(receipt);
                }
            }

            [HarmonyPostfix]
            private static void Postfix((List<Receipt>, int) __state)
            {
                if (__state.Item1 == null)
                    return;
                int loot = 0, souls = 0;
                foreach (var receipt in __state.Item1)
                {
                    // A valuable counts as sold when its current value has dropped to zero or
                    // below; destroyed valuables compare equal to null and are skipped.
                    if (receipt.Valuable == null || receipt.Valuable.dollarValueCurrent > 0f)
                        continue;
                    loot += receipt.Value;
                    souls += RoundStats.Commit(receipt);
                }
                // The whole sale goes through the ledger in one call, with the rise in run
                // currency as the payout.
                RoundStats._loot.CreditSoulShare(souls, loot, SemiFunc.StatGetRunCurrency() - __state.Item2);
            }
        }

        // -- died / revived: keyed by steamID, falling back to playerName ----------------------------

        [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.PlayerDeathRPC))]
        private static class OnDeath
        {
            [HarmonyPostfix]
            private static void Postfix(PlayerAvatar __instance)
            {
                // Only the host or singleplayer counts deaths.
                if (!SemiFunc.IsMasterClientOrSingleplayer())
                    return;
                RoundStats.Get(__instance).Deaths++;
                // Clears the stored head carrier, so a carrier seen before this death is never
                // credited for a later revive.
                RoundStats.HeadCarrier.Remove(RoundStats.KeyOf(__instance));
            }
        }

        [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.ReviveRPC))]
        private static class OnRevive
        {
            [HarmonyPostfix]
            private static void Postfix(PlayerAvatar __instance)
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer())
                    return;
                // Prefers whoever holds the head right now and falls back to the carrier Tick last
                // recorded; the stored entry is removed either way.
                string revivedKey = RoundStats.KeyOf(__instance);
                var head = __instance.playerDeathHead;
                var grabber = head != null && head.physGrabObject != null ? head.physGrabObject.lastPlayerGrabbing : null;
                string who = RoundStats.KeyOf(grabber);
                if (who == null && revivedKey != null) RoundStats.HeadCarrier.TryGetValue(revivedKey, out who);
                if (revivedKey != null) RoundStats.HeadCarrier.Remove(revivedKey);
                if (who == null || who == revivedKey)
                    return; // nobody else was holding it, or the corpse came up on its own

                // Reuses the grabber avatar when it matches, otherwise finds the player by key; a
                // carrier who has left the game is not credited.
                var revivedBy = grabber != null && RoundStats.KeyOf(grabber) == who ? grabber : RoundStats.Find(who);
                if (revivedBy != null) RoundStats.Get(revivedBy).Revives++;
            }
        }

        // -- the level ends: publish the counters, then zero them ------------------------------------

        /// <summary>
        /// Takes a snapshot of the loot ledger when a tracked level is left, then publishes the round's
        /// counters or simply zeroes them when round results are turned off.
        /// </summary>
        [HarmonyPatch(typeof(RunManager), nameof(RunManager.ChangeLevel))]
        private static class OnLevelEnd
        {
            /// <summary>
            /// Captures the ledger before the level changes; restarts and non-level loads are
            /// skipped.
            /// </summary>
            [HarmonyPrefix]
            private static void Prefix(RunManager __instance, out RoundLootSummary __state)
            {
                __state = null;
                if (!RoundStats._tracking || __instance.restarting || !SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel())
                    return;
                // Refreshes first, so the snapshot holds the latest values.
                RoundStats.RefreshLoot();
                __state = RoundStats._loot.Snapshot();
            }

            [HarmonyPostfix]
            private static void Postfix(RoundLootSummary __state)
            {
                // A null state means the prefix did not track this change; while
                // HostRunControls.HoldingChange is set, nothing is published or reset and tracking
                // goes on.
                if (__state == null || HostRunControls.HoldingChange)
                    return;

                // With round results turned off, the tallies are still zeroed.
                if (ModConfig.RoundResultsEnabled.Value)
                    RoundStats.Publish(__state);
                else
                    RoundStats.Reset();
            }
        }
    }
}
