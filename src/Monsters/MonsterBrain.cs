using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;

namespace IncreaseHardMod.Monsters;

// One custom monster.  The host authors state, target and locomotion; clients receive
// the state, target and extra value through a network event.
internal abstract class MonsterBrain : MonoBehaviour
{
    internal static readonly List<MonsterBrain> All = new();
    internal const byte StateCode = 154;
    internal const byte FxCode = 153;

    [SerializeField] internal MonsterKind Kind;
    internal byte State;
    internal int TargetId;
    internal float Extra;
    internal float StateTime;

    protected Enemy E;
    protected EnemyParent Parent;
    protected PlayerAvatar Target;
    protected Vector3 Destination;
    protected float Hover;

    // Change detection: each new authored state is sent once, plus a low-rate heartbeat
    // while it remains in place.
    protected abstract void HostTick(float dt);
    /// <summary>Single-player and the host are authoritative; remote clients do not tick.</summary>
    protected static bool IsHost => SemiFunc.IsMasterClientOrSingleplayer();

    /// <summary>
    /// Starting at byte.MaxValue, -1 and NaN makes the first Sync always count as changed; NaN is
    /// never approximately equal to any Extra.
    /// </summary>
    byte _sentState = byte.MaxValue;
    int _sentTarget = -1;
    float _sentExtra = float.NaN;
    float _nextSync;
    float _roamTimer;
    // Keep the recent hard-contact pulse producing low value hurts for 1.5 s after release.
    float _lastHeldAt = -100f;
    float _heldHurtUntil;
    float _heldSpeed;

    bool _dead;
    protected float LostSight;

    // Spotting runs at most once every 0.4 s.
    float _noticeAt;

    internal MonsterVisual Visual;
    internal bool Dead => _dead;
    internal Enemy Enemy => E;
    internal abstract MonsterPose Pose { get; }
    // Where our body is: the rigidbody when there is one, otherwise our transform.
    internal Vector3 BodyPosition =>
        E != null && E.HasRigidbody ? E.Rigidbody.rb.position : base.transform.position;
    internal virtual MonsterAnim Anim => MonsterAnim.None;
    // Players have physically grabbed it.
    internal bool Held => E != null && E.HasRigidbody
        && E.Rigidbody.physGrabObject != null
        && E.Rigidbody.physGrabObject.playerGrabbing.Count > 0;

    // Optional point a monster's body is tethered to.  false = there is none.
    internal virtual bool Tether(out Vector3 point)
    {
        point = default;
        return false;
    }

    protected virtual void Awake()
    {
        E = GetComponent<Enemy>();
        Parent = GetComponentInParent<EnemyParent>();
        Hover = MonsterRegistry.Of(Kind).Hover;
    }

    protected virtual void Start()
    {
        // Hover is read again in Start; Kind may only be set after Awake.
        Hover = MonsterRegistry.Of(Kind).Hover;
        if (E == null) return;

        // Hook the enemy's own events rather than owning the state machine.
        if (E.HasHealth)
        {
            E.Health.onHurt.AddListener(OnHurtEvent);
            E.Health.onDeath.AddListener(OnDeathEvent);
        }
        if (E.HasStateSpawn)
            E.StateSpawn.OnSpawn.AddListener(OnSpawnEvent);
        if (E.HasVision) E.Vision.onVisionTriggered.AddListener(OnVisionEvent);
        if (E.HasStateInvestigate)
            E.StateInvestigate.onInvestigateTriggered.AddListener(OnInvestigateEvent);
        if (E.HasRigidbody)
        {
            E.Rigidbody.onGrabbed.AddListener(OnGrabbedEvent);
            // A player touching us, or touching us with a carried object, makes us aware.
            E.Rigidbody.onTouchPlayer?.AddListener(OnTouchEvent);
            E.Rigidbody.onTouchPlayerGrabbedObject?.AddListener(OnTouchObjectEvent);
        }
        WireImpacts();

        // ChaseDespawn stays off; each monster decides when it despawns.
        if (E.HasStateDespawn) E.StateDespawn.ChaseDespawn = false;
    }

    /// <summary>
    /// Route the impact detector's light/medium/heavy impacts to the enemy rigidbody,
    /// creating the events where they are missing.
    /// </summary>
    void WireImpacts()
    {
        if (!E.HasRigidbody) return;
        var rb = E.Rigidbody;
        var pgo = rb.impactDetector != null
            ? rb.impactDetector
            : rb.GetComponent<PhysGrabObjectImpactDetector>();
        if (pgo == null) return;
        // Missing impact events are created so the rigidbody's impact handlers can always be
        // attached.
        pgo.onImpactLight ??= new UnityEngine.Events.UnityEvent();
        pgo.onImpactMedium ??= new UnityEngine.Events.UnityEvent();
        pgo.onImpactHeavy ??= new UnityEngine.Events.UnityEvent();
        pgo.onImpactLight.AddListener(rb.LightImpact);
        pgo.onImpactMedium.AddListener(rb.MediumImpact);
        pgo.onImpactHeavy.AddListener(rb.HeavyImpact);
    }

    void OnEnable()
    {
        if (!All.Contains(this)) All.Add(this);
    }

    void OnDisable() => All.Remove(this);

    void OnSpawnEvent()
    {
        _dead = false;
        StateTime = 0f;
        if (!IsHost) return;
        // Host only.  Register it, then reset its state so the new state is sent immediately.
        if (SemiFunc.EnemySpawn(E))
        {
            Target = null;
            OnSpawned();
            // SetState ignores the current state, so if State is already 0 no immediate send
            // happens here; the heartbeat in Sync covers it.
            SetState(0);
        }
    }

    void OnVisionEvent()
    {
        if (!IsHost || E.IsStunned() || _leaving) return;
        var seen = E.Vision.onVisionTriggeredPlayer;
        if (seen != null && !seen.isDisabled) OnSeePlayer(seen);
    }

    void OnInvestigateEvent()
    {
        if (IsHost) OnNoise(E.StateInvestigate.onInvestigateTriggeredPosition);
    }

    // A player grabbed us.
    void OnGrabbedEvent()
    {
        if (!IsHost) return;
        _leaving = false;   // being grabbed cancels walking away
        OnGrabbed(E.Rigidbody.onGrabbedPlayerAvatar);
    }

    // A touch only provokes a settled monster.
    void OnTouchEvent()
    {
        if (IsHost && Settled)
        {
            _leaving = false;   // drama in our face cancels a walk-away
            OnProvoked(E.Rigidbody.onTouchPlayerAvatar);
        }
    }

    void OnTouchObjectEvent()
    {
        if (IsHost && Settled)
        {
            _leaving = false;   // drama in our face cancels a walk-away
            OnProvoked(E.Rigidbody.onTouchPlayerGrabbedObjectAvatar);
        }
    }

    /// <summary>
    /// Not stunned, and at least 1.5 s since the last stun.
    /// </summary>
    protected bool Settled => !E.IsStunned() && E.HasRigidbody && E.Rigidbody.timeSinceStun > 1.5f;

    /// <summary>
    /// A player's deliberate act made us aware (grabbed, touched while settled, or hurt).
    /// </summary>
    protected virtual void OnProvoked(PlayerAvatar player) { }

    void OnHurtEvent()
    {
        // Play the monster's own hurt cue on every client that receives the hurt; behaviour
        // remains host-only below.
        MonsterAudio.Play(MonsterAudio.Cue.Hurt, BodyPosition, 0.6f, 1f);
        if (Visual != null) Visual.Flash();
        if (!IsHost) return;
        _leaving = false;   // getting hurt cancels a walk-away
        OnHurt();
        // A hurt with no target forces an unthrottled look up to 20 m; OnProvoked may receive null
        // when no one is visible.
        if (Target == null && !_dead) OnProvoked(Notice(20f, force: true));
    }

    void OnDeathEvent()
    {
        // _dead guards against a second death event playing the cue, spawning a second soul or
        // despawning twice.
        if (_dead) return;          // deaths can fire twice
        _dead = true;
        MonsterAudio.Play(MonsterAudio.Cue.Death, BodyPosition, 1f, 1f);
        GetComponentInParent<EnemyParent>()?.GetComponentInChildren<MonsterVisual>(true)?.Burst();
        if (!IsHost) return;
        // Afflictions are released before the despawn so they do not outlive the enemy.
        MonsterAfflictions.ReleaseFrom(E);
        var death = E.CustomValuableSpawnTransform != null ? E.CustomValuableSpawnTransform : E.CenterTransform;
        if (IncreaseHardMod.Economy.ExtendedMoons.AllowsSoul(E.Health))
            MonsterRegistry.ExpectSoul(death != null ? death.position : BodyPosition, SoulValue());
        OnDied();
        Parent.Despawn();
    }

    protected virtual void OnSpawned() { }
    /// <summary>Host: a vision trigger.</summary>
    protected virtual void OnSeePlayer(PlayerAvatar player) { }
    /// <summary>Host: an investigate trigger.</summary>
    protected virtual void OnNoise(Vector3 position) { }
    /// <summary>Host: a player grabbed us.</summary>
    protected virtual void OnGrabbed(PlayerAvatar player)
    {
        if (Settled || E.IsStunned()) OnProvoked(player);
    }

    /// <summary>Host: hurt.</summary>
    protected virtual void OnHurt() { }
    /// <summary>Host: died.</summary>
    protected virtual void OnDied() { }
    /// <summary>Host: called every tick while stunned.</summary>
    protected virtual void OnStunned() { }

    protected virtual int SoulValue() => MonsterRules.SoulValue(
        Kind, UnityEngine.Random.value, MonsterRegistry.TeamSoulHunter());

    protected virtual void Update()
    {
        if (E == null || Parent == null) return;
        StateTime += Time.deltaTime;
        // Unless a player may grab, the enemy is released and kept out of the grab.
        GuardGrab();

        // Grab guarding above runs on all clients; all behaviour below is host-only and stops once
        // dead or not yet spawned.
        if (!IsHost || !Parent.Spawned || _dead) return;
        HoldHurts();
        if (E.CurrentState == EnemyState.Despawn)
        {
            MonsterAfflictions.ReleaseFrom(E);
            // The state's own despawn is preferred; Parent.Despawn is the fallback when there is
            // no despawn state.
            if (E.HasStateDespawn)
            {
                E.StateDespawn.Despawn();
                return;
            }
            Parent.Despawn();
            return;
        }
        if (E.CurrentState == EnemyState.Spawn) return;
        // Hover (flying enemies): command the follow target every tick.
        if (Hover > 0f && E.HasRigidbody && E.Rigidbody.followTarget != null)
        {
            // A stunned monster, or one whose hover height is 0 or less, falls under gravity
            // instead of holding a height.
            bool grounded = E.IsStunned() || HoverHeight() <= 0f;
            E.Rigidbody.gravity = grounded;
            if (!grounded)
                E.Rigidbody.followTarget.position = E.transform.position + Vector3.up * HoverHeight();
        }

        // While stunned, the monster's tick and the walk-away are skipped, but the state is still
        // synced.
        if (E.IsStunned()) { OnStunned(); Sync(); return; }

        // Drop a target that's gone.
        if (Target != null) { if (Target.isDisabled || Target.deadSet) Target = null; }

        // When the walk-away owns navigation, HostTick is skipped for that frame so the two do not
        // issue competing moves.
        if (TickLeave(Time.deltaTime)) { UpdateAttackStatus(); Sync(); return; }
        HostTick(Time.deltaTime);
        UpdateAttackStatus();
        Sync();
    }

    /// <summary>
    /// Mirror our pose and target into the vanilla enemy state and target fields.
    /// </summary>
    void UpdateAttackStatus()
    {
        var s = E.CurrentState;
        if (s is EnemyState.Spawn or EnemyState.Stunned or EnemyState.Despawn) return;

        var pose = Pose;
        // Poses 3 to 5 count as attacking; this depends on the numeric order of MonsterPose.
        bool attacking = (byte)pose >= 3 && (byte)pose <= 5;
        bool lungePrepare = pose == MonsterPose.Prepare;
        if (Target != null && Target.photonView != null)
        {
            E.TargetPlayerAvatar = Target;
            E.TargetPlayerViewID = Target.photonView.ViewID;
        }

        // No target and not attacking gives Roaming; Prepare gives ChaseBegin, attacking gives
        // Chase, and a target without an attack gives ChaseSlow.
        E.CurrentState = Target == null && !attacking ? EnemyState.Roaming
            : lungePrepare ? EnemyState.ChaseBegin
            : attacking ? EnemyState.Chase
            : EnemyState.ChaseSlow;
        // The chase timer is refreshed only while attacking or preparing a lunge.
        if (attacking || lungePrepare) E.SetChaseTimer();
    }

    /// <summary>
    /// After being held and released with enough speed, keep sending low-value hurts for
    /// 1.5 s; none while still held.
    /// </summary>
    void HoldHurts()
    {
        if (!E.HasRigidbody || !E.HasHealth || E.Rigidbody.physGrabObject == null) return;
        var grabbed = E.Rigidbody.physGrabObject;
        bool held = grabbed.playerGrabbing.Count > 0;
        float speed = grabbed.rb != null ? grabbed.rb.linearVelocity.magnitude : 0f;
        if (held)
        {
            _lastHeldAt = Time.time;
            // Smooth out one-frame grab bounces.
            _heldSpeed = Mathf.Lerp(_heldSpeed, speed, Mathf.Clamp01(Time.deltaTime / 0.12f));
        }
        // Speed is capped at the smoothed held speed plus 1, so a release spike can exceed what
        // was seen while held by at most 1 unit.
        if (MonsterRules.HoldImpactArms(held, Time.time - _lastHeldAt, Mathf.Min(speed, _heldSpeed + 1f)))
            _heldHurtUntil = Time.time + 1.5f;
        // While held, the hurt window is cleared; hurts are counted only after release.
        if (held) { _heldHurtUntil = 0f; return; }
        if (Time.time < _heldHurtUntil)
        {
            E.Health.NonStunHurtOverride(0.25f);
        }
    }


    // ---- sight ------------------------------------------------------------------------

    /// <summary>
    /// Where a player is looking from (locally the main camera; otherwise the player's
    /// synced camera state).
    /// </summary>
    protected static bool View(PlayerAvatar p, out Vector3 eye, out Vector3 forward)
    {
        eye = default; forward = default;
        if (p == null) return false;
        if (!SemiFunc.IsMultiplayer() || (p.photonView != null && p.photonView.IsMine))
        {
            var cam = Camera.main != null ? Camera.main.transform : null;
            if (cam == null) return false;
            eye = cam.position; forward = cam.forward;
            return true;
        }
        if (!p.clientCameraStateValid) return false;
        eye = p.clientCameraPosition;
        forward = p.clientCameraRotation * Vector3.forward;
        // A NaN or near-zero forward means the synced camera rotation is unusable, so the view is
        // reported as missing.
        return !float.IsNaN(forward.x) && forward.sqrMagnitude > 0.5f;
    }

    /// <summary>
    /// In reach if the player is within the monster's reach and in sight.  A negative
    /// range uses the monster's own reach.
    /// </summary>
    protected bool InReach(PlayerAvatar p, float range = -1f)
    {
        if (p == null || p.isDisabled || p.deadSet) return false;
        if (range < 0f) MonsterRules.Reach(Kind, out range, out float _, out float __);
        var from = E.transform.position;
        var to = p.transform.position - from;
        // Sight is checked 2 m beyond the reach, so a player at the edge of reach is not lost to
        // small height or chest offsets.
        return MonsterRules.InReach(Kind, to.x, to.y, to.z, range) && Sees(p, range + 2f);
    }

    /// <summary>
    /// May the enemy currently be grabbed?  Monsters override this.
    /// </summary>
    protected virtual bool GrabAllowed()
    {
        return true;
    }

    /// <summary>
    /// When no player may grab, disable grabbing and release any current grab.
    /// </summary>
    void GuardGrab()
    {
        // When grabbing is allowed this returns early and does nothing; otherwise the disable is
        // renewed every frame for 0.25 s, so it lapses soon after GrabAllowed turns true.
        if (E == null || !E.HasRigidbody || E.Rigidbody.physGrabObject == null || _dead || GrabAllowed()) return;
        var grabbed = E.Rigidbody.physGrabObject;
        grabbed.OverrideGrabDisable(0.25f);
        // Only the host releases an existing grab; clients only disable new grabs.
        if (IsHost && grabbed.playerGrabbing.Count > 0) E.Rigidbody.GrabRelease(true, 0.1f);
    }

    // ---- shared toolkit ---------------------------------------------------------------

    /// <summary>Height held above the ground; 0 = grounded.</summary>
    protected virtual float HoverHeight() => Hover;

    protected void SetState(byte state)
    {
        // Setting the current state again is a no-op, so StateTime is not reset and nothing is
        // sent.
        if (state == State) return;
        LostSight = 0f;
        if (Kind == MonsterKind.Witch)
            Plugin.Log.LogInfo($"[Monsters] Witch state {State} -> {state}, target {(Target != null ? Target.playerName : "none")}"
                + (Target != null ? $" at {DistanceTo(Target):0.0} m, sees={Sees(Target, 18f)}" : ""));
        State = state;
        StateTime = 0f;
        Sync();
    }

    void Sync()
    {
        if (!IsHost) return;

        TargetId = Target != null && Target.photonView != null ? Target.photonView.ViewID : 0;
        // Only a change of state, target or Extra sends at once; an unchanged state is still
        // re-sent at most once per second, so a client that missed an unreliable packet catches up
        // within about 1 s.
        bool changed = State != _sentState || TargetId != _sentTarget
                       || !Mathf.Approximately(Extra, _sentExtra);
        if (!changed && Time.time < _nextSync) return;
        _nextSync = Time.time + 1f;
        // The sent values are recorded even in single-player or outside a room, so joining a room
        // later waits for the next change or heartbeat rather than flooding.
        _sentState = State; _sentTarget = TargetId; _sentExtra = Extra;
        if (!SemiFunc.IsMultiplayer() || E.PhotonView == null || !PhotonNetwork.InRoom) return;

        var payload = new object[]
            { E.PhotonView.ViewID, (byte)Kind, State, TargetId, Extra,
              MonsterAfflictions.LevelKey() };
        // Unreliable is acceptable here because the heartbeat repeats the full state; effects in
        // Fx use reliable sends because they are one-shot.
        PhotonNetwork.RaiseEvent(StateCode, payload,
            new RaiseEventOptions { Receivers = ReceiverGroup.Others },
            SendOptions.SendUnreliable);
    }

    internal static void OnStateEvent(EventData message)
    {
        // Only the master client's packets are applied; state from any other sender is dropped.
        if (!PhotonNetwork.InRoom || PhotonNetwork.MasterClient == null ||
            message.Sender != PhotonNetwork.MasterClient.ActorNumber) return;
        if (!MonsterPackets.ReadState(message.CustomData, MonsterAfflictions.LevelKey(),
            out int viewId, out byte kind, out byte state, out int targetId, out float extra))
            return;
        var view = PhotonView.Find(viewId);
        var brain = view != null ? view.GetComponent<MonsterBrain>() : null;
        // The kind must match as well as the view, so a view id reused by a different monster does
        // not receive this state.
        if (brain == null || (byte)brain.Kind != kind) return;
        // StateTime resets and the client cue plays only on a real state change, so heartbeats do
        // not replay cues.
        if (brain.State != state) { brain.State = state; brain.StateTime = 0f; brain.OnClientState(state); }
        brain.TargetId = targetId;
        brain.Extra = extra;
    }

    /// <summary>A new state arrived from the host.</summary>
    protected virtual void OnClientState(byte state) => PlayStateCue(state);

    /// <summary>Local effect for a state cue; also used to author cues on the host.</summary>
    protected virtual void PlayStateCue(byte state) { }

    /// <summary>
    /// Host-only convenience for an immediate animation edge: set and send the state,
    /// then play the local side effect.
    /// </summary>
    protected void Announce(byte state)
    {
        SetState(state);
        PlayStateCue(state);
    }

    internal PlayerAvatar TargetAvatar()
    {
        if (TargetId == 0) return null;
        var view = PhotonView.Find(TargetId);
        return view != null ? view.GetComponent<PlayerAvatar>() : null;
    }

    // ---- shared toolkit ---------------------------------------------------------------

    protected Vector3 Eye => E.HasVision && E.Vision.VisionTransform != null
        ? E.Vision.VisionTransform.position : BodyPosition + Vector3.up * 0.5f;

    /// <summary>Where on a player our sight lines go: their vision target.</summary>
    protected static Vector3 Chest(PlayerAvatar p) =>
        p.PlayerVisionTarget != null && p.PlayerVisionTarget.VisionTransform != null
            ? p.PlayerVisionTarget.VisionTransform.position
            : p.transform.position + Vector3.up;

    /// <summary>
    /// Line of sight: in range, and nothing solid between - checked from the eye OR from
    /// just above the body.  Player bodies, tumbling players, our own parts and light
    /// carried objects are not cover.
    /// </summary>
    protected bool Sees(PlayerAvatar p, float range)
    {
        if (p == null || p.isDisabled) return false;
        // Either eye line suffices, so a low obstacle in front of the eye alone does not hide the
        // player.
        return SeesFrom(Eye, p, range)
               || SeesFrom(BodyPosition + Vector3.up * 0.5f, p, range);
    }

    bool SeesFrom(Vector3 from, PlayerAvatar p, float range)
    {
        var to = Chest(p) - from;
        if (to.magnitude > range) return false;
        foreach (var h in Physics.RaycastAll(from, to.normalized, to.magnitude,
                     SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
        {
            // Hits within the last 0.6 m before the chest are treated as the player's own
            // colliders.
            if (h.distance >= to.magnitude - 0.6f) continue;   // hit on the player themselves
            if (h.collider.GetComponentInParent<PlayerAvatar>() == p) continue;
            if (h.collider.GetComponentInParent<PlayerTumble>() != null) continue;  // a tumbling player's rag doll IS the player, not cover
            if (h.collider.transform.IsChildOf(Parent.transform)) continue; // our own body
            // see through light grabbable objects
            if (h.collider.GetComponentInParent<PhysGrabObject>() != null
                && h.collider.attachedRigidbody != null && h.collider.attachedRigidbody.mass < 5f)
                continue;
            return false;
        }
        return true;
    }

    // ---- attention --------------------------------------------------------------------

    /// <summary>
    /// The nearest spotted player, checked at most once per 0.4 s.  force = the nearest
    /// visible player, without throttling.
    /// </summary>
    protected PlayerAvatar Notice(float range, bool force = false)
    {
        if (force) return NearestVisible(range);
        // The throttle advances only on real checks, so calls during the 0.4 s window return null
        // rather than a stale player.
        if (_leaving || Time.time < _noticeAt) return null;
        _noticeAt = Time.time + 0.4f;
        return NearestSpotted(range);
    }

    /// <summary>The nearest player in line of sight that the view cone has spotted.</summary>
    protected PlayerAvatar NearestSpotted(float range)
    {
        if (_leaving) return null;  // a monster walking away does not look for players
        PlayerAvatar best = null; float bestD = float.MaxValue;
        Vector3 forward = Flat(E.transform.forward).normalized;
        foreach (var p in SemiFunc.PlayerGetList())
        {
            if (p == null) continue;
            // A player who is out of sight loses their time in the view cone, so spotting restarts
            // from zero.
            if (p.isDisabled || p.deadSet || !Sees(p, range)) { _watchedSince.Remove(p); continue; }
            var to = Chest(p) - Eye;
            var flat = Flat(to);
            float dot = forward.sqrMagnitude > 0.01f && flat.sqrMagnitude > 0.0001f
                ? Vector3.Dot(forward, flat.normalized) : 1f;
            // Crawling and crouched are exclusive; a crawling player who is also tumbling counts
            // as crouched.
            bool crawling = p.isCrawling && !p.isTumbling;
            bool crouched = (p.isCrouching || p.isTumbling) && !crawling;
            if (MonsterRules.InViewCone(dot, crouched, crawling))
            {
                // Only the first frame inside the cone is recorded, so secondsInView keeps growing
                // while the player stays in view.
                if (!_watchedSince.ContainsKey(p))
                    _watchedSince[p] = Time.time;
            }
            else _watchedSince.Remove(p);
            // -1 tells SpotsPlayer the player is outside the view cone.
            float secondsInView = _watchedSince.TryGetValue(p, out float since) ? Time.time - since : -1f;
            if (MonsterRules.SpotsPlayer(to.magnitude, dot, crouched, crawling, secondsInView))
            {
                // The nearest player is chosen by body distance, while spotting uses the
                // eye-to-chest distance.
                float d = Vector3.Distance(p.transform.position, BodyPosition);
                if (d < bestD) { best = p; bestD = d; }
            }
        }
        return best;
    }

    // ---- walking away -----------------------------------------------------------------

    bool _leaving;
    Vector3 _leaveTo;
    float _leaveUntil, _leaveStuck;

    readonly Dictionary<PlayerAvatar, float> _watchedSince = new();

    /// <summary>
    /// One frame of walking away from the players.  Returns true while the walk owns navigation.
    /// </summary>
    bool TickLeave(float dt)
    {
        if (!_leaving)
        {
            // Only a moving, non-zero kind that the game tells to leave, with a player close,
            // starts a walk-away.
            if (Kind == MonsterKind.Pig || Pose != MonsterPose.Move || !SemiFunc.EnemyForceLeave(E))
                return false;
            if (!Parent.playerClose) return false;
            // The search prefers a point 25 to 50 m from players and falls back to the point
            // furthest from them.
            var spot = SemiFunc.LevelPointGetPlayerDistance(BodyPosition, 25f, 50f, false)
                       ?? SemiFunc.LevelPointGetFurthestFromPlayer(BodyPosition, 5f);
            // The point must lie within 5 m of the navmesh; if not, no walk-away starts and normal
            // behaviour continues.
            if (spot == null || !NavMesh.SamplePosition(spot.transform.position, out var hit, 5f, -1))
                return false;
            _leaveTo = hit.position;
            _leaving = true;
            _leaveUntil = Time.time + MonsterRules.LeaveMaxSeconds;
            _leaveStuck = 0f;
            // Leaving drops the target and returns to state 0.
            Target = null;
            SetState(0);
            Plugin.Log.LogInfo($"[Monsters] {Kind} leaves the players' area "
                + $"({Vector3.Distance(BodyPosition, _leaveTo):0} m).");
        }
        // leave a little faster than the normal speed
        Move(_leaveTo, MonsterRegistry.Of(Kind).Speed * 1.15f, 12f);
        // Being stuck counts only after 2 s without moving; 5 s of that, arrival within 1.5 m, or
        // 20 s in total ends the walk.
        if (E.HasRigidbody && E.Rigidbody.notMovingTimer > 2f) _leaveStuck += dt;
        if (Vector3.Distance(Flat(E.transform.position), Flat(_leaveTo)) < 1.5f
            || _leaveStuck > 5f || Time.time > _leaveUntil)
            _leaving = false;
        return true;
    }

    /// <summary>Nearest player we can see within range.</summary>
    protected PlayerAvatar NearestVisible(float range)
    {
        PlayerAvatar best = null; float bestD = float.MaxValue;
        foreach (var p in SemiFunc.PlayerGetList())
        {
            if (p == null || p.isDisabled || p.deadSet) continue;
            float d = Vector3.Distance(p.transform.position, BodyPosition);
            if (d < bestD && Sees(p, range)) { best = p; bestD = d; }
        }
        return best;
    }

    protected float DistanceTo(PlayerAvatar p) => p == null ? float.MaxValue
        : Vector3.Distance(Flat(p.transform.position), Flat(BodyPosition));

    protected static Vector3 Flat(Vector3 v) => new(v.x, 0f, v.z);

    /// <summary>
    /// Whether this monster may start an attack on the player, as decided by the
    /// per-room attack limit.
    /// </summary>
    protected bool MayAttack(PlayerAvatar p) =>
        p != null && Patches.RoomAttackLimit.CanAttack(E, p);

    /// <summary>
    /// Walk toward a point.  The Basilisk may drive its own position instead
    /// (see BasiliskCrawl); otherwise the navmesh agent moves the body.
    /// </summary>
    protected void Move(Vector3 destination, float speed, float acceleration = 12f)
    {
        // When BasiliskCrawl handles the move, the navmesh agent is left untouched.
        if (Kind == MonsterKind.Basilisk && BasiliskCrawl.TryMove(E, destination, speed)) return;
        if (!E.HasNavMeshAgent) return;
        E.NavMeshAgent.SetDestination(destination);
        E.NavMeshAgent.OverrideAgent(speed, acceleration, 0.25f);
    }

    /// <summary>Stop walking.</summary>
    protected void Halt()
    {
        if (!E.HasNavMeshAgent) return;
        E.NavMeshAgent.ResetPath();
        E.NavMeshAgent.Stop(0.15f);
    }

    /// <summary>Turn toward a point without moving.</summary>
    protected void Face(Vector3 point, float speed = 8f)
    {
        var to = Flat(point - E.transform.position);
        if (to.sqrMagnitude < 0.001f) return;
        E.transform.rotation = Quaternion.Slerp(E.transform.rotation,
            Quaternion.LookRotation(to), speed * Time.deltaTime);
    }

    /// <summary>
    /// Wander toward a fresh navmesh point every 6-12 s, or sooner when arrived or stuck.
    /// </summary>
    protected void Roam(float speed)
    {
        _roamTimer -= Time.deltaTime;
        Vector3 point = default;
        // A new roam point is chosen on timeout, on arrival within 1 m, or after 2 s without
        // moving.
        if (_roamTimer <= 0f || Vector3.Distance(Flat(E.transform.position), Flat(Destination)) < 1f
            || (E.HasRigidbody && E.Rigidbody.notMovingTimer > 2f))
        {
            _roamTimer = Random.Range(6f, 12f);
            // while a forced leave is active, roam toward leave points
            bool found =
                SemiFunc.EnemyForceLeave(E)
                    ? SemiFunc.EnemyLeavePoint(E, ref point)
                    : SemiFunc.EnemyRoamPoint(E, ref point);
            // With no point found, the monster targets its own position and waits for the next
            // timer.
            Destination = found ? point : E.transform.position;
        }
        if (SemiFunc.EnemySpawnIdlePause()) Halt();
        else Move(Destination, speed, 12f);
    }

    /// <summary>A navmesh point the given distance away from a position.</summary>
    protected Vector3 AwayFrom(Vector3 from, float distance)
    {
        var dir = Flat(BodyPosition - from);
        // On top of the source, a random flat direction is used; y is cleared again because
        // insideUnitSphere has height.
        if (dir.sqrMagnitude < 0.01f) dir = Random.insideUnitSphere;
        dir.y = 0f;
        // With no navmesh within 3 m of the target, the current position is returned, so the
        // caller stays put.
        if (!NavMesh.SamplePosition(E.transform.position + dir.normalized * distance, out var hit, 3f, -1))
            return E.transform.position;
        return hit.position;
    }

    /// <summary>Knock a player over: a tumble, then a delayed push.</summary>
    protected void Knock(PlayerAvatar p, Vector3 direction, float force)
    {
        if (p == null || p.tumble == null) return;
        p.tumble.TumbleRequest(true, false);       // the plain tumble: rag doll + get-up anim
        p.tumble.TumbleOverrideTime(1.2f);         // lie down, then get up
        StartCoroutine(KnockLater(p, direction.normalized * force));
    }

    static System.Collections.IEnumerator KnockLater(PlayerAvatar p, Vector3 force)
    {
        // The push waits 0.12 s so the tumble has started before the force applies.
        yield return new WaitForSeconds(0.12f);
        if (p != null && p.tumble != null) p.tumble.TumbleForce(force);
    }

    /// <summary>Bursts, dust, screen shake - on this client and (in multiplayer) every other.</summary>
    protected void Fx(byte fx, Vector3 a, Vector3 b)
    {
        MonsterFx.Play(this, fx, a, b);
        if (!SemiFunc.IsMultiplayer() || E.PhotonView == null || !PhotonNetwork.InRoom) return;
        PhotonNetwork.RaiseEvent(FxCode,
            new object[] { E.PhotonView.ViewID, fx, a, b, MonsterAfflictions.LevelKey() },
            new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
    }

    internal static void OnFxEvent(EventData message)
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.MasterClient == null ||
            message.Sender != PhotonNetwork.MasterClient.ActorNumber) return;
        if (message.CustomData is not object[] d || d.Length != 5 || d[0] is not int viewId ||
            d[1] is not byte fx || d[2] is not Vector3 a || d[3] is not Vector3 b ||
            d[4] is not string epoch || epoch != MonsterAfflictions.LevelKey()) return;
        // Reject non-finite / huge components before they are used.
        if (!Valid(a) || !Valid(b)) return;
        var view = PhotonView.Find(viewId);
        var brain = view != null ? view.GetComponent<MonsterBrain>() : null;
        if (brain != null) MonsterFx.Play(brain, fx, a, b);
    }

    static bool Valid(Vector3 v) => !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
        && Mathf.Abs(v.x) < 100000f && Mathf.Abs(v.y) < 100000f && Mathf.Abs(v.z) < 100000f;
}
