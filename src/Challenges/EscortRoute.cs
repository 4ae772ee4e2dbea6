/*
 * Plans an escort route over the nav mesh: Plan shuffles level points, paths to each usable one
 * and passes the path corners to Build. Build densifies them into roughly one-metre steps and
 * turns them into hover points. Where a long detour wraps around a short gap, it asks Cross to
 * test a direct crossing by floor raycasts and splices in those wisp points instead. Plan keeps
 * the route with the highest score.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;
namespace IncreaseHardMod.Challenges;

internal static class EscortRoute
{
    /// <summary>
    /// A route waypoint and the radius stored with it: crossing points carry ShortcutRadius, walked
    /// points the caller's followRadius.
    /// </summary>
    internal readonly struct Point
    {
        internal readonly Vector3 Position;
        internal readonly float Radius;
        internal Point(Vector3 position, float radius) { Position = position; Radius = radius; }
    }

    internal const float ShortcutRadius = 3.2f;
    private const float Step = 0.25f;
    private const float MaxCross = 6.5f;
    private const float MaxGap = 1.9f;
    private const float MaxClimb = 0.95f;
    private const float MaxDrop = 2.2f;
    private const float Crawl = 0.72f;
    private const float Stand = 1.35f;

    private static readonly int Geometry = LayerMask.GetMask("Default");

    /// <summary>
    /// Returns false and leaves route untouched when no candidate gives a complete path within the
    /// length bounds. Otherwise route is replaced by the best one and home is the nav-mesh point it
    /// ends at. Only candidates that reach Build count toward the cap of 24, and a score of 5 or
    /// more ends the search early.
    /// </summary>
    internal static bool Plan(Vector3 start, List<LevelPoint> points, float minPath, float maxPath,
        float followRadius, List<Point> route, out Vector3 home, out int features)
    {
        home = default;
        features = -1;
        var shuffled = new List<LevelPoint>(points);
        // A Fisher–Yates shuffle, so the strict greater-than tie rule and the early stop do not
        // always favour the same points.
        for (var i = shuffled.Count - 1; i > 0; i--)
        {
            var j = Random.Range(0, i + 1);
            (shuffled[i], shuffled[j]) = (shuffled[j], shuffled[i]);
        }
        var path = new NavMeshPath();
        var best = new List<Point>();
        var tried = 0;
        foreach (var candidate in shuffled)
        {
            if (candidate == null || candidate.Truck || candidate.inStartRoom)
                continue;
            if (!NavMesh.SamplePosition(candidate.transform.position, out var goal, 2f, NavMesh.AllAreas))
                continue;
            if (!NavMesh.CalculatePath(start, goal.position, NavMesh.AllAreas, path) || path.status != NavMeshPathStatus.PathComplete)
                continue;
            var length = 0f;
            for (var i = 1; i < path.corners.Length; i++)
                length += Vector3.Distance(path.corners[i - 1], path.corners[i]);
            // The upper bound gets 15% slack: with maxPath 40, paths up to 46 pass.
            if (length < minPath || length > maxPath * 1.15f)
                continue;
            var route_ = new List<Point>();
            var f = Build(path.corners, followRadius, route_);
            if (f > features)
            {
                features = f;
                home = goal.position;
                best = route_;
            }
            if (++tried >= 24)
                break;
            if (features >= 5)
                break;
        }
        if (features < 0)
            return false;
        route.Clear();
        route.AddRange(best);
        return true;
    }

    private static int Build(Vector3[] corners, float followRadius, List<Point> route)
    {
        // Densify so a crossing fit is also checked away from the nav corners.
        var fine = new List<Vector3>();
        for (var i = 1; i < corners.Length; i++)
        {
            var segment = Vector3.Distance(corners[i - 1], corners[i]);
            // A 2.3 m segment gives three pieces about 0.77 m apart, and a zero-length one still
            // gives one.
            var pieces = Mathf.Max(1, Mathf.CeilToInt(segment));
            for (var p = 0; p < pieces; p++)
                fine.Add(Vector3.Lerp(corners[i - 1], corners[i], p / (float)pieces));
        }
        fine.Add(corners[corners.Length - 1]);
        var cumulative = new float[fine.Count];
        for (var i = 1; i < fine.Count; i++)
            cumulative[i] = cumulative[i - 1] + Vector3.Distance(fine[i - 1], fine[i]);

        int score = 0;
        route.Add(new Point(Hover(fine[0]), followRadius));
        var at = 0;
        while (at < fine.Count - 1)
        {
            var best = -1;
            // Scans from the farthest point (up to 40 ahead) back toward fine[at], so the longest valid
            // crossing wins. A crossing must skip at least three fine points.
            for (var j = Mathf.Min(fine.Count - 1, at + 40); j > at + 2; j--)
            {
                var span = Flat(fine[j] - fine[at]).magnitude;
                // Worth nothing once the walk is barely longer than the straight line.
                if (span > MaxCross)
                    continue;
                // Example: a 4 m span is only taken if the walk between the two points is at least
                // 4 × 2.2 + 2 = 10.8 m.
                if (cumulative[j] - cumulative[at] < span * 2.2f + 2f)
                    continue;
                if (!Cross(fine[at], fine[j], out var wisp))
                    continue;
                best = j;
                foreach (var point in wisp)
                    route.Add(new Point(point, ShortcutRadius));
                break;
            }
            if (best >= 0)
            {
                // A crossing scores 3 and skips the walk it replaces. Each walked step scores one
                // for a height change over 0.45 m and one for headroom below Stand.
                score += 3;
                at = best;
                continue;
            }
            at++;
            var prev = fine[at - 1];
            var cur = fine[at];
            if (Mathf.Abs(cur.y - prev.y) > 0.45f)
                score++;
            if (Headroom(cur) < Stand)
                score++;
            route.Add(new Point(Hover(cur), followRadius));
        }
        return score;
    }

    // Wisp points across a short hole, each seated on the floor with at most a small climb and
    // enough headroom, where the far side lands level with the end. False when no clean crossing
    // exists or when it needs no jump, climb or crouch.
    private static bool Cross(Vector3 a, Vector3 b, out List<Vector3> wisp)
    {
        wisp = new List<Vector3>();
        var delta = Flat(b - a);
        var horizontal = delta.magnitude;
        if (horizontal < 0.5f)
            return false;
        var dir = delta / horizontal;
        float y = a.y, gap = 0f;
        var climb = false;
        // With a 2 m span this samples t = 0.25 to 2.0, eight points; the 0.01 slack lets the last
        // sample land on b.
        for (float t = Step; t <= horizontal + 0.01f; t += Step)
        {
            var point = a + dir * Mathf.Min(t, horizontal);
            // The ray starts 1.25 m above the current floor and reaches 2.2 m below it, matching
            // MaxClimb and MaxDrop. Misses and steep hits (normal.y below 0.7) count as hole.
            if (!Physics.Raycast(new Vector3(point.x, y + MaxClimb + 0.3f, point.z), Vector3.down,
                out var hit, 3.45f, Geometry, QueryTriggerInteraction.Ignore) || hit.normal.y < 0.7f)
            {
                gap += Step;
                if (gap > MaxGap)
                    return false;
                continue;
            }
            if (gap > 0f)
            {
                climb = true;
                gap = 0f;
            }
            var rise = hit.point.y - y;
            if (rise > MaxClimb)
                return false;
            if (rise > 0.4f || rise < -0.8f)
                climb = true;
            y = hit.point.y;
            var head = Headroom(hit.point);
            if (head < Crawl)
                return false;
            if (head < Stand)
                climb = true;
            if (Physics.CheckSphere(hit.point + Vector3.up * 0.36f, 0.2f, Geometry, QueryTriggerInteraction.Ignore))
                return false;
            wisp.Add(new Vector3(hit.point.x, hit.point.y + Mathf.Min(1.2f, Mathf.Max(0.35f, head - 0.35f)), hit.point.z));
        }
        // Ending over a hole, or more than 0.5 m off b's height, rejects the crossing even when
        // every sample passed.
        if (gap > 0f || Mathf.Abs(y - b.y) > 0.5f)
            return false;
        return climb;
    }

    private static float Headroom(Vector3 floor)
    {
        // No ceiling within 3 m reads as 3. The ray starts 5 cm up, and that offset is added back
        // so the result is measured from the floor.
        if (!Physics.Raycast(floor + Vector3.up * 0.05f, Vector3.up, out var hit, 3f, Geometry, QueryTriggerInteraction.Ignore))
            return 3f;
        return hit.distance + 0.05f;
    }

    private static Vector3 Hover(Vector3 floor)
    {
        // Floats 0.35 m under the ceiling, clamped to 0.35–1.2 m above the floor: headroom 3 gives
        // 1.2, and headroom 1 gives 0.65.
        return floor + Vector3.up * Mathf.Min(1.2f, Mathf.Max(0.35f, Headroom(floor) - 0.35f));
    }

    private static Vector3 Flat(Vector3 v) => new(v.x, 0f, v.z);
}
