using System;
using System.Collections;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using HarmonyLib;
using IncreaseHardMod.Hud;
using IncreaseHardMod.Localization;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UI = UnityEngine.UI;

namespace IncreaseHardMod.Patches.Effects
{
    // Run controls. When a level fails, the host holds the level change and the
    // party votes: restart this level or go to a random map. Any player can also
    // call a restart vote from the ESC menu; more than half of the party has to
    // pick a restart, otherwise the run goes on. Restarting the level and returning
    // to the lobby are host-only ESC buttons.
    internal sealed class HostRunControls : MonoBehaviour, IOnEventCallback
    {
        internal const byte BallotEventCode = 170;    // player -> host: 1 same map / 2 random / 3 stay
        /// <summary>
        /// Players send the host a ballot of 1 for the same map or 2 for a random map, plus 3 to
        /// keep playing in a called vote only. Ballot rejects anything outside that range for the
        /// current vote kind.
        /// </summary>
        internal const byte VoteStateEventCode = 171; // host -> all: the live tally
        /// <summary>
        /// The same code carries two payloads. A client sends an int wish to the master client, and
        /// the master client answers with an int[2] of {reason, seconds left} when it refuses.
        /// OnEvent tells them apart by who sent them.
        /// </summary>
        internal const byte CallVoteEventCode = 152;  // player -> host: "let's restart"
        private const float VoteSeconds = 15f;
        private const float CalledVoteSeconds = 20f;
        /// <summary>
        /// Seconds before another called vote may start. The countdown begins when a called vote
        /// closes, whether it closed early, by tally or by deadline.
        /// </summary>
        private const float CallCooldown = 60f;
        private const int FailedVote = 0;
        private const int CalledVote = 1;
        /// <summary>
        /// Refusal reasons share one numbering between the host and the caller, since they cross
        /// the network as plain ints. A reason of 0 means the vote started.
        /// </summary>
        private const int Refused_Off = 1;
        private const int Refused_NotLevel = 2;
        private const int Refused_Busy = 3;
        private const int Refused_Cooldown = 4;
        private const int Outcome_None = 0;
        private const int Outcome_Restart = 1;
        private const int Outcome_Random = 2;
        private const int Outcome_Stay = 3;

        private static HostRunControls _instance;
        private static bool _bypass;
        /// <summary>
        /// A value of -1 means no save level is being pinned. It is only non-negative while
        /// ReturnToLobby runs its ChangeLevel.
        /// </summary>
        private static int _keepSaveLevel = -1;
        // Set while a failed level's ChangeLevel is held back for the vote.
        internal static bool HoldingChange { get; private set; }

        private bool _voting;
        private double _deadline;
        private int _kind;
        private double _nextCallAt;
        private readonly Dictionary<int, int> _ballots = new Dictionary<int, int>();

        // The vote panel everyone sees.
        private bool _shown;
        private double _shownDeadline;
        private int _restartVotes, _randomVotes, _stayVotes, _voted, _players, _myVote;
        private int _shownKind;
        private string _caller = "";
        private string _shownCaller = "";
        private NativeHudPanel _panel;
        private TextMeshProUGUI _label;

        // True while a player-called vote is up: its number keys must not reach the
        // inventory.
        internal static bool CalledVoteShown => _instance != null && _instance._shown && _instance._shownKind == CalledVote;

        private void OnEnable()
        {
            _instance = this;
            PhotonNetwork.AddCallbackTarget(this);
        }

        private void OnDisable()
        {
            PhotonNetwork.RemoveCallbackTarget(this);
            ClosePanel();
        }

        /// <summary>
        /// In a room this is the shared Photon clock, so a deadline set by the host counts down
        /// alike on every client. Offline, local real time is used instead.
        /// </summary>
        private static double Now => PhotonNetwork.InRoom ? PhotonNetwork.Time : Time.realtimeSinceStartupAsDouble;
        private static bool Host => SemiFunc.IsMasterClientOrSingleplayer();

        // ---- the actions -----------------------------------------------

        internal static void RestartLevel()
        {
            if (!Host || RunManager.instance == null || !SemiFunc.RunIsLevel())
            {
                return;
            }

            Plugin.Log.LogInfo("[Run] Host restarts the level.");
            // The attempt's payout is rolled back before the change. A restart then starts from
            // the state before this attempt.
            Economy.CurrencyPayout.RollBackAttempt();
            Change(RunManager.ChangeLevelType.Normal);
        }

        internal static void RandomMap()
        {
            if (!Host || RunManager.instance == null)
            {
                return;
            }

            Plugin.Log.LogInfo("[Run] Moving to a random map.");
            if (SemiFunc.RunIsLevel())
            {
                // The rollback happens only when leaving a level. Moving on from a shop or lobby
                // has no attempt to undo.
                Economy.CurrencyPayout.RollBackAttempt();
            }
            Change(RunManager.ChangeLevelType.RunLevel);
        }

        internal static void ReturnToLobby()
        {
            if (!Host || RunManager.instance == null)
            {
                return;
            }

            // In the shop the run is saved here, before leaving for the lobby.
            try
            {
                if (SemiFunc.RunIsShop())
                {
                    SemiFunc.SaveFileSave();
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Run] Save before returning to the lobby failed: " + e.Message);
            }

            // Keep the save level where this host got: the StatSetSaveLevel patch
            // writes it back while the change runs.
            Plugin.Log.LogInfo("[Run] Host returns everyone to the lobby.");
            var rm = RunManager.instance;
            // With loadLevel set to the current saveLevel, the lobby trip neither advances nor
            // loses the run's progress. The KeepSaveLevel patch also pins any save-level write
            // made during the change.
            int level = rm.saveLevel;
            rm.loadLevel = level;
            _keepSaveLevel = level;
            try
            {
                Change(RunManager.ChangeLevelType.LobbyMenu);
            }
            finally
            {
                // The pin is cleared even if ChangeLevel throws. Otherwise every later
                // StatSetSaveLevel call would keep being overwritten.
                _keepSaveLevel = -1;
            }
        }

        private static void Change(RunManager.ChangeLevelType type)
        {
            // Our own transition, not the game ending the level: the fail-vote
            // patch lets it through.
            if (_instance != null && _instance._voting)
            {
                _instance._voting = false;
                _instance.BroadcastClose(Outcome_None);
            }
            _bypass = true;
            try
            {
                RunManager.instance.ChangeLevel(false, false, type);
            }
            finally
            {
                // The flag is reset in finally, so a throwing ChangeLevel cannot leave the
                // fail-vote hold disabled.
                _bypass = false;
            }
            MenuManager.instance?.PageCloseAll();
        }

        // ---- the vote ---------------------------------------------------

        private void StartVote(int kind, string caller)
        {
            _voting = true;
            _kind = kind;
            _caller = caller ?? "";
            // Ballots from an earlier vote never carry over, even when a failed-level vote
            // replaces a called one.
            _ballots.Clear();
            // The caller has to read the question before his own click counts as an answer.
            _deadline = Now + (kind == CalledVote ? CalledVoteSeconds : VoteSeconds);
            Plugin.Log.LogInfo(kind == CalledVote
                ? "[Run] " + _caller + " called a restart vote."
                : "[Run] Level failed: voting restart vs random map.");
            // The host's own panel opens through Broadcast as well. Host and clients therefore
            // draw from the same values.
            Broadcast();
        }

        // The player's ESC button (host included). A client sends his wish; the host
        // - master or, in singleplayer, us - decides and everyone sees the panel.
        internal static void CallRestartVote()
        {
            MenuManager.instance?.PageCloseAll();
            // A non-host client only sends its wish. The refusal toast, if any, comes back later
            // through OnEvent.
            if (PhotonNetwork.InRoom && !Host)
            {
                PhotonNetwork.RaiseEvent(CallVoteEventCode, 0,
                    new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient },
                    SendOptions.SendReliable);
                return;
            }
            // Offline there is no actor number, so 0 stands for the local player, matching the key
            // used in ReadInput.
            int actor = PhotonNetwork.InRoom ? PhotonNetwork.LocalPlayer.ActorNumber : 0;
            int reason = _instance != null ? _instance.TryCallVote(actor) : Refused_Off;
            if (reason != 0)
            {
                ShowRefusal(reason, _instance != null ? _instance.CooldownLeft : 0);
            }
        }

        /// <summary>
        /// Rounds up and never shows less than 1. For example, 0.2 s left is shown as "NEXT VOTE IN
        /// 1S" rather than 0.
        /// </summary>
        private int CooldownLeft => Mathf.Max(1, Mathf.CeilToInt((float)(_nextCallAt - Now)));

        // What the host answers when a player's wish arrives: 0 on its way, otherwise
        // why not. UI/wording lives on the caller's side.
        private int TryCallVote(int actor)
        {
            if (!ModConfig.PlayerRestartVoteEnabled.Value)
            {
                return Refused_Off;
            }
            bool inLevel;
            // RunIsLevel is guarded with try/catch. During a scene change it can throw, and that
            // is treated as not being in a level.
            try { inLevel = SemiFunc.RunIsLevel(); } catch { inLevel = false; }
            if (!inLevel)
            {
                return Refused_NotLevel;
            }
            if (_voting)
            {
                return Refused_Busy;
            }
            if (Now < _nextCallAt)
            {
                return Refused_Cooldown;
            }
            // The caller's own click does not count yet. Their ballot is cast from the panel like
            // everyone else's.
            StartVote(CalledVote, PlayerName(actor));
            return 0;
        }

        // Who to name in the panel; the local avatar's name is the fallback.
        private static string PlayerName(int actor)
        {
            string name = PhotonNetwork.InRoom
                ? PhotonNetwork.CurrentRoom.GetPlayer(actor)?.NickName
                : null;
            if (string.IsNullOrEmpty(name))
            {
                name = PlayerAvatar.instance != null ? SemiFunc.PlayerGetName(PlayerAvatar.instance) : "";
            }
            // Angle brackets are stripped and the name is cut to 24 characters. The name is drawn
            // in a rich-text label, so a tag in a nickname would restyle the panel. The receiving
            // side rejects callers longer than 32.
            name = (name ?? "").Replace("<", "").Replace(">", "");
            return name.Length > 24 ? name.Substring(0, 24) : name;
        }

        private static void ShowRefusal(int reason, int cooldown)
        {
            bool ru = GameLanguage.Russian;
            string text = reason switch
            {
                Refused_NotLevel => ru ? "ГОЛОСОВАНИЕ ЗА РЕСТАРТ — ТОЛЬКО НА УРОВНЕ" : "RESTART VOTES ARE FOR LEVELS ONLY",
                Refused_Busy => ru ? "ГОЛОСОВАНИЕ УЖЕ ИДЁТ" : "A VOTE IS ALREADY RUNNING",
                Refused_Cooldown => ru ? $"НОВОЕ ГОЛОСОВАНИЕ ЧЕРЕЗ {cooldown} С" : $"NEXT VOTE IN {cooldown}S",
                _ => ru ? "ХОСТ ОТКЛЮЧИЛ ГОЛОСОВАНИЕ ЗА РЕСТАРТ" : "THE HOST TURNED RESTART VOTES OFF",
            };
            HudNotify.Toast(text, HudStyle.Bad, 3f, "restart_vote");
        }

        private static void ShowOutcome(int outcome)
        {
            if (outcome == Outcome_None)
            {
                return;
            }
            bool ru = GameLanguage.Russian;
            string text = outcome switch
            {
                Outcome_Restart => ru ? "ГОЛОСОВАНИЕ: ПЕРЕЗАПУСК ЭТОЙ КАРТЫ" : "VOTE: RESTARTING THIS MAP",
                Outcome_Random => ru ? "ГОЛОСОВАНИЕ: СЛУЧАЙНАЯ КАРТА" : "VOTE: A RANDOM MAP",
                _ => ru ? "ГОЛОСОВАНИЕ: ИГРАЕМ ДАЛЬШЕ" : "VOTE: KEEP PLAYING",
            };
            // "Keep playing" is shown in the neutral info style; any map change is shown as a
            // title.
            HudNotify.Toast(text, outcome == Outcome_Stay ? HudStyle.Info : HudStyle.Title, 3f, "restart_vote");
        }

        private void Update()
        {
            if (_voting && Host)
            {
                // Only the host counts ballots and closes the vote. Clients only read keys and
                // draw what the host broadcast.
                HostTick();
            }
            // EscButtons.Watch runs here every frame because the ESC page can be opened at any
            // time. Its marker component keeps the build to once per page.
            ReadInput();
            DrawPanel();
            EscButtons.Watch();
        }

        private void HostTick()
        {
            // A player's vote only stands while he is still in the level: if the round
            // ended under him (everyone died, the host restarted it...) there is no
            // level for it to apply to anymore.
            if (_kind == CalledVote)
            {
                bool inLevel; try { inLevel = SemiFunc.RunIsLevel(); } catch { inLevel = false; }
                if (!inLevel)
                {
                    _voting = false;
                    // A called vote cut short by the level ending still starts the cooldown. That
                    // stops an immediate re-call in the next level.
                    _nextCallAt = Now + CallCooldown;
                    BroadcastClose(Outcome_None);
                    return;
                }
            }

            // The vote closes early once everyone in the room has voted; anyone who
            // has left stops counting.
            int total = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom.PlayerCount : 1;
            if (PhotonNetwork.InRoom)
            {
                // The keys are iterated over a copy because ballots are removed inside the loop.
                foreach (int actor in new List<int>(_ballots.Keys))
                {
                    if (PhotonNetwork.CurrentRoom.GetPlayer(actor) == null)
                    {
                        _ballots.Remove(actor);
                    }
                }
            }
            // The vote stays open until every player present has voted or the deadline passes,
            // whichever comes first.
            if (_ballots.Count < total && Now < _deadline)
            {
                return;
            }

            int restart = 0, random = 0;
            foreach (int v in _ballots.Values)
            {
                if (v == 1)
                {
                    restart++;
                }
                else if (v == 2)
                {
                    random++;
                }
            }
            _voting = false;

            if (_kind == CalledVote)
            {
                _nextCallAt = Now + CallCooldown;
                // More than half, asked by one player: a real majority, not just
                // someone who answered first. Undecided (an empty server, silence)
                // never restarts the level anyone is standing in.
                int outcome = (restart + random) * 2 > total
                    ? (random > restart ? Outcome_Random : Outcome_Restart)
                    : Outcome_Stay;
                // The log prints the outcome as its number: 1 restart, 2 random, 3 stay.
                Plugin.Log.LogInfo($"[Run] Restart vote: same map {restart}, random {random}, of {total} players -> {outcome}.");
                // The panel closes and the outcome toast shows before the level changes, while
                // everyone is still in this scene.
                BroadcastClose(outcome);
                if (outcome == Outcome_Random)
                {
                    RandomMap();
                }
                else if (outcome == Outcome_Restart)
                {
                    RestartLevel();
                }
                return;
            }

            // Level failed: a random map only if it has more votes; a tie or silence
            // restarts the level.
            BroadcastClose(Outcome_None);
            if (random > restart)
            {
                RandomMap();
            }
            else
            {
                RestartLevel();
            }
        }

        // A ballot from a player: stands as long as the vote does.
        private void Ballot(int actor, int vote)
        {
            // The stay ballot (3) is only valid in a called vote. A 3 sent during a failed-level
            // vote is ignored.
            int max = _kind == CalledVote ? 3 : 2;
            if (!_voting || vote < 1 || vote > max)
            {
                return;
            }
            // One ballot per actor, and a later key press replaces the earlier one. Each change is
            // broadcast at once.
            _ballots[actor] = vote;
            Broadcast();
        }

        private void ReadInput()
        {
            // Number keys are ignored while a text field has focus, such as chat.
            if (!_shown || !SemiFunc.NoTextInputsActive())
            {
                return;
            }
            int key = Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Keypad1)
                ? 1
                : Input.GetKeyDown(KeyCode.Alpha2) || Input.GetKeyDown(KeyCode.Keypad2)
                    ? 2
                    : _shownKind == CalledVote && (Input.GetKeyDown(KeyCode.Alpha3) || Input.GetKeyDown(KeyCode.Keypad3))
                        ? 3
                        : 0;
            if (key == 0)
            {
                return;
            }
            // The highlight is set locally right away. In a room, the count only moves when the
            // host's broadcast arrives.
            _myVote = key;
            if (PhotonNetwork.InRoom && !Host)
            {
                PhotonNetwork.RaiseEvent(BallotEventCode, key,
                    new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient },
                    SendOptions.SendReliable);
            }
            else
            {
                Ballot(PhotonNetwork.InRoom ? PhotonNetwork.LocalPlayer.ActorNumber : 0, key);
            }
        }

        private void Broadcast()
        {
            int restart = 0, random = 0, stay = 0;
            foreach (int v in _ballots.Values)
            {
                if (v == 1)
                {
                    restart++;
                }
                else if (v == 2)
                {
                    random++;
                }
                else if (v == 3)
                {
                    stay++;
                }
            }
            // The live tally carries the current room size, so a player who leaves lowers the
            // denominator shown on the panel.
            int players = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom.PlayerCount : 1;

            Apply(true, _deadline, restart, random, stay, _ballots.Count, players, _kind, _caller, Outcome_None);
            if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
            {
                PhotonNetwork.RaiseEvent(VoteStateEventCode,
                    new object[] { true, _deadline, restart, random, _ballots.Count, players, _kind, stay, _caller, Outcome_None },
                    new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                    SendOptions.SendReliable);
            }
        }

        private void BroadcastClose(int outcome)
        {
            Apply(false, 0, 0, 0, 0, 0, 0, _kind, "", outcome);
            if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
            {
                PhotonNetwork.RaiseEvent(VoteStateEventCode,
                    new object[] { false, 0.0, 0, 0, 0, 0, _kind, 0, "", outcome },
                    new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                    SendOptions.SendReliable);
            }
        }

        private void Apply(bool open, double deadline, int restart, int random, int stay, int voted, int players, int kind, string caller, int outcome)
        {
            // A fresh call resets whatever was clicked before.
            if (open && (!_shown || _shownKind != kind))
            {
                _myVote = 0;
            }
            _shown = open;
            _shownDeadline = deadline;
            _shownKind = kind;
            _shownCaller = caller ?? "";
            _restartVotes = restart;
            _randomVotes = random;
            _stayVotes = stay;
            _voted = voted;
            _players = players;
            if (!open)
            {
                ClosePanel();
                ShowOutcome(outcome);
            }
        }

        public void OnEvent(EventData ev)
        {
            if (ev.Code == BallotEventCode)
            {
                if (PhotonNetwork.IsMasterClient && ev.CustomData is int vote)
                {
                    Ballot(ev.Sender, vote);
                }
                return;
            }
            if (ev.Code == CallVoteEventCode)
            {
                if (PhotonNetwork.IsMasterClient)
                {
                    int reason = TryCallVote(ev.Sender);
                    if (reason != 0)
                    {
                        // Only the requesting client receives the refusal, with the seconds left
                        // for the cooldown message.
                        PhotonNetwork.RaiseEvent(CallVoteEventCode, new[] { reason, CooldownLeft },
                            new RaiseEventOptions { TargetActors = new[] { ev.Sender } },
                            SendOptions.SendReliable);
                    }
                }
                else if (PhotonNetwork.MasterClient != null && ev.Sender == PhotonNetwork.MasterClient.ActorNumber
                    && ev.CustomData is int[] refusal && refusal.Length == 2)
                {
                    ShowRefusal(refusal[0], Mathf.Clamp(refusal[1], 1, 600));
                }
                return;
            }
            // Vote state is accepted only from the current master client.
            if (ev.Code != VoteStateEventCode || PhotonNetwork.MasterClient == null || ev.Sender != PhotonNetwork.MasterClient.ActorNumber)
            {
                return;
            }
            if (ev.CustomData is object[] data && data.Length == 10
                && data[0] is bool open && data[1] is double deadline
                && data[2] is int restart && data[3] is int random && data[4] is int voted
                && data[5] is int players && data[6] is int kind && data[7] is int stay
                && data[8] is string caller && data[9] is int outcome
                && kind >= FailedVote && kind <= CalledVote && caller.Length <= 32 && outcome >= Outcome_None && outcome <= Outcome_Stay)
            {
                Apply(open, deadline,
                    Mathf.Clamp(restart, 0, 64), Mathf.Clamp(random, 0, 64), Mathf.Clamp(stay, 0, 64),
                    Mathf.Clamp(voted, 0, 64), Mathf.Clamp(players, 0, 64),
                    kind, caller.Replace("<", "").Replace(">", ""), outcome);
            }
        }

        // "[1] ПЕРЕЗАПУСТИТЬ УРОВЕНЬ  (2)" with the picked row in yellow.
        private void DrawPanel()
        {
            if (!_shown)
            {
                return;
            }
            if (_panel == null)
            {
                _panel = NativeHudPanel.Create("IHM_FailVote", new Vector2(460f, 150f),
                    new Vector2(0.5f, 0.62f), Vector2.zero);
                if (_panel != null)
                {
                    // The panel is drawn at sorting order 90 so it sits over the game's own HUD
                    // canvases.
                    _panel.GetComponent<Canvas>().sortingOrder = 90;
                }
                // The null check is repeated because the first test only guards the canvas setup.
                // If creation failed, the next frame tries again.
                if (_panel == null)
                {
                    return;
                }
                _label = _panel.Label("FailVote", 26f, TextAlignmentOptions.Center);
                _label.richText = true;
                _label.rectTransform.anchorMin = Vector2.zero;
                _label.rectTransform.anchorMax = Vector2.one;
                _label.rectTransform.offsetMin = new Vector2(10f, 6f);
                _label.rectTransform.offsetMax = new Vector2(-10f, -6f);
            }

            // The time left is floored at 0, so after the deadline the panel reads 0 until the
            // host closes the vote.
            float left = Mathf.Max(0f, (float)(_shownDeadline - Now));
            // The picked row starts with a yellow colour and a ">" marker. Each row closes its own
            // colour tag.
            string Pick(int option) => _myVote == option ? "<color=#ffd24d>>" : "<color=#ffffff>";
            bool ru = GameLanguage.Russian;

            if (_shownKind == CalledVote)
            {
                // Someone's call: the caller's name, the three choices and the tally.
                // More than half for a restart and the level is changed.
                string who = _shownCaller.Length > 0
                    ? _shownCaller.ToUpperInvariant()
                    : (ru ? "ИГРОК" : "A PLAYER");
                _label.text = ru
                    ? $"<color=#ffd24d>{who}</color> ПРЕДЛАГАЕТ РЕСТАРТ  {left:0} с\n"
                        + $"{Pick(1)}[1] ЭТА ЖЕ КАРТА  ({_restartVotes})</color>\n"
                        + $"{Pick(2)}[2] СЛУЧАЙНАЯ КАРТА  ({_randomVotes})</color>\n"
                        + $"{Pick(3)}[3] ИГРАТЬ ДАЛЬШЕ  ({_stayVotes})</color>\n"
                        + $"<size=70%>ПРОГОЛОСОВАЛИ {_voted}/{_players} · НУЖНО БОЛЬШЕ ПОЛОВИНЫ ЗА РЕСТАРТ</size>"
                    : $"<color=#ffd24d>{who}</color> WANTS A RESTART  {left:0}s\n"
                        + $"{Pick(1)}[1] SAME MAP  ({_restartVotes})</color>\n"
                        + $"{Pick(2)}[2] RANDOM MAP  ({_randomVotes})</color>\n"
                        + $"{Pick(3)}[3] KEEP PLAYING  ({_stayVotes})</color>\n"
                        + $"<size=70%>{_voted}/{_players} VOTED · A RESTART NEEDS MORE THAN HALF</size>";
                _panel.Fit();
                return;
            }

            _label.text = ru
                ? $"<color=#ff5a4d>УРОВЕНЬ ПРОВАЛЕН</color>  ГОЛОСОВАНИЕ  {left:0} с\n"
                    + $"{Pick(1)}[1] ПЕРЕЗАПУСТИТЬ УРОВЕНЬ  ({_restartVotes})</color>\n"
                    + $"{Pick(2)}[2] СЛУЧАЙНАЯ КАРТА  ({_randomVotes})</color>\n"
                    + $"<size=70%>ПРОГОЛОСОВАЛИ {_voted}/{_players}</size>"
                : $"<color=#ff5a4d>LEVEL FAILED</color>  VOTE  {left:0}s\n"
                    + $"{Pick(1)}[1] RESTART LEVEL  ({_restartVotes})</color>\n"
                    + $"{Pick(2)}[2] RANDOM MAP  ({_randomVotes})</color>\n"
                    + $"<size=70%>{_voted}/{_players} VOTED</size>";
            _panel.Fit();
        }

        private void ClosePanel()
        {
            if (_panel != null)
            {
                Destroy(_panel.gameObject);
            }
            _panel = null;
            _label = null;
        }

        // ---- patches -----------------------------------------------------

        // While the host returns to the lobby, the save level stays where it was.
        [HarmonyPatch(typeof(SemiFunc), "StatSetSaveLevel")]
        private static class KeepSaveLevel
        {
            [HarmonyPrefix]
            private static void Prefix(ref int value)
            {
                // A negative value means no lobby return is running, and the game's value passes
                // through unchanged.
                if (_keepSaveLevel < 0)
                {
                    return;
                }
                value = _keepSaveLevel;
                if (RunManager.instance != null)
                {
                    // RunManager.saveLevel is also set, so the game's field and the written stat
                    // agree.
                    RunManager.instance.saveLevel = _keepSaveLevel;
                }
            }
        }

        // A failed level does not change right away: the host holds it and starts
        // the restart-or-random-map vote instead.
        [HarmonyPatch(typeof(RunManager), "ChangeLevel")]
        private static class FailedLevel
        {
            [HarmonyPrefix]
            [HarmonyPriority(Priority.High)]
            private static bool Prefix(bool _completedLevel, bool _levelFailed)
            {
                // HoldingChange is reset on every call. It is only true after a failed level has
                // been caught, until the next ChangeLevel call.
                HoldingChange = false;
                if (_bypass || !_levelFailed || _completedLevel || !ModConfig.FailVoteEnabled.Value || _instance == null || !Host)
                {
                    return true;
                }
                bool inLevel;
                try { inLevel = SemiFunc.RunIsLevel(); } catch { inLevel = false; }
                if (!inLevel)
                {
                    return true;
                }
                // A repeated fail call while the fail vote runs keeps the same vote and its
                // deadline. A called vote in progress is replaced by the fail vote.
                if (!_instance._voting || _instance._kind != FailedVote)
                {
                    _instance.StartVote(FailedVote, "");
                }
                HoldingChange = true;
                // Returning false skips the game's ChangeLevel. The vote later calls ChangeLevel
                // again through Change with _bypass set.
                return false;
            }
        }

        // While a player-called vote is up, the number keys are ballots, not
        // inventory slots.
        [HarmonyPatch(typeof(SemiFunc), "InputDown")]
        private static class VoteKeysNotInventory
        {
            [HarmonyPrefix]
            private static bool Prefix(InputKey key, ref bool __result)
            {
                // Only slots 1 to 3 are blocked, and only while a called vote is on screen. The
                // failed-level vote leaves the inventory keys alone.
                bool voteKey = key == InputKey.Inventory1 || key == InputKey.Inventory2 || key == InputKey.Inventory3;
                if (!voteKey || !CalledVoteShown)
                {
                    return true;
                }
                __result = false;
                return false;
            }
        }

        // ---- ESC buttons -------------------------------------------------
        // Built once per opened ESC page (a marker component on the page stops a
        // second build). Every row is a copy of the native QUIT button with its own
        // label, placed in free rows above QUIT or, failing that, around it.
        private static class EscButtons
        {
            private static bool _loggedSkip;
            private static bool _reported;

            internal static void Watch()
            {
                var page = MenuPageEsc.instance;
                if (page == null || !page.isActiveAndEnabled || page.GetComponent<EscButtonsAdded>() != null)
                {
                    return;
                }
                // The marker is added before building, so a build that throws is not retried every
                // frame on the same page.
                page.gameObject.AddComponent<EscButtonsAdded>();
                try
                {
                    Build(page);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[Esc] Host buttons failed: " + e.Message);
                }
            }

            private static void Build(MenuPageEsc page)
            {
                bool inLevel = false, inRun = false;
                try
                {
                    inLevel = SemiFunc.RunIsLevel();
                    inRun = inLevel || SemiFunc.RunIsShop() || SemiFunc.RunIsLobby();
                }
                catch
                {
                }
                // These row options are read when the page is built. A host change while the page
                // is open does not rebuild the rows.
                bool host = ModConfig.HostRunControlsEnabled.Value && HostRunControls.Host;
                bool upgrades = ModConfig.PlayerUpgradesEnabled.Value;
                bool call = inLevel && SemiFunc.IsMultiplayer() && ModConfig.PlayerRestartVoteEnabled.Value;
                // With no row to add, no QUIT to copy, or no run, the page is left untouched.
                if ((!host && !upgrades && !call) || page.quitButton == null || !inRun)
                {
                    // One line, so a bug report always says why.
                    if (!_loggedSkip)
                    {
                        Plugin.Log.LogInfo($"[Esc] No mod buttons: enabled={ModConfig.HostRunControlsEnabled.Value}, host={HostRunControls.Host}, "
                            + $"quit={(page.quitButton != null ? page.quitButton.name : "none")}, inRun={inRun}.");
                    }
                    // The skip is logged once per session, not once per page.
                    _loggedSkip = true;
                    return;
                }

                MenuButton quit = page.quitButton;
                var actions = new List<(string Text, Action Act, bool Confirm)>();
                bool ru = GameLanguage.Russian;
                if (upgrades)
                {
                    actions.Add((ru ? "ДЕРЕВО НАВЫКОВ" : "SKILL TREE", OpenSkillTree, false));
                }
                if (call)
                {
                    actions.Add((ru ? "ГОЛОСОВАТЬ ЗА РЕСТАРТ" : "VOTE TO RESTART", HostRunControls.CallRestartVote, true));
                }
                if (host && inLevel)
                {
                    actions.Add((ru ? "ПЕРЕЗАПУСК УРОВНЯ" : "RESTART LEVEL", HostRunControls.RestartLevel, true));
                }
                if (host)
                {
                    actions.Add((ru ? "ВЕРНУТЬСЯ В ЛОББИ" : "RETURN TO LOBBY", HostRunControls.ReturnToLobby, true));
                }

                // The native vertical step between the ESC buttons.
                float step = Step(quit);
                // A LayoutGroup on the parent places the rows by itself.
                Transform root = quit.transform.parent;
                bool grouped = root != null && root.GetComponent<UI.LayoutGroup>() != null;
                Vector3 basePos = quit.transform.localPosition;
                int added = 0;
                // All rows share ONE free slot set: weighing them one at a time would
                // stack them all into the same gap, one button over the next.
                List<float> freeRows = grouped ? null : FreeRows(page, quit, step, actions.Count);
                // No room: lift the native buttons above QUIT one row at a time until
                // the free slots are enough, and undo the lift if they never are.
                int shifts = 0;
                List<MenuButton> upper = null;
                if (freeRows == null && !grouped)
                {
                    upper = ButtonsAbove(page, quit, step);
                    // The lift is capped at one row per new button. The loop stops early if no
                    // native button sits above QUIT.
                    while (freeRows == null && shifts < actions.Count && upper.Count > 0)
                    {
                        shifts++;
                        foreach (MenuButton b in upper)
                        {
                            Move(b, b.transform.localPosition + new Vector3(0f, step, 0f));
                        }
                        freeRows = FreeRows(page, quit, step, actions.Count, topDown: true);
                    }
                    if (freeRows == null && shifts > 0)
                    {
                        foreach (MenuButton b in upper)
                        {
                            // The lift is undone in one step of step*shifts, which returns the
                            // buttons to their original rows.
                            Move(b, b.transform.localPosition - new Vector3(0f, step * shifts, 0f));
                        }
                        shifts = 0;
                    }
                }
                if (freeRows != null)
                {
                    for (int k = 0; k < actions.Count; k++)
                    {
                        // The actions are placed in reverse, so the first action lands in the
                        // highest slot. Example: with slots [y+s, y+2s] and actions [SKILL TREE,
                        // VOTE], VOTE goes to y+s and SKILL TREE to y+2s.
                        var (text, act, confirm) = actions[actions.Count - 1 - k];
                        GameObject go = Add(quit, text, act, confirm);
                        if (go == null)
                        {
                            continue;
                        }
                        Move(go.GetComponent<MenuButton>(), new Vector3(basePos.x, freeRows[k], basePos.z));
                        added++;
                    }
                    page.StartCoroutine(Report(page, added, grouped, step));
                    return;
                }
                // Fallback: into the layout group, or in QUIT's place with QUIT pushed
                // down below them and the buttons above lifted.
                foreach (var (text, act, confirm) in actions)
                {
                    GameObject go = Add(quit, text, act, confirm);
                    if (go == null)
                    {
                        continue;
                    }
                    if (grouped)
                    {
                        // Each copy is inserted at QUIT's sibling index, which keeps QUIT last and
                        // the rows in list order above it.
                        go.transform.SetSiblingIndex(quit.transform.GetSiblingIndex());
                    }
                    else
                    {
                        // The first row takes QUIT's own place, and the next rows go one step
                        // lower each.
                        Move(go.GetComponent<MenuButton>(), basePos - new Vector3(0f, step * added, 0f));
                    }
                    added++;
                }
                if (added > 0 && !grouped)
                {
                    Move(quit, basePos - new Vector3(0f, step * added, 0f));
                    // The buttons above are lifted by the same number of rows, so the stack grows
                    // both up and down around the new rows.
                    foreach (MenuButton b in upper ?? ButtonsAbove(page, quit, step))
                    {
                        Move(b, b.transform.localPosition + new Vector3(0f, step * added, 0f));
                    }
                }
                page.StartCoroutine(Report(page, added, grouped, step));
            }

            // Keeps MenuButton.originalButtonPosition in sync: it is the home the
            // highlight tweens return to, so moving rows without it makes a button
            // jump back on the first hover.
            private static void Move(MenuButton button, Vector3 local)
            {
                if (button == null)
                {
                    return;
                }
                button.transform.localPosition = local;
                button.originalButtonPosition = local;
            }

            // A native button: not one of ours, and named like the game's own.
            private static bool IsNative(MenuButton button)
                => button.GetComponent<EscButtonLabel>() == null
                    && button.name.StartsWith("Menu Button", StringComparison.Ordinal);

            // The native buttons stacked above QUIT in the same parent.
            private static List<MenuButton> ButtonsAbove(MenuPageEsc page, MenuButton quit, float step)
            {
                var result = new List<MenuButton>();
                Transform parent = quit.transform.parent;
                if (parent == null)
                {
                    return result;
                }
                foreach (MenuButton other in page.GetComponentsInChildren<MenuButton>(true))
                {
                    if (other == quit || other.transform.parent != parent || !IsNative(other))
                    {
                        continue;
                    }
                    float dx = Mathf.Abs(other.transform.localPosition.x - quit.transform.localPosition.x);
                    // A button counts as above QUIT only if it sits within three steps sideways
                    // and more than half a step higher.
                    if (dx > step * 3f || other.transform.localPosition.y <= quit.transform.localPosition.y + step * 0.5f)
                    {
                        continue;
                    }
                    result.Add(other);
                }
                return result;
            }

            // Free slots between QUIT and the nearest native button above it that no
            // button covers. Null when there are fewer than needed. topDown takes the
            // topmost of them, otherwise the ones nearest QUIT.
            private static List<float> FreeRows(MenuPageEsc page, MenuButton quit, float step, int needed, bool topDown = false)
            {
                Transform parent = quit.transform.parent;
                if (parent == null || step <= 1f)
                {
                    return null;
                }
                float quitY = quit.transform.localPosition.y;
                float quitX = quit.transform.localPosition.x;
                var occupied = new List<float>();
                float nextNative = float.PositiveInfinity;
                foreach (MenuButton other in page.GetComponentsInChildren<MenuButton>(false))
                {
                    if (other == quit || other.GetComponent<EscButtonLabel>() != null)
                    {
                        continue;
                    }
                    // The position is converted into QUIT's parent space. Buttons under other
                    // parents are then compared in the same coordinates.
                    Vector3 p = parent.InverseTransformPoint(other.transform.position);
                    if (Mathf.Abs(p.x - quitX) > step * 3f)
                    {
                        continue;
                    }
                    occupied.Add(p.y); // every button counts, native or not
                    if (other.transform.parent == parent && IsNative(other) && p.y > quitY + step * 0.5f)
                    {
                        nextNative = Mathf.Min(nextNative, p.y);
                    }
                }
                if (float.IsPositiveInfinity(nextNative))
                {
                    return null;
                }
                var free = new List<float>();
                // The slots start one step above QUIT and stop half a step below the nearest
                // native button. A slot within half a step of any button is taken.
                for (float slot = quitY + step; slot < nextNative - step * 0.5f; slot += step)
                {
                    bool taken = false;
                    foreach (float y in occupied)
                    {
                        if (Mathf.Abs(y - slot) < step * 0.5f)
                        {
                            taken = true;
                            break;
                        }
                    }
                    if (!taken)
                    {
                        free.Add(slot);
                    }
                }
                if (free.Count < needed)
                {
                    return null;
                }
                if (topDown)
                {
                    // With topDown, this takes the highest `needed` slots and keeps them in
                    // ascending order.
                    free.Reverse();
                    free = free.GetRange(0, needed);
                    free.Reverse();
                }
                else
                {
                    free = free.GetRange(0, needed);
                }
                return free;
            }

            // Half a second in, logs every button on the page once, to check the
            // layout in a bug report.
            private static IEnumerator Report(MenuPageEsc page, int added, bool laidOut, float step)
            {
                // Real time is used because the ESC menu can run with the game's time scale
                // paused.
                yield return new WaitForSecondsRealtime(0.5f);
                if (_reported || page == null)
                {
                    yield break;
                }
                // This runs once per session, not once per page.
                _reported = true;
                var rows = new List<string>();
                foreach (MenuButton b in page.GetComponentsInChildren<MenuButton>(true))
                {
                    TextMeshProUGUI t = b.buttonText;
                    rows.Add($"{b.name} '{(t != null ? t.text : "?")}' pos={b.transform.position} "
                        + $"active={b.gameObject.activeInHierarchy} text={(t != null && t.isActiveAndEnabled)} alpha={(t != null ? t.alpha : 0f):0.##}");
                }
                Plugin.Log.LogInfo($"[Esc] Host buttons added={added} layoutGroup={laidOut} step={step:0.#}: " + string.Join(" | ", rows));
            }

            // The game's own vertical step between the native ESC buttons: measured
            // between the nearest pair, not assumed.
            private static float Step(MenuButton quit)
            {
                float step = float.MaxValue;
                foreach (MenuButton other in quit.transform.parent.GetComponentsInChildren<MenuButton>(true))
                {
                    if (other == quit || other.transform.parent != quit.transform.parent)
                    {
                        continue;
                    }
                    float d = Mathf.Abs(other.transform.localPosition.y - quit.transform.localPosition.y);
                    // Gaps of 4 units or less are ignored, so overlapping copies of the same row
                    // are never taken as the step. With no neighbour at all, 32 is used.
                    if (d > 4f && d < step)
                    {
                        step = d;
                    }
                }
                return step < float.MaxValue ? step : 32f;
            }

            // ESC > SKILL TREE. The menu is closed before opening, so the two modal
            // screens never stack.
            private static void OpenSkillTree()
            {
                if (MenuManager.instance != null)
                {
                    MenuManager.instance.PageCloseAll();
                }
                Skills.SkillTreeScreen.Open();
            }

            // A copy of the native button under the same parent: it inherits the
            // look, the hover highlight and the click sound; only the label and the
            // action are ours.
            private static GameObject Add(MenuButton template, string text, Action action, bool confirm)
            {
                GameObject go = UnityEngine.Object.Instantiate(template.gameObject, template.transform.parent);
                go.name = "IHM " + text;

                // The copy also carries localization hooks that would set the label
                // back to QUIT's text: they go.
                foreach (MonoBehaviour hook in go.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    // Any component whose type name contains "Localize" is removed at once.
                    // Otherwise it would reset the label to QUIT's text first.
                    if (hook != null && hook.GetType().Name.IndexOf("Localize", StringComparison.Ordinal) >= 0)
                    {
                        UnityEngine.Object.DestroyImmediate(hook);
                    }
                }

                MenuButton button = go.GetComponent<MenuButton>();
                if (button == null)
                {
                    Plugin.Log.LogWarning("[Esc] Quit button has no MenuButton; host buttons skipped.");
                    UnityEngine.Object.Destroy(go);
                    return null;
                }
                // The prefab carries the help pop-up; an action row is no tooltip zone.
                foreach (MenuButtonPopUp popup in go.GetComponentsInChildren<MenuButtonPopUp>(true))
                {
                    // The pop-ups are removed with DestroyImmediate, so none of them is still
                    // alive for the frame the button appears.
                    UnityEngine.Object.DestroyImmediate(popup);
                }
                // The label's rect, alignment and size stay the button's; only the
                // string is ours.
                go.AddComponent<EscButtonLabel>().Text = text;
                button.buttonTextString = text;
                if (button.buttonText != null)
                {
                    button.buttonText.text = text;
                }
                try
                {
                    // ResizeToText is best effort. A failure leaves the button at QUIT's size.
                    button.ResizeToText();
                }
                catch
                {
                }

                UI.Button ui = go.GetComponent<UI.Button>() ?? go.GetComponentInChildren<UI.Button>(true);
                if (ui == null)
                {
                    Plugin.Log.LogWarning("[Esc] Quit button has no Button; host buttons skipped.");
                    UnityEngine.Object.Destroy(go);
                    return null;
                }
                // New, not RemoveAllListeners(): that misses persistent calls, which
                // are how QUIT's actions are defined.
                ui.onClick = new UI.Button.ButtonClickedEvent();
                EscButtonLabel label = go.GetComponent<EscButtonLabel>();
                ui.onClick.AddListener(() =>
                {
                    // Anything that ends a run takes two clicks: the first arms the
                    // label for three seconds, the second acts.
                    if (confirm && Time.unscaledTime > label.ArmedUntil)
                    {
                        label.ArmedUntil = Time.unscaledTime + 3f;
                        return;
                    }
                    action();
                });
                return go;
            }
        }
    }
}
