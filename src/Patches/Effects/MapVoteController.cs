/*
 * Runs the lobby map vote as a per-frame component over the shared static MapVoteState. Update
 * drops the session when the feature is off or the run is not in the lobby. On the host it rolls a
 * session if none exists, or else advances the countdown and resends the candidates. Every peer
 * then reads numpad input. LateUpdate draws the panel from the same state and also accepts row
 * clicks and the hide toggle. Votes from keys and clicks both go through CastLocalVote, which
 * records the ballot locally before broadcasting it.
 */
using System.Reflection;
using System.Collections.Generic;
using HarmonyLib;
using IncreaseHardMod.Localization;
using IncreaseHardMod.Networking;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IncreaseHardMod.Patches.Effects;

/// <summary>
/// Next-map vote in the lobby. The host rolls the candidates, runs the countdown and
/// rebroadcasts the session state every second; it closes the vote when time runs out
/// or every player has voted. Every peer handles its own input and draws the panel.
/// </summary>
internal sealed class MapVoteController : MonoBehaviour
{
    /// <summary>
    /// Seconds between full-state resends from the host; a close is sent at once, without waiting
    /// for this interval.
    /// </summary>
    private const float RebroadcastInterval = 1f;
    private float _rebroadcastTimer;
    /// <summary>
    /// Read by reflection; if the field does not exist, the lookup yields null and no level is
    /// excluded from the roll.
    /// </summary>
    private static readonly FieldInfo PreviousRunLevelField =
        AccessTools.Field(typeof(RunManager), "previousRunLevel");
    /// <summary>
    /// Time.time when the host rolled the session; the remaining time is recomputed from it each
    /// frame rather than counted down.
    /// </summary>
    private float _voteStartTime;
    // Mixed into each session id so two rolls close together still get distinct ids.
    private int _sessionCounter;

    private void Update()
    {
        // With the vote disabled, any leftover session is dropped.
        if (!ModConfig.MapVoteEnabled.Value)
        {
            if (MapVoteState.Active) MapVoteState.Clear();
            return;
        }

        // Voting only happens in the lobby; outside it the session is dropped.
        if (!SafeRunIsLobby()) { if (MapVoteState.Active) MapVoteState.Clear(); return; }

        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            // If rolling fails because no levels are available, Active stays false and the roll is
            // retried on the next frame.
            if (!MapVoteState.Active) RollNewSession();
            else
            {
                bool justClosed;
                UpdateHostCountdown(out justClosed);

                // Re-sent periodically so clients recover from lost packets.
                _rebroadcastTimer -= Time.deltaTime;
                // justClosed forces an immediate send, so clients learn the locked winner without
                // waiting up to a second.
                if (justClosed || _rebroadcastTimer <= 0f)
                {
                    _rebroadcastTimer = RebroadcastInterval;
                    ModNetwork.Instance?.BroadcastMapVoteCandidates(
                        MapVoteState.SessionId, MapVoteState.Names, MapVoteState.RemainingSeconds,
                        MapVoteState.Closed, MapVoteState.LockedWinner);
                }
            }
        }

        // Runs on the host and on clients alike; the host votes through the same local-ballot path
        // as everyone else.
        HandleVoteInput();
    }

    // Host-side countdown; closes the vote when time is up or every player has voted.
    private void UpdateHostCountdown(out bool justClosed)
    {
        justClosed = false;

        if (MapVoteState.Closed)
        {
            MapVoteState.RemainingSeconds = 0f;
            return;
        }

        // The config value is read again each frame, for example 30 configured seconds with 12.4
        // elapsed gives 17.6 remaining, clamped so it never goes below 0.
        float remaining = Mathf.Max(
            0f,
            ModConfig.MapVoteSeconds.Value - (Time.time - _voteStartTime));
        MapVoteState.RemainingSeconds = remaining;

        // Outside a Photon room the count is 1, so a single local ballot closes the vote early.
        int playerCount = PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
            ? PhotonNetwork.CurrentRoom.PlayerCount
            : 1;
        // Ballots hold one entry per actor number, so changing a vote replaces the entry and does
        // not count twice toward the total.
        bool allBallots = playerCount > 0
                          && MapVoteState.Ballots.Count >= playerCount;

        if (remaining <= 0f || allBallots)
        {
            MapVoteState.Closed = true;
            MapVoteState.RemainingSeconds = 0f;
            // The winner is picked once here, including any random tie-break, so every peer shows
            // the same result; it is -1 when nobody voted.
            MapVoteState.LockedWinner = MapVoteState.WinningIndex();
            justClosed = true;
        }
    }

    private void RollNewSession()
    {
        var rm = RunManager.instance;
        if (rm == null || rm.levels == null || rm.levels.Count == 0) return;

        // The upper bound of 6 also keeps the slots within Keypad1 to Keypad6 in HandleVoteInput.
        int choices = Mathf.Clamp(ModConfig.MapVoteChoices.Value, 2, 6);

        var previous = PreviousRunLevelField?.GetValue(rm) as Level;

        var pool = new List<Level>();
        foreach (var lvl in rm.levels)
        {
            if (lvl == null) continue;
            // Reference comparison, so only the exact previous Level asset is skipped.
            if (lvl == previous) continue;
            pool.Add(lvl);
        }
        if (pool.Count == 0)
        {
            // Fall back to every level if excluding the previous one leaves nothing.
            foreach (var lvl in rm.levels)
                if (lvl != null) pool.Add(lvl);
        }
        if (pool.Count == 0) return;

        // Fisher-Yates shuffle, then ship bare asset names.
        for (int i = pool.Count - 1; i > 0; i--)
        {
            // Random.Range with ints excludes its upper bound, so i + 1 lets an element stay in
            // place.
            int j = Random.Range(0, i + 1);
            (pool[i], pool[j]) = (pool[j], pool[i]);
        }
        int count = Mathf.Min(choices, pool.Count);
        var names = new string[count];
        for (int i = 0; i < count; i++) names[i] = pool[i].name;

        // For example, with 3 levels completed the first term is 768; the counter and TickCount
        // are XORed into it so that ids from later rolls usually differ.
        int sessionId = (RunManager.instance.levelsCompleted << 8) ^ ++_sessionCounter
                   ^ System.Environment.TickCount;
        // The duration is at least 1 second, so a zero or negative setting still starts a live
        // session.
        float seconds = Mathf.Max(1f, ModConfig.MapVoteSeconds.Value);
        MapVoteState.StartSession(sessionId, names, seconds);
        _voteStartTime = Time.time;
        _rebroadcastTimer = RebroadcastInterval;

        // Clients that miss this first packet catch up on the next periodic resend from Update.
        ModNetwork.Instance?.BroadcastMapVoteCandidates(
            sessionId, names, seconds, closed: false, lockedWinner: -1);
    }

    private void HandleVoteInput()
    {
        // The numpad keys are left to the inventory while it is taking input.
        if (InventoryInputActive()) return;

        // Once closed, further key presses are ignored, so the locked winner cannot change.
        if (!MapVoteState.Active || MapVoteState.Closed) return;
        if (!SafeNoTextInputs()) return;

        // NUMPAD 1..N casts a vote for the matching slot.
        int slots = MapVoteState.Names.Length;
        for (int i = 0; i < slots; i++)
        {
            // Keypad1 through Keypad6 are consecutive KeyCode values, so adding the slot index
            // selects the matching key.
            if (Input.GetKeyDown((KeyCode)((int)KeyCode.Keypad1 + i)))
            {
                CastLocalVote(i);
                // Returns after the first key found, so at most one vote is cast per frame.
                return;
            }
        }
    }

    private static void CastLocalVote(int choiceIndex)
    {
        if (!MapVoteState.Active || MapVoteState.Closed) return;
        if (choiceIndex < 0 || choiceIndex >= MapVoteState.Names.Length) return;

        // Actor 0 is used outside a room, which is also the key LateUpdate looks up to highlight
        // the local choice.
        int actor = LocalActor();
        string name = LocalName();
        // The ballot is applied locally first, so the panel updates at once; peers whose state is
        // closed or on another session drop the broadcast.
        MapVoteState.ReceiveBallot(MapVoteState.SessionId, actor, choiceIndex, name);

        ModNetwork.Instance?.BroadcastMapVoteBallot(
            MapVoteState.SessionId, actor, choiceIndex, name);
    }

    private NativeHudPanel _surface;
    private readonly List<TextMeshProUGUI> _rows = new();
    private readonly List<Image> _backgrounds = new();
    private TextMeshProUGUI _title;
    private TextMeshProUGUI _hint;
    /// <summary>
    /// Starts at -1, the same value MapVoteState uses for no session, so the first real session
    /// always counts as new.
    /// </summary>
    private int _hudSession = -1;
    private bool _hudHidden;

    private void LateUpdate()
    {
        if (!ModConfig.MapVoteEnabled.Value || !MapVoteState.Active)
        {
            if (_surface != null) _surface.gameObject.SetActive(false);
            return;
        }

        // Each new session shows the panel again, even if it was hidden during the previous one.
        if (_hudSession != MapVoteState.SessionId)
        {
            _hudSession = MapVoteState.SessionId;
            _hudHidden = false;
        }

        if (SafeNoTextInputs() && !InventoryInputActive() &&
            Input.GetKeyDown(ModConfig.MapVoteHudKey.Value))
            _hudHidden = !_hudHidden;

        if (_hudHidden)
        {
            if (_surface != null) _surface.gameObject.SetActive(false);
            return;
        }

        // The panel is created lazily; if creation returns null, it is attempted again next frame.
        if (_surface == null)
        {
            _surface = NativeHudPanel.Create("IHM_MapVote", new Vector2(520f, 240f),
                new Vector2(0.5f, 1f), new Vector2(0f, -250f), 0f);
            if (_surface == null) return;

            _rows.Clear();
            _backgrounds.Clear();

            _title = _surface.Label("Title", 26f, TextAlignmentOptions.Center);
            _title.color = new Color(1f, 0.9f, 0.5f);

            _hint = _surface.Label("Hint", 18f, TextAlignmentOptions.Center);
            _hint.color = new Color(0.85f, 0.85f, 0.85f);
        }

        _surface.gameObject.SetActive(true);

        int slots = MapVoteState.Names.Length;
        int localChoice = MapVoteState.Ballots.TryGetValue(LocalActor(), out var ballot)
            ? ballot.Key : -1;
        bool closed = MapVoteState.Closed;
        int lockedWinner = MapVoteState.LockedWinner;
        bool ru = GameLanguage.Russian;

        _title.text = closed
            ? (ru ? "ГОЛОСОВАНИЕ ЗАКРЫТО" : "VOTE CLOSED")
            : (ru
                ? $"СЛЕДУЮЩАЯ КАРТА   ({Mathf.CeilToInt(MapVoteState.RemainingSeconds)} с)"
                : $"NEXT MAP   ({Mathf.CeilToInt(MapVoteState.RemainingSeconds)}s)");
        Place(_title.rectTransform, 8f, 4f, 504f, 34f);

        for (int i = 0; i < slots; i++)
        {
            // Rows are only ever appended, one per new slot index, and are reused across sessions;
            // extra rows are hidden below instead of destroyed.
            if (i == _rows.Count)
            {
                var bg = new GameObject("Choice", typeof(RectTransform), typeof(Image))
                    .GetComponent<Image>();
                bg.transform.SetParent(_surface.Panel, false);
                bg.raycastTarget = false;
                _backgrounds.Add(bg);
                var txt = _surface.Label("ChoiceText", 22f, TextAlignmentOptions.Center);
                txt.richText = false;
                _rows.Add(txt);
            }
            _rows[i].gameObject.SetActive(true);
            _backgrounds[i].gameObject.SetActive(true);

            bool won = closed && i == lockedWinner;
            // The background stays transparent; state is shown only by text color: green for the
            // locked winner, blue for the local vote, white otherwise.
            _backgrounds[i].color = Color.clear;
            _rows[i].color = won ? new Color(0.5f, 1f, 0.5f)
                           : i == localChoice ? new Color(0.5f, 0.85f, 1f)
                           : Color.white;

            int votes = MapVoteState.VotesFor(i);
            _rows[i].text = ru
                ? $"[{i + 1}] {DisplayName(i)}   /   {votes} {Quests.QuestText.Plural(votes, "голос", "голоса", "голосов")}"
                : $"[{i + 1}] {DisplayName(i)}   /   {votes} vote{(votes == 1 ? "" : "s")}";

            // Rows are stacked 34 units apart below the title, for example slot 2 starts 42 + 68 =
            // 110 units from the top.
            Place(_backgrounds[i].rectTransform, 8f, 42f + i * 34f, 504f, 32f);
            Place(_rows[i].rectTransform, 8f, 42f + i * 34f, 504f, 32f);

            // Clicking a row casts a vote for it.
            if (!closed && SafeNoTextInputs() && !InventoryInputActive() &&
                Input.GetMouseButtonDown(0) &&
                RectTransformUtility.RectangleContainsScreenPoint(
                    _rows[i].rectTransform, Input.mousePosition, null))
                CastLocalVote(i);
        }

        for (int i = slots; i < _rows.Count; i++)
        {
            _rows[i].gameObject.SetActive(false);
            _backgrounds[i].gameObject.SetActive(false);
        }

        _hint.text = closed
            ? (lockedWinner >= 0
                ? (ru ? "Карта выбрана. Она загрузится после отъезда грузовика." : "Winner locked / loads on truck departure")
                : (ru ? "Никто не проголосовал. Карта будет выбрана случайно." : "No votes / random map"))
            : (ru ? $"Нажмите NUMPAD 1–{slots} или щёлкните по варианту" : $"NUMPAD 1-{slots} or click / inventory keys are reserved");
        _hint.text += $"\n{ModConfig.MapVoteHudKey.Value}  {(ru ? "СКРЫТЬ / ПОКАЗАТЬ" : "HIDE / SHOW")}";
        // With 3 slots the hint starts at 48 + 102 = 150 and the panel is 106 + 102 = 208 tall,
        // which leaves room for the hint's two lines.
        Place(_hint.rectTransform, 8f, 48f + slots * 34f, 504f, 52f);

        _surface.Panel.sizeDelta = new Vector2(520f, 106f + slots * 34f);
        _surface.Panel.anchoredPosition = new Vector2(0f, -250f);
        _surface.Fit();
    }

    private static void Place(RectTransform rt, float x, float y, float width, float height)
    {
        // Pivot and anchors at the top-left corner make x and y offsets from the panel's top-left,
        // with y negated so it grows downward.
        rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
        rt.anchoredPosition = new Vector2(x, -y);
        rt.sizeDelta = new Vector2(width, height);
    }

    private void OnDestroy()
    {
        // The panel is a separate object, so it is destroyed along with this component.
        if (_surface != null) Destroy(_surface.gameObject);
    }

    private static string DisplayName(int i)
    {
        // Levels runs parallel to Names; an entry is null when that name did not match a loaded
        // level.
        var lvl = i >= 0 && i < MapVoteState.Levels.Length ? MapVoteState.Levels[i] : null;
        if (lvl != null && !string.IsNullOrEmpty(lvl.NarrativeName)) return lvl.NarrativeName;

        string raw = i < MapVoteState.Names.Length ? MapVoteState.Names[i] : "Map";
        // Without a narrative name, prefixes are stripped from the asset name, for example "Level
        // - Arena" becomes "Arena".
        return raw.Replace("Level - ", "").Replace("Level ", "").Trim();
    }

    private static int LocalActor() =>
        PhotonNetwork.InRoom && PhotonNetwork.LocalPlayer != null
            ? PhotonNetwork.LocalPlayer.ActorNumber
            : 0;

    private static string LocalName()
    {
        if (PhotonNetwork.InRoom && PhotonNetwork.LocalPlayer != null &&
            !string.IsNullOrEmpty(PhotonNetwork.LocalPlayer.NickName))
            return PhotonNetwork.LocalPlayer.NickName;
        return "You";
    }

    // Guarded wrappers: an exception from the game query only affects the current frame.
    private static bool SafeRunIsLobby()
    {
        // A failure counts as not in the lobby, which drops the current session.
        try { return SemiFunc.RunIsLobby(); } catch { return false; }
    }

    private static bool SafeNoTextInputs()
    {
        // A failure counts as no text field in use, so voting input stays enabled.
        try { return SemiFunc.NoTextInputsActive(); } catch { return true; }
    }

    private static bool InventoryInputActive()
    {
        // A failure counts as the inventory taking input, which blocks vote keys and clicks for
        // that frame.
        try { return Upgrades.InventorySlotsUpgrade.InventoryInputActive(); }
        catch { return true; }
    }
}
