/*
 * Simulates one courier bot as plain state (position, yaw, health, timers) that the caller
 * advances by calling Tick with the frame time and the truck position. Tick returns at most one
 * notice with a string argument per call. Orders come in through the Try methods, which check
 * their preconditions in a fixed order and return a CourierReason to refuse, or null to accept. An
 * accepted order begins a job through Start, which first cancels the running one. Tick then drives
 * a phase machine that walks the bot along nav mesh paths with MoveTo and steers carried items
 * with Hold by setting their rigidbody velocity. Two static dictionaries are shared by every
 * courier, one for monster warnings and one for soul reservations per hatch, so bots neither
 * repeat a warning nor overfill a hatch.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using IncreaseHardMod.Gear;
using IncreaseHardMod.Monsters;
using IncreaseHardMod.Quests;
using IncreaseHardMod.Skills;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;
using Time = UnityEngine.Time;

namespace IncreaseHardMod.Courier;

// the courier bot: it follows its owner on the nav mesh, carries items for them, charges
// batteries, tows carts, warns about monsters and takes hits from enemies while it works.
internal sealed class CourierSim {
    /// <summary>
    /// The phase says which leg of a job is running, and Job says what was ordered. A Charge job
    /// that starts from the floor runs ToItem, ToCharger, AtCharger and then Deliver. A soul job
    /// reuses ToItem and Deliver for the walk to its hatch. Follow is the idle phase, and Warn is
    /// entered only while idle.
    /// </summary>
    private enum Phase : byte { Follow, ToItem, ToCharger, AtCharger, Towing, Deliver, Warn }

    // ChargingStation.chargeFloat: a station with no charge left cannot charge a battery.
    private static readonly AccessTools.FieldRef<ChargingStation, float> ChargeLeft =
        AccessTools.FieldRefAccess<ChargingStation, float>("chargeFloat");

    // monsters the couriers have already warned about, and until when.  cleared on a new level.
    private static readonly Dictionary<EnemyParent, float> WarnedUntil =
        new Dictionary<EnemyParent, float>();

    // every soul a courier is taking to a hatch, with the value it will add there.  a second
    // courier sending a soul to the same hatch has to count the first one's.
    private static readonly Dictionary<PhysGrabObject, (ItemValuableBox hatch, float value)>
        SoulsOnTheWay = new Dictionary<PhysGrabObject, (ItemValuableBox, float)>();

    internal readonly int Actor; // 0 = host's bot, otherwise courier_bot_<actor>

    /// <summary>
    /// The player whose skill levels set every stat through Level; Tick does nothing while it is
    /// null.
    /// </summary>
    internal PlayerAvatar Owner;
    /// <summary>
    /// Simulated position; MoveTo, Ground snaps, knockback and catch-up teleports change it, and
    /// nothing here moves a transform.
    /// </summary>
    internal Vector3 Pos;
    /// <summary>
    /// Heading in degrees around the vertical axis; Fwd and HoldPoint derive directions from it.
    /// </summary>
    internal float Yaw;
    internal float Hp = CourierRules.MaxHealth;
    /// <summary>
    /// While true, Tick returns early until DownUntil passes, then revives him at the truck.
    /// </summary>
    internal bool Down;
    /// <summary>
    /// Lets MoveTo head straight for the goal when the nav mesh gives only a partial path or none,
    /// and raises the hold points.
    /// </summary>
    internal bool Flying;
    internal float DownUntil;
    /// <summary>
    /// DashUntil raises speed through CourierRules.Speed; DashReadyAt blocks the next TryDash until
    /// the cooldown ends.
    /// </summary>
    internal float DashUntil;
    internal float DashReadyAt;
    private float _findAt = -1f; // when the bot will turn up an upgrade
    /// <summary>
    /// Reused between repaths; _corners holds the corners still ahead, and reached ones are dropped
    /// from the front.
    /// </summary>
    private readonly NavMeshPath _path = new NavMeshPath();
    private readonly List<Vector3> _corners = new List<Vector3>();
    /// <summary>
    /// Starts far away so the first MoveTo call always counts as a new goal and calculates a path.
    /// </summary>
    private Vector3 _pathGoal = new Vector3(1e6f, 0, 0);
    /// <summary>
    /// The closest distance to the current goal reached so far; MoveTo uses it to tell progress
    /// from being stuck.
    /// </summary>
    private float _bestDistance = float.MaxValue;
    /// <summary>
    /// Per hurt collider, the time before it may hurt him again, so one trap cannot deal damage
    /// every 0.2 s check.
    /// </summary>
    private readonly Dictionary<HurtCollider, float> _hitCooldown = new Dictionary<HurtCollider, float>();
    /// <summary>
    /// Items carried in his backpack; entries can become destroyed objects, so each reader prunes
    /// nulls first.
    /// </summary>
    private readonly List<PhysGrabObject> _stash = new List<PhysGrabObject>();
    /// <summary>
    /// Below zero while the soul has not reached its hatch; SoulTick reads a value of zero or more
    /// as proof the soul was fed in.
    /// </summary>
    private float _atHatchSince = -1f;

    /// <summary>
    /// None while idle; every other value makes OnDelivery true, which turns on hazard and monster
    /// damage.
    /// </summary>
    internal CourierJob Job;
    private Phase _phase;
    private PhysGrabObject _item;
    private PlayerAvatar _ally;
    private PlayerDeathHead _head;
    private PhysGrabCart _cart;
    private float _chargeStarted;
    /// <summary>
    /// Set when a charge trip fails; the battery is still brought back, and the reason is reported
    /// only after delivery.
    /// </summary>
    private CourierReason? _chargeFailure;
    /// <summary>
    /// Mood timers compared against Time.time by Mood and Flags; a value in the past means off.
    /// </summary>
    private float _happyUntil;
    private float _surprisedUntil;
    private float _sadUntil;
    /// <summary>
    /// Base time for the 120 s give-up and the soul job limit; BeginChargeReturn resets it so the
    /// return trip gets its own time.
    /// </summary>
    private float _jobStarted;
    /// <summary>
    /// Health regrows only after 8 s without a hit.
    /// </summary>
    private float _lastHit;
    /// <summary>
    /// MoveTo recalculates the path at this time even if the goal did not move.
    /// </summary>
    private float _repathAt;
    /// <summary>
    /// The last time MoveTo got closer to its goal; after 4 s without progress he is placed near
    /// the goal.
    /// </summary>
    private float _progressAt;
    /// <summary>
    /// Seconds the held item has spent more than 2.5 m from its hold point; Hold teleports it after
    /// 1.5 s.
    /// </summary>
    private float _itemAwayFor;
    /// <summary>
    /// Throttle for the hazard sphere check, every 0.2 s.
    /// </summary>
    private float _nextHazardCheck;
    internal float HitUntil;
    /// <summary>
    /// Per monster, the time before it may try to bite him again.
    /// </summary>
    private readonly Dictionary<EnemyParent, float> _monsterCooldown = new Dictionary<EnemyParent, float>();
    /// <summary>
    /// Throttle for Monsters (0.3 s); _nextNotice spaces out chances to draw a monster to him.
    /// </summary>
    private float _nextMonsterCheck;
    private float _nextNotice;
    /// <summary>
    /// The owner position from the previous FollowSpot call, used to tell whether the owner is
    /// walking.
    /// </summary>
    private Vector3 _ownerLast;
    private float _ownerStillSince;
    /// <summary>
    /// The remembered spot in front of a standing owner; it is cleared as soon as the owner moves.
    /// </summary>
    private Vector3? _frontSpot;

    // the warning stance: which monster, where he stands and which way he faces.
    private static UnityEngine.Object _warnLevel;
    private EnemyParent _warnMonster;
    private Vector3 _warnSpot;
    private Vector3 _warnLook;
    private float _warnStarted;
    /// <summary>
    /// The end of the pointing pose, set when he arrives or gives up running.
    /// </summary>
    private float _warnUntil;
    /// <summary>
    /// TryWarn runs at most every 0.3 s while idle.
    /// </summary>
    private float _nextWarnScan;
    /// <summary>
    /// False while running to _warnSpot; true while pointing, which also sets the Pointing flag.
    /// </summary>
    private bool _warnArrived;

    // the hatch the soul he is fetching or carrying is meant for, and what it is worth.
    private ItemValuableBox _soulBox;
    /// <summary>
    /// The soul's current dollar value, mirrored into SoulsOnTheWay and reported when the soul goes
    /// in.
    /// </summary>
    private float _soulValue;
    /// <summary>
    /// TryCollectSoul runs at most every 0.5 s while idle.
    /// </summary>
    private float _nextSoulScan;

    /// <summary>
    /// Creates a bot at start, facing the owner's heading, or 0 degrees without an owner.
    /// </summary>
    internal CourierSim(int actor, PlayerAvatar owner, Vector3 start, bool rollFind) {
        Actor = actor;
        Owner = owner;
        Pos = start;
        Hp = MaxHp;
        Yaw = owner != null ? owner.transform.eulerAngles.y : 0f;
        // With rollFind, a roll against the luck skill's find chance schedules an upgrade find 40
        // to 200 s after creation.
        if (rollFind && Random.value < CourierRules.FindChance(Level("IHM_ST_CourierLuck"))) {
            _findAt = Time.time + Random.Range(40f, 200f);
        }
    }

    // the owner's skill levels
    internal int Level(string node) => SkillEffects.Level(Owner, node);
    /// <summary>
    /// Recomputed on each access, so a change in the health skill takes effect at once;
    /// regeneration and respawn use it as the cap.
    /// </summary>
    internal float MaxHp => CourierRules.Health(Level("IHM_ST_CourierHealth"));
    internal int Slots => CourierRules.Slots(Level("IHM_ST_CourierPack"));

    /// <summary>
    /// True for the job item and for anything in the backpack.
    /// </summary>
    internal bool HasItem(PhysGrabObject item) => _item == item || _stash.Contains(item);

    /// <summary>
    /// Joins the item labels with '|' in backpack order, after dropping destroyed entries. An empty
    /// backpack gives an empty string, and an item without ItemAttributes gives an empty segment.
    /// </summary>
    internal string StashLabels() {
        _stash.RemoveAll(item => item == null);
        var names = new List<string>();
        foreach (PhysGrabObject item in _stash) {
            names.Add(ItemLabel(item));
        }
        return string.Join("|", names);
    }

    /// <summary>
    /// Checks run in this order: held by the owner, not a valuable, room in the backpack, light
    /// enough. A full backpack is reported before weight.
    /// </summary>
    internal CourierReason? TryStash(PhysGrabObject item) {
        if (!(HeldByOwner(item))) {
            return CourierReason.NotHolding;
        }
        if (item.GetComponent<ValuableObject>() != null) {
            return CourierReason.Valuable;
        }
        // Destroyed items are pruned first so they do not take up slots.
        _stash.RemoveAll(stored => stored == null);
        if (_stash.Count >= Slots) {
            return CourierReason.BackpackFull;
        }
        if (TooHeavy(item)) {
            return CourierReason.TooHeavy;
        }
        // The item is released from every grabber and deactivated for 0.5 s; Tick renews that
        // every frame for as long as it is stashed.
        TakeFromHands(item);
        _stash.Add(item);
        item.OverrideDeactivate(0.5f);
        _happyUntil = Time.time + 1f;
        return null;
    }

    /// <summary>
    /// The index refers to the pruned backpack list, the same order StashLabels reports; an index
    /// out of range returns false without changes.
    /// </summary>
    internal bool TryUnstash(int index) {
        _stash.RemoveAll(item => item == null);
        if (index < 0 || index >= _stash.Count) {
            return false;
        }
        PhysGrabObject item = _stash[index];
        _stash.RemoveAt(index);
        // Dropped 0.8 m up and 0.45 m ahead of him.
        Release(item, Pos + Vector3.up * 0.8f + Fwd() * 0.45f);
        return true;
    }

    /// <summary>
    /// Items are stacked 0.35 m apart so they do not appear inside each other: the first at 0.8 m,
    /// the third at 1.5 m.
    /// </summary>
    internal void UnstashAll() {
        _stash.RemoveAll(item => item == null);
        for (int i = 0; i < _stash.Count; i++) {
            Release(_stash[i], Pos + Vector3.up * (0.8f + 0.35f * i));
        }
        _stash.Clear();
    }

    /// <summary>
    /// Clears the deactivation override before teleporting, then gives a small upward push.
    /// </summary>
    private static void Release(PhysGrabObject item, Vector3 at) {
        item.OverrideDeactivateReset();
        item.Teleport(at, item.transform.rotation);
        if (item.rb != null) {
            item.rb.linearVelocity = Vector3.up * 0.5f;
        }
    }

    /// <summary>
    /// Carrying excludes ToItem and Towing, since the item is not yet held in ToItem and a towed
    /// cart is not _item.
    /// </summary>
    internal bool OnDelivery => Job != CourierJob.None;
    internal bool Carrying => _item != null && _phase is Phase.ToCharger or Phase.AtCharger or Phase.Deliver;
    /// <summary>
    /// Surprised has priority over Sad, and Sad over Focus or Neutral; a disabled owner keeps him
    /// sad.
    /// </summary>
    internal CourierMood Mood {
        get {
            if (Time.time < _surprisedUntil) {
                return CourierMood.Surprised;
            }
            if (Time.time < _sadUntil || (Owner != null && Owner.isDisabled)) {
                return CourierMood.Sad;
            }
            return Job != CourierJob.None ? CourierMood.Focus : CourierMood.Neutral;
        }
    }
    /// <summary>
    /// Independent bits OR'd together; Carrying is also set while towing.
    /// </summary>
    internal CourierFlags Flags =>
        (Time.time < _happyUntil ? CourierFlags.Happy : CourierFlags.None) |
        (Carrying || _phase == Phase.Towing ? CourierFlags.Carrying : CourierFlags.None) |
        (Flying ? CourierFlags.Flying : CourierFlags.None) |
        (Down ? CourierFlags.Down : CourierFlags.None) |
        (Time.time < DashUntil ? CourierFlags.Dashing : CourierFlags.None) |
        (Time.time < HitUntil ? CourierFlags.Hit : CourierFlags.None) |
        (_phase == Phase.Warn && _warnArrived ? CourierFlags.Pointing : CourierFlags.None) |
        // a soul is held out in front of the snout
        ((Job == CourierJob.Soul && Carrying) ? CourierFlags.InFront : CourierFlags.None);

    /// <summary>
    /// Shows happy for 1.8 s and ends any sadness at once.
    /// </summary>
    internal void Petted() {
        _happyUntil = Time.time + 1.8f;
        _sadUntil = 0f;
    }

    // an item nobody is holding, that can be grabbed right now and is not an equipped item
    internal static bool CanPickUp(PhysGrabObject item) {
        // Refused when destroyed, grabbed by anyone, grab-disabled, kinematic, without a
        // rigidbody, or inactive.
        if (item == null || item.dead || item.grabbed || item.playerGrabbing.Count > 0 ||
            item.grabDisableTimer > 0f || item.rb == null || item.rb.isKinematic || !item.gameObject.activeInHierarchy) {
            return false;
        }
        ItemEquippable equippable = item.GetComponent<ItemEquippable>();
        // An equippable item counts only while it is neither equipped nor in the middle of
        // equipping or unequipping.
        return equippable == null || !(equippable.isEquipped || equippable.isEquipping || equippable.isUnequipping);
    }

    // the order matters: already full, then no charger worth using, then too heavy.
    internal CourierReason? TryCharge(PhysGrabObject item, bool pickUp) {
        // With pickUp the item must be free and lying within 10 m of the owner; without it, the
        // owner must be handing it over.
        if (item == null || item.dead) {
            return CourierReason.Gone;
        }
        if (pickUp) {
            if (!(CanPickUp(item))) {
                return CourierReason.ItemBusy;
            }
            const float reachable = 10f;
            // Compares squared lengths against 10 × 10 = 100 to avoid a square root.
            if ((item.midPoint - Owner.transform.position).sqrMagnitude > reachable * reachable) {
                return CourierReason.Gone;
            }
        } else {
            CourierReason? carry = HandoffProblem(item);
            if (carry != null) {
                return carry;
            }
        }
        ItemBattery battery = item.GetComponent<ItemBattery>();
        if (battery == null) {
            return CourierReason.NoBattery;
        }
        // batteryLife is read on a 0–100 scale, where 100 means full; the same 100 ends the charge
        // legs in Tick.
        if (battery.batteryLife >= 100f) {
            return CourierReason.BatteryFull;
        }
        if (PoweredChargeArea() == null) {
            return CourierReason.NoStation;
        }
        if (TooHeavy(item)) {
            return CourierReason.TooHeavy;
        }
        // Start cancels any previous job before the phase is set; only a handed-over item is taken
        // out of the owner's hands.
        Start(CourierJob.Charge, item);
        _phase = pickUp ? Phase.ToItem : Phase.ToCharger;
        if (!pickUp) {
            TakeFromHands(item);
        }
        return null;
    }

    /// <summary>
    /// Stores a handed-over item in the truck. Carts, flame cart handles and death heads are
    /// refused with the Valuable reason, like valuables.
    /// </summary>
    internal CourierReason? TryStore(PhysGrabObject item) {
        if (item == null || item.dead) {
            return CourierReason.NotHolding;
        }
        CourierReason? carry = HandoffProblem(item);
        if (carry != null) {
            return carry;
        }
        if (item.GetComponent<ValuableObject>() != null || item.isCart ||
            item.GetComponent<Gear.FlameCartHandle>() != null ||
            item.GetComponent<PlayerDeathHead>() != null) {
            return CourierReason.Valuable;
        }
        if (TooHeavy(item)) {
            return CourierReason.TooHeavy;
        }
        Start(CourierJob.Store, item);
        _phase = Phase.Deliver;
        TakeFromHands(item);
        return null;
    }

    /// <summary>
    /// Performs no checks here; Tick refuses the job if the head's route stops being active, or if
    /// the head is too far from the owner on arrival.
    /// </summary>
    internal void FetchHead(PlayerDeathHead head) {
        Start(CourierJob.Head, head.physGrabObject);
        _head = head;
        _phase = Phase.ToItem;
    }

    /// <summary>
    /// The owner must be one of the grabbers. If anyone else also grabs the item it is busy, and if
    /// only the owner grabs it there is no problem.
    /// </summary>
    private CourierReason? HandoffProblem(PhysGrabObject item) {
        PhysGrabber hands = Owner != null ? Owner.physGrabber : null;
        if (hands == null || !item.playerGrabbing.Contains(hands)) {
            return CourierReason.NotHolding;
        }
        if (!item.playerGrabbing.Exists(grabber => grabber != null && grabber != hands)) {
            return null;
        }
        return CourierReason.ItemBusy;
    }

    /// <summary>
    /// Only an ungrabbed, non-valuable item inside the truck can be fetched; it is then carried to
    /// the owner.
    /// </summary>
    internal CourierReason? TryFetch(PhysGrabObject item) {
        if (item == null) {
            return CourierReason.Gone;
        }
        RoomVolumeCheck room = item.GetComponent<RoomVolumeCheck>();
        if (room == null || !room.inTruck || item.grabbed) {
            return CourierReason.NotInTruck;
        }
        if (item.GetComponent<ValuableObject>() != null) {
            return CourierReason.Valuable;
        }
        if (TooHeavy(item)) {
            return CourierReason.TooHeavy;
        }
        Start(CourierJob.Fetch, item);
        _phase = Phase.ToItem;
        return null;
    }

    /// <summary>
    /// Needs the ally perk, an item the owner holds, and a living teammate other than the owner.
    /// </summary>
    internal CourierReason? TryAlly(PhysGrabObject item, PlayerAvatar ally) {
        if (Level("IHM_ST_CourierAlly") <= 0) {
            return CourierReason.NeedPerk;
        }
        if (!HeldByOwner(item)) {
            return CourierReason.NotHolding;
        }
        if (item.GetComponent<ValuableObject>() != null) {
            return CourierReason.Valuable;
        }
        if (ally == null || ally == Owner || ally.isDisabled) {
            return CourierReason.NoTeammate;
        }
        if (TooHeavy(item)) {
            return CourierReason.TooHeavy;
        }
        Start(CourierJob.Ally, item);
        _ally = ally;
        _phase = Phase.Deliver;
        TakeFromHands(item);
        return null;
    }

    /// <summary>
    /// Picks the nearest ungrabbed cart at least 3 m and under 80 m from the owner. With carts at
    /// 2, 10 and 50 m, the one at 10 m is chosen.
    /// </summary>
    internal CourierReason? TryCart() {
        if (Level("IHM_ST_CourierCart") <= 0) {
            return CourierReason.NeedPerk;
        }
        PhysGrabCart nearest = null;
        float nearestDistance = 80f;
        foreach (PhysGrabCart cart in UnityEngine.Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None)) {
            if (cart == null || cart.rb == null) {
                continue;
            }
            PhysGrabObject behind = cart.GetComponent<PhysGrabObject>();
            if (behind != null && behind.grabbed) {
                continue;
            }
            float distance = Vector3.Distance(cart.transform.position, Owner.transform.position);
            if (distance < 3f || distance >= nearestDistance) {
                continue;
            }
            nearestDistance = distance;
            nearest = cart;
        }
        if (nearest == null) {
            return CourierReason.NoCart;
        }
        // A cart job has no _item; the cart is kept in _cart instead.
        Start(CourierJob.Cart, null);
        _cart = nearest;
        _phase = Phase.ToItem;
        return null;
    }

    /// <summary>
    /// A dash lasts DashSeconds, and the cooldown starts at the same moment, not when the dash
    /// ends.
    /// </summary>
    internal CourierReason? TryDash() {
        if (Level("IHM_ST_CourierDash") <= 0) {
            return CourierReason.NeedPerk;
        }
        if (Time.time < DashReadyAt) {
            return CourierReason.Cooldown;
        }
        DashUntil = Time.time + CourierRules.DashSeconds;
        DashReadyAt = Time.time + CourierRules.DashCooldown;
        return null;
    }

    /// <summary>
    /// Turning flight off never needs the perk.
    /// </summary>
    internal CourierReason? TryFly(bool on) {
        if (on && Level("IHM_ST_CourierFlight") <= 0) {
            return CourierReason.NeedPerk;
        }
        Flying = on;
        return null;
    }

    // ends the current job; anything carried is let go with a nudge in the owner's facing direction
    internal void Cancel() {
        // The soul claim is released while _item still names the soul, because ReleaseSoulClaim
        // looks the claim up by _item.
        if (Job == CourierJob.Soul) {
            ReleaseSoulClaim();
        }
        // Only a held item is dropped; an item he was still walking toward stays where it lies.
        if (Carrying) {
            Drop(Owner != null ? Owner.transform.forward : Vector3.forward);
        }
        _item = null;
        _chargeFailure = null;
        _itemAwayFor = 0f;
        Job = CourierJob.None;
        _phase = Phase.Follow;
        _ally = null;
        _cart = null;
        _head = null;
    }

    /// <summary>
    /// Starts a job: the previous one is cancelled first, and the progress tracking used by MoveTo
    /// is reset for the new trip.
    /// </summary>
    private void Start(CourierJob job, PhysGrabObject item) {
        Cancel();
        Job = job;
        _item = item;
        _jobStarted = Time.time;
        _surprisedUntil = Time.time + 0.6f;
        _bestDistance = float.MaxValue;
        _progressAt = Time.time;
    }

    /// <summary>
    /// An item the owner let go of counts as held if the owner was the last grabber and it is
    /// within 3 m of them.
    /// </summary>
    private bool HeldByOwner(PhysGrabObject item) {
        if (item == null || Owner == null || Owner.physGrabber == null) {
            return false;
        }
        return item.playerGrabbing.Contains(Owner.physGrabber) ||
               (item.lastPlayerGrabbing == Owner && Vector3.Distance(item.transform.position, Owner.transform.position) < 3f);
    }

    /// <summary>
    /// Allows 0.01 over the skill's load limit, so a mass exactly at the limit is accepted.
    /// </summary>
    private bool TooHeavy(PhysGrabObject item) =>
        item.rb != null && item.rb.mass > CourierRules.MaxLoad(Level("IHM_ST_CourierLoad")) + 0.01f;

    /// <summary>
    /// Iterates a copy of playerGrabbing, so the loop is unaffected if releasing changes the list.
    /// In multiplayer the release goes to every client by RPC; otherwise it is applied locally.
    /// </summary>
    private static void TakeFromHands(PhysGrabObject item) {
        foreach (PhysGrabber grabber in item.playerGrabbing.ToArray()) {
            if (grabber == null) {
                continue;
            }
            if (GameManager.Multiplayer()) {
                grabber.photonView.RPC("ReleaseObjectRPC", RpcTarget.All, false, 0.5f, item.photonView.ViewID);
            } else {
                grabber.ReleaseObject(item.photonView.ViewID, 0.5f);
            }
        }
    }

    /// <summary>
    /// Null when there is no station, it is disabled, or its chargeFloat is zero or less; otherwise
    /// its child named "Charge Area", if that child exists.
    /// </summary>
    private static Transform PoweredChargeArea() {
        ChargingStation station = ChargingStation.instance;
        if (station == null || !station.isActiveAndEnabled || ChargeLeft(station) <= 0f) {
            return null;
        }
        return station.transform.Find("Charge Area");
    }

    /// <summary>
    /// Each call, in order: keeps stashed items deactivated, handles being down, applies damage,
    /// regrows health, rolls the upgrade find, scans for warnings and souls, runs a soul job, and
    /// then steps the current phase.
    /// </summary>
    internal (CourierNotice notice, string arg)? Tick(float dt, Vector3 truck) {
        if (Owner == null) {
            return null;
        }
        // stashed items stay deactivated while he carries them
        foreach (PhysGrabObject stored in _stash) {
            if (stored != null) {
                // Renewed every frame with a 0.5 s window, so it lapses shortly after an item
                // leaves the backpack.
                stored.OverrideDeactivate(0.5f);
            }
        }

        // After the down time he comes back at full health, on the nav mesh near the truck, and
        // reports Back.
        if (Down) {
            if (Time.time < DownUntil) {
                return null;
            }
            Down = false;
            Hp = MaxHp;
            Pos = Ground(truck);
            _happyUntil = Time.time + 1.5f;
            return (CourierNotice.Back, null);
        }

        // traps and monsters only get to him while he is out on a job
        (CourierNotice notice, string arg)? harm = OnDelivery ? Hazards() ?? Monsters() : null;
        if (harm != null) {
            return harm;
        }
        // Regrows 2 HP per second. With dt = 0.02 that is 0.04 HP per frame, capped at MaxHp.
        if (Time.time - _lastHit > 8f) {
            Hp = Mathf.Min(MaxHp, Hp + 2f * dt);
        }

        // The find is one-shot: _findAt is cleared before the spawn, so it is not retried if no
        // upgrade is available or the spawn fails.
        if (_findAt > 0f && Time.time >= _findAt && Job == CourierJob.None) {
            _findAt = -1f;
            Item unlock = QuestRewards.PickAvailableUpgrade();
            Vector3 dropPoint = Pos + Vector3.up * 0.7f + Fwd() * 0.4f;
            if (unlock != null && QuestRewards.SpawnItemAt(unlock, dropPoint, Quaternion.identity)) {
                _happyUntil = Time.time + 3f;
                return (CourierNotice.Found, QuestRewards.Label(unlock));
            }
        }

        float speed = CourierRules.Speed(Level("IHM_ST_CourierSpeed"), Time.time < DashUntil, Flying);
        Vector3 owner = Owner.transform.position;
        bool ownerDown = Owner.isDisabled;

        // When TryWarn switches the phase to Warn, the soul scan below no longer passes its Follow
        // check on the same call.
        if (Job == CourierJob.None && _phase == Phase.Follow && !ownerDown && Time.time >= _nextWarnScan) {
            _nextWarnScan = Time.time + 0.3f;
            TryWarn();
        }

        if (Job == CourierJob.None && _phase == Phase.Follow && !ownerDown && Time.time >= _nextSoulScan) {
            _nextSoulScan = Time.time + 0.5f;
            TryCollectSoul();
        }

        // A soul job has its own tick and skips the shared checks and the phase switch below.
        if (Job == CourierJob.Soul) {
            return SoulTick(speed, dt);
        }

        // Jobs built around _item are refused once it is destroyed; Cart and None are not listed
        // because they have no _item.
        switch (Job) {
            case CourierJob.Charge:
            case CourierJob.Fetch:
            case CourierJob.Ally:
            case CourierJob.Head:
            case CourierJob.Store:
                if (_item == null || _item.dead) {
                    return Refuse(CourierReason.Gone);
                }
                break;
        }
        if (Job == CourierJob.Head && !CourierHeadRoute.Active(_head)) {
            return Refuse(CourierReason.NoHead);
        }
        if (Job != CourierJob.None && Time.time - _jobStarted > 120f) {
            // a job that takes this long is given up
            Cancel();
            // A job that times out ends with sadness and no notice.
            _sadUntil = Time.time + 2f;
            return null;
        }

        switch (_phase) {
            case Phase.Follow:
                // With the owner disabled he walks back to the truck instead of following.
                Vector3 spot = ownerDown ? truck : FollowSpot(owner, dt);
                Vector3 offset = Flat(spot - Pos);
                float distance = offset.magnitude;
                // He stops within 0.84 m and only turns to face the owner; beyond 6 m he moves 35%
                // faster.
                if (distance > 0.84f) {
                    MoveTo(spot, speed * (distance > 6f ? 1.35f : 1f), 0.3f);
                } else {
                    FaceTowards(ownerDown ? truck : owner, dt);
                }
                // The catch-up teleport happens only where the main camera cannot see his current
                // spot.
                if (!ownerDown && Vector3.Distance(Pos, owner) > CourierRules.CatchUpDistance && !Visible(Pos)) {
                    Pos = Ground(spot); // too far behind and out of sight: catch up at once
                }
                return null;

            case Phase.ToItem:
                if (Job == CourierJob.Cart) {
                    if (_cart == null) {
                        Cancel();
                        return null;
                    }
                    // He lines up 1 m behind the cart along its forward axis before towing starts.
                    if (MoveTo(_cart.transform.position - Flat(_cart.transform.forward) * 1f, speed, 0.8f)) {
                        _phase = Phase.Towing;
                    }
                    return null;
                }
                // A charge battery or head that someone has grabbed meanwhile refuses the job.
                if ((Job == CourierJob.Charge || Job == CourierJob.Head) && !CanPickUp(_item)) {
                    return Refuse(CourierReason.ItemBusy);
                }
                // Charge and head items are approached at their midPoint, and others at their
                // transform position.
                Vector3 target = Job == CourierJob.Charge || Job == CourierJob.Head
                    ? _item.midPoint : _item.transform.position;
                if (MoveTo(target, speed, 0.7f)) {
                    if (_item.grabbed) {
                        return Refuse(CourierReason.ItemBusy);
                    }
                    // The head is checked on arrival: it is refused if the owner is down or the
                    // nav path from the owner exceeds the room limit.
                    if (Job == CourierJob.Head &&
                        (ownerDown || !CourierHeadRoute.WithinRoomLimit(
                            CourierHeadRoute.Path(owner, target)))) {
                        return Refuse(CourierReason.HeadTooFar);
                    }
                    // Only a Charge job goes on to the charger; Fetch, Head and the rest go
                    // straight to delivery.
                    _phase = Job == CourierJob.Charge ? Phase.ToCharger : Phase.Deliver;
                    Hold(_item, HoldPoint(), dt);
                }
                return null;

            case Phase.ToCharger:
                // A battery that filled up on the way counts as success; a lost station turns back
                // with NoStation. Either way he brings the item back.
                Transform receipt = PoweredChargeArea();
                bool satisfiedOnTheWay = Battery() >= 100f;
                if (satisfiedOnTheWay || receipt == null) {
                    BeginChargeReturn(satisfiedOnTheWay
                        ? null : CourierReason.NoStation);
                    return null;
                }
                Hold(_item, HoldPoint(), dt);
                // Walks at 85% speed while carrying.
                if (MoveTo(receipt.position, speed * 0.85f, 0.9f)) {
                    _phase = Phase.AtCharger;
                    _chargeStarted = Time.time;
                }
                return null;

            case Phase.Deliver:
                Hold(_item, HoldPoint(), dt);
                if (Job == CourierJob.Ally && (_ally == null || _ally.isDisabled)) {
                    Cancel();
                    return (CourierNotice.Refused, ((byte)CourierReason.NoTeammate).ToString());
                }
                // Stored items always go to the truck; charge and head jobs go there instead of to
                // a disabled owner.
                bool toTruck = Job == CourierJob.Store ||
                               (ownerDown && (Job == CourierJob.Charge || Job == CourierJob.Head));
                Vector3 destination = toTruck
                    ? truck
                    : Job == CourierJob.Ally ? _ally.transform.position : owner;
                // When a truck safety spawn point exists, it replaces the truck position passed
                // in.
                if (toTruck && TruckSafetySpawnPoint.instance != null) {
                    destination = TruckSafetySpawnPoint.instance.transform.position;
                }
                // The stop distance is 0.5 m at the truck and 1.2 m at a player, so he does not
                // push into them.
                if (MoveTo(destination, speed * 0.85f, toTruck ? 0.5f : 1.2f)) {
                    string label = ItemLabel(_item);
                    // At a player the item is nudged toward them; at the truck it is dropped
                    // straight up and down.
                    Drop(toTruck ? Vector3.zero : Flat(destination - Pos));
                    // A failed charge trip still ends with its reason as a refusal, after the
                    // battery has been returned.
                    if (_chargeFailure is { } failure) {
                        return Refuse(failure);
                    }
                    CourierJob done = Job;
                    Cancel();
                    _happyUntil = Time.time + 1.5f;
                    // The argument is the job number, then '|', then the item label, e.g.
                    // "3|Flashlight" for a job value of 3.
                    return (CourierNotice.Done, ((byte)done) + "|" + label);
                }
                return null;

            // Checks run in order: full battery, then lost station, then timeout; otherwise the
            // battery is held in the charge area.
            case Phase.AtCharger:
                Transform chargeArea = PoweredChargeArea();
                if (Battery() >= 100f) {
                    BeginChargeReturn(null);
                } else if (chargeArea == null) {
                    BeginChargeReturn(CourierReason.NoStation);
                } else if (Time.time - _chargeStarted > CourierRules.ChargeTimeout) {
                    BeginChargeReturn(CourierReason.ChargeTimedOut);
                } else {
                    Hold(_item, chargeArea.position, dt);
                    FaceTowards(chargeArea.position, dt);
                }
                return null;

            case Phase.Warn:
                // The warning ends when the owner goes down or the monster despawns.
                if (ownerDown || _warnMonster == null || !_warnMonster.Spawned) {
                    EndWarn();
                    return null;
                }
                if (!_warnArrived) {
                    // a courier who cannot reach the spot in time warns from where he is
                    if (MoveTo(_warnSpot, speed * 1.25f, 0.35f)
                        || Time.time - _warnStarted > CourierRules.WarnRunSeconds) {
                        _warnArrived = true;
                        _warnUntil = Time.time + CourierRules.WarnPointSeconds;
                    }
                    return null;
                }
                // While pointing, he turns to face along _warnLook until the pose time runs out.
                FaceTowards(Pos + _warnLook, dt);
                if (Time.time >= _warnUntil) {
                    EndWarn();
                }
                return null;

            // Towing ends without a notice if the cart vanishes or a player grabs it.
            case Phase.Towing:
                if (_cart == null || _cart.rb == null) {
                    Cancel();
                    return null;
                }
                PhysGrabObject cartGrab = _cart.GetComponent<PhysGrabObject>();
                if (cartGrab != null && cartGrab.grabbed) {
                    Cancel();
                    return null;
                }
                // he walks back to the owner at a capped speed and the cart is pulled along behind him
                bool near = MoveTo(owner, Mathf.Min(speed, 3.2f), 2.6f);
                // Pulls the cart toward a point 1.1 m behind him at four times the gap, capped at
                // 4 m/s. A 0.5 m gap gives 2 m/s, and a 3 m gap gives 12, clamped to 4.
                Vector3 tow = Flat(Pos - Fwd() * 1.1f -
                                   _cart.transform.position) * 4f;
                tow = Vector3.ClampMagnitude(tow, 4f);
                // Vertical velocity is kept, so the cart still falls and rides over slopes.
                _cart.rb.linearVelocity = new Vector3(tow.x, _cart.rb.linearVelocity.y, tow.z);
                if (cartGrab != null) {
                    cartGrab.OverrideGrabDisable(0.2f); // nobody grabs the cart while it is towed
                }
                // Ends the job directly rather than through Cancel: the cart is not _item, so
                // there is nothing to drop.
                if (near) {
                    Job = CourierJob.None;
                    _phase = Phase.Follow;
                    _cart = null;
                    _happyUntil = Time.time + 1.5f;
                    return (CourierNotice.Done, ((byte)(CourierJob.Cart)) + "|");
                }
                return null;
        }
        return null;
    }

    // the trip back is measured from here, not from the order
    private void BeginChargeReturn(CourierReason? failure) {
        // A null failure means the battery is full; the trip back uses Deliver, so it ends like a
        // normal delivery.
        _chargeFailure = failure;
        _phase = Phase.Deliver;
        _jobStarted = Time.time;
    }

    /// <summary>
    /// Cancels the job and shows sadness for 2 s; the argument is the reason's byte value as text.
    /// </summary>
    private (CourierNotice notice, string arg) Refuse(CourierReason reason) {
        Cancel();
        _sadUntil = Time.time + 2f;
        return (CourierNotice.Refused, ((byte)reason).ToString());
    }

    /// <summary>
    /// With no item or no battery this reports 100, which ends the charge legs as if the battery
    /// were full.
    /// </summary>
    private float Battery() {
        ItemBattery battery = _item != null ? _item.GetComponent<ItemBattery>() : null;
        return battery != null ? battery.batteryLife : 100f;
    }

    /// <summary>
    /// The item's label from its ItemAttributes, or an empty string when there is none.
    /// </summary>
    private static string ItemLabel(PhysGrabObject item) {
        ItemAttributes attrs = item != null ? item.GetComponent<ItemAttributes>() : null;
        return attrs != null ? QuestRewards.Label(attrs.item) : "";
    }

    /// <summary>
    /// A unit vector on the ground plane for the current Yaw.
    /// </summary>
    private Vector3 Fwd() => Quaternion.Euler(0f, Yaw, 0f) * Vector3.forward;

    // a soul is held low and out in front, anything else on his back
    private Vector3 HoldPoint() => Job == CourierJob.Soul
        ? Pos + Vector3.up * (Flying ? 1.0f : 0.55f) + Fwd() * 0.42f
        : Pos + Vector3.up * (Flying ? 1.25f : 0.8f) + Fwd() * 0.05f;

    /// <summary>
    /// Steers the item toward the point with a velocity 14 times its offset, capped at 12 m/s. A
    /// 0.5 m offset gives 7 m/s; 2 m gives 28, capped to 12. The short overrides are renewed each
    /// call and lapse soon after Hold stops.
    /// </summary>
    private void Hold(PhysGrabObject item, Vector3 point, float dt) {
        if (item == null || item.rb == null) {
            return;
        }
        item.OverrideZeroGravity(0.3f);
        item.OverrideGrabDisable(0.4f); // the owner must not take it back off him
        item.OverrideIndestructible(0.3f);
        Vector3 want = point - item.midPoint;
        item.rb.linearVelocity = Vector3.ClampMagnitude(want * 14f, 12f);
        item.rb.angularVelocity *= 0.85f;
        // The away timer counts only consecutive frames beyond 2.5 m; one frame closer resets it.
        _itemAwayFor = want.magnitude > 2.5f ? _itemAwayFor + dt : 0f;
        if (_itemAwayFor > 1.5f) {
            item.Teleport(point, item.transform.rotation); // the last resort when it has fallen behind
            _itemAwayFor = 0f;
        }
    }

    /// <summary>
    /// Lets go of _item with a 1.2 m/s push in the given direction plus 0.5 m/s upward; a near-zero
    /// direction gives only the upward push.
    /// </summary>
    private void Drop(Vector3 towards) {
        if (_item != null && _item.rb != null) {
            Vector3 flit = towards.sqrMagnitude > 0.01f ? towards.normalized * 1.2f : Vector3.zero;
            _item.rb.linearVelocity = flit + Vector3.up * 0.5f;
        }
        _item = null;
    }

    // a monster's CenterTransform, or its own position when it has none
    private static Vector3 MonsterAt(EnemyParent parent) => parent.Enemy.CenterTransform != null
        ? parent.Enemy.CenterTransform.position
        : parent.Enemy.transform.position;

    // points out the nearest monster the owner has not been warned about yet
    private void TryWarn() {
        // Needs a running level with an enemy director; the nearest candidate is measured on the
        // ground plane.
        EnemyDirector director = EnemyDirector.instance;
        if (director == null || director.enemiesSpawned == null || !SemiFunc.RunIsLevel()) {
            return;
        }
        // a new level forgets the old warnings
        UnityEngine.Object level = LevelGenerator.Instance;
        // The warnings are static, so the first courier to see a new level clears them for all
        // couriers.
        if (level != _warnLevel) {
            _warnLevel = level;
            WarnedUntil.Clear();
        }

        EnemyParent nearest = null;
        Vector3 monster = default;
        // Starting at DangerRadius means only monsters closer than that radius can be chosen.
        float distance = CourierRules.DangerRadius;
        foreach (EnemyParent parent in director.enemiesSpawned) {
            if (parent == null || !parent.Spawned || parent.Enemy == null ||
                parent.GetComponentInChildren<PigBrain>() != null) {
                continue; // pigs are not warned about
            }
            if (WarnedUntil.TryGetValue(parent, out float until) && Time.time < until) {
                continue;
            }
            Vector3 at = MonsterAt(parent);
            // Monsters more than 5 m above or below him are ignored, as on another floor.
            if (Mathf.Abs(at.y - Pos.y) > 5f) {
                continue;
            }
            float flat = Flat(at - Pos).magnitude;
            if (flat < distance) {
                distance = flat;
                nearest = parent;
                monster = at;
            }
        }
        if (nearest == null) {
            return;
        }
        // Marked before positioning, so no other courier warns about this monster until
        // WarnRepeatSeconds pass.
        WarnedUntil[nearest] = Time.time + CourierRules.WarnRepeatSeconds;

        // he faces along the path toward the monster; with a doorway close on that path he
        // stands just before it, far enough from the monster, facing through it.
        Vector3[] route = CourierHeadRoute.Path(Pos, monster);
        // By default he warns from where he stands, looking along the first leg of the nav path,
        // or straight at the monster if there is no path.
        _warnSpot = Pos;
        _warnLook = route != null && route.Length > 1 ? Flat(route[1] - route[0]) : Flat(monster - Pos);
        // Used only when the first doorway on the route lies within WarnMaxRun.
        if (CourierHeadRoute.FirstDoorway(route, out Vector3 doorway, out Vector3 across,
                out float doorwayDistance) && doorwayDistance <= CourierRules.WarnMaxRun) {
            across.Normalize();
            // The spot starts 0.5 m from the doorway, opposite to across. If it is closer to the
            // monster than WarnKeepAway, it is moved further back by the shortfall; a 1 m
            // shortfall moves it 1 m more.
            Vector3 sideOfTheMonster = doorway - across * 0.5f;
            float fromHim = Flat(monster - sideOfTheMonster).magnitude;
            if (fromHim < CourierRules.WarnKeepAway) {
                sideOfTheMonster -= across * (CourierRules.WarnKeepAway - fromHim);
            }
            _warnSpot = Ground(sideOfTheMonster);
            _warnLook = across;
        }
        // A near-zero look direction falls back to his current heading.
        if (_warnLook.sqrMagnitude < 1e-4f) {
            _warnLook = Fwd();
        }

        // Entering Warn with _warnArrived false makes Tick run him to the spot before he starts
        // pointing.
        _warnMonster = nearest;
        _warnArrived = false;
        _warnStarted = Time.time;
        _phase = Phase.Warn;
        _surprisedUntil = Time.time + 0.6f;
    }

    /// <summary>
    /// The phase reverts only if it is still Warn, so a job that has begun meanwhile is left alone.
    /// </summary>
    private void EndWarn() {
        _warnMonster = null;
        _warnArrived = false;
        if (_phase == Phase.Warn) {
            _phase = Phase.Follow;
        }
    }

    /// <summary>
    /// A hatch must be active and enabled, with a state value no greater than 3.
    /// </summary>
    private static bool HatchTakesSouls(ItemValuableBox box) =>
        box != null && box.isActiveAndEnabled &&
        (int)box.currentState <= 3;

    // the dollar value that is already on its way to a hatch and not counted in box.CurrentValue
    private static float OnTheWay(ItemValuableBox box, PhysGrabObject except) {
        // Sums the claimed values for this hatch, leaving out except. A courier re-checking its
        // own soul does not count it twice: with claims of 100 and 50 on one hatch and except
        // being the 50 soul, the result is 100.
        float pending = 0;
        foreach (KeyValuePair<PhysGrabObject, (ItemValuableBox hatch, float value)> claim in SoulsOnTheWay) {
            if (claim.Key != null && claim.Key != except && claim.Value.hatch == box) {
                pending += claim.Value.value;
            }
        }
        return pending;
    }

    /// <summary>
    /// Checks that the hatch takes souls, the soul's volume type is within the hatch's limit, and
    /// CourierRules.SoulFits accepts the current value plus pending claims plus this soul against
    /// the limit.
    /// </summary>
    private static bool Fits(ItemValuableBox box, ValuableObject soul, PhysGrabObject except) =>
        HatchTakesSouls(box) &&
        soul.volumeType <= box.typeLimit &&
        CourierRules.SoulFits(box.CurrentValue, OnTheWay(box, except), soul.dollarValueCurrent, box.valueLimit);

    // looks for a soul near him and a hatch near him that will take it
    private void TryCollectSoul() {
        // Needs the souls perk and a running level; it is called only while idle.
        if (Level("IHM_ST_CourierSouls") <= 0 || !SemiFunc.RunIsLevel()) {
            return;
        }
        // claims on souls that are gone no longer hold a hatch's room
        var lost = new List<PhysGrabObject>();
        // Dead keys are gathered first and removed afterwards, because removing from a Dictionary
        // while enumerating its Keys throws.
        foreach (PhysGrabObject claimed in SoulsOnTheWay.Keys) {
            if (claimed == null || claimed.dead) {
                lost.Add(claimed);
            }
        }
        foreach (PhysGrabObject claimed in lost) {
            SoulsOnTheWay.Remove(claimed);
        }

        // Candidate hatches lie within SoulCartRange of him on the ground plane and less than 3 m
        // above or below.
        var hatches = new List<ItemValuableBox>();
        foreach (SoulCartHatch cage in UnityEngine.Object.FindObjectsByType<SoulCartHatch>(
                     FindObjectsSortMode.None)) {
            ItemValuableBox hatch = cage != null ? cage.GetComponent<ItemValuableBox>() : null;
            if (!HatchTakesSouls(hatch) || hatch.boxChecker == null) {
                continue;
            }
            Vector3 eye = hatch.boxChecker.transform.position;
            if (Flat(eye - Pos).magnitude <= CourierRules.SoulCartRange &&
                Mathf.Abs(eye.y - Pos.y) < 3f) {
                hatches.Add(hatch);
            }
        }
        if (hatches.Count == 0) {
            return;
        }

        // the nearest soul that a hatch will take, going to the nearest such hatch
        PhysGrabObject pick = null;
        ItemValuableBox box = null;
        ValuableObject valuable = null;
        // Starting at SoulPickupRange keeps only souls closer than that, and each later pick must
        // be closer still.
        float pickDistance = CourierRules.SoulPickupRange;
        foreach (EnemyValuable enemyValuable in UnityEngine.Object.FindObjectsByType<EnemyValuable>(
                     FindObjectsSortMode.None)) {
            PhysGrabObject soul = enemyValuable != null ? enemyValuable.GetComponent<PhysGrabObject>() : null;
            // Souls already claimed by any courier are skipped.
            if (soul == null || SoulsOnTheWay.ContainsKey(soul) || !CanPickUp(soul)) {
                continue;
            }
            ValuableObject soulValue = SoulCartHatch.SoulValue(soul);
            if (soulValue == null) {
                continue;
            }
            float distance = Flat(soul.midPoint - Pos).magnitude;
            // Souls more than 2.5 m above or below him are ignored.
            if (distance >= pickDistance || Mathf.Abs(soul.midPoint.y - Pos.y) > 2.5f) {
                continue;
            }
            ItemValuableBox aim = null;
            float aimDistance = float.MaxValue;
            bool crowded = false;
            // A soul within 1.2 m of any hatch is skipped, even if that hatch would not accept it;
            // otherwise the nearest hatch that accepts it is chosen.
            foreach (ItemValuableBox candidate in hatches) {
                float soulDistance = (candidate.boxChecker.transform.position - soul.midPoint).magnitude;
                if (soulDistance < 1.2f) {
                    crowded = true;
                    break;
                }
                // except is null because the soul is not claimed yet.
                if (soulDistance < aimDistance && Fits(candidate, soulValue, null)) {
                    aim = candidate;
                    aimDistance = soulDistance;
                }
            }
            // a soul already right at a hatch is left alone
            if (crowded || aim == null) {
                continue;
            }
            pickDistance = distance;
            pick = soul;
            box = aim;
            valuable = soulValue;
        }
        if (pick == null) {
            return;
        }

        // The claim is recorded after Start, because Start cancels and Cancel would release a
        // claim made earlier.
        Start(CourierJob.Soul, pick);
        _phase = Phase.ToItem;
        _soulBox = box;
        _soulValue = valuable.dollarValueCurrent;
        _atHatchSince = -1f;
        SoulsOnTheWay[pick] = (box, _soulValue);
    }

    private void ReleaseSoulClaim() {
        // Uses ReferenceEquals rather than Unity's ==, which reports destroyed objects as null, so
        // the claim of a destroyed soul is still removed.
        if (!ReferenceEquals(_item, null)) {
            SoulsOnTheWay.Remove(_item);
        }
        _soulBox = null;
        _atHatchSince = -1f;
    }

    // fetch the soul, carry it to its hatch, and hold it there for a few seconds
    private (CourierNotice notice, string arg)? SoulTick(float speed, float dt) {
        // Once the soul no longer exists, the job ends. A Done notice with its dollar value is
        // returned only if he had already reached the hatch.
        if (_item == null || _item.dead) {
            // the soul is gone: if he had reached the hatch, it went in
            bool fed = _atHatchSince >= 0f;
            float tendered = _soulValue;
            Cancel();
            if (!fed) {
                return null;
            }
            _happyUntil = Time.time + 1.5f;
            return (CourierNotice.Done, ((byte)CourierJob.Soul) + "|$" +
                SemiFunc.DollarGetString(Mathf.RoundToInt(tendered)));
        }
        ValuableObject valuable = SoulCartHatch.SoulValue(_item);
        // The job is dropped quietly once the hatch no longer accepts the soul (counting other
        // claims but not its own), or after SoulJobSeconds.
        if (valuable == null || _soulBox == null || _soulBox.boxChecker == null ||
            !Fits(_soulBox, valuable, _item) || Time.time - _jobStarted > CourierRules.SoulJobSeconds) {
            // the hatch filled or went away, or it is taking too long
            Cancel();
            return null;
        }
        _soulValue = valuable.dollarValueCurrent;               // the reservation tracks the value
        SoulsOnTheWay[_item] = (_soulBox, _soulValue);

        Vector3 eye = _soulBox.boxChecker.transform.position;
        // In ToItem the soul must stay free to pick up; on reaching it he switches to Deliver and
        // starts holding it.
        if (_phase == Phase.ToItem) {
            if (!(CanPickUp(_item))) {
                Cancel();
                return null;
            }
            if (MoveTo(_item.midPoint, speed, 0.7f)) {
                _phase = Phase.Deliver;
                Hold(_item, HoldPoint(), dt);
            }
            return null;
        }

        // Before reaching the hatch he gives up if it is more than 20 m away on the ground plane.
        if (_atHatchSince < 0f) {
            if (Flat(eye - Pos).magnitude > 20f) {
                Cancel();
                return null;
            }
            Hold(_item, HoldPoint(), dt);
            if (MoveTo(eye, speed * 0.85f, 1f)) {
                _atHatchSince = Time.time;
            }
            return null;
        }

        // arrived: the soul is held at the hatch while he stays close to it
        Hold(_item, eye, dt);
        // At the hatch the soul is steered to the hatch's check point, and he turns to face it.
        FaceTowards(eye, dt);
        // He steps back toward the hatch only after drifting more than 1.8 m from it.
        if (Flat(eye - Pos).magnitude > 1.8f) {
            MoveTo(eye, speed, 1f);
        }
        // After SoulHatchSeconds at the hatch he gives up; Cancel then drops the soul.
        if (Time.time - _atHatchSince > CourierRules.SoulHatchSeconds) {
            Cancel();
        }
        return null;
    }

    // enemy hurt colliders he is standing in
    private (CourierNotice notice, string arg)? Hazards() {
        // Checks every 0.2 s with a sphere of radius 0.32 m, 0.3 m above his feet, including
        // trigger colliders.
        if (Time.time < _nextHazardCheck) {
            return null;
        }
        _nextHazardCheck = Time.time + 0.2f;
        foreach (Collider hit in Physics.OverlapSphere(Pos + Vector3.up * 0.3f, 0.32f, -1,
                     QueryTriggerInteraction.Collide)) {
            HurtCollider hurt = hit != null ? hit.GetComponent<HurtCollider>() : null;
            if (hurt == null || !hurt.isActiveAndEnabled || !hurt.playerLogic) {
                continue;
            }
            // Colliders that neither kill nor damage players are ignored.
            if (!hurt.playerKill && hurt.playerDamage <= 0) {
                continue;
            }
            // weapons and players do not count
            if (hurt.GetComponentInParent<ItemMelee>() != null ||
                hurt.GetComponentInParent<PlayerTumble>() != null ||
                hurt.GetComponentInParent<PlayerAvatar>() != null) {
                continue;
            }
            // Only colliders under an EnemyParent or Enemy count.
            if (hurt.GetComponentInParent<EnemyParent>() == null && hurt.GetComponentInParent<Enemy>() == null) {
                continue;
            }
            if (_hitCooldown.TryGetValue(hurt, out float until) && Time.time < until) {
                continue;
            }
            _hitCooldown[hurt] = Time.time + 0.75f;
            // A killing collider deals 999, which is passed through the armor skill like any other
            // damage.
            float damage = hurt.playerKill ? 999f : hurt.playerDamage;
            (CourierNotice notice, string arg)? result = Hurt(damage, hurt.transform.position);
            // Stops at the first hit that downs him and returns that notice.
            if (result != null) {
                return result;
            }
        }
        return null;
    }

    /// <summary>
    /// Armor reduces the damage. He is knocked 1.2 m away from the source, or backward when the
    /// source is within 0.1 m, then placed back on the nav mesh.
    /// </summary>
    private (CourierNotice notice, string arg)? Hurt(float damage, Vector3 from) {
        Hp -= CourierRules.DamageTaken(damage, Level("IHM_ST_CourierArmor"));
        _lastHit = Time.time;
        _surprisedUntil = Time.time + 1f;
        HitUntil = Time.time + 0.6f;
        Vector3 away = Flat(Pos - from);
        if (away.sqrMagnitude < 0.01f) {
            away = -Fwd();
        }
        Pos = Ground(Pos + away.normalized * 1.2f);
        if (Hp > 0f) {
            return null;
        }
        // a soul he is carrying is destroyed with him
        if (Job == CourierJob.Soul && Carrying && !_item.dead) {
            // The soul is destroyed through its impact detector, if it has one.
            PhysGrabObjectImpactDetector detector = _item.GetComponent<PhysGrabObjectImpactDetector>();
            if (detector != null) {
                detector.DestroyObject(true, true);
            }
        }
        // Cancel runs before Down is set, which drops anything else he was carrying.
        Cancel();
        Down = true;
        Hp = 0f;
        float respawn = CourierRules.Respawn(Level("IHM_ST_CourierRecovery"));
        DownUntil = Time.time + respawn;
        // The argument is the respawn time in whole seconds.
        return (CourierNotice.Down, Mathf.RoundToInt(respawn).ToString());
    }

    // monsters close enough bite him, and one nearby may come to investigate
    private (CourierNotice notice, string arg)? Monsters() {
        // Checks every 0.3 s for a running level with an enemy director.
        if (Time.time < _nextMonsterCheck) {
            return null;
        }
        _nextMonsterCheck = Time.time + 0.3f;
        EnemyDirector director = EnemyDirector.instance;
        if (director == null || director.enemiesSpawned == null || !SemiFunc.RunIsLevel()) {
            return null;
        }
        // Aggression depends on the stealth skill and scales both the bite chance and the chance
        // of drawing a monster.
        float aggression = CourierRules.Aggression(Level("IHM_ST_CourierStealth"));
        bool nearby = false;
        foreach (EnemyParent parent in director.enemiesSpawned) {
            if (parent == null || !parent.Spawned || parent.Enemy == null) {
                continue;
            }
            Enemy enemy = parent.Enemy;
            Vector3 at = MonsterAt(parent);
            float distance = Flat(at - Pos).magnitude;
            // A monster counts as nearby for noticing even when it is stunned, out of reach or on
            // another height.
            if (distance < CourierRules.NoticeRadius) {
                nearby = true;
            }
            // A bite needs HitRange on the ground plane, at most 1.8 m of height difference, and a
            // monster that is not stunned.
            if (distance > CourierRules.HitRange || Mathf.Abs(at.y - Pos.y) > 1.8f || enemy.IsStunned()) {
                continue;
            }
            if (_monsterCooldown.TryGetValue(parent, out float until) && Time.time < until) {
                continue;
            }
            // The cooldown is set before the roll, so a missed roll also waits. At aggression 1
            // each check bites with a 55% chance; at 0.5 the chance is 27.5%.
            _monsterCooldown[parent] = Time.time + CourierRules.HitCooldown;
            if (Random.value > 0.55f * aggression) {
                continue;
            }
            (CourierNotice notice, string arg)? bitten = Hurt(CourierRules.HitDamage, at);
            if (bitten != null) {
                return bitten;
            }
        }
        // At most once per NoticeEvery, a nearby monster may be sent to investigate a 6 m area at
        // his position.
        if (nearby && Time.time >= _nextNotice) {
            _nextNotice = Time.time + CourierRules.NoticeEvery;
            if (Random.value < CourierRules.NoticeChance * aggression) {
                director.SetInvestigate(Pos + Vector3.up * 0.3f, 6f, false);
            }
        }
        return null;
    }

    // behind and to the side while the owner walks, in front once they have stood still a moment
    private Vector3 FollowSpot(Vector3 ownerPos, float dt) {
        // The owner's facing on the ground plane, with world forward as a fallback when they face
        // straight up or down.
        Vector3 forward = Flat(Owner.transform.forward);
        if (forward.sqrMagnitude < 0.001f) {
            forward = Vector3.forward;
        }
        forward.Normalize();
        Vector3 right = Vector3.Cross(Vector3.up, forward);
        // The owner counts as moving past max(0.02, 0.6·dt) metres per call: at dt 0.0167 that is
        // 0.02, and at dt 0.05 it is 0.03.
        bool moving = Flat(ownerPos - _ownerLast).magnitude > Mathf.Max(0.02f, dt * 0.6f);
        _ownerLast = ownerPos;
        if (moving) {
            _ownerStillSince = Time.time;
            _frontSpot = null;
        }
        // While the owner walks, and for 0.8 s after they stop, the spot is 1.1 m behind and 0.7 m
        // to the right of them.
        if (moving || Time.time - _ownerStillSince < 0.8f) {
            return ownerPos - forward * 1.1f + right * 0.7f;
        }
        // The front spot is kept while it stays within 50° of the owner's facing and 2.5 m of
        // them, so small turns do not move it.
        if (_frontSpot is { } front) {
            Vector3 offset = Flat(front - ownerPos);
            if (offset.sqrMagnitude > 0.01f && Vector3.Angle(forward, offset) < 50f && offset.magnitude < 2.5f) {
                return front;
            }
        }
        _frontSpot = ownerPos + forward * 1.3f + right * 0.45f;
        return _frontSpot.Value;
    }

    /// <summary>
    /// Drops the height so distances and directions are measured on the ground plane.
    /// </summary>
    private static Vector3 Flat(Vector3 v) {
        v.y = 0f;
        return v;
    }

    /// <summary>
    /// Tests a point 0.3 m above against the main camera's viewport. With no main camera it reports
    /// not visible, which permits the catch-up teleport.
    /// </summary>
    private static bool Visible(Vector3 point) {
        Camera camera = Camera.main;
        if (camera == null) {
            return false;
        }
        Vector3 view = camera.WorldToViewportPoint(point + Vector3.up * 0.3f);
        return view.z > 0f && view.x > 0f && view.x < 1f && view.y > 0f && view.y < 1f;
    }

    /// <summary>
    /// The nearest nav mesh point within 3 m, or the point unchanged when none is found.
    /// </summary>
    internal static Vector3 Ground(Vector3 point) =>
        NavMesh.SamplePosition(point, out NavMeshHit hit, 3f, NavMesh.AllAreas) ? hit.position : point;

    /// <summary>
    /// Turns at most 360° per second, and only when the target is more than 0.1 m away.
    /// </summary>
    private void FaceTowards(Vector3 point, float dt) {
        Vector3 look = Flat(point - Pos);
        if (look.sqrMagnitude > 0.01f) {
            Yaw = Mathf.MoveTowardsAngle(Yaw, Quaternion.LookRotation(look).eulerAngles.y, 360f * dt);
        }
    }

    // one step along the nav mesh path toward the goal; true once he is there
    private bool MoveTo(Vector3 goal, float speed, float stop) {
        // Uses Time.deltaTime, not the dt passed to Tick.
        float dt = Time.deltaTime;
        // Arrival means within stop on the ground plane and less than 2 m apart in height.
        if (Flat(goal - Pos).magnitude <= stop && Mathf.Abs(goal.y - Pos.y) < 2f) {
            return true;
        }
        // Recalculates at most every 0.5 s, or at once when the goal moves more than 1 m, since a
        // squared distance above 1 means more than 1 m.
        bool newGoal = (goal - _pathGoal).sqrMagnitude > 1f;
        if (Time.time >= _repathAt || newGoal) {
            if (newGoal) {
                _bestDistance = float.MaxValue;
                _progressAt = Time.time;
            }
            _repathAt = Time.time + 0.5f;
            _pathGoal = goal;
            _corners.Clear();
            Vector3 from = Ground(Pos);
            Vector3 to = Ground(goal);
            if (NavMesh.CalculatePath(from, to, NavMesh.AllAreas, _path) &&
                _path.status != NavMeshPathStatus.PathInvalid) {
                _corners.AddRange(_path.corners);
                // A flying courier finishes a partial path, or replaces a missing one, with a
                // straight leg to the goal.
                if (_path.status == NavMeshPathStatus.PathPartial && Flying) {
                    _corners.Add(goal);
                }
            } else if (Flying) {
                _corners.Add(goal);
            }
        }
        Vector3 next = goal;
        // Corners within 0.15 m are treated as reached and dropped.
        while (_corners.Count > 0 && Flat(_corners[0] - Pos).magnitude < 0.15f) {
            _corners.RemoveAt(0);
        }
        if (_corners.Count > 0) {
            next = _corners[0];
        }
        Vector3 step = Flat(next - Pos);
        // The step never overshoots the next corner; it moves speed·dt or the remaining distance,
        // whichever is less.
        float length = Mathf.Min(step.magnitude, speed * dt);
        if (step.sqrMagnitude > 0.0001f) {
            Pos += step.normalized * length;
            Yaw = Mathf.MoveTowardsAngle(Yaw, Quaternion.LookRotation(step).eulerAngles.y, 540f * dt);
        }
        // Height eases toward the nav mesh floor, or toward the next corner if there is no floor.
        // At dt 0.0167 it covers about 22% of the gap per frame.
        float floor = NavMesh.SamplePosition(Pos, out NavMeshHit hit, 1.5f, NavMesh.AllAreas)
            ? hit.position.y
            : Mathf.Lerp(Pos.y, next.y, 0.2f);
        Pos.y = Mathf.Lerp(Pos.y, floor, 1f - Mathf.Exp(-15f * dt));
        float remaining = (goal - Pos).magnitude;
        // Progress counts only when he gets at least 0.25 m closer than his best so far.
        if (remaining < _bestDistance - 0.25f) {
            _bestDistance = remaining;
            _progressAt = Time.time;
        }
        // stuck for too long: put him down just short of the goal
        if (Time.time - _progressAt > 4f) {
            // He is placed min(stop + 0.3, 1) metres short of the goal: 0.6 m for a stop of 0.3,
            // and 1 m for a stop of 1.2.
            Pos = Ground(goal - Flat(goal - Pos).normalized * Mathf.Min(stop + 0.3f, 1f));
            _progressAt = Time.time;
            _bestDistance = float.MaxValue;
        }
        return false;
    }
}
