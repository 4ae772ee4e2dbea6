/*
 * Runs host-side status effects for modded gun darts: poison damage over time, freezing, nets on
 * enemies and players, and sticky pulls of loose objects. The OnShot patch on
 * ItemGun.ShootBulletRPC finds the surface a shot hit in its prefix and passes it through __state
 * to its postfix, which records the status in the static collections below. Tick, given a frame
 * delta, then applies damage, holds frozen and netted enemies, steers pulled bodies and
 * rebroadcasts every status to clients about every 0.8 s. Separately, FrozenDamage and
 * FrozenMeleeBonus share _frozenMeleeTarget and _frozenHitFactor to scale hits on frozen enemies,
 * and MarkGrenadeBlast tags grenade explosions so those hits can be recognised.
 */
using System.Collections.Generic;
using HarmonyLib;
using IncreaseHardMod.Networking;
using IncreaseHardMod.Skills;
using IncreaseHardMod.Visuals;
using Photon.Pun;
using UnityEngine;

namespace IncreaseHardMod.Gear;

internal static class GearEffects
{
    /// <summary>
    /// Keyed by EnemyHealth so a repeat poison hit on the same enemy refreshes its entry instead of
    /// stacking a second one; Tick removes an entry once its enemy is gone or dead or its time has
    /// run out.
    /// </summary>
    private static readonly Dictionary<EnemyHealth, Poison> Poisoned = [];
    /// <summary>
    /// Values are absolute Time.time moments when the freeze ends, so an entry whose time has
    /// passed reads as not frozen in IsFrozen even before Tick removes it.
    /// </summary>
    private static readonly Dictionary<Enemy, float> Frozen = [];
    private static readonly List<Pull> Pulls = [];
    /// <summary>
    /// Reusable buffer of keys to delete after a dictionary loop finishes, since removing from a
    /// Dictionary inside its foreach throws; TickNets and the freeze loop in Tick both use it and
    /// each clears it before filling it.
    /// </summary>
    private static readonly List<Enemy> Scratch = [];
    private static readonly Dictionary<Enemy, Net> Netted = [];
    private static readonly Dictionary<PlayerAvatar, Net> NettedPlayers = [];
    private static readonly List<PlayerAvatar> PlayerScratch = [];
    /// <summary>
    /// Countdown in seconds to the next rebroadcast of all statuses; reset to 0.8 each time it
    /// reaches zero.
    /// </summary>
    private static float _visualSync;
    /// <summary>
    /// Set only while a HurtCollider.EnemyHurt call is running, by FrozenDamage, and read by
    /// FrozenMeleeBonus; null means no enemy hit should be scaled.
    /// </summary>
    private static EnemyHealth _frozenMeleeTarget;
    private static float _frozenHitFactor = 1f;
    /// <summary>
    /// Negative values sent in place of a remaining duration so clients can tell a net that broke
    /// (-1) from one that ran out (-2); real durations are always positive.
    /// </summary>
    internal const float NetBroken = -1f;
    internal const float NetExpired = -2f;
    private const float PlayerPoisonScreenSeconds = 4f;
    /// <summary>
    /// Enemy and player status codes are separate sets passed to different broadcasts, so code 0
    /// means poison in both.
    /// </summary>
    private const int EnemyStatusPoison = 0;
    private const int EnemyStatusFreeze = 1;
    private const int EnemyStatusNet = 2;
    private const int PlayerStatusPoison = 0;
    private const int PlayerStatusTranq = 1;
    public static bool IsFrozen(Enemy e)
    {
        return e != null && Frozen.TryGetValue(e, out float until) && until > Time.time;
    }

    /// <summary>
    /// A repeat net on the same player refreshes its end time and restarts the one-second break
    /// roll; the duration comes straight from config, with no skill scaling as in ApplyNet.
    /// </summary>
    private static void ApplyPlayerNet(PlayerAvatar player)
    {
        if (player == null || player.isDisabled || player.deadSet)
            return;
        float seconds = ModConfig.NetSeconds.Value;
        if (!NettedPlayers.TryGetValue(player, out Net net))
            NettedPlayers[player] = net = new Net();
        net.Until = Time.time + seconds;
        net.NextRoll = Time.time + 1f;
        ModNetwork.BroadcastPlayerNet(player, seconds);
    }

    /// <summary>
    /// True for any entry still in Netted, including one whose time has passed but which TickNets
    /// has not yet removed.
    /// </summary>
    public static bool IsNetted(Enemy e) => e != null && Netted.ContainsKey(e);

    /// <summary>
    /// Remaining is seconds of poison left, Rate is damage per second, Carry is fractional damage
    /// built up until it is worth a hit, and AggroTimer throttles retargeting in KeepAggressive to
    /// every 0.5 s.
    /// </summary>
    private sealed class Poison
    {
        public EnemyHealth Health;
        public Enemy Enemy;
        public PlayerAvatar Shooter;
        public float Remaining; public float Rate; public float Carry; public float AggroTimer;
    }

    private sealed class Pull
    {
        public Rigidbody Body;
        public PhysGrabObject Object;
        public Transform Target;
        public float Until;
    }

    /// <summary>
    /// Until is the absolute end time, NextRoll the time of the next break roll, one per second,
    /// and Anchor the point a netted enemy is held at; player nets do not use Anchor.
    /// </summary>
    private sealed class Net
    {
        public float Until;
        public float NextRoll;
        public Vector3 Anchor;
    }


    /// <summary>
    /// Only the first net on an enemy records its anchor; netting it again keeps the old anchor and
    /// only extends the timers, with the duration scaled by the shooter's Net skill.
    /// </summary>
    private static void ApplyNet(Enemy enemy, PlayerAvatar shooter)
    {
        float seconds = SkillEffects.StatusSeconds(shooter, SkillEffects.Status.Net, ModConfig.NetSeconds.Value);
        if (!Netted.TryGetValue(enemy, out Net net))
        {
            Netted[enemy] = net = new Net();
            // Uses the physics body position when the enemy has one, else its transform, so the
            // anchor matches the body TickNets later drives.
            Vector3 anchor = enemy.HasRigidbody && enemy.Rigidbody != null && enemy.Rigidbody.rb != null
                ? enemy.Rigidbody.rb.position
                : enemy.transform.position;
            net.Anchor = anchor;
            // Remember the ground under the target so flying-enemy nets anchor near the
            // floor rather than to the airborne body.
            if (Physics.Raycast(anchor + Vector3.up * 0.1f, Vector3.down, out RaycastHit floor, 6f,
                    SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore)
                && anchor.y - floor.point.y > 1.3f)
            {
                net.Anchor = floor.point + Vector3.up * 0.7f;
            }
        }
        net.Until = Time.time + seconds;
        net.NextRoll = Time.time + 1f;
        ModNetwork.BroadcastEnemyStatus(enemy, EnemyStatusNet, seconds);
    }

    /// <summary>
    /// Players are checked first, then enemies; expired or broken nets are announced to clients,
    /// while entries for gone, disabled or dead targets are dropped without a broadcast.
    /// </summary>
    private static void TickNets(float dt)
    {
        if (NettedPlayers.Count > 0)
        {
            PlayerScratch.Clear();
            foreach (KeyValuePair<PlayerAvatar, Net> pair in NettedPlayers)
            {
                PlayerAvatar player = pair.Key;
                Net net = pair.Value;
                if (player == null || player.isDisabled || player.deadSet)
                    PlayerScratch.Add(player);
                else if (Time.time >= net.Until)
                {
                    PlayerScratch.Add(player);
                    ModNetwork.BroadcastPlayerNet(player, NetExpired);
                }
                else if (Time.time >= net.NextRoll)
                {
                    // Advancing NextRoll by one second keeps the rolls on a fixed one-second grid;
                    // with a NetBreakChance of 0.1, each roll has a 10% chance to free the target
                    // early.
                    net.NextRoll += 1f;
                    if (Random.value < ModConfig.NetBreakChance.Value)
                    {
                        PlayerScratch.Add(player);
                        ModNetwork.BroadcastPlayerNet(player, NetBroken);
                    }
                }
            }

            foreach (PlayerAvatar player in PlayerScratch)
                NettedPlayers.Remove(player);
        }

        if (Netted.Count == 0)
            return;
        Scratch.Clear();
        foreach (KeyValuePair<Enemy, Net> pair in Netted)
        {
            Enemy e = pair.Key;
            Net net = pair.Value;
            if (e == null || !e.isActiveAndEnabled || (e.HasHealth && e.Health != null && e.Health.dead))
            {
                Scratch.Add(e);
            }
            else if (Time.time >= net.Until)
            {
                Scratch.Add(e);
                ModNetwork.BroadcastEnemyStatus(e, EnemyStatusNet, NetExpired);
            }
            else
            {
                if (Time.time >= net.NextRoll)
                {
                    net.NextRoll += 1f;
                    if (Random.value < ModConfig.NetBreakChance.Value)
                    {
                        Scratch.Add(e);
                        ModNetwork.BroadcastEnemyStatus(e, EnemyStatusNet, NetBroken);
                        // Skips the holding code below, so a net that just broke does not hold the
                        // enemy for one more frame.
                        continue;
                    }
                }

                // Stops and clears the navigation path each tick so the AI cannot walk off while
                // netted.
                if (e.HasNavMeshAgent && e.NavMeshAgent != null)
                {
                    e.NavMeshAgent.Stop(0.2f);
                    e.NavMeshAgent.ResetPath();
                }
                // Kinematic bodies are skipped because setting their velocity would not move them.
                if (e.HasRigidbody && e.Rigidbody != null && e.Rigidbody.rb != null && !e.Rigidbody.rb.isKinematic)
                {
                    Rigidbody rb = e.Rigidbody.rb;
                    Vector3 delta = net.Anchor - rb.position;
                    Vector3 velocity = rb.linearVelocity;
                    // Horizontal speed is nine times the offset from the anchor, so 0.5 m off
                    // gives 4.5 m/s back; vertically the lower of the current speed and the pull
                    // is kept, so the body is pulled down toward the anchor and cannot rise faster
                    // than the pull allows.
                    rb.linearVelocity = new Vector3(delta.x * 9f, Mathf.Min(velocity.y, delta.y * 9f), delta.z * 9f);
                }
            }
        }

        foreach (Enemy e in Scratch)
            Netted.Remove(e);
    }

    /// <summary>
    /// Only the master client or a single-player game runs effects; clients learn about them only
    /// through the broadcasts. Order per call is poison, nets, freeze, rebroadcast, then pulls.
    /// </summary>
    public static void Tick(float dt)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

        if (Poisoned.Count > 0)
        {
            List<EnemyHealth> dead = null;
            // Fallback rate for entries whose Rate is not positive, e.g. 60 total damage over 6 s
            // gives 10 per second; the 0.1 floor prevents dividing by zero seconds.
            float defaultRate = ModConfig.PoisonTotalDamage.Value / Mathf.Max(0.1f, ModConfig.PoisonSeconds.Value);
            foreach (KeyValuePair<EnemyHealth, Poison> pair in Poisoned)
            {
                Poison p = pair.Value;
                if (p.Enemy == null || !p.Enemy.isActiveAndEnabled || p.Health == null || p.Health.dead || p.Health.healthCurrent <= 0 || p.Remaining <= 0f)
                {
                    (dead ??= []).Add(pair.Key);
                    continue;
                }
                KeepAggressive(p, dt);
                // Clamping the last step to what remains keeps the total ticked time equal to the
                // poison duration, so the total damage dealt comes out at Rate times that
                // duration.
                float t = Mathf.Min(dt, p.Remaining);
                p.Remaining -= t;
                p.Carry += (p.Rate > 0f ? p.Rate : defaultRate) * t;
                // Damage is batched into whole hits of at least 4, with the fraction carried over;
                // the final step rounds whatever is left. Example: 10 per second at dt 0.1 adds 1
                // per frame and hits for 4 every fourth frame, and a final carry of 2.6 becomes a
                // hit of 3.
                if (p.Carry >= 4f || (p.Remaining <= 0f && p.Carry > 0f))
                {
                    int hit = p.Remaining <= 0f ? Mathf.RoundToInt(p.Carry) : Mathf.FloorToInt(p.Carry);
                    p.Carry -= hit;
                    // A last carry below 0.5 rounds to 0, and no zero-damage hit is sent.
                    if (hit > 0)
                        p.Health.Hurt(hit, Vector3.zero);
                }
            }

            if (dead != null)
                foreach (EnemyHealth key in dead)
                    Poisoned.Remove(key);
        }

        TickNets(dt);

        // Entries are dropped when the enemy is gone, disabled, dead or past its end time; the
        // rest are held in place below.
        if (Frozen.Count > 0)
        {
            Scratch.Clear();
            foreach (KeyValuePair<Enemy, float> pair in Frozen)
            {
                if (pair.Key == null || !pair.Key.isActiveAndEnabled || pair.Value <= Time.time ||
                    (pair.Key.HasHealth && pair.Key.Health != null && pair.Key.Health.dead))
                {
                    Scratch.Add(pair.Key);
                    continue;
                }
                // Keep topping up the enemy's own freeze timer while the status lasts.
                Enemy e = pair.Key;
                // The enemy's own freeze is topped up in chunks of at most 1 s, never past the
                // status end. Example: 3 s left and FreezeTimer 0.2 (below 0.3) calls Freeze(1);
                // with 0.2 s left the threshold is 0.15.
                float remaining = pair.Value - Time.time;
                if (e.FreezeTimer < Mathf.Min(0.3f, remaining - 0.05f))
                    e.Freeze(Mathf.Min(1f, remaining));
                if (e.HasNavMeshAgent && e.NavMeshAgent != null)
                {
                    e.NavMeshAgent.Stop(0.2f);
                    e.NavMeshAgent.ResetPath();
                }
                // The 0.2 s grab-disable override is renewed each tick, so it lasts exactly as
                // long as the frozen status keeps being processed.
                if (e.HasRigidbody && e.Rigidbody.physGrabObject != null)
                    e.Rigidbody.physGrabObject.OverrideGrabDisable(0.2f);
            }
            foreach (Enemy e in Scratch)
                Frozen.Remove(e);
        }

        // Periodically re-broadcast every active status so clients keep their visuals in sync.
        _visualSync -= dt;
        if (_visualSync <= 0f)
        {
            // Freeze entries need no checks here because the loop above has already removed
            // expired ones this tick.
            _visualSync = 0.8f;
            foreach (Poison p in Poisoned.Values)
            {
                if (p.Remaining > 0f)
                    ModNetwork.BroadcastEnemyStatus(p.Enemy, EnemyStatusPoison, p.Remaining);
            }
            foreach (KeyValuePair<Enemy, float> e in Frozen)
                ModNetwork.BroadcastEnemyStatus(e.Key, EnemyStatusFreeze, e.Value - Time.time);
            foreach (KeyValuePair<Enemy, Net> e in Netted)
            {
                if (e.Key != null && e.Value.Until > Time.time)
                    ModNetwork.BroadcastEnemyStatus(e.Key, EnemyStatusNet, e.Value.Until - Time.time);
            }
            foreach (KeyValuePair<PlayerAvatar, Net> player in NettedPlayers)
            {
                if (player.Key != null && player.Value.Until > Time.time)
                    ModNetwork.BroadcastPlayerNet(player.Key, player.Value.Until - Time.time);
            }

            // Player freezes are tracked by PlayerFreezeEffect rather than in this class, but they
            // are rebroadcast on the same schedule.
            foreach (PlayerFreezeEffect freeze in PlayerFreezeEffect.Active)
            {
                if (freeze != null && freeze.Remaining > 0f)
                    ModNetwork.BroadcastPlayerFreeze(freeze.Avatar, freeze.Remaining);
            }

        }

        // Walks backwards so RemoveAt does not skip the next pull.
        for (int i = Pulls.Count - 1; i >= 0; i--)
        {
            Pull pull = Pulls[i];
            if (pull.Body == null || pull.Object == null || !pull.Object.isActiveAndEnabled || pull.Target == null
                || Time.time > pull.Until || pull.Body.isKinematic)
            {
                Pulls.RemoveAt(i);
                continue;
            }

            // The target point is 0.8 m above the shooter's transform, and a pull ends once the
            // body is within 1.8 m of it.
            Vector3 toTarget = pull.Target.position + Vector3.up * 0.8f - pull.Body.position;
            if (toTarget.magnitude < 1.8f)
            {
                Pulls.RemoveAt(i);
                continue;
            }

            Vector3 current = pull.Body.GetPointVelocity(pull.Body.worldCenterOfMass);
            // Zero gravity is refreshed for 0.2 s each frame, so it wears off shortly after the
            // pull stops.
            pull.Object.OverrideZeroGravity(0.2f);
            pull.Body.WakeUp();
            // Speed falls off near the target: 3 m away gives (3 - 1.8) * 5 = 6 m/s, the cap,
            // while 2.2 m gives 2 m/s. MoveTowards limits the change to 30 * dt, e.g. 0.6 m/s per
            // frame at dt 0.02, and VelocityChange applies it regardless of mass.
            float speed = Mathf.Min(6f, (toTarget.magnitude - 1.8f) * 5f);
            Vector3 desired = Vector3.MoveTowards(current, toTarget.normalized * speed, 30f * dt);
            pull.Body.AddForce(desired - current, ForceMode.VelocityChange);
        }
    }

    /// <summary>
    /// Does nothing while the enemy is stunned or frozen. The chase timer is renewed on every call,
    /// but retargeting is throttled to every 0.5 s and skipped while already in ChaseBegin or
    /// Chase, so ChaseSlow can still be pushed onto a target.
    /// </summary>
    private static void KeepAggressive(Poison p, float dt)
    {
        Enemy enemy = p.Enemy;
        if (enemy == null || enemy.IsStunned() || IsFrozen(enemy))
            return;
        bool chase = enemy.HasStateChase;
        // A poisoned enemy stays on its chase and keeps the shooter (or the nearest
        // player) as its target until the poison ends.
        if (chase && enemy.CurrentState is EnemyState.ChaseBegin or EnemyState.Chase or EnemyState.ChaseSlow)
            enemy.SetChaseTimer();
        p.AggroTimer -= dt;
        if (p.AggroTimer > 0f) return;
        p.AggroTimer = 0.5f;
        if (chase && enemy.CurrentState is EnemyState.ChaseBegin or EnemyState.Chase)
            return;
        // Prefers the shooter while they are enabled, otherwise the nearest enabled player.
        PlayerAvatar target = p.Shooter != null && !p.Shooter.isDisabled ? p.Shooter : NearestPlayer(enemy.transform.position);
        if (target == null || target.photonView == null) return;
        if (chase)
        {
            enemy.DisableChaseTimer = 0f;
            enemy.SetChaseTarget(target);
        }
        else if (enemy.HasVision && enemy.Vision != null && enemy.Vision.DisableTimer <= 0f)
        {
            int id = target.photonView.ViewID;
            // Only triggers vision for a player id already present in both vision dictionaries;
            // otherwise nothing is done.
            if (!enemy.Vision.VisionTriggered.ContainsKey(id) || !enemy.Vision.VisionsTriggered.ContainsKey(id))
                return;
            enemy.Vision.VisionTrigger(id, target, false, false);
        }
    }

    /// <summary>
    /// Compares squared distances, which gives the same order as real distances; returns null
    /// without a GameDirector or when no enabled player exists.
    /// </summary>
    private static PlayerAvatar NearestPlayer(Vector3 from)
    {
        PlayerAvatar best = null; float bestDist = float.MaxValue;
        List<PlayerAvatar> players = GameDirector.instance != null ? GameDirector.instance.PlayerList : null;
        if (players == null) return null;
        foreach (PlayerAvatar p in players)
        {
            if (p == null || p.isDisabled) continue;
            float d = (p.transform.position - from).sqrMagnitude;
            if (d < bestDist) { bestDist = d; best = p; }
        }
        return best;
    }

    /// <summary>
    /// Casts from the muzzle to the reported end point plus 0.05 m and keeps the closest hit,
    /// because RaycastAll returns hits in no set order. Returns false when there is no muzzle, the
    /// path has almost zero length, or only the gun and the shooter were hit.
    /// </summary>
    private static bool ShotHit(ItemGun gun, Vector3 point, int shooterId, out RaycastHit hit)
    {
        hit = default;
        if (gun.gunMuzzle == null)
            return false;
        Vector3 origin = gun.gunMuzzle.position;
        Vector3 delta = point - origin;
        if (delta.sqrMagnitude < 0.0001f)
            return false;

        // Re-walk the shot path ourselves to find the surface that stopped it.
        PlayerAvatar shooter = shooterId >= 0 ? SemiFunc.PlayerAvatarGetFromPhotonID(shooterId) : null;
        int layerMask = SemiFunc.LayerMaskGetVisionObstruct() | LayerMask.GetMask("Enemy");
        float best = float.PositiveInfinity;
        foreach (RaycastHit h in Physics.RaycastAll(origin, delta.normalized, delta.magnitude + 0.05f, layerMask, QueryTriggerInteraction.UseGlobal))
        {
            if (h.transform.IsChildOf(gun.transform))
                continue; // the gun itself
            if (shooter != null && h.transform.IsChildOf(shooter.transform))
                continue; // the shooter's own body
            if (h.distance >= best)
                continue;
            best = h.distance;
            hit = h;
        }
        return !float.IsPositiveInfinity(best);
    }

    /// <summary>
    /// Tries a PlayerAvatar, then a tumble body, then a player controller among the collider's
    /// parents, in that order; null if none is found.
    /// </summary>
    internal static PlayerAvatar PlayerAtHit(Collider collider)
    {
        PlayerAvatar user = collider.GetComponentInParent<PlayerAvatar>();
        if (user != null)
            return user;
        PlayerTumble tumble = collider.GetComponentInParent<PlayerTumble>();
        if (tumble != null)
            return tumble.playerAvatar;
        PlayerController controller = collider.GetComponentInParent<PlayerController>();
        return controller != null ? controller.playerAvatarScript : null;
    }

    /// <summary>
    /// The shooter is found from the photon id, then from the gun's last grabber, then the local
    /// player in single player; without one nothing happens. Players and enemies hit are handed to
    /// StickyRoot instead of being pulled.
    /// </summary>
    private static void TryPull(RaycastHit hit, int shooterId, ItemGun gun)
    {
        PhysGrabObject gunObject = gun.GetComponent<PhysGrabObject>();
        PlayerAvatar shooter = shooterId >= 0 ? SemiFunc.PlayerAvatarGetFromPhotonID(shooterId) : null;
        if (shooter == null && gunObject != null)
            shooter = gunObject.lastPlayerGrabbing;
        if (shooter == null && !GameManager.Multiplayer())
            shooter = PlayerAvatar.instance;
        if (shooter == null)
            return;

        EnemyRigidbody enemyBody = hit.collider.GetComponentInParent<EnemyRigidbody>();
        Enemy enemy = enemyBody != null ? enemyBody.enemy : hit.collider.GetComponentInParent<Enemy>();
        PlayerAvatar victim = PlayerAtHit(hit.collider);
        if (victim != null || enemy != null)
        {
            StickyRoot.Send(victim, enemy);
            return;
        }

        PhysGrabObject target = hit.collider.GetComponentInParent<PhysGrabObject>();
        if (target == null || target == gunObject || target.rb == null || hit.collider.GetComponentInParent<PlayerAvatar>() != null)
            return;
        Rigidbody body = target.rb;
        if (body.isKinematic)
            return;

        float strength = shooter.physGrabber != null ? shooter.physGrabber.grabStrength : 1f;
        // Example: StickyFreeLiftMass 2 with grab strength 1.2 allows 2 * 1.0 = 2 mass; a strength
        // of 0.3 or less hits the 0.1 floor and allows only 0.2.
        float liftLimit = ModConfig.StickyFreeLiftMass.Value * Mathf.Max(0.1f, strength - 0.2f);
        if (body.mass > liftLimit)
            return;

        // A body already being pulled is replaced rather than pulled twice; the pull and the
        // tether visual both last 2 s.
        Pulls.RemoveAll(x => x.Body == body);
        body.WakeUp();
        Pulls.Add(new Pull { Body = body, Object = target, Target = shooter.transform, Until = Time.time + 2f });
        ModNetwork.BroadcastStickyTether(gun, target, target.transform.InverseTransformPoint(hit.point), 2f);
    }

    /// <summary>
    /// Returning false from the prefix skips the game's own shot handling, but the postfix still
    /// runs. Lightning guns and sticky guns never run it, other guns always do; only a gear gun
    /// whose shot hit a surface, on the host, gets a hit into __state.
    /// </summary>
    [HarmonyPatch(typeof(ItemGun), "ShootBulletRPC")]
    private static class OnShot
    {
        [HarmonyPrefix]
        private static bool Prefix(ItemGun __instance, Vector3 _endPosition, bool _hit, int _shooterID, bool _surfaceHit, PhotonMessageInfo _info, out RaycastHit? __state)
        {
            __state = null;
            // A shot RPC that fails the master-only check is dropped entirely.
            if (!SemiFunc.MasterOnlyRPC(_info))
                return false;
            GearGun gear = __instance.GetComponent<GearGun>();
            if (gear != null && gear.kind == GearKind.Lightning)
            {
                if (SemiFunc.IsMasterClientOrSingleplayer())
                    __instance.GetComponent<WizardStaff>()?.HostFire(_endPosition, _shooterID);
                return false;
            }
            bool sticky = gear != null && gear.kind == GearKind.Sticky;
            if (sticky && _hit)
                StickyTether.Pulse(__instance, _endPosition);
            if (!_hit || !_surfaceHit || !SemiFunc.IsMasterClientOrSingleplayer() || gear == null)
                return !sticky;
            if (ShotHit(__instance, _endPosition, _shooterID, out RaycastHit hit))
                __state = hit;
            return !sticky;
        }

        /// <summary>
        /// Works only from the hit the prefix stored; lightning shots and misses leave it empty.
        /// The enemy is found through EnemyRigidbody first, then any parent Enemy.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(ItemGun __instance, int _shooterID, RaycastHit? __state)
        {
            if (!__state.HasValue || !SemiFunc.IsMasterClientOrSingleplayer())
                return;
            RaycastHit hit = __state.Value;
            EnemyRigidbody rb = hit.collider.GetComponentInParent<EnemyRigidbody>();
            Enemy enemy = rb != null ? rb.enemy : hit.collider.GetComponentInParent<Enemy>();
            GearGun gear = __instance.GetComponent<GearGun>();
            if (gear == null)
                return;
            switch (gear.kind)
            {
                case GearKind.Poison:
                    if (enemy != null && enemy.HasHealth)
                    {
                        if (!Poisoned.TryGetValue(enemy.Health, out Poison poison))
                            Poisoned[enemy.Health] = poison = new Poison { Health = enemy.Health, Enemy = enemy };
                        // A new poison hit resets the timer rather than adding to it and sets the
                        // rate so the total damage stays at PoisonTotalDamage, e.g. 60 over 6 s is
                        // 10 per second, but over a skill-extended 12 s it is 5 per second. Carry
                        // is kept.
                        poison.Shooter = SemiFunc.PlayerAvatarGetFromPhotonID(_shooterID);
                        poison.Remaining = SkillEffects.StatusSeconds(poison.Shooter, SkillEffects.Status.Poison, ModConfig.PoisonSeconds.Value);
                        poison.Rate = ModConfig.PoisonTotalDamage.Value / Mathf.Max(0.1f, poison.Remaining);
                        ModNetwork.BroadcastEnemyStatus(enemy, EnemyStatusPoison, poison.Remaining);
                    }
                    else if (PlayerAtHit(hit.collider) is PlayerAvatar victim)
                        ModNetwork.BroadcastPlayerStatus(victim, PlayerStatusPoison, PlayerPoisonScreenSeconds);
                    break;
                case GearKind.Ice:
                    if (enemy != null)
                    {
                        float seconds = SkillEffects.StatusSeconds(SemiFunc.PlayerAvatarGetFromPhotonID(_shooterID), SkillEffects.Status.Freeze, ModConfig.IceFreezeSeconds.Value);
                        Frozen.TryGetValue(enemy, out float existing);
                        // RefreshFreeze gives the new end time and any bonus damage, which is
                        // dealt as a direct hit.
                        int bonus = GearCombatRules.RefreshFreeze(Time.time, existing, seconds, out float until);
                        Frozen[enemy] = until;
                        enemy.Freeze(until - Time.time);
                        if (bonus > 0 && enemy.HasHealth && enemy.Health != null)
                            enemy.Health.Hurt(bonus, Vector3.zero);
                        ModNetwork.BroadcastEnemyStatus(enemy, EnemyStatusFreeze, until - Time.time);
                    }
                    else if (PlayerAtHit(hit.collider) is PlayerAvatar frozenPlayer)
                        ModNetwork.BroadcastPlayerFreeze(frozenPlayer, ModConfig.IceFreezeSeconds.Value);
                    break;
                case GearKind.Sticky:
                    TryPull(hit, _shooterID, __instance);
                    break;
                case GearKind.Net:
                    if (enemy != null)
                        ApplyNet(enemy, SemiFunc.PlayerAvatarGetFromPhotonID(_shooterID));
                    else
                        ApplyPlayerNet(PlayerAtHit(hit.collider));
                    break;
            }
        }
    }

    /// <summary>
    /// A second postfix on the same RPC, for ordinary tranquilizer and spritz guns only: it tells
    /// clients to show a tranquilized status on the player the shot landed on.
    /// </summary>
    [HarmonyPatch(typeof(ItemGun), "ShootBulletRPC")]
    private static class TranqPlayerHit
    {
        [HarmonyPostfix]
        private static void Postfix(ItemGun __instance, Vector3 _endPosition, bool _hit)
        {
            if (!_hit || __instance == null || !SemiFunc.IsMasterClientOrSingleplayer())
                return;
            if (__instance.GetComponent<ItemGunTranq>() == null && __instance.GetComponent<SpritzDose>() == null)
                return;
            // Gear darts apply their own effects in OnShot.
            if (__instance.GetComponent<GearGun>() != null)
                return;

            PlayerAvatar nearest = null;
            // 0.36 is a squared distance, i.e. within 0.6 m of either a point 0.5 m above the
            // player's feet or their vision point; it shrinks as closer players are found, so the
            // closest wins.
            float limit = 0.36f;
            foreach (PlayerAvatar avatar in SemiFunc.PlayerGetList())
            {
                if (avatar == null || avatar.isDisabled)
                    continue;
                Vector3 lower = avatar.transform.position + Vector3.up * 0.5f;
                Vector3 upper = avatar.PlayerVisionTarget != null ? avatar.PlayerVisionTarget.VisionTransform.position : avatar.transform.position + Vector3.up;
                float dist = Mathf.Min((lower - _endPosition).sqrMagnitude, (upper - _endPosition).sqrMagnitude);
                if (dist >= limit)
                    continue;
                limit = dist;
                nearest = avatar;
            }

            if (nearest == null)
                return;
            HurtCollider bullet = __instance.bulletPrefab != null ? __instance.bulletPrefab.GetComponentInChildren<HurtCollider>(true) : null;
            // Duration is the longer of the bullet's stun and tumble times, clamped to 1.5 to 15
            // s, e.g. 20 becomes 15; with no bullet collider or a zero time nothing is sent.
            float tumbleSeconds = bullet != null ? Mathf.Max(bullet.playerStunTime, bullet.playerTumbleTime) : 0f;
            if (tumbleSeconds <= 0f)
                return;
            ModNetwork.BroadcastPlayerStatus(nearest, PlayerStatusTranq, Mathf.Clamp(tumbleSeconds, 1.5f, 15f));
        }
    }

    /// <summary>
    /// Skips the normal muzzle flash for sticky and lightning gear guns; other guns flash as usual.
    /// </summary>
    [HarmonyPatch(typeof(ItemGun), "MuzzleFlash")]
    private static class StickyMuzzleFlash
    {
        [HarmonyPrefix]
        private static bool Prefix(ItemGun __instance)
        {
            GearGun gun = __instance.GetComponent<GearGun>();
            return gun == null || (gun.kind != GearKind.Sticky && gun.kind != GearKind.Lightning);
        }
    }

    /// <summary>
    /// While a valuable is being pulled and is still more than 1.8 m from its target, the value it
    /// loses on breaking goes through GearCombatRules.PulledLootLoss; Priority.First makes this
    /// prefix run before other prefixes on Break.
    /// </summary>
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "Break")]
    private static class PullDamage
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void Prefix(PhysGrabObjectImpactDetector __instance, ref float valueLost)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !__instance.isValuable || valueLost <= 0f)
                return;
            foreach (Pull pull in Pulls)
            {
                // Pull entries not yet removed by Tick may be stale, so the end time and
                // references are checked again here.
                if (pull.Object != __instance.physGrabObject || pull.Target == null || Time.time >= pull.Until
                    || pull.Body == null)
                    continue;
                if (Vector3.Distance(pull.Body.position, pull.Target.position + Vector3.up * 0.8f) < 1.8f)
                    continue;
                valueLost = GearCombatRules.PulledLootLoss(valueLost);
                return;
            }
        }
    }

    // Marks the enemy being hurt when it is frozen, together with the damage factor
    // for the kind of hit, so FrozenMeleeBonus can scale the damage.
    [HarmonyPatch(typeof(HurtCollider), "EnemyHurt")]
    private static class FrozenDamage
    {
        /// <summary>
        /// The previous pair is saved in __state so a nested EnemyHurt call restores the outer
        /// values. Factors: grenade blast 1.8, gun bullet IceGunDamagePercent / 100 (50 gives 0.5),
        /// melee 1 + IceMeleeBonusPercent / 100 (25 gives 1.25), anything else 1. The factor is
        /// only used when the enemy is frozen.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(HurtCollider __instance, Enemy _enemy, out (EnemyHealth, float) __state)
        {
            __state = (_frozenMeleeTarget, _frozenHitFactor);
            _frozenMeleeTarget = IsFrozen(_enemy) ? _enemy.Health : null;
            _frozenHitFactor = __instance.GetComponentInParent<GrenadeBlast>() != null ? 1.8f
                : __instance.GetComponentInParent<ItemGunBullet>() != null ? ModConfig.IceGunDamagePercent.Value / 100f
                : __instance.GetComponentInParent<ItemMelee>() != null ? 1f + ModConfig.IceMeleeBonusPercent.Value / 100f
                : 1f;
        }

        /// <summary>
        /// A finalizer runs even if EnemyHurt throws, so the shared fields are always put back.
        /// </summary>
        [HarmonyFinalizer]
        private static void Restore((EnemyHealth, float) __state)
        {
            _frozenMeleeTarget = __state.Item1;
            _frozenHitFactor = __state.Item2;
        }
    }

    /// <summary>
    /// Scales only hits on the same EnemyHealth that FrozenDamage marked, so poison ticks from
    /// Tick, which happen outside EnemyHurt, are not scaled.
    /// </summary>
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    private static class FrozenMeleeBonus
    {
        [HarmonyPrefix]
        private static void Prefix(EnemyHealth __instance, ref int _damage)
        {
            if (_damage > 0 && _frozenMeleeTarget != null && _frozenMeleeTarget == __instance)
                _damage = Mathf.Max(1, Mathf.RoundToInt(_damage * _frozenHitFactor));
        }
    }

    /// <summary>
    /// Adds a GrenadeBlast to the explosion's hurt collider for the four grenade types, once only,
    /// so FrozenDamage can recognise grenade hits; the thrower is the grenade's activator or else
    /// the explosion's hurt override player.
    /// </summary>
    [HarmonyPatch(typeof(ParticleScriptExplosion), "Spawn")]
    private static class MarkGrenadeBlast
    {
        [HarmonyPostfix]
        private static void Postfix(ParticleScriptExplosion __instance, ParticlePrefabExplosion __result)
        {
            bool grenade = __instance.GetComponent<ItemGrenade>() != null
                || __instance.GetComponent<ItemGrenadeHuman>() != null
                || __instance.GetComponent<ItemGrenadeDuctTaped>() != null
                || __instance.GetComponent<ItemGrenadeExplosive>() != null;
            if (__result != null && __result.HurtCollider != null && grenade
                && __result.HurtCollider.GetComponent<GrenadeBlast>() == null)
            {
                __result.HurtCollider.gameObject.AddComponent<GrenadeBlast>().Thrower =
                    __instance.GetComponent<ItemGrenade>()?.activatorPlayerAvatar ?? __instance.playerCausingHurtOverride;
            }
        }
    }
}
