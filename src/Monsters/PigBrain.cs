/*
 * Runs a floating monster that eats valuables players have recently handled near it, gets tougher,
 * heavier and bigger with each meal, and finally lands and flees. In Fly it roams and scans for
 * food every half second; Seek moves it to the food, and Eat consumes the food if it is still
 * there. It finishes, landing and then fleeing, when it reaches the meal limit, when it has gone
 * too long since a meal with enough meals eaten, or when it is grabbed once it has enough meals.
 * HostTick encodes the meal count and the landed flag into Extra, and Update on every instance
 * decodes that to set the body scale and show a nearby player a hint. Static flags shared by all
 * pigs allow only one death and one reward per level until ResetLevel runs.
 */
using System;
using System.Collections.Generic;
using IncreaseHardMod.Localization;
using UnityEngine;

namespace IncreaseHardMod.Monsters
{
	/// <summary>
	/// The Golden Pig. Floats around eating the valuables players offer near it, growing with
	/// each meal until it lands and flees. Grabbing it once it has eaten enough finishes it.
	/// </summary>
	internal sealed class PigBrain : MonsterBrain
	{
		private const byte Fly  = 0;
		private const byte Seek = 1;
		private const byte Eat  = 2;
		private const byte Land = 3;
		private const byte Flee = 4;

		/// <summary>
		/// _feeds and _consumed count meals and dollars eaten and drive health, mass, scale, soul
		/// value and rewards; _scan is the next time Fly may search for food.
		/// </summary>
		private int   _feeds;
		private float _consumed;
		private float _lastMeal;
		private float _scan;
		private bool  _landed;
		private PhysGrabObject _food;
		private const float OfferRange = 6f;

		/// <summary>
		/// These are static, so they are shared by every pig: after one death, later spawns
		/// despawn, and rewards are granted once until ResetLevel clears both flags.
		/// </summary>
		private static bool _diedThisLevel;
		private static bool _rewarded;

		internal static void ResetLevel()
		{
			_diedThisLevel = false;
			_rewarded      = false;
		}

		internal override MonsterPose Pose => State switch
		{
			Eat  => MonsterPose.Attack,
			Land => MonsterPose.Prepare,
			Flee => MonsterPose.Flee,
			_    => MonsterPose.Move,
		};

		internal override MonsterAnim Anim => State switch
		{
			Eat  => MonsterAnim.Eat,
			Land => MonsterAnim.Land,
			_   => MonsterAnim.None,
		};

		/// <summary>
		/// Non-host instances learn about the landing only through Extra, so they read the +100
		/// flag that HostTick encodes.
		/// </summary>
		protected override float HoverHeight() => _landed || (!IsHost && Extra >= 100f) ? 0f : Hover;

		protected override void OnSpawned()
		{
			// A pig that spawns after one has already died this level is removed at once, with a
			// very long respawn timer.
			if (_diedThisLevel)
			{
				Parent.Despawn();
				Parent.DespawnedTimerSet(1000000f, false);
				return;
			}
			// Starting _lastMeal at spawn makes the sated timeout in Fly count from this moment.
			_lastMeal = Time.time;
			_offered.Clear();
		}

		protected override int SoulValue() => MonsterRules.PigSoul(_feeds, _consumed, MonsterRegistry.TeamSoulHunter());

		protected override void OnDied()
		{
			// The level-wide death flag is set before the reward guard, so a later death still
			// marks it.
			_diedThisLevel = true;
			if (_rewarded) return;
			_rewarded = true;

			bool souvenir, upgrade;
			// Rewards are rolled from the meal count and one random value, and the items appear
			// 0.3 units up and 0.4 units to either side.
			MonsterRules.PigRewards(_feeds, UnityEngine.Random.value, out souvenir, out upgrade);

			Vector3 at = BodyPosition + Vector3.up * 0.3f;
			if (souvenir) MonsterRegistry.SpawnSouvenir(at + Vector3.right * 0.4f);
			if (upgrade)  MonsterRegistry.SpawnUpgrade(at + Vector3.left  * 0.4f);

			Plugin.Log.LogInfo($"[Monsters] Golden Pig died after {_feeds} meal(s) (${_consumed:N0} fed): souvenir={souvenir}, upgrade={upgrade}.");
		}

		protected override void OnGrabbed(PlayerAvatar player)
		{
			// Grabbing does nothing once the pig has landed; before that it finishes the pig only
			// when PigCanFinish allows, and otherwise it just oinks.
			if (_landed) return;
			if (MonsterRules.PigCanFinish(_feeds)) Finish();
			else MonsterAudio.Play(MonsterAudio.Cue.Oink, BodyPosition, pitch: 1.2f);
		}

		protected override void OnHurt() { if (!_landed) MonsterAudio.Play(MonsterAudio.Cue.Oink, BodyPosition, pitch: 1.3f); }

		private void Finish()
		{
			_landed = true;
			_food   = null;
			Announce(Land);
		}

		protected override void PlayStateCue(byte state)
		{
			if (state == Eat) MonsterAudio.Play(MonsterAudio.Cue.Chomp, BodyPosition);
			else if (state == Land) MonsterAudio.Play(MonsterAudio.Cue.Oink, BodyPosition, pitch: 1.4f);
			else if (state == Flee) MonsterAudio.Play(MonsterAudio.Cue.Oink, BodyPosition, pitch: 1.1f, volume: 1.5f);
		}

		protected override void HostTick(float dt)
		{
			// Extra is the meal count plus 100 when landed, so 3 meals after landing gives 103,
			// which Update and HoverHeight decode.
			Extra = _feeds + (_landed ? 100f : 0f);

			switch (State)
			{
				case Fly:
					Roam(1.8f);
					// A chance of dt*0.15 per tick gives roughly one idle oink every seven
					// seconds.
					if (UnityEngine.Random.value < dt * 0.15f) MonsterAudio.Play(MonsterAudio.Cue.Oink, BodyPosition, pitch: 0.6f);
					// A pig with enough meals that goes PigSatedAfter seconds without eating
					// finishes on its own.
					if (MonsterRules.PigCanFinish(_feeds) && Time.time - _lastMeal > MonsterRules.PigSatedAfter) { Finish(); break; }

					if (Time.time >= _scan)
					{
						// Searching is limited to once every 0.5 seconds because FindFood runs a
						// physics overlap.
						_scan = Time.time + 0.5f;
						_food = FindFood(OfferRange);
						if (_food != null) { SetState(Seek); break; }
					}
					break;

				case Seek:
					// Seek gives up if the target stops qualifying or drifts beyond 8 units, which
					// is OfferRange plus 2.
					if (!IsFood(_food) || Vector3.Distance(_food.transform.position, BodyPosition) > OfferRange + 2f)
					{ _food = null; SetState(Fly); break; }

					Move(_food.transform.position, 2.6f, 12f);
					if (Vector3.Distance(Flat(_food.transform.position), Flat(BodyPosition)) <= MonsterRules.PigEatRange)
						Announce(Eat);
					break;

				case Eat:
					Halt();
					if (_food != null) Face(_food.transform.position, 8f);
					// After one second of eating, the meal counts only if the item still qualifies
					// and lies within 2.1 units horizontally; the target is dropped either way.
					if (StateTime >= 1.0f)
					{
						if (IsFood(_food) && Vector3.Distance(Flat(_food.transform.position), Flat(BodyPosition)) <= 2.1f)
							Consume(_food);
						_food = null;
						if (_feeds >= MonsterRules.PigMaxFeeds) Finish();
						else SetState(Fly);
					}
					break;

				case Land:
					Halt();
					if (StateTime > 1.2f) Announce(Flee);
					break;

				case Flee:
					var threat = NearestVisible(12f);
					// Mathf.Lerp clamps its input, so speed falls from 3 with no meals to 2.1 at 5
					// meals and 1.2 at 10 or more.
					var speed  = Mathf.Lerp(3f, 1.2f, _feeds / 10f);
					if (threat != null) Move(AwayFrom(threat.transform.position, 8f), speed, 12f);
					else Roam(speed * 0.7f);
					break;
			}
		}

		private void Consume(PhysGrabObject food)
		{
			var valuable = food.GetComponent<ValuableObject>();
			float value  = valuable != null ? valuable.dollarValueCurrent : 0f;

			// The dollar value is read before the object is destroyed.
			food.DestroyPhysGrabObject();
			_feeds++;
			_consumed += value;
			_lastMeal  = Time.time;

			if (E.HasHealth)
			{
				int before = E.Health.health;
				Patches.EnemyHealthPatch.Rebase(E.Health, MonsterRules.PigHealth(_feeds));
				// Current health rises by the change in maximum health, capped at the new maximum;
				// with a maximum going from 100 to 150 and 40 current, the result is 90.
				E.Health.healthCurrent = Mathf.Min(E.Health.health, E.Health.healthCurrent + (E.Health.health - before));
			}
			if (E.HasRigidbody) E.Rigidbody.rb.mass = MonsterRules.PigMass(_feeds);
			Plugin.Log.LogInfo($"[Monsters] Golden Pig ate a ${value:N0} valuable ({_feeds}/10).");
		}

		private bool IsFood(PhysGrabObject pgo)
		{
			// Enemy valuables are never food; everything else is decided by PigAccepts from value,
			// mass, being held, being recently offered, and being in a cart, an extraction point
			// or the truck.
			if (pgo == null || pgo.dead || pgo.rb == null) return false;
			var valuable = pgo.GetComponent<ValuableObject>();
			if (valuable == null || Patches.Effects.BiggerSoulDropsEffect.IsEnemyValuable(valuable)) return false;
			RoomVolumeCheck room = pgo.roomVolumeCheck;
			return MonsterRules.PigAccepts(valuable.dollarValueCurrent, pgo.rb.mass,
				pgo.grabbed || pgo.playerGrabbing.Count > 0,
				_offered.TryGetValue(pgo, out float noted) && noted > Time.time,
				pgo.impactDetector != null && pgo.impactDetector.inCart,
				room != null && room.inExtractionPoint, room != null && room.inTruck);
		}

		/// <summary>
		/// Valuables a player has handled near the pig, with the time until which they count as offered.
		/// </summary>
		private readonly Dictionary<PhysGrabObject, float> _offered = new Dictionary<PhysGrabObject, float>();

		/// <summary>
		/// The body's original scale, captured once, that the growth is applied to.
		/// </summary>
		private Vector3 _bodyScale = Vector3.zero;

		protected override void Update()
		{
			base.Update();
			if (E == null || !E.HasRigidbody) return;

			// Vector3.zero marks the scale as not yet captured, and the first Update with a
			// rigidbody records it.
			if (_bodyScale == Vector3.zero) _bodyScale = E.Rigidbody.transform.localScale;

			// The rounded remainder decodes the meal count from Extra, so 103 gives 3 meals and
			// landed.
			int feeds = Mathf.RoundToInt(Extra % 100f);
			Vector3 goal = _bodyScale * MonsterRules.PigScale(feeds);
			// The scale eases toward the goal at one unit of vector distance per second instead of
			// snapping.
			if (E.Rigidbody.transform.localScale != goal)
				E.Rigidbody.transform.localScale = Vector3.MoveTowards(E.Rigidbody.transform.localScale, goal, Time.deltaTime);

			Hint(feeds, Extra >= 100f);
		}

		/// <summary>
		/// Shows a nearby local player how many meals the pig has had and what to do next.
		/// </summary>
		private void Hint(int feeds, bool landed)
		{
			var local = PlayerController.instance != null ? PlayerController.instance.playerAvatarScript : null;
			// Only the local player within 9 units of a live, spawned pig is shown the hint.
			if (local == null || Dead || Parent == null || !Parent.Spawned) return;
			if (Vector3.Distance(local.transform.position, BodyPosition) > 9f) return;

			bool ru = GameLanguage.Russian;
			string text = landed
				? (ru ? $"ЗОЛОТАЯ СВИНКА СЫТА ({feeds}/10) — ДОГОНИТЕ ЕЁ"
					  : $"GOLDEN PIG IS FULL ({feeds}/10) — CATCH IT")
				: MonsterRules.PigCanFinish(feeds)
					? (ru ? $"КОРМЛЕНИЙ {feeds}/10 — СХВАТИТЕ СВИНКУ, ЧТОБЫ ЗАКОНЧИТЬ"
						  : $"FED {feeds}/10 — GRAB THE PIG TO FINISH")
					: (ru ? $"ЗОЛОТАЯ СВИНКА {feeds}/10 — ПОЛОЖИТЕ РЯДОМ НЕБОЛЬШУЮ ЦЕННОСТЬ"
						  : $"GOLDEN PIG {feeds}/10 — DROP A SMALL VALUABLE NEAR IT");

			// The hint is refreshed every frame under the same key for as long as these conditions
			// hold.
			IncreaseHardMod.Hud.HudNotify.Status("ihm.pig", text, Hud.HudStyle.Info, 0.5f);
		}

		private readonly List<PhysGrabObject> _stale = new List<PhysGrabObject>();

		private void NoteOffers()
		{
			float now = Time.time;
			_stale.Clear();
			// Expired, dead or destroyed entries are collected first and removed afterwards,
			// because a Dictionary cannot be changed while it is being enumerated.
			foreach (var kv in _offered) if (kv.Key == null || kv.Key.dead || kv.Value <= now) _stale.Add(kv.Key);
			foreach (var gone in _stale) _offered.Remove(gone);

			foreach (var hit in Physics.OverlapSphere(BodyPosition, OfferRange, ~0, QueryTriggerInteraction.Ignore))
			{
				var pgo = hit.GetComponentInParent<PhysGrabObject>();
				// Any valuable within OfferRange that some player has grabbed has its offer time
				// refreshed; several colliders of one object just rewrite the same key.
				if (pgo == null || pgo.dead || pgo.lastPlayerGrabbing == null || pgo.GetComponent<ValuableObject>() == null) continue;
				_offered[pgo] = now + MonsterRules.PigOfferSeconds;
			}
		}

		private PhysGrabObject FindFood(float range)
		{
			NoteOffers();
			PhysGrabObject best = null;
			// Starting at range means only food strictly closer than range can win, measured by
			// full 3D distance.
			float bestDistance = range;
			foreach (var kv in _offered)
			{
				var pgo = kv.Key;
				if (!IsFood(pgo)) continue;
				float d = Vector3.Distance(pgo.transform.position, BodyPosition);
				if (d < bestDistance) { best = pgo; bestDistance = d; }
			}
			return best;
		}
	}
}
