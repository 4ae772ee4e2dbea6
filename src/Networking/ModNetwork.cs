/*
 * Carries the mod's multiplayer state over Photon custom events: the host raises snapshots of
 * timers, modifiers, statuses, economy and round results to the other clients, and clients raise
 * requests such as skill buys, market commands, battery drain and quest money to the master
 * client. One MonoBehaviour instance survives scene loads and registers as a Photon callback
 * target only while in a room. Its Update drives the per-frame ticks of the other systems and,
 * once per second, has the host rebroadcast modifiers when the room signature changes. Incoming
 * events reach OnEvent, which routes each code to at most one branch after checking that host-only
 * data came from the master client, that the payload has the expected shape and, for timed
 * effects, that the level key matches and the duration has not run out in transit. Most Broadcast
 * methods return early unless the caller is the host in a room, and the enemy status, player
 * status, freeze, net and tether ones apply the effect on the host first.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using IncreaseHardMod.Drones;
using IncreaseHardMod.Modifiers;
using IncreaseHardMod.Patches.Effects;
using IncreaseHardMod.Monsters;
using IncreaseHardMod.Quests;
using IncreaseHardMod.Challenges;
using IncreaseHardMod.Courier;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using IncreaseHardMod.Upgrades;
using IncreaseHardMod.Cosmetics;
using IncreaseHardMod.Hud;
using IncreaseHardMod.Patches;
using IncreaseHardMod.Valuables;
using IncreaseHardMod.Gear;
using IncreaseHardMod.Visuals;
using IncreaseHardMod.Skills;
using IncreaseHardMod.Economy;

namespace IncreaseHardMod.Networking
{
    // Photon events keep all clients on the same timer and level state;
    // the host owns the authoritative state, clients only display the replicated result.
    public sealed class ModNetwork : MonoBehaviour, IOnEventCallback
    {
        /// <summary>
        /// Custom event codes fit in a byte and stay below 200, the range Photon reserves for its
        /// own events. No two codes shown here are equal, and OnEvent tests codes in order, so a
        /// new code must not reuse one of these or a code owned by another class's branch.
        /// </summary>
        public const byte PlayerStatusEventCode = 177, ModifierEventCode = 178, LevelTimerEventCode = 179, LootNoticeEventCode = 169, PingEventCode = 181, MapVoteCandidatesEventCode = 182, MapVoteBallotEventCode = 183, RoundStatsEventCode = 184, RepairEventCode = 185;
        public const byte EconomyEventCode = 188, ShopEconomyEventCode = 189;
        public const byte BanRequestEventCode = 190, BanListEventCode = 191;
        // Shop-console commands that clients send to the host.
        public const byte MarketBlock = 0, MarketStepDown = 1, MarketStepUp = 2, MarketToggle = 3;
        public const byte BatteryDrainEventCode = 186;
        public const byte EnemyStatusEventCode = 187;
        public const byte PlayerFreezeEventCode = 192;
        public const byte PlayerNetEventCode = 198;
        // Status kinds shared by the enemy and player status events.
        internal const byte StatusPoisoned = 0, StatusSedated = 1, StatusShocked = 2;
        // Directed sticky link: gun view | target view | anchor (3) | remaining s | send Time | level.
        public const byte StickyTetherEventCode = 193;
        /// <summary>
        /// Mirrors whether this object is currently a Photon callback target, so Update and
        /// OnDisable add or remove it once per transition.
        /// </summary>
        private bool _registered;
        /// <summary>
        /// Next unscaled time at which the host compares the room signature; it starts at zero, so
        /// the host's first frame in a room checks at once.
        /// </summary>
        private float _enemyTuningNext;
        /// <summary>
        /// Last room signature the modifiers were broadcast for; it is reset to null whenever the
        /// client is out of a room.
        /// </summary>
        private string _enemyTuningSignature;

        /// <summary>
        /// Sends a skill purchase request to the master client only. The payload passes the same
        /// NetworkPayload.SkillRequest check the host applies, so a request the host would reject
        /// is never sent, and a null node id goes out as an empty string. The answer comes back as
        /// a SkillResultEventCode event, which OnEvent hands to SkillStore.Report.
        /// </summary>
        internal void SendSkillRequest(byte op, string nodeId, int count)
        {
            if (!PhotonNetwork.InRoom) return;
            object[] data = { op, nodeId ?? "", count };
            if (!NetworkPayload.SkillRequest(data, out _)) return;
            PhotonNetwork.RaiseEvent(SkillRequestEventCode, data, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
        }

        /// <summary>
        /// Runs on the host for a client's skill request, and only when the Photon sender is a real
        /// actor above zero. The steam id comes from the avatar whose view owner matches the
        /// sender, falling back to SkillStore.SteamIdOfActor. If neither yields one, the reply is
        /// NotReady and SkillStore.HostHandle is not called. The result goes only to the requesting
        /// actor as kind, block code and node id.
        /// </summary>
        private static void HandleSkillRequest(ExitGames.Client.Photon.EventData message)
        {
            if (!PhotonNetwork.IsMasterClient || message.Sender <= 0) return;
            object[] data;
            if (!NetworkPayload.SkillRequest(message.CustomData, out data)) return;
            PlayerAvatar sender = null;
            // A sender without a matching avatar, or a null player list, leaves sender null and
            // triggers the fallback below.
            List<PlayerAvatar> players = SemiFunc.PlayerGetList();
            if (players != null) foreach (var p in players)
                if (p != null && p.photonView != null && p.photonView.Owner != null && p.photonView.Owner.ActorNumber == message.Sender) { sender = p; break; }
            // These casts read the array that NetworkPayload.SkillRequest accepted and returned,
            // relying on its shape check.
            byte kind = (byte)data[0];
            string nodeId = (string)data[1];
            string steamId = sender != null ? sender.steamID : SkillStore.SteamIdOfActor(message.Sender);
            BuyBlock block = string.IsNullOrEmpty(steamId) ? BuyBlock.NotReady : SkillStore.HostHandle(steamId, kind, nodeId, (int)data[2]);
            PhotonNetwork.RaiseEvent(SkillResultEventCode, new object[] { kind, (byte)block, nodeId }, new RaiseEventOptions { TargetActors = new[] { message.Sender } }, SendOptions.SendReliable);
        }

        /// <summary>
        /// Tells the other clients whether the level ended completed; they act on it only as
        /// non-hosts with quests enabled, and only when the host sent it.
        /// </summary>
        internal void BroadcastQuestLevelEnd(bool completed)
        {
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
            PhotonNetwork.RaiseEvent(QuestLevelEndEventCode, new object[] { completed },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                SendOptions.SendReliable);
        }

        /// <summary>
        /// Assigned in Awake; if more than one instance woke, the last one to run Awake is the one
        /// stored.
        /// </summary>
        public static ModNetwork Instance { get; private set; }
        public const byte QuestStateEventCode = 194, QuestMoneyRequestEventCode = 195, QuestBuffEventCode = 196;
        // Skill catalogue: authoritative buys and their results.
        public const byte SkillRequestEventCode = 172, SkillResultEventCode = 173;
        public const byte QuestLevelEndEventCode = 174; // host → others level result

        private void Awake()
        {
            Instance = this;
            UnityEngine.Object.DontDestroyOnLoad(gameObject); // scene loads must not orphan the clock
        }

        /// <summary>
        /// Unregisters on disable so a disabled object receives no events; Update registers it
        /// again once the object is enabled and in a room.
        /// </summary>
        private void OnDisable()
        {
            if (_registered) PhotonNetwork.RemoveCallbackTarget(this);
            _registered = false;
        }

        /// <summary>
        /// Keeps the callback registration in step with room membership and lets the host resend
        /// modifiers when the room signature changes. After that, every frame, in or out of a room,
        /// it ticks the mod's per-frame systems in a fixed order.
        /// </summary>
        private void Update()
        {
            bool inRoom = PhotonNetwork.InRoom;
            // Registered only while in a room: a dormant receiver must not process events.
            if (inRoom && !_registered)
            {
                PhotonNetwork.AddCallbackTarget(this);
                _registered = true;
            }
            else if (!inRoom && _registered)
            {
                PhotonNetwork.RemoveCallbackTarget(this);
                _registered = false;
            }

            // Host only, and throttled with unscaled time, so the check keeps running when
            // Time.timeScale is zero.
            if (inRoom && PhotonNetwork.IsMasterClient && Time.unscaledTime >= _enemyTuningNext)
            {
                _enemyTuningNext = Time.unscaledTime + 1f;
                // 1 Hz: late joiners and config changes converge without per-tick traffic.
                string signature = PhotonNetwork.CurrentRoom.Name + "|" +
                    PhotonNetwork.MasterClient?.ActorNumber + "|" + PhotonNetwork.CurrentRoom.PlayerCount + "|" +
                    EnemyBalance.Signature();
                // Example: room "R" with master actor 1 and 3 players gives "R|1|3|" followed by
                // the balance signature. A fourth player joining changes it to "R|1|4|...", so the
                // modifiers are sent again and the newcomer receives them. A null master client
                // gives an empty field.
                if (signature != _enemyTuningSignature)
                {
                    _enemyTuningSignature = signature;
                    BroadcastModifiers(ModifierManager.Current);
                }
            }

            // Clearing the signature out of a room makes the first check in the next room
            // broadcast, even if the text would match the old one.
            if (!inRoom) _enemyTuningSignature = null;

            // These ticks take Time.deltaTime, which is scaled, unlike the unscaled clock used for
            // the signature throttle above.
            LevelTimerController.Tick(Time.deltaTime);
            MysteryBoxEffect.Tick();
            SkillBoxEffect.Tick();
            RetryCrystalEffect.Tick();
            QuestManager.Tick(Time.deltaTime);
            RoundStats.Tick(Time.deltaTime);
            LateJoinCache.Tick();
            LateJoinSession.ReturnLobbyOwnership();
            LateJoinProgress.Tick();
            LateJoinProgress.ReconcileHealth();
            LateJoinBattery.Tick();
            LateJoinController.EnsureEnemyRegistrations();
            LateJoinController.EnsureLocalHealthInitialized();
            LateJoinNetworkDiagnostics.Tick();
            MonsterAfflictions.TickHost(Time.deltaTime);
            DodgeRoll.Tick();
            QuestRankProgress.PublishSave();
        }

        /// <summary>
        /// Tethers, gear and local afflictions step on the physics clock with Time.fixedDeltaTime.
        /// </summary>
        private void FixedUpdate()
        {
            LinkManager.Tick(Time.fixedDeltaTime);
            GearEffects.Tick(Time.fixedDeltaTime);
            MonsterAfflictions.TickLocal();
        }

        // Host pushes remaining time and running state to every other client.
        public void BroadcastLevelTimer(float remaining, bool running)
        {
            // Sent unreliably, so a dropped timer update is not resent.
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
            RaiseEventOptions options = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
            PhotonNetwork.RaiseEvent(LevelTimerEventCode, new object[] { remaining, running },
                options, SendOptions.SendUnreliable);
        }

        /// <summary>
        /// Sends the host's modifier snapshot as exactly nine slots: the serialized modifiers
        /// first, then the revision at index 5, the enemy balance capture at 6 and two config
        /// values at 7 and 8. On arrival only slots 0 to 3 are required to be ints, and the
        /// revision and balance slots are read only when their types match.
        /// </summary>
        public void BroadcastModifiers(LevelModifiers modifiers)
        {
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
            RaiseEventOptions options = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
            // Appended fields are optional on the receiving side.
            object[] data = modifiers.Serialize();
            // Array.Resize pads with nulls if Serialize returned fewer than nine elements and
            // drops anything past index 8 if it returned more; slots 5 to 8 are overwritten
            // afterwards.
            Array.Resize(ref data, 9);
            data[5] = ModifierManager.Revision;
            data[6] = EnemyBalance.Capture();
            data[7] = ModConfig.EnemyHealthMaxPerEnemy.Value;
            data[8] = ModConfig.SurprisesEnabled.Value;
            PhotonNetwork.RaiseEvent(ModifierEventCode, data, options, SendOptions.SendReliable);
        }

        /// <summary>
        /// Any client can ping. Others excludes the sender, the receiver also ignores events it
        /// raised itself, and the host records each received ping's actor and position. The view id
        /// travels as the seventh element.
        /// </summary>
        public void BroadcastPing(byte type, Vector3 pos, string label, string sender, int viewID)
        {
            if (!PhotonNetwork.InRoom) return;
            RaiseEventOptions options = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
            PhotonNetwork.RaiseEvent(PingEventCode, new object[] { type, pos.x, pos.y, pos.z, label, sender, viewID },
                options, SendOptions.SendReliable);
        }

        /// <summary>
        /// Host only; the element order here must match the casts in OnEvent, which pass the values
        /// straight to MapVoteState.ReceiveCandidates.
        /// </summary>
        public void BroadcastMapVoteCandidates(int sessionId, string[] levelNames, float remainingSeconds, bool closed, int lockedWinner)
        {
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
            RaiseEventOptions options = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
            PhotonNetwork.RaiseEvent(MapVoteCandidatesEventCode, new object[]
            {
                sessionId, levelNames, remainingSeconds, closed, lockedWinner
            }, options, SendOptions.SendReliable);
        }

        /// <summary>
        /// Any client may send a ballot carrying session id, actor number, choice index and voter
        /// name. NetworkPayload.Ballot checks it together with the Photon sender before
        /// MapVoteState records it.
        /// </summary>
        public void BroadcastMapVoteBallot(int sessionId, int actorNumber, int choiceIndex, string voterName)
        {
            if (!PhotonNetwork.InRoom) return;
            // Receivers take the voter from the Photon sender, not from the payload.
            RaiseEventOptions options = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
            PhotonNetwork.RaiseEvent(MapVoteBallotEventCode, new object[] { sessionId, actorNumber, choiceIndex, voterName },
                options, SendOptions.SendReliable);
        }

        // Round results stream: per-player rows that the host snapshotted, so every
        // screen tallies the same record.
        internal void BroadcastRoundStats(List<PlayerRoundStat> rows,
            RoundLootSummary summary)
        {
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
            // Rows are flattened into six parallel arrays with the same indexing. Two rows, for
            // example, give six arrays of length 2, and the receiver drops the event if any
            // array's length differs from names.
            int n = rows.Count;
            string[] names = new string[n]; int[] vals = new int[n], broke = new int[n];
            int[] carried = new int[n], deaths = new int[n], revives = new int[n];
            for (int i = 0; i < n; i++)
            {
                // A null name is sent as "?" so the string array holds no nulls.
                names[i] = rows[i].Name ?? "?"; vals[i] = rows[i].BrokenValue;
                broke[i] = rows[i].BrokenCount; carried[i] = rows[i].Delivered;
                deaths[i] = rows[i].Deaths;
                revives[i] = rows[i].Revives;
            }
            RaiseEventOptions options = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
            // A missing summary is sent as an empty int array, and the receiver still passes any
            // int[] at index 7 to RoundLootSummary.Deserialize.
            PhotonNetwork.RaiseEvent(RoundStatsEventCode,
                new object[] { names, vals, broke, carried, deaths, revives,
                    summary?.Serialize() ?? Array.Empty<int>() },
                options, SendOptions.SendReliable);
        }

        // Sent to the host, which drains the drone only when it covers the sender.
        public void BroadcastBatteryDrain(int viewId, float percent)
        {
            // Not host-gated: every client may send, and the host decides whether the drone covers
            // that sender.
            if (!PhotonNetwork.InRoom) return;
            PhotonNetwork.RaiseEvent(BatteryDrainEventCode, new object[] { viewId, percent },
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
        }

        /// <summary>
        /// Host only; receivers accept exactly one int from the master client and pass it to
        /// ShopEconomy.Set.
        /// </summary>
        public void BroadcastShopEconomy(int id)
        {
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
            PhotonNetwork.RaiseEvent(ShopEconomyEventCode, new object[] { id },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        }

        // Any client files requests with the host; the host updates one shared list
        // and broadcasts it. op is one of the Market* commands.
        public void RequestBan(byte kind, string id, byte op = MarketBlock)
        {
            // The op byte is one of the market commands; a request without it counts as
            // MarketBlock. The host ignores kinds above 2 and ids of 48 or more characters, and
            // honours step and toggle commands only for kind 0.
            if (!PhotonNetwork.InRoom) return;
            PhotonNetwork.RaiseEvent(BanRequestEventCode, new object[] { kind, id, op },
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
        }

        /// <summary>
        /// The keys are copied into a string[] because receivers accept only a one-element payload
        /// whose element is a string array sent by the master client.
        /// </summary>
        public void BroadcastBans(IEnumerable<string> keys)
        {
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
            PhotonNetwork.RaiseEvent(BanListEventCode, new object[] { new List<string>(keys).ToArray() },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        }

        /// <summary>
        /// Host only; receivers accept exactly one int from the master client and hand it to
        /// EconomyEvents.Set.
        /// </summary>
        public void BroadcastEconomy(int id)
        {
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
            PhotonNetwork.RaiseEvent(EconomyEventCode, new object[] { id },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        }

        // Receivers phrase the notice themselves from count, value and the marked flag.
        public void BroadcastLootNotice(int count, int value, bool marked)
        {
            // Receivers check the triple with NetworkPayload.LootNotice and accept it only from
            // the host.
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
            PhotonNetwork.RaiseEvent(LootNoticeEventCode, new object[] { count, value, marked },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        }

        /// <summary>
        /// Sends the absolute current value keyed by the valuable's view id, and nothing when the
        /// object has no PhotonView. Receivers clamp it between zero and the original value: with
        /// an original of 1000, a sent 1200 becomes 1000 and a sent -5 becomes 0.
        /// </summary>
        public void BroadcastRepair(ValuableObject valuable, float value)
        {
            PhotonView view = valuable != null ? valuable.GetComponent<PhotonView>() : null;
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || view == null) return;
            PhotonNetwork.RaiseEvent(RepairEventCode, new object[] { view.ViewID, value },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        }

        // Applies locally before broadcasting so the host's own view is never delayed.
        internal static void BroadcastEnemyStatus(Enemy enemy, byte kind, float seconds)
        {
            if (enemy == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            EnemyStatusVisual.Apply(enemy, kind, seconds);
            // In singleplayer the method stops here after the local visual; only a host in a room
            // goes on to send.
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
            EnemyParent parent = enemy.GetComponentInParent<EnemyParent>();
            // The view is taken from the enemy itself, else from its EnemyParent. The receiver
            // searches the found view's children for the Enemy, so either view resolves.
            PhotonView view = enemy.GetComponent<PhotonView>();
            if (view == null && parent != null) view = parent.GetComponent<PhotonView>();
            if (view == null || view.ViewID == 0) return;
            // PhotonNetwork.Time is the shared server clock; receivers subtract the time elapsed
            // since this stamp from the duration.
            PhotonNetwork.RaiseEvent(EnemyStatusEventCode, new object[] { view.ViewID, kind, seconds, PhotonNetwork.Time },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        }

        // Identifies the current level so snapshots from an earlier level are rejected.
        internal static string FreezeLevelKey()
        {
            // Returns an empty string when there is no run or level. Otherwise it gives, for
            // example, "3:" followed by the level name after three completed levels, so the same
            // level name later in the run yields a different key.
            if (RunManager.instance == null || RunManager.instance.levelCurrent == null) return "";
            return RunManager.instance.levelsCompleted + ":" + RunManager.instance.levelCurrent.name;
        }

        // Host applies the freeze locally before sending it to the others.
        internal static void BroadcastPlayerFreeze(PlayerAvatar avatar, float seconds)
        {
            if (avatar == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            PlayerFreezeEffect.Apply(avatar, seconds);
            // As with enemy status, singleplayer stops after the local apply, and remote copies
            // need a ViewID other than 0.
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
            PhotonView view = avatar.GetComponent<PhotonView>();
            if (view == null || view.ViewID == 0) return;
            // Payload is view id, seconds, send time and level key, which
            // PlayerFreezeEffect.ReadSnapshot parses on the receiving side.
            PhotonNetwork.RaiseEvent(PlayerFreezeEventCode, new object[]
            {
                view.ViewID, seconds, PhotonNetwork.Time, FreezeLevelKey()
            }, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        }

        // Status is local-player presentation, so the host applies its own view first
        // and broadcasts the avatar's view id, kind, duration, send time and level.
        internal static void BroadcastPlayerStatus(PlayerAvatar avatar, byte kind, float seconds)
        {
            // Zero or negative durations and kinds above StatusShocked are refused before anything
            // is applied.
            if (avatar == null || seconds <= 0f || kind > StatusShocked || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            // ApplyPlayerStatus acts only on the local avatar. On the host this affects only the
            // host's own player, and for a remote avatar it does nothing, so the broadcast below
            // lets that player's client apply it.
            ApplyPlayerStatus(avatar, kind, seconds);
            // When the avatar is the host's own, the local apply was enough and nothing is sent.
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || avatar.isLocal) return;
            PhotonView view = avatar.GetComponent<PhotonView>();
            if (view == null || view.ViewID == 0) return;
            PhotonNetwork.RaiseEvent(PlayerStatusEventCode, new object[] { view.ViewID, kind, seconds, PhotonNetwork.Time, FreezeLevelKey() },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        }

        /// <summary>
        /// Maps kinds to HUD conditions: 2 to Shocked, which also runs Shock.ShockLocal, 0 to
        /// Poisoned, and any other kind to Sedated. Every client receives the broadcast, but only
        /// the client whose avatar it is gets past the isLocal check.
        /// </summary>
        private static void ApplyPlayerStatus(PlayerAvatar avatar, byte kind, float seconds)
        {
            if (avatar == null || !avatar.isLocal) return;
            if (kind == StatusShocked) Shock.ShockLocal(seconds);
            HudConditions.Start(kind == StatusShocked
                ? PlayerCondition.Shocked : kind == StatusPoisoned
                ? PlayerCondition.Poisoned : PlayerCondition.Sedated, seconds);
        }

        // A positive duration applies the net; -1 ends it with a message, -2 quietly.
        internal static void BroadcastPlayerNet(PlayerAvatar avatar, float seconds)
        {
            // Applies on the host first, including the -1 and -2 end signals, then relays the same
            // seconds value unchanged.
            if (avatar == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            ApplyPlayerNet(avatar, seconds);
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
            PhotonView view = avatar.GetComponent<PhotonView>();
            if (view == null || view.ViewID == 0) return;
            PhotonNetwork.RaiseEvent(PlayerNetEventCode, new object[]
            {
                view.ViewID, seconds, PhotonNetwork.Time, FreezeLevelKey()
            }, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        }

        /// <summary>
        /// Both -1 and -2 end the net, and the second argument to End is true only for -1. Any
        /// other value, zero included, goes to PlayerNetEffect.Apply.
        /// </summary>
        private static void ApplyPlayerNet(PlayerAvatar avatar, float seconds)
        {
            if (seconds == -1f ||
                seconds == -2f) PlayerNetEffect.End(avatar,
                seconds == -1f);
            else PlayerNetEffect.Apply(avatar, seconds);
        }

        // Host attaches the tether locally, then sends it to the others.
        internal static void BroadcastStickyTether(ItemGun gun, PhysGrabObject target,
            Vector3 point, float seconds)
        {
            // The host or a singleplayer game attaches the tether first; singleplayer stops after
            // that.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || gun == null || target == null) return;
            StickyTether.Apply(gun, target, point, seconds);
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
            PhotonView gunView = gun.GetComponent<PhotonView>(), targetView = target.GetComponent<PhotonView>();
            // Both view ids must be positive, as the receiver drops ids of zero or below.
            if (gunView == null || targetView == null || gunView.ViewID <= 0 || targetView.ViewID <= 0) return;
            PhotonNetwork.RaiseEvent(StickyTetherEventCode, new object[]
            {
                gunView.ViewID, targetView.ViewID, point.x, point.y, point.z, seconds,
                PhotonNetwork.Time, FreezeLevelKey()
            }, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        }

        /// <summary>
        /// Checked with the same NetworkPayload.QuestState test that receivers apply, so malformed
        /// state is never sent.
        /// </summary>
        public void BroadcastQuestState(object[] data)
        {
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient ||
                !NetworkPayload.QuestState(data, out _)) return;
            RaiseEventOptions options = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
            PhotonNetwork.RaiseEvent(QuestStateEventCode, data, options, SendOptions.SendReliable);
        }

        /// <summary>
        /// The stat and amount pair is checked before sending with the test receivers use; the stat
        /// byte is cast to StatKind on arrival.
        /// </summary>
        public void BroadcastQuestBuff(byte stat, int amount)
        {
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient ||
                !NetworkPayload.QuestBuff(new object[] { stat, amount }, out _)) return;
            RaiseEventOptions options = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
            PhotonNetwork.RaiseEvent(QuestBuffEventCode, new object[] { stat, amount }, options, SendOptions.SendReliable);
        }

        /// <summary>
        /// A client asks the host for quest money. Amounts of zero or below are not sent, and the
        /// host credits the Photon sender of the event.
        /// </summary>
        public void RequestQuestMoney(int amount)
        {
            if (!PhotonNetwork.InRoom || amount <= 0) return;
            RaiseEventOptions options = new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient };
            PhotonNetwork.RaiseEvent(QuestMoneyRequestEventCode, new object[] { amount }, options, SendOptions.SendReliable);
        }

        /// <summary>
        /// Passes the event's sender, the master client's actor number (or -1 when none is known)
        /// and the room state to NetworkPayload.Host.
        /// </summary>
        private static bool HostSender(ExitGames.Client.Photon.EventData message)
        {
            return NetworkPayload.Host(message.Sender, PhotonNetwork.MasterClient?.ActorNumber ?? -1,
                PhotonNetwork.InRoom);
        }

        /// <summary>
        /// Single dispatcher for all custom events. Each branch compares the code and returns, so
        /// at most one handler runs and the first matching branch wins. Host-only data is checked
        /// against the master client either through HostSender or by comparing Sender directly.
        /// </summary>
        public void OnEvent(ExitGames.Client.Photon.EventData photonEvent)
        {
            // The level info event is handled before the InRoom check below, so the room state is
            // not tested for it here.
            if (photonEvent != null && photonEvent.Code == LevelInfoHud.StateEventCode)
            {
                LevelInfoHud.HandleStateEvent(photonEvent);
                return;
            }

            if (photonEvent == null || !PhotonNetwork.InRoom) return;
            // Monster state, effects and afflictions.
            if (photonEvent.Code == MonsterBrain.StateCode)
            {
                MonsterBrain.OnStateEvent(photonEvent);
                return;
            }
            if (photonEvent.Code == MonsterBrain.FxCode)
            {
                MonsterBrain.OnFxEvent(photonEvent);
                return;
            }
            if (photonEvent.Code == MonsterAfflictions.EventCode)
            {
                MonsterAfflictions.OnEvent(photonEvent);
                return;
            }
            if (photonEvent.Code == MonsterAfflictions.StruggleCode)
            {
                MonsterAfflictions.OnStruggle(photonEvent);
                return;
            }
            if (photonEvent.Code == MapRitual.EventCode)
            {
                // Only non-host clients act on it, and only when the host sent it.
                if (!PhotonNetwork.IsMasterClient && HostSender(photonEvent))
                    MapRitual.Receive(photonEvent);
                return;
            }
            if (photonEvent.Code == LateJoinProgress.RequestCode)
            {
                // Late-join progress request, identified by the Photon sender.
                LateJoinProgress.OnRequest(photonEvent.Sender);
                return;
            }
            // Any payload that is not a kind-2 request, including one with a missing or non-byte
            // first element, is handed to LateJoinBattery.Receive.
            if (photonEvent.Code == 161)
            {
                // Late-join batteries: kind 2 is a joiner's request, kind 1 the host's snapshot.
                if (photonEvent.CustomData is object[] battery && battery.Length > 0 && battery[0] is byte kind && kind == 2)
                    LateJoinBattery.OnRequest(photonEvent.Sender);
                else
                    LateJoinBattery.Receive(photonEvent);
                return;
            }
            // Host-authoritative sticky beam; only the host's events are accepted.
            if (photonEvent.Code == StickyRoot.EventCode)
            {
                // Compared directly with the master client's actor number rather than through
                // HostSender.
                if (PhotonNetwork.InRoom && PhotonNetwork.MasterClient != null &&
                    photonEvent.Sender == PhotonNetwork.MasterClient.ActorNumber)
                    StickyRoot.Receive(photonEvent);
                return;
            }
            // Directed sticky tether from the host.
            if (photonEvent.Code == StickyTetherEventCode)
            {
                // Requires exactly eight elements with positive view ids, finite coordinates and
                // send time, a remaining time in (0, 2] seconds and the current level key.
                if (PhotonNetwork.InRoom && PhotonNetwork.MasterClient != null &&
                    photonEvent.Sender == PhotonNetwork.MasterClient.ActorNumber &&
                    photonEvent.CustomData is object[] d && d.Length == 8 &&
                    d[0] is int gv && gv > 0 && d[1] is int tv && tv > 0 &&
                    d[2] is float ax && d[3] is float ay && d[4] is float az &&
                    d[5] is float remaining && remaining > 0f && remaining <= 2f &&
                    d[6] is double sent && !double.IsNaN(ax) && !double.IsInfinity(ax) &&
                    !double.IsNaN(ay) && !double.IsInfinity(ay) &&
                    !double.IsNaN(az) && !double.IsInfinity(az) &&
                    !double.IsNaN(sent) && !double.IsInfinity(sent) &&
                    d[7] is string level && level == FreezeLevelKey())
                {
                    // Transit time is subtracted: sent at 100.0 with 2.0 s remaining and read at
                    // 100.3, 1.7 s are left. A server time earlier than the stamp counts as no
                    // delay.
                    float noticed = (float)Math.Max(0.0, PhotonNetwork.Time - sent);
                    float left = remaining - noticed;
                    // Tethers that ran out in transit are dropped.
                    if (left <= 0f) return;
                    // A view that cannot be found becomes a null argument to StickyTether.Apply.
                    PhotonView gunView = PhotonView.Find(gv), targetView = PhotonView.Find(tv);
                    StickyTether.Apply(gunView != null ? gunView.GetComponent<ItemGun>() : null,
                        targetView != null ? targetView.GetComponent<PhysGrabObject>() : null,
                        new Vector3(ax, ay, az), left);
                }
                return;
            }
            // Host-authoritative player net, including its explicit end.
            if (photonEvent.Code == PlayerNetEventCode)
            {
                // Accepts durations up to 30 s, the negative end signals included, only for the
                // current level key.
                if (PhotonNetwork.InRoom && PhotonNetwork.MasterClient != null &&
                    photonEvent.Sender == PhotonNetwork.MasterClient.ActorNumber &&
                    photonEvent.CustomData is object[] data && data.Length == 4 &&
                    data[0] is int viewId && viewId > 0 && data[1] is float seconds &&
                    data[2] is double sent && data[3] is string level &&
                    level == FreezeLevelKey() &&
                    !float.IsNaN(seconds) && !float.IsInfinity(seconds) && seconds <= 30f &&
                    !double.IsNaN(sent) && !double.IsInfinity(sent))
                {
                    PlayerAvatar avatar = PhotonView.Find(viewId)?.GetComponent<PlayerAvatar>();
                    // The end signals skip the elapsed-time subtraction and are applied unchanged;
                    // any other value must be positive and outlast its time in transit.
                    if (seconds != -1f &&
                        seconds != -2f)
                    {
                        if (seconds <= 0f) return;
                        float noticed = (float)Math.Max(0.0, PhotonNetwork.Time - sent);
                        if (noticed >= seconds) return;
                        seconds -= noticed;
                    }
                    ApplyPlayerNet(avatar, seconds);
                }
                return;
            }
            // Host-authoritative view|kind|seconds|send time|level; durations that have
            // already elapsed in transit are dropped.
            if (photonEvent.Code == PlayerStatusEventCode)
            {
                // Durations must lie in (0, 30] seconds and the level key must match; for example,
                // 5 s sent with 0.2 s in transit applies 4.8 s.
                if (PhotonNetwork.InRoom && PhotonNetwork.MasterClient != null && photonEvent.Sender == PhotonNetwork.MasterClient.ActorNumber &&
                    photonEvent.CustomData is object[] d && d.Length == 5 && d[0] is int v && v > 0 && d[1] is byte kind &&
                    kind <= StatusShocked && d[2] is float remaining && d[3] is double sent && d[4] is string level &&
                    level == FreezeLevelKey() &&
                    !float.IsNaN(remaining) && !float.IsInfinity(remaining) && remaining > 0f && remaining <= 30f &&
                    !double.IsNaN(sent) && !double.IsInfinity(sent))
                {
                    float noticed = (float)Math.Max(0.0, PhotonNetwork.Time - sent);
                    if (noticed >= remaining) return;
                    // A view that is missing or not a player gives a null avatar, which
                    // ApplyPlayerStatus ignores.
                    ApplyPlayerStatus(PhotonView.Find(v)?.GetComponent<PlayerAvatar>(), kind, remaining - noticed);
                }
                return;
            }
            // Host-authoritative freeze snapshot; ReadSnapshot rejects other levels and expired ones.
            if (photonEvent.Code == PlayerFreezeEventCode)
            {
                // Any sender other than the master client, or a payload that ReadSnapshot refuses,
                // ends here with nothing applied.
                if (!PhotonNetwork.InRoom || PhotonNetwork.MasterClient == null ||
                    photonEvent.Sender != PhotonNetwork.MasterClient.ActorNumber ||
                    !PlayerFreezeEffect.ReadSnapshot(photonEvent.CustomData,
                        PhotonNetwork.Time, FreezeLevelKey(), out int viewId, out float seconds))
                    return;
                PhotonView view = PhotonView.Find(viewId);
                PlayerFreezeEffect.Apply(view != null ? view.GetComponent<PlayerAvatar>() : null, seconds);
                return;
            }
            // Host-only enemy status: view | kind | remaining | send time; the network
            // delay is subtracted on arrival.
            if (photonEvent.Code == EnemyStatusEventCode)
            {
                // Unlike the player events this payload carries no level key, and durations up to
                // 600 s are accepted.
                if (PhotonNetwork.InRoom && PhotonNetwork.MasterClient != null &&
                    photonEvent.Sender == PhotonNetwork.MasterClient.ActorNumber &&
                    photonEvent.CustomData is object[] d && d.Length == 4 && d[0] is int v && d[1] is byte kind &&
                    kind <= 3 && d[2] is float remaining && d[3] is double sent &&
                    !float.IsNaN(remaining) && !float.IsInfinity(remaining) && remaining <= 600f &&
                    !double.IsNaN(sent) && !double.IsInfinity(sent))
                {
                    PhotonView target = PhotonView.Find(v);
                    // The search includes inactive children, so the Enemy is found from its own
                    // view or from its parent's.
                    Enemy enemy = target != null ? target.GetComponentInChildren<Enemy>(true) : null;
                    // A negative duration is the host's explicit end of the shock; it
                    // skips the elapsed subtraction.
                    if (kind == StatusShocked && (remaining == -1f ||
                        remaining == -2f)) EnemyStatusVisual.Apply(enemy, kind, remaining);
                    else
                    {
                        if (remaining <= 0f) return;
                        float noticed = (float)Math.Max(0.0, PhotonNetwork.Time - sent);
                        if (noticed >= remaining) return;
                        EnemyStatusVisual.Apply(enemy, kind, remaining - noticed);
                    }
                }
                return;
            }
            // Host-only modifier snapshot; clients apply the enemy balance table when present.
            if (photonEvent.Code == ModifierEventCode)
            {
                // Only non-host clients apply the snapshot, and only when the first four slots
                // hold ints.
                if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient && PhotonNetwork.MasterClient != null &&
                    photonEvent.Sender == PhotonNetwork.MasterClient.ActorNumber &&
                    photonEvent.CustomData is object[] raw && raw.Length >= 4 &&
                    raw[0] is int && raw[1] is int && raw[2] is int && raw[3] is int)
                {
                    // The balance table is applied only when all three trailing slots have the
                    // expected types; otherwise the modifiers are still applied without it.
                    if (raw.Length >= 9 && raw[6] is float[] table && raw[7] is string mainName &&
                        raw[8] is bool mainLocked) EnemyBalance.Apply(table, mainName, mainLocked);
                    LevelModifiers received = LevelModifiers.Deserialize(raw);
                    // Host actor and revision identify the snapshot.
                    int revision = raw.Length > 5 && raw[5] is int r ? r : -1;
                    // Example: sender actor 1 and revision 5 give (1 << 32) | 5 = 4294967301; a
                    // missing revision gives -1.
                    long snapshot = revision >= 0
                        ? ((long)photonEvent.Sender << 32) | (uint)revision
                        : -1;
                    ModifierManager.ApplyReceived(received, snapshot);
                }
                return;
            }
            if (photonEvent.Code == MysteryBoxEffect.EventCode)
            {
                if (HostSender(photonEvent)) MysteryBoxEffect.HandleEvent(photonEvent);
                return;
            }
            if (photonEvent.Code == SkillBoxEffect.EventCode)
            {
                if (HostSender(photonEvent)) SkillBoxEffect.HandleEvent(photonEvent);
                return;
            }
            if (photonEvent.Code == RetryCrystalEffect.EventCode)
            {
                if (HostSender(photonEvent)) RetryCrystalEffect.HandleEvent(photonEvent);
                return;
            }
            // Host snapshot of remaining time and running state.
            if (photonEvent.Code == LevelTimerEventCode)
            {
                // Casts follow NetworkPayload.Timer's check: t[0] is the remaining time and t[1]
                // the running flag.
                if (HostSender(photonEvent) && NetworkPayload.Timer(photonEvent.CustomData,
                    out object[] t))
                        LevelTimerController.ApplyNetworkState((float)t[0], (bool)t[1]);
                return;
            }
            if (photonEvent.Code == PingEventCode)
            {
                // Events this client raised itself are ignored.
                if (PhotonNetwork.LocalPlayer != null && photonEvent.Sender == PhotonNetwork.LocalPlayer.ActorNumber) return;
                // The view id is optional in the payload.
                if (!NetworkPayload.Ping(photonEvent.CustomData, out object[] p)) return;
                Vector3 world = new Vector3((float)p[1], (float)p[2], (float)p[3]);
                // A payload of six elements gets view id 0.
                int viewId = p.Length > 6 ? (int)p[6] : 0;
                PingController.AddNetworkPing((byte)p[0], world,
                    (string)p[4], (string)p[5], viewId);
                // Host also records which actor pinged where.
                if (PhotonNetwork.IsMasterClient)
                    IncreaseHardMod.Skills.TradeOffs.HostPingedByActor(photonEvent.Sender, world);
                return;
            }
            if (photonEvent.Code == MapVoteCandidatesEventCode)
            {
                // Candidates and the vote timer come from the host only.
                if (!HostSender(photonEvent) ||
                    !NetworkPayload.Candidates(photonEvent.CustomData, out object[] d)) return;
                MapVoteState.ReceiveCandidates((int)d[0], (string[])d[1], (float)d[2],
                    (bool)d[3], (int)d[4]);
                return;
            }
            if (photonEvent.Code == MapVoteBallotEventCode)
            {
                // Any client may vote; the voter is the Photon sender.
                if (!NetworkPayload.Ballot(photonEvent.CustomData, photonEvent.Sender,
                    out object[] d)) return;
                // d[1] is not used as the voter; the Photon sender is passed instead.
                MapVoteState.ReceiveBallot((int)d[0], photonEvent.Sender, (int)d[2], (string)d[3]);
                return;
            }
            // Host-set shop economy value.
            if (photonEvent.Code == ShopEconomyEventCode)
            {
                // Exactly one int, sent by the master client, is accepted.
                if (photonEvent.CustomData is object[] d && d.Length == 1 && d[0] is int rate
                    && PhotonNetwork.MasterClient != null && photonEvent.Sender == PhotonNetwork.MasterClient.ActorNumber)
                    ShopEconomy.Set(rate);
                return;
            }
            if (photonEvent.Code == BanRequestEventCode)
            {
                // Only the host processes market requests, and it accepts two or three elements
                // with a byte kind and a string id.
                if (!PhotonNetwork.IsMasterClient) return;
                if (!(photonEvent.CustomData is object[] d) || d.Length < 2 || d.Length > 3 ||
                    !(d[0] is byte kind) || !(d[1] is string id)) return;
                byte op = d.Length > 2 && d[2] is byte b ? b : MarketBlock;
                // Kinds above 2 are ignored entirely.
                if (kind <= 2)
                {
                    // Ids of 48 characters or more are refused before any market call.
                    if (id.Length >= 48) return;
                    if (op == MarketBlock)
                    {
                        Economy.BlackMarket.TryBuy((Economy.BlackMarket.Kind)kind, id);
                        return;
                    }
                    // Index steps and toggles apply to kind 0 only.
                    if ((op == MarketStepDown || op == MarketStepUp) && kind == 0)
                        Economy.BlackMarket.TryStep(id, op == MarketStepDown);
                    else if (op == MarketToggle && kind == 0)
                        Economy.BlackMarket.TryToggle(id);
                }
                return;
            }
            if (photonEvent.Code == BanListEventCode)
            {
                // Replaces the local list with the host's rows; any other sender or payload shape
                // is ignored.
                if (photonEvent.CustomData is object[] d && d.Length == 1 && d[0] is string[] rows
                    && PhotonNetwork.MasterClient != null && photonEvent.Sender == PhotonNetwork.MasterClient.ActorNumber)
                    IncreaseHardMod.Economy.BlackMarket.SetFromNetwork(rows);
                return;
            }
            if (photonEvent.Code == EconomyEventCode)
            {
                if (photonEvent.CustomData is object[] d && d.Length == 1 && d[0] is int id
                    && PhotonNetwork.MasterClient != null && photonEvent.Sender == PhotonNetwork.MasterClient.ActorNumber)
                    EconomyEvents.Set(id);
                return;
            }
            if (photonEvent.Code == BatteryDrainEventCode)
            {
                // Host-only: drains the drone only when it covers the sending player.
                if (!PhotonNetwork.IsMasterClient ||
                    !NetworkPayload.BatteryDrain(photonEvent.CustomData, out object[] d)) return;
                // Casts follow NetworkPayload.BatteryDrain's check: d[0] is the view id and d[1]
                // the percentage.
                PhotonView view = PhotonView.Find((int)d[0]);
                ShieldItem drone = view != null ? view.GetComponent<ShieldItem>() : null;
                ItemBattery battery = view != null ? view.GetComponent<ItemBattery>() : null;
                // Only an object with both a shield and a battery, in DefenceDrone mode, is
                // drained.
                if (drone == null || battery == null || drone.mode != ShieldMode.DefenceDrone) return;
                List<PlayerAvatar> avatars = GameDirector.instance != null ? GameDirector.instance.PlayerList : null;
                if (avatars == null) return;
                // The drain happens once, for the first avatar owned by the sender that the drone
                // covers; if none is covered, nothing changes.
                foreach (PlayerAvatar avatar in avatars)
                {
                    if (avatar != null && avatar.photonView != null &&
                        avatar.photonView.OwnerActorNr == photonEvent.Sender && drone.Covers(avatar))
                    {
                        // Example: battery at 30 with a 45 percent drain is clamped to 0, never
                        // negative.
                        battery.batteryLife = Mathf.Clamp(battery.batteryLife - (float)d[1], 0f, 100f);
                        return;
                    }
                }
                return;
            }
            if (photonEvent.Code == BuffPerks.EventCode)
            {
                // Host-authoritative buff-perk events.
                if (HostSender(photonEvent)) BuffPerks.HandleEvent(photonEvent);
                return;
            }
            if (photonEvent.Code == ChallengeManager.StartRequestCode)
            {
                // Challenge start requests are handled by the host.
                if (PhotonNetwork.IsMasterClient) ChallengeManager.HandleStartRequest(photonEvent);
                return;
            }
            if (photonEvent.Code == CourierManager.StateCode)
            {
                // Host-broadcast courier state.
                if (HostSender(photonEvent)) CourierManager.HandleState(photonEvent);
                return;
            }
            if (photonEvent.Code == CourierManager.RequestCode)
            {
                // Courier requests go to the host's CourierManager; other clients ignore them.
                if (PhotonNetwork.IsMasterClient) CourierManager.HandleRequest(photonEvent);
                return;
            }
            if (photonEvent.Code == CostumeRewards.EventCode)
            {
                // Host draws, clients show; events from others are ignored.
                if (HostSender(photonEvent)) CostumeRewards.HandleEvent(photonEvent);
                return;
            }
            if (photonEvent.Code == RespawnList.EventCode)
            {
                // Host owns the respawn list; clients show its state.
                if (HostSender(photonEvent)) RespawnList.HandleEvent(photonEvent);
                return;
            }
            if (photonEvent.Code == ChallengeManager.EventCode)
            {
                if (HostSender(photonEvent)) ChallengeManager.HandleEvent(photonEvent);
                return;
            }
            if (photonEvent.Code == LootNoticeEventCode)
            {
                // ShowNotice receives count, value and the marked flag in the order
                // BroadcastLootNotice sends them.
                if (HostSender(photonEvent) && NetworkPayload.LootNotice(photonEvent.CustomData, out object[] n))
                    LootSafetyNet.ShowNotice((int)n[0], (int)n[1], (bool)n[2]);
                return;
            }
            if (photonEvent.Code == RepairEventCode)
            {
                // Trusts only the host's absolute value, clamped to the original value.
                if (!HostSender(photonEvent) || !NetworkPayload.Repair(photonEvent.CustomData, out object[] data)) return;
                // An unknown view id or an object without ValuableObject leaves everything
                // unchanged.
                PhotonView target = PhotonView.Find((int)data[0]);
                ValuableObject valuable = target != null ? target.GetComponent<ValuableObject>() : null;
                if (valuable != null)
                    valuable.dollarValueCurrent = Mathf.Clamp((float)data[1], 0f, valuable.dollarValueOriginal);
                return;
            }
            if (photonEvent.Code == RoundStatsEventCode)
            {
                // Host is the sole snapshotter; numeric and count arrays must agree
                // exactly, and oversized rosters are discarded rather than allocated.
                if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient ||
                    PhotonNetwork.MasterClient == null || photonEvent.Sender != PhotonNetwork.MasterClient.ActorNumber ||
                    !(photonEvent.CustomData is object[] d) || d.Length < 6 ||
                    !(d[0] is string[] names) || names.Length > 128 || !(d[1] is int[] vals) ||
                    !(d[2] is int[] broke) || !(d[3] is int[] carried) ||
                    !(d[4] is int[] deaths) || !(d[5] is int[] revives) ||
                    vals.Length != names.Length || broke.Length != names.Length ||
                    carried.Length != names.Length || deaths.Length != names.Length ||
                    revives.Length != names.Length) return;
                // Negative numbers are raised to zero per row; names pass through as received.
                List<PlayerRoundStat> rows = new List<PlayerRoundStat>();
                for (int i = 0; i < names.Length; i++)
                    rows.Add(new PlayerRoundStat { Name = names[i], BrokenValue = Mathf.Max(0, vals[i]), BrokenCount = Mathf.Max(0, broke[i]), Delivered = Mathf.Max(0, carried[i]), Deaths = Mathf.Max(0, deaths[i]), Revives = Mathf.Max(0, revives[i]) });
                // A missing or non-int[] summary slot leaves summary null, and the rows are still
                // applied.
                int[] summaryData = d.Length > 6 && d[6] is int[] packed ? packed : null;
                RoundLootSummary summary = summaryData != null ? RoundLootSummary.Deserialize(summaryData) : null;
                // With round results disabled in the config, the checked rows are discarded.
                if (ModConfig.RoundResultsEnabled.Value)
                    RoundStats.ApplyResults(rows, summary);
                return;
            }
            if (photonEvent.Code == QuestStateEventCode)
            {
                if (ModConfig.QuestsEnabled.Value && HostSender(photonEvent) &&
                    NetworkPayload.QuestState(photonEvent.CustomData, out object[] d))
                    QuestManager.ReceiveTeamState(d);
                return;
            }
            if (photonEvent.Code == SkillRequestEventCode) // sender identity comes from Photon
            {
                // HandleSkillRequest does its own host and sender checks, so this branch forwards
                // every request.
                HandleSkillRequest(photonEvent);
                return;
            }

            // Host announced the level result: every client applies the same
            // outcome to its quest.
            if (photonEvent.Code == QuestLevelEndEventCode)
            {
                // Non-hosts only, matching the Others receiver group used by
                // BroadcastQuestLevelEnd.
                if (ModConfig.QuestsEnabled.Value && !PhotonNetwork.IsMasterClient && HostSender(photonEvent) &&
                    NetworkPayload.QuestLevelEnd(photonEvent.CustomData, out bool completed))
                    QuestManager.OnLevelCompleted(completed);
                return;
            }
            if (photonEvent.Code == SkillResultEventCode)
            {
                // The three fields are cast in the order HandleSkillRequest packs them: kind,
                // block code, node id.
                if (HostSender(photonEvent) && NetworkPayload.SkillResult(photonEvent.CustomData, out object[] r))
                    SkillStore.Report((byte)r[0], (BuyBlock)(byte)r[1], (string)r[2]);
                return;
            }
            if (photonEvent.Code == QuestMoneyRequestEventCode)
            {
                // Host-only reward path: sender identity comes from Photon, not string input.
                if (ModConfig.QuestsEnabled.Value && PhotonNetwork.IsMasterClient && photonEvent.Sender > 0 &&
                    photonEvent.CustomData is object[] d && d.Length == 1 && d[0] is int amount && amount > 0)
                    QuestRewards.GrantPersonalMoney(photonEvent.Sender, amount);
                return;
            }
            if (photonEvent.Code == QuestBuffEventCode)
            {
                // Applies only with quests enabled and when the host sent it; the first element is
                // cast from byte to StatKind.
                if (ModConfig.QuestsEnabled.Value && HostSender(photonEvent) &&
                    NetworkPayload.QuestBuff(photonEvent.CustomData, out object[] d))
                    QuestManager.ApplyTempBuff((StatKind)(byte)d[0], (int)d[1]);
            }
        }
    }
}
