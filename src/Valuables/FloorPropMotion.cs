/*
 * Drives wheeled valuables with two components. FloorPropMotion collects wheel nodes from bindings
 * whose group begins with drive_ or caster_. On the host, while a wheel touches ground, it assists
 * the body toward the holders' averaged pull. Each frame it rolls the wheels by the
 * ground-relative distance they cover, steers casters, spins brush and lidar parts and plays a
 * motor or roll cue. CannonWheelMotion does the same for its two fixed wheels with a constant tyre
 * radius. At start on the host it also sets the body upright and lifts its lowest collider to 2 cm
 * above the highest floor hit beneath it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace IncreaseHardMod.Valuables;

/// <summary>
/// Its callbacks run before those of scripts with the default order of 0.
/// </summary>
[DefaultExecutionOrder(-200)]
internal sealed class FloorPropMotion : MonoBehaviour
{
    /// <summary>
    /// Per-wheel state: last world position, world-scaled radius, accumulated roll angle and
    /// steering yaw in degrees, which only casters change.
    /// </summary>
    private sealed class Wheel
    {
        internal Transform node;
        internal Vector3 previous;
        internal float radius;
        internal float angle;
        internal float yaw;
        internal bool caster;
    }

    private readonly List<Wheel> _wheels = new();
    /// <summary>
    /// One buffer of up to 32 hits is reused by every Contact call to avoid allocating each frame.
    /// </summary>
    private readonly RaycastHit[] _hits = new RaycastHit[32];
    private PhysGrabObject _grab;
    private Rigidbody _body;
    private ValuableArtInstance _art;
    private ValuableFoley _sound;
    private float _soundDelay;

    private void Start()
    {
        _grab = GetComponent<PhysGrabObject>();
        _body = GetComponent<Rigidbody>();
        _art = GetComponent<ValuableArtInstance>();
        _sound = GetComponent<ValuableFoley>();
        if (_body == null || _grab == null || _art == null || !_art.EnsureBindings())
        {
            enabled = false;
            return;
        }
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            WheeledPropPhysics.AlignAtSpawn(_body);
        }
        foreach (var binding in _art.bindings)
        {
            if (!binding.group.StartsWith("drive_", System.StringComparison.Ordinal) &&
                !binding.group.StartsWith("caster_", System.StringComparison.Ordinal))
            {
                continue;
            }
            // Each wheel node needs a MeshFilter with a mesh. Radius is the larger of the mesh's y
            // and z extents times the absolute y scale, so extents of 0.05 and 0.06 at scale 2
            // give 0.12.
            var sharedMesh = binding.node.GetComponent<MeshFilter>().sharedMesh;
            var b = sharedMesh.bounds;
            _wheels.Add(new Wheel
            {
                node = binding.node,
                previous = binding.node.position,
                radius = Mathf.Max(b.extents.y, b.extents.z) * Mathf.Abs(binding.node.lossyScale.y),
                caster = binding.group.StartsWith("caster_", System.StringComparison.Ordinal)
            });
        }
    }

    private void FixedUpdate()
    {
        var touching = false;
        var normal = Vector3.up;
        // The first touching wheel supplies the ground normal, and the search stops there.
        foreach (var wheel in _wheels)
        {
            if (WheeledPropPhysics.Contact(transform, wheel.node.position, wheel.radius, _hits, out var hit))
            {
                touching = true;
                normal = hit.normal;
                break;
            }
        }
        if (!touching || !SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }
        var pull = Vector3.zero;
        var pullers = 0;
        foreach (var grabber in _grab.playerGrabbing)
        {
            if (grabber == null || grabber.physGrabPoint == null)
            {
                continue;
            }
            // Each grabber's pull is clamped to length 1, then the pulls are averaged. Pulls of
            // (2,0,0) and (0,0,0.5) become (1,0,0) and (0,0,0.5), averaging (0.5,0,0.25).
            pull += Vector3.ClampMagnitude(grabber.physGrabPointPullerPosition - grabber.physGrabPoint.position, 1f);
            pullers++;
        }
        if (pullers > 0)
        {
            WheeledPropPhysics.Assist(_body, pull / pullers, normal, true, true);
        }
    }

    private void LateUpdate()
    {
        Animate(Time.deltaTime);
    }

    /// <summary>
    /// Takes the time step as a parameter instead of reading it, so any caller can advance the
    /// animation by a chosen dt.
    /// </summary>
    internal void Animate(float dt)
    {
        var moved = false;
        foreach (var wheel in _wheels)
        {
            // The stored position is refreshed before any skip, so a skipped frame's motion never
            // carries into the next one.
            var delta = wheel.node.position - wheel.previous;
            wheel.previous = wheel.node.position;
            var touching = WheeledPropPhysics.Contact(transform, wheel.node.position, wheel.radius, _hits, out var hit);
            if (hit.rigidbody != null)
            {
                // Subtracting the supporting body's point velocity stops a wheel from spinning
                // while riding on a moving rigidbody.
                delta -= hit.rigidbody.GetPointVelocity(wheel.node.position) * dt;
            }
            // Skips when out of contact, when the wheel jumped over 1 m, or when the body tilts
            // more than about 49 degrees from upright.
            if (!touching || delta.sqrMagnitude > 1f || Vector3.Dot(transform.up, Vector3.up) < 0.65f)
            {
                continue;
            }
            delta = Vector3.ProjectOnPlane(delta, hit.normal);
            // Casters turn toward the direction of travel. A target more than 90 degrees away is
            // flipped by 180, so the wheel rolls backward instead of swinging round. Turning is
            // limited to 720 degrees per second.
            if (wheel.caster && delta.sqrMagnitude > 1e-10f)
            {
                var local = transform.InverseTransformDirection(delta);
                var targetYaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
                if (Mathf.Abs(Mathf.DeltaAngle(wheel.yaw, targetYaw)) > 90f)
                {
                    targetYaw += 180f;
                }
                wheel.yaw = Mathf.MoveTowardsAngle(wheel.yaw, targetYaw, 720f * dt);
            }
            var forward = transform.TransformDirection(Quaternion.Euler(0f, wheel.yaw, 0f) * Vector3.forward);
            var degrees = ValuableDynamics.WheelDegrees(Vector3.Dot(delta, forward), wheel.radius, true, true, false);
            // Repeat keeps the accumulated angle within 0 to 360.
            wheel.angle = Mathf.Repeat(wheel.angle + degrees, 360f);
            wheel.node.localRotation = Quaternion.Euler(0f, wheel.yaw, 0f) *
                                       Quaternion.AngleAxis(wheel.angle, Vector3.right);
            moved |= Mathf.Abs(degrees) > 0.05f;
        }
        foreach (var binding in _art.bindings)
        {
            if (binding.group == "brush" || binding.group == "lidar")
            {
                // Brush and lidar parts spin at 180 degrees per second only while some wheel
                // turned more than 0.05 degrees this frame.
                binding.node.localRotation *= Quaternion.AngleAxis(moved ? dt * 180f : 0f, Vector3.up);
            }
        }
        _soundDelay -= dt;
        if (moved && _soundDelay <= 0f)
        {
            // The robot vacuum emits a motor cue at most every 0.65 s, and other props emit a roll
            // cue every 0.34 s.
            _soundDelay = _art.assetKey == "robot_vacuum" ? 0.65f : 0.34f;
            _sound?.Emit(_art.assetKey == "robot_vacuum" ? ValuableFoley.Motor : ValuableFoley.Roll, 0.065f);
        }
    }
}

internal sealed class CannonWheelMotion : MonoBehaviour
{
    private PhysGrabObject _grab;
    private Transform[] _wheels;
    private Vector3[] _previous;
    private float _rollCue;
    private Rigidbody _body;

    private void Start()
    {
        _grab = GetComponent<PhysGrabObject>();
        var art = GetComponent<ValuableArtInstance>();
        if (art == null || !art.EnsureBindings())
        {
            enabled = false;
            return;
        }
        _body = GetComponent<Rigidbody>();
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            // Transform and body are both set, then synced, so the raycast and collider bounds
            // below see the upright pose.
            var upright = WheeledPropPhysics.Upright(transform.rotation);
            transform.rotation = upright;
            _body.rotation = upright;
            Physics.SyncTransforms();

            var floor = float.NegativeInfinity;
            // Casts 3 m down from 0.2 m above the pivot against all layers, ignoring triggers.
            var found = Physics.RaycastNonAlloc(transform.position + Vector3.up * 0.2f, Vector3.down,
                _hits, 3f, ~0, QueryTriggerInteraction.Ignore);
            for (var i = 0; i < found; i++)
            {
                var hit = _hits[i];
                // Skips its own colliders, surfaces steeper than about 53 degrees, players and
                // enemies, then keeps the highest remaining hit.
                if (hit.collider == null || hit.collider.transform.IsChildOf(transform) ||
                    Vector3.Dot(hit.normal, Vector3.up) < 0.6f ||
                    hit.collider.GetComponentInParent<PlayerAvatar>() != null ||
                    hit.collider.GetComponentInParent<Enemy>() != null)
                {
                    continue;
                }
                floor = Mathf.Max(floor, hit.point.y);
            }
            if (!float.IsNegativeInfinity(floor))
            {
                var bottom = float.PositiveInfinity;
                foreach (var collider in GetComponentsInChildren<Collider>())
                {
                    if (collider.enabled && !collider.isTrigger)
                    {
                        bottom = Mathf.Min(bottom, collider.bounds.min.y);
                    }
                }
                // Example: floor at 1.00 and collider bottom at 0.95 gives a lift of 1.00 + 0.02 −
                // 0.95 = 0.07.
                if (bottom < floor + 0.02f)
                {
                    var lift = transform.position;
                    lift.y += floor + 0.02f - bottom;
                    transform.position = lift;
                    _body.position = lift;
                }
            }
        }
        _wheels = new[] { art.leftWheel, art.rightWheel };
        _previous = new[] { _wheels[0].position, _wheels[1].position };
    }

    private readonly RaycastHit[] _hits = new RaycastHit[24];

    private void FixedUpdate()
    {
        // Assistance happens only on the host and only while held.
        if (_body == null || !SemiFunc.IsMasterClientOrSingleplayer() || _grab.playerGrabbing.Count == 0)
        {
            return;
        }
        var touching = false;
        var normal = Vector3.up;
        foreach (var wheel in _wheels)
        {
            const float radius = 0.545f;
            if (WheeledPropPhysics.Contact(transform, wheel.position, radius * Mathf.Abs(transform.lossyScale.y), _hits,
                    out var hit))
            {
                touching = true;
                normal = hit.normal;
            }
            if (touching)
            {
                break;
            }
        }
        var pull = Vector3.zero;
        var pullers = 0;
        foreach (var grabber in _grab.playerGrabbing)
        {
            if (grabber == null || grabber.physGrabPoint == null)
            {
                continue;
            }
            pull += Vector3.ClampMagnitude(grabber.physGrabPointPullerPosition - grabber.physGrabPoint.position, 1f);
            pullers++;
        }
        if (pullers > 0)
        {
            // Unlike FloorPropMotion, this assists even without ground contact and passes the
            // contact state along.
            WheeledPropPhysics.Assist(_body, pull / pullers, normal, true, touching);
        }
    }

    private void LateUpdate()
    {
        if (_wheels == null)
        {
            return;
        }
        _rollCue -= Time.deltaTime;
        for (var i = 0; i < 2; i++)
        {
            var wheel = _wheels[i];
            var position = wheel.position;
            var motion = position - _previous[i];
            _previous[i] = position;
            var floorContact = false;
            const float tireRadius = 0.545f;
            var radius = tireRadius * Mathf.Max(0.001f, transform.lossyScale.y);
            // Tests contact only while the axle lies within 30 degrees of horizontal.
            if (Mathf.Abs(Vector3.Dot(transform.right, Vector3.up)) < 0.5f)
            {
                floorContact = WheeledPropPhysics.Contact(transform, position, radius, _hits, out var hit);
                if (floorContact && hit.rigidbody != null)
                {
                    motion -= hit.rigidbody.GetPointVelocity(position) * Time.deltaTime;
                }
            }
            var degrees = ValuableDynamics.WheelDegrees(Vector3.Dot(motion, transform.forward), radius,
                true, floorContact, motion.sqrMagnitude > 1f);
            if (degrees != 0f)
            {
                wheel.localRotation *= Quaternion.AngleAxis(degrees, Vector3.right);
            }
            // Both wheels share one 0.35 s cooldown for the roll cue.
            if (Mathf.Abs(degrees) > 0.05f && _rollCue <= 0f)
            {
                _rollCue = 0.35f;
                GetComponent<ValuableFoley>()?.Emit(ValuableFoley.Roll, 0.07f);
            }
        }
    }
}
