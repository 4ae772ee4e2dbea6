/*
 * Turns a valuable's art into physically simulated parts. The result is either a fifteen-part
 * jointed ragdoll or a set of centrifuge sample tubes that stay in the case until they are lost.
 * Start builds the colliders, bodies and joints once from the art bindings and registers each part
 * as a grab collider. FixedUpdate then runs tube-loss checks and pose broadcasts on the host,
 * while other clients smooth their parts toward poses received by RPC. Every tube loss goes
 * through LoseTubeKit, which releases parts, forces grabbers off and charges the kit cost through
 * ApplyTubePenalty. CentrifugeSampleContact reports each tube's hits back to SampleHit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace IncreaseHardMod.Valuables {
internal sealed class CollectionPhysics : MonoBehaviour {
    /// <summary>
    /// Part order is fixed in Start and must match on every client, because the RPC's arrays and
    /// release bitmask are indexed by position in this list.
    /// </summary>
    private readonly List<Part> _parts = new();
    private readonly TubeLossState _tubeLoss = new();
    /// <summary>
    /// Photon time of the newest accepted pose; -1 lets the first packet through, and older or
    /// equal stamps are dropped.
    /// </summary>
    private double _receivedAt = -1;
    private PhysGrabObject _grab;
    private Rigidbody _rootBody;
    private PhotonView _view;
    private ValuableFoley _sound;
    private ValuableObject _valuable;
    private PhysGrabObjectImpactDetector _impact;
    /// <summary>
    /// _host is the cached authority state; FixedUpdate compares it each step to switch bodies
    /// between simulated and kinematic when authority moves.
    /// </summary>
    private bool _tubes, _host, _received;
    /// <summary>
    /// _send counts down to the next pose broadcast, _inverted accumulates upside-down time and
    /// _pullTimer accumulates time a tube is being pulled.
    /// </summary>
    private float _send, _inverted, _pullTimer, _slosh;
    private Vector3 _lastVelocity;
    /// <summary>
    /// Every collider under this object that is not a part's own collider, meaning the case and any
    /// other geometry.
    /// </summary>
    private Collider[] _caseColliders = Array.Empty<Collider>();
    /// <summary>
    /// True only while ApplyTubePenalty is breaking the valuable, so the onAllBreaks callback it
    /// triggers does not cause a second kit loss.
    /// </summary>
    private bool _payingTubePenalty;
    /// <summary>
    /// Root position at the previous host step, used to spot a teleport of the ragdoll.
    /// </summary>
    private Vector3 _previousRoot;
    private void Start() {
        var art = GetComponent<ValuableArtInstance>();
        // Without resolved bindings there is nothing to build, so the component switches itself
        // off and FixedUpdate never runs.
        if (art == null || !art.EnsureBindings()) { enabled = false; return; }
        _tubes = art.assetKey == "centrifuge"; _grab = GetComponent<PhysGrabObject>(); _rootBody = GetComponent<Rigidbody>(); _view = GetComponent<PhotonView>(); _sound = GetComponent<ValuableFoley>(); _valuable = GetComponent<ValuableObject>(); _impact = GetComponent<PhysGrabObjectImpactDetector>(); _host = SemiFunc.IsMasterClientOrSingleplayer(); _previousRoot = transform.position;
        var names = new[] {
            "pelvis","torso","head","upper_arm_left","forearm_left","hand_left","upper_arm_right","forearm_right","hand_right",
            "thigh_left","shin_left","foot_left","thigh_right","shin_right","foot_right" };
        // Each entry is the parent of the same-index name, and every parent appears earlier in the
        // list, so its body is already in the dictionary when a child's joint is created. An empty
        // parent means the root body.
        var parents = new[] {"","pelvis","torso","torso","upper_arm_left","forearm_left","torso","upper_arm_right","forearm_right","pelvis","thigh_left","shin_left","pelvis","thigh_right","shin_right"};
        // Joint pivots in the root's local space before the visual root offset is added, one per
        // name in the same order.
        Vector3[] anchors = {
            new(0,1.04f,.015f),new(0,1.09f,.04f),new(0,1.49f,.02f),new(-.19f,1.395f,0),new(-.235f,1.1f,-.01f),new(-.26f,.85f,-.02f),
            new(.19f,1.395f,0),new(.235f,1.1f,-.01f),new(.26f,.85f,-.02f),new(-.095f,1.02f,0),new(-.095f,.68f,-.009f),new(-.095f,.26f,-.01f),
            new(.095f,1.02f,0),new(.095f,.68f,-.009f),new(.095f,.26f,-.01f),
        };
        var bodies = new Dictionary<string, Rigidbody>();
        // Tube bindings are grouped by group name and sorted ordinally so that indices come out
        // identical on all clients. Skeleton parts use Single, which throws if a name is missing
        // or bound more than once.
        var selected = _tubes
            ? art.bindings.Where(b => b.group.StartsWith("tube_", StringComparison.Ordinal)).GroupBy(b => b.group).OrderBy(g => g.Key, StringComparer.Ordinal).Select(g => TubeGroup(art.visualRoot, g)).ToArray()
            : names.Select(g => art.bindings.Single(b => b.group == g)).ToArray();
        for (var i = 0; i < selected.Length; ++i) {
            var node = selected[i].node;
            var bounds = node.GetComponent<MeshFilter>().sharedMesh.bounds;
            Collider collider;
            if (_tubes) {
                var capsule = node.gameObject.AddComponent<CapsuleCollider>();
                capsule.center = bounds.center;
                capsule.direction = 1;
                // The capsule runs along Y (direction 1) and is wide enough to cover the larger
                // horizontal extent of the mesh bounds.
                capsule.radius = Mathf.Max(bounds.extents.x, bounds.extents.z);
                capsule.height = bounds.size.y;
                collider = capsule;
            } else {
                var box = node.gameObject.AddComponent<BoxCollider>();
                box.center = bounds.center;
                // Each box axis is kept at least 0.01 so that a flat mesh still gets a usable
                // collider.
                box.size = Vector3.Max(bounds.size, new Vector3(.01f, .01f, .01f));
                collider = box;
            }
            Rigidbody body = null;
            // Only ragdoll parts get a body up front, and it is kinematic on clients so that they
            // follow received poses. Tubes get a body only when released.
            if (!_tubes) { body = AddBody(node, CollectionCatalog.SkeletonPartMass(i)); body.isKinematic = !_host; }
            collider.enabled = true;
            var part = new Part { node = node, parent = node.parent, rest = node.localPosition, rotation = node.localRotation, body = body, collider = collider };
            _parts.Add(part);
            node.gameObject.AddComponent<ValuableContact>().owner = _sound;
            var poseCollider = node.gameObject.AddComponent<PhysGrabObjectCollider>();
            GrabSurface.Mark(node.gameObject);
            // colliderID is set to the node's index in the grab object's collider list; Release
            // renumbers the list so the two stay equal.
            poseCollider.colliderID = _grab.colliders.Count; _grab.colliders.Add(node);
            if (_tubes) {
                _slosh -= Time.fixedDeltaTime;
                var changes = (_rootBody.linearVelocity - _lastVelocity).magnitude + _rootBody.angularVelocity.magnitude * .12f;
                _lastVelocity = _rootBody.linearVelocity;
                if (_slosh <= 0 && changes > .2f && _parts.Any(p => !p.released)) {
                    _sound?.Emit(ValuableFoley.Drip, Mathf.Clamp(changes * .025f, .025f, .09f)); _slosh = .65f;
                }
                var contact = node.gameObject.AddComponent<CentrifugeSampleContact>();
                contact.owner = this; contact.index = i;
            }
            if (!_tubes) {
                // Because the order is parents first, bodies already holds the parent; the pelvis
                // connects to the root rigidbody.
                var parent = parents[i].Length == 0 ? _rootBody : bodies[parents[i]];
                bodies[names[i]] = body;
                var joint = node.gameObject.AddComponent<ConfigurableJoint>();
                joint.connectedBody = parent;
                joint.autoConfigureConnectedAnchor = false;
                // The anchor is converted to world space and then into each side's local space, so
                // both bodies share one pivot even though autoConfigure is off.
                var anchor = transform.TransformPoint(anchors[i] + art.visualRoot.localPosition);
                joint.anchor = node.InverseTransformPoint(anchor);
                joint.connectedAnchor = parent.transform.InverseTransformPoint(anchor);
                joint.xMotion = joint.yMotion = joint.zMotion = ConfigurableJointMotion.Locked;
                joint.angularXMotion = joint.angularYMotion = joint.angularZMotion = ConfigurableJointMotion.Limited;
                // The angular limit widens down the chain: pelvis 9°, torso 16°, head 28°, each
                // limb 38°. The Y (twist) limit is 70% of that, for example 19.6° for the head.
                float limit = i == 0 ? 9 : i == 1 ? 16 : i == 2 ? 28 : 38;
                joint.lowAngularXLimit = new SoftJointLimit { limit = -limit }; joint.highAngularXLimit = new SoftJointLimit { limit = limit };
                joint.angularYLimit = new SoftJointLimit { limit = limit * .7f }; joint.angularZLimit = new SoftJointLimit { limit = limit };
                // The drive scales with mass relative to a reference of 0.75 for core parts and
                // 0.23 for limbs. For example, a limb of mass 0.23 gives relative 1, so the spring
                // is 4, the damper 0.7 and the maximum force 80.
                var relative = body.mass / (i < 3 ? .75f : .23f);
                joint.rotationDriveMode = RotationDriveMode.Slerp;
                joint.slerpDrive = new JointDrive { positionSpring = (i < 3 ? 38 : 4) * relative, positionDamper = (i < 3 ? 5 : .7f) * relative, maximumForce = 80 * relative };
                joint.projectionMode = JointProjectionMode.PositionAndRotation; joint.projectionDistance = .025f; joint.projectionAngle = 12; joint.enableCollision = false;
                body.solverIterations = 10; body.solverVelocityIterations = 6;
            }
        }
        var allColliders = GetComponentsInChildren<Collider>(true);
        // Computed after the loop so that every part collider is already present and excluded.
        _caseColliders = allColliders.Where(c => !_parts.Any(p => p.collider == c)).ToArray();
        // Parts start ignoring the case and each other. Released tubes later re-enable contact
        // selectively.
        foreach (var part in _parts) foreach (var collider in allColliders) if (collider != part.collider) Physics.IgnoreCollision(part.collider, collider, true);
        if (_tubes && _impact != null) _impact.onAllBreaks.AddListener(TubesDamaged);
    }

    private void FixedUpdate() {
        if (_parts.Count == 0) return;
        var host = SemiFunc.IsMasterClientOrSingleplayer();
        if (host != _host) {
            _host = host;
            foreach (var part in _parts) { if (part.body != null) part.body.isKinematic = !host; part.collider.enabled = !_tubes || !part.released || host; }
        }
        if (host) {
            // A jump of more than 3 m in one step (squared distance above 9) is treated as a
            // teleport, and the ragdoll is snapped back to its rest pose instead of being dragged
            // by its joints.
            if (!_tubes && (transform.position - _previousRoot).sqrMagnitude > 9) ResetParts();
            _previousRoot = transform.position;
            if (_tubes) {
                foreach (var part in _parts)
                    if (part.released && !part.clearedCase) {
                        part.releaseAge += Time.fixedDeltaTime;
                        if (part.releaseAge > .5f) {
                            foreach (var collider in _caseColliders)
                                if (collider != null) Physics.IgnoreCollision(part.collider, collider, false);
                            part.clearedCase = true;
                        }
                    }
                _inverted = ValuableDynamics.ShouldSpill(Vector3.Dot(transform.up, Vector3.up)) ? _inverted + Time.fixedDeltaTime : 0;
                // After 0.22 s of spilling, the first tube still in place is lost. The timer then
                // drops to 0.14, so at a 0.02 s step further tubes fall out about every 0.1 s
                // while the valuable stays inverted.
                if (_inverted > .22f) { var i = _parts.FindIndex(p => !p.released); if (i >= 0) LoseTubeKit(i); _inverted = .14f; }
                var pulling = false;
                foreach (var grabber in _grab.playerGrabbing) {
                    if (grabber == null || grabber.physGrabPoint == null) continue;
                    var selected = _parts.FindIndex(p => !p.released && p.collider == grabber.grabbedPhysGrabObjectCollider);
                    // A grabber counts as pulling only while holding a tube that is still in place
                    // and the pull vector points more than 0.035 along the valuable's up axis.
                    // Holding that for over 0.12 s pulls the tube out.
                    if (selected < 0 || Vector3.Dot(grabber.physGrabPointPullerPosition - grabber.physGrabPoint.position, transform.up) <= .035f) continue;
                    pulling = true;
                    _pullTimer += Time.fixedDeltaTime;
                    if (_pullTimer <= .12f) break;
                    LoseTubeKit(selected); _pullTimer = 0; break;
                }
                if (!pulling) _pullTimer = 0;
                ApplyTubePenalty();
            }
            _send -= Time.fixedDeltaTime;
            if (_send <= 0 && GameManager.Multiplayer()) {
                _send = .1f;
                // Released tubes are unparented, so they are sent in world space, and every other
                // part is sent local to its parent. The receiver applies the same rule per part.
                var positions = _parts.Select(p => _tubes && p.released ? p.node.position : p.node.localPosition).ToArray();
                var rotations = _parts.Select(p => _tubes && p.released ? p.node.rotation : p.node.localRotation).ToArray();
                var released = 0;
                // Bit i marks part i as released; for example, parts 0 and 2 released give a mask
                // of 5.
                for (var i = 0; i < _parts.Count; ++i) if (_parts[i].released) released |= 1 << i;
                _view.RPC(nameof(IHM_CollectionPose), RpcTarget.Others, released, positions, rotations, PhotonNetwork.Time, _tubeLoss.Cost, _tubeLoss.Applied);
            }
        } else if (_received) {
            // Exponential smoothing that does not depend on frame rate: at a 0.02 s step, alpha =
            // 1 − e^−0.36 ≈ 0.30 of the remaining gap per step.
            var alpha = 1f - Mathf.Exp(-Time.fixedDeltaTime * 18f);
            foreach (var part in _parts)
                if (_tubes && part.released) {
                    part.body.MovePosition(Vector3.Lerp(part.node.position, part.receivedPosition, alpha));
                    part.body.MoveRotation(Quaternion.Slerp(part.node.rotation, part.receivedRotation, alpha));
                } else if (part.body != null) {
                    part.body.MovePosition(Vector3.Lerp(part.node.position, part.parent.TransformPoint(part.receivedPosition), alpha));
                    part.body.MoveRotation(Quaternion.Slerp(part.node.rotation, part.parent.rotation * part.receivedRotation, alpha));
                } else { part.node.localPosition = part.receivedPosition; part.node.localRotation = part.receivedRotation; }
        }
    }

    private void TubesDamaged() { if (!_payingTubePenalty && SemiFunc.IsMasterClientOrSingleplayer()) LoseTubeKit(); }

    /// <summary>
    /// Runs only on the host. Speeds above 0.24 make a glass sound, with volume speed × 0.08
    /// clamped to 0.045–0.2 (speed 2 gives 0.16), and speeds above 1.25 knock the tube out.
    /// </summary>
    internal void SampleHit(int index, float speed) {
        if (!_tubes || !SemiFunc.IsMasterClientOrSingleplayer() || index < 0 || index >= _parts.Count ||
            !ValuableDynamics.Finite(speed)) return;
        if (speed > .24f) _sound.Emit(ValuableFoley.Glass, Mathf.Clamp(speed * .08f, .045f, .2f));
        if (!_parts[index].released && speed > 1.25f) LoseTubeKit(index);
    }

    /// <summary>
    /// With the default of -1, every tube is lost; otherwise only the tube at that index is lost.
    /// </summary>
    private void LoseTubeKit(int selected = -1) {
        if (!_tubes || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        // The kit cost is drawn from 2000 to 3000 inclusive, since the upper bound of Range for
        // ints is exclusive.
        _tubeLoss.Commit(UnityEngine.Random.Range(2000, 3001));
        // The grabber list is copied first so that releasing grabbers inside the loop works on a
        // fixed set.
        var grabbers = _grab.playerGrabbing.ToArray();
        foreach (var grabber in grabbers)
            if (grabber != null && _parts.Where((p, i) => selected < 0 || i == selected).Any(p => p.collider == grabber.grabbedPhysGrabObjectCollider)) {
                if (GameManager.Multiplayer()) grabber.photonView.RPC(nameof(PhysGrabber.ReleaseObjectRPC), RpcTarget.All, false, .1f, _view.ViewID);
                else grabber.ReleaseObject(_view.ViewID, .1f);
            }
        foreach (var part in _parts.Where((p, i) => selected < 0 || i == selected)) if (!part.released) {
            Release(part);
            // The freed tube inherits the case's velocity at its own position and the case's spin,
            // so it leaves with the motion that knocked it out.
            part.body.linearVelocity = _rootBody.GetPointVelocity(part.node.position);
            part.body.angularVelocity = _rootBody.angularVelocity;
        }
        // Setting _send to zero makes the next host step broadcast the new release state straight
        // away.
        _sound.Emit(ValuableFoley.Glass, .18f); _send = 0; ApplyTubePenalty();
    }

    /// <summary>
    /// Called after each loss and on every host tube step, so any amount TakePayment returns is
    /// charged as soon as the valuable and impact detector are present and the object is not dead.
    /// </summary>
    private void ApplyTubePenalty() {
        if (_valuable == null || _impact == null || _grab.dead) return;
        var amount = _tubeLoss.TakePayment(SemiFunc.IsMasterClientOrSingleplayer(), _valuable.dollarValueSet, _valuable.dollarValueCurrent);
        if (amount <= 0) return;
        _payingTubePenalty = true;
        try { _impact.Break(amount, transform.position, _impact.breakLevelLight, true); } finally { _payingTubePenalty = false; }
        _send = 0;
        Plugin.Log.LogInfo($"[Valuables] Centrifuge sample kit lost: ${amount}; one-time kit cost ${_tubeLoss.Cost}.");
    }

    private void Release(Part part) {
        // After the node is removed from the grab collider list, every remaining colliderID is
        // renumbered to its new index.
        if (_tubes) { _grab.colliders.Remove(part.node); for (var i = 0; i < _grab.colliders.Count; ++i) _grab.colliders[i].GetComponent<PhysGrabObjectCollider>().colliderID = i; }
        part.released = true; part.releaseAge = 0; part.clearedCase = false; part.node.SetParent(null, true);
        if (part.body == null) part.body = AddBody(part.node, .055f);
        part.body.isKinematic = !_host; part.collider.enabled = _host;
        // A released tube collides with other released tubes but keeps ignoring tubes still in the
        // case.
        foreach (var other in _parts) if (other != part) Physics.IgnoreCollision(part.collider, other.collider, !other.released);
        if (_host) foreach (var collider in _caseColliders) if (collider != null) Physics.IgnoreCollision(part.collider, collider, true);
    }

    private static Rigidbody AddBody(Transform node, float mass) {
        var body = node.gameObject.AddComponent<Rigidbody>(); body.mass = mass; body.interpolation = RigidbodyInterpolation.Interpolate; body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic; body.maxAngularVelocity = 8; body.linearDamping = .12f; body.angularDamping = .5f; return body;
    }

    private static ValuablePartBinding TubeGroup(Transform parent, IGrouping<string, ValuablePartBinding> parts) {
        // Builds a container at the centre of the group's mesh bounds and offsets the children
        // back, so nothing moves in world space. The container gets a bounds-only mesh so that
        // Start can size a capsule from it like any other part.
        var group = new GameObject(parts.Key + " sample");
        group.transform.SetParent(parent, false);
        group.layer = parent.GetComponentInParent<PhysGrabObject>(true).gameObject.layer;
        var members = parts.ToArray();
        foreach (var part in members) part.node.SetParent(group.transform, true);
        var bounds = ValuableLayout.MeshBounds(group.transform, group.transform);
        group.transform.localPosition = bounds.center;
        foreach (var part in members) part.node.localPosition -= bounds.center;
        var mesh = new Mesh { name = "Sample bounds" }; mesh.bounds = new Bounds(Vector3.zero, bounds.size);
        group.AddComponent<MeshFilter>().sharedMesh = mesh;
        return new ValuablePartBinding { node = group.transform, group = parts.Key, rest = group.transform.localPosition };
    }

    [PunRPC]
    private void IHM_CollectionPose(int mask, Vector3[] positions, Quaternion[] rotations, double stamp, int kitCost, bool kitPaid, PhotonMessageInfo info = default) {
        // Only master-sent packets are accepted, and only if the array lengths match the part
        // count and the stamp is finite, newer than the last one and no more than 2 s ahead of
        // local network time.
        if (!SemiFunc.MasterOnlyRPC(info) || positions == null || rotations == null || positions.Length != _parts.Count ||
            rotations.Length != _parts.Count || !ValuableDynamics.Finite(stamp) || stamp <= _receivedAt ||
            stamp > PhotonNetwork.Time + 2) return;
        for (var i = 0; i < positions.Length; ++i) {
            var position = positions[i];
            var rotation = rotations[i];
            // Each position must be finite and within 10,000 units of the origin (squared length
            // up to 1e8). Each rotation must be finite with a squared length between 0.8 and 1.2.
            if (!ValuableDynamics.Finite(position.x) || !ValuableDynamics.Finite(position.y) ||
                !ValuableDynamics.Finite(position.z) || position.sqrMagnitude > 100000000 ||
                !ValuableDynamics.Finite(rotation.x) || !ValuableDynamics.Finite(rotation.y) ||
                !ValuableDynamics.Finite(rotation.z) || !ValuableDynamics.Finite(rotation.w)) return;
            var length = rotation.x * rotation.x + rotation.y * rotation.y + rotation.z * rotation.z + rotation.w * rotation.w;
            if (length < .8f || length > 1.2f) return;
        }
        // For tubes, a kit cost must be present exactly when some tube is released, and the loss
        // state must accept the import before any pose is applied.
        if (_tubes && (mask == 0) != (kitCost == 0)) return;
        if (_tubes && !_tubeLoss.Import(kitCost, kitPaid)) return;
        _receivedAt = stamp;
        _received = true;
        for (var i = 0; i < _parts.Count; ++i) {
            var part = _parts[i];
            // Releases are applied locally as the mask reports them; a tube is never put back in
            // the case from here.
            if (_tubes && (mask & (1 << i)) != 0 && !part.released) Release(part);
            part.receivedPosition = positions[i];
            part.receivedRotation = rotations[i];
        }
    }

    private void ResetParts() {
        // Each part is returned to its original parent and rest pose with its release flags
        // cleared. Bodies are made kinematic during the move and then set back to kinematic for
        // tubes or non-hosts. Velocities are cleared only on bodies that stay dynamic.
        foreach (var part in _parts) { part.body.isKinematic = true; part.node.SetParent(part.parent, false); part.node.localPosition = part.rest; part.node.localRotation = part.rotation; part.released = false; part.releaseAge = 0; part.clearedCase = false; part.body.isKinematic = _tubes || !_host; part.collider.enabled = !_tubes; if (!part.body.isKinematic) { part.body.linearVelocity = Vector3.zero; part.body.angularVelocity = Vector3.zero; } }
        if (!_tubes) foreach (var part in _parts) { foreach (var collider in _caseColliders) if (collider != null) Physics.IgnoreCollision(part.collider, collider, true); foreach (var other in _parts) if (part != other) Physics.IgnoreCollision(part.collider, other.collider, true); }
        _inverted = 0; _received = false; _receivedAt = -1; _send = 0;
    }

    /// <summary>
    /// OnEnable also runs before Start, when _parts is still empty, which is why the count is
    /// checked.
    /// </summary>
    private void OnEnable() {
        if (_parts.Count == 0) return;
        if (!_tubes) { ResetParts(); return; }
        // Released tubes no longer sit under this object, so they have to be shown and hidden by
        // hand to follow it.
        foreach (var part in _parts) if (part.node != null && part.released) part.node.gameObject.SetActive(true);
    }

    private void OnDisable() {
        if (_parts.Count == 0) return;
        if (!_tubes) { ResetParts(); return; }
        foreach (var part in _parts) if (part.node != null && part.released) part.node.gameObject.SetActive(false);
    }

    private void OnDestroy() {
        if (_tubes && _impact != null) _impact.onAllBreaks.RemoveListener(TubesDamaged);
        // Released tubes are unparented and would outlive this object, so they are destroyed here.
        if (_tubes) foreach (var part in _parts) if (part.node != null && part.released) Destroy(part.node.gameObject);
    }

    private sealed class Part {
        /// <summary>
        /// parent, rest and rotation hold the original parent and local pose that ResetParts
        /// restores; the received fields hold the latest network pose.
        /// </summary>
        internal Transform node, parent;
        internal Vector3 rest, receivedPosition;
        internal Quaternion rotation, receivedRotation;
        internal Rigidbody body;
        internal Collider collider;
        internal bool released, clearedCase; internal float releaseAge;
    }
}

internal sealed class CentrifugeSampleContact : MonoBehaviour {
    internal CollectionPhysics owner;
    internal int index;
    private void OnCollisionEnter(Collision collision) {
        if (owner != null) owner.SampleHit(index, collision.relativeVelocity.magnitude);
    }
    private void OnTriggerEnter(Collider other) {
        var contact = other.GetComponentInParent<HurtCollider>();
        if (owner != null && contact != null && contact.isActiveAndEnabled && contact.physLogic &&
            (contact.physDestroy || contact.physImpact != HurtCollider.BreakImpact.None)) owner.SampleHit(index, 2);
    }
}
}
