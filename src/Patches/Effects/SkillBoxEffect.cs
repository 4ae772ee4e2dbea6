/*
 * After a level is generated, the host places a random number of skill boxes on floor spots. On
 * later Ticks it opens any ready box that a player stands at, rolls skill points for that player
 * and grants them. The Boxes list, the level key and a revision counter are the shared state. The
 * key ties the list to one level. The revision is bumped on placement and on every opening, so
 * Broadcast resends the whole list to the other clients, who rebuild or update their copy in
 * HandleEvent. Tick creates missing visuals on host and clients alike, and the aim and flare
 * helpers let pings single out ready boxes.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using HarmonyLib;
using IncreaseHardMod.Networking;
using IncreaseHardMod.Skills;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace IncreaseHardMod.Patches.Effects
{
    /// <summary>Host-placed skill boxes that players open by walking up to them.</summary>
    internal static class SkillBoxEffect
    {
        /// <summary>
        /// Photon event code used by both Broadcast and HandleEvent; the two must agree.
        /// </summary>
        internal const byte EventCode = 175;
        /// <summary>
        /// Box states; HandleEvent rejects any state above Opened.
        /// </summary>
        private const byte Ready = 0, Opened = 1;
        internal static readonly Vector3 Size = new Vector3(0.42f, 0.42f, 0.42f);
        /// <summary>
        /// TouchRadius is a horizontal distance and TouchHeight is the top of the vertical band
        /// checked in TryOpen. MinSpacing is the minimum distance in metres between boxes and
        /// avoided spots.
        /// </summary>
        private const float TouchRadius = 0.8f, TouchHeight = 1.8f, MinSpacing = 6f;
        /// <summary>
        /// One box entry, mirrored field by field in the network payload.
        /// </summary>
        private sealed class Box
        {
            public Vector3 Pos;
            public float Yaw;
            public byte State;
            public byte Points;
            public SkillBoxVisual Visual;
            /// <summary>
            /// Opener is -1 until the box is opened, and 0 if the opener had no Photon owner.
            /// </summary>
            public int Opener = -1;
            public string OpenerName = "";
        }
        private static readonly List<Box> Boxes = new List<Box>();
        private static bool _placePending;
        /// <summary>
        /// Level key the current list belongs to; an empty key means no list is valid.
        /// </summary>
        private static string _key = "";
        /// <summary>
        /// Bumped whenever the list or a box state changes, so the broadcast signature differs and
        /// a resend happens.
        /// </summary>
        private static int _revision;
        /// <summary>
        /// Last signature sent; null at start, so the first Broadcast always sends.
        /// </summary>
        private static string _sentSignature;
        private static float _nextScan;

        /// <summary>
        /// Combines completed-level count and level name, e.g. 2 levels done on a level named X
        /// gives "2:X"; returns empty when no run or level exists.
        /// </summary>
        private static string LevelKey()
        {
            return RunManager.instance != null && RunManager.instance.levelCurrent != null
                ? RunManager.instance.levelsCompleted + ":" + RunManager.instance.levelCurrent.name
                : "";
        }

        internal static IEnumerable<Vector3> Positions()
        {
            // A list left from another level yields nothing, so stale positions never leak out.
            if (_key != LevelKey()) yield break;
            foreach (Box box in Boxes) yield return box.Pos;
        }

        [HarmonyPatch(typeof(LevelGenerator), "GenerateDone")]
        private static class SpawnOnGenerated
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                // Only the host places boxes; clients get them through HandleEvent.
                if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
                Clear();
                // Placement is deferred to Tick, which runs it only once the generator reports
                // Generated.
                _placePending = SemiFunc.RunIsLevel() && ModConfig.SkillBoxesEnabled.Value && ModConfig.PlayerUpgradesEnabled.Value;
            }
        }

        private static void Clear()
        {
            // Visuals are destroyed here because the list owns them; dropping the entries alone
            // would leave the objects in the scene.
            foreach (Box box in Boxes) if (box.Visual != null) UnityEngine.Object.Destroy(box.Visual.gameObject);
            Boxes.Clear();
            _key = "";
        }

        private static void Place()
        {
            _placePending = false;
            // The key is stamped before any early return, so even a level with no boxes is
            // recorded as handled.
            _key = LevelKey();
            _revision++;
            int wanted = SkillBoxRules.Count(UnityEngine.Random.value, ModConfig.SkillBoxMin.Value, ModConfig.SkillBoxMax.Value);
            List<LevelPoint> points = SemiFunc.LevelPointsGetAll();
            if (wanted <= 0 || points == null || points.Count == 0)
            {
                Plugin.Log.LogInfo(string.Format("[SkillBox] No boxes this level (wanted {0}).", wanted));
                return;
            }

            // Existing mystery box spots count as keep-out positions, so skill boxes keep
            // MinSpacing from them.
            List<Vector3> avoid = new List<Vector3>(MysteryBoxEffect.Positions());
            foreach (LevelPoint point in points)
                if (point != null && (point.Truck || point.inStartRoom)) { avoid.Add(point.transform.position); break; }
            var candidates = new List<(Vector3 position, float yaw)>();
            foreach (LevelPoint point in points)
            {
                // Points in the truck, the start room, or truck and extraction rooms are never
                // candidates.
                if (point == null || point.Truck || point.inStartRoom || point.Room != null && (point.Room.Truck || point.Room.Extraction)) continue;
                if (MysteryBoxEffect.TryFloor(point.transform.position, Size, out Vector3 floor, out float yaw) && FarEnough(floor, avoid))
                    candidates.Add((floor, yaw));
            }
            // Draws random candidates without replacement until enough boxes exist or candidates
            // run out, so fewer than wanted may be placed.
            while (Boxes.Count < wanted && candidates.Count > 0)
            {
                int index = UnityEngine.Random.Range(0, candidates.Count);
                var candidate = candidates[index];
                candidates.RemoveAt(index);
                // Rechecked because avoid grows with each placed box; two candidates 4 m apart
                // both pass the first filter, but only the first one drawn survives here.
                if (!FarEnough(candidate.position, avoid)) continue;
                Boxes.Add(new Box { Pos = candidate.position, Yaw = candidate.yaw });
                avoid.Add(candidate.position);
            }
            Plugin.Log.LogInfo(string.Format("[SkillBox] Placed {0}/{1} skill boxes.", Boxes.Count, wanted));
        }

        /// <summary>
        /// Compares squared distances against 6 squared, i.e. 36, which avoids a square root.
        /// </summary>
        private static bool FarEnough(Vector3 pos, List<Vector3> avoid)
        {
            foreach (Vector3 other in avoid) if ((other - pos).sqrMagnitude < MinSpacing * MinSpacing) return false;
            return true;
        }

        internal static void Tick()
        {
            bool host = SemiFunc.IsMasterClientOrSingleplayer();
            if (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated) return;
            // A failed placement clears the list so no partial layout is shown or broadcast.
            if (host && _placePending) { try { Place(); } catch (Exception e) { Plugin.Log.LogError("[SkillBox] Placement failed: " + e); Clear(); } }
            // Boxes from a previous level are ignored until a new list with the current key
            // arrives.
            if (Boxes.Count == 0 || _key != LevelKey()) return;
            for (int i = 0; i < Boxes.Count; i++)
            {
                Box box = Boxes[i];
                // Visuals are created lazily here, which also covers lists rebuilt by HandleEvent.
                // They are created with no animation, so an already opened box starts in its final
                // state.
                if (box.Visual == null)
                {
                    box.Visual = SkillBoxVisual.Create(box.Pos, box.Yaw);
                    box.Visual.SetState(box.State, box.Points, false);
                }
            }
            if (!host) return;
            // Touch scans are throttled to about 6.7 per second.
            if (Time.time >= _nextScan)
            {
                _nextScan = Time.time + 0.15f;
                foreach (Box box in Boxes) if (box.State == Ready) TryOpen(box);
            }
            // Runs every host Tick but only sends when the signature changed.
            Broadcast(false);
        }

        private static void TryOpen(Box box)
        {
            List<PlayerAvatar> all = SemiFunc.PlayerGetList();
            if (all == null) return;
            PlayerAvatar touched = null;
            float best = TouchRadius * TouchRadius;
            foreach (PlayerAvatar avatar in all)
            {
                // Players without a Steam ID are skipped because points are granted by that ID.
                if (avatar == null || avatar.isDisabled || string.IsNullOrEmpty(avatar.steamID)) continue;
                Vector3 delta = avatar.transform.position - box.Pos;
                // The player must be between 0.6 m below and 1.8 m above the box base to count.
                if (delta.y < -0.6f || delta.y > TouchHeight) continue;
                float distance = delta.x * delta.x + delta.z * delta.z;
                // Picks the nearest player within the radius, measured horizontally. For example,
                // dx 0.5 and dz 0.3 give 0.34, which is under 0.64, so that player qualifies.
                if (distance < best) { best = distance; touched = avatar; }
            }
            if (touched == null) return;
            // The touching player's luck is their LuckyFinder skill level plus their rounded
            // trade-off luck; with the config shift, it reshapes the four base weights.
            int[] weights = PerkRules.LuckyWeights(ModConfig.SkillBoxWeight0.Value, ModConfig.SkillBoxWeight1.Value, ModConfig.SkillBoxWeight2.Value,
                ModConfig.SkillBoxWeight3.Value, SkillEffects.Level(touched, "IHM_ST_LuckyFinder") + Mathf.RoundToInt(TradeOffs.Sum(touched, Fx.LuckyLevels)),
                ModConfig.SkillLuckyBoxShift.Value);
            int points = SkillBoxRules.RollPoints(UnityEngine.Random.value, weights[0], weights[1], weights[2], weights[3]);
            if (points > 0) SkillStore.GrantPoints(touched.steamID, points, "skill box");
            // A box is marked opened even when zero points were rolled, so it cannot be reopened.
            box.State = Opened;
            box.Points = (byte)points;
            box.Opener = touched.photonView != null && touched.photonView.Owner != null ? touched.photonView.Owner.ActorNumber : 0;
            box.OpenerName = SemiFunc.PlayerGetName(touched) ?? "";
            _revision++;
            Plugin.Log.LogInfo(string.Format("[SkillBox] {0} opened a skill box: {1} point(s).", box.OpenerName, points));
            if (box.Visual != null) box.Visual.SetState(Opened, box.Points, true);
            Announce(box);
        }

        private static bool Mine(Box box)
        {
            // Outside a Photon room every opening counts as the local player's.
            return !PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer.ActorNumber == box.Opener;
        }

        private static void Announce(Box box)
        {
            Color cyan = new Color(0.35f, 0.9f, 1f);
            bool ru = Localization.GameLanguage.Russian;
            string number = ru ? "+" + box.Points + " " + Quests.QuestText.Plural(box.Points, "ОЧКО", "ОЧКА", "ОЧКОВ") + " НАВЫКОВ"
                : box.Points == 1 ? "+1 SKILL POINT" : "+" + box.Points + " SKILL POINTS";
            // The opener sees their own result, including an empty box; others are told only when
            // points were found.
            if (Mine(box))
                SemiFunc.UIFocusText(box.Points > 0 ? (ru ? "ЯЩИК НАВЫКОВ: " : "SKILL BOX: ") + number : ru ? "ЯЩИК НАВЫКОВ ПУСТ" : "SKILL BOX: EMPTY", cyan, Color.white, 3f);
            else if (box.Points > 0)
                SemiFunc.UIFocusText(box.OpenerName.ToUpperInvariant() + (ru ? " ПОЛУЧАЕТ " : " FOUND ") + number, cyan, Color.white, 3f);
        }

        internal static bool TryAim(Ray ray, float maxDistance, out Vector3 marker, out float distance)
        {
            marker = default(Vector3);
            distance = float.MaxValue;
            // Aiming hits only ready boxes with an active visual on the current level.
            if (Boxes.Count == 0 || _key != LevelKey()) return false;
            foreach (Box box in Boxes)
            {
                if (box.State != Ready || box.Visual == null || !box.Visual.isActiveAndEnabled) continue;
                // The hit box is enlarged by 1.25 to make boxes easier to target. The nearest hit
                // wins, and the marker sits at the box's mid-height.
                if (!PingTargets.RayBox(ray, box.Pos, 0f, Size * 1.25f, maxDistance, out float d) || d >= distance) continue;
                distance = d;
                marker = box.Pos + Vector3.up * (Size.y * 0.5f);
            }
            return distance < float.MaxValue;
        }

        internal static void Flare(Vector3 near, float seconds)
        {
            Box chosen = null;
            // The squared-distance limit of 1 means only a ready box whose centre is within 1 m of
            // the point is flared.
            float best = 1f;
            foreach (Box box in Boxes)
            {
                if (box.State != Ready || box.Visual == null) continue;
                float d = (box.Pos + Vector3.up * (Size.y * 0.5f) - near).sqrMagnitude;
                if (d < best) { best = d; chosen = box; }
            }
            if (chosen != null) chosen.Visual.Flare(seconds);
        }

        internal static string PingLabel(bool info)
        {
            return Localization.GameLanguage.Russian ? (info ? "Ящик навыков (0–3 очка)" : "Ящик навыков") : (info ? "Skill Box (0-3 skill points)" : "Skill Box");
        }

        private static void Broadcast(bool force)
        {
            // Only the master client in a multiplayer room sends.
            if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
            // The player count is part of the signature, so a join or leave forces a resend even
            // with no state change. For example, key "2:X", revision 5 and 4 players give
            // "2:X|5|4".
            string signature = _key + "|" + _revision + "|" + PhotonNetwork.CurrentRoom.PlayerCount;
            if (!force && signature == _sentSignature) return;
            _sentSignature = signature;
            // Four floats per box: x, y, z, yaw.
            float[] floats = new float[Boxes.Count * 4];
            byte[] states = new byte[Boxes.Count], points = new byte[Boxes.Count];
            int[] openers = new int[Boxes.Count];
            string[] names = new string[Boxes.Count];
            for (int i = 0; i < Boxes.Count; i++)
            {
                Box box = Boxes[i];
                floats[i * 4] = box.Pos.x;
                floats[i * 4 + 1] = box.Pos.y;
                floats[i * 4 + 2] = box.Pos.z;
                floats[i * 4 + 3] = box.Yaw;
                states[i] = box.State;
                points[i] = box.Points;
                openers[i] = box.Opener;
                names[i] = box.OpenerName ?? "";
            }
            object[] payload = { _key, floats, states, points, openers, names };
            // Reliable delivery to other clients; the host already holds the list.
            PhotonNetwork.RaiseEvent(EventCode, payload, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        }

        /// <summary>
        /// Called only after the counts are known to match, so the indices stay in range.
        /// </summary>
        private static bool SameLayout(float[] floats)
        {
            for (int i = 0; i < Boxes.Count; i++)
                if (Boxes[i].Pos != new Vector3(floats[i * 4], floats[i * 4 + 1], floats[i * 4 + 2]) || Boxes[i].Yaw != floats[i * 4 + 3]) return false;
            return true;
        }

        internal static void HandleEvent(EventData e)
        {
            object[] payload = e.CustomData as object[];
            if (payload == null || payload.Length != 6) return;
            string key = payload[0] as string;
            float[] floats = payload[1] as float[];
            byte[] states = payload[2] as byte[];
            byte[] points = payload[3] as byte[];
            int[] openers = payload[4] as int[];
            string[] names = payload[5] as string[];
            // The payload is validated fully before any state is touched, so a malformed event
            // leaves the list unchanged.
            if (key == null || key.Length > 256 || floats == null || states == null || points == null || openers == null || names == null) return;
            if (states.Length > SkillBoxRules.MaxBoxes || floats.Length != states.Length * 4 || points.Length != states.Length || openers.Length != states.Length || names.Length != states.Length) return;
            // Rejects NaN, infinity and coordinates beyond 100000.
            for (int i = 0; i < floats.Length; i++) if (!NetworkPayload.Finite(floats[i]) || Mathf.Abs(floats[i]) > 100000f) return;
            for (int i = 0; i < states.Length; i++)
            {
                if (states[i] > Opened || points[i] > SkillBoxRules.MaxPoints || names[i] == null || names[i].Length > 64) return;
            }
            // A new key, a different box count or moved boxes rebuild the list from scratch; Tick then creates
            // the visuals with no animation, so late joiners see opened boxes already empty.
            if (key != _key || Boxes.Count != states.Length || !SameLayout(floats))
            {
                Clear();
                _key = key;
                for (int i = 0; i < states.Length; i++)
                    Boxes.Add(new Box { Pos = new Vector3(floats[i * 4], floats[i * 4 + 1], floats[i * 4 + 2]), Yaw = floats[i * 4 + 3],
                        State = states[i], Points = points[i], Opener = openers[i], OpenerName = names[i] });
                return;
            }
            for (int i = 0; i < states.Length; i++)
            {
                Box box = Boxes[i];
                // Only state changes are applied, so a repeated broadcast causes no new animation
                // or announcement.
                if (box.State == states[i]) continue;
                box.State = states[i];
                box.Points = points[i];
                box.Opener = openers[i];
                box.OpenerName = names[i];
                if (box.Visual != null) box.Visual.SetState(box.State, box.Points, true);
                if (box.State == Opened) Announce(box);
            }
        }
    }
}
