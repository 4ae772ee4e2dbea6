/*
 * Runs on the host only, while a level is loaded and an extraction point is active. Every few
 * seconds it tallies the value of all active valuables and valuable boxes and asks LootSafetyRules
 * how far that falls short of the point's haul goal. On a shortfall outside the cooldown, a
 * coroutine spawns valuables into shuffled free valuable volumes until the gap is covered or the
 * configured cap is reached. It can then mark them on the map and shows and broadcasts a notice.
 * _busy keeps checks from overlapping a top-up, and _fresh lets just-spawned valuables count as
 * reachable, while a Harmony prefix skips ValuableDirector's own soft-lock check whenever the net
 * is enabled.
 */
using UnityEngine;
using Photon.Pun;
using HarmonyLib;
using System.Collections.Generic;
using System.Collections;
using IncreaseHardMod.Hud;
using IncreaseHardMod.Localization;
using IncreaseHardMod.Drones;
using IncreaseHardMod.Networking;
using IncreaseHardMod.Patches.Effects;

namespace IncreaseHardMod.Valuables
{
    /// <summary>
    /// Final answer for "the haul quota is unreachable": while the extraction point is open
    /// and the value a squad can still reach is below the quota, new valuables spawn in
    /// free valuable volumes of the map.
    /// </summary>
    internal sealed class LootSafetyNet : MonoBehaviour
    {
        /// <summary>Shows the top-up notice on this client.</summary>
        internal static void ShowNotice(int count, int value, bool marked)
        {
            // The flag passed from GameLanguage picks the English or Russian wording; the toast
            // stays six seconds and carries the "lootnet" tag.
            HudNotify.Toast(
                LootSafetyRules.Notice(count, value, marked, GameLanguage.Russian),
                HudStyle.Info, 6f, "lootnet");
        }

        // ------------------------------------------------------------------ Runtime

        private sealed class LootSurvey
        {
            /// <summary>
            /// Reachable ends up including BoxValue, added at the end of Survey, while Count counts
            /// only loose valuables, not boxes.
            /// </summary>
            public int Reachable, Count, BoxValue;
            // Outside every room volume.
            public int OutsideValue, OutsideCount;
            // Held by a drone.
            public int GhostValue, GhostCount;
            /// <summary>
            /// Truck totals are tallied apart from reachability, so a valuable in the truck also
            /// lands in Reachable or in one of the excluded totals.
            /// </summary>
            public int TruckValue, TruckCount;
            /// <summary>
            /// Holds up to MaxExcludedListed "; "-separated descriptions of unreachable valuables
            /// for the status log.
            /// </summary>
            public string Excluded = "";
        }

        /// <summary>
        /// Seconds between checks; Update counts _checkTimer down by frame time.
        /// </summary>
        private const float CheckInterval = 5f;
        // Pause after a top-up before the next one may start.
        private const float AfterTopUpCooldown = 20f;
        /// <summary>
        /// A valuable spawned by a top-up counts as reachable for this many seconds even if it
        /// reports no rooms or is drone-held.
        /// </summary>
        private const float FreshSeconds = 15f;
        /// <summary>
        /// Gap between routine status lines; a check that finds a shortfall logs regardless.
        /// </summary>
        private const float StatusLogInterval = 60f;
        // Player distance for the second, fallback spawn pass.
        private const float NearFallbackDistance = 5f;
        /// <summary>
        /// Limits only the text in Excluded; every unreachable valuable still adds to the totals.
        /// </summary>
        private const int MaxExcludedListed = 6;

        /// <summary>
        /// Instance ID to Time.time at spawn; entries are removed only when ResetPoint clears the
        /// whole map.
        /// </summary>
        private readonly Dictionary<int, float> _fresh = new Dictionary<int, float>();
        private float _checkTimer;
        private float _cooldownUntil;
        private float _nextStatusLog;
        /// <summary>
        /// True for the spawning phase of TopUp; Update returns early while it is set, so no new
        /// check starts mid-spawn.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// The point seen by the last check; a new point sets the log timer to now so it is logged
        /// at once.
        /// </summary>
        private ExtractionPoint _point;

        private void Update()
        {
            // While disabled or busy the timer does not run down, so the next check waits out the
            // time left on it.
            if (!ModConfig.LootSafetyNetEnabled.Value || _busy) return;
            _checkTimer -= Time.deltaTime;
            if (_checkTimer > 0f) return;
            // The timer is reset before Check, so a throwing check still waits a full interval
            // before the next try.
            _checkTimer = CheckInterval;
            try { Check(); }
            catch (System.Exception ex) { Plugin.Log.LogWarning("[LootNet] Check failed: " + ex); }
        }

        private void Check()
        {
            // Non-host clients and non-level scenes forget the point and the fresh list rather
            // than spawning anything.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !SafeRunIsLevel()) { ResetPoint(); return; }
            ValuableDirector dir = ValuableDirector.instance;
            RoundDirector round = RoundDirector.instance;
            if (dir == null || round == null || LevelGenerator.Instance == null
                || !LevelGenerator.Instance.Generated
                || dir.valuableDebug != ValuableDirector.ValuableDebug.Normal
                || !PointOpen(round)) { ResetPoint(); return; }

            ExtractionPoint point = round.extractionPointCurrent;
            float now = Time.time;
            if (point != _point) { _point = point; _nextStatusLog = now; }

            LootSurvey s = Survey(now);
            int goal = round.extractionHaulGoal;
            int target;
            // Example: goal 5000, reachable 3200 gives target 1800 and reason Shortfall; reachable
            // 6000 gives target 0 and None.
            LootTopUpReason reason = LootSafetyRules.Decide(goal, s.Reachable, out target);
            // Any shortfall is logged on every check, even during the cooldown.
            if (ModConfig.LootSafetyLog.Value && (now >= _nextStatusLog || reason != LootTopUpReason.None))
            {
                _nextStatusLog = now + StatusLogInterval;
                Plugin.Log.LogInfo($"[LootNet] Point goal {goal}, in point {round.currentHaul}, reachable loot {s.Reachable} "
                    + $"({s.Count} valuables, {s.BoxValue} in boxes); not counted: outside rooms {s.OutsideValue} "
                    + $"({s.OutsideCount}), drone-held {s.GhostValue} ({s.GhostCount}); in truck {s.TruckValue} "
                    + $"({s.TruckCount})." + (s.Excluded.Length > 0 ? " Not counted: " + s.Excluded : ""));
            }
            // The cooldown blocks only spawning; the survey and logging above still run.
            if (reason == LootTopUpReason.None || now < _cooldownUntil) return;
            StartCoroutine(TopUp(dir, round, point, target, reason));
        }

        private static bool PointOpen(RoundDirector round)
        {
            // All three must hold: the round's active flag, a current point, and that point in the
            // Active state.
            return round.extractionPointActive && round.extractionPointCurrent != null
                && round.extractionPointCurrent.currentState == ExtractionPoint.State.Active;
        }

        private void ResetPoint()
        {
            _point = null;
            if (_fresh.Count > 0) _fresh.Clear();
        }

        // ------------------------------------------------------------------ Survey

        /// <summary>
        /// Reachable means not outside the mapped rooms and not held by a drone; valuables
        /// spawned a moment ago always count.
        /// </summary>
        private LootSurvey Survey(float now)
        {
            LootSurvey s = new LootSurvey();
            System.Text.StringBuilder unreachable = new System.Text.StringBuilder();
            int excluded = 0;
            foreach (ValuableObject v in Object.FindObjectsByType<ValuableObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (v == null) continue;
                int val = Mathf.Max(0, Mathf.RoundToInt(v.dollarValueCurrent));
                // Fresh means stamped less than FreshSeconds ago: spawned at 100 and checked at
                // 110 counts, at 116 does not.
                bool fresh = _fresh.TryGetValue(v.GetInstanceID(), out float born) && now - born < FreshSeconds;
                RoomVolumeCheck rv = v.roomVolumeCheck != null ? v.roomVolumeCheck : v.GetComponent<RoomVolumeCheck>();
                // An empty room list is re-checked so it reflects the object's current place.
                bool emptyRooms = rv != null && rv.CurrentRooms != null && rv.CurrentRooms.Count == 0;
                // An empty list is refreshed with CheckSet before trusting it; a missing
                // RoomVolumeCheck or a null list counts as inside rooms.
                if (emptyRooms) { rv.CheckSet(); emptyRooms = rv.CurrentRooms.Count == 0; }
                bool ghosted = UtilityDrone.IsGhosted(v);
                if (rv != null && rv.inTruck) { s.TruckValue += val; s.TruckCount++; }
                if (LootSafetyRules.Reachable(emptyRooms, ghosted, fresh)) { s.Reachable += val; s.Count++; }
                else
                {
                    // One that is both outside rooms and drone-held is counted only as outside.
                    if (emptyRooms) { s.OutsideValue += val; s.OutsideCount++; }
                    else { s.GhostValue += val; s.GhostCount++; }
                    // The post-increment counts every unreachable valuable, but only the first six
                    // get described; after the first, each entry is prefixed with "; ".
                    if (excluded++ < MaxExcludedListed)
                    {
                        Vector3 pos = v.transform.position;
                        unreachable.Append(excluded > 1 ? "; " : "").Append(ItemUnstuckController.Clean(v.name)).Append(' ')
                            .Append(val).Append(emptyRooms ? " outside rooms at " : " drone-held at ")
                            .Append($"({pos.x:0},{pos.y:0},{pos.z:0})");
                    }
                }
            }
            // Valuable boxes count as reachable loot too.
            foreach (ItemValuableBox b in Object.FindObjectsByType<ItemValuableBox>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                // Boxes are clamped and rounded the same way as valuables and are never excluded.
                if (b != null) s.BoxValue += Mathf.Max(0, Mathf.RoundToInt(b.CurrentValue));
            }
            s.Reachable += s.BoxValue;
            s.Excluded = unreachable.ToString();
            return s;
        }

        // ------------------------------------------------------------------ Top-up

        private IEnumerator TopUp(ValuableDirector dir, RoundDirector round, ExtractionPoint point, int target, LootTopUpReason reason)
        {
            _busy = true;
            List<ValuableObject> spawned = new List<ValuableObject>();
            int value = 0;
            try
            {
                // Only volumes ordered at or below Big in the enum are kept; Pool returns null for
                // any of those other than Tiny to Big, and they are skipped.
                List<ValuableVolume> volumes = new List<ValuableVolume>();
                foreach (ValuableVolume vv in Object.FindObjectsByType<ValuableVolume>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                    if (vv != null && vv.VolumeType <= ValuableVolume.Type.Big) volumes.Add(vv);
                // Fisher-Yates, so spawn spots differ from run to run.
                for (int i = volumes.Count - 1; i > 0; i--)
                {
                    // Range's upper bound is exclusive for ints, so i + 1 lets an element stay in
                    // place.
                    int swap = Random.Range(0, i + 1);
                    ValuableVolume t = volumes[i];
                    volumes[i] = volumes[swap];
                    volumes[swap] = t;
                }

                // At least one spawn is allowed even if the setting is zero or less; a distance of
                // 0 turns the player check off.
                int max = Mathf.Max(1, ModConfig.LootSafetyMaxSpawns.Value);
                float dist = Mathf.Max(0f, ModConfig.LootSafetyMinPlayerDistance.Value);
                int remaining = target;
                // First pass keeps the configured distance from players; if that is not
                // enough, the second pass also takes spots closer to them.
                HashSet<ValuableVolume> used = new HashSet<ValuableVolume>();
                // Example: distance 12 runs passes at 12 and then 5; distance 3 runs both at 3, so
                // the second pass finds nothing new.
                foreach (float minDistance in new[] { dist, Mathf.Min(dist, NearFallbackDistance) })
                {
                    foreach (ValuableVolume sv in volumes)
                    {
                        if (!LootSafetyRules.KeepSpawning(remaining, spawned.Count, max)) break;
                        // If the point changes or closes between spawns, remaining is zeroed so
                        // both loops end.
                        if (dir == null || round == null || round.extractionPointCurrent != point || !PointOpen(round)) { remaining = 0; break; }
                        if (sv == null || used.Contains(sv) || NearPlayer(sv.transform.position, minDistance)) continue;
                        // A spot overlapped by any physics-grab object is skipped.
                        if (sv.OverlapBoxCheck(SemiFunc.LayerMaskGetPhysGrabObject()).Length > 0) continue;
                        List<PrefabRef> pool = Pool(dir, sv.VolumeType);
                        if (pool == null || pool.Count == 0) continue;

                        // The spot is marked used before spawning, so a failed spawn is not
                        // retried in the second pass.
                        used.Add(sv);
                        ValuableObject spawnedValuable = null;
                        try { spawnedValuable = dir.SpawnValuable(pool[Random.Range(0, pool.Count)], sv); }
                        catch (System.Exception ex) { Plugin.Log.LogWarning("[LootNet] Spawn failed: " + ex.Message); }
                        if (spawnedValuable == null) continue; // try the next spot

                        _fresh[spawnedValuable.GetInstanceID()] = Time.time;
                        // The value is set now, as the valuable's Start would on the master, so it is counted.
                        spawnedValuable.DollarValueSetLogic();
                        int v = Mathf.Max(0, Mathf.RoundToInt(spawnedValuable.dollarValueCurrent));
                        // At least 1 is taken off per spawn, so a worthless valuable still moves
                        // the loop on: 1800 left with a $0 spawn gives 1799.
                        remaining -= Mathf.Max(1, v);
                        value += v;
                        spawned.Add(spawnedValuable);
                        // Between spawns the loop yields; the point is checked again before the
                        // next one.
                        yield return new WaitForSeconds(0.1f);
                    }
                    if (!LootSafetyRules.KeepSpawning(remaining, spawned.Count, max)) break;
                }
                // Logged when logging is on, and always when nothing could be spawned.
                if (ModConfig.LootSafetyLog.Value || spawned.Count == 0)
                    Plugin.Log.LogInfo($"[LootNet] Top-up ({reason}): needed {target}, spawned {spawned.Count} valuable(s) worth {value}"
                        + (spawned.Count == 0 ? " - no free spawn spot was found." : "."));
            }
            finally
            {
                _busy = false;
                // The cooldown starts when spawning ends, whether or not anything spawned.
                _cooldownUntil = Time.time + AfterTopUpCooldown;
            }
            if (spawned.Count == 0) yield break;

            yield return new WaitForSeconds(0.5f);
            bool mark = ModConfig.LootSafetyRevealOnMap.Value;
            if (mark) foreach (ValuableObject v in spawned) Reveal(v);
            ShowNotice(spawned.Count, value, mark);
            // The broadcast caps the count at 100, while the local notice shows the full count.
            ModNetwork.Instance?.BroadcastLootNotice(Mathf.Min(spawned.Count, 100), value, mark);
        }

        private static List<PrefabRef> Pool(ValuableDirector dir, ValuableVolume.Type type)
        {
            switch (type)
            {
                case ValuableVolume.Type.Tiny: return dir.tinyValuables;
                case ValuableVolume.Type.Small: return dir.smallValuables;
                case ValuableVolume.Type.Medium: return dir.mediumValuables;
                case ValuableVolume.Type.Big: return dir.bigValuables;
                default: return null;
            }
        }

        private static bool NearPlayer(Vector3 position, float distance)
        {
            // A non-positive distance never counts as near.
            if (distance <= 0f) return false;
            List<PlayerAvatar> players = SemiFunc.PlayerGetList();
            if (players == null) return false;
            foreach (PlayerAvatar a in players)
            {
                // Disabled avatars are ignored.
                if (a != null && !a.isDisabled && Vector3.Distance(a.transform.position, position) < distance) return true;
            }
            return false;
        }

        /// <summary>Marks the valuable as discovered so it shows on the map.</summary>
        private static void Reveal(ValuableObject v)
        {
            if (v == null || v.discovered) return;
            try
            {
                // Singleplayer calls DiscoverRPC directly; multiplayer sends it to all clients,
                // only when the view has a nonzero ID.
                if (!SemiFunc.IsMultiplayer()) v.DiscoverRPC();
                else if (v.photonView != null && v.photonView.ViewID != 0)
                    v.photonView.RPC("DiscoverRPC", RpcTarget.All, System.Array.Empty<object>());
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning("[LootNet] Map mark failed: " + ex.Message); }
        }

        private static bool SafeRunIsLevel()
        {
            // Any exception counts as not being in a level.
            try { return SemiFunc.RunIsLevel(); } catch { return false; }
        }

        // ------------------------------------------------------- native top-up disable

        /// <summary>
        /// Skips the game's own SoftLockExtractionCheck while the safety net is enabled.
        /// </summary>
        [HarmonyPatch(typeof(ValuableDirector), "SoftLockExtractionCheck")]
        private static class DisableNativeTopUp
        {
            [HarmonyPrefix]
            private static bool Prefix(ref bool __result)
            {
                if (!ModConfig.LootSafetyNetEnabled.Value) return true;
                // Returning false skips the original method, so its callers get false.
                __result = false;
                return false;
            }
        }
    }
}
