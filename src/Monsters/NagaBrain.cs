/*
 * Runs a melee monster that guards and patrols until a player is seen, provokes it or hurts it,
 * then hunts that player and, once within 2.2 units, attacks. HostTick advances the state each
 * tick and hands Hunt to HuntTick, which picks the next attack. Strike resolves the hits in an arc
 * in front of the body. The fields _bleedNext, _comboReady and _lastSpecialEnd carry decisions
 * between attacks, so that a two-hit combo and a single bleeding cut alternate. A combo ends in
 * Vulnerable and then Reposition, while a bleed goes straight to Reposition, which after 2 seconds
 * returns to Hunt or Guard.
 */
using IncreaseHardMod.Economy;
using UnityEngine;

namespace IncreaseHardMod.Monsters
{
	internal sealed class NagaBrain : MonsterBrain
	{
		/// <summary>
		/// State ids held in the base State byte; Pose, Anim, PlayStateCue and HostTick all switch
		/// on these values.
		/// </summary>
		private const byte Guard   = 0;
		private const byte Hunt    = 1;
		private const byte Combo1  = 2;
		private const byte Combo2  = 3;
		private const byte Vulnerable = 4;
		private const byte Petrify = 5;
		private const byte Bleed   = 6;
		private const byte Reposition = 7;

		/// <summary>
		/// _bleedNext is set whenever a combo starts and cleared when a bleed lands, so the two
		/// attacks alternate; _comboReady is the earliest time HuntTick may start any attack.
		/// </summary>
		private bool  _bleedNext;
		private float _comboReady;

		internal override MonsterPose Pose => State switch
		{
			Combo1 or Combo2     => MonsterPose.Attack,
			Petrify               => MonsterPose.Prepare,
			Bleed                 => MonsterPose.Special,
			Vulnerable            => MonsterPose.Vulnerable,
			_                     => MonsterPose.Move,
		};

		internal override MonsterAnim Anim => State switch
		{
			Combo1     => MonsterAnim.Combo1,
			Combo2     => MonsterAnim.Combo2,
			Bleed      => MonsterAnim.BleedCut,
			Petrify    => MonsterAnim.StoneGaze,
			Vulnerable => MonsterAnim.Exposed,
			_          => MonsterAnim.None,
		};

		protected override void OnSeePlayer(PlayerAvatar player)
		{
			if (State == Guard)
			{
				Target = player;
				SetState(Hunt);
			}
		}

		protected override void OnNoise(Vector3 position)
		{
			if (State == Guard) Destination = position;
		}

		protected override void OnProvoked(PlayerAvatar player)
		{
			if (player == null || State != Guard) return;
			Target = player;
			SetState(Hunt);
		}

		protected override void OnHurt()
		{
			// Only a guarding naga reacts to damage, and if Notice yields no player it keeps
			// guarding.
			if (State != Guard) return;
			var noticed = Notice(15f, force: true);
			if (noticed != null)
			{
				Target = noticed;
				SetState(Hunt);
			}
		}

		protected override void OnStunned()
		{
			// A stun interrupts only the four attack states and sends them to Vulnerable; Guard,
			// Hunt, Reposition and Vulnerable are left as they are.
			if (State is Combo1 or Combo2 or Petrify or Bleed) Announce(Vulnerable);
		}

		protected override void PlayStateCue(byte state)
		{
			if (state == Combo1) MonsterAudio.Play(MonsterAudio.Cue.BladeDraw, BodyPosition, pitch: 0.9f);
			else if (state == Combo2) MonsterAudio.Play(MonsterAudio.Cue.BladeDraw, BodyPosition, pitch: 1f, volume: 0.8f);
			else if (state == Bleed)
			{
				MonsterAudio.Play(MonsterAudio.Cue.Chitter, BodyPosition, pitch: 1.4f, volume: 0.9f);
				MonsterAudio.Play(MonsterAudio.Cue.BladeDraw, BodyPosition, volume: 0.6f);
			}
			else if (state == Vulnerable) MonsterAudio.Play(MonsterAudio.Cue.Hiss, BodyPosition, pitch: 1.1f, volume: 0.8f);
		}

		/// <summary>
		/// Because _lastSpecialEnd starts at -99, the first bleed is not held back by any scaled
		/// recovery shorter than 99 seconds.
		/// </summary>
		private bool SpecialReady => Time.time >= _lastSpecialEnd + ExtendedMoons.Cooldown(MonsterRules.SpecialRecovery);
		private float _lastSpecialEnd = -99f;

		protected override void HostTick(float dt)
		{
			switch (State)
			{
				case Guard:
					Roam(MonsterRules.NagaPatrolSpeed);
					var noticed = Notice(4.5f, force: false);
					if (noticed != null) { Target = noticed; SetState(Hunt); }
					break;

				case Hunt: HuntTick(dt); break;

				case Combo1:
					if (Target != null) Face(Target.transform.position, 10f);
					Halt();
					// Combo1 turns to follow the target during its windup, then strikes once and
					// chains straight into Combo2, which no longer turns.
					if (StateTime >= MonsterRules.ComboFirstWindup) { Strike(MonsterRules.ComboFirstRange, MonsterRules.ComboFirstAngle, MonsterRules.ComboHitDamage, false, false); Announce(Combo2); }
					break;

				case Combo2:
					Halt();
					if (StateTime >= MonsterRules.ComboSecondWindup)
					{
						Strike(MonsterRules.ComboSecondRange, MonsterRules.ComboSecondAngle, MonsterRules.ComboHitDamage, false, false);
						// The cooldown starts when the second hit lands, so even after Vulnerable
						// and Reposition, HuntTick keeps waiting until _comboReady.
						_comboReady = Time.time + ExtendedMoons.Cooldown(MonsterRules.ComboCooldown);
						Announce(Vulnerable);
					}
					break;

				case Vulnerable:
					Halt();
					// The length of the exposed window is scaled through ExtendedMoons.Cooldown,
					// just like the cooldowns.
					if (StateTime >= ExtendedMoons.Cooldown(MonsterRules.ComboVulnerableSeconds)) SetState(Reposition);
					break;

				case Bleed:
					if (Target != null) Face(Target.transform.position, 8f);
					Halt();
					if (StateTime >= MonsterRules.BleedWindup)
					{
						Strike(2.6f, 90f, MonsterRules.BleedHitDamage, single: true, bleed: true);
						_comboReady = Time.time + ExtendedMoons.Cooldown(MonsterRules.ComboCooldown);
						_lastSpecialEnd = Time.time;
						_bleedNext = false;
						SetState(Reposition);
					}
					break;

				case Reposition:
					if (Target != null) Move(AwayFrom(Target.transform.position, 4f), 3.4f, 12f);
					// After 2 seconds of backing away, it resumes the hunt, or goes back to
					// guarding if the target was dropped.
					if (StateTime > 2f) SetState(Target != null ? Hunt : Guard);
					break;
			}
		}

		private void HuntTick(float dt)
		{
			if (Target == null) { SetState(Guard); return; }

			// LostSight accumulates frame time only while the target is unseen and resets on any
			// sighting; with dt 0.1, more than NagaLoseSight/0.1 unseen ticks in a row make it
			// give up.
			if (Sees(Target, MonsterRules.NagaSight)) LostSight = 0f;
			else if ((LostSight += dt) > MonsterRules.NagaLoseSight) { Target = null; SetState(Guard); return; }

			if (DistanceTo(Target) <= 2.2f && MayAttack(Target))
			{
				Halt();
				Face(Target.transform.position, 6f);
				// While in reach but cooling down, it holds still and faces the target instead of
				// chasing.
				if (Time.time < _comboReady) return;

				// The first attack finds _bleedNext false, so it starts Combo1; the next chance
				// picks Bleed if SpecialReady holds, and otherwise another combo.
				if (SpecialReady && _bleedNext)
				{
					Announce(Bleed);
				}
				else
				{
					_bleedNext = true;
					Announce(Combo1);
				}
				return;
			}
			Move(Target.transform.position, MonsterRules.NagaChaseSpeed, 10f);
		}

		private void Strike(float range, float arc, int damage, bool single, bool bleed)
		{
			var forward = E.transform.forward;
			// The swipe effect receives the forward direction scaled by range in x and z, with the
			// arc angle packed into y.
			Fx(MonsterFx.Swipe, BodyPosition, new Vector3(forward.x * range, arc, forward.z * range));

			PlayerAvatar closest = null;
			float best = float.MaxValue;

			foreach (var player in SemiFunc.PlayerGetList())
			{
				if (player == null || player.isDisabled || player.deadSet) continue;
				Vector3 to = player.transform.position - E.transform.position;
				float flat = Flat(to).magnitude;
				// A player must pass the reach check, the horizontal arc, line of sight at range
				// plus 1.5, and MayAttack; a multi-target swipe damages each such player right
				// away.
				if (!MonsterRules.InReach(Kind, to.x, to.y, to.z, range)) continue;
				if (!MonsterRules.InArc(forward.x, forward.z, to.x, to.z, flat, range, arc)) continue;
				if (!Sees(player, range + 1.5f) || !MayAttack(player)) continue;

				if (single)
				{
					if (flat < best) { closest = player; best = flat; }
				}
				else
				{
					MonsterAfflictions.Damage(player, damage, E, false);
				}
			}

			// A single-target strike damages only the qualifying player nearest by horizontal
			// distance, and the bleed is applied only on this path.
			if (!single || closest == null) return;
			MonsterAfflictions.Damage(closest, damage, E, false);
			if (bleed) MonsterAfflictions.Apply(closest, Affliction.Bleeding, MonsterRules.BleedSeconds, E);
		}
	}
}
