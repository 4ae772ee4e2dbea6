/*
 * Runs a host-side state machine for a flying monster that steals valuables. It roams, scans for
 * nearby liftable loot, flies to it, lifts it, then carries it toward a chosen drop point. After
 * the drop it giggles or flees. HostTick drives the states and publishes the held item's view ID
 * through Extra, so clients can find the tether point in Tether. Hold keeps the item under the
 * body while carried, and Release is the single exit that clears _item. Damage, grabs and stuns
 * interrupt through Startle or Release, and _nextTheft spaces out attempts.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using IncreaseHardMod.Patches.Effects;

namespace IncreaseHardMod.Monsters
{
    /// <summary>
    /// The Boogeyman. It looks for valuable loot, floats up to it, holds it a hand's width under itself
    /// and carries it off to a spot well away from where it found it, then giggles or flees. The item is
    /// moved through its rigidbody with zero gravity and kept indestructible while held, and it is let go
    /// when a player grabs it, someone sees the theft or the rules say it should drop.
    /// </summary>
    internal sealed class FairyBrain : MonsterBrain
    {
        /// <summary>
        /// Pose, Anim, PlayStateCue and HostTick all switch on these state values.
        /// </summary>
        private const byte Flit = 0, Approach = 1, Lift = 2, Carry = 3, Giggle = 4, Flee = 5;

        private PhysGrabObject _item;
        /// <summary>
        /// Where the item was when the carry began; carry distance and drop point are measured from
        /// it.
        /// </summary>
        private Vector3 _tookAt;
        private Vector3 _dropAt;
        private float _nextTheft;
        private float _scan;
        private float _carried;
        /// <summary>
        /// Seconds the item has continuously been more than 2.5 from the hold point.
        /// </summary>
        private float _itemAwayFor;
        /// <summary>
        /// Time of the next ambient sparkle while approaching or carrying.
        /// </summary>
        private float _sparkleAt;

        internal override MonsterPose Pose
        {
            get
            {
                switch (State)
                {
                    case Lift: return MonsterPose.Prepare;
                    case Carry: return MonsterPose.Hold;
                    case Giggle: return MonsterPose.Special;
                    case Flee: return MonsterPose.Flee;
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
                    case Lift: return MonsterAnim.FairyLift;
                    case Carry: return MonsterAnim.FairyCarry;
                    case Giggle: return MonsterAnim.FairyGiggle;
                    default: return MonsterAnim.None;
                }
            }
        }

        /// <summary>The point of the item being lifted or carried, found on clients through its view id.</summary>
        internal override bool Tether(out Vector3 point)
        {
            point = default;
            if (State != Lift && State != Carry) return false;
            if (_item != null) { point = _item.midPoint; return true; }
            // Clients without a local item read Extra, which HostTick sets to the item's view ID
            // or 0; values below 1 mean nothing is held.
            if (IsHost || Extra < 1f) return false;
            PhotonView v = PhotonView.Find(Mathf.RoundToInt(Extra));
            if (v == null) return false;
            point = v.transform.position;
            return true;
        }

        protected override void OnSpawned()
        {
            Release(false);
            _nextTheft = Time.time + 6f;
        }

        protected override void OnDied() => Release(false);

        protected override void OnStunned()
        {
            // Only a stun while holding something makes it flee; an empty-handed stun changes no
            // state here.
            if (_item != null) { Release(false); Announce(Flee); }
        }

        protected override void OnHurt() => Startle();
        protected override void OnGrabbed(PlayerAvatar player) => Startle();

        private void Startle()
        {
            Release(false);
            // Being hurt or grabbed blocks new thefts for 7 seconds.
            _nextTheft = Time.time + 7f;
            Announce(Flee);
        }

        protected override void PlayStateCue(byte state)
        {
            if (state == Approach) { MonsterAudio.Play(MonsterAudio.Cue.Sparkle, BodyPosition, 0.85f, 1f); MonsterAudio.Play(MonsterAudio.Cue.Giggle, BodyPosition, 0.35f, 1.15f); }
            else if (state == Lift) MonsterAudio.Play(MonsterAudio.Cue.Sparkle, BodyPosition, 1f, 1.25f);
            else if (state == Giggle) MonsterAudio.Play(MonsterAudio.Cue.Giggle, BodyPosition, 0.5f, 0.95f);
            else if (state == Carry) MonsterAudio.Play(MonsterAudio.Cue.Giggle, BodyPosition, 0.45f, 1.1f);
            else if (state == Flee) { MonsterAudio.Play(MonsterAudio.Cue.Chime, BodyPosition, 0.8f, 1.3f); MonsterAudio.Play(MonsterAudio.Cue.FairyFlight, BodyPosition, 0.8f, 1.4f); }
        }

        protected override void Update()
        {
            base.Update();
            // Outside Approach and Carry the timer keeps being pushed 1.6 seconds ahead, so the
            // first sparkle comes 1.6 seconds after entering either state.
            if ((State != Approach && State != Carry) || Dead) { _sparkleAt = Time.time + 1.6f; return; }
            if (Time.time < _sparkleAt) return;
            _sparkleAt = Time.time + (State == Carry ? 2f : 1.6f);
            MonsterAudio.Play(MonsterAudio.Cue.Sparkle, BodyPosition,
                State == Carry ? 0.4f : 0.5f, State == Carry ? 0.95f : 1.1f);
        }

        protected override void HostTick(float dt)
        {
            // a grip that fails to spawn (no photonView) must not hand the client animator a dead tether
            bool held = _item != null && _item.photonView != null && (State == Lift || State == Carry);
            Extra = held ? _item.photonView.ViewID : 0f;

            switch (State)
            {
                case Flit:
                    Roam(2.6f);
                    // Loot is searched at most once per second and only after the theft cooldown
                    // has passed.
                    if (Time.time >= _nextTheft && Time.time >= _scan)
                    {
                        _scan = Time.time + 1f;
                        _item = FindLoot();
                        if (_item != null) Announce(Approach);
                    }
                    break;

                case Approach:
                    // Gives up if the item stops qualifying as loot or after 8 seconds of chasing.
                    if (!IsLoot(_item) || StateTime > 8f) { _item = null; SetState(Flit); break; }
                    Move(_item.midPoint, 3.4f, 12f);
                    // Lifting starts when the item is within 1.1 horizontally, whatever its
                    // height.
                    if (Vector3.Distance(Flat(_item.midPoint), Flat(BodyPosition)) <= 1.1f) Announce(Lift);
                    break;

                case Lift:
                    Halt();
                    if (!IsLoot(_item)) { _item = null; SetState(Flit); break; }
                    Face(_item.midPoint, 8f);
                    if (StateTime >= MonsterRules.FairyLiftSeconds)
                    {
                        _tookAt = _item.midPoint;
                        // The drop point is fixed once at the start of the carry and not
                        // re-chosen.
                        _dropAt = PickDropPoint();
                        _carried = 0f;
                        _itemAwayFor = 0f;
                        Announce(Carry);
                    }
                    break;

                case Carry:
                    // A destroyed or body-less item ends the carry with the normal cooldown.
                    if (_item == null || _item.dead || _item.rb == null) { _item = null; _nextTheft = Time.time + MonsterRules.FairyCooldown; SetState(Flit); break; }
                    _carried += dt;
                    bool heldByPlayer = _item.playerGrabbing.Count > 0;
                    PlayerAvatar witness = NearestVisible(MonsterRules.FairyStartleRange);
                    float distance = Vector3.Distance(Flat(_item.midPoint), Flat(_tookAt));
                    // Arrival also needs more than 1.5 seconds of carrying, so a drop point near
                    // the start is not reached at once.
                    bool arrived = Vector3.Distance(Flat(BodyPosition), Flat(_dropAt)) < 1.2f && _carried > 1.5f;
                    if (MonsterRules.FairyDrops(_carried, distance, heldByPlayer, witness != null) || arrived)
                    {
                        bool panic = heldByPlayer || witness != null;
                        // A player-held item is released without the gentle downward nudge; the
                        // monster flees if a player holds it or a witness is visible, otherwise it
                        // giggles.
                        Release(!heldByPlayer);
                        _nextTheft = Time.time + MonsterRules.FairyCooldown;
                        if (panic) Announce(Flee);
                        else Announce(Giggle);
                    }
                    else
                    {
                        Move(_dropAt, 3.2f, 12f);
                        // The hold point is 0.55 below the body.
                        Hold(_item, BodyPosition + Vector3.down * 0.55f, dt);
                    }
                    break;

                case Giggle:
                    Halt();
                    if (StateTime > 1.2f) SetState(Flit);
                    break;

                case Flee:
                    PlayerAvatar pursuer = NearestVisible(10f);
                    // Flees from the nearest visible player within 10, otherwise roams faster
                    // until the flee time runs out.
                    if (pursuer != null) Move(AwayFrom(pursuer.transform.position, 8f), 4.6f, 12f);
                    else Roam(3.4f);
                    if (StateTime > MonsterRules.FairyFleeSeconds) SetState(Flit);
                    break;
            }
        }

        /// <summary>
        /// Zero gravity hold. The item is pulled toward a fixed point under the body with a capped
        /// velocity, kept indestructible, and teleported to that point if it stays too far away for
        /// too long.
        /// </summary>
        private void Hold(PhysGrabObject item, Vector3 point, float dt)
        {
            item.OverrideZeroGravity(0.3f);
            item.OverrideIndestructible(0.3f);
            Vector3 err = point - item.midPoint;
            // Velocity is 12 times the offset, capped at 10: an offset of 0.5 gives 6, one of 1 or
            // more gives 10.
            item.rb.linearVelocity = Vector3.ClampMagnitude(err * 12f, 10f);
            // Spin is damped by 15% each tick to keep the item steady.
            item.rb.angularVelocity *= 0.85f;

            _itemAwayFor = err.magnitude > 2.5f ? _itemAwayFor + dt : 0f;
            // After 1.5 seconds beyond 2.5 from the hold point, the item is teleported there and
            // the count restarts.
            if (_itemAwayFor > 1.5f) { item.Teleport(point, item.transform.rotation); _itemAwayFor = 0f; }
        }

        private void Release(bool gently)
        {
            if (_item != null && _item.rb != null && !_item.dead)
            {
                _item.OverrideIndestructible(2f);    // if it was dropped too high, it must not smash itself
                if (gently) _item.rb.linearVelocity = Vector3.down * 0.5f;
            }
            // Always cleared, even when the item was already gone, so no caller keeps a stale
            // reference.
            _item = null;
        }

        private PhysGrabObject FindLoot()
        {
            PhysGrabObject best = null;
            // The best distance starts at the search range, so only items strictly inside it are
            // chosen, and the nearest one wins.
            float bestDist = MonsterRules.FairySearchRange;
            // Every layer is tested; colliders of one object may repeat, which only re-checks the
            // same item.
            Collider[] near = Physics.OverlapSphere(BodyPosition, MonsterRules.FairySearchRange, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < near.Length; i++)
            {
                PhysGrabObject pgo = near[i].GetComponentInParent<PhysGrabObject>();
                if (pgo == null || !IsLoot(pgo)) continue;
                float d = Vector3.Distance(pgo.midPoint, BodyPosition);
                if (d < bestDist) { best = pgo; bestDist = d; }
            }
            return best;
        }

        private static bool IsLoot(PhysGrabObject pgo)
        {
            // Enemies, carts, dead objects and objects without a rigidbody never count.
            if (pgo == null || pgo.dead || pgo.rb == null || pgo.isEnemy || pgo.isCart) return false;
            // only real valuables, not the ones enemies drop
            ValuableObject valuable = pgo.GetComponent<ValuableObject>();
            if (valuable == null || BiggerSoulDropsEffect.IsEnemyValuable(valuable)) return false;
            RoomVolumeCheck rvc = pgo.roomVolumeCheck;
            bool inCart = pgo.impactDetector != null && pgo.impactDetector.inCart;
            // Mass, player grip, cart, extraction-point and truck status decide eligibility.
            return MonsterRules.FairyMayLift(pgo.rb.mass, pgo.playerGrabbing.Count > 0, inCart,
                rvc != null && rvc.inExtractionPoint, rvc != null && rvc.inTruck);
        }

        /// <summary>
        /// A level point between 8 and 22 units from where the item was taken, preferring about 13 with
        /// some randomness. Without a fitting point, a spot away from where it was taken is used.
        /// </summary>
        private Vector3 PickDropPoint()
        {
            // Fallback when no level point fits: a spot 10 away from where the item was taken.
            Vector3 best = AwayFrom(_tookAt, 10f);
            float bestScore = float.MaxValue;
            List<LevelPoint> points = SemiFunc.LevelPointsGetAll();
            if (points == null) return best;
            foreach (LevelPoint lp in points)
            {
                if (lp == null) continue;
                float d = Vector3.Distance(lp.transform.position, _tookAt);
                if (d < 8f || d > 22f) continue;
                // Up to 4 of random noise is added: a point at 13 scores 0 to 4 and always beats
                // one at 20 (7 to 11), while one at 15 (2 to 6) can still win.
                float score = Mathf.Abs(d - 13f) + Random.value * 4f;
                if (score < bestScore) { bestScore = score; best = lp.transform.position; }
            }
            return best;
        }
    }
}
