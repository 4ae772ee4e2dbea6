using System;
using System.Collections.Generic;

namespace IncreaseHardMod.Drones
{
    /// <summary>
    /// Pure rules behind every Link route, kept free of Unity objects so they are
    /// testable without the game. LinkedCargoRoute supplies the NavMesh and rigidbody calls.
    /// </summary>
    internal static class LinkRouteRules
    {
        internal const float DetourAfter = 1.6f;
        internal const float ActiveSeconds = 300f;
        internal const float TowedDamageShare = 0.5f;

        /// <summary>Bots reachable from an attached Link, treating undirected link edges as travel.</summary>
        internal static HashSet<int> ConnectedCargo(IEnumerable<(int, int)> edges, IEnumerable<int> roots)
        {
            // Undirected adjacency, then a breadth-first walk from the roots.
            var adjacency = new Dictionary<int, List<int>>();
            foreach ((int a, int b) in edges)
            {
                // Id 0 means none and is ignored both in edges and in roots.
                if (a == 0 || b == 0) continue;
                if (!adjacency.TryGetValue(a, out var af)) adjacency[a] = af = new List<int>();
                if (!adjacency.TryGetValue(b, out var bf)) adjacency[b] = bf = new List<int>();
                af.Add(b); bf.Add(a);
            }
            var connected = new HashSet<int>();
            var queue = new Queue<int>();
            foreach (int root in roots)
            {
                // Duplicate roots are enqueued only once.
                if (root != 0 && connected.Add(root)) queue.Enqueue(root);
            }
            while (queue.Count > 0)
            {
                int item = queue.Dequeue();
                if (!adjacency.TryGetValue(item, out var next)) continue;
                foreach (int n in next)
                {
                    if (connected.Add(n)) queue.Enqueue(n);
                }
            }
            return connected;
        }

        internal static bool ShouldDetour(float stuckSeconds) { return stuckSeconds >= DetourAfter; }
        /// <summary>
        /// The rate is the share of 100 drained per second, so 100 drains over 2 × seconds; inputs
        /// below 1 count as 1, so 5 s gives 10 per second.
        /// </summary>
        internal static float DrainRate(float seconds) { return 100f / (Math.Max(1f, seconds) * 2f); }
        /// <summary>
        /// Only positive losses are halved; zero and gains pass through unchanged.
        /// </summary>
        internal static float TowedLoss(float loss) { return loss > 0f ? loss * TowedDamageShare : loss; }

        internal static void EdgeOffset(float gapX, float gapZ, float radius, out float x, out float z)
        {
            x = z = 0f;
            float gap = (float)Math.Sqrt(gapX * gapX + gapZ * gapZ);
            float size = Math.Min(radius, 0.6f);
            // Nothing is pushed once the gap reaches the size, capped at 0.6 m, or when the gap is
            // near zero and has no direction.
            if (gap >= size || gap < 0.0001f) return;
            // Pushes out along the gap until it reaches size: gap (0.3, 0) with radius 1 gives x =
            // 0.3.
            x = gapX / gap * (size - gap);
            z = gapZ / gap * (size - gap);
        }
    }
}
