/*
 * Places battery crystals on the host when a level is retried, watches for players touching them
 * and keeps the clients' copies in step. The GenerateDone postfix only decides whether to place,
 * by comparing the run step with the previous one. Once the level is generated, Tick runs the
 * placement, creates missing visuals on host and clients alike, scans for takes and broadcasts.
 * The static Crystals list, _key and _revision are shared by all of these. Any change bumps
 * _revision so the next Broadcast sends the full set, and HandleEvent either rebuilds or patches
 * the client's list from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using HarmonyLib;
using UnityEngine;
using IncreaseHardMod.Localization;
using IncreaseHardMod.Modifiers;
using IncreaseHardMod.Networking;
using IncreaseHardMod.Skills;
using IncreaseHardMod.Visuals;

namespace IncreaseHardMod.Patches.Effects
{
    // Battery crystals placed when a level is retried. Walking up to one with a battery already in
    // hand (carried or equipped) tops up the emptiest such battery by RetryCrystalCharge, and the
    // crystal is used up.
    //
    // The host (or the single player) places the crystals and decides every take. In multiplayer it
    // sends the whole set to every client, which only draws and announces it.
    internal static class RetryCrystalEffect
    {
        internal const byte EventCode = 176;
        private const byte Ready = 0, Taken = 1;
        private const float TouchRadius = 0.75f, TouchHeight = 1.8f;

        private sealed class Crystal
        {
            public Vector3 Pos;
            public float Yaw;
            public byte State;
            public RetryCrystalVisual Visual;
            public int Taker = -1;
            public string Item = "";
        }

        /// <summary>
        /// The host fills this only through Place, and clients fill it only through HandleEvent.
        /// </summary>
        private static readonly List<Crystal> Crystals = new List<Crystal>();
        /// <summary>
        /// The LevelKey the crystals belong to; Tick and TryAim ignore the list while it differs
        /// from the current level.
        /// </summary>
        private static string _key = "";
        internal static readonly Vector3 Size = new Vector3(0.3f, 0.5f, 0.3f);
        private const float MinSpacing = 4.5f; // away from boxes, the truck and other crystals

        private static string _lastRunStep;
        private static bool _placePending;

        /// <summary>
        /// Example: with 3 levels completed on a level named X the key is "3:X"; without a current
        /// run or level it is empty.
        /// </summary>
        private static string LevelKey()
        {
            if (RunManager.instance != null && RunManager.instance.levelCurrent != null)
                return RunManager.instance.levelsCompleted + ":" + RunManager.instance.levelCurrent.name;
            return "";
        }

        /// <summary>
        /// _revision counts placements and takes, and _sentSignature holds the last signature
        /// Broadcast sent, so a resend happens only after a change.
        /// </summary>
        private static int _revision;
        private static string _sentSignature;
        private static float _nextScan;

        private static void Clear()
        {
            foreach (var c in Crystals)
                if (c.Visual != null) UnityEngine.Object.Destroy(c.Visual.gameObject);
            Crystals.Clear();
            _key = "";
        }

        private static void Place()
        {
            // Cleared first so a placement runs once per pending request, even when it throws or
            // places nothing.
            _placePending = false;
            _key = LevelKey();
            // Bumped so the next Broadcast sees a new signature.
            _revision++;

            int want = IncreaseHardMod.Modifiers.RetryCrystalRules.Count(
                UnityEngine.Random.value, ModConfig.RetryCrystalMin.Value, ModConfig.RetryCrystalMax.Value);
            var levelPoints = SemiFunc.LevelPointsGetAll();
            if (want <= 0 || levelPoints == null || levelPoints.Count == 0)
            {
                Plugin.Log.LogInfo($"[Crystals] No crystals this level (wanted {want}).");
                return;
            }

            // Everything a crystal must stay away from, plus the crystals of this round.
            List<Vector3> taken = new List<Vector3>(MysteryBoxEffect.Positions());
            taken.AddRange(SkillBoxEffect.Positions());

            // The first truck or start-room point is kept clear as well.
            foreach (LevelPoint lp in levelPoints)
                if (lp != null && (lp.Truck || lp.inStartRoom))
                {
                    taken.Add(lp.transform.position);
                    break;
                }

            var candidates = new List<(Vector3 pos, float yaw)>();
            foreach (LevelPoint lp in levelPoints)
            {
                // Points in the truck, start room or extraction are skipped. So are points where
                // TryFloor finds no floor for a crystal of this size.
                if (lp == null || lp.Truck || lp.inStartRoom) continue;
                if (lp.Room != null && (lp.Room.Truck || lp.Room.Extraction)) continue;
                if (MysteryBoxEffect.TryFloor(lp.transform.position, Size, out Vector3 floor, out float yaw) &&
                    FarEnough(floor, taken))
                    candidates.Add((floor, yaw));
            }

            // Picks random candidates until enough are placed or none remain, so fewer than wanted
            // can be placed. Each pick is checked again because earlier picks have joined taken.
            while (Crystals.Count < want && candidates.Count > 0)
            {
                int i = UnityEngine.Random.Range(0, candidates.Count);
                var pick = candidates[i];
                candidates.RemoveAt(i);
                if (!FarEnough(pick.pos, taken)) continue;
                Crystals.Add(new Crystal { Pos = pick.pos, Yaw = UnityEngine.Random.Range(0f, 360f) });
                taken.Add(pick.pos);
            }

            Plugin.Log.LogInfo($"[Crystals] Placed {Crystals.Count}/{want} battery crystals.");
        }

        private static bool FarEnough(Vector3 pos, List<Vector3> avoid)
        {
            foreach (var a in avoid)
                if ((a - pos).sqrMagnitude < MinSpacing * MinSpacing) return false;
            return true;
        }

        internal static void Tick()
        {
            bool host = SemiFunc.IsMasterClientOrSingleplayer();
            if (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated) return;

            if (host && _placePending)
            {
                // A failed placement is logged and clears the list, leaving no crystals rather
                // than a partial set.
                try { Place(); }
                catch (Exception e) { Plugin.Log.LogError($"[Crystals] Placement failed: {e}"); Clear(); }
            }

            // Nothing is drawn or scanned while the crystals belong to a different level key.
            if (Crystals.Count == 0 || _key != LevelKey()) return;

            foreach (var c in Crystals)
                if (c.Visual == null)
                {
                    c.Visual = RetryCrystalVisual.Create(c.Pos, c.Yaw);
                    // Drawn without animation, so crystals that arrive already taken vanish at
                    // once.
                    c.Visual.SetState(c.State, false);
                }

            if (!host) return;
            // Scans at most every 0.15 s. Broadcast still runs on each tick but only sends when
            // its signature has changed.
            if (Time.time >= _nextScan)
            {
                _nextScan = Time.time + 0.15f;
                foreach (var c in Crystals)
                    if (c.State == Ready) TryTake(c);
            }
            Broadcast(false);
        }

        private static void TryTake(Crystal c)
        {
            var players = SemiFunc.PlayerGetList();
            if (players == null) return;
            // The first player in list order who holds a battery takes the crystal; players
            // without one are passed over.
            foreach (var player in players)
            {
                if (player == null || player.isDisabled) continue;
                Vector3 off = player.transform.position - c.Pos;
                // The body must be between 0.6 m below and 1.8 m above the crystal's floor point,
                // and within 0.75 m horizontally (0.5625 squared).
                if (off.y < -0.6f || off.y > TouchHeight) continue;
                if (off.x * off.x + off.z * off.z > TouchRadius * TouchRadius) continue;

                ItemBattery battery = EmptiestBattery(player);
                if (battery == null) continue; // player has no battery in hand

                float before = battery.batteryLife;
                battery.batteryLife = IncreaseHardMod.Modifiers.RetryCrystalRules.Charge(before, ChargeFor(player));
                c.State = Taken;
                // The actor number of the owning Photon player, or 0 when the view or its owner is
                // missing.
                c.Taker = player.photonView != null && player.photonView.Owner != null
                    ? player.photonView.Owner.ActorNumber : 0;
                c.Item = ItemName(battery);
                // Bumping the revision makes Tick's Broadcast send the take to clients.
                _revision++;
                Plugin.Log.LogInfo($"[Crystals] {SemiFunc.PlayerGetName(player)} charged {c.Item}: {before:0}% -> {battery.batteryLife:0}%.");
                if (c.Visual != null) c.Visual.SetState(Taken, true);
                Announce(c);
                // At most one player takes a given crystal.
                return;
            }
        }

        private static ItemBattery EmptiestBattery(PlayerAvatar player)
        {
            PhysGrabber grabber = player.physGrabber;
            // The view ID of this player's grabber, or -1 when it is missing, which matches no
            // equipped owner in multiplayer.
            int own = grabber != null && grabber.photonView != null ? grabber.photonView.ViewID : -1;
            var all = new List<ItemBattery>();
            foreach (var b in UnityEngine.Object.FindObjectsByType<ItemBattery>(FindObjectsSortMode.None))
            {
                if (b == null || !b.isActiveAndEnabled) continue;
                var grab = b.GetComponent<PhysGrabObject>();
                bool carried = grab != null && grabber != null && grab.playerGrabbing != null &&
                               grab.playerGrabbing.Contains(grabber);
                var equippable = b.GetComponent<ItemEquippable>();
                // In multiplayer, an equipped battery counts only when its ownerPlayerId equals
                // this player's grabber view ID; in single player any equipped battery counts.
                bool worn = equippable != null && equippable.IsEquipped() &&
                            (!SemiFunc.IsMultiplayer() || (own > 0 && equippable.ownerPlayerId == own));
                if (carried || worn) all.Add(b);
            }
            var life = new float[all.Count];
            for (int i = 0; i < all.Count; i++) life[i] = all[i].batteryLife;
            int best = IncreaseHardMod.Modifiers.RetryCrystalRules.Emptiest(life);
            // Emptiest returns an index into life, which lines up with all; a negative index means
            // no battery.
            return best < 0 ? null : all[best];
        }

        private static float ChargeFor(PlayerAvatar player)
        {
            // The base charge is adjusted by the Lucky Finder skill level through PerkRules, then
            // multiplied by the player's trade-off factor for crystal charge.
            return PerkRules.LuckyCrystalCharge(ModConfig.RetryCrystalCharge.Value,
                SkillEffects.Level(player, "IHM_ST_LuckyFinder"), ModConfig.SkillLuckyCrystalBonus.Value) *
                TradeOffs.Factor(player, Fx.CrystalCharge);
        }

        private static string ItemName(ItemBattery battery)
        {
            Item item = battery.GetComponent<ItemAttributes>()?.item;
            // Falls back to the object's name when there are no attributes, and to the item's
            // asset name when itemName is empty or "N/A".
            string name = item == null ? battery.name
                : string.IsNullOrEmpty(item.itemName) || item.itemName == "N/A" ? item.name : item.itemName;
            // Kept short so it stays within the length a client accepts.
            name = (name ?? "").Replace("(Clone)", "").Trim().ToUpperInvariant();
            // 48 characters stays under the 64 that HandleEvent accepts per item.
            return name.Length > 48 ? name.Substring(0, 48) : name;
        }

        private static void Announce(Crystal c)
        {
            // In a room only the taker's client shows the message; outside a room it always shows.
            // The charge shown is the local player's, which on the taker's client is the taker's
            // own.
            if (PhotonNetwork.InRoom && PhotonNetwork.LocalPlayer.ActorNumber != c.Taker) return;
            SemiFunc.UIFocusText($"{(GameLanguage.Russian ? "ЭНЕРГОКРИСТАЛЛ" : "BATTERY CRYSTAL")}: " +
                                 $"+{ChargeFor(SemiFunc.PlayerAvatarLocal()):0}% {c.Item}",
                new Color(0.55f, 1f, 0.45f), Color.white, 3f);
        }

        // Payload is (string key, float[] pos+yaw, byte[] state, int[] takenBy, string[] holderItems).
        private static void Broadcast(bool force)
        {
            if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
            // Player count is part of the signature, so a player joining or leaving triggers a
            // resend of the whole set.
            string sig = _key + "|" + _revision + "|" + PhotonNetwork.CurrentRoom.PlayerCount;
            if (!force && sig == _sentSignature) return;
            _sentSignature = sig;

            var pos = new float[Crystals.Count * 4];
            var state = new byte[Crystals.Count];
            var taker = new int[Crystals.Count];
            var item = new string[Crystals.Count];
            for (int i = 0; i < Crystals.Count; i++)
            {
                var c = Crystals[i];
                // Four floats per crystal: x, y, z and yaw.
                pos[i * 4] = c.Pos.x; pos[i * 4 + 1] = c.Pos.y; pos[i * 4 + 2] = c.Pos.z; pos[i * 4 + 3] = c.Yaw;
                state[i] = c.State; taker[i] = c.Taker; item[i] = c.Item ?? "";
            }

            // ReceiverGroup.All includes the host, whose handler finds the same key, count,
            // positions and states and so changes nothing.
            PhotonNetwork.RaiseEvent(EventCode,
                new object[] { _key, pos, state, taker, item },
                new RaiseEventOptions { Receivers = ReceiverGroup.All },
                SendOptions.SendReliable);
        }

        private static bool SamePositions(float[] pos)
        {
            // Exact float comparison. This is only reached after the count check, so pos holds at
            // least four values per local crystal.
            for (int i = 0; i < Crystals.Count; i++)
                if (Crystals[i].Pos != new Vector3(pos[i * 4], pos[i * 4 + 1], pos[i * 4 + 2]) ||
                    Crystals[i].Yaw != pos[i * 4 + 3]) return false;
            return true;
        }

        internal static void HandleEvent(EventData e)
        {
            if (!(e.CustomData is object[] data) || data.Length != 5) return;
            string key = data[0] as string;
            float[] pos;
            byte[] state;
            int[] taker;
            string[] items;
            // Rejects any payload whose types or lengths do not line up: at most 30 crystals, four
            // floats each, and a key of up to 256 characters.
            if (key == null || key.Length > 256 ||
                (pos = data[1] as float[]) == null || (state = data[2] as byte[]) == null ||
                (taker = data[3] as int[]) == null || (items = data[4] as string[]) == null
                || state.Length > 30 || pos.Length != state.Length * 4 || taker.Length != state.Length
                || items.Length != state.Length) return;
            // Every coordinate must be finite and within 100000 units.
            for (int i = 0; i < pos.Length; i++)
                if (!NetworkPayload.Finite(pos[i]) || Mathf.Abs(pos[i]) > 100000f) return;
            // A state above Taken or an item name longer than 64 characters rejects the whole
            // event.
            for (int i = 0; i < state.Length; i++)
                if (state[i] > Taken || items[i] == null || items[i].Length > 64) return;

            // When a count, key or position does not match, the copy is rebuilt instead of patched, and
            // crystals already taken are drawn without animation or announcement.
            if (key != _key || Crystals.Count != state.Length || !SamePositions(pos))
            {
                // A new level or a different set: rebuild the local copy from the host's.
                Clear();
                // Rebuilt crystals have no visual yet. Tick creates them with SetState(state,
                // false), which keeps taken ones from animating.
                _key = key;
                for (int i = 0; i < state.Length; i++)
                    Crystals.Add(new Crystal { Pos = new Vector3(pos[i * 4], pos[i * 4 + 1], pos[i * 4 + 2]),
                        Yaw = pos[i * 4 + 3], State = state[i], Taker = taker[i], Item = items[i] });
                return;
            }
            for (int i = 0; i < state.Length; i++)
            {
                var c = Crystals[i];
                // Only changed states animate and announce, so a repeated broadcast of the same
                // set has no effect.
                if (c.State == state[i]) continue;

                c.State = state[i];
                c.Taker = taker[i];
                c.Item = items[i];
                if (c.Visual != null) c.Visual.SetState(c.State, true);
                if (c.State == Taken) Announce(c);
            }
        }

        [HarmonyPatch(typeof(LevelGenerator), "GenerateDone")]
        static class SpawnOnGenerated
        {
            [HarmonyPostfix]
            static void Postfix()
            {
                // Clients never decide placement; they learn of crystals only through HandleEvent.
                if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
                Clear();

                // Outside a playable level the step is null.
                string step = SemiFunc.RunIsLevel() && RunManager.instance != null
                    ? IncreaseHardMod.Modifiers.RetryCrystalRules.RunStep(
                        StatsManager.instance != null ? StatsManager.instance.saveFileCurrent : "",
                        RunManager.instance.levelsCompleted)
                    : null;
                bool retry = IncreaseHardMod.Modifiers.RetryCrystalRules.IsRetry(_lastRunStep, step);
                // _lastRunStep survives between levels, so the next generation compares against
                // this one.
                _lastRunStep = step;
                // Placement waits for Tick, which also requires LevelGenerator.Instance.Generated.
                _placePending = retry && ModConfig.RetryCrystalsEnabled.Value;
                if (retry) Plugin.Log.LogInfo($"[Crystals] Retried level (step {step}).");
            }
        }

        internal static IEnumerable<GameObject> ReadyVisuals()
        {
            foreach (var c in Crystals)
                if (c.State == Ready && c.Visual != null && c.Visual.isActiveAndEnabled)
                    yield return c.Visual.gameObject;
        }

        internal static IEnumerable<GameObject> TakenVisuals()
        {
            // Unlike ReadyVisuals, this includes hidden taken visuals, since a shrunk crystal is
            // deactivated, not destroyed.
            foreach (var c in Crystals)
                if (c.State != Ready && c.Visual != null)
                    yield return c.Visual.gameObject;
        }

        // How close to the gem's centre an aim ray must pass to target a crystal.
        private const float PingRadius = 0.32f;

        internal static bool TryAim(Ray ray, float maxDistance, out Vector3 center, out float distance)
        {
            center = default(Vector3);
            distance = float.MaxValue;
            if (Crystals.Count == 0 || _key != LevelKey()) return false;

            foreach (var c in Crystals)
            {
                if (c.State != Ready || c.Visual == null || !c.Visual.isActiveAndEnabled) continue;
                Vector3 point = RetryCrystalVisual.GemCenter(c.Pos);
                // Projects the gem centre onto the ray. Unity normalizes a Ray's direction, so
                // along is a distance in metres.
                float along = Vector3.Dot(point - ray.origin, ray.direction);
                // A gem behind the origin, beyond maxDistance or no closer than the best hit so
                // far is skipped, so the nearest hit along the ray wins.
                if (along <= 0f || along > maxDistance || along >= distance) continue;
                // Example: a gem 0.3 m from the ray at its closest point is hit, but at 0.35 m it
                // is not (0.1024 is the squared limit).
                if ((ray.GetPoint(along) - point).sqrMagnitude > PingRadius * PingRadius) continue;
                distance = along;
                center = point;
            }
            return distance < float.MaxValue;
        }

        // Brightens the nearest ready crystal within a metre of a ping.
        internal static void Flare(Vector3 near, float seconds)
        {
            Crystal best = null;
            // This is a squared distance, so the limit of 1 is also one metre.
            float bestDistance = 1f;
            foreach (var c in Crystals)
            {
                if (c.State != Ready || c.Visual == null) continue;
                float d = (RetryCrystalVisual.GemCenter(c.Pos) - near).sqrMagnitude;
                if (d < bestDistance) { bestDistance = d; best = c; }
            }
            if (best != null) best.Visual.Flare(seconds);
        }

        internal static string PingLabel(bool info)
        {
            var player = SemiFunc.PlayerAvatarLocal();
            bool ru = GameLanguage.Russian;
            // Without info, or without a local player to compute the charge for, only the name is
            // returned.
            if (!info || player == null) return ru ? "Энергокристалл" : "Battery Crystal";
            return ru ? $"Энергокристалл (+{ChargeFor(player):0}% заряда)" : $"Battery Crystal (+{ChargeFor(player):0}% charge)";
        }
    }
}
