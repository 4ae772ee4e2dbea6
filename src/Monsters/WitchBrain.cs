/*
 * Runs a host-side state machine for a ranged caster that keeps its distance and casts either a
 * slow fireball or a locking zap. It patrols or searches until it spots a player, then hunts.
 * While hunting it holds a distance band and, after a short delay, prepares one spell at a time.
 * Fireballs are plain Ball records stepped in TickBalls on every host tick, whatever the state. A
 * zap keeps Electrified on one player until sight or the effect is lost. Hover height comes from
 * an upward ceiling probe cached for 0.5 s, and Update adds a humming loop during a zap.
 */
using System.Collections.Generic;
using UnityEngine;

namespace IncreaseHardMod.Monsters;

/// <summary>
/// The Reward Room Witch. She observes, gestures, and maintains distance;
/// balls fly slowly and visibly and a player can avoid them by acting.
/// </summary>
internal sealed class WitchBrain : MonsterBrain
{
    private const byte Patrol = 0, Hunt = 1, FirePrep = 2, FireCast = 3,
                       ZapPrep = 4, Zap = 5, Reposition = 6, Search = 7;

    /// <summary>
    /// Fireballs in flight, owned by this brain. They are simulated only here, and Fx shows their
    /// launch and burst.
    /// </summary>
    private readonly List<Ball> _balls = new();
    /// <summary>
    /// Cooldowns and throttles held as Time.time stamps, except _hover, which is the cached height.
    /// </summary>
    private float _fireReady, _zapReady, _ceilingCheck, _hover, _losCheck;
    /// <summary>
    /// The player under this witch's Electrified effect; EndZap releases it.
    /// </summary>
    private PlayerAvatar _zapTarget;
    private float _laughReady;
    private float _spotCheck;
    private Vector3 _lastSeen;

    internal const float GrabHeight = 1f;

    internal override MonsterPose Pose => State switch
    {
        FirePrep or ZapPrep => MonsterPose.Prepare,
        FireCast => MonsterPose.Attack,
        Zap => MonsterPose.Special,
        _ => MonsterPose.Move,
    };

    internal override MonsterAnim Anim => State switch
    {
        FirePrep => MonsterAnim.FirePrep,
        FireCast => MonsterAnim.FireCast,
        ZapPrep => MonsterAnim.ZapPrep,
        Zap => MonsterAnim.Zap,
        _ => MonsterAnim.None,
    };

    protected override float HoverHeight()
    {
        if (Time.time >= _ceilingCheck)
        {
            _ceilingCheck = Time.time + 0.5f;
            float ceiling = MonsterRules.WitchCeilingProbe;
            // The probe starts 0.3 m above her position, so 0.3 is added back to each hit
            // distance. Her own colliders and players do not count as a ceiling.
            foreach (RaycastHit hit in Physics.RaycastAll(E.transform.position + Vector3.up * 0.3f, Vector3.up,
                         MonsterRules.WitchCeilingProbe, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
            {
                if (hit.collider.transform.IsChildOf(Parent.transform))
                    continue;
                if (hit.collider.GetComponentInParent<PlayerAvatar>() != null)
                    continue;
                ceiling = Mathf.Min(ceiling, hit.distance + 0.3f);
            }
            _hover = MonsterRules.WitchHoverFor(ceiling);
        }
        // Between probes the cached height is reused; a non-positive result falls back to Hover.
        return _hover > 0f ? _hover : Hover;
    }

    protected override void OnSpawned()
    {
        _balls.Clear();
        _zapTarget = null;
        _laughReady = 0f;
        // Her first fireball comes after 4 s and her first zap after 8 s.
        _fireReady = Time.time + 4f;
        _zapReady = Time.time + 8f;
    }

    protected override void OnSeePlayer(PlayerAvatar player)
    {
        // Sightings only take over while she is patrolling or searching, never mid-cast or
        // mid-hunt.
        if (State is Patrol or Search)
        {
            Target = player;
            SetState(Hunt);
        }
    }

    protected override void OnNoise(Vector3 position)
    {
        // Only a patrolling witch is sent by a noise; a searching one keeps its destination.
        if (State == Patrol)
        {
            Destination = position;
            SetState(Search);
        }
    }

    protected override void OnProvoked(PlayerAvatar player)
    {
        // Only a patrolling or searching witch takes up a provoker.
        if (player == null || State is not (Patrol or Search))
            return;
        Target = player;
        SetState(Hunt);
    }

    protected override void OnHurt()
    {
        // Hurt while casting: the spell is lost and both cooldowns pushed back.
        if (State is FirePrep or ZapPrep)
        {
            // Mathf.Max only pushes a cooldown later; it never shortens a longer wait already set.
            _fireReady = Mathf.Max(_fireReady, Time.time + Economy.ExtendedMoons.Cooldown(4f));
            _zapReady = Mathf.Max(_zapReady, Time.time + Economy.ExtendedMoons.Cooldown(6f));
            Announce(Reposition);
        }
    }

    protected override void OnStunned()
    {
        // A stun always releases Electrified, but only the casting states fall back to Hunt.
        EndZap();
        if (State is FirePrep or ZapPrep or Zap)
            SetState(Hunt);
    }

    protected override void OnDied()
    {
        EndZap();
        // Balls removed on death vanish without a burst.
        _balls.Clear();
    }

    private void EndZap()
    {
        if (_zapTarget != null)
            MonsterAfflictions.End(_zapTarget, Affliction.Electrified);
        _zapTarget = null;
    }

    protected override void PlayStateCue(byte state)
    {
        if (state == FirePrep)
            MonsterAudio.Play(MonsterAudio.Cue.Charge, BodyPosition, 1f);
        else if (state == ZapPrep)
            MonsterAudio.Play(MonsterAudio.Cue.Zap, BodyPosition, 1f);
        // The laugh belongs to the throw, not the arm lifting.
        else if (state == FireCast || state == Zap)
            TryLaugh(1f);
        else if (state == Reposition)
            MonsterAudio.Play(MonsterAudio.Cue.Whoosh, BodyPosition, 0.9f, 1.35f);
    }

    /// <summary>
    /// Hums on a short loop while her beam is locked on.
    /// </summary>
    private float _humAt;

    protected override void Update()
    {
        base.Update();
        // The hum reset outside Zap lets the next zap hum at once; during a zap it repeats every
        // 0.9 s.
        if (State != Zap || Dead)
        {
            _humAt = 0f;
            return;
        }
        if (Time.time < _humAt)
            return;
        _humAt = Time.time + 0.9f;
        MonsterAudio.Play(MonsterAudio.Cue.Hum, BodyPosition, 0.7f);
    }

    /// <summary>Laughs at most once every 12 seconds.</summary>
    internal bool TryLaugh(float volume)
    {
        if (Time.time < _laughReady)
            return false;
        // Example: a laugh at 10 s blocks any other until 22 s, and calls before then return
        // false.
        _laughReady = Time.time + 12f;
        MonsterAudio.Play(MonsterAudio.Cue.WitchLaugh, BodyPosition, volume);
        return true;
    }

    protected override void HostTick(float dt)
    {
        // Balls advance before the state logic, so fireballs keep flying after she changes state.
        TickBalls(dt);

        switch (State)
        {
            case Patrol:
                Roam(MonsterRules.WitchPatrolSpeed);
                // She looks for people while she wanders.
                if (Time.time >= _spotCheck)
                {
                    _spotCheck = Time.time + 0.3f;
                    PlayerAvatar spotted = NearestSpotted(14f);
                    if (spotted != null)
                    {
                        Target = spotted;
                        SetState(Hunt);
                    }
                }
                break;

            case Search:
                Move(Destination, MonsterRules.WitchMoveSpeed);
                // A player spotted in the same tick overrides the return to Patrol.
                if (StateTime > 8f || Vector3.Distance(Flat(E.transform.position), Flat(Destination)) < 1.2f)
                    SetState(Patrol);
                // She keeps looking for people while she searches.
                PlayerAvatar heard = NearestSpotted(14f);
                if (heard != null)
                {
                    Target = heard;
                    SetState(Hunt);
                }
                break;

            case Hunt:
                HuntTick(dt);
                break;

            case FirePrep:
                Halt();
                if (Target == null)
                {
                    SetState(Search);
                    break;
                }
                Face(Target.transform.position);
                if (StateTime >= MonsterRules.FireballPrepare)
                {
                    // The fireball cooldown starts even when the cast is called off.
                    _fireReady = Time.time + Economy.ExtendedMoons.Cooldown(MonsterRules.FireballCooldown);
                    if (Sees(Target, 18f) && MayAttack(Target))
                    {
                        Launch(Target);
                        Announce(FireCast);
                    }
                    else
                        SetState(Hunt);
                }
                break;

            case FireCast:
                if (StateTime > 0.4f)
                    Announce(Reposition);
                break;

            case ZapPrep:
                Halt();
                if (Target == null)
                {
                    SetState(Search);
                    break;
                }
                Face(Target.transform.position);
                if (StateTime >= MonsterRules.LevitatePrepare)
                {
                    // The zap needs sight within 13 m at release. A failed zap retries after a 3 s
                    // cooldown.
                    if (Sees(Target, 13f) && MayAttack(Target)
                        && MonsterAfflictions.Apply(Target, Affliction.Electrified, MonsterRules.LevitateSeconds, E))
                    {
                        _zapTarget = Target;
                        Announce(Zap);
                    }
                    else
                    {
                        _zapReady = Time.time + Economy.ExtendedMoons.Cooldown(3f);
                        SetState(Hunt);
                    }
                }
                break;

            case Zap:
                Halt();
                if (_zapTarget != null)
                    Face(_zapTarget.transform.position);
                if (Time.time >= _losCheck)
                {
                    // Sight is rechecked every 0.2 s at 14 m; losing it ends Electrified.
                    _losCheck = Time.time + 0.2f;
                    if (_zapTarget == null || !Sees(_zapTarget, 14f))
                        EndZap();
                }
                // This also catches Electrified running out after LevitateSeconds or ending
                // elsewhere.
                if (_zapTarget == null || !MonsterAfflictions.Has(_zapTarget, Affliction.Electrified))
                {
                    _zapTarget = null;
                    _zapReady = Time.time + Economy.ExtendedMoons.Cooldown(MonsterRules.LevitateCooldown);
                    Announce(Reposition);
                }
                break;

            case Reposition:
                if (Target != null)
                    Move(AwayFrom(Target.transform.position, 5f), MonsterRules.WitchRetreatSpeed);
                if (StateTime > MonsterRules.WitchRepositionSeconds)
                    SetState(Target != null ? Hunt : Patrol);
                break;
        }
    }

    private void HuntTick(float dt)
    {
        if (Target == null)
        {
            Destination = _lastSeen;
            SetState(Search);
            return;
        }
        bool seen = Sees(Target, 16f);
        if (seen)
        {
            _lastSeen = Target.transform.position;
            LostSight = 0f;
        }
        else if ((LostSight += dt) > 4f)
        {
            Destination = _lastSeen;
            Target = null;
            SetState(Search);
            return;
        }

        float distance = DistanceTo(Target);
        // She retreats inside WitchKeepMin, approaches beyond WitchKeepMax or when unseen, and
        // otherwise hovers in place facing the target.
        if (distance < MonsterRules.WitchKeepMin)
            Move(AwayFrom(Target.transform.position, 4f), MonsterRules.WitchRetreatSpeed);
        else if (distance > MonsterRules.WitchKeepMax || !seen)
            Move(Target.transform.position, MonsterRules.WitchMoveSpeed);
        else
        {
            Halt();
            Face(Target.transform.position);
        }

        if (!seen || !MayAttack(Target))
            return;
        // At least 1.2 s in Hunt must pass before any cast.
        if (StateTime < 1.2f)
            return;

        // The zap takes priority. Choosing either spell holds the other off for at least 4 s.
        if (Time.time >= _zapReady && distance <= 12f && MonsterAfflictions.CanControl(Target))
        {
            _fireReady = Mathf.Max(_fireReady, Time.time + 4f); // one spell at a time
            Announce(ZapPrep);
        }
        else if (Time.time >= _fireReady && distance <= 16f)
        {
            _zapReady = Mathf.Max(_zapReady, Time.time + 4f);
            Announce(FirePrep);
        }
    }

    private void Launch(PlayerAvatar target)
    {
        Vector3 start = BodyPosition + Vector3.up * 0.7f + E.transform.forward * 0.5f;
        // The ball is aimed at the chest at launch and flies straight, with no homing.
        Vector3 velocity = (Chest(target) - start).normalized * MonsterRules.FireballSpeed;
        _balls.Add(new Ball {Position = start, Velocity = velocity});
        Fx(MonsterFx.FireLaunch, start, velocity);
    }

    private void TickBalls(float dt)
    {
        // Iterating backwards lets RemoveAt drop a ball without skipping the next one.
        for (int i = _balls.Count - 1; i >= 0; i--)
        {
            Ball ball = _balls[i];
            ball.Life += dt;
            Vector3 step = ball.Velocity * dt;
            Vector3 impact = Vector3.zero;
            // A ball lives at most 3 s.
            bool expire = ball.Life > 3f;
            foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
            {
                if (player == null || player.isDisabled || player.deadSet)
                    continue;
                // A hit is a chest within 0.55 m or a point 0.4 m above the feet within 0.5 m of
                // this tick's path. The first player hit takes damage and Burning, and the ball
                // stops.
                if (DistanceToSegment(Chest(player), ball.Position, ball.Position + step) < 0.55f
                    || DistanceToSegment(player.transform.position + Vector3.up * 0.4f, ball.Position, ball.Position + step) < 0.5f)
                {
                    MonsterAfflictions.Damage(player, MonsterRules.FireballDamage, E);
                    MonsterAfflictions.Apply(player, Affliction.Burning, MonsterRules.BurnVulnerableSeconds, E);
                    expire = true;
                    impact = ball.Position;
                    break;
                }
            }
            // Geometry is only tested for a ball still alive, with a 0.18 m sphere along this
            // tick's step. Her own colliders and players are ignored here.
            if (!expire && Physics.SphereCast(ball.Position, 0.18f, step.normalized, out RaycastHit hit,
                    step.magnitude, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore)
                && !hit.collider.transform.IsChildOf(Parent.transform)
                && hit.collider.GetComponentInParent<PlayerAvatar>() == null)
            {
                expire = true;
                impact = hit.point;
            }
            ball.Position += step;
            if (expire)
            {
                _balls.RemoveAt(i);
                // Vector3.zero marks that no impact was found, so a ball expiring by age bursts at
                // its final position.
                Fx(MonsterFx.FireBurst, impact == Vector3.zero ? ball.Position : impact, Vector3.zero);
            }
        }
    }

    private static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
    {
        Vector3 ab = b - a;
        // The point is projected onto the segment with t clamped to 0..1; a zero-length segment
        // uses a. Example: a=(0,0,0), b=(2,0,0), p=(1,1,0) gives t=0.5 and distance 1.
        float t = ab.sqrMagnitude < 0.000001f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
        return Vector3.Distance(p, a + ab * t);
    }

    /// <summary>
    /// Ball is a class, so changes made through the loop variable update the entry held in _balls.
    /// </summary>
    private sealed class Ball
    {
        public Vector3 Position, Velocity;
        public float Life;
    }
}
