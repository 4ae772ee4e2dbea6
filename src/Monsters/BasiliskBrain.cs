/*
 * Runs a byte-coded state machine for an ambush monster. It roams while hidden, stalks a seen
 * player, and then either rattles and lunges to constrict or winds up a venom bite, retreating
 * afterwards. Perception callbacks push it into these states, and Provoke prefers an immediate
 * bite when a target is close. HostTick drives movement and transitions each tick using StateTime,
 * and Pose, Anim and PlayStateCue map the current state to presentation. _victim is set only when
 * a constriction lands, and Release clears it, ends the affliction and starts the grab cooldown.
 */
using UnityEngine;

namespace IncreaseHardMod.Monsters
{
    /// <summary>
    /// A stalking predator. It rattles a warning before every strike, then
    /// either holds a player fast or sinks its fangs.
    /// </summary>
    internal sealed class BasiliskBrain : MonsterBrain
    {
        /// <summary>
        /// State IDs stored in the base State byte; the same values drive Pose, Anim and sound
        /// cues.
        /// </summary>
        const byte Hide = 0, Stalk = 1, Rattle = 2, Lunge = 3, Constrict = 4,
                   Retreat = 5, BitePrep = 6;

        PlayerAvatar _victim;
        /// <summary>
        /// Time.time stamps at which each attack becomes available again; both start at 0, so the
        /// first attack is ready at once.
        /// </summary>
        float _biteReady, _grabReady;
        /// <summary>
        /// Time of the next repeating squeeze sound during Constrict.
        /// </summary>
        float _squeezeAt;

        /// <summary>
        /// Rattle and BitePrep share the Prepare pose; Hide and Stalk fall through to Move.
        /// </summary>
        internal override MonsterPose Pose
        {
            get
            {
                switch (State)
                {
                    case Rattle: case BitePrep: return MonsterPose.Prepare;
                    case Lunge: return MonsterPose.Attack;
                    case Constrict: return MonsterPose.Hold;
                    case Retreat: return MonsterPose.Flee;
                    default: return MonsterPose.Move;
                }
            }
        }

        internal override MonsterAnim Anim
        {
            get
            {
                switch (State)
                {
                    case Rattle: return MonsterAnim.Rattle;
                    case BitePrep: return MonsterAnim.BitePrep;
                    case Lunge: return MonsterAnim.Lunge;
                    case Constrict: return MonsterAnim.Coil;
                    default: return MonsterAnim.None;
                }
            }
        }

        /// <summary>
        /// Clears any held player on spawn.
        /// </summary>
        protected override void OnSpawned() { _victim = null; }

        /// <summary>
        /// Sight only wakes a hidden basilisk; in other states the current target is kept.
        /// </summary>
        protected override void OnSeePlayer(PlayerAvatar player)
        {
            if (State == Hide)
            {
                Target = player;
                SetState(Stalk);
            }
        }

        protected override void OnNoise(Vector3 position)
        {
            // Close noise startles it; far noise only draws it over.
            if (State == Lunge || State == Constrict || State == BitePrep) return;
            // Within 4 m a noise provokes, for example at 3 m; a farther one, say 10 m away, only
            // sets Destination while hiding.
            if (Vector3.Distance(position, BodyPosition) <= 4f)
                Provoke();
            else if (State == Hide)
                Destination = position;
        }

        protected override void OnProvoked(PlayerAvatar player)
        {
            // Committed attacks ignore provocation.
            if (State == Lunge || State == Constrict || State == BitePrep) return;
            if (player != null) Target = player;
            Provoke();
        }

        protected override void OnGrabbed(PlayerAvatar player)
        {
            // A grab is ignored only while constricting; during Lunge or BitePrep it can still
            // trigger Provoke.
            if (State == Constrict) return;
            if (player != null) Target = player;
            Provoke();
        }

        protected override void OnHurt()
        {
            // Damage breaks a hold and makes it retreat; otherwise damage provokes it.
            if (State == Constrict)
            {
                Release();
                Announce(Retreat);
            }
            else
                Provoke();
        }

        protected override void OnStunned()
        {
            // A stun matters only while it holds a victim.
            if (_victim != null)
            {
                Release();
                Announce(Retreat);
            }
        }

        protected override void OnDied() { Release(); }

        /// <summary>
        /// Also runs with no victim, for example on death, so the grab cooldown starts either way.
        /// </summary>
        void Release()
        {
            if (_victim != null) MonsterAfflictions.End(_victim, Affliction.Constricted);
            _victim = null;
            _grabReady = Time.time + Economy.ExtendedMoons.Cooldown(MonsterRules.BasiliskGrabCooldown);
        }

        void Provoke()
        {
            // Point-blank danger answers before pursuit when on ready terms.
            PlayerAvatar near = Target != null && DistanceTo(Target) <= 2.6f
                ? Target : NearestVisible(2.6f);
            if (near != null && Time.time >= _biteReady && MayAttack(near))
            {
                Target = near;
                Announce(BitePrep);
                return;
            }
            // Without a ready bite, only a hidden basilisk starts stalking, searching out to 10 m.
            if (State == Hide)
            {
                Target = near ?? NearestVisible(10f);
                if (Target != null) SetState(Stalk);
            }
        }

        protected override void PlayStateCue(byte state)
        {
            if (state == Rattle)
            {
                MonsterAudio.Play(MonsterAudio.Cue.Rattle, BodyPosition, 1.1f);
                MonsterAudio.Play(MonsterAudio.Cue.Hiss, BodyPosition, 0.7f);
            }
            else if (state == Lunge)
            {
                MonsterAudio.Play(MonsterAudio.Cue.Whoosh, BodyPosition, 1f, 1.6f);
                MonsterAudio.Play(MonsterAudio.Cue.Rustle, BodyPosition, 1.1f);
            }
            else if (state == Constrict)
            {
                MonsterAudio.Play(MonsterAudio.Cue.Bite, BodyPosition, 0.6f);
                MonsterAudio.Play(MonsterAudio.Cue.Squeeze, BodyPosition, 1f);
            }
            else if (state == BitePrep)
            {
                MonsterAudio.Play(MonsterAudio.Cue.Rattle, BodyPosition, 1f, 1.35f);
                MonsterAudio.Play(MonsterAudio.Cue.Spit, BodyPosition, 0.9f, 0.85f);
            }
            else if (state == Retreat)
                MonsterAudio.Play(MonsterAudio.Cue.Rattle, BodyPosition, 0.6f, 1.5f);
        }

        protected override void Update()
        {
            base.Update();
            // The timer is reset while not constricting, so repeat squeezes start 1.1 s into
            // Constrict and recur every 1.1 s with the last argument varied between 0.92 and 1.08.
            if (State != Constrict || Dead) { _squeezeAt = Time.time + 1.1f; return; }
            if (Time.time < _squeezeAt) return;
            _squeezeAt = Time.time + 1.1f;
            MonsterAudio.Play(MonsterAudio.Cue.Squeeze, BodyPosition, 0.7f,
                Random.Range(0.92f, 1.08f));
        }

        protected override void HostTick(float dt)
        {
            switch (State)
            {
                case Hide:
                    Roam(1.3f);
                    break;
                case Stalk:
                {
                    if (Target == null) { SetState(Hide); break; }
                    // LostSight adds up dt while the target is not seen within 14 m; after 4 s the
                    // target is dropped.
                    if (Sees(Target, 14f)) LostSight = 0f;
                    else if ((LostSight += dt) > 4f) { Target = null; SetState(Hide); break; }
                    Move(Target.transform.position, 2.2f, 12f);
                    float d = DistanceTo(Target);
                    // A controllable target within 2.6 m with the grab ready gets the rattle and
                    // grab. Only a target that cannot be controlled, within 1.8 m and with the
                    // bite ready, gets the bite, so a controllable target waits for the grab
                    // cooldown.
                    if (d <= 2.6f && Time.time >= _grabReady && MayAttack(Target)
                        && MonsterAfflictions.CanControl(Target))
                        Announce(Rattle);
                    else if (d <= 1.8f && Time.time >= _biteReady
                        && !MonsterAfflictions.CanControl(Target) && MayAttack(Target))
                        Announce(BitePrep);
                    break;
                }
                case Rattle:
                    Halt();
                    if (Target == null) { SetState(Hide); break; }
                    Face(Target.transform.position, 12f);
                    // It stands facing the target for BasiliskRattleSeconds, which warns the
                    // player before the lunge.
                    if (StateTime >= MonsterRules.BasiliskRattleSeconds) Announce(Lunge);
                    break;
                case Lunge:
                    if (Target == null) { Announce(Retreat); break; }
                    // Lunge speed 9 against 2.2 while stalking; contact is tested at 1.3 m.
                    Move(Target.transform.position, 9f, 40f);
                    if (InReach(Target, 1.3f))
                    {
                        // Apply can refuse the affliction, and a refusal counts as a miss with the
                        // miss cooldown.
                        if (MayAttack(Target)
                            && MonsterAfflictions.Apply(Target, Affliction.Constricted,
                                MonsterRules.ConstrictMax, E))
                        {
                            _victim = Target;
                            Announce(Constrict);
                        }
                        else
                        {
                            _grabReady = Time.time + Economy.ExtendedMoons.Cooldown(MonsterRules.BasiliskMissCooldown);
                            Announce(Retreat);
                        }
                    }
                    else if (StateTime > 0.7f)
                    {
                        // A blocked strike ends the stalk instead of spinning
                        // forever next to a fast-backpedalling player.
                        _grabReady = Time.time + Economy.ExtendedMoons.Cooldown(MonsterRules.BasiliskMissCooldown);
                        Announce(Retreat);
                    }
                    break;
                case Constrict:
                    // The hold ends as soon as the affliction is no longer reported on the victim,
                    // whatever removed it.
                    if (_victim == null
                        || !MonsterAfflictions.Has(_victim, Affliction.Constricted))
                    {
                        Release();
                        Announce(Retreat);
                        break;
                    }
                    // Keeps the body on the held player as they move.
                    Move(_victim.transform.position, 6f, 30f);
                    break;
                case BitePrep:
                    Halt();
                    if (Target == null) { SetState(Hide); break; }
                    Face(Target.transform.position, 14f);
                    if (StateTime >= MonsterRules.BasiliskBiteWindup)
                    {
                        // The bite cooldown starts when the windup ends, whether or not the bite
                        // connects.
                        _biteReady = Time.time + Economy.ExtendedMoons.Cooldown(MonsterRules.BasiliskBiteCooldown);
                        // Reach 2.1 m exceeds the 1.8 m trigger, so a player who steps back a
                        // little is still bitten.
                        if (InReach(Target, 2.1f) && MayAttack(Target))
                        {
                            Fx(MonsterFx.Bite, BodyPosition, Vector3.zero);
                            MonsterAfflictions.Damage(Target, MonsterRules.VenomBiteDamage, E, false);
                            MonsterAfflictions.Apply(Target, Affliction.Venom,
                                MonsterRules.VenomSeconds, E);
                        }
                        Announce(Retreat);
                    }
                    break;
                case Retreat:
                    if (Target != null)
                        Move(AwayFrom(Target.transform.position, 7f), 3.5f, 12f);
                    else
                        Roam(2f);
                    // After 3 s of retreat it forgets the target and hides again.
                    if (StateTime > 3f) { Target = null; SetState(Hide); }
                    break;
            }
        }
    }
}
