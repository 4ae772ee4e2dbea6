/*
 * Drives a charging monster as a byte-coded state machine. HostTick runs the current state: Patrol
 * roams and listens, Hunt chases the target, and Hunt either tramples a close player or winds up
 * through Acquire and Roar. Charge then pushes the rigidbody along a locked lane, and Impact and
 * Recover idle before returning to Hunt or Patrol. During a charge, the first player who takes the
 * Dragged affliction becomes _victim, and other players are damaged and knocked aside. A solid
 * wall hits the victim hard, or stuns the monster itself if it holds no one. _hit and _victim are
 * reset when Roar ends, and DropVictim releases the drag on a wall hit, on charge timeout, on stun
 * and on death.
 */
using UnityEngine;
using IncreaseHardMod.Economy;

namespace IncreaseHardMod.Monsters
{
    // A charging cow. It roams, it hears, then it picks a lane and runs.
    internal sealed class GorgonBrain : MonsterBrain
    {
        /// <summary>
        /// State values are matched by Pose, Anim, PlayStateCue and HostTick, so a new state needs
        /// an arm in each of them.
        /// </summary>
        private const byte Patrol = 0;
        private const byte Hunt = 1;
        private const byte Acquire = 2, Roar = 3, Charge = 4, Impact = 5, Recover = 6, Stare = 7;

        /// <summary>
        /// The player being dragged in the current charge, or null; only ChargeTick assigns it.
        /// </summary>
        private PlayerAvatar _victim;
        private Vector3 _dir;
        /// <summary>
        /// Players already handled in this charge, so each is grabbed or knocked at most once per
        /// charge.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<PlayerAvatar> _hit = new();
        /// <summary>
        /// Time.time marks after which a trample or a charge may start; _trampleReady starts at
        /// zero, so a trample is available at once, while OnSpawned delays the first charge by
        /// three seconds.
        /// </summary>
        private float _trampleReady, _chargeReady;

        /// <summary>
        /// Patrol and Hunt fall through to the default Move pose.
        /// </summary>
        internal override MonsterPose Pose => State switch
        {
            Acquire or Roar => MonsterPose.Prepare,
            Charge => MonsterPose.Attack,
            Stare => MonsterPose.Special,
            Impact or Recover => MonsterPose.Vulnerable,
            _ => MonsterPose.Move
        };

        internal override MonsterAnim Anim => State switch
        {
            Acquire => MonsterAnim.Acquire,
            Roar => MonsterAnim.Roar,
            Charge => MonsterAnim.Charge,
            Stare => MonsterAnim.Stare,
            Impact or Recover => MonsterAnim.Daze,
            _ => MonsterAnim.None
        };

        /// <summary>
        /// A provocation starts a hunt only from Patrol; a null player is ignored.
        /// </summary>
        protected override void OnProvoked(PlayerAvatar player)
        {
            if (player == null || State != Patrol) return;
            Target = player; SetState(Hunt);
        }

        protected override void OnSpawned()
        {
            _victim = null; _hit.Clear();
            _chargeReady = Time.time + 3f;
        }

        protected override void OnSeePlayer(PlayerAvatar player)
        {
            if (State != Patrol) return;
            Target = player; SetState(Hunt);
        }

        /// <summary>
        /// Noise only redirects the patrol route; it never starts a hunt by itself.
        /// </summary>
        protected override void OnNoise(Vector3 position)
        {
            if (State == Patrol) Destination = position;
        }

        protected override void OnHurt()
        {
            if (State != Patrol) return;
            // If Notice yields no player, the monster keeps patrolling.
            PlayerAvatar who = Notice(MonsterRules.GorgonHurtNotice, true);
            if (who != null)
            {
                Target = who; SetState(Hunt);
            }
        }

        protected override void OnStunned()
        {
            DropVictim();
            // The drag is released first so a stunned charge stops holding the player; only
            // wind-up, charge and stare states switch to Recover.
            if (State == Acquire || State == Roar || State == Charge || State == Stare) Announce(Recover);
        }

        protected override void OnDied() => DropVictim();

        private void DropVictim()
        {
            // The affliction is ended before the reference is cleared, so the dragged player is
            // freed.
            if (_victim != null) MonsterAfflictions.End(_victim, Affliction.Dragged);
            _victim = null;
        }

        protected override void PlayStateCue(byte state)
        {
            // Patrol, Hunt, Impact and Stare play no cue on entry.
            if (state == Acquire) { MonsterAudio.Play(MonsterAudio.Cue.Snort, BodyPosition, 1f, 1f); MonsterAudio.Play(MonsterAudio.Cue.Hoof, BodyPosition, 0.9f, 0.7f); }
            else if (state == Roar) MonsterAudio.Play(MonsterAudio.Cue.Moo, BodyPosition, 1.5f, 0.72f);
            else if (state == Recover) { MonsterAudio.Play(MonsterAudio.Cue.Snort, BodyPosition, 0.9f, 0.7f); MonsterAudio.Play(MonsterAudio.Cue.Moo, BodyPosition, 0.45f, 0.6f); }
            else if (state == Charge) { MonsterAudio.Play(MonsterAudio.Cue.Snort, BodyPosition, 1.2f, 1f); MonsterAudio.Play(MonsterAudio.Cue.HoofRun, BodyPosition, 1f, 0.8f); }
        }

        protected override void HostTick(float dt)
        {
            switch (State)
            {
                case Patrol:
                    Roam(2.2f);
                    PlayerAvatar near = Notice(MonsterRules.GorgonCloseNotice, false);
                    if (near != null)
                    {
                        Target = near; SetState(Hunt);
                    }
                    break;

                case Hunt: HuntTick(dt); break;

                // Acquire holds still and turns toward the target for 0.6 seconds before the roar.
                case Acquire:
                    Halt();
                    if (Target == null) { SetState(Patrol); break; }
                    Face(Target.transform.position, 6f);
                    if (StateTime >= 0.6f) Announce(Roar);
                    break;

                case Roar:
                    Halt();
                    if (Target == null) { SetState(Patrol); break; }
                    Face(Target.transform.position, 6f);
                    if (StateTime >= MonsterRules.RoarSeconds)
                    {
                        // The lane is locked from the flat offset at the end of the roar; if the
                        // target is almost straight above or below, that offset normalizes to near
                        // zero and the current facing is used.
                        _dir = Flat(Target.transform.position - BodyPosition).normalized;
                        if (_dir.sqrMagnitude < 0.01f) _dir = E.transform.forward;
                        _hit.Clear(); _victim = null;
                        Announce(Charge);
                    }
                    break;

                case Charge: ChargeTick(dt); break;

                case Impact:
                case Recover:
                    Halt();
                    // Impact and Recover share one cooldown; afterwards the monster resumes the
                    // hunt if a target is still set.
                    if (StateTime > ExtendedMoons.Cooldown(1.5f)) SetState(Target != null ? Hunt : Patrol);
                    break;
            }
        }

        private void HuntTick(float dt)
        {
            if (Target == null) { SetState(Patrol); return; }
            // LostSight adds up time spent unseen; for example, at dt 0.02 the target is dropped
            // after about 250 ticks without sight.
            bool sees = Sees(Target, 20f);
            if (sees) LostSight = 0f;
            else if ((LostSight += dt) > 5f) { Target = null; SetState(Patrol); return; }

            float d = DistanceTo(Target);
            if (d < 3.5f) Face(Target.transform.position, 5f);

            // A trample needs distance under 3, an elapsed cooldown, reach and permission; the
            // return skips movement for this tick.
            if (d < 3f && Time.time >= _trampleReady && InReach(Target, 3f) && MayAttack(Target))
            {
                _trampleReady = Time.time + ExtendedMoons.Cooldown(4f);
                MonsterAfflictions.Damage(Target, MonsterRules.TrampleDamage, E, false);
                Knock(Target, Flat(Target.transform.position - BodyPosition) + Vector3.up * 0.4f, 9f);
                Fx(MonsterFx.Trample, BodyPosition, Vector3.zero);
                return;
            }

            if (sees && MayAttack(Target))
            {
                // A charge also needs the height difference to pass MonsterRules.InReach, a
                // distance between ChargeMinDistance and 14, and a clear run. The cooldown is set
                // when the wind-up starts, not when the charge ends.
                float dy = Target.transform.position.y - E.transform.position.y;
                if (MonsterRules.InReach(Kind, 0f, dy, 0f, 1f) && d >= MonsterRules.ChargeMinDistance && d <= 14f && Time.time >= _chargeReady && ClearRun(Target))
                {
                    _chargeReady = Time.time + ExtendedMoons.Cooldown(MonsterRules.ChargeCooldown);
                    Announce(Acquire);
                    return;
                }
            }

            Move(Target.transform.position, 2.6f, 12f);
        }

        /// <summary>
        /// Casts a 0.4 sphere from 0.3 above the body to the target's position at that same height.
        /// The run counts as clear if nothing blocks it, or if the first hit belongs to a player or
        /// to the monster's own parent.
        /// </summary>
        private bool ClearRun(PlayerAvatar target)
        {
            Vector3 a = BodyPosition + Vector3.up * 0.3f;
            Vector3 b = new(target.transform.position.x, a.y, target.transform.position.z);
            if (!Physics.SphereCast(a, 0.4f, (b - a).normalized, out RaycastHit hit, Vector3.Distance(a, b),
                SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
                return true;
            return hit.collider.GetComponentInParent<PlayerAvatar>() != null ||
                   hit.collider.transform.IsChildOf(Parent.transform);
        }

        private void ChargeTick(float dt)
        {
            // Without a rigidbody the charge cannot be driven, so the monster goes straight to
            // recovery.
            if (!E.HasRigidbody) { Announce(Recover); return; }
            Rigidbody rb = E.Rigidbody.rb;

            if (_victim == null && Target != null)
            {
                // Before a grab, the lane bends toward the target by at most 20 degrees per
                // second, which is 0.4 degrees at dt 0.02. Once a victim is held, the lane stays
                // fixed.
                Vector3 want = Flat(Target.transform.position - rb.position).normalized;
                if (want.sqrMagnitude > 0.01f) _dir = Vector3.RotateTowards(_dir, want, 20f * Mathf.Deg2Rad * dt, 0f);
            }

            // Both disables last 0.25 seconds and are renewed every tick, so physics keeps control
            // for the whole charge.
            E.NavMeshAgent.Disable(0.25f);
            E.Rigidbody.DisableFollowPosition(0.25f, 5f);
            // Horizontal speed is overwritten each tick while vertical velocity is kept, so
            // gravity still applies.
            rb.linearVelocity = new Vector3(_dir.x * MonsterRules.ChargeSpeed, rb.linearVelocity.y, _dir.z * MonsterRules.ChargeSpeed);
            E.transform.rotation = Quaternion.LookRotation(_dir);

            // Players within 1.2 flat units of a point 0.9 ahead of the body, and within height
            // reach, are struck.
            Vector3 nose = rb.position + _dir * 0.9f;
            foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
            {
                if (p == null || p.isDisabled || p.deadSet || p == _victim || _hit.Contains(p)) continue;
                Vector3 off = p.transform.position - E.transform.position;
                if (Vector3.Distance(Flat(p.transform.position), Flat(nose)) > 1.2f) continue;
                if (!MonsterRules.InReach(Kind, 0f, off.y, 0f, 1f)) continue;

                // A player is recorded before the MayAttack check, so a protected player is not
                // tested again in this charge.
                _hit.Add(p);
                if (!MayAttack(p)) continue;
                // Only the first successful Dragged application takes a victim; later players, or
                // a failed application, take 15 damage and a knock instead.
                if (_victim == null && MonsterAfflictions.Apply(p, Affliction.Dragged, MonsterRules.ChargeMaxSeconds, E))
                {
                    _victim = p;
                }
                else
                {
                    MonsterAfflictions.Damage(p, 15, E, false);
                    // The sideways vector points to whichever side of the lane the player stands
                    // on, so the knock throws them off the lane, slightly forward and upward.
                    Vector3 lt = Vector3.Cross(Vector3.up, _dir) * (Vector3.Dot(
                        p.transform.position - rb.position, Vector3.Cross(Vector3.up, _dir)) >= 0f ? 1f : -1f);
                    Knock(p, lt + _dir * 0.5f + Vector3.up * 0.5f, 14f);
                }
            }

            // Probes 1 unit ahead with a 0.5 sphere, ignoring the monster's own parts, standing
            // players and tumbling players.
            if (Physics.SphereCast(rb.position, 0.5f, _dir, out RaycastHit wall, 1f,
                SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore) &&
                !wall.collider.transform.IsChildOf(Parent.transform) &&
                wall.collider.GetComponentInParent<PlayerAvatar>() == null &&
                wall.collider.GetComponentInParent<PlayerTumble>() == null)
            {
                // Loose rigidbodies of 60 mass or less do not stop the charge.
                bool solid = wall.collider.attachedRigidbody == null || wall.collider.attachedRigidbody.isKinematic ||
                             wall.collider.attachedRigidbody.mass > 60f;
                if (solid)
                {
                    Fx(MonsterFx.WallDust, wall.point, Vector3.zero);
                    rb.linearVelocity = new Vector3(0f, rb.linearVelocity.y, 0f);
                    // The nav agent is warped to the physics body so navigation later resumes from
                    // where the charge ended.
                    E.NavMeshAgent.Warp(rb.position, false);
                    if (_victim != null)
                    {
                        // Slamming a held victim into a wall deals 55 damage and releases them;
                        // with no victim, the monster stuns itself instead when it has a stun
                        // state.
                        MonsterAfflictions.Damage(_victim, 55, E, false);
                        DropVictim();
                        Announce(Impact);
                    }
                    else
                    {
                        if (E.HasStateStunned) IncreaseHardMod.Economy.ExtendedMoons.SelfStun(E.StateStunned, MonsterRules.GorgonStunSeconds);
                        Announce(Recover);
                    }
                    return;
                }
            }

            if (StateTime >= MonsterRules.ChargeMaxSeconds)
            {
                // On timeout, horizontal speed drops to 30 percent, and a held victim takes 15
                // damage and is released.
                rb.linearVelocity = new Vector3(rb.linearVelocity.x * 0.3f, rb.linearVelocity.y, rb.linearVelocity.z * 0.3f);
                E.NavMeshAgent.Warp(rb.position, false);
                if (_victim != null) { MonsterAfflictions.Damage(_victim, 15, E, false); DropVictim(); }
                Announce(Recover);
            }
        }
    }
}
