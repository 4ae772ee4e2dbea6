/*
 * Steers a cargo rigidbody toward a goal along the NavMesh, one Tick per frame for the same cargo.
 * Passing different, invalid or held cargo resets state through Clear. Each tick sizes the cargo
 * from its colliders and finds its NavMesh position. It refreshes the path on a timer, aims at the
 * next corner moved off the mesh edge and sidesteps when progress stalls. It then cancels any
 * velocity that would leave the mesh or hit a solid obstacle. A Harmony prefix cuts value lost
 * when a protected valuable breaks on the host.
 */
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.AI;

namespace IncreaseHardMod.Drones;

// Host-created wire between a carried crew member and a cargo item, cart or valuable.
// The owner only moves between those objects. Cargo itself chooses a sealed NavMesh
// route, so a Link Drone does not walk through walls merely to pull cargo to it.
internal sealed class LinkedCargoRoute
{
    readonly NavMeshPath _path = new NavMeshPath();
    Vector3[] _corners;
    /// <summary>
    /// Index of the next corner to steer at; reset to 1 because corner 0 is the path's start point.
    /// </summary>
    int _corner;
    /// <summary>
    /// Seconds until the next path refresh; set to zero to force a refresh on the next tick.
    /// </summary>
    float _repath;
    Vector3 _safe;
    bool _hasSafe;
    Collider[] _colliders;
    float _stuck;
    /// <summary>
    /// Closest NavMesh distance to the goal reached so far; _stuck counts time without beating it
    /// by 0.25.
    /// </summary>
    float _bestDistance;
    /// <summary>
    /// Count of detours so far; its parity alternates the sidestep side.
    /// </summary>
    int _detour;

    internal PhysGrabObject Cargo { get; private set; }
    internal bool Blocked { get; private set; }
    internal Vector3[] Corners => _corners;

    internal void Clear()
    {
        Cargo = null;
        _corners = null;
        _hasSafe = false;
        Blocked = false;
        _stuck = 0f;
        _detour = 0;
        // MaxValue makes the first measured distance count as progress.
        _bestDistance = float.MaxValue;
    }

    internal void Tick(PhysGrabObject cargo, Vector3 goal, float dt,
                       PlayerAvatar operatorPlayer = null)
    {
        // Held, kinematic, dead or missing cargo drops the route, so steering never fights a
        // player's grab.
        if (cargo == null || cargo.rb == null || cargo.rb.isKinematic ||
            cargo.dead || cargo.grabbed)
        {
            Clear();
            return;
        }

        if (Cargo != cargo)
        {
            Clear();
            Cargo = cargo;
            _repath = 0f;
            // Colliders are cached once per cargo, not gathered every tick.
            _colliders = cargo.GetComponentsInChildren<Collider>();
        }

        var body = cargo.rb;
        // Starting from a 0.1 box at the centre of mass keeps the bounds valid even when no usable
        // collider exists.
        var bounds = new Bounds(body.worldCenterOfMass, Vector3.one * 0.1f);
        foreach (var collider in _colliders)
            if (collider != null && collider.enabled && !collider.isTrigger)
                bounds.Encapsulate(collider.bounds);

        var half = Mathf.Max(0.1f, bounds.extents.y);
        var cargoPos = body.worldCenterOfMass;
        // With half = 0.4, the cargo counts as on the mesh only if a NavMesh point lies within
        // 1.25 overall and vertically.
        var onNavMesh = NavMesh.SamplePosition(cargoPos, out var cargoNav, half + 0.85f, NavMesh.AllAreas) &&
            Mathf.Abs(cargoPos.y - cargoNav.position.y) < half + 0.85f;

        cargo.OverrideZeroGravity(0.2f);
        body.WakeUp();

        if (!onNavMesh)
        {
            // Off the NavMesh: stop, and drift back to the last safe point if it is close.
            Blocked = true;
            _corners = null;
            body.linearVelocity = Vector3.zero;
            // Drift speed is five times the gap, capped at 2; a gap of 0.3 gives 1.5, and a gap of
            // 1 gives 2.
            if (_hasSafe && Vector3.Distance(cargoPos, _safe) < 2f)
            {
                var back = _safe - cargoPos;
                if (!Obstructed(body, back.normalized, back.magnitude))
                    body.linearVelocity = Vector3.ClampMagnitude(back * 5f, 2f);
            }
            return;
        }

        var safePoint = cargoNav.position + Vector3.up * (half + 0.15f);
        _safe = safePoint;
        _hasSafe = true;
        _repath -= dt;
        if (_repath <= 0f)
        {
            // Paths refresh at most every 0.4 s unless something zeroes _repath. Only complete
            // paths to a goal within 1.5 of the NavMesh are kept; anything else leaves _corners
            // null, which reads as Blocked.
            _repath = 0.4f;
            _corners = null;
            _corner = 1;
            if (NavMesh.SamplePosition(goal, out var goalNav, 1.5f, NavMesh.AllAreas) &&
                Mathf.Abs(goalNav.position.y - goal.y) < 1.5f &&
                NavMesh.CalculatePath(cargoNav.position, goalNav.position, NavMesh.AllAreas, _path) &&
                _path.status == NavMeshPathStatus.PathComplete)
            {
                _corners = _path.corners;
            }
        }
        Blocked = _corners == null;
        var target = safePoint;
        var radius = Mathf.Max(bounds.extents.x, bounds.extents.z);
        var distance = Vector3.Distance(cargoNav.position, goal);
        // Without a path, or within 1.5 of the goal, the target stays the safe point above the
        // cargo, so it holds still.
        if (_corners != null && _corners.Length > 1 && distance > 1.5f)
        {
            // Skips corners already within 0.35, but never past the last one.
            while (_corner < _corners.Length - 1 &&
                Vector3.Distance(cargoNav.position, _corners[_corner]) < 0.35f)
            {
                _corner++;
            }
            target = AwayFromEdge(_corners[_corner], radius) + Vector3.up * (half + 0.15f);
        }

        // With a best distance of 5.0, a distance of 4.8 is not progress because it must drop
        // below 4.75. Stall time only builds while farther than 1.5 from the goal.
        if (distance < _bestDistance - 0.25f)
        {
            _bestDistance = distance;
            _stuck = 0f;
        }
        else if (distance > 1.5f)
        {
            _stuck += dt;
        }

        if (LinkRouteRules.ShouldDetour(_stuck))
        {
            // Stuck for too long: sidestep to a reachable NavMesh point,
            // alternating the side on each attempt.
            _stuck = 0f;
            _bestDistance = distance;
            _repath = 0f;
            _detour++;
            var away = target - cargoPos;
            away.y = 0f;
            // The sidestep is perpendicular to the flat heading; odd detour counts use the
            // negative side and even ones the positive. It is used only if a NavMesh point lies
            // nearby and the straight NavMesh line to it is clear.
            var side = Vector3.Cross(Vector3.up,
                away.sqrMagnitude > 0.001f ? away.normalized : body.transform.forward) *
                ((_detour & 1) == 0 ? 1f : -1f);
            if (NavMesh.SamplePosition(cargoNav.position + side * Mathf.Max(0.6f, radius),
                                       out var alt, 0.5f, NavMesh.AllAreas) &&
                !NavMesh.Raycast(cargoNav.position, alt.position, out _, NavMesh.AllAreas))
            {
                target = alt.position + Vector3.up * (half + 0.15f);
            }
        }

        var offset = target - cargoPos;
        var towSpeed = Skills.PerkRules.LinkSpeed(Skills.SkillEffects.Level(operatorPlayer, "IHM_ST_LinkOperator"));
        // An offset of 2 m at towSpeed 1 gives 8 m/s, clamped to 3.5.
        var velocity = Vector3.ClampMagnitude(offset * 4f * towSpeed, 3.5f * towSpeed);

        // Stop horizontal motion if the next step leaves the NavMesh or crosses one of its edges.
        if (!NavMesh.SamplePosition(cargoPos + velocity * Mathf.Max(dt, 0.12f) - Vector3.up * (half + 0.15f),
                                    out var ahead, 0.3f, NavMesh.AllAreas) ||
            NavMesh.Raycast(cargoNav.position, ahead.position, out _, NavMesh.AllAreas))
        {
            velocity.x = velocity.z = 0f;
            Blocked = true;
            _repath = 0f;
        }
        // Sweeps one tick of travel plus a 0.08 margin; when something blocks, only upward motion
        // is kept.
        if (velocity.sqrMagnitude > 0.001f &&
            Obstructed(body, velocity.normalized, velocity.magnitude * dt + 0.08f))
        {
            velocity.x = velocity.z = 0f;
            velocity.y = Mathf.Max(0f, velocity.y);
            Blocked = true;
            _repath = 0f;
        }

        // Eases toward the target at 20 units per second, so a 0.02 s tick changes velocity by at
        // most 0.4. Spin is damped by 20% each tick.
        body.linearVelocity = Vector3.MoveTowards(body.linearVelocity, velocity, 20f * dt);
        body.angularVelocity *= 0.8f;
    }

    static Vector3 AwayFromEdge(Vector3 corner, float radius)
    {
        // Pushes the corner away from its nearest NavMesh edge by an amount set by
        // LinkRouteRules.EdgeOffset. The shifted point is used only if it snaps back onto the mesh
        // within 0.3 and the straight NavMesh line to it is clear; otherwise the corner is used
        // unchanged.
        if (!NavMesh.FindClosestEdge(corner, out var edge, NavMesh.AllAreas)) return corner;
        LinkRouteRules.EdgeOffset(corner.x - edge.position.x, corner.z - edge.position.z,
            radius, out var x, out var z);
        var shifted = corner + new Vector3(x, 0f, z);
        return NavMesh.SamplePosition(shifted, out var sampled, 0.3f, NavMesh.AllAreas) &&
            !NavMesh.Raycast(corner, sampled.position, out _, NavMesh.AllAreas)
                ? sampled.position
                : corner;
    }

    /// <summary>
    /// Used in place of a sweep when the distance is not positive.
    /// </summary>
    static readonly RaycastHit[] NoHits = new RaycastHit[0];
    static bool Obstructed(Rigidbody body, Vector3 direction, float distance)
    {
        foreach (var hit in distance > 0f
                     ? body.SweepTestAll(direction, distance, QueryTriggerInteraction.Ignore)
                     : NoHits)
        {
            var other = hit.collider;
            // The cargo's own colliders, drones, players, tumbling players and held objects never
            // count as obstacles; any other hit does.
            if (other == null || other.attachedRigidbody == body) continue;
            if (other.GetComponentInParent<ItemDrone>() != null ||
                other.GetComponentInParent<PlayerAvatar>() != null ||
                other.GetComponentInParent<PlayerTumble>() != null) continue;
            var phys = other.GetComponentInParent<PhysGrabObject>();
            if (phys != null && phys.grabbed) continue;
            return true;
        }
        return false;
    }

    // On the host, a valuable protected by a link loses less value when it breaks.
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "Break")]
    static class CargoDamage
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        static void Prefix(PhysGrabObjectImpactDetector __instance, ref float valueLost)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() ||
                !__instance.isValuable || valueLost <= 0f ||
                __instance.physGrabObject == null ||
                !LinkManager.Protects(__instance.physGrabObject)) return;
            valueLost = LinkRouteRules.TowedLoss(valueLost);
        }
    }
}
