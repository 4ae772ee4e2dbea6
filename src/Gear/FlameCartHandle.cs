/*
 * Turns the cart into a pushable vehicle. On the host, HostTrack adds a grabber to the pusher list
 * when its grab point lies inside a box zone, and sends the list to the other clients by avatar
 * view ID. Every machine then redirects each pusher's grab to handlePoint. The host's FixedUpdate
 * either drives the cart from the first pusher, setting a horizontal velocity toward a point ahead
 * of them, a vertical hover velocity from floor raycasts and a yaw facing away from them, or, with
 * no pushers, rights a tipped cart. Pushed is what FlameCartGrabState turns green.
 */
using Photon.Pun;
using System.Collections.Generic;
using UnityEngine;

namespace IncreaseHardMod.Gear
{
    // Everyone physically holding the marker (up to eight players). GrabPoint moves
    // the held object and DisableGrabLookAt keeps the grabbing avatar's hand on it.
    // The cart is steered by its first pusher and its ride height follows the floor.
    internal sealed class FlameCartHandle : MonoBehaviour
    {
        /// <summary>
        /// The point each pusher's grab is redirected to. While it is null, Update does nothing.
        /// </summary>
        public Transform handlePoint;
        // Zone in the handle's local space where a grab counts as pushing.
        public Vector3 zoneCenter;
        /// <summary>
        /// These are full extents: InZone compares against half of each axis.
        /// </summary>
        public Vector3 zoneSize;

        private PhysGrabObject _pgo;
        private Rigidbody _rb;
        private PhotonView _view;
        private FlameCart _flame;
        /// <summary>
        /// Order matters here: index 0 is the driver. The host keeps insertion order, and clients
        /// rebuild the list in the order of the RPC array.
        /// </summary>
        private readonly List<PhysGrabber> _grabbers = new List<PhysGrabber>();
        /// <summary>
        /// This is set whenever membership changes, so the RPC is only sent on change.
        /// </summary>
        private bool _dirty;
        private float _tippedTimer;
        private bool _righting;

        /// <summary>
        /// The hover target height above the highest floor point found.
        /// </summary>
        private const float RideHeight = 0.3f;
        /// <summary>
        /// The highest a floor hit may be above the cart's pivot to count as floor.
        /// </summary>
        private const float MaxClimb = 0.65f;
        /// <summary>
        /// How many seconds of horizontal velocity the probes are projected ahead.
        /// </summary>
        private const float LookAhead = 0.35f;
        /// <summary>
        /// A shared buffer: any raycast hits beyond 16 are dropped.
        /// </summary>
        private static readonly RaycastHit[] GroundHits = new RaycastHit[16];
        /// <summary>
        /// The probe offsets, in a frame that has yaw only: the centre, four corners at ±0.38 x and
        /// ±0.62 z, and the nose at 0.75 z.
        /// </summary>
        private static readonly Vector3[] Probes = new Vector3[]
        {
            new Vector3(0f, 0f, 0f), new Vector3(0.38f, 0f, 0.62f), new Vector3(-0.38f, 0f, 0.62f),
            new Vector3(0.38f, 0f, -0.62f), new Vector3(-0.38f, 0f, -0.62f), new Vector3(0f, 0f, 0.75f)
        };

        internal bool Pushed { get { return _grabbers.Count > 0; } }
        internal bool IsPushing(PhysGrabber grabber) { return _grabbers.Contains(grabber); }

        private void Start()
        {
            _pgo = GetComponent<PhysGrabObject>();
            _rb = GetComponent<Rigidbody>();
            _view = GetComponent<PhotonView>();
            _flame = GetComponent<FlameCart>();
        }

        private void OnDisable()
        {
            // The list is emptied, so a re-enabled cart starts with no pushers; on clients this
            // lasts until the next RPC.
            _grabbers.Clear();
        }

        private bool InZone(Vector3 world)
        {
            // For example, with a centre of (0,1,-0.5), a size of (1,0.4,0.6) and a local point of
            // (0.3,1.1,-0.6), the offset is (0.3,0.1,-0.1). That lies within the half-size
            // (0.5,0.2,0.3), so the point is inside the zone.
            var local = transform.InverseTransformPoint(world) - zoneCenter;
            var half = zoneSize * 0.5f;
            return Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.y) <= half.y && Mathf.Abs(local.z) <= half.z;
        }

        private void Update()
        {
            if (_pgo == null || handlePoint == null) return;

            // The set of pushers is decided on the host and sent to the clients.
            if (SemiFunc.IsMasterClientOrSingleplayer()) HostTrack();

            // On clients this is the only pruning between RPCs.
            _grabbers.RemoveAll(g => g == null);
            foreach (var grabber in _grabbers)
            {
                // Reapplied every frame, so the redirect follows the current list.
                grabber.OverrideGrabPoint(handlePoint);
                grabber.OverrideDisableGrabLookAt(0.2f);
                if (grabber.isLocal)
                    SemiFunc.PhysGrabberLocalChangeAlpha(0.1f);
            }
        }

        private void HostTrack()
        {
            // Drop grabbers that are gone or whose grab has ended.
            for (var i = _grabbers.Count - 1; i >= 0; i--)
            {
                var g = _grabbers[i];
                if (g == null || !g.grabbed || g.grabbedPhysGrabObject != _pgo)
                {
                    _grabbers.RemoveAt(i);
                    _dirty = true;
                }
            }

            // Pick up real grabbers whose hand entered the pushing zone.
            foreach (var g in _pgo.playerGrabbing)
            {
                if (g == null || _grabbers.Contains(g)) continue;
                // Skipped grabbers are examined again on the next frame.
                if (g.initialPressTimer <= 0f || g.physGrabPoint == null) continue;
                // The zone is only tested on entry. A listed grabber stays in the list until its
                // grab ends, even if its hand leaves the zone.
                if (!InZone(g.physGrabPoint.position)) continue;
                _grabbers.Add(g);
                _dirty = true;
            }

            if (!_dirty) return;
            _dirty = false;
            // In singleplayer, or without a PhotonView, the change is consumed without being sent.
            if (!SemiFunc.IsMultiplayer() || _view == null) return;

            var ids = new int[_grabbers.Count];
            for (var i = 0; i < ids.Length; i++)
                ids[i] = _grabbers[i].playerAvatar != null && _grabbers[i].playerAvatar.photonView != null ? _grabbers[i].playerAvatar.photonView.ViewID : -1;
            // Only the others receive this; the host already holds the list.
            _view.RPC("IHM_FlameHandleRPC", RpcTarget.Others, ids);
        }

        [PunRPC]
        private void IHM_FlameHandleRPC(int[] ids, PhotonMessageInfo info = default)
        {
            // The call is rejected unless MasterOnlyRPC accepts the sender. A null array or one
            // with more than eight ids also leaves the previous list untouched.
            if (!SemiFunc.MasterOnlyRPC(info) || ids == null || ids.Length > 8) return;
            _grabbers.Clear();
            foreach (var id in ids)
            {
                var avatar = id >= 0 ? SemiFunc.PlayerAvatarGetFromPhotonID(id) : null;
                if (avatar != null && avatar.physGrabber != null)
                    _grabbers.Add(avatar.physGrabber);
            }
        }

        private void SelfRight()
        {
            // The tilt lies between 0 and 180 degrees.
            var tilt = Vector3.Angle(transform.up, Vector3.up);
            if (_righting)
            {
                // An active, smooth correction until level.
                var level = Quaternion.Euler(0f, _rb.rotation.eulerAngles.y, 0f);
                // At 220°/s, a 90° tilt takes about 0.41 s to correct.
                _rb.MoveRotation(Quaternion.RotateTowards(_rb.rotation, level, 220f * Time.fixedDeltaTime));
                // Angular velocity is zeroed so that physics spin does not fight MoveRotation.
                _rb.angularVelocity = Vector3.zero;
                if (tilt < 4f)
                {
                    _righting = false;
                    _tippedTimer = 0f;
                }
                return;
            }

            // A tipped cart that has been left alone and still for a moment is
            // lifted and turned upright again.
            var still = _rb.linearVelocity.sqrMagnitude < 0.09f && _rb.angularVelocity.sqrMagnitude < 0.25f;
            // Any failing condition resets the timer, so it needs 1.2 s of continuous tipped
            // stillness.
            _tippedTimer = tilt > 50f && still && _pgo.playerGrabbing.Count == 0
                ? _tippedTimer + Time.fixedDeltaTime
                : 0f;
            if (_tippedTimer >= 1.2f)
            {
                _righting = true;
                // This gives an upward kick of 2.2 m/s. The following steps take the _righting
                // branch.
                _rb.linearVelocity = Vector3.up * 2.2f;
            }
        }

        private float Hover(Vector3 horizontalVelocity, float currentY)
        {
            var bottom = transform.position.y;
            // Yaw only, so the probes stay horizontal even on a tilted cart.
            var yaw = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
            // For example, 4 m/s gives probes 1.4 m ahead.
            var ahead = horizontalVelocity * LookAhead;
            var target = float.NegativeInfinity;
            // Probe the centre, all four corners and the nose, also a little ahead of
            // the motion, so the cart rides the high ground under whichever part
            // passes over it.
            foreach (var offset in Probes)
            {
                var anchor = transform.position + yaw * offset;
                target = Mathf.Max(target, FloorAt(anchor, bottom));
                if (ahead.sqrMagnitude > 0.0001f) target = Mathf.Max(target, FloorAt(anchor + ahead, bottom));
            }
            // If no floor is found, the current vertical velocity is kept.
            if (float.IsNegativeInfinity(target)) return currentY;
            // A proportional controller: ten times the height error, clamped to -4..5 m/s, plus a
            // 0.015 m bob. For example, a floor 0.1 m above the pivot gives (0.1+0.3)·10 = 4 m/s
            // upward.
            target = Mathf.Clamp((target + RideHeight + Mathf.Sin(Time.time * 3f) * 0.015f - bottom) * 10f, -4f, 5f);
            // The vertical velocity changes by at most 60 m/s per second.
            return Mathf.MoveTowards(currentY, target, 60f * Time.fixedDeltaTime);
        }

        private float FloorAt(Vector3 point, float bottom)
        {
            // The ray starts 0.9 m above the pivot and is 2.25 m long, so it reaches 1.35 m below.
            // Triggers are ignored.
            var count = Physics.RaycastNonAlloc(new Vector3(point.x, bottom + MaxClimb + 0.25f, point.z), Vector3.down, GroundHits, 2.25f, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore);
            var ground = float.NegativeInfinity;
            for (var i = 0; i < count; i++)
            {
                var hit = GroundHits[i];
                var collider = hit.collider;
                // The cart's own colliders are skipped.
                if (collider == null || collider.transform.IsChildOf(transform)) continue;
                // Moving dynamic bodies are not treated as floor.
                if (collider.attachedRigidbody != null && !collider.attachedRigidbody.isKinematic) continue;
                if (collider.GetComponentInParent<PlayerAvatar>() != null || collider.GetComponentInParent<EnemyParent>() != null) continue;
                // Only surfaces the cart can climb onto count as floor.
                if (hit.point.y <= bottom + MaxClimb) ground = Mathf.Max(ground, hit.point.y);
            }
            return ground;
        }

        private void FixedUpdate()
        {
            // Only the host moves the cart.
            if (_rb == null || _pgo == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (_grabbers.Count == 0)
            {
                SelfRight();
                return;
            }
            // A grab that arrives mid-correction cancels the righting.
            _righting = false;

            // The first pusher drives the cart.
            var driver = _grabbers[0];
            // The list is not reordered, so a driver without an avatar stalls the drive.
            if (driver == null || driver.playerAvatar == null) return;
            var avatar = driver.playerAvatar;

            _pgo.OverrideMass(4f, 0.1f);
            driver.OverridePhysGrabForcesDisable(0.1f);

            var walkDistance = 2.0f;
            // While sprinting forward, these distances widen to 3 and 4.
            var runDistance = 2.5f;
            // Whether the driver moves along the cart's forward direction.
            var driverVelocity = driver.isLocal && PlayerController.instance != null && PlayerController.instance.rb != null
                ? PlayerController.instance.rb.linearVelocity
                : avatar.rbVelocityRaw;
            var movingForward = Vector3.Dot(driverVelocity, transform.forward) > 0f;
            var avatarSpeed = avatar.isSprinting ? 7f : 5f;
            if (avatar.isSprinting && movingForward)
            {
                walkDistance = 3f;
                runDistance = 4f;
            }
            var walkForward = driver.transform.forward;
            walkForward.y = 0f;
            if (walkForward.sqrMagnitude < 0.01f) walkForward = avatar.transform.forward; // holding from beside the handle
            walkForward.Normalize();
            // For example, a cart moving at 2.5 m/s along the walk direction, with a walking speed
            // of 5, gives 0.5, which makes the follow distance 2.25 while walking.
            var walkAlignment = Mathf.Clamp01(Vector3.Dot(_rb.linearVelocity, walkForward) / avatarSpeed);
            var followDistance = Mathf.Lerp(walkDistance, runDistance, walkAlignment);
            var targetPosition = avatar.transform.position + walkForward * followDistance;
            // The target is kept at the cart's height so the approach stays horizontal.
            targetPosition.y = transform.position.y;
            // The distance is capped at 1, so within 1 m the ideal speed scales down: at 0.4 m it
            // is 2 m/s toward the target.
            var distanceToTarget01 = Mathf.Clamp01(Vector3.Distance(transform.position, targetPosition));
            var idealVelocity = Vector3.ClampMagnitude((targetPosition - transform.position).normalized * 5f * distanceToTarget01, 5f);
            // This is read before the velocity is overwritten. The y of blended is discarded.
            var currentY = _rb.linearVelocity.y; // carry the vertical hover across
            // The per-step change is distance·2 m/s, so near the target the velocity barely
            // changes.
            var blended = Vector3.MoveTowards(_rb.linearVelocity, idealVelocity, distanceToTarget01 * 2f);
            var riddenHorizontal = Vector3.ClampMagnitude(new Vector3(blended.x, 0f, blended.z), 5f);
            _rb.linearVelocity = new Vector3(riddenHorizontal.x, Hover(riddenHorizontal, currentY), riddenHorizontal.z);

            // Keep the cart level and turned away from its driver.
            var aim = transform.position - avatar.transform.position;
            aim.y = 0f;
            var level = Quaternion.Euler(0f, _rb.rotation.eulerAngles.y, 0f);
            // Within 0.6 m the current yaw is kept, since the aim direction is unstable there.
            var desired = aim.sqrMagnitude > 0.36f ? Quaternion.LookRotation(aim, Vector3.up) : level;
            var deltaQ = desired * Quaternion.Inverse(level);
            deltaQ.ToAngleAxis(out var angle, out var axis);
            // ToAngleAxis gives 0..360; this maps the angle to the shorter turn.
            if (angle > 180f) angle -= 360f;
            // Turning is slower while the flame is firing.
            var maxAV = _flame != null && _flame.Firing ? 2.5f : 4f;
            // The minimum before the outer clamp is 0.2·20 = 4, so with these constants strength
            // always equals maxAV.
            var strength = Mathf.Clamp(Mathf.Clamp(Mathf.Abs(angle) / 180f, 0.2f, 1f) * 20f, 0f, maxAV);
            // For example, 30° gives 0.524 rad · 4 ≈ 2.09 rad/s.
            var targetOmega = Vector3.ClampMagnitude(Mathf.Deg2Rad * angle * axis.normalized * strength, maxAV);
            _rb.angularVelocity = Vector3.ClampMagnitude(Vector3.MoveTowards(_rb.angularVelocity, targetOmega, strength), maxAV);
        }
    }
}
