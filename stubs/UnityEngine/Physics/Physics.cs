// Stand-in for Unity's Physics (UnityEngine): geometric queries against the enabled colliders of active GameObjects.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        /// <summary>
        /// These sets only feed GetIgnoreCollision and GetIgnoreLayerCollision: the trigger report
        /// below never reads them, whereas Unity also drops trigger messages between layers set to
        /// ignore each other.
        /// </summary>
        private static readonly HashSet<(int, int)> IgnoredPairs = new HashSet<(int, int)>();
        private static readonly HashSet<(int, int)> IgnoredLayers = new HashSet<(int, int)>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        /// <summary>
        /// No query in this stub reads this; in Unity it decides whether raycasts hit the back
        /// faces of mesh triangles.
        /// </summary>
        public static bool queriesHitBackfaces { get; set; }
        public static bool autoSyncTransforms { get; set; }
        public static float defaultContactOffset { get; set; } = 0.01f;
        public static float bounceThreshold { get; set; } = 2f;
        public static float sleepThreshold { get; set; } = 0.005f;
        public static float defaultMaxAngularSpeed { get; set; } = 50f;
        public static int defaultSolverIterations { get; set; } = 6;
        public static int defaultSolverVelocityIterations { get; set; } = 1;

        // Transforms are read directly by every query, so there is nothing to flush.
        public static void SyncTransforms()
        {
        }

        private static List<Collider> Candidates(int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            bool hitTriggers = queryTriggerInteraction == QueryTriggerInteraction.Collide
                || (queryTriggerInteraction == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            var result = new List<Collider>();
            foreach (Collider collider in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (collider == null || !collider.enabled) continue;
                GameObject go = collider.gameObject;
                if (go == null || !go.activeInHierarchy) continue;
                if ((layerMask & (1 << go.layer)) == 0) continue;
                if (collider.isTrigger && !hitTriggers) continue;
                result.Add(collider);
            }
            return result;
        }

        private static RaycastHit[] RayHits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1E-12f) return hits.ToArray();
            Vector3 dir = direction.normalized;
            foreach (Collider collider in Candidates(layerMask, queryTriggerInteraction))
            {
                if (!collider.TryGetShape(out PhysicsShape shape)) continue;
                if (shape.Raycast(origin, dir, maxDistance, 0f, out float distance, out Vector3 normal))
                    hits.Add(new RaycastHit(collider, origin + dir * distance, normal, distance));
            }
            // Hits come back nearest first here, so RaycastAll is sorted and RaycastNonAlloc keeps
            // the nearest hits when results is too short; Unity leaves the order undefined.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }

        internal static RaycastHit[] SweepHits(PhysicsShape cast, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction, Rigidbody skipBody = null)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1E-12f) return hits.ToArray();
            Vector3 dir = direction.normalized;
            if (float.IsInfinity(maxDistance)) maxDistance = 1E+4f;
            foreach (Collider collider in Candidates(layerMask, queryTriggerInteraction))
            {
                if (skipBody != null && collider.attachedRigidbody == skipBody) continue;
                if (!collider.TryGetShape(out PhysicsShape shape)) continue;
                if (cast.Sweep(shape, dir, maxDistance, out float distance, out Vector3 point, out Vector3 normal))
                    hits.Add(new RaycastHit(collider, point, normal, distance));
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }

        private static Collider[] OverlapHits(PhysicsShape query, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var result = new List<Collider>();
            Bounds queryBounds = query.Bounds;
            foreach (Collider collider in Candidates(layerMask, queryTriggerInteraction))
            {
                if (!collider.TryGetShape(out PhysicsShape shape)) continue;
                if (!queryBounds.Intersects(shape.Bounds)) continue;
                if (PhysicsShape.Overlaps(query, shape)) result.Add(collider);
            }
            return result.ToArray();
        }

        // The physics step's trigger report: each trigger that a body's solid collider lies in is
        // sent to the body's scripts as OnTriggerStay, once per collider pair.
        internal static void SendTriggerStays()
        {
            var triggers = new List<(Collider, PhysicsShape)>();
            var solids = new List<(Collider, PhysicsShape)>();
            foreach (Collider collider in Candidates(AllLayers, QueryTriggerInteraction.Collide))
            {
                if (!collider.TryGetShape(out PhysicsShape shape)) continue;
                // A solid collider is paired only if it has an attached Rigidbody, so a trigger on
                // a body that passes over a collider without one sends nothing here, though Unity
                // reports such a pair.
                if (collider.isTrigger) triggers.Add((collider, shape));
                else if (collider.attachedRigidbody != null) solids.Add((collider, shape));
            }
            foreach ((Collider solid, PhysicsShape shape) in solids)
            {
                foreach ((Collider trigger, PhysicsShape zone) in triggers)
                {
                    if (trigger.attachedRigidbody == solid.attachedRigidbody || !shape.Bounds.Intersects(zone.Bounds)
                        || !PhysicsShape.Overlaps(shape, zone)) continue;
                    // Only the solid body's object gets the message, with the trigger as its
                    // argument; Unity also sends OnTriggerStay to the trigger's own object, with
                    // the solid collider as the argument.
                    StubHost.Send(solid.attachedRigidbody.gameObject, "OnTriggerStay", trigger);
                }
            }
        }

        private static bool First(RaycastHit[] hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.Length > 0 ? hits[0] : default;
            return hits.Length > 0;
        }

        private static int Copy<T>(T[] source, T[] results)
        {
            int count = Math.Min(source.Length, results.Length);
            Array.Copy(source, results, count);
            return count;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Length > 0;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RayHits(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Copy(RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Copy(RayHits(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(SweepHits(PhysicsShape.Sphere(origin, radius), direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static bool SphereCast(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCast(ray.origin, radius, ray.direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SweepHits(PhysicsShape.Sphere(origin, radius), direction, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCastAll(ray.origin, radius, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Copy(SphereCastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CapsuleCast(point1, point2, radius, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(SweepHits(PhysicsShape.Capsule(point1, point2, radius), direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SweepHits(PhysicsShape.Capsule(point1, point2, radius), direction, maxDistance, layerMask, queryTriggerInteraction);

        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, Quaternion orientation = default, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => BoxCast(center, halfExtents, direction, out _, orientation, maxDistance, layerMask, queryTriggerInteraction);

        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, out RaycastHit hitInfo, Quaternion orientation = default, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(BoxCastAll(center, halfExtents, direction, orientation, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static RaycastHit[] BoxCastAll(Vector3 center, Vector3 halfExtents, Vector3 direction, Quaternion orientation = default, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SweepHits(PhysicsShape.Box(center, halfExtents, Orientation(orientation)), direction, maxDistance, layerMask, queryTriggerInteraction);

        // A default(Quaternion) argument means no rotation, as in Unity.
        private static Quaternion Orientation(Quaternion q) => q.x == 0f && q.y == 0f && q.z == 0f && q.w == 0f ? Quaternion.identity : q;

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapHits(PhysicsShape.Sphere(position, radius), layerMask, queryTriggerInteraction);

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Copy(OverlapSphere(position, radius, layerMask, queryTriggerInteraction), results);

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapHits(PhysicsShape.Box(center, halfExtents, Orientation(orientation)), layerMask, queryTriggerInteraction);

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default, int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Copy(OverlapBox(center, halfExtents, orientation, mask, queryTriggerInteraction), results);

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapHits(PhysicsShape.Capsule(point0, point1, radius), layerMask, queryTriggerInteraction);

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Copy(OverlapCapsule(point0, point1, radius, layerMask, queryTriggerInteraction), results);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layermask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapBox(center, halfExtents, orientation, layermask, queryTriggerInteraction).Length > 0;

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapCapsule(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;

        public static Vector3 ClosestPoint(Vector3 point, Collider collider, Vector3 position, Quaternion rotation)
            => collider.TryGetShape(position, rotation, out PhysicsShape shape) ? shape.ClosestPoint(point) : point;

        // Depth is the shortest move of A along a sampled direction that parts the two shapes.
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            if (colliderA == null || colliderB == null) return false;
            if (!colliderA.TryGetShape(positionA, rotationA, out PhysicsShape a) || !colliderB.TryGetShape(positionB, rotationB, out PhysicsShape b)) return false;
            if (!PhysicsShape.Overlaps(a, b)) return false;
            // Unity returns the exact smallest separating move; here the result is only the
            // smallest over these 13 fixed directions and the 128 spread directions added below,
            // each tried both ways, so the depth can exceed the true one and the direction is
            // approximate.
            var candidates = new List<Vector3>
            {
                Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back,
                a.Rotation * Vector3.right, a.Rotation * Vector3.up, a.Rotation * Vector3.forward,
                b.Rotation * Vector3.right, b.Rotation * Vector3.up, b.Rotation * Vector3.forward,
                a.Center - b.Center,
            };
            const int samples = 128;
            for (int i = 0; i < samples; i++)
            {
                float y = 1f - 2f * (i + 0.5f) / samples;
                float r = Mathf.Sqrt(1f - y * y);
                float phi = i * 2.39996323f;
                candidates.Add(new Vector3(Mathf.Cos(phi) * r, y, Mathf.Sin(phi) * r));
            }
            float best = float.PositiveInfinity;
            foreach (Vector3 raw in candidates)
            {
                foreach (Vector3 n in new[] { raw, -raw })
                {
                    if (n.sqrMagnitude < 1E-8f) continue;
                    Vector3 unit = n.normalized;
                    float move = Vector3.Dot(b.Support(unit), unit) - Vector3.Dot(a.Support(-unit), unit);
                    if (move < best)
                    {
                        best = move;
                        direction = unit;
                    }
                }
            }
            if (best <= 0f)
            {
                direction = Vector3.zero;
                return false;
            }
            distance = best;
            return true;
        }

        private static (int, int) Pair(int a, int b) => a < b ? (a, b) : (b, a);

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            var key = Pair(collider1.GetInstanceID(), collider2.GetInstanceID());
            if (ignore) IgnoredPairs.Add(key);
            else IgnoredPairs.Remove(key);
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2)
            => IgnoredPairs.Contains(Pair(collider1.GetInstanceID(), collider2.GetInstanceID()));

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            var key = Pair(layer1, layer2);
            if (ignore) IgnoredLayers.Add(key);
            else IgnoredLayers.Remove(key);
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => IgnoredLayers.Contains(Pair(layer1, layer2));
    }
}
