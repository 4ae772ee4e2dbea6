/*
 * Runs a host-side state machine that hunts one player at a time, seizes them and throws them. It
 * wanders until it sees a player, hears a noise or is provoked. It then stalks the player and,
 * once ready, lures, rushes, reaches, holds and throws. A failed step goes through Miss, which
 * sets a cooldown and retreats. On the throw, Hurl asks PlanThrow for an aim, trying pit colliders
 * in nearby rooms first, then other monsters, then walls. Being hurt, stunned or killed releases
 * the held player through LetGo.
 */
using UnityEngine;

namespace IncreaseHardMod.Monsters;

/// <summary>
/// Hansel and Gretel. They stalk a player, lure, rush in, seize the target and
/// throw the body toward a pit, another monster or a wall.
/// </summary>
internal sealed class TwinsBrain : MonsterBrain
{
    /// <summary>
    /// State codes used by the state machine, Pose, Anim and PlayStateCue; Wander and Stalk have no
    /// cue or animation of their own.
    /// </summary>
    private const byte Wander = 0, Stalk = 1, Lure = 2, Rush = 3,
                       Reach = 4, Swing = 5, Throw = 6, Skip = 7;

    /// <summary>
    /// The player currently held with Seized. It is set only when a grab lands in Reach, and
    /// cleared by LetGo, by a failed hold in Swing or after the throw.
    /// </summary>
    private PlayerAvatar _victim;
    /// <summary>
    /// The grab cooldown as a Time.time stamp; Stalk starts no Lure before it. A spawn, a Miss, a
    /// hurt during a grab and a completed throw each push it later.
    /// </summary>
    private float _grabReady;

    // Room-level pit colliders: found once per level, reused for every throw.
    private static System.Collections.Generic.List<Collider> _pits;
    /// <summary>
    /// The LevelGenerator the cached pit list was built for. Both fields are static, so every twins
    /// brain shares one pit list per level.
    /// </summary>
    private static LevelGenerator _pitsLevel;

    internal override MonsterPose Pose => State switch
    {
        Lure or Reach => MonsterPose.Prepare,
        Rush => MonsterPose.Attack,
        Swing => MonsterPose.Hold,
        Throw => MonsterPose.Special,
        Skip => MonsterPose.Flee,
        _ => MonsterPose.Move,
    };

    internal override MonsterAnim Anim => State switch
    {
        Lure => MonsterAnim.TwinsLure,
        Rush => MonsterAnim.TwinsRush,
        Reach => MonsterAnim.TwinsReach,
        Swing => MonsterAnim.TwinsSwing,
        Throw => MonsterAnim.TwinsThrow,
        _ => MonsterAnim.None,
    };

    protected override void OnSpawned()
    {
        _victim = null;
        // The first grab can come no sooner than 3 s after spawning.
        _grabReady = Time.time + 3f;
    }

    protected override void OnSeePlayer(PlayerAvatar player)
    {
        // A twin already stalking or attacking ignores new sightings, so it keeps its current
        // target.
        if (State != Wander)
            return;
        Target = player;
        SetState(Stalk);
    }

    protected override void OnNoise(Vector3 position)
    {
        // A noise only redirects a wandering twin; it never starts a stalk.
        if (State == Wander)
            Destination = position;
    }

    protected override void OnProvoked(PlayerAvatar player)
    {
        if (player == null || State != Wander)
            return;
        Target = player;
        SetState(Stalk);
    }

    protected override void OnHurt()
    {
        // Only a hurt during the grab breaks it; a hurt in Lure or Rush lets the attack carry on.
        if (State is Reach or Swing)
        {
            LetGo();
            _grabReady = Time.time + Economy.ExtendedMoons.Cooldown(6f);
            Announce(Skip);
        }
    }

    protected override void OnStunned()
    {
        // The victim is released in every state, but only attack states switch to Skip. Wander,
        // Stalk and Skip keep running.
        LetGo();
        if (State is Lure or Rush or Reach or Swing or Throw)
            Announce(Skip);
    }

    protected override void OnDied() => LetGo();

    private void LetGo()
    {
        // Ending Seized here keeps a held player from staying seized after the twin lets go.
        if (_victim != null)
            MonsterAfflictions.End(_victim, Affliction.Seized);
        _victim = null;
    }

    protected override void PlayStateCue(byte state)
    {
        if (state == Lure)
            MonsterAudio.Play(MonsterAudio.Cue.Giggle, BodyPosition, 1.1f);
        else if (state == Rush)
        {
            MonsterAudio.Play(MonsterAudio.Cue.Giggle, BodyPosition, 0.9f, 1.3f);
            MonsterAudio.Play(MonsterAudio.Cue.Whoosh, BodyPosition, 0.6f, 1.3f);
        }
        else if (state == Reach)
        {
            MonsterAudio.Play(MonsterAudio.Cue.Giggle, BodyPosition, 0.7f, 1f);
            MonsterAudio.Play(MonsterAudio.Cue.Whoosh, BodyPosition, 0.7f, 1.6f);
        }
        else if (state == Swing)
            MonsterAudio.Play(MonsterAudio.Cue.TwinsLaugh, BodyPosition, 1.2f);
        else if (state == Throw)
            MonsterAudio.Play(MonsterAudio.Cue.SwingWide, BodyPosition, 1.2f);
        else if (state == Skip)
            MonsterAudio.Play(MonsterAudio.Cue.Giggle, BodyPosition, 0.6f, 1.35f);
    }

    protected override void HostTick(float dt)
    {
        switch (State)
        {
            case Wander:
                Roam(1.8f);
                break;

            case Stalk:
                // KeepTarget may already have switched to Wander; in that case nothing else runs
                // this tick.
                if (!KeepTarget(dt, 18f))
                    break;
                {
                    float d = DistanceTo(Target);
                    bool grab = Time.time >= _grabReady && MonsterAfflictions.CanControl(Target)
                        && MayAttack(Target);
                    // Example: with the cooldown passed and the target 7 m away and visible within
                    // 10 m, it lures. At 9 m it keeps approaching at 2.6.
                    if (grab && d <= 8f && Sees(Target, 10f))
                    {
                        Announce(Lure);
                        break;
                    }
                    // When not ready and closer than 4 m, it backs off toward a point 5 m away.
                    // Between 4 and 8 m while not ready, it still approaches.
                    if (!grab && d < 4f)
                    {
                        // Denied or cooling: back away from the target.
                        Move(AwayFrom(Target.transform.position, 5f), 2.4f);
                        break;
                    }
                    Move(Target.transform.position, 2.6f);
                }
                break;

            case Lure:
                Halt();
                if (Target == null) { SetState(Wander); break; }
                Face(Target.transform.position, 6f);
                // The lure holds the twin still and facing for TwinsLureSeconds before the rush.
                if (StateTime >= MonsterRules.TwinsLureSeconds)
                    Announce(Rush);
                break;

            case Rush:
                if (Target == null) { SetState(Wander); break; }
                Move(Target.transform.position, MonsterRules.TwinsRushSpeed, 30f);
                // Reaching 1.35 m switches to Reach; running past TwinsRushMax without closing in
                // counts as a miss.
                if (DistanceTo(Target) <= 1.35f)
                    Announce(Reach);
                else if (StateTime > MonsterRules.TwinsRushMax)
                    Miss();
                break;

            case Reach:
                Halt();
                if (Target == null) { Miss(); break; }
                Face(Target.transform.position, 10f);
                if (StateTime >= MonsterRules.TwinsReachSeconds)
                {
                    // All three checks must pass in order. Because of short-circuiting, Seized is
                    // only applied once range and TwinsGrabLands both agree, and Apply can still
                    // refuse.
                    if (InReach(Target, MonsterRules.TwinsReach)
                        && MonsterRules.TwinsGrabLands(DistanceTo(Target), Sees(Target, 4f),
                            MayAttack(Target), MonsterAfflictions.CanControl(Target))
                        && MonsterAfflictions.Apply(Target, Affliction.Seized, 1.6f, E))
                    {
                        // Recording the victim lets Swing, LetGo and Hurl find the held player.
                        _victim = Target;
                        Announce(Swing);
                    }
                    else
                        Miss();
                }
                break;

            case Swing:
                Halt();
                // The hold fails if the victim is gone, disabled or dead, or if something else
                // ended Seized before the throw.
                if (_victim == null || _victim.isDisabled || _victim.deadSet
                    || !MonsterAfflictions.Has(_victim, Affliction.Seized))
                {
                    _victim = null;
                    Miss();
                    break;
                }
                if (StateTime >= MonsterRules.TwinsHoldSeconds)
                {
                    Hurl(_victim);
                    // Cleared before the next state, so a later LetGo finds no one and ends
                    // nothing twice.
                    _victim = null;
                    _grabReady = Time.time + Economy.ExtendedMoons.Cooldown(MonsterRules.TwinsCooldown);
                    Announce(Throw);
                }
                break;

            case Throw:
                Halt();
                // The throw pose is held for 0.6 s before the retreat.
                if (StateTime > 0.6f)
                    Announce(Skip);
                break;

            case Skip:
                // Skip flees toward a point 6 m away from the target, or roams when there is none.
                // After 2.5 s it resumes stalking the same target.
                if (Target != null)
                    Move(AwayFrom(Target.transform.position, 6f), 3.6f);
                else
                    Roam(2.4f);
                if (StateTime > 2.5f)
                    SetState(Target != null ? Stalk : Wander);
                break;
        }
    }

    // ------------------------------------------------------------ stalking

    /// <summary>True to keep hunting this target; false when state changed.</summary>
    private bool KeepTarget(float dt, float range)
    {
        // Sight within range resets LostSight; only more than 5 s without sight, added up tick by
        // tick, drops the target.
        if (Target == null)
        {
            SetState(Wander);
            return false;
        }
        if (Sees(Target, range))
            LostSight = 0f;
        else if ((LostSight += dt) > 5f)
        {
            Target = null;
            SetState(Wander);
            return false;
        }
        return true;
    }

    private void Miss()
    {
        // Every failed grab step uses the miss cooldown before the next Lure.
        _grabReady = Time.time + Economy.ExtendedMoons.Cooldown(MonsterRules.TwinsMissCooldown);
        Announce(Skip);
    }

    // ------------------------------------------------------ the throw

    /// <summary>
    /// Releases the victim and throws them toward the planned aim: a nearby
    /// pit, another monster or a wall, else straight ahead. A wall throw hurts
    /// on impact; every other aim deals its damage directly.
    /// </summary>
    private void Hurl(PlayerAvatar victim)
    {
        // Seized is ended before the knock is applied.
        MonsterAfflictions.End(victim, Affliction.Seized);
        Vector3 from = victim.transform.position;

        // The direction is flattened, so only the horizontal offset to the aim steers the throw.
        MonsterRules.ThrowAim aim = PlanThrow(victim, out Vector3 target);
        Vector3 direction = Flat(target - from);
        float distance = direction.magnitude;
        // With a Forward aim or an aim within 0.3 m, the twin's facing is used instead. If that
        // facing is nearly vertical, the direction from the body to the victim is used. Either way
        // the force uses a fixed 3 m distance.
        if (aim == MonsterRules.ThrowAim.Forward || distance < 0.3f)
        {
            direction = Flat(E.transform.forward);
            if (direction.sqrMagnitude < 0.01f)
                direction = Flat(from - BodyPosition);
            distance = 3f;
        }

        if (aim == MonsterRules.ThrowAim.Wall)
        {
            if (victim.tumble != null)
                victim.tumble.ImpactHurtSet(2.0f, MonsterRules.TwinsWallDamage);
        }
        else
            MonsterAfflictions.Damage(victim, MonsterRules.ThrowDamage(aim), E);
        // A 0.45 upward component is added to the unit horizontal direction to lift the body.
        // ThrowForce turns the aim distance into the strength of the knock.
        Knock(victim, direction.normalized + Vector3.up * 0.45f, MonsterRules.ThrowForce(distance));
        Plugin.Log.LogInfo($"[Monsters] Hansel and Gretel threw a player toward {aim} ({distance:0.0} m).");
    }

    /// <summary>
    /// Our own rooms plus every room reached by a level path point linked
    /// from one of them.
    /// </summary>
    private System.Collections.Generic.HashSet<RoomVolume> NearbyRooms()
    {
        var rooms = new System.Collections.Generic.HashSet<RoomVolume>();
        foreach (RoomVolume room in Parent.currentRooms)
            if (room != null)
                rooms.Add(room);
        // The path points supply links between rooms; with no LevelGenerator, only the twin's own
        // rooms count.
        System.Collections.Generic.List<LevelPoint> points = LevelGenerator.Instance != null
            ? LevelGenerator.Instance.LevelPathPoints : null;
        if (points != null)
            foreach (LevelPoint point in points)
            {
                // Only points inside the starting rooms are followed. Their linked rooms go into
                // _scratch, not into rooms, so rooms added during this loop cannot be expanded
                // again: the search reaches exactly one hop.
                if (point == null || point.Room == null || !rooms.Contains(point.Room)
                    || point.ConnectedPoints == null)
                    continue;
                foreach (LevelPoint link in point.ConnectedPoints)
                    if (link != null && link.Room != null)
                        _scratch.Add(link.Room);
            }
        rooms.UnionWith(_scratch);
        _scratch.Clear();
        return rooms;
    }

    /// <summary>
    /// A shared static buffer, emptied at the end of each NearbyRooms call.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<RoomVolume> _scratch = new();

    /// <summary>
    /// True when the bounds overlap any collider under any of the rooms. The room colliders are
    /// fetched on every call.
    /// </summary>
    private static bool InRooms(Bounds b, System.Collections.Generic.HashSet<RoomVolume> rooms)
    {
        foreach (RoomVolume room in rooms)
            foreach (var col in room.GetComponentsInChildren<Collider>())
                if (col != null && col.bounds.Intersects(b))
                    return true;
        return false;
    }

    private MonsterRules.ThrowAim PlanThrow(PlayerAvatar victim, out Vector3 point)
    {
        point = default;
        Vector3 from = victim.transform.position;
        var rooms = NearbyRooms();

        // Pits: death-pit colliders in our own or a neighbouring room.
        if (_pitsLevel != LevelGenerator.Instance || _pits == null)
        {
            _pitsLevel = LevelGenerator.Instance;
            _pits = new System.Collections.Generic.List<Collider>();
            foreach (var hurt in Object.FindObjectsByType<HurtCollider>(FindObjectsSortMode.None))
            {
                if (hurt == null || !hurt.deathPit || !hurt.TryGetComponent<Collider>(out var col))
                    continue;
                _pits.Add(col);
            }
        }
        bool pit = false;
        // Candidates must be strictly nearer than TwinsThrowSearch, and each accepted pit tightens
        // the limit.
        float nearest = MonsterRules.TwinsThrowSearch;
        foreach (Collider col in _pits)
        {
            if (col == null || !col.enabled || !InRooms(col.bounds, rooms))
                continue;
            Bounds b = col.bounds;
            // The test is made at the pit's own centre height, so only the horizontal footprint
            // matters.
            if (b.Contains(new Vector3(from.x, b.center.y, from.z)))
                continue; // standing in the pit already
            Vector3 edge = b.ClosestPoint(new Vector3(from.x, b.center.y, from.z));
            float d = Vector3.Distance(Flat(edge), Flat(from));
            if (d >= nearest)
                continue;
            nearest = d;
            pit = true;
            // Aim just past the rim, inside the pit.
            Vector3 inward = Flat(edge - from).normalized;
            // The aim is 0.7 m past the nearest rim into the pit, at the victim's height.
            point = new Vector3(edge.x, from.y, edge.z) + inward * MonsterRules.TwinsPitMargin;
        }
        // A usable pit wins over monsters and walls.
        if (pit)
            return MonsterRules.ThrowAim.Pit;

        // Other monsters: living, in our own room or a neighbour; the nearest wins.
        bool monster = false;
        // The limit is reset for monsters. Their distance is measured in 3D, unlike the horizontal
        // pit distance.
        nearest = MonsterRules.TwinsThrowSearch;
        if (EnemyDirector.instance != null)
        {
            foreach (EnemyParent enemy in EnemyDirector.instance.enemiesSpawned)
            {
                if (enemy == null || enemy == Parent || !enemy.Spawned || enemy.Enemy == null)
                    continue;
                // Monsters without health are never treated as dead.
                if (enemy.Enemy.HasHealth && enemy.Enemy.Health.dead)
                    continue;
                bool inRooms = false;
                foreach (RoomVolume room in enemy.currentRooms)
                {
                    if (room == null || !rooms.Contains(room))
                        continue;
                    inRooms = true;
                    break;
                }
                if (!inRooms)
                    continue;
                // The rigidbody position is used when there is one.
                Vector3 at = enemy.Enemy.HasRigidbody
                    ? enemy.Enemy.Rigidbody.rb.position : enemy.Enemy.transform.position;
                float d = Vector3.Distance(at, from);
                if (d >= nearest)
                    continue;
                nearest = d;
                monster = true;
                point = at;
            }
        }
        if (monster)
            return MonsterRules.ThrowAim.Monster;

        // Wall: the nearest solid obstruction within 6 m.
        bool wall = false;
        nearest = 6f;
        Vector3 eye = from + Vector3.up * 0.9f;
        // Sixteen rays, 22.5° apart, cover a full horizontal circle from 0.9 m above the victim's
        // feet. Each ray's length shrinks to the nearest wall found so far.
        for (int step = 0; step < 16; step++)
        {
            Vector3 dir = Quaternion.Euler(0f, step * 22.5f, 0f) * Vector3.forward;
            var hits = Physics.RaycastAll(eye, dir, nearest,
                SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore);
            foreach (RaycastHit hit in hits)
            {
                Collider col = hit.collider;
                // RaycastAll returns hits in no set order, so each hit is checked against the
                // current nearest.
                if (hit.distance >= nearest)
                    continue;
                // Players, tumbling bodies, enemies and loose non-kinematic rigidbodies are
                // skipped, so only fixed or kinematic geometry counts as a wall.
                if (col.GetComponentInParent<PlayerAvatar>() != null)
                    continue;
                if (col.GetComponentInParent<PlayerTumble>() != null)
                    continue;
                if (col.GetComponentInParent<EnemyParent>() != null)
                    continue;
                if (col.attachedRigidbody != null && !col.attachedRigidbody.isKinematic)
                    continue;
                nearest = hit.distance;
                wall = true;
                point = hit.point;
            }
        }

        // By this point pit and monster are both false, since either would have returned above;
        // the result depends on the wall flag.
        return MonsterRules.ChooseThrow(pit, monster, wall);
    }
}
