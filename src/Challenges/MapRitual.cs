/*
 * Runs a per-level ritual puzzle on generated maps. On the host it picks floor spots from level
 * points and places an altar. It then places either six paintings (Museum) or a set of offering
 * items, and spawns those items. Each tick it marks completed goals in a bitmask, respawns or
 * returns lost offerings, and spawns a reward once every goal bit is set. The plan and progress go
 * out as an eight-element Photon event, which clients validate in Receive and use to rebuild the
 * same altar and props. A Harmony prefix sets dollar values for ritual prefabs and gives zero
 * value to respawned backups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using IncreaseHardMod.Hud;
using IncreaseHardMod.Localization;
using IncreaseHardMod.Networking;
using IncreaseHardMod.Patches.Effects;
using IncreaseHardMod.Skills;
using IncreaseHardMod.Valuables;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.AI;

namespace IncreaseHardMod.Challenges;

/// <summary>Optional host-planned ritual puzzle on supported generated maps.</summary>
/// <remarks>State is rebroadcast when it changes, periodically, and when the player count changes.</remarks>
internal sealed class MapRitual : MonoBehaviour
{
    /// <summary>
    /// Event code passed to RaiseEvent in Broadcast; Receive expects the eight-element payload
    /// built there.
    /// </summary>
    internal const byte EventCode = 158;

    /// <summary>
    /// One offering the host tracks: the prefab to spawn, its floor spot, the live valuable once
    /// spawned, and its Photon view id (0 when nothing with a view was spawned).
    /// </summary>
    sealed class Offering
    {
        internal PrefabRef Prefab;
        internal Vector3 Floor;
        internal ValuableObject Value;
        internal int ViewId;
    }


    /// <summary>
    /// A painting pose: Yaw is degrees around world Y, and OnWall is true only for poses found by
    /// FindWall.
    /// </summary>
    internal readonly struct Painting
    {
        internal readonly Vector3 Position;
        internal readonly float Yaw;
        internal readonly bool OnWall;

        internal Painting(Vector3 position, float yaw, bool onWall)
        {
            Position = position;
            Yaw = yaw;
            OnWall = onWall;
        }
    }

    /// <summary>
    /// These names are matched as prefixes of instance names in the RewardValue prefix.
    /// </summary>
    static readonly string CubePrefabName = InteractiveValuables.PrefabName("ritual_cube");
    static readonly string MousePrefabName = InteractiveValuables.PrefabName("rgb_mouse");
    static readonly string KeyboardPrefabName = InteractiveValuables.PrefabName("rgb_keyboard");
    const string HudKey = "ihm.mapritual";
    /// <summary>
    /// Must equal the Museum goal count, since painting indices are goal bits; Receive also expects
    /// 6 × 5 = 30 painting floats.
    /// </summary>
    const int PaintingCount = 6;
    /// <summary>
    /// Instantiation-data marker carried only by offerings respawned during recovery, which the
    /// value prefix then zeroes.
    /// </summary>
    const string BackupMarker = "ihm.ritual.backup";
    /// <summary>
    /// Acceptance scans run at most four times per second.
    /// </summary>
    const float ScanSeconds = 0.25f;
    /// <summary>
    /// Mask for every floor, wall and clearance cast in this class.
    /// </summary>
    static readonly int World = LayerMask.GetMask("Default", "PlayerOnlyCollision");

    /// <summary>
    /// Last awakened instance; static Receive writes into it.
    /// </summary>
    static MapRitual _instance;

    readonly List<Painting> _paintings = new();
    readonly List<Offering> _offerings = new();
    /// <summary>
    /// Scratch list reused each scan so an object with several colliders in the box is counted
    /// once.
    /// </summary>
    readonly List<ValuableArtInstance> _nearAltar = new();
    /// <summary>
    /// Number of goal bits; the complete mask is (1 &lt;&lt; Total) - 1, e.g. 6 goals give 63.
    /// </summary>
    int Total => GoalCount(_map);

    /// <summary>
    /// Manor and any other map without its own count need a single goal; for Manor that is bit 0,
    /// the correct skeleton.
    /// </summary>
    static int GoalCount(LootMap map) => map switch { LootMap.McJannek or LootMap.Museum => 6, LootMap.Sunstone => 3, _ => 1 };
    LevelGenerator _generator;
    GameObject _scene;
    RitualProps _props;
    LootMap _map;
    Vector3 _altar;
    /// <summary>
    /// _accepted is the goal bitmask; _variant is the index of the correct Manor key and 0 on other
    /// maps; _players is the room size at the last broadcast.
    /// </summary>
    int _accepted, _variant, _players;
    /// <summary>
    /// All of these are Time.time deadlines in seconds.
    /// </summary>
    float _nextScan, _nextSync, _nextRecovery, _altarYaw;
    float _nextGuard;
    bool _planned, _finished;
    HudListPanel _clue;
    /// <summary>
    /// Starts at -1 so the first SetClue always runs, as the mask is never negative.
    /// </summary>
    int _shownMask = -1;
    bool _shownRussian, _announced;

    void Awake() => _instance = this;

    void OnDestroy()
    {
        _clue?.Destroy();
        if (_instance == this) _instance = null;
    }

    /// <summary>
    /// Drives both the host and client sides each frame, resetting whenever the LevelGenerator
    /// instance changes so one plan never outlives its level.
    /// </summary>
    void Update()
    {
        var generator = LevelGenerator.Instance;
        if (_generator != generator)
        {
            Reset();
            _generator = generator;
        }
        if (generator == null || !generator.Generated || RunManager.instance == null
            || !SemiFunc.RunIsLevel() || GameDirector.instance == null) return;

        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            if (!_planned)
            {
                _planned = true;
                // _planned is set before Plan runs, so an early return or exception is not retried
                // every frame; after an exception Reset drops partial state and the flag is set
                // again.
                try { Plan(); }
                catch (Exception exception)
                {
                    Reset();
                    _planned = true;
                    Plugin.Log.LogWarning("[Ritual] " + exception);
                }
            }
            // Only the host scans, recovers and broadcasts; every peer with built visuals updates
            // props and the clue below.
            if (_scene != null && GameDirector.instance.currentState == GameDirector.gameState.Main) TickHost();
        }
        if (_scene != null && GameDirector.instance.currentState == GameDirector.gameState.Main) UpdateView();
        else _clue?.Hide();
    }

    /// <summary>
    /// Clears the plan and visuals; the caller must reassign _generator afterwards, because Reset
    /// leaves it as it is.
    /// </summary>
    void Reset()
    {
        if (_scene != null) Destroy(_scene);
        _scene = null; _props = null; _planned = _finished = false; _accepted = _variant = _players = 0;
        _nextScan = _nextSync = _nextRecovery = _altarYaw = 0f; _map = LootMap.None; _paintings.Clear(); _offerings.Clear();
        _nearAltar.Clear();
        _shownMask = -1; _announced = false; _clue?.Hide(); HudNotify.Clear("ihm.mapritual.done");
    }

    /// <summary>
    /// Pairs the levels-completed count with the level name, so a packet from an earlier level with
    /// the same name is rejected; empty when no level is loaded.
    /// </summary>
    static string LevelKey() => RunManager.instance?.levelCurrent != null
        ? $"{RunManager.instance.levelsCompleted}:{RunManager.instance.levelCurrent.name}"
        : "";

    static LootMap MapHere() => CollectionCatalog.Identify(RunManager.instance?.levelCurrent?.name, null);

    /// <summary>
    /// Builds the host's plan. Any return before BuildVisuals leaves _scene null, so no ticking,
    /// visuals or broadcasts follow for this level.
    /// </summary>
    void Plan()
    {
        _map = MapHere();
        if (_map is LootMap.None or LootMap.Swiftbroom) return;
        // Manor additionally needs all five coffin rewards, since the reward depends on which key
        // is chosen.
        if (InteractiveValuables.RitualPrefab(RitualRewardRules.For(_map, 0)) == null) return;
        if (_map == LootMap.Manor
            && Enumerable.Range(0, 5).Any(index => InteractiveValuables.RitualPrefab(RitualRewardRules.Coffin(index)) == null))
            return;

        var floors = new List<Vector3>();
        // Truck, start-room and extraction points are excluded, and only points that snap to a
        // clear, level floor are kept.
        foreach (var point in SemiFunc.LevelPointsGetAll())
            if (point != null && !point.Truck && !point.inStartRoom
                && (point.Room == null || (!point.Room.Truck && !point.Room.Extraction))
                && TryFloor(point.transform.position, out var floor)) floors.Add(floor);
        // The shuffle makes "first fitting spot" random for the altar, offerings and paintings.
        Shuffle(floors);
        var rewardSites = floors.FindAll(RewardFits);
        if (rewardSites.Count == 0) return;
        _altar = rewardSites[0];
        // On Manor the altar moves to the first reward site that also has room for the chalk
        // drawing beside it.
        if (_map == LootMap.Manor && !PlaceManorAltar(rewardSites))
        { Plugin.Log.LogWarning("[Ritual] No clear place for the Manor chalk drawing."); return; }

        if (_map == LootMap.Museum)
        {
            PlacePaintings(floors);
            if (_paintings.Count != PaintingCount)
            { Plugin.Log.LogWarning("[Ritual] No safe layout for six paintings."); return; }
        }
        else if (!PlanOfferings(floors))
        { Plugin.Log.LogWarning($"[Ritual] Could not place all offerings for {_map}."); return; }

        BuildVisuals();
        foreach (var offering in _offerings) Spawn(offering, false);
        // The first recovery check waits 6 s after spawning.
        _nextRecovery = Time.time + 6f;
        Broadcast();
        Plugin.Log.LogInfo($"[Ritual] Placed {_map} cube at {_altar}.");
    }

    /// <summary>
    /// Snaps a point to the navmesh within 1.15 m, then casts down from 0.55 m above to find a
    /// surface whose normal has y ≥ 0.94, about a 20° slope at most. The floor only counts if a 1.3
    /// × 1.24 × 1.3 m box, from 0.05 m to 1.29 m above it, touches no vision-obstructing collider.
    /// </summary>
    static bool TryFloor(Vector3 near, out Vector3 floor)
    {
        floor = default;
        if (!NavMesh.SamplePosition(near, out var mesh, 1.15f, NavMesh.AllAreas)
            || !Physics.Raycast(mesh.position + Vector3.up * 0.55f, Vector3.down,
                   out var hit, 1.15f, World, QueryTriggerInteraction.Ignore) || hit.normal.y < 0.94f) return false;
        floor = hit.point;
        return !Physics.CheckBox(floor + Vector3.up * (0.62f + 0.05f),
            new Vector3(0.65f, 0.62f, 0.65f), Quaternion.identity,
            SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Fisher–Yates shuffle; the int Range upper bound is exclusive, so pick lies in [0, index].
    /// </summary>
    static void Shuffle<T>(List<T> list)
    {
        for (var index = list.Count - 1; index > 0; index--)
        { var pick = UnityEngine.Random.Range(0, index + 1); (list[index], list[pick]) = (list[pick], list[index]); }
    }

    /// <summary>
    /// For each candidate spot it tries eight yaws, 45° apart, and looks at a point 1.28 m along
    /// the rotated right axis. That point must have floor within about 0.16 m of it, and a flat
    /// 0.96 × 0.16 × 1.68 m box there, rotated with the yaw, must be free. The first success fixes
    /// the altar and its yaw.
    /// </summary>
    bool PlaceManorAltar(List<Vector3> spots)
    {
        foreach (var spot in spots)
            for (var direction = 0; direction < 8; direction++)
            {
                var yaw = direction * 45f;
                var rotation = Quaternion.Euler(0f, yaw, 0f);
                var offset = spot + rotation * (Vector3.right * 1.28f);
                if (TryFloor(offset, out var floor)
                    && (floor - offset).sqrMagnitude <= 0.025f
                    && !Physics.CheckBox(offset + Vector3.up * 0.13f,
                        new Vector3(0.48f, 0.08f, 0.84f), rotation,
                        World, QueryTriggerInteraction.Ignore))
                { _altar = spot; _altarYaw = yaw; return true; }
            }
        return false;
    }

    /// <summary>
    /// Takes, for each offering, the first shuffled spot at least 2.5 m from the altar and 2 m from
    /// earlier offerings, retrying with a 1.2 m gap. Used spots drop out because their distance to
    /// themselves is zero. Manor may stop early once two keys are placed. The correct key is then
    /// drawn from those actually placed.
    /// </summary>
    bool PlanOfferings(List<Vector3> spots)
    {
        var needed = OfferingCount(_map);

        for (var index = 0; index < needed; index++)
        {
            var prefab = InteractiveValuables.RitualPrefab(OfferingKey(_map, index));
            if (prefab == null) return false;
            var found = spots.FindIndex(point => AvailableOfferingFloor(point, 4f));
            if (found < 0)
                found = spots.FindIndex(point => AvailableOfferingFloor(point, 1.44f));
            if (found < 0)
            {
                if (_map == LootMap.Manor && _offerings.Count >= 2) break;
                return false;
            }
            _offerings.Add(new Offering { Prefab = prefab, Floor = spots[found] });
        }
        if (_map == LootMap.Manor) _variant = UnityEngine.Random.Range(0, _offerings.Count);
        return true;
    }

    /// <summary>
    /// 6.25 is 2.5 m squared; spacingSquared is compared against squared distances.
    /// </summary>
    bool AvailableOfferingFloor(Vector3 floor, float spacingSquared) =>
        (floor - _altar).sqrMagnitude >= 6.25f
        && !_offerings.Exists(offering => (offering.Floor - floor).sqrMagnitude < spacingSquared);

    /// <summary>
    /// Manor spawns five candidate keys for one goal, Museum spawns none, and every other map
    /// spawns one item per goal.
    /// </summary>
    static int OfferingCount(LootMap map) => map switch
    {
        LootMap.Manor => 5,
        LootMap.Museum => 0,
        _ => GoalCount(map)
    };

    /// <summary>
    /// Indices stay below OfferingCount, so McJannek reads up to PcParts[5] and other maps up to
    /// ResortParts[GoalCount - 1].
    /// </summary>
    static string OfferingKey(LootMap map, int index) => map switch
    {
        LootMap.McJannek => RitualLoot.PcParts[index],
        LootMap.Manor => RitualLoot.SkeletonKey(index),
        _ => RitualLoot.ResortParts[index]
    };

    /// <summary>
    /// Fills six slots in four passes: wall-mounted with 2 m spacing, then free-standing with 2 m,
    /// then both again with 1.2 m. Walls are therefore preferred and spacing is relaxed only if
    /// needed. Free-standing frames hang at 1.18 m with a random yaw.
    /// </summary>
    void PlacePaintings(List<Vector3> spots)
    {
        var passes = new[] { (wantWall: true, spacing: 2f), (wantWall: false, spacing: 2f), (wantWall: true, spacing: 1.2f), (wantWall: false, spacing: 1.2f) };
        foreach (var pass in passes)
            foreach (var spot in spots)
            {
                if (_paintings.Count == PaintingCount) return;
                // Checked on the floor spot and again on the final pose, since a wall hit can lie
                // up to 3.2 m away.
                if ((spot - _altar).sqrMagnitude < 6.25f) continue;
                Painting painting;
                if (pass.wantWall)
                {
                    if (!FindWall(spot, out painting)) continue;
                }
                else painting = new Painting(spot + Vector3.up * 1.18f, UnityEngine.Random.Range(0f, 360f), false);
                if ((painting.Position - _altar).sqrMagnitude < 6.25f) continue;
                if (_paintings.Exists(existing => (existing.Position - painting.Position).sqrMagnitude < pass.spacing * pass.spacing)) continue;
                _paintings.Add(painting);
            }
    }

    /// <summary>
    /// Casts twelve horizontal rays at eye height, 30° apart from a random start, up to 3.2 m,
    /// looking for a near-vertical surface (|normal.y| ≤ 0.07) on a collider without a rigidbody. A
    /// standing spot 0.6 m in front must be on the navmesh, within 0.28 m of the floor height, and
    /// have a clear line to the wall. Four probes at ±0.42 m across and ±0.32 m up must hit that
    /// same collider within 19 cm, so the frame sits flat on one surface.
    /// </summary>
    static bool FindWall(Vector3 floor, out Painting painting)
    {
        painting = default;
        var eye = floor + Vector3.up * 1.18f;
        var start = UnityEngine.Random.Range(0f, 360f);
        for (var sample = 0; sample < 12; sample++)
        {
            var direction = Quaternion.Euler(0f, start + sample * 30f, 0f) * Vector3.forward;
            if (!Physics.Raycast(eye, direction, out var hit, 3.2f, World,
                    QueryTriggerInteraction.Ignore)
                || Mathf.Abs(hit.normal.y) > 0.07f || hit.collider.attachedRigidbody != null) continue;
            var normal = hit.normal.normalized;
            if (!NavMesh.SamplePosition(hit.point + normal * 0.6f - Vector3.up * 1.18f,
                    out var mesh, 0.65f, NavMesh.AllAreas)
                || Mathf.Abs(mesh.position.y - floor.y) > 0.28f
                || Physics.Linecast(mesh.position + Vector3.up * 1.18f, hit.point + normal * 0.085f,
                    World, QueryTriggerInteraction.Ignore)) continue;
            var across = Vector3.Cross(Vector3.up, normal);
            var usable = true;
            foreach (var horizontal in new[] { -0.42f, 0.42f })
                foreach (var vertical in new[] { -0.32f, 0.32f })
                    if (!Physics.Raycast(hit.point + across * horizontal + Vector3.up * vertical + normal * 0.13f,
                            -normal, out var test, 0.19f, World, QueryTriggerInteraction.Ignore)
                        || test.collider != hit.collider) usable = false;
            if (!usable) continue;
            // The frame sits 6.1 cm off the wall and faces outward along the wall normal.
            painting = new Painting(hit.point + normal * 0.061f, Quaternion.LookRotation(normal).eulerAngles.y, true);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Spawns one offering with a random yaw, centered over its floor spot. It writes the new
    /// valuable and view id back into the offering, or null and 0 if the spawn failed. Backups
    /// carry the marker and are also zeroed directly here.
    /// </summary>
    static void Spawn(Offering offering, bool backup)
    {
        if (offering.Prefab == null) return;
        var rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
        var part = offering.Prefab.Prefab != null ? offering.Prefab.Prefab.GetComponent<PhysGrabObject>() : null;
        var position = OfferingPosition(offering.Floor, rotation, part, 0.06f);
        var instance = NetworkPrefabs.SpawnNetworkPrefab(offering.Prefab, position, rotation, 0,
            backup ? new object[] { BackupMarker } : null);
        offering.Value = instance != null ? instance.GetComponent<ValuableObject>() : null;
        offering.ViewId = instance != null && instance.TryGetComponent<PhotonView>(out var view) ? view.ViewID : 0;
        if (backup && offering.Value != null) SetBackupValue(offering.Value);
    }

    /// <summary>
    /// Shifts the spawn so the object's horizontal midpoint, not its pivot, lands over the floor.
    /// The vertical part is dropped so lift stays relative to the pivot. For example, with
    /// midPointOffset (0.2, 0.1, 0), unit scale and no rotation, the result is floor + (−0.2, lift,
    /// 0).
    /// </summary>
    static Vector3 OfferingPosition(Vector3 floor, Quaternion rotation, PhysGrabObject part, float lift)
    {
        var target = floor + Vector3.up * lift;
        if (part == null) return target;
        var localCenter = Vector3.Scale(part.midPointOffset, part.transform.localScale);
        localCenter.y = 0f;
        return target - rotation * localCenter;
    }

    /// <summary>
    /// Every 0.1 s, physics objects in a 2.7 × 2 × 2.7 m box above the altar get 0.6 s of
    /// indestructibility. The windows overlap, so items stay protected while they remain there.
    /// Museum has no altar items to protect.
    /// </summary>
    void GuardAltar(float now)
    {
        if (now < _nextGuard || _map == LootMap.Museum) return;
        _nextGuard = now + 0.1f;
        foreach (var hit in Physics.OverlapBox(_altar + Vector3.up * 0.24f + Vector3.up * 0.6f,
                     new Vector3(1.35f, 1f, 1.35f), Quaternion.identity,
                     SemiFunc.LayerMaskGetPhysGrabObject(), QueryTriggerInteraction.Ignore))
        {
            var body = hit.GetComponentInParent<PhysGrabObject>();
            if (body != null && !body.dead)
                body.OverrideIndestructible(0.6f);
        }
    }

    /// <summary>
    /// Host tick. Acceptance, reward and recovery share the 0.25 s scan gate, and recovery also
    /// needs its own 6 s deadline. If the reward cannot spawn, the full mask retries it on the next
    /// scan.
    /// </summary>
    void TickHost()
    {
        var now = Time.time;
        if (!_finished) GuardAltar(now);
        if (now >= _nextScan && !_finished)
        {
            _nextScan = now + ScanSeconds;
            var before = _accepted;
            if (_map == LootMap.Museum) ScanPaintings(); else ScanOfferings();
            if (_accepted == (1 << Total) - 1) AwardReward();
            if (before != _accepted) Broadcast();
            if (now >= _nextRecovery)
            {
                _nextRecovery = now + 6f;
                if (RecoverOfferings()) Broadcast();
            }
        }
        // A late joiner must receive the current puzzle.
        if (now >= _nextSync || PhotonNetwork.InRoom && _players != PhotonNetwork.CurrentRoom.PlayerCount) Broadcast();
    }

    /// <summary>
    /// Marks a painting when any living, enabled player's point 1.1 m above the feet comes within
    /// 0.75 m (0.5625 squared) of a spot 12 cm in front of the frame, with no World collider
    /// between. Bits are only ever added.
    /// </summary>
    void ScanPaintings()
    {
        foreach (var player in GameDirector.instance.PlayerList)
        {
            if (player == null || player.deadSet || player.isDisabled) continue;
            var eye = player.transform.position + Vector3.up * 1.1f;
            for (var index = 0; index < _paintings.Count; index++)
            {
                if ((_accepted & 1 << index) != 0) continue;
                var paintingPose = _paintings[index];
                var gaze = paintingPose.Position + Quaternion.Euler(0f, paintingPose.Yaw, 0f)
                    * Vector3.forward * 0.12f;
                if ((gaze - eye).sqrMagnitude <= 0.5625f
                    && !Physics.Linecast(eye, gaze, World, QueryTriggerInteraction.Ignore)) _accepted |= 1 << index;
            }
        }
    }

    /// <summary>
    /// Counts valuables resting near the altar. An object must be released, alive, moving slower
    /// than about 0.8 m/s, centered within about 1.1 m, and visible from the altar center. On Manor
    /// only the key matching _variant sets bit 0. Elsewhere the item's position in the parts array
    /// is its bit, and unknown keys give -1 and are ignored.
    /// </summary>
    void ScanOfferings()
    {
        _nearAltar.Clear();
        var center = _altar + Vector3.up * 0.24f;
        foreach (var hit in Physics.OverlapBox(center + Vector3.up * 0.25f,
                     new Vector3(0.94f, 0.63f, 0.94f), Quaternion.identity,
                     SemiFunc.LayerMaskGetPhysGrabObject(), QueryTriggerInteraction.Ignore))
        {
            var body = hit.GetComponentInParent<PhysGrabObject>();
            if (body == null || body.grabbed || body.dead || body.rb == null
                || body.rb.linearVelocity.sqrMagnitude > 0.65f
                || (body.centerPoint - center).sqrMagnitude > 1.22f
                || Physics.Linecast(center, body.centerPoint, World, QueryTriggerInteraction.Ignore)
                || !body.TryGetComponent<ValuableArtInstance>(out var art) || _nearAltar.Contains(art))
                continue;
            _nearAltar.Add(art);
            var tag = _map == LootMap.Manor
                ? art.assetKey == RitualLoot.SkeletonKey(_variant) ? 0 : -1
                : Array.IndexOf(_map == LootMap.McJannek ? RitualLoot.PcParts : RitualLoot.ResortParts, art.assetKey);
            if (tag >= 0) _accepted |= 1 << tag;
        }
    }

    /// <summary>
    /// Checks offerings that still matter. On Manor that means only the correct key before
    /// acceptance; elsewhere it means offerings whose bit is unset. A destroyed one is respawned as
    /// a zero-value backup. A live one that is off the navmesh and inside no room volume is
    /// teleported back to its spot. Only respawns report a change, because they bring a new view id
    /// to broadcast.
    /// </summary>
    bool RecoverOfferings()
    {
        var changed = false;
        for (var index = 0; index < _offerings.Count; index++)
        {
            if (_map == LootMap.Manor ? index != _variant || _accepted != 0 : (_accepted & 1 << index) != 0) continue;
            var offering = _offerings[index];
            // Re-resolve a relayed view before deciding that the offering is gone.
            if (offering.Value == null && offering.ViewId > 0)
                offering.Value = PhotonView.Find(offering.ViewId)?.GetComponent<ValuableObject>();
            var value = offering.Value;
            var part = value != null ? value.physGrabObject : null;
            if (value == null || part == null || part.dead)
            { Spawn(offering, true); changed |= offering.Value != null; continue; }
            // Held items, items with no room check, and items within 0.5 m of the navmesh are left
            // where they are.
            if (part.grabbed || value.roomVolumeCheck == null
                || NavMesh.SamplePosition(part.transform.position, out _, 0.5f, NavMesh.AllAreas))
                continue;
            value.roomVolumeCheck.CheckSet();
            if (value.roomVolumeCheck.CurrentRooms.Count > 0) continue;
            // Hand it back to its floor spot and stop its motion.
            part.Teleport(OfferingPosition(offering.Floor, Quaternion.identity, part,
                0.14f), Quaternion.identity);
            if (part.rb != null)
            {
                part.rb.linearVelocity = Vector3.zero;
                part.rb.angularVelocity = Vector3.zero;
            }
        }
        return changed;
    }

    /// <summary>
    /// Spawns the map's reward 0.55 m above the altar and only then marks the ritual finished. If
    /// the altar area is blocked or the spawn fails, nothing changes and the next scan tries again.
    /// </summary>
    void AwardReward()
    {
        var name = RitualRewardRules.For(_map, _variant);
        var reward = InteractiveValuables.RitualPrefab(name);
        if (reward?.Prefab == null || !RewardFits(_altar)) return;
        var body = reward.Prefab.GetComponent<PhysGrabObject>();
        if (REPOLib.Modules.Valuables.SpawnValuable(reward,
                OfferingPosition(_altar, Quaternion.identity, body, 0.55f),
                Quaternion.identity) == null) return;
        _finished = true;
        Broadcast();
        Plugin.Log.LogInfo($"[Ritual] {_map} reward spawned: {name} (skeleton variant {_variant}).");
    }

    /// <summary>
    /// Tests a floor spot against variant 0's reward prefab. A box of its bounds plus a 4 cm
    /// margin, centered at the object's midpoint, must be empty. Rays at the four footprint corners
    /// must each find level ground within 0.18 m of the floor height.
    /// </summary>
    bool RewardFits(Vector3 floor)
    {
        var reward = InteractiveValuables.RitualPrefab(RitualRewardRules.For(_map, 0));
        var body = reward?.Prefab != null ? reward.Prefab.GetComponent<PhysGrabObject>() : null;
        if (body == null) return false;
        var rotation = Quaternion.identity;
        var position = OfferingPosition(floor, rotation, body, 0.55f) +
            Vector3.Scale(body.midPointOffset, body.transform.localScale);
        var half = body.boundingBox * 0.5f + Vector3.one * 0.04f;
        if (Physics.CheckBox(position, half, rotation, World, QueryTriggerInteraction.Ignore)) return false;
        foreach (var x in new[] { -1, 1 })
            foreach (var z in new[] { -1, 1 })
                if (!Physics.Raycast(floor + new Vector3(x * half.x, 0.3f,
                        z * half.z), Vector3.down, out var hit, 0.55f,
                        World, QueryTriggerInteraction.Ignore) || hit.normal.y < 0.94f
                    || Mathf.Abs(hit.point.y - floor.y) > 0.18f)
                    return false;
        return true;
    }

    /// <summary>
    /// Creates the visuals root that Reset later destroys. A client joining after completion gets
    /// the finished look immediately.
    /// </summary>
    void BuildVisuals()
    {
        _scene = new GameObject("IHM Map Ritual");
        _props = _scene.AddComponent<RitualProps>();
        _props.Build(_altar, _altarYaw, _map, _variant, Total, _paintings);
        if (_finished) _props.Refresh(_accepted, true);
    }

    /// <summary>
    /// Runs on every peer. The finish toast fires once per plan. The clue panel shows only within 4
    /// m of the altar (16 squared), with a clear line from the player to the altar and no menu
    /// open. It is created lazily and its rows are rebuilt only when the mask or language changes.
    /// </summary>
    void UpdateView()
    {
        _props.Refresh(_accepted, _finished);
        var player = PlayerAvatar.instance;
        if (player == null || player.deadSet || player.isDisabled) { _clue?.Hide(); return; }
        var ru = GameLanguage.Russian;
        if (_finished)
        {
            _clue?.Hide();
            if (!_announced)
                HudNotify.Toast((ru ? "Награда ритуала: " : "Ritual reward: ") + RitualRewardRules.Name(_map, _variant, ru), HudStyle.Good, 4f, "ihm.mapritual.done");
            _announced = true; return;
        }
        if ((player.transform.position - _altar).sqrMagnitude > 16f
            || Physics.Linecast(player.transform.position + Vector3.up,
                _altar + Vector3.up * 0.7f, World,
                QueryTriggerInteraction.Ignore)
            || LevelInfoHud.MenuOpen || SkillTreeScreen.IsOpen) { _clue?.Hide(); return; }
        if (_clue == null) _clue = new HudListPanel(HudKey, HudCorner.TopRight, 120, 470f);
        if (_shownMask != _accepted || _shownRussian != ru) SetClue(ru);
        _clue.Show();
    }

    /// <summary>
    /// Museum and Manor list no goal rows. The footer counts set bits below Total, so Manor reads
    /// 0/1 or 1/1.
    /// </summary>
    void SetClue(bool ru)
    {
        _shownMask = _accepted; _shownRussian = ru;
        _clue.Title = ru ? "ЗАГАДКА РИТУАЛА" : "RITUAL RIDDLE";
        var riddle = _map switch
        {
            LootMap.McJannek => ru
                ? new[] { "Шесть частей. Один разум.", "Соберите компьютер у куба." }
                : new[] { "Six parts. One mind.", "Assemble a computer at the cube." },
            LootMap.Museum => ru
                ? new[] { "Шесть рам хранят шесть тайн.", "Коснитесь картин с рунами." }
                : new[] { "Six frames hold six secrets.", "Touch the paintings with runes." },
            LootMap.Manor => ru
                ? new[] { "Из всех костей лишь одни помнит пол.", "Принесите скелет по меловому контуру." }
                : new[] { "The floor remembers only one set of bones.", "Bring the skeleton that fits the chalk outline." },
            _ => ru
                ? new[] { "Плата курорту за отдых вечный.", "Оставьте три дара у куба." }
                : new[] { "Pay the resort for an eternal stay.", "Leave three offerings at the cube." }
        };
        var goals = _map switch
        {
            LootMap.McJannek => ru
                ? new[] { "Монитор", "Системный блок", "Видеокарта", "Оперативная память", "Клавиатура", "Мышь" }
                : new[] { "Monitor", "PC tower", "Graphics card", "Memory", "Keyboard", "Mouse" },
            LootMap.Sunstone => ru
                ? new[] { "Золотой слиток", "Кварцевый череп", "Банный набор" }
                : new[] { "Gold ingot", "Quartz skull", "Bath set" },
            _ => Array.Empty<string>()
        };
        var rows = new List<HudListRow>();
        foreach (var hint in riddle) rows.Add(new HudListRow(hint, null, HudStyle.Info));
        for (var index = 0; index < goals.Length; index++)
            rows.Add(new HudListRow(goals[index], null,
                (_accepted & 1 << index) != 0 ? HudStyle.Good : HudStyle.Info));
        var done = 0;
        for (var index = 0; index < Total; index++) if ((_accepted & 1 << index) != 0) done++;
        _clue.Footer = $"{(ru ? "ЗАСЧИТАНО" : "COMPLETE")}  {done}/{Total}";
        _clue.SetRows(rows);
    }

    /// <summary>
    /// Pushes the sync deadline before the room check, so single-player does not retry every frame.
    /// Payload: level key; altar x, y, z, yaw; variant; mask; finished; five floats per painting
    /// (x, y, z, yaw, 1 or 0 for wall); three floats per offering floor; and view ids. It is sent
    /// reliably to other players only.
    /// </summary>
    void Broadcast()
    {
        _nextSync = Time.time + 5f;
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
        _players = PhotonNetwork.CurrentRoom.PlayerCount;
        var paintings = new float[_paintings.Count * 5];
        for (var index = 0; index < _paintings.Count; index++)
        {
            var painting = _paintings[index];
            paintings[index * 5] = painting.Position.x;
            paintings[index * 5 + 1] = painting.Position.y;
            paintings[index * 5 + 2] = painting.Position.z;
            paintings[index * 5 + 3] = painting.Yaw;
            paintings[index * 5 + 4] = painting.OnWall ? 1f : 0f;
        }
        var floors = new float[_offerings.Count * 3];
        var views = new int[_offerings.Count];
        for (var index = 0; index < _offerings.Count; index++)
        {
            var offering = _offerings[index];
            floors[index * 3] = offering.Floor.x;
            floors[index * 3 + 1] = offering.Floor.y;
            floors[index * 3 + 2] = offering.Floor.z;
            views[index] = offering.ViewId;
        }
        PhotonNetwork.RaiseEvent(EventCode,
            new object[] { LevelKey(), new[] { _altar.x, _altar.y, _altar.z, _altarYaw },
                _variant, _accepted, _finished, paintings, floors, views },
            new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
    }

    /// <summary>
    /// Rejects a packet unless every field matches the locally identified map. That means: same
    /// level key, 30 painting floats only on Museum, mask within the goal bits, a full mask when
    /// finished, 2 to 5 Manor offerings with an in-range variant (exact count and variant 0
    /// elsewhere), finite floats and non-negative view ids. For example, Sunstone's goal mask is 7,
    /// so a mask of 8 is dropped.
    /// </summary>
    internal static void Receive(EventData message)
    {
        var instance = _instance;
        if (instance == null || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated
            || message.CustomData is not object[] data || data.Length != 8
            || data[0] is not string key || key != LevelKey()
            || data[1] is not float[] altar || altar.Length != 4
            || data[2] is not int variant || variant < 0 || data[3] is not int accepted || accepted < 0
            || data[4] is not bool finished
            || data[5] is not float[] paintings || data[6] is not float[] floors
            || data[7] is not int[] views) return;
        var map = MapHere();
        if (map is LootMap.None or LootMap.Swiftbroom || paintings.Length != (map == LootMap.Museum ? 30 : 0)) return;
        var goal = (1 << GoalCount(map)) - 1;
        var length = views.Length;
        var manor = map == LootMap.Manor;
        var valid = manor
            ? length >= 2 && length <= 5 && variant < length
            : length == OfferingCount(map) && variant == 0;
        if ((accepted & ~goal) != 0 || finished && accepted != goal
            || !valid
            || floors.Length != length * 3) return;
        foreach (var value in altar) if (!NetworkPayload.Finite(value)) return;
        foreach (var value in paintings) if (!NetworkPayload.Finite(value)) return;
        foreach (var value in floors) if (!NetworkPayload.Finite(value)) return;
        foreach (var value in views) if (value < 0) return;

        // The plan is rebuilt only on the first packet for this level; later packets just update
        // view ids and progress. Setting _generator and _planned stops Update from resetting or
        // replanning it.
        if (instance._generator != LevelGenerator.Instance || instance._scene == null)
        {
            instance.Reset();
            instance._generator = LevelGenerator.Instance;
            instance._planned = true;
            instance._map = map;
            instance._variant = variant;
            instance._altar = new Vector3(altar[0], altar[1], altar[2]);
            instance._altarYaw = altar[3];
            for (var index = 0; index < paintings.Length; index += 5)
                instance._paintings.Add(new Painting(new Vector3(paintings[index], paintings[index + 1],
                    paintings[index + 2]), paintings[index + 3], paintings[index + 4] == 1f));
            // These names come only from the local map profile, never from a packet.
            for (var index = 0; index < length; index++)
            {
                var offset = index * 3;
                instance._offerings.Add(new Offering
                {
                    Prefab = InteractiveValuables.RitualPrefab(OfferingKey(map, index)),
                    Floor = new Vector3(floors[offset], floors[offset + 1], floors[offset + 2])
                });
            }
            instance.BuildVisuals();
        }
        // Ignores the view ids if the existing plan has a different offering count.
        if (instance._offerings.Count != length) return; // a shape mismatch cannot be repaired safely
        for (var index = 0; index < instance._offerings.Count; index++)
        {
            var offering = instance._offerings[index];
            // Clearing Value makes recovery look the object up again by its new view id.
            if (offering.ViewId != views[index]) { offering.ViewId = views[index]; offering.Value = null; }
        }
        instance._nextRecovery = Time.time + 2f;
        instance._accepted = accepted; instance._finished = finished;
    }

    /// <summary>
    /// Zeroes both values and marks them set, so the DollarValueSetLogic prefix returns at once for
    /// this object.
    /// </summary>
    static void SetBackupValue(ValuableObject value)
    {
        value.dollarValueOriginal = value.dollarValueCurrent = 0f;
        value.dollarValueSet = true;
    }

    /// <summary>
    /// Harmony prefix on ValuableObject.DollarValueSetLogic, applied only on the host or in
    /// single-player and only before a value is set. Backups get zero, and an existing override is
    /// kept. The cube and any reward prefab get 250000. Mice get 500–700 and keyboards 900–1300, in
    /// steps of 100, because the int Range upper bound is exclusive.
    /// </summary>
    [HarmonyPatch(typeof(ValuableObject), "DollarValueSetLogic")]
    static class RewardValue
    {
        [HarmonyPrefix]
        static void Prefix(ValuableObject __instance)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || __instance.dollarValueSet) return;
            if (__instance.photonView != null && __instance.photonView.InstantiationData is object[] data
                && data.Length == 1 && data[0] is string marker && marker == BackupMarker)
            { SetBackupValue(__instance); return; }
            if (__instance.dollarValueOverride != 0) return;
            if (__instance.name.StartsWith(CubePrefabName, StringComparison.Ordinal) || IsRewardName(__instance.name))
                __instance.dollarValueOverride = 250000;
            else if (__instance.name.StartsWith(MousePrefabName, StringComparison.Ordinal))
                __instance.dollarValueOverride = UnityEngine.Random.Range(5, 8) * 100;
            else if (__instance.name.StartsWith(KeyboardPrefabName, StringComparison.Ordinal))
                __instance.dollarValueOverride = UnityEngine.Random.Range(9, 14) * 100;
        }

        /// <summary>
        /// Ordinal prefix match, so instance names that add a suffix to the prefab name still
        /// count.
        /// </summary>
        private static bool IsRewardName(string name)
        {
            foreach (var key in RitualRewardRules.Keys)
                if (name.StartsWith(InteractiveValuables.PrefabName(key), StringComparison.Ordinal)) return true;
            return false;
        }
    }
}
