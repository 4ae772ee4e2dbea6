using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace IncreaseHardMod.Upgrades;

/// <summary>
/// Puts extra copies of the shop's upgrade shelf into the shop, so more upgrades can be on sale at once.
///
/// 1. Find the piece of furniture that holds the most upgrade item volumes, and copy it without
///    its scripts and rigidbodies.
/// 2. Stand each copy near the source: on flat floor, with its back against a wall, overlapping
///    nothing and with room in front of it.
/// 3. Give each copy one upgrade item volume for every upgrade slot of the source.
///
/// The copies are made on the host. The host sends the name and position of the source and the
/// pose of each copy to the clients, which find their own instance of the source and copy it.
/// </summary>
internal sealed class UpgradeShelfRack : MonoBehaviour, IOnEventCallback
{
    /// <summary>
    /// Clients ignore any event with another code. Photon keeps codes from 200 upward for itself.
    /// </summary>
    internal const byte EventCode = 151;

    // At most this many racks are copied per shop.
    private const int MaxCopies = 4;

    // Three centimetres of air between the rack and the wall.
    private const float WallGap = 0.03f;

    // How far in front of the rack must be clear.
    private const float FrontClearance = 1.4f;

    private struct Copy
    {
        public string Source;    // name of the shelf that was copied
        public Vector3 SourcePos;
        public Vector3 Pos;
        public float Yaw;
        public GameObject? Built; // per player, see Update
    }

    private static readonly List<Copy> Copies = new();
    private static int _sentPlayers = -1;

    private void OnEnable() => PhotonNetwork.AddCallbackTarget(this);

    private void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);

    /// <summary>
    /// Builds the racks and returns the item volumes the upgrades should stand in.
    /// </summary>
    internal static List<ItemVolume> HostBuild(ShopManager shop, int wanted)
    {
        var volumes = new List<ItemVolume>();
        Copies.Clear();
        // -1 matches no player count. If Broadcast below cannot send, Update sends once the host
        // is in a room.
        _sentPlayers = -1;
        if (wanted <= 0 || shop == null)
            return volumes;

        if (!FindSourceShelf(shop, out var shelf, out var poses))
        {
            Plugin.Log.LogWarning("[Shop] No upgrade shelf found to copy for Upgrade Shelf; the extra upgrades use free slots only.");
            return volumes;
        }

        var local = LocalBounds(shelf);
        var back = BackAxis(shelf, local);

        // Each rack adds at most one volume per source slot. With 3 slots and wanted 7, the racks
        // get 3, 3 and 1; with 4 racks at most, 3 slots cap the total at 12.
        for (int rack = 0; rack < MaxCopies && volumes.Count < wanted; rack++)
        {
            if (!FindWallSpot(shelf, local, back, out var pos, out var yaw))
                break;

            // This is the class's own Instantiate below, which strips scripts and rigidbodies.
            var built = Instantiate(shelf, pos, yaw);
            if (built == null)
                break;

            Copies.Add(new Copy
            {
                Source = shelf.name,
                SourcePos = shelf.position,
                Pos = pos,
                Yaw = yaw,
                Built = built,
            });

            // One upgrade volume for each upgrade slot of the source, at the same pose on the copy.
            var rotation = Quaternion.Euler(0, yaw, 0);
            foreach (var entry in poses)
            {
                if (volumes.Count >= wanted)
                    break;
                var pad = new GameObject("IHM Upgrade Shelf Slot");
                pad.transform.SetPositionAndRotation(pos + rotation * entry.position, rotation * entry.rotation);
                // Keeps the world pose just set. The slot goes away with the copy.
                pad.transform.SetParent(built.transform, true);
                var volume = pad.AddComponent<ItemVolume>();
                volume.itemVolume = SemiFunc.itemVolume.upgrade;
                volume.itemSecretShopType = SemiFunc.itemSecretShopType.none;
                volumes.Add(volume);
            }
        }

        if (Copies.Count == 0)
            Plugin.Log.LogWarning("[Shop] No free wall for an extra upgrade shelf; the extra upgrades use free slots only.");
        else
            Plugin.Log.LogInfo($"[Shop] Upgrade Shelf: {Copies.Count} copy(ies) of '{shelf.name}' with {volumes.Count} slot(s).");

        Broadcast();
        return volumes;
    }

    /// <summary>
    /// The furniture holding the most upgrade volumes of the shop, with those volumes' poses
    /// relative to it.
    /// </summary>
    private static bool FindSourceShelf(ShopManager shop, [NotNullWhen(true)] out Transform? best, out List<Pose> poses)
    {
        best = null;
        poses = new List<Pose>();
        var byShelf = new Dictionary<Transform, List<Pose>>();
        foreach (var volume in shop.itemVolumes)
        {
            if (volume == null || volume.itemVolume != SemiFunc.itemVolume.upgrade)
                continue;
            var shelf = FurnitureAbove(volume.transform) ?? FurnitureUnder(volume.transform.position);
            if (shelf == null)
                continue;
            if (!byShelf.TryGetValue(shelf, out var list))
                byShelf[shelf] = list = new List<Pose>();
            // Poses are kept in the shelf's unscaled frame, so they can be reapplied at a copy's
            // position and yaw.
            list.Add(new Pose(Flat(shelf, volume.transform.position), Quaternion.Inverse(shelf.rotation) * volume.transform.rotation));
        }
        foreach (var pair in byShelf)
        {
            // Strictly greater, so a tie keeps the shelf already chosen.
            if (pair.Value.Count > poses.Count)
            {
                best = pair.Key;
                poses = pair.Value;
            }
        }
        return best != null;
    }

    /// <summary>1 for a piece of furniture, -1 for something too big to be one (a room), 0 otherwise.</summary>
    private static int Furniture(Transform t)
    {
        var bounds = WorldBounds(t);
        if (!bounds.HasValue)
            return 0;
        var size = bounds.Value.size;
        // Anything 4.5 m wide or deep, or 3.5 m tall, counts as a room. The -1 stops the walk up
        // the parents so a room is never taken as furniture.
        if (size.x >= 4.5f || size.z >= 4.5f || size.y >= 3.5f)
            return -1;
        // Rendered but without a collider is not furniture, and the walk goes on upward.
        return t.GetComponentInChildren<Collider>() != null ? 1 : 0;
    }

    /// <summary>The outermost piece of furniture among the parents of a slot.</summary>
    private static Transform? FurnitureAbove(Transform slot)
    {
        Transform? found = null;
        for (var parent = slot.parent; parent != null; parent = parent.parent)
        {
            int kind = Furniture(parent);
            if (kind < 0)
                break;
            if (kind > 0)
                found = parent;
        }
        return found;
    }

    /// <summary>The outermost piece of furniture right below a point (items that can be grabbed do not count).</summary>
    private static Transform? FurnitureUnder(Vector3 point)
    {
        // Starts 0.1 m above the slot and reaches 1 m down, so only a surface up to 0.9 m below it
        // counts.
        if (!Physics.Raycast(point + Vector3.up * 0.1f, Vector3.down, out var hit, 1f, -1, QueryTriggerInteraction.Ignore))
            return null;
        if (hit.collider.GetComponentInParent<PhysGrabObject>() != null)
            return null;
        Transform? found = null;
        for (var current = hit.collider.transform; current != null; current = current.parent)
        {
            int kind = Furniture(current);
            if (kind < 0)
                break;
            if (kind > 0)
                found = current;
        }
        return found;
    }

    /// <summary>
    /// Null when no enabled, non-particle renderer is found.
    /// </summary>
    private static Bounds? WorldBounds(Transform t)
    {
        Bounds? bounds = null;
        foreach (var renderer in t.GetComponentsInChildren<Renderer>())
        {
            if (!renderer.enabled || renderer is ParticleSystemRenderer)
                continue;
            if (!bounds.HasValue)
            {
                bounds = renderer.bounds;
            }
            else
            {
                // Bounds is a struct and Value returns a copy, so the box is grown locally and
                // stored back.
                var grown = bounds.Value;
                grown.Encapsulate(renderer.bounds);
                bounds = grown;
            }
        }
        return bounds;
    }

    /// <summary>A world point in the shelf's frame (rotation and position only).</summary>
    private static Vector3 Flat(Transform shelf, Vector3 world) =>
        Quaternion.Inverse(shelf.rotation) * (world - shelf.position);

    /// <summary>
    /// The shelf's renderer boxes in its own frame. Each world box's 8 corners are moved into that
    /// frame, so the result can be looser than the mesh. With no renderer the result is a zero box
    /// at the origin.
    /// </summary>
    private static Bounds LocalBounds(Transform shelf)
    {
        var bounds = new Bounds(Vector3.zero, Vector3.zero);
        bool started = false;
        foreach (var renderer in shelf.GetComponentsInChildren<Renderer>())
        {
            if (!renderer.enabled || renderer is ParticleSystemRenderer)
                continue;
            var world = renderer.bounds;
            // The low three bits of corner pick min or max per axis: 5 (binary 101) is max x, min
            // y, max z.
            for (int corner = 0; corner < 8; corner++)
            {
                var point = new Vector3(
                    (corner & 1) == 0 ? world.min.x : world.max.x,
                    (corner & 2) == 0 ? world.min.y : world.max.y,
                    (corner & 4) == 0 ? world.min.z : world.max.z);
                var flat = Flat(shelf, point);
                if (!started)
                {
                    bounds = new Bounds(flat, Vector3.zero);
                    started = true;
                }
                else
                {
                    bounds.Encapsulate(flat);
                }
            }
        }
        return bounds;
    }

    /// <summary>The shelf's local axis that points at the nearest wall (its back), or back if none is near.</summary>
    private static Vector3 BackAxis(Transform shelf, Bounds local)
    {
        var axes = new[] { Vector3.forward, Vector3.back, Vector3.right, Vector3.left };
        var center = shelf.position + shelf.rotation * local.center;
        int mask = SemiFunc.LayerMaskGetVisionObstruct();
        float nearest = float.MaxValue;
        var back = Vector3.back;
        foreach (var axis in axes)
        {
            var direction = shelf.rotation * axis;
            direction.y = 0f;
            direction.Normalize();
            // Half the shelf's size along this axis: extents (0.8, 1, 0.3) on forward give 0.3.
            // The ray starts 2 cm past that face so it does not hit the shelf itself.
            float reach = Mathf.Abs(Vector3.Dot(local.extents, new Vector3(Mathf.Abs(axis.x), 0f, Mathf.Abs(axis.z))));
            if (Physics.Raycast(center + direction * (reach + 0.02f), direction, out var hit, 1.5f, mask, QueryTriggerInteraction.Ignore) &&
                hit.distance < nearest)
            {
                nearest = hit.distance;
                back = axis;
            }
        }
        return back;
    }

    private static bool FindWallSpot(Transform source, Bounds local, Vector3 back, out Vector3 pos, out float yaw)
    {
        pos = default;
        yaw = 0f;
        int mask = SemiFunc.LayerMaskGetVisionObstruct();
        var origin = source.position;

        // Rings around the source and every level point outside the truck, nearest first.
        var candidates = new List<Vector3>();
        // Radii 1.5 to 12 in 0.75 steps give 15 rings of 16 points, 22.5 degrees apart: 240
        // candidates before the level points.
        for (float radius = 1.5f; radius <= 12f; radius += 0.75f)
        {
            for (int i = 0; i < 16; i++)
            {
                float angle = i * Mathf.PI / 8f;
                candidates.Add(origin + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius);
            }
        }
        var points = SemiFunc.LevelPointsGetAll();
        if (points != null)
        {
            foreach (var point in points)
                if (point != null && !point.Truck)
                    candidates.Add(point.transform.position);
        }
        candidates.Sort((a, b) => (a - origin).sqrMagnitude.CompareTo((b - origin).sqrMagnitude));

        float depth = Mathf.Abs(Vector3.Dot(local.extents, new Vector3(Mathf.Abs(back.x), 0f, Mathf.Abs(back.z))));
        // Shrunk by 4 cm per side, so touching the floor and wall the rack stands against does not
        // count as overlap.
        var halfSize = local.extents - new Vector3(0.04f, 0.04f, 0.04f);
        foreach (var candidate in candidates)
        {
            // Flat floor only.
            if (!Physics.Raycast(candidate + Vector3.up * 1.2f, Vector3.down, out var floor, 3f, mask, QueryTriggerInteraction.Ignore) ||
                Vector3.Angle(floor.normal, Vector3.up) > 8f)
                continue;

            var eye = floor.point + Vector3.up * 0.9f;
            for (int side = 0; side < 4; side++)
            {
                // A wall facing the spot in one of the source's four directions.
                var direction = Quaternion.Euler(0f, side * 90f + source.eulerAngles.y, 0f) * Vector3.forward;
                if (!Physics.Raycast(eye, direction, out var wall, 2.5f, mask, QueryTriggerInteraction.Ignore) ||
                    Vector3.Dot(wall.normal, -direction) < 0.85f)
                    continue;

                // Turns the source's back axis onto the wall direction, so the copy's back faces
                // the wall.
                float angle = Vector3.SignedAngle(back, direction, Vector3.up);
                var rotation = Quaternion.Euler(0f, angle, 0f);
                // Puts the back face WallGap from the wall. The horizontal bounds centre is
                // subtracted because the pivot need not sit in the middle.
                var spot = wall.point - direction * (depth + WallGap) - rotation * new Vector3(local.center.x, 0f, local.center.z);
                spot.y = floor.point.y - local.min.y;

                // Nothing may overlap the rack, and the space in front of it must be clear.
                var center = spot + rotation * local.center + Vector3.up * WallGap;
                if (Physics.CheckBox(center, halfSize, rotation, -1, QueryTriggerInteraction.Ignore))
                    continue;
                // Starts 5 cm past the front face at 0.9 m height, and must stay clear for
                // FrontClearance away from the wall.
                var front = center - direction * (depth + 0.05f);
                if (Physics.Raycast(new Vector3(front.x, floor.point.y + 0.9f, front.z), -direction, FrontClearance, mask, QueryTriggerInteraction.Ignore))
                    continue;

                pos = spot;
                yaw = angle;
                return true;
            }
        }
        return false;
    }

    /// <summary>A copy of the source as scenery only: no scripts and no physics bodies.</summary>
    private static GameObject Instantiate(Transform source, Vector3 pos, float yaw)
    {
        var copy = Object.Instantiate(source.gameObject, pos, Quaternion.Euler(0f, yaw, 0f));
        copy.name = "IHM Upgrade Shelf (" + source.name + ")";
        // A copy made without a parent takes only the source's local scale. The world scale keeps
        // it the same size as the source.
        copy.transform.localScale = source.lossyScale;
        var scripts = copy.GetComponentsInChildren<MonoBehaviour>(true);
        // Inactive children are included. An entry already destroyed compares equal to null and is
        // skipped.
        for (int i = scripts.Length - 1; i >= 0; i--)
        {
            if (scripts[i] != null)
                DestroyImmediate(scripts[i]);
        }
        foreach (var body in copy.GetComponentsInChildren<Rigidbody>(true))
            DestroyImmediate(body);
        // Lets physics queries see the new copy at once, so the next FindWallSpot box check treats
        // its place as taken instead of picking the same spot again.
        Physics.SyncTransforms();
        return copy;
    }

    private static Transform? FindSource(string name, Vector3 at)
    {
        // The nearest object with the source's name within half a metre, copies excluded.
        Transform? best = null;
        float distance = 0.5f;
        foreach (var transform in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
        {
            // Objects under a copy's root are skipped, since their names match the source's too.
            if (transform.name != name || transform.root.name.StartsWith("IHM Upgrade Shelf", System.StringComparison.Ordinal))
                continue;
            float d = Vector3.Distance(transform.position, at);
            if (d < distance)
            {
                distance = d;
                best = transform;
            }
        }
        return best;
    }

    private void Update()
    {
        if (Copies.Count == 0)
            return;

        bool host = SemiFunc.IsMasterClientOrSingleplayer();
        if (!SemiFunc.RunIsShop())
        {
            // Clients forget too, in case the host never sends another copy.
            if (host || Time.time - _receivedAt > 30f)
                Copies.Clear();
            return;
        }

        // Everyone else builds its own instances: a game object has to live in the scene of
        // every client individually.
        if (!host && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated)
        {
            for (int i = 0; i < Copies.Count; i++)
            {
                var copy = Copies[i];
                if (copy.Built != null)
                    continue;
                var source = FindSource(copy.Source, copy.SourcePos);
                if (source == null)
                    continue;
                // Copy is a struct, so the value read from the list is written back with the new
                // object. Without this the list keeps Built null and a new rack is built every
                // frame.
                Copies[i] = copy with { Built = Instantiate(source, copy.Pos, copy.Yaw) };
            }
        }

        // A player who joins afterwards gets the racks as well.
        if (host && PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.PlayerCount != _sentPlayers)
            Broadcast();
    }

    /// <summary>
    /// Set only on clients, when a list arrives.
    /// </summary>
    private static float _receivedAt;

    private static void Broadcast()
    {
        // Only the master client in a room sends. _sentPlayers changes only when a list actually
        // goes out.
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || Copies.Count == 0)
            return;
        _sentPlayers = PhotonNetwork.CurrentRoom.PlayerCount;

        var sources = new string[Copies.Count];
        // Seven floats per copy: source x, y, z, pose x, y, z, yaw. The third copy starts at index
        // 14.
        var floats = new float[Copies.Count * 7];
        for (int i = 0; i < Copies.Count; i++)
        {
            var copy = Copies[i];
            sources[i] = copy.Source;
            floats[i * 7] = copy.SourcePos.x;
            floats[i * 7 + 1] = copy.SourcePos.y;
            floats[i * 7 + 2] = copy.SourcePos.z;
            floats[i * 7 + 3] = copy.Pos.x;
            floats[i * 7 + 4] = copy.Pos.y;
            floats[i * 7 + 5] = copy.Pos.z;
            floats[i * 7 + 6] = copy.Yaw;
        }
        // Sent reliably to the others only; the host keeps its own list.
        PhotonNetwork.RaiseEvent(EventCode, new object[] { sources, floats },
            new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
    }

    public void OnEvent(EventData ev)
    {
        if (ev.Code != EventCode || PhotonNetwork.MasterClient == null || ev.Sender != PhotonNetwork.MasterClient.ActorNumber)
            return;
        // A wrong shape, more than MaxCopies names, or not exactly seven floats per name rejects
        // the whole event.
        if (ev.CustomData is not object[] data || data.Length != 2 || data[0] is not string[] sources || data[1] is not float[] floats ||
            sources.Length > MaxCopies || floats.Length != sources.Length * 7)
            return;
        // One non-finite value, or one above 100000, drops the whole list.
        foreach (float f in floats)
            if (float.IsNaN(f) || float.IsInfinity(f) || Mathf.Abs(f) > 100000f)
                return;
        foreach (var source in sources)
            if (string.IsNullOrEmpty(source) || source.Length > 128)
                return;

        // Same list again: keep the racks already built instead of building a second set.
        if (Copies.Count == sources.Length && Copies.TrueForAll(c => c.Built != null))
            return;

        // Racks from the previous list are destroyed before it is replaced.
        foreach (var copy in Copies)
            if (copy.Built != null)
                Destroy(copy.Built);
        Copies.Clear();
        for (int i = 0; i < sources.Length; i++)
            Copies.Add(new Copy
            {
                Source = sources[i],
                SourcePos = new Vector3(floats[i * 7], floats[i * 7 + 1], floats[i * 7 + 2]),
                Pos = new Vector3(floats[i * 7 + 3], floats[i * 7 + 4], floats[i * 7 + 5]),
                Yaw = floats[i * 7 + 6],
            });
        _receivedAt = Time.time;
    }
}
