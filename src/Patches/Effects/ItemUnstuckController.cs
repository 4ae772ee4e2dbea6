/*
 * On the host or in singleplayer during a level, a controller scans the valuable list once per
 * second and adds a ValuableGuard to any valuable that lacks one. Every half second, each guard
 * keeps its valuable indestructible until the first grab. It also tracks whether the valuable
 * rests embedded in static world geometry or is being pulled by a player against opposed world
 * contacts. If either state lasts long enough, it teleports the valuable to a recent clear pose or
 * a nearby clear spot, releases grabbers and shows a toast. A guard relocates its valuable at most
 * once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace IncreaseHardMod.Patches.Effects;

/// <summary>
/// Keeps valuables playable: attaches a ValuableGuard to each valuable in the level, which
/// protects it until first grabbed and relocates it only when it is genuinely stuck.
/// </summary>
internal sealed class ItemUnstuckController : MonoBehaviour
{
    /// <summary>
    /// Shows a three-second info toast keyed "unstuck" with the cleaned valuable name, and does
    /// nothing when the feature is off.
    /// </summary>
    internal static void NotifyRelocated(ValuableObject v)
    {
        if (!ModConfig.ItemUnstuckEnabled.Value)
            return;
        IncreaseHardMod.Hud.HudNotify.Toast(
            (Localization.GameLanguage.Russian ? "Застрявшая добыча перемещена" : "Relocated stuck loot") + ": "
                                               + Clean(v != null ? v.name : "valuable"),
            IncreaseHardMod.Hud.HudStyle.Info, 3f, "unstuck");
    }

    private const float EnsureInterval = 1f;
    private float _ensureTimer;

    private void Update()
    {
        if (!ModConfig.ItemUnstuckEnabled.Value)
            return;
        if (!SafeRunIsLevel())
            return;
        if (!SemiFunc.IsMasterClientOrSingleplayer())
            return;

        if (!(ModConfig.ValuableInvulnerableUntilGrab.Value || ModConfig.ValuableRelocateStuck.Value))
            return;

        // The timer starts at zero, so the first scan runs at once and later scans wait
        // EnsureInterval.
        _ensureTimer -= Time.deltaTime;
        if (_ensureTimer > 0f)
            return;
        _ensureTimer = EnsureInterval;

        var director = ValuableDirector.instance;
        if (director == null || director.valuableList == null)
            return;
        foreach (var v in director.valuableList)
        {
            if (v == null)
                continue;
            if (v.GetComponent<ValuableGuard>() != null)
                continue;
            v.gameObject.AddComponent<ValuableGuard>();
        }
    }

    /// <summary>
    /// For example, "Valuable Vase(Clone)" becomes "Vase" before the mod tag is stripped.
    /// </summary>
    internal static string Clean(string name)
    {
        if (string.IsNullOrEmpty(name))
            return "valuable";
        var cloneIndex = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        if (cloneIndex >= 0)
            name = name.Substring(0, cloneIndex);
        return PingController.WithoutModTag(name.Replace("Valuable ", "").Trim());
    }

    private static bool SafeRunIsLevel()
    {
        try
        {
            return SemiFunc.RunIsLevel();
        }
        catch
        {
            return false;
        }
    }
}

/// <summary>
/// Holds all stuck-detection state for one valuable. Its timers advance in CheckInterval steps
/// rather than real time.
/// </summary>
internal sealed class ValuableGuard : MonoBehaviour
{
    private const float CheckInterval = 0.5f;
    /// <summary>
    /// Compared squared, so 0.35 m/s becomes a threshold of 0.1225.
    /// </summary>
    private const float RestSpeed = 0.35f;
    /// <summary>
    /// Minimum penetration for the resting embed test. The held test uses a size-based depth
    /// instead.
    /// </summary>
    private const float EmbedDepth = 0.12f;

    private ValuableObject _v;
    private PhysGrabObject _pgo;
    private Rigidbody _rb;
    private bool _grabbedOnce;
    private bool _relocated;
    private float _checkTimer;
    private float _stuckTimer;
    private Vector3 _safePos;
    private Quaternion _safeRot;
    private bool _haveSafe;
    /// <summary>
    /// World contact normals from the latest physics step, capped at 24.
    /// </summary>
    private readonly List<Vector3> _contactNormals = new List<Vector3>();
    private float _contactTime = -10f;
    private Vector3 _pullAnchor;
    private Quaternion _pullRotation;
    /// <summary>
    /// _pullAnchor and _pullRotation record where a failed pull started while this flag is set.
    /// </summary>
    private bool _pullPending;

    private void Awake()
    {
        _v = GetComponent<ValuableObject>();
        _pgo = GetComponent<PhysGrabObject>();
        _rb = GetComponent<Rigidbody>();
    }

    private void Update()
    {
        // Clears pending progress when components are missing or the feature is off, so
        // re-enabling starts fresh.
        if (_v == null || _pgo == null || !ModConfig.ItemUnstuckEnabled.Value)
        {
            _stuckTimer = 0f;
            _pullPending = false;
            return;
        }
        if (!SemiFunc.IsMasterClientOrSingleplayer())
            return;
        bool isLevel;
        try { isLevel = SemiFunc.RunIsLevel(); } catch { return; }
        if (!isLevel)
            return;

        _checkTimer -= Time.deltaTime;
        if (_checkTimer > 0f)
            return;
        _checkTimer = CheckInterval;

        bool grabbedNow = _pgo.grabbed;
        if (grabbedNow)
            _grabbedOnce = true;

        // A 0.75 s override renewed every 0.5 s keeps the valuable continuously indestructible
        // until its first grab.
        if (ModConfig.ValuableInvulnerableUntilGrab.Value && !_grabbedOnce)
            _pgo.OverrideIndestructible(0.75f);

        if (ModConfig.ValuableRelocateStuck.Value)
            StuckLogic(grabbedNow);
        else
        {
            _stuckTimer = 0f;
            _pullPending = false;
        }
    }

    private void StuckLogic(bool grabbed)
    {
        if (_relocated)
            return;
        // Dead valuables and valuables in a cart are not relocated and lose any accumulated time.
        bool excluded = _pgo.dead || (_pgo.impactDetector != null && _pgo.impactDetector.inCart);
        if (excluded)
        {
            _stuckTimer = 0f;
            _pullPending = false;
            return;
        }
        if (grabbed)
        {
            CheckFailedPull();
            return;
        }
        // Letting go after a pull attempt discards the pull's time, so resting-stuck timing starts
        // from zero.
        if (_pullPending)
            _stuckTimer = 0f;
        _pullPending = false;

        var slow = _rb == null || _rb.linearVelocity.sqrMagnitude < RestSpeed * RestSpeed;
        var embedded = IsEmbedded();
        // Stuck time grows 0.5 s per check, and the threshold is at least 2 s. With a setting of
        // 1, four consecutive embedded, slow checks trigger relocation.
        if (embedded && slow)
        {
            _stuckTimer += CheckInterval;
            if (_stuckTimer >= Mathf.Max(2f, ModConfig.ValuableStuckSeconds.Value))
            {
                Relocate(Vector3.zero, Vector3.zero, false);
                _stuckTimer = 0f;
            }
        }
        else
        {
            _stuckTimer = 0f;
            // A slow, non-embedded pose that passes the overlap test is saved as the fallback pose
            // for recovery.
            if (!embedded && slow && IsClear(transform.position, transform.rotation))
            {
                _safePos = _pgo.transform.position;
                _safeRot = _pgo.transform.rotation;
                _haveSafe = true;
            }
        }
    }

    private bool IsWorld(Collider other)
    {
        // Treats only static, non-trigger colliders outside this object and outside any grabbable
        // object as world geometry.
        return other != null && !other.isTrigger && !other.transform.IsChildOf(transform)
               && other.attachedRigidbody == null && other.GetComponentInParent<PhysGrabObject>() == null;
    }

    private void OnCollisionStay(Collision collision)
    {
        if (_pgo == null || !ModConfig.ItemUnstuckEnabled.Value || !ModConfig.ValuableRelocateStuck.Value
            || !SemiFunc.IsMasterClientOrSingleplayer() || !IsWorld(collision.collider))
            return;
        // Resetting when fixedTime changes gathers the normals from all world colliders touched in
        // one physics step together.
        if (_contactTime != Time.fixedTime)
        {
            _contactNormals.Clear();
            _contactTime = Time.fixedTime;
        }
        for (var i = 0; i < collision.contactCount && _contactNormals.Count < 24; i++)
            _contactNormals.Add(collision.GetContact(i).normal);
    }

    private void CheckFailedPull()
    {
        // Takes the grabber with the largest gap between its puller position and grab point. That
        // player's camera position, or else the grabber's own position, becomes the eye.
        var offset = Vector3.zero;
        var eye = Vector3.zero;
        if (_pgo.playerGrabbing != null)
        {
            foreach (var grabber in _pgo.playerGrabbing)
            {
                if (grabber == null || grabber.grabbedPhysGrabObject != _pgo || grabber.physGrabPoint == null)
                    continue;
                var candidate = grabber.physGrabPointPullerPosition - grabber.physGrabPoint.position;
                if (candidate.sqrMagnitude <= offset.sqrMagnitude)
                    continue;
                offset = candidate;
                eye = grabber.playerAvatar != null && grabber.playerAvatar.localCamera != null
                    ? grabber.playerAvatar.localCamera.GetOverrideTransform().position
                    : grabber.transform.position;
            }
        }

        // A pull counts only if the gap is at least 0.5 m and the valuable either hit opposed
        // world surfaces within the last 0.75 s or penetrates world geometry by the size-based
        // depth, with no centre test.
        var pull = offset.sqrMagnitude >= 0.5f * 0.5f;
        if (!pull || !((Time.fixedTime - _contactTime <= 0.75f && UnstuckGeometry.Opposed(_contactNormals))
                       || IsEmbedded(false)))
        {
            _stuckTimer = 0f;
            _pullPending = false;
            return;
        }

        // Moving more than 0.05 m or turning more than 5 degrees means the pull is making
        // progress, so the anchor resets and timing restarts.
        var anchorMoved = Vector3.Distance(transform.position, _pullAnchor) > 0.05f
                          || Quaternion.Angle(transform.rotation, _pullRotation) > 5f;
        if (!_pullPending || anchorMoved)
        {
            _pullPending = true;
            _pullAnchor = transform.position;
            _pullRotation = transform.rotation;
            _stuckTimer = 0f;
            return;
        }
        _stuckTimer += CheckInterval;
        if (_stuckTimer < Mathf.Max(2f, ModConfig.ValuableStuckSeconds.Value))
            return;
        Relocate(offset.normalized, eye, true);
        _stuckTimer = 0f;
    }

    private bool IsClear(Vector3 position, Quaternion rotation)
    {
        return UnstuckGeometry.IsClear(transform, GetComponentsInChildren<Collider>(), position, rotation,
            other => other != null && !other.isTrigger && !other.transform.IsChildOf(transform));
    }

    /// <summary>
    /// Tries the last safe pose first if the valuable is not held, lies within 4 m and is still
    /// clear. Otherwise it steps 0.25 m to 2 m outward in 0.25 m increments along each direction,
    /// keeping the current rotation.
    /// </summary>
    private bool TryRecoveryPose(Vector3 pull, Vector3 eye, bool held, out Vector3 position, out Quaternion rotation)
    {
        position = transform.position;
        rotation = transform.rotation;

        if (!held && _haveSafe && Vector3.Distance(position, _safePos) <= 4f && IsClear(_safePos, _safeRot))
        {
            position = _safePos;
            rotation = _safeRot;
            return true;
        }

        var centreOffset = _pgo.centerPoint - transform.position;
        // Held candidates follow the pull, tilted slightly upward or to either side. Unheld
        // candidates are up, the four horizontal world axes, and the four upward diagonals.
        var directions = held
            ? new[] { pull, (pull + Vector3.up * 0.35f).normalized, (pull + Vector3.Cross(Vector3.up, pull) * 0.4f).normalized, (pull - Vector3.Cross(Vector3.up, pull) * 0.4f).normalized }
            : new[] { Vector3.up, Vector3.right, Vector3.left, Vector3.forward, Vector3.back, (Vector3.up + Vector3.right).normalized, (Vector3.up + Vector3.left).normalized, (Vector3.up + Vector3.forward).normalized, (Vector3.up + Vector3.back).normalized };

        for (var step = 0.25f; step <= 2.0f; step += 0.25f)
        {
            foreach (var direction in directions)
            {
                var candidate = transform.position + direction * step;
                if (!IsClear(candidate, rotation))
                    continue;
                // A held candidate's centre must be visible from the grabbing player's eye past
                // world geometry.
                if (held && !UnstuckGeometry.Visible(eye, candidate + centreOffset, IsWorld))
                    continue;
                position = candidate;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// With requireBuriedCentre set, the centre point must be inside world geometry and penetration
    /// must reach EmbedDepth. Without it, only PullEmbedDepth of the collider size is required.
    /// </summary>
    private bool IsEmbedded(bool requireBuriedCentre = true)
    {
        if (requireBuriedCentre && !CenterBuried())
            return false;

        var colliders = GetComponentsInChildren<Collider>();
        if (colliders == null || colliders.Length == 0)
            return false;
        foreach (var col in colliders)
        {
            if (col == null || col.isTrigger || !col.enabled)
                continue;
            var b = col.bounds;
            var minPen = requireBuriedCentre ? EmbedDepth : UnstuckGeometry.PullEmbedDepth(b.size);
            // The axis-aligned bounds box only finds nearby colliders, and ComputePenetration
            // measures the actual depth.
            var hits = Physics.OverlapBox(b.center, b.extents, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore);
            foreach (var other in hits)
            {
                if (other == null || other == col || other.isTrigger)
                    continue;
                if (other.attachedRigidbody != null)
                    continue;
                if (other.GetComponentInParent<PhysGrabObject>() != null)
                    continue;
                if (Physics.ComputePenetration(col, col.transform.position, col.transform.rotation,
                    other, other.transform.position, other.transform.rotation,
                    out _, out var dist) && dist >= minPen)
                    return true;
            }
        }
        return false;
    }

    private bool CenterBuried()
    {
        var point = _pgo != null ? _pgo.centerPoint : transform.position;
        // A 6 cm sphere at the centre point touching any static, non-grabbable collider counts as
        // a buried centre.
        var hits = Physics.OverlapSphere(point, 0.06f, ~0, QueryTriggerInteraction.Ignore);
        if (hits == null)
            return false;
        foreach (var other in hits)
        {
            if (other == null || other.isTrigger || other.attachedRigidbody != null)
                continue;
            if (other.GetComponentInParent<PhysGrabObject>() != null)
                continue;
            return true;
        }
        return false;
    }

    private void Relocate(Vector3 pull, Vector3 eye, bool held)
    {
        if (!TryRecoveryPose(pull, eye, held, out var target, out var targetRotation))
            return;

        // Releases each current grabber for 0.75 s, iterating a copy of the list.
        if (_pgo.playerGrabbing != null)
        {
            foreach (var grabber in _pgo.playerGrabbing.ToArray())
            {
                if (grabber != null)
                    grabber.OverrideGrabRelease(
                        _pgo.photonView != null ? _pgo.photonView.ViewID : -1, 0.75f);
            }
        }
        // Grab disable for 0.75 s, zero grab force, and 2 s indestructible and break-effect
        // overrides surround the teleport. The velocities are then cleared so no momentum carries
        // over.
        _pgo.OverrideGrabDisable(0.75f);
        _pgo.OverrideGrabForceZero();
        _pgo.OverrideIndestructible(2f);
        _pgo.OverrideBreakEffects(2f);
        _pgo.Teleport(target, targetRotation);
        if (_rb != null)
        {
            _rb.linearVelocity = Vector3.zero;
            _rb.angularVelocity = Vector3.zero;
            _rb.WakeUp();
        }
        // StuckLogic checks this flag first, so this guard never relocates the valuable again.
        _relocated = true;
        ItemUnstuckController.NotifyRelocated(_v);
    }

}
