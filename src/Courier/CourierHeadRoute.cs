/*
 * Draws a guide line along the navmesh from the local player to a dead player's head, and redraws
 * it as both move. Its static helpers find a navmesh path, measure it, and find where it moves
 * from one room volume to another, either to limit how many rooms it crosses or to find its first
 * doorway. Show starts the line for 25 seconds, and Update ends it early when the player or the
 * head stops qualifying.
 */
using System;
using System.Linq;
using IncreaseHardMod.Monsters;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace IncreaseHardMod.Courier
{
    internal sealed class CourierHeadRoute : MonoBehaviour
    {
        internal const int MaxRooms = 3;
        internal const int MaxCorners = 512;
        /// <summary>
        /// One shared overlap buffer for RoomAt. Each slot is cleared after it is read.
        /// </summary>
        private static readonly Collider[] RoomHits = new Collider[32];
        private Material _material;
        private PlayerDeathHead _head;
        private LineRenderer _line;
        private float _until;
        private float _repathAt;

        /// <summary>
        /// True for a head that is set up and triggered, whose owner is disabled and whose grab
        /// object is still alive.
        /// </summary>
        internal static bool Active(PlayerDeathHead head) =>
            head != null && head.isActiveAndEnabled && head.setup && head.triggered &&
            head.playerAvatar != null && head.playerAvatar.isDisabled &&
            head.physGrabObject != null && !head.physGrabObject.dead;

        /// <summary>
        /// Snaps both ends to the navmesh within 1.6 units. It returns the corners only for a
        /// complete path, and null when either end cannot be snapped or the path is partial.
        /// </summary>
        internal static Vector3[] Path(Vector3 from, Vector3 to)
        {
            if (!NavMesh.SamplePosition(from, out var start, 1.6f, NavMesh.AllAreas) ||
                !NavMesh.SamplePosition(to, out var end, 1.6f, NavMesh.AllAreas))
                return null;
            var nav = new NavMeshPath();
            return NavMesh.CalculatePath(start.position, end.position, NavMesh.AllAreas, nav) &&
                nav.status == NavMeshPathStatus.PathComplete ? nav.corners : null;
        }

        /// <summary>
        /// Sums the straight segments between corners, so a path with fewer than two corners
        /// measures 0.
        /// </summary>
        internal static float Length(Vector3[] path)
        {
            float sum = 0f;
            for (int i = 1; i < path.Length; i++) sum += Vector3.Distance(path[i - 1], path[i]);
            return sum;
        }

        // Путь с более чем MaxRooms переходами между объёмами комнат считается недостижимым.
        internal static bool WithinRoomLimit(Vector3[] path)
        {
            // Both ends must lie inside a room volume. Samples with no volume neither count nor
            // change the current room.
            if (path == null || path.Length == 0) return false;
            int mask = LayerMask.GetMask("RoomVolume");
            var room = RoomAt(path[0], mask, null);
            if (room == null || RoomAt(path[path.Length - 1], mask, null) == null) return false;
            int crossings = 0;
            for (int i = 1; i < path.Length; i++)
            {
                // Samples at most 0.35 apart. For example, a 1-unit segment gives 3 samples, at
                // 1/3, 2/3 and the end.
                int parts = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(path[i - 1], path[i]) / 0.35f));
                for (int p = 1; p <= parts; p++)
                {
                    var now = RoomAt(Vector3.Lerp(path[i - 1], path[i], p / (float)parts), mask, room);
                    if (now == null || now == room) continue;
                    // Going back into a room already visited counts as another crossing. The
                    // fourth change fails the path.
                    if (++crossings > MaxRooms) return false;
                    room = now;
                }
            }
            return true;
        }

        // Первый переход пути в другой объём комнаты.
        internal static bool FirstDoorway(Vector3[] path, out Vector3 door, out Vector3 heading, out float along)
        {
            // along is the path distance from the start to the first sample in a different room.
            // heading is that segment's direction flattened to the floor, and it is not
            // normalized.
            door = heading = Vector3.zero;
            along = 0f;
            if (path == null || path.Length < 2) return false;
            int mask = LayerMask.GetMask("RoomVolume");
            var room = RoomAt(path[0], mask, null);
            if (room == null) return false;
            for (int i = 1; i < path.Length; i++)
            {
                var step = path[i] - path[i - 1];
                float distance = step.magnitude;
                int parts = Mathf.Max(1, Mathf.CeilToInt(distance / 0.35f));
                for (int p = 1; p <= parts; p++)
                {
                    var point = Vector3.Lerp(path[i - 1], path[i], p / (float)parts);
                    var now = RoomAt(point, mask, room);
                    if (now == null || now == room) continue;
                    door = point;
                    heading = path[i] - path[i - 1];
                    heading.y = 0f;
                    // Example: a first segment of 2 units with no change adds 2, then a 1-unit
                    // segment that changes room at sample 2 of 3 adds 0.67, for 2.67.
                    along += distance * p / parts;
                    // Fails when the crossing segment is close to vertical, because then there is
                    // no usable heading.
                    return heading.sqrMagnitude > 0.0001f;
                }
                along += distance;
            }
            return false;
        }

        /// <summary>
        /// Tests a tiny sphere 0.25 above the point. Overlapping volumes are ranked first by
        /// priorityVolume, then by higher priority.
        /// </summary>
        private static RoomVolume RoomAt(Vector3 point, int mask, RoomVolume previous)
        {
            int found = Physics.OverlapSphereNonAlloc(point + Vector3.up * 0.25f, 0.06f, RoomHits,
                mask, QueryTriggerInteraction.Collide);
            RoomVolume best = null;
            for (int i = 0; i < found; i++)
            {
                var volume = RoomHits[i].GetComponentInParent<RoomVolume>();
                RoomHits[i] = null;
                if (volume == null) continue;
                if (best == null || (volume.priorityVolume && !best.priorityVolume) ||
                    (volume.priorityVolume == best.priorityVolume && (volume.priority > best.priority ||
                    (volume.priority == best.priority && volume == previous))))
                    best = volume;
            }
            return best;
        }

        internal void Show(int headView, Vector3[] path)
        {
            var head = PhotonView.Find(headView);
            // A missing head leaves the first path drawn as it is until the 25-second timeout.
            _head = head != null ? head.GetComponent<PlayerDeathHead>() : null;
            _until = Time.time + 25f;
            _repathAt = Time.time + 0.75f;
            Draw(path);
        }

        internal void Clear()
        {
            // _until of 0 marks the route as idle, and Update checks for it first.
            _until = 0f;
            _head = null;
            if (_line != null) _line.enabled = false;
        }

        private void Update()
        {
            if (_until == 0f) return;
            var avatar = PlayerAvatar.instance;
            if (Time.time >= _until || avatar == null || avatar.isDisabled ||
                (_head != null && !Active(_head)))
            {
                Clear();
                return;
            }
            // Repaths every 0.75 s toward the head's midpoint. If the new path fails, the old line
            // stays.
            if (_head == null || Time.time < _repathAt) return;
            _repathAt = Time.time + 0.75f;
            var path = Path(avatar.transform.position, _head.physGrabObject.midPoint);
            if (path != null) Draw(path);
        }

        private void Draw(Vector3[] path)
        {
            if (_line == null)
            {
                // The line material and renderer are made on first use. If neither shader exists,
                // nothing is drawn.
                var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
                if (shader == null) return;
                _material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
                _line = gameObject.AddComponent<LineRenderer>();
                _line.sharedMaterial = _material;
                _line.widthMultiplier = 0.11f;
                _line.numCornerVertices = 3;
                _line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _line.receiveShadows = false;
                _line.startColor = new Color(0.35f, 0.94f, 1f, 0.7f);
                _line.endColor = new Color(0.35f, 0.94f, 1f, 1f);
            }
            // At least two positions are needed. A single-corner path gets a short vertical stub
            // from 0.12 to 0.55 above that point so it stays visible.
            _line.positionCount = Math.Max(2, path.Length);
            for (int i = 0; i < path.Length; i++)
                _line.SetPosition(i, path[i] + Vector3.up * 0.12f);
            if (path.Length == 1)
                _line.SetPosition(1, path[0] + Vector3.up * 0.55f);
            // An empty path hides the line.
            _line.enabled = path.Length > 0;
        }

        private void OnDestroy()
        {
            // Only the material is destroyed by hand, since the LineRenderer is a component on
            // this GameObject.
            if (_material != null) Destroy(_material);
        }
    }
}
