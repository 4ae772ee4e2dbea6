/*
 * Tracks monster-inflicted afflictions on players, with the host deciding what happens and each
 * client showing it. On the master client or in single player, Apply scales durations by skill
 * levels and records timers and damage budgets in HostState. Send then broadcasts each change.
 * TickHost expires timers, deals damage over time, releases holds whose source enemy is gone, and
 * rebroadcasts active timers once a second. Every client mirrors the timers in LocalState through
 * Receive, which drives visuals and HUD; TickLocal uses that copy to restrain the local player's
 * rigidbody and fill the struggle meter that asks the host to end constriction. Damage to a remote
 * player travels as an event to that player's owner, and Harmony prefixes read the HurtLocal
 * flags.
 */
using System.Collections.Generic;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using IncreaseHardMod.Hud;
using IncreaseHardMod.Localization;
using IncreaseHardMod.Networking;
using IncreaseHardMod.Skills;

namespace IncreaseHardMod.Monsters;

internal static class MonsterAfflictions
{
    /// <summary>
    /// One event code carries both affliction updates and damage requests; OnEvent tells them apart
    /// by the kind byte.
    /// </summary>
    internal const byte EventCode = 155;
    /// <summary>
    /// Sent by a constricted client to the master client once its struggle meter is full.
    /// </summary>
    internal const byte StruggleCode = 156;
    /// <summary>
    /// Put in the kind slot of an EventCode packet to mark a damage request; OnEvent checks for it
    /// before casting the byte to Affliction.
    /// </summary>
    private const byte DamageKind = 255;

    /// <summary>
    /// Host-only record per player: the authoritative timers plus the remaining damage budgets and
    /// per-tick state for each damage-over-time effect.
    /// </summary>
    private sealed class HostState
    {
        public readonly AfflictionTimers Timers = new();
        public Enemy? Source;
        /// <summary>
        /// Passed by ref to MonsterRules.DotTick so whatever it keeps there survives between
        /// frames; Apply resets the matching field to zero on each new application.
        /// </summary>
        public float BurnCarry, BleedCarry, VenomCarry, HoldCarry;
        /// <summary>
        /// Remaining damage budgets; TickHost only ticks an effect while its budget is above zero.
        /// </summary>
        public int BurnLeft, BleedLeft, VenomLeft;
        public float BurnDotUntil, BurnRate;
        /// <summary>
        /// Time the latest hard control began; HostStruggle refuses an escape until half the escape
        /// time has passed since then.
        /// </summary>
        public float StartedHold;
        /// <summary>
        /// Starts at zero, so a new record is rebroadcast on the first tick.
        /// </summary>
        public float NextSync;
    }

    /// <summary>
    /// Keyed by avatar; TickHost clears it when the level key changes and removes null, disabled or
    /// dead players after each pass.
    /// </summary>
    private static readonly Dictionary<PlayerAvatar, HostState> Host = new();
    /// <summary>
    /// Removals are collected here and applied after the loop, because removing from a Dictionary
    /// while enumerating it throws.
    /// </summary>
    private static readonly List<PlayerAvatar> Scratch = new();
    private static string? _level;

    private static HostState For(PlayerAvatar p)
    {
        if (!Host.TryGetValue(p, out var state)) Host[p] = state = new HostState();
        return state;
    }

    private static int Perk(PlayerAvatar p, string node) => SkillEffects.Level(p, node);

    /// <summary>
    /// A player with no host record is never hard-controlled.
    /// </summary>
    internal static bool IsHardControlled(PlayerAvatar p) =>
        p != null && Host.TryGetValue(p, out var s) && s.Timers.HardControlUntil > Time.time;

    /// <summary>
    /// No host record means nothing is running, so control may start; otherwise MonsterRules
    /// decides from the current hold end and immunity end.
    /// </summary>
    internal static bool CanControl(PlayerAvatar p) => p != null &&
        (!Host.TryGetValue(p, out var state) ||
         MonsterRules.CanStartHardControl(Time.time, state.Timers.HardControlUntil, state.Timers.ImmuneUntil));

    /// <summary>
    /// Returns false without sending anything when run off the master client, when the player is
    /// unavailable, or when Timers.TryApply rejects the application. Hemostasis reduces Bleeding
    /// twice, once in the timer seconds and again in the bleed damage duration. For Burning, the
    /// damage window comes from BurnDotSeconds scaled by Thermal Protection, not from seconds. For
    /// example, a resistance of 0.25 gives 0.75 × BurnDotSeconds.
    /// </summary>
    internal static bool Apply(PlayerAvatar player, Affliction kind, float seconds, Enemy? source)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || player == null || player.isDisabled || player.deadSet)
            return false;
        switch (kind)
        {
            case Affliction.Electrified:
                seconds = MonsterRules.GroundedSeconds(seconds, Perk(player, "IHM_ST_Grounding"));
                break;
            case Affliction.Venom:
                seconds = MonsterRules.AntidoteSeconds(seconds, Perk(player, "IHM_ST_Antidote"));
                break;
            case Affliction.Bleeding:
                seconds *= 1f - PerkRules.DurationResistance(Perk(player, "IHM_ST_Hemostasis"));
                break;
        }
        var state = For(player);
        if (!state.Timers.TryApply(kind, Time.time, seconds)) return false;
        // A null source keeps the earlier one, so ReleaseFrom can still find the player when their
        // enemy goes away.
        state.Source = source != null ? source : state.Source;
        switch (kind)
        {
            case Affliction.Burning:
                state.BurnRate = MonsterRules.BurnDotPerSecond;
                var burnSeconds = MonsterRules.BurnDotSeconds *
                    (1f - PerkRules.DurationResistance(Perk(player, "IHM_ST_ThermalProtection")));
                state.BurnLeft = MonsterRules.DotTotal(state.BurnRate, burnSeconds);
                state.BurnDotUntil = Time.time + burnSeconds;
                state.BurnCarry = 0f;
                break;
            case Affliction.Bleeding:
                state.BleedLeft = MonsterRules.DotTotal(MonsterRules.BleedPerSecond,
                    MonsterRules.BleedSeconds * (1f - PerkRules.DurationResistance(Perk(player, "IHM_ST_Hemostasis"))));
                state.BleedCarry = 0f;
                break;
            case Affliction.Venom:
                state.VenomLeft = MonsterRules.DotTotal(MonsterRules.VenomPerSecond, seconds);
                state.VenomCarry = 0f;
                break;
        }
        if (MonsterRules.IsHardControl(kind))
        {
            // HostStruggle measures its minimum hold time from here, so every new hard control
            // restarts that wait.
            state.StartedHold = Time.time;
            state.HoldCarry = 0f;
        }
        // Sends the time left on the stored timer rather than seconds, since TryApply may have
        // stored a different end time.
        Send(player, kind, state.Timers.Until(kind) - Time.time, source);
        return true;
    }

    /// <summary>
    /// Does nothing for kinds that are not active, so repeated calls send no duplicate clears;
    /// seconds of 0 makes every receiver clear the kind.
    /// </summary>
    internal static void End(PlayerAvatar player, Affliction kind)
    {
        if (player == null || !Host.TryGetValue(player, out var state) || !state.Timers.Active(kind, Time.time)) return;
        state.Timers.End(kind, Time.time);
        Send(player, kind, 0f, null);
    }

    /// <summary>
    /// Ends only the five holding kinds for every player tied to this enemy; Burning, Bleeding,
    /// Venom and Slowed keep running. The player's Source field is left as is.
    /// </summary>
    internal static void ReleaseFrom(Enemy source)
    {
        if (source == null) return;
        var held = new List<PlayerAvatar>();
        foreach (var pair in Host)
            if (pair.Value.Source == source) held.Add(pair.Key);
        foreach (var player in held)
            foreach (var kind in new[] { Affliction.Electrified, Affliction.Constricted, Affliction.Petrified,
                Affliction.Dragged, Affliction.Seized })
                End(player, kind);
    }

    internal static bool Has(PlayerAvatar player, Affliction kind) =>
        player != null && Host.TryGetValue(player, out var state) && state.Timers.Active(kind, Time.time);

    /// <summary>
    /// Runs only on the master client. The owner of an avatar applies damage directly; for a remote
    /// avatar the damage is sent only to its owner, because HurtLocal has to run where the
    /// PlayerHealth is owned.
    /// </summary>
    internal static void Damage(PlayerAvatar player, int damage, Enemy? source, bool bypassBurning = false)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || player == null || damage <= 0 ||
            player.isDisabled || player.deadSet) return;
        // -1 stands for no enemy.
        var enemyIndex = source != null ? SemiFunc.EnemyGetIndex(source) : -1;
        if (!SemiFunc.IsMultiplayer() || player.photonView == null || player.photonView.IsMine)
        {
            HurtLocal(player, damage, enemyIndex, bypassBurning);
            return;
        }
        // Same layout as an affliction packet, but the seconds slot holds the damage as a float
        // and the source slot holds the enemy index instead of a view id.
        var data = new object[]
        {
            player.photonView.ViewID, DamageKind, (float)damage, PhotonNetwork.Time, LevelKey(), enemyIndex,
            bypassBurning
        };
        PhotonNetwork.RaiseEvent(EventCode, data,
            new RaiseEventOptions { TargetActors = new[] { player.photonView.Owner.ActorNumber } },
            SendOptions.SendReliable);
    }

    /// <summary>
    /// Runs once per frame on the master client with that frame's delta time.
    /// </summary>
    internal static void TickHost(float dt)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        var level = LevelKey();
        // A new level key drops all host state, because records from the previous level no longer
        // apply.
        if (level != _level) { _level = level; Host.Clear(); }
        if (Host.Count == 0) return;
        var now = Time.time;
        Scratch.Clear();
        foreach (var entry in Host)
        {
            var player = entry.Key;
            var state = entry.Value;
            // Removal is deferred until after the loop; see Scratch.
            if (player == null || player.isDisabled || player.deadSet) { Scratch.Add(player); continue; }
            // Every timer that has run out is announced with a zero-second Send.
            state.Timers.Expire(now, kind => Send(player, kind, 0f, null));
            var source = state.Source;
            // A disabled or dead source releases every player it holds; clearing Source stops
            // later damage being credited to it.
            if (source != null && (!source.isActiveAndEnabled || (source.HasHealth && source.Health.dead)))
            {
                ReleaseFrom(source); state.Source = null;
            }
            // Burn damage follows its own window plus a 0.05 s margin, not the Burning timer.
            if (state.BurnLeft > 0 && now < state.BurnDotUntil + 0.05f)
            {
                var amount = MonsterRules.DotTick(ref state.BurnCarry, state.BurnRate, dt, ref state.BurnLeft);
                if (amount > 0) Damage(player, amount, state.Source, bypassBurning: true);
            }
            // Bleeding ticks until its budget is spent, however long the Bleeding timer lasts.
            if (state.BleedLeft > 0)
            {
                var amount = MonsterRules.DotTick(ref state.BleedCarry, MonsterRules.BleedPerSecond, dt, ref state.BleedLeft);
                if (amount > 0) Damage(player, amount, state.Source, bypassBurning: true);
            }
            if (state.VenomLeft > 0 && state.Timers.Active(Affliction.Venom, now))
            {
                var amount = MonsterRules.DotTick(ref state.VenomCarry, MonsterRules.VenomPerSecond, dt, ref state.VenomLeft);
                if (amount > 0) Damage(player, amount, state.Source, bypassBurning: true);
            }
            else state.VenomLeft = 0;
            if (state.Timers.Active(Affliction.Electrified, now) || state.Timers.Active(Affliction.Constricted, now))
            {
                // Electrified takes the levitation rate when both holds are active.
                var rate = state.Timers.Active(Affliction.Electrified, now) ? MonsterRules.LevitatePerSecond : MonsterRules.ConstrictPerSecond;
                // A fresh budget every frame, so hold damage is limited only by how long the timer
                // runs.
                var unlimited = 1000;
                var amount = MonsterRules.DotTick(ref state.HoldCarry, rate, dt, ref unlimited);
                if (amount > 0) Damage(player, amount, state.Source, bypassBurning: true);
            }
            if (now >= state.NextSync)
            {
                // Active timers are resent once a second so other clients' copies stay refreshed;
                // cacheOnly skips Receive because the host's own copy is already current.
                state.NextSync = now + 1f;
                // Walks affliction values 0 to AfflictionCount - 1 as enum members.
                for (byte i = 0; i < MonsterRules.AfflictionCount; i++)
                {
                    var kind = (Affliction)i;
                    if (state.Timers.Active(kind, now))
                        Send(player, kind, state.Timers.Until(kind) - now, state.Source, cacheOnly: true);
                }
            }
        }
        foreach (var player in Scratch) Host.Remove(player);
    }

    /// <summary>
    /// A source id of 0 means no source. The local copy is updated first, and remote clients get
    /// the event only in a multiplayer room.
    /// </summary>
    private static void Send(PlayerAvatar player, Affliction kind, float seconds, Enemy? source, bool cacheOnly = false)
    {
        if (player == null) return;
        var sourceId = source != null && source.PhotonView != null ? source.PhotonView.ViewID : 0;
        if (!cacheOnly) Receive(player, kind, seconds, sourceId, source);
        if (!SemiFunc.IsMultiplayer() || player.photonView == null || !PhotonNetwork.InRoom) return;
        PhotonNetwork.RaiseEvent(EventCode,
            new object[] { player.photonView.ViewID, (byte)kind, seconds, PhotonNetwork.Time, LevelKey(), sourceId, false },
            new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
    }

    internal static string LevelKey() => ModNetwork.FreezeLevelKey();

    /// <summary>
    /// Accepts only packets from the current master client that MonsterPackets.ReadAffliction
    /// validates against network time and the level key.
    /// </summary>
    internal static void OnEvent(EventData message)
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.MasterClient == null ||
            message.Sender != PhotonNetwork.MasterClient.ActorNumber ||
            !MonsterPackets.ReadAffliction(message.CustomData, PhotonNetwork.Time, LevelKey(),
                out var viewId, out var kind, out var seconds, out var sourceId, out var bypass))
            return;
        var view = PhotonView.Find(viewId);
        var player = view != null ? view.GetComponent<PlayerAvatar>() : null;
        if (player == null) return;
        if (kind == DamageKind)
        {
            // Only the owning client applies damage; the float is rounded back to the integer
            // amount, and the source slot here holds the enemy index.
            if (view.IsMine) HurtLocal(player, Mathf.RoundToInt(seconds), sourceId, bypass);
            return;
        }
        Receive(player, (Affliction)kind, seconds, sourceId);
    }

    /// <summary>
    /// The packet must hold exactly a view id and the current level key, and the sender must own
    /// that view, so a client can only free its own avatar.
    /// </summary>
    internal static void OnStruggle(EventData message)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || message.Sender <= 0 ||
            message.CustomData is not object[] data || data.Length != 2 || data[0] is not int viewId ||
            data[1] is not string level || level != LevelKey())
            return;
        var view = PhotonView.Find(viewId);
        var player = view != null ? view.GetComponent<PlayerAvatar>() : null;
        if (player == null || view.Owner == null || view.Owner.ActorNumber != message.Sender) return;
        HostStruggle(player);
    }

    /// <summary>
    /// Requires active constriction and at least half the escape time since StartedHold. With
    /// EscapeSeconds of 4, a request earlier than 2 s after the hold began is ignored.
    /// </summary>
    private static void HostStruggle(PlayerAvatar player)
    {
        if (!Host.TryGetValue(player, out var state) || !state.Timers.Active(Affliction.Constricted, Time.time)) return;
        var hold = MonsterRules.EscapeSeconds(Perk(player, "IHM_ST_Evasion")) * 0.5f;
        if (Time.time - state.StartedHold < hold) return;
        End(player, Affliction.Constricted);
    }

    /// <summary>
    /// Each client's copy for display: end times indexed by affliction byte, where 0 or a past time
    /// means inactive, plus the last known source.
    /// </summary>
    private sealed class LocalState
    {
        public readonly float[] Until = new float[MonsterRules.AfflictionCount];
        public int SourceId;
        public Enemy? Source;
    }

    private static readonly Dictionary<PlayerAvatar, LocalState> Shown = new();

    /// <summary>
    /// Only a nonzero source id or a non-null enemy replaces the stored source, so clears keep the
    /// last one. The visual component is added the first time a player needs it.
    /// </summary>
    private static void Receive(PlayerAvatar player, Affliction kind, float seconds, int sourceId, Enemy? sourceEnemy = null)
    {
        if (player == null) return;
        if (!Shown.TryGetValue(player, out var local)) Shown[player] = local = new LocalState();
        var wasActive = local.Until[(byte)kind] > Time.time;
        local.Until[(byte)kind] = seconds > 0 ? Time.time + seconds : 0f;
        if (sourceId != 0) local.SourceId = sourceId;
        if (sourceEnemy != null) local.Source = sourceEnemy;
        (player.GetComponent<AfflictionVisual>() ?? player.gameObject.AddComponent<AfflictionVisual>())
            .Set(kind, seconds, sourceId);
        if (!IsLocal(player)) return;
        // Each constriction update resets the meter. The start time moves only when constriction
        // was not already active, so refreshes keep the minimum wait running.
        if (kind == Affliction.Constricted && seconds > 0)
        {
            _struggle = 0f; _struggleSent = false;
            if (!wasActive) _struggleFrom = Time.time;
        }
        // Kinds with no HUD condition update only the timer and visual.
        var condition = Condition(kind);
        if (condition == null) return;
        if (seconds > 0) HudConditions.Start(condition.Value, seconds);
        else HudConditions.End(condition.Value);
    }

    private static PlayerCondition? Condition(Affliction a) => a switch
    {
        Affliction.Burning => PlayerCondition.Burning,
        Affliction.Electrified => PlayerCondition.Electrified,
        Affliction.Constricted => PlayerCondition.Constricted,
        Affliction.Petrified => PlayerCondition.Petrified,
        Affliction.Bleeding => PlayerCondition.Bleeding,
        Affliction.Venom => PlayerCondition.Venom,
        Affliction.Slowed => PlayerCondition.Slowed,
        Affliction.Dragged => PlayerCondition.Dragged,
        Affliction.Seized => PlayerCondition.Seized,
        _ => null
    };

    private static bool IsLocal(PlayerAvatar p) => p != null && (!SemiFunc.IsMultiplayer() ||
        (p.photonView != null && p.photonView.IsMine));

    internal static bool LocalActive(Affliction a)
    {
        var local = PlayerController.instance != null ? PlayerController.instance.playerAvatarScript : null;
        return local != null && Shown.TryGetValue(local, out var state) && state.Until[(byte)a] > Time.time;
    }

    /// <summary>
    /// Nonzero only while HurtLocal is applying damage-over-time; the prefixes below read it to
    /// change what that damage shows.
    /// </summary>
    internal static int DotDamage { get; private set; }

    /// <summary>
    /// Saves the previous flags and restores them in finally, so an exception in Hurt or a nested
    /// call cannot leave them set.
    /// </summary>
    private static void HurtLocal(PlayerAvatar player, int damage, int enemyIndex, bool bypassBurning)
    {
        if (player.playerHealth == null) return;
        var old = _bypass;
        var oldDot = DotDamage;
        _bypass = bypassBurning;
        DotDamage = bypassBurning ? damage : 0;
        try { player.playerHealth.Hurt(damage, false, enemyIndex); }
        finally { _bypass = old; DotDamage = oldDot; }
    }

    private static bool _bypass;

    /// <summary>
    /// A false prefix result skips the original method, so damage-over-time plays no hurt glitch.
    /// </summary>
    [HarmonyPatch(typeof(CameraGlitch), "PlayShortHurt")]
    private static class QuietDotShort
    {
        [HarmonyPrefix] private static bool Prefix() => DotDamage <= 0;
    }

    [HarmonyPatch(typeof(CameraGlitch), "PlayLongHurt")]
    private static class QuietDotLong
    {
        [HarmonyPrefix] private static bool Prefix() => DotDamage <= 0;
    }

    /// <summary>
    /// While damage-over-time is being applied, the third argument of UpdateHealthRPC, when it is a
    /// bool, is forced to false before the RPC is sent.
    /// </summary>
    [HarmonyPatch(typeof(PhotonView), "RPC", new[] { typeof(string), typeof(RpcTarget), typeof(object[]) })]
    private static class QuietDotForOthers
    {
        [HarmonyPrefix]
        private static void Prefix(string methodName, object[] parameters)
        {
            if (DotDamage > 0 && methodName == "UpdateHealthRPC" && parameters is { Length: >= 3 } &&
                parameters[2] is bool)
                parameters[2] = false;
        }
    }

    /// <summary>
    /// Low priority places this after prefixes of normal priority. Healing, non-positive damage,
    /// non-local players and bypass damage are left unchanged. Everything else goes through
    /// BurningDamage with the local Burning state.
    /// </summary>
    [HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.Hurt))]
    private static class BurningVulnerability
    {
        [HarmonyPrefix, HarmonyPriority(Priority.Low)]
        private static void Prefix(PlayerHealth __instance, ref int damage, bool hurtByHeal)
        {
            if (_bypass || hurtByHeal || damage <= 0 || __instance.playerAvatar == null ||
                !IsLocal(__instance.playerAvatar)) return;
            damage = MonsterRules.BurningDamage(damage, LocalActive(Affliction.Burning));
        }
    }

    internal static void ClearAll()
    {
        Host.Clear();
        Shown.Clear();
    }

    /// <summary>
    /// Struggle meter for the local player: accumulated progress, a send-once latch for the current
    /// constriction, the time the constriction began locally, and the last movement input.
    /// </summary>
    private static float _struggle;
    private static bool _struggleSent;
    private static float _struggleFrom;
    private static Vector3 _lastMove;

    /// <summary>
    /// Works only from this client's LocalState copy, so it reacts to whatever the host last sent.
    /// </summary>
    internal static void TickLocal()
    {
        var controller = PlayerController.instance;
        var player = controller != null ? controller.playerAvatarScript : null;
        if (player == null || !Shown.TryGetValue(player, out var state)) return;
        var now = Time.time;
        var electric = state.Until[(byte)Affliction.Electrified] > now;
        var constricted = state.Until[(byte)Affliction.Constricted] > now;
        var petrified = state.Until[(byte)Affliction.Petrified] > now;
        var pulled = state.Until[(byte)Affliction.Dragged] > now;
        var slowed = state.Until[(byte)Affliction.Slowed] > now;
        var seized = state.Until[(byte)Affliction.Seized] > now;
        // A disabled or dead player drops every shown timer, so nothing keeps restraining them.
        if (player.isDisabled || player.deadSet)
        {
            System.Array.Clear(state.Until, 0, state.Until.Length);
            return;
        }
        // Monsters should not be a shortcut: no jumps or climbing while grabbed.
        if (electric || constricted || petrified || pulled || seized)
        {
            // These overrides last only briefly, so they are reapplied each call while a hold is
            // active.
            controller.OverrideSpeed(0f, 0.12f);
            controller.OverrideJumpCooldown(0.2f);
            controller.JumpImpulse = false;
            controller.JumpInputBuffer = 0f;
        }
        else if (slowed)
            controller.OverrideSpeed(MonsterRules.StareSlowFactor, 0.12f);
        // Petrification also blocks grabbing and drops whatever is held.
        if (petrified && PhysGrabber.instance != null)
        {
            PhysGrabber.instance.OverrideGrabDisable(0.2f);
            if (PhysGrabber.instance.grabbed) PhysGrabber.instance.ReleaseObject(-1, 0.3f);
        }
        var rb = controller.rb;
        
        // The host has the enemy reference directly; other clients resolve it from the view id.
        var enemy = state.Source != null ? state.Source.transform : state.SourceId != 0 ? PhotonView.Find(state.SourceId)?.transform : null;

        // Velocity is only set on a non-kinematic rigidbody.
        if (rb != null && !rb.isKinematic)
        {
            if (electric)
            {
                // Hover above the ground below instead of using fall physics.
                var groundY = Physics.Raycast(rb.position + Vector3.up * 0.2f, Vector3.down,
                    out var hit, 4f, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore)
                    ? hit.point.y : rb.position.y - MonsterRules.LevitateHeight;
                // The target height bobs 0.1 m. Vertical speed is 6 times the gap, capped at 3
                // m/s, so a player 0.4 m low rises at 2.4 m/s. Horizontal speed halves each call.
                var wanted = groundY + MonsterRules.LevitateHeight + 0.1f * Mathf.Sin(now*6f);
                rb.linearVelocity = new Vector3(rb.linearVelocity.x * 0.5f,
                    Mathf.Clamp((wanted - rb.position.y) * 6f, -3f, 3f), rb.linearVelocity.z * 0.5f);
            }
            else if (pulled && enemy != null)
            {
                // Pull toward a point in front of the enemy, not into its centre.
                // Only horizontal distance is pulled, at 10 times the offset capped at 9 m/s, so a
                // player 0.5 m away moves at 5 m/s.
                var wanted = enemy.position + enemy.forward * 1.6f - rb.position;
                wanted.y = 0f;
                rb.linearVelocity = new Vector3(Mathf.Clamp(wanted.x * 10f, -9f, 9f), rb.linearVelocity.y,
                    Mathf.Clamp(wanted.z * 10f, -9f, 9f));
            }
            else if (seized && enemy != null)
            {
                // A push does not eject the player like an explosion; keep them in front of the enemy.
                var wanted = enemy.position + enemy.forward * 0.9f + Vector3.up * 0.45f +
                    enemy.right * (Mathf.Sin(now * 15.7f) * 0.4f) - rb.position;
                
                // Horizontal gain is 10, capped at 8 m/s; vertical gain is 8, capped at 4 m/s. The
                // sine term sways the target 0.4 m to either side of the enemy.
                rb.linearVelocity = new Vector3(Mathf.Clamp(wanted.x * 10f, -8f, 8f),
                    Mathf.Clamp(wanted.y * 8f, -4f, 4f), Mathf.Clamp(wanted.z * 10f, -8f, 8f));
            }
            else if (constricted || petrified || seized)
            {
                // Reached for constriction, petrification, or seizure without a known enemy:
                // horizontal motion stops and only falling is allowed.
                rb.linearVelocity = new Vector3(0f, Mathf.Min(rb.linearVelocity.y, 0f), 0f);
            }
        }
        // The meter stops after a request is sent; Receive resets the latch when the host
        // refreshes or reapplies constriction.
        if (constricted && !_struggleSent)
        {
            var move = new Vector3(Input.GetAxisRaw("Horizontal"), 0f, Input.GetAxisRaw("Vertical"));

            // A shake is Space, a change of movement direction, or any key pressed while moving.
            var shake = Input.GetKeyDown(KeyCode.Space) ||
                        (move.sqrMagnitude > 0.1f && (move - _lastMove).sqrMagnitude > 0.1f) ||
                        (move.sqrMagnitude > 0.1f && Input.anyKeyDown);
            _lastMove = move;
            // Each shake adds 0.35, holding a direction adds 0.6 per fixed step, and idling drains
            // 0.3 per fixed step, never below zero. With need = 2, about six quick shakes fill it.
            _struggle = Mathf.Max(0f, _struggle + (shake ? 0.35f : move.sqrMagnitude > 0.1f
                ? Time.fixedDeltaTime * 0.6f : -Time.fixedDeltaTime * 0.3f));
            var need = MonsterRules.EscapeSeconds(SkillEffects.Level(player, "IHM_ST_Evasion"));
            HudNotify.Status("ihm.struggle",
                (GameLanguage.Russian ? "ВЫРЫВАЙТЕСЬ: " : "STRUGGLE: ") +
                Mathf.RoundToInt(Mathf.Clamp01(_struggle / need) * 100f) + "%",
                HudStyle.Caution, 0.5f);
            // The half-need wait here mirrors the check in HostStruggle, so a request the host
            // would reject is not sent early.
            if (_struggle >= need && now - _struggleFrom >= need * 0.5f)
            {
                _struggleSent = true; HudNotify.Clear("ihm.struggle");
                // Single player calls the host check directly; multiplayer asks the master client
                // with the view id and level key that OnStruggle validates.
                if (!SemiFunc.IsMultiplayer()) HostStruggle(player);
                else PhotonNetwork.RaiseEvent(StruggleCode, new object[] { player.photonView.ViewID, LevelKey() },
                    new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
            }
        }
        else if (!constricted) HudNotify.Clear("ihm.struggle");
    }
}
