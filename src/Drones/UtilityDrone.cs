/*
 * Adds per-kind behaviour to a drone item and keeps a static registry of enabled drones for the
 * static queries to scan. Start caches the drone and equip components and, depending on the kind,
 * starts a coroutine that overrides battery drain rates. FixedUpdate then routes Ghost, Repair and
 * Silencer drones to their tick, and each tick relies on Engaged (activated, not equipped, magnet
 * on and holding a target). Repair work and the haul-list change run only on the host or in
 * singleplayer. Silencer ticks publish a zone that NoiseFactorAt and IsPlayerSilenced read through
 * a once-per-frame cache.
 */
using System.Collections;
using System.Collections.Generic;
using IncreaseHardMod.Networking;
using IncreaseHardMod.Skills;
using UnityEngine;

namespace IncreaseHardMod.Drones;
using System.Linq;

internal sealed class UtilityDrone : MonoBehaviour
{
    public DroneKind kind;
    public int slot;
    /// <summary>
    /// OnEnable and OnDisable add and remove entries, so a disabled drone drops out of every static
    /// query.
    /// </summary>
    public static readonly List<UtilityDrone> All = new();
    internal ItemDrone Drone;
    private ItemEquippable _equip;
    private const float RepairPerSecond = 500f;
    private const float RepairPerFullBattery = 25000f;

    private void OnEnable() => All.Add(this);
    private void OnDisable() { All.Remove(this); GhostRelease(); }

    private void Start()
    {
        Drone = GetComponent<ItemDrone>();
        _equip = GetComponent<ItemEquippable>();
        if (kind == DroneKind.Repair) StartCoroutine(DisablePassiveDrain());
        if (kind == DroneKind.Link) StartCoroutine(SetLinkBattery());
        if (kind == DroneKind.Ghost || kind == DroneKind.Silencer) StartCoroutine(SetUtilityBattery());
    }
    // Ghost and Silencer drones use their own drain rate.
    private IEnumerator SetUtilityBattery()
    {
        // Skipping two frames places these writes after the first frames of setup, so a rate
        // assigned during them is replaced. The drone and its ItemBattery get the same value.
        yield return null; yield return null;
        float drain = LinkRouteRules.DrainRate(Gear.UtilityGearRules.GhostSilencerSeconds);
        if (Drone != null) Drone.batteryDrainRate = drain;
        var battery = GetComponent<ItemBattery>();
        if (battery != null) battery.batteryDrainRate = drain;
    }
    // The Link drone gets its own drain rate.
    private IEnumerator SetLinkBattery()
    {
        yield return null; yield return null;
        if (Drone != null) Drone.batteryDrainRate = LinkRouteRules.DrainRate(LinkRouteRules.ActiveSeconds);
        var battery = GetComponent<ItemBattery>();
        if (battery != null) battery.batteryDrainRate = LinkRouteRules.DrainRate(LinkRouteRules.ActiveSeconds);
    }
    private IEnumerator DisablePassiveDrain()
    {
        yield return null; yield return null;
        var battery = GetComponent<ItemBattery>();
        // Repair drones lose no charge while idle; RepairTick drains the battery only by the
        // repair work it does.
        if (battery != null) battery.batteryDrainRate = 0f;
        if (Drone != null) Drone.batteryDrainRate = 0f;
    }

    public bool Engaged => Drone != null && _equip != null && !_equip.isEquipped && Drone.itemActivated && Drone.magnetActive
        && (Drone.magnetTargetPhysGrabObject != null || Drone.playerAvatarTarget != null || Drone.magnetTargetRigidbody != null);
    public PhysGrabObject TargetPgo => Engaged ? Drone.magnetTargetPhysGrabObject : null;
    /// <summary>
    /// When no avatar is targeted directly, falls back to the avatar of a tumble target.
    /// </summary>
    public PlayerAvatar TargetPlayer => !Engaged ? null : Drone.playerAvatarTarget != null ? Drone.playerAvatarTarget : Drone.playerTumbleTarget != null ? Drone.playerTumbleTarget.playerAvatar : null;
    public Rigidbody TargetBody => Engaged ? (TargetPgo != null && TargetPgo.rb != null ? TargetPgo.rb : Drone.magnetTargetRigidbody) : null;
    public Vector3 AttachPoint()
    {
        // rayHitPosition is treated as a point local to the magnet target. Otherwise the point is
        // the held object's midpoint, or the drone itself when nothing is held.
        if (Drone.magnetTarget != null) return Drone.magnetTarget.TransformPoint(Drone.rayHitPosition);
        var pgo = TargetPgo;
        return pgo != null ? pgo.midPoint : transform.position;
    }

    private void FixedUpdate()
    {
        switch (kind)
        {
            case DroneKind.Ghost: GhostTick(); break;
            case DroneKind.Repair: RepairTick(); break;
            case DroneKind.Silencer: SilencerTick(); break;
        }
    }

    // Repair: +$500/s restored in $25,000-per-full-battery terms,
    // capped by the drone's own charge and the item's missing value.
    private void RepairTick()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        var pgo = TargetPgo;
        var valuable = pgo != null ? pgo.GetComponent<ValuableObject>() : null;
        var battery = GetComponent<ItemBattery>();
        // Sends the last value and stops when there is no valuable, no battery, no charge, or
        // nothing left to repair.
        if (valuable == null || battery == null || battery.batteryLife <= 0f || valuable.dollarValueCurrent >= valuable.dollarValueOriginal)
        {
            FlushRepairSync(true);
            _repairing = null;
            return;
        }
        // On a switch to a new target, the final value of the old one is sent first.
        if (_repairing != valuable)
        {
            FlushRepairSync(true);
            _repairing = valuable;
        }
        // The amount is the least of the rate, the missing value and what the charge can pay. At a
        // 0.02 s step that is $10 costing 0.04 battery, so a full 100 pays $25,000, about 50
        // seconds of work.
        float amount = Mathf.Min(RepairPerSecond * Time.fixedDeltaTime, valuable.dollarValueOriginal - valuable.dollarValueCurrent, battery.batteryLife / 100f * RepairPerFullBattery);
        valuable.dollarValueCurrent += amount;
        battery.batteryLife = Mathf.Max(0f, battery.batteryLife - amount / RepairPerFullBattery * 100f);
        _repairSync -= Time.fixedDeltaTime;
        // While repairing, the value goes out at most every 0.2 s rather than every physics step.
        if (_repairSync <= 0f) FlushRepairSync(false);
    }
    private float _repairSync;
    private ValuableObject _repairing;
    private void FlushRepairSync(bool force)
    {
        if (_repairing == null) return;
        _repairSync = .2f;
        ModNetwork.Instance?.BroadcastRepair(_repairing, _repairing.dollarValueCurrent);
    }

    // Ghost: the held valuable is taken off the round's haul list, and the held
    // object passes through players.
    private ValuableObject _ghosted;
    // Whether any Ghost drone currently holds this cargo.
    internal static bool ProtectsGhost(PhysGrabObject cargo) { foreach (var drone in All) if (drone != null && drone.kind == DroneKind.Ghost && drone.TargetPgo == cargo) return true; return false; }
    private static IEnumerable<Collider> PlayerColliders()
    {
        if (PlayerController.instance != null)
            foreach (var collider in PlayerController.instance.GetComponentsInChildren<Collider>(true))
                if (collider != null && !collider.isTrigger) yield return collider;
        var players = GameDirector.instance != null ? GameDirector.instance.PlayerList : null;
        if (players == null) yield break;
        foreach (var player in players)
        {
            if (player == null) continue;
            foreach (var collider in player.GetComponentsInChildren<Collider>(true))
                if (collider != null && !collider.isTrigger) yield return collider;
            if (player.tumble != null && player.tumble.colliders != null)
                foreach (var collider in player.tumble.colliders)
                    if (collider != null && !collider.isTrigger) yield return collider;
        }
    }
    private void GhostRelease()
    {
        if (_ghosted == null) return;
        if (SemiFunc.IsMasterClientOrSingleplayer()) _ghosted.inStartRoom = false;
        _ghosted = null;
    }

    private float _ghostRefresh;
    private readonly List<(Collider A, Collider B)> _ignored = new();
    private void RestoreFreedColliders()
    {
        for (int i = _ignored.Count - 1; i >= 0; i--)
        {
            var (a, b) = _ignored[i];
            if (a == null || b == null) { _ignored.RemoveAt(i); continue; }
            if (!a.bounds.Intersects(b.bounds)) { Physics.IgnoreCollision(a, b, false); _ignored.RemoveAt(i); }
        }
    }

    /// <summary>
    /// Unlike ProtectsGhost, this checks the remembered ghosted valuable rather than the live
    /// magnet target.
    /// </summary>
    public static bool IsGhosted(ValuableObject v)
    {
        if (v == null) return false;
        foreach (var d in All)
            if (d.kind == DroneKind.Ghost && d._ghosted == v) return true;
        return false;
    }

    private void GhostTick()
    {
        var pgo = TargetPgo;
        var valuable = pgo != null ? pgo.GetComponent<ValuableObject>() : null;
        if (pgo == null) { GhostRelease(); RestoreFreedColliders(); return; }
        // On a new target, the old valuable is released first, and the host takes the new one off
        // the round's dollar haul list.
        if (_ghosted != valuable)
        {
            GhostRelease();
            _ghosted = valuable;
            if (valuable != null && SemiFunc.IsMasterClientOrSingleplayer())
                RoundDirector.instance.dollarHaulList.Remove(valuable.gameObject);
        }
        _ghostRefresh -= Time.fixedDeltaTime;
        if (_ghostRefresh > 0f) return;
        // Renewing every 0.5 s keeps PlayerCargoPassThrough's 0.65 s window from lapsing while the
        // object is held.
        _ghostRefresh = .5f;
        PlayerCargoPassThrough.Keep(pgo);
    }

    // Silencer: noise inside the drone's halo is scaled by the configured multiplier.
    private struct QuietZone { public Bounds Bounds; public PlayerAvatar Player; }
    private static readonly List<QuietZone> Zones = new();
    private static int _zonesFrame = -1;
    private bool _quiet; private Bounds _quietBounds; private PlayerAvatar _quietPlayer;
    private void SilencerTick()
    {
        if (!Engaged) { _quiet = false; return; }
        _quiet = true;
        var player = TargetPlayer;
        _quietPlayer = player;
        var targetTransform = Drone.magnetTarget != null ? Drone.magnetTarget : null;
        var targetBody = Drone.magnetTargetRigidbody;
        var colliders = targetBody != null ? targetBody.GetComponentsInChildren<Collider>() : targetTransform != null ? targetTransform.GetComponentsInChildren<Collider>() : null;
        // The zone is a 1.2 by 2.2 by 1.2 box centred one unit above a targeted player. Failing
        // that, it is the union of the target's colliders, and failing both, a unit box at the
        // attach point.
        var bounds = player != null ? new Bounds(player.transform.position + Vector3.up, new Vector3(1.2f, 2.2f, 1.2f)) : colliders != null && colliders.Length > 0 ? colliders[0].bounds : new Bounds(AttachPoint(), Vector3.one);
        if (player == null && colliders != null) for (int i = 1; i < colliders.Length; i++) bounds.Encapsulate(colliders[i].bounds);
        // Expand grows each dimension by 0.8 in total, 0.4 per side, so the player box becomes 2
        // by 3 by 2.
        bounds.Expand(.8f);
        _quietBounds = bounds;
    }
    private static void RefreshZones()
    {
        // Rebuilt at most once per frame from the state the latest Silencer ticks left, so many
        // queries in one frame share one list.
        if (_zonesFrame == Time.frameCount) return;
        _zonesFrame = Time.frameCount;
        Zones.Clear();
        foreach (var drone in All) if (drone.kind == DroneKind.Silencer && drone._quiet) Zones.Add(new QuietZone { Bounds = drone._quietBounds, Player = drone._quietPlayer });
    }
    public static float NoiseFactorAt(Vector3 position)
    {
        RefreshZones();
        // The first containing zone decides, so overlapping zones do not stack the multiplier.
        foreach (var zone in Zones) { if (zone.Bounds.Contains(position)) return ModConfig.SilencerNoiseMultiplier.Value; }
        return 1f;
    }
    public static bool IsPlayerSilenced(PlayerAvatar player)
    {
        if (player == null) return false;
        RefreshZones();
        // True when an engaged Silencer drone targets this player; the player's position is not
        // checked.
        foreach (var zone in Zones) if (zone.Player == player) return true;
        return false;
    }
}
