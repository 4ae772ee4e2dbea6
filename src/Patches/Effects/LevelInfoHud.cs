/*
 * Shows a per-client overlay in the top-right corner during a generated level. It holds a
 * countdown for the timed-level modifier and the active modifier and economy-event names, and
 * while the map is open it shows their colored descriptions and map info, each with keyboard
 * paging. LateUpdate drives each frame: it checks readiness, syncs state through RefreshState,
 * builds parallel name, description and color lists, lays labels out with PositionMods and pages
 * them in RenderDetails. The host owns the modifier selection; a remote client asks for it with a
 * request id over Photon event 197, and HandleStateEvent records requests on the host and accepts
 * matching replies on the client. A static instance links that static handler to the component's
 * state, and labels are created lazily on the game's HUD canvas and rebuilt when the canvas
 * changes.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using HarmonyLib;
using IncreaseHardMod.Economy;
using IncreaseHardMod.Localization;
using IncreaseHardMod.Modifiers;
using IncreaseHardMod.Monsters;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IncreaseHardMod.Patches.Effects
{
    // Lists the run's active modifiers and economy events below the Quota/Haul
    // panels, with their descriptions while the map is open.
    // ModConfig.LevelInfoEnabled hides the list; ModConfig.LevelInfoToggleKey
    // hides it for this client only.
    internal sealed class LevelInfoHud : MonoBehaviour
    {
        /// <summary>
        /// Timer text turns from TimerColor to TimerWarn once 30 seconds or less remain.
        /// </summary>
        private static readonly Color TimerColor = Color.white;
        private static readonly Color TimerWarn = new Color(1f, 0.3f, 0.3f);
        /// <summary>
        /// Default color of the mod-name, description and page-hint labels; the color tags written
        /// by AddModifier override it per entry.
        /// </summary>
        private static readonly Color ModColor = new Color(1f, 0.62f, 0.08f);
        /// <summary>
        /// Multiplies the upgrades header's on-screen font size when the mod-name label is created,
        /// before the canvas-height clamp in EnsureLabels.
        /// </summary>
        private const float ModNameScale = 0.55f;
        private TextMeshProUGUI _timerLabel;
        private TextMeshProUGUI _modsLabel;
        private TextMeshProUGUI _mapLabel;
        private TextMeshProUGUI _descriptionLabel;
        /// <summary>
        /// Flipped by the toggle key; it hides the modifier list and timer on this client only and
        /// is never sent over the network.
        /// </summary>
        private bool _suppressed;
        /// <summary>
        /// Map and details page numbers are 1-based; RenderDetails wraps them within the page
        /// count, and HideAll, RefreshState and a freshly opened map reset them to 1.
        /// </summary>
        private int _mapPage = 1;
        private TextMeshProUGUI _detailsPageLabel;
        /// <summary>
        /// Map-open state of the previous frame, so RenderDetails can detect the frame the map
        /// opens and restart paging.
        /// </summary>
        private bool _tabWasOpen;
        private int _detailsPage = 1;
        /// <summary>
        /// _parts, _effectDescriptions and _effectColors are filled in step: every entry adds one
        /// item to each, so index i refers to the same modifier in all three.
        /// </summary>
        private readonly List<string> _parts = new List<string>();
        /// <summary>
        /// Colored description blocks rebuilt by RenderDetails each frame from the non-empty
        /// entries of _effectDescriptions.
        /// </summary>
        private readonly List<string> _descriptions = new List<string>();
        private readonly List<string> _effectDescriptions = new List<string>();
        private readonly List<string> _effectColors = new List<string>();
        /// <summary>
        /// Scratch buffer for the four world-space corners computed in Bounds, reused so each call
        /// avoids an allocation.
        /// </summary>
        private readonly Vector3[] _corners = new Vector3[4];
        /// <summary>
        /// Set by PositionMods once a layout exists for this frame; RenderDetails does nothing
        /// without it.
        /// </summary>
        private bool _layoutReady;
        /// <summary>
        /// _generation, _owner and _room identify the level, host and room a snapshot belongs to;
        /// RefreshState discards the snapshot when any of them changes.
        /// </summary>
        private LevelGenerator _generation;
        private string _owner;
        private Room _room;

        /// <summary>
        /// Id of this client's pending request, 32 hex digits in Guid "N" format, or null before
        /// the first request of a level.
        /// </summary>
        private string _request;
        /// <summary>
        /// Host's modifier selection as stored by HandleStateEvent; null until a matching reply
        /// arrives.
        /// </summary>
        private LevelModifiers _snapshotModifiers;
        /// <summary>
        /// Economy and shop event ids from the host: 0 means none, otherwise id n selects All[n -
        /// 1].
        /// </summary>
        private int _snapshotEconomy;
        private int _snapshotShop;
        /// <summary>
        /// Unscaled time when the current generation was first seen, the start of the 2.5 second
        /// window in SnapshotGraceOver.
        /// </summary>
        private float _generationAt;
        /// <summary>
        /// Client retry schedule: a request at most every 3 seconds and no more than 10 per level.
        /// </summary>
        private float _nextRequestAt;
        private int _requestsSent;

        /// <summary>
        /// Set by LateUpdate and RefreshState so the static HandleStateEvent can reach the
        /// component's state; OnDestroy clears it only while it still points to this component.
        /// </summary>
        private static LevelInfoHud _instance;
        /// <summary>
        /// Room in which _readers was collected; a different room empties the table.
        /// </summary>
        private Room _readersRoom;
        /// <summary>
        /// Host-side table keyed by Photon actor number: the client's request id, the level key it
        /// asked about, and the signature of the last state sent to it, null until a first reply.
        /// </summary>
        private readonly Dictionary<int, (string Request, string Level, string Signature)> _readers =
            new Dictionary<int, (string, string, string)>();
        // Level for which hidden text was already logged.
        private string _reportedFor;

        /// <summary>
        /// Photon custom event code used in both directions; a request carries 2 items and a reply
        /// 5, which is how HandleStateEvent tells them apart.
        /// </summary>
        internal const byte StateEventCode = 197;

        /// <summary>
        /// True only while a run level is loaded and not restarting, is not the menu level, is
        /// fully generated as the current level, is in the Main or Load game state, has no active
        /// loading screen, and the HUD canvas is active; every check must pass before any label
        /// shows.
        /// </summary>
        internal static bool GameplayReady
        {
            get
            {
                return RunManager.instance != null
                    && RunManager.instance.levelCurrent != null
                    && !RunManager.instance.restarting
                    && !SafeMenuLevel()
                    && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated
                    && LevelGenerator.Instance.Level == RunManager.instance.levelCurrent
                    && GameDirector.instance != null
                    && (GameDirector.instance.currentState == GameDirector.gameState.Main
                        || GameDirector.instance.currentState == GameDirector.gameState.Load)
                    && (LoadingUI.instance == null || !LoadingUI.instance.gameObject.activeInHierarchy)
                    && HUDCanvas.instance != null && HUDCanvas.instance.gameObject.activeInHierarchy;
            }
        }
        /// <summary>
        /// An open menu page hides every label even while gameplay is ready.
        /// </summary>
        internal static bool MenuOpen => MenuManager.instance != null && MenuManager.instance.currentMenuPage != null;

        /// <summary>
        /// True while the map tool or the map is active, or the spectator map HUD is showing; the
        /// description block, map info and page hints appear only then, and the mod-name list is
        /// turned off in their place.
        /// </summary>
        internal static bool TabOpen
        {
            get
            {
                return (MapToolController.instance != null && MapToolController.instance.Active)
                    || (Map.Instance != null && Map.Instance.Active)
                    || SpectatorMapHud.Showing;
            }
        }
        /// <summary>
        /// The _layout fields copy values PositionMods computed so ReportHiddenOnce can write them
        /// to the log; nothing else reads them.
        /// </summary>
        private Rect _layoutArea;
        private Rect _layoutQuota;
        private Rect _layoutHeading;
        private Rect _layoutNumber;
        private bool _layoutQuotaVisible;
        private bool _layoutHaulVisible;
        private bool _layoutLevelBelow;
        private float _layoutTop;
        private float _layoutBottom;
        private float _layoutAvailable;
        /// <summary>
        /// Level key for which the no-descriptions message was logged, so it is written once per
        /// level.
        /// </summary>
        private string _emptyReportedFor;

        // On the client keep hiding until the selection and descriptions arrive from the host.
        internal static bool InfoReady
        {
            get
            {
                // The master client's own selection is authoritative from the moment the
                // level is actually generated; remote clients wait for the host's snapshot,
                // or for a grace window when the host genuinely sent nothing (no modifiers,
                // no special economy event, no black market).
                return GameplayReady
                    && (SemiFunc.IsMasterClientOrSingleplayer()
                        || (_instance != null && (_instance.SnapshotReady || _instance.SnapshotGraceOver)));
            }
        }

        /// <summary>
        /// True 2.5 unscaled seconds after RefreshState first saw the current generator; a new
        /// generation restarts the window.
        /// </summary>
        private bool SnapshotGraceOver => _generation == LevelGenerator.Instance
            && Time.unscaledTime - _generationAt > 2.5f;

        /// <summary>
        /// Level name joined with the completed-level count, so a level at levelsCompleted 3 gives
        /// its name followed by "|3" and differs from the same level at another point in the run.
        /// </summary>
        private static string LevelKey => RunManager.instance.levelCurrent.name + "|"
            + RunManager.instance.levelsCompleted;

        /// <summary>
        /// Room name plus the master client's actor number, or "local" offline; a host migration
        /// changes it and so invalidates the snapshot.
        /// </summary>
        private static string OwnerKey => PhotonNetwork.InRoom
            ? PhotonNetwork.CurrentRoom.Name + "|" + PhotonNetwork.MasterClient?.ActorNumber
            : "local";

        /// <summary>
        /// A snapshot counts only if a request is pending, a reply was stored, and the generator,
        /// host and room are still the ones it was requested for.
        /// </summary>
        private bool SnapshotReady => _request != null && _snapshotModifiers != null
            && _generation == LevelGenerator.Instance && _owner == OwnerKey
            && _room == PhotonNetwork.CurrentRoom;

        /// <summary>
        /// Display names in the order the list shows them; BuildParts walks this table, so a
        /// modifier type absent from it is never listed, and NameOf falls back to the enum name.
        /// </summary>
        internal static readonly (ModifierType Mod, string Name)[] Names =
        {
            (ModifierType.FragileLoot, "Fragile Loot"), (ModifierType.HeavyLoot, "Heavy Loot"),
            (ModifierType.LightLoot, "Light Loot"), (ModifierType.ProtectedLoot, "Protected Loot"),
            (ModifierType.DangerousLoot, "Dangerous Loot"), (ModifierType.ExtraSmallCart, "Extra Small Cart"),
            (ModifierType.ExtraBigCart, "Extra Big Cart"), (ModifierType.ExtraSouls, "Extra Souls"),
            (ModifierType.SpreadUpgrades, "Spread Upgrades"), (ModifierType.NoMap, "No Map"),
            (ModifierType.ReducedPlayerHp, "Reduced HP"), (ModifierType.AutoRevive, "Auto-Revive"),
            (ModifierType.MoneyLossOnDeath, "Money Loss on Death"), (ModifierType.LevelTimer, "Timed Level"),
            (ModifierType.ChangeVoices, "Changed Voices"), (ModifierType.MoreGachaCubes, "More Gacha Cubes"),
            (ModifierType.SoulsExplodeHarder, "Souls Explode Harder"), (ModifierType.BiggerSoulDrops, "Bigger Soul Drops"),
            (ModifierType.MonstersPitTanky, "Pit-Tanky Monsters"), (ModifierType.LightMonsters, "Light Monsters"),
            (ModifierType.HeavyMonsters, "Heavy Monsters"), (ModifierType.MysteryBoxes, "Mystery Boxes"),
            (ModifierType.SilentNight, "Silent Night"), (ModifierType.LoudFacility, "Loud Facility"),
            (ModifierType.GreasedWheels, "Greased Wheels"), (ModifierType.ShortMemory, "Short Memory"),
            (ModifierType.ThornyMonsters, "Thorny Monsters"),
        };

        // The host remembers each client's request; a client takes the host's
        // reply only if it answers its pending request for the current level.
        internal static void HandleStateEvent(EventData ev)
        {
            // Both directions must carry a 32-character request id and a level key of at most 256
            // characters; anything else is dropped before either branch.
            if (_instance == null || !PhotonNetwork.InRoom || !(ev.CustomData is object[] data) || data.Length < 2
                || !(data[0] is string request) || request.Length != 32
                || !(data[1] is string level) || level.Length > 256)
                return;
            // Host branch: only a 2-item request is accepted, and the reader is stored with a null
            // signature so the next RefreshState answers it.
            if (PhotonNetwork.IsMasterClient)
            {
                if (data.Length != 2)
                    return;
                if (_instance._readersRoom != PhotonNetwork.CurrentRoom)
                {
                    _instance._readers.Clear();
                    _instance._readersRoom = PhotonNetwork.CurrentRoom;
                }
                _instance._readers[ev.Sender] = (request, level, null);
                return;
            }
            // The client accepts only a 5-item reply from the current master answering its pending
            // request for the current level key, generator, host and room, so a late reply from a
            // previous level or host is ignored.
            if (PhotonNetwork.MasterClient == null || ev.Sender != PhotonNetwork.MasterClient.ActorNumber
                || data.Length != 5 || RunManager.instance == null || RunManager.instance.restarting
                || request != _instance._request || level != LevelKey
                || _instance._generation != LevelGenerator.Instance
                || _instance._owner != OwnerKey || _instance._room != PhotonNetwork.CurrentRoom)
                return;
            // The first four modifier items must be ints before Deserialize runs; ids may equal
            // All.Count because they are 1-based, e.g. with 5 events id 5 selects All[4].
            if (!(data[2] is object[] modifiers) || modifiers.Length < 4 || !(modifiers[0] is int)
                || !(modifiers[1] is int) || !(modifiers[2] is int) || !(modifiers[3] is int)
                || !(data[3] is int eventId) || eventId < 0 || eventId > EconomyEvents.All.Count
                || !(data[4] is int shopId) || shopId < 0 || shopId > ShopEconomy.All.Count)
                return;
            // Storing the modifiers makes SnapshotReady true, which stops further requests in
            // RefreshState.
            _instance._snapshotModifiers = LevelModifiers.Deserialize(modifiers);
            _instance._snapshotEconomy = eventId;
            _instance._snapshotShop = shopId;
        }

        /// <summary>
        /// Called each ready frame. It first drops the snapshot when the level, host or room
        /// changed, then acts as host by pushing state to recorded readers whose copy is stale, or
        /// as client by re-requesting the host's state until a snapshot arrives.
        /// </summary>
        private void RefreshState()
        {
            _instance = this;
            // A new generator, host or room resets the snapshot, request id, retry counters and
            // paging, and _generationAt restarts the grace window.
            if (_generation != LevelGenerator.Instance || _owner != OwnerKey || _room != PhotonNetwork.CurrentRoom)
            {
                _generation = LevelGenerator.Instance;
                _owner = OwnerKey;
                _room = PhotonNetwork.CurrentRoom;
                _request = null;
                _snapshotModifiers = null;
                _snapshotEconomy = _snapshotShop = 0;
                _generationAt = Time.unscaledTime;
                _nextRequestAt = 0f;
                _requestsSent = 0;
                _mapPage = 1;
                _detailsPage = 1;
            }
            // Offline, or after a room change, the reader table belongs to no current room and is
            // emptied.
            if (!PhotonNetwork.InRoom || _readersRoom != PhotonNetwork.CurrentRoom)
            {
                _readers.Clear();
                _readersRoom = PhotonNetwork.CurrentRoom;
            }
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                // With no recorded readers the host has nothing to send.
                if (_readers.Count == 0)
                    return;
                string location = LevelKey;
                // Ids are 0 when there is no current event, and also outside a level for the
                // economy event or outside the shop for the shop event.
                int economyId = SafeRunIsLevel() ? IncreaseHardMod.Economy.EconomyEvents.Current?.Id ?? 0 : 0;
                int shopId = SemiFunc.RunIsShop() ? IncreaseHardMod.Economy.ShopEconomy.Current?.Id ?? 0 : 0;
                // The signature changes whenever the level, ModifierManager.Revision or either
                // event id changes, which resends state to readers already served.
                string signature = location + "|" + ModifierManager.Revision + "|" + economyId + "|" + shopId;
                // Keys are copied because the loop removes and reassigns entries.
                foreach (int actor in new List<int>(_readers.Keys))
                {
                    // Readers who left the room are dropped.
                    if (PhotonNetwork.CurrentRoom.GetPlayer(actor) == null)
                    {
                        _readers.Remove(actor);
                        continue;
                    }
                    var reader = _readers[actor];
                    // A reader that asked about another level key waits for its own new request;
                    // one already holding this signature is up to date.
                    if (reader.Level != location || reader.Signature == signature)
                        continue;
                    // Sent reliably to that actor alone, echoing its request id so the client can
                    // match the reply.
                    RaiseEventOptions options = new RaiseEventOptions { TargetActors = new[] { actor } };
                    object[] payload = { reader.Request, location,
                        ModifierManager.Current.Serialize(), economyId, shopId };
                    PhotonNetwork.RaiseEvent(StateEventCode, payload, options, SendOptions.SendReliable);
                    _readers[actor] = (reader.Request, location, signature);
                }
            }
            else if (!SnapshotReady && PhotonNetwork.MasterClient != null && Time.unscaledTime >= _nextRequestAt
                && _requestsSent < 10)
            {
                // A client never serves readers, so its table stays empty.
                _readers.Clear();
                // A fresh id identifies the current waiting period; a reply to a request
                // from an earlier level is therefore ignored.
                _request ??= Guid.NewGuid().ToString("N");
                PhotonNetwork.RaiseEvent(StateEventCode, new object[] { _request, LevelKey },
                    new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
                // E.g. a first request at time 10 retries at 13, 16 and so on; after the tenth
                // none are sent, and InfoReady relies on the grace window while
                // ModifierManager.Current is shown.
                _nextRequestAt = Time.unscaledTime + 3f;
                if (++_requestsSent == 10)
                {
                    Plugin.Log.LogWarning("[LevelInfo] Host sent no HUD state after 10 requests (" + LevelKey
                        + "); showing the modifiers synced at level start.");
                }
            }
        }
        /// <summary>
        /// Logs once per level key when the map is open in a level but no description was built,
        /// with the flags that decide whether entries exist.
        /// </summary>
        private void ReportEmptyOnce(bool showModifiers)
        {
            if (!TabOpen || !SafeRunIsLevel() || _descriptions.Count > 0)
                return;
            string key = LevelKey;
            if (_emptyReportedFor == key)
                return;
            _emptyReportedFor = key;
            bool master = SemiFunc.IsMasterClientOrSingleplayer();
            var mods = ModifierManager.Current;
            Plugin.Log.LogInfo("[LevelInfo] Tab open with no modifier descriptions (" + key
                + "): host=" + master + ", levelInfo=" + ModConfig.LevelInfoEnabled.Value
                + ", hiddenByKey=" + _suppressed + ", show=" + showModifiers
                + ", synced=" + (mods != null && mods.IsSpecial)
                + ", snapshot=" + (SnapshotReady ? (_snapshotModifiers != null && _snapshotModifiers.IsSpecial).ToString() : "none")
                + ", economy=" + (IncreaseHardMod.Economy.EconomyEvents.Current?.Name ?? "none")
                + ", entries=" + _effectDescriptions.Count + ".");
        }
        /// <summary>
        /// Logs once per level key when text that should be visible ended up with its label
        /// disabled by the layout, together with the measured layout rectangles.
        /// </summary>
        private void ReportHiddenOnce(string mapInfo)
        {
            if (_modsLabel == null || _mapLabel == null)
                return;
            bool modsVisible = !TabOpen && !string.IsNullOrEmpty(_modsLabel.text);
            bool detailsVisible = TabOpen && _descriptions.Count > 0;
            // Details that should show but whose label is off are counted as hidden mods text so
            // the check below logs them.
            if (detailsVisible && !_descriptionLabel.enabled)
                modsVisible = true;
            bool mapVisible = TabOpen && SafeRunIsLevel()
                && !string.IsNullOrEmpty(mapInfo);
            // Nothing is logged when every label that should be visible is enabled.
            if ((!modsVisible || _modsLabel.enabled) && (!mapVisible || _mapLabel.enabled))
                return;
            string key = LevelKey;
            if (_reportedFor == key)
                return;
            _reportedFor = key;
            Plugin.Log.LogWarning($"[LevelInfo] Text hidden by layout (mods={modsVisible}/{_modsLabel.enabled}, "
                + $"details={detailsVisible}/{_descriptionLabel.enabled}, map={mapVisible}/{_mapLabel.enabled}, "
                + $"font={_modsLabel.fontSize:0}/{_modsLabel.fontSizeMin:0}): canvas={_layoutArea}, quota={_layoutQuota}, "
                + $"quotaVisible={_layoutQuotaVisible}, haulVisible={_layoutHaulVisible}, level={_layoutHeading}/{_layoutNumber}, "
                + $"levelBelow={_layoutLevelBelow}, top={_layoutTop:0}, bottom={_layoutBottom:0}, available={_layoutAvailable:0}.");
        }

        /// <summary>
        /// Runs after the frame's Update calls; the steps go readiness, state sync, label creation,
        /// content, layout, paging, then diagnostics, and each later step reads what the earlier
        /// ones set.
        /// </summary>
        private void LateUpdate()
        {
            _instance = this;
            // Outside a running level nothing is shown.
            if (!GameplayReady)
            {
                // Leaving gameplay restarts map paging; readers are kept while still in a room so
                // the host can answer after the next level generates.
                _mapPage = 1;
                if (!PhotonNetwork.InRoom)
                    _readers.Clear();
                HideAll();
                return;
            }
            RefreshState();
            // Clients stay hidden until InfoReady holds, and any open menu page hides everything.
            if (!InfoReady || MenuOpen)
            {
                HideAll();
                return;
            }

            // Ignore the key while a chat or other text input is active.
            if (SemiFunc.NoTextInputsActive() && Input.GetKeyDown(ModConfig.LevelInfoToggleKey.Value))
                _suppressed = !_suppressed;
            // The config switch and the local toggle must both allow the list; the map info is not
            // gated by them.
            bool showModifiers = ModConfig.LevelInfoEnabled.Value && !_suppressed;
            string mapInfo = IncreaseHardMod.Upgrades.MapUpgrade.HudInfo;

            // The frame is skipped while no HUD canvas or stats text exists to copy fonts from.
            if (!EnsureLabels())
                return;

            bool master = SemiFunc.IsMasterClientOrSingleplayer();
            // Only remote clients use a snapshot; the host and single player read
            // ModifierManager.Current, and a client without a snapshot falls back to it too.
            bool snapshotReady = !master && SnapshotReady;
            LevelModifiers mods = master || !snapshotReady ? ModifierManager.Current : _snapshotModifiers;

            if (showModifiers && mods.Has(ModifierType.LevelTimer) && LevelTimerController.Running)
            {
                // E.g. remaining 125.4 gives minutes 2 and seconds 5, shown as "2:05".
                float remaining = Mathf.Max(0f, LevelTimerController.Remaining);
                int minutes = (int)(remaining / 60f), seconds = (int)(remaining % 60f);
                _timerLabel.text = $"{minutes}:{seconds:00}";
                _timerLabel.color = remaining <= 30f ? TimerWarn : TimerColor;
                _timerLabel.enabled = true;
            }
            else
                _timerLabel.enabled = false;

            // Economy events count only in a level and shop events only in the shop; on a client
            // the host's snapshot ids replace the local ones.
            bool anySpecial = SafeRunIsLevel() && mods != null && mods.IsSpecial;
            EconomyEvent economyEvent = SafeRunIsLevel()
                ? (master || !snapshotReady ? IncreaseHardMod.Economy.EconomyEvents.Current
                    : _snapshotEconomy > 0 ? IncreaseHardMod.Economy.EconomyEvents.All[_snapshotEconomy - 1] : null)
                : null;
            bool shop = false;
            // A failing RunIsShop call is treated as not in the shop.
            try { shop = SemiFunc.RunIsShop(); } catch { /* run manager unavailable */ }
            ShopEconomyEvent shopEvent = shop
                ? (master || !snapshotReady ? IncreaseHardMod.Economy.ShopEconomy.Current
                    : _snapshotShop > 0 ? IncreaseHardMod.Economy.ShopEconomy.All[_snapshotShop - 1] : null)
                : null;
            // The black-market entry depends only on this client's config, not on the host's
            // snapshot.
            bool blackMarket = shop && ModConfig.BlackMarketEnabled.Value;
            if (showModifiers && (anySpecial || economyEvent != null || shopEvent != null || blackMarket))
            {
                // The lists are cleared first so each frame rebuilds the entries from scratch and
                // all three keep the same length.
                _parts.Clear();
                _effectDescriptions.Clear();
                _effectColors.Clear();
                if (anySpecial)
                    BuildParts(mods);
                if (economyEvent != null)
                    AddModifier(economyEvent.Name, economyEvent.Description, economyEvent.Tier);
                if (shopEvent != null)
                    AddModifier(shopEvent.Name, shopEvent.Description, shopEvent.Tier);
                if (blackMarket)
                {
                    // Shows the configured key in brackets with an empty description, so the entry
                    // appears by name only and RenderDetails skips it in the details.
                    _parts.Add($"[{ModConfig.BlackMarketKey.Value}] {(GameLanguage.Russian ? "Чёрный рынок" : "Black Market")}");
                    _effectDescriptions.Add("");
                    _effectColors.Add("FFFFFF");
                }
                _modsLabel.text = string.Join("\n", _parts);
                // Descriptions are filled later by RenderDetails, and only while the map is open.
                _descriptionLabel.text = "";
            }
            else
            {
                _parts.Clear();
                _effectDescriptions.Clear();
                _effectColors.Clear();
                _modsLabel.text = "";
                _descriptionLabel.text = "";
            }

            // PositionMods sets each label's box and enabled state; paging and details below
            // depend on the sizes it sets.
            PositionMods(mapInfo);

            if (_modsLabel != null && _modsLabel.enabled)
            {
                // With Page overflow and a forced mesh update, textInfo.pageCount gives how many
                // pages the names take in the box just set; End steps forward and wraps, e.g. page
                // 3 of 3 goes to 1.
                _modsLabel.overflowMode = TextOverflowModes.Page;
                _modsLabel.ForceMeshUpdate();
                int modsPages = Mathf.Max(1, _modsLabel.textInfo.pageCount);
                if (TabOpen && SemiFunc.NoTextInputsActive() && Input.GetKeyDown(KeyCode.End))
                    _modsLabel.pageToDisplay = _modsLabel.pageToDisplay % modsPages + 1;
            }
            RenderDetails();
            ReportHiddenOnce(mapInfo);
            ReportEmptyOnce(showModifiers);
        }

        /// <summary>
        /// Creates the five labels on the current HUD canvas when needed and returns false when
        /// they cannot exist yet, which makes LateUpdate skip the frame.
        /// </summary>
        private bool EnsureLabels()
        {
            if (HUDCanvas.instance == null)
                return false;
            // The timer label's parent stands for all labels: if it is still the current canvas,
            // everything is reused.
            if (_timerLabel != null && _modsLabel != null && _mapLabel != null && _descriptionLabel != null
                && _detailsPageLabel != null && _timerLabel.transform.parent == HUDCanvas.instance.transform)
                return true;

            // A level can regenerate HUDCanvas.
            if (_timerLabel != null && _timerLabel.transform.parent != HUDCanvas.instance.transform)
            {
                // All labels are destroyed together and recreated below on the new canvas.
                foreach (TextMeshProUGUI label in new[] { _timerLabel, _modsLabel, _mapLabel, _descriptionLabel, _detailsPageLabel })
                    if (label != null) Destroy(label.gameObject);
                _timerLabel = _modsLabel = _mapLabel = _descriptionLabel = null;
                _detailsPageLabel = null;
            }

            // Every label copies its font and material from the stats text; without it nothing is
            // built.
            TextMeshProUGUI template = FindTemplate();
            if (template == null)
                return false;
            if (_timerLabel == null)
                _timerLabel = CreateLabel("IHM_LevelTimer", template, TimerColor,
                    TextAlignmentOptions.Top, new Vector2(0.5f, 1f), new Vector2(0f, -10f), 820f);
            if (_modsLabel == null)
            {
                // Size the mod names from the game's upgrades header when it exists.
                TextMeshProUGUI statsHeader = StatsUI.instance != null ? StatsUI.instance.upgradesHeader : null;
                TextMeshProUGUI modTemplate = statsHeader != null ? statsHeader : template;
                _modsLabel = CreateLabel("IHM_LevelMods", modTemplate, ModColor,
                    TextAlignmentOptions.TopRight, new Vector2(1f, 1f), Vector2.zero, 300f);
                // The header size is corrected by OnScreenScale and scaled by ModNameScale, then
                // clamped between 2% and 3.4% of the canvas height, e.g. 21.6 to about 36.7 on a
                // 1080-unit canvas.
                _modsLabel.fontSize = modTemplate.fontSize * OnScreenScale(modTemplate) * ModNameScale;
                float modCanvasHeight = HUDCanvas.instance.rect.rect.height;
                if (modCanvasHeight > 1f)
                    _modsLabel.fontSize = Mathf.Clamp(_modsLabel.fontSize, modCanvasHeight * 0.02f, modCanvasHeight * 0.034f);
                ConfigureModifierLabel(_modsLabel);
            }
            if (_descriptionLabel == null)
            {
                _descriptionLabel = CreateLabel("IHM_LevelModDescriptions", template, ModColor,
                    TextAlignmentOptions.TopRight, new Vector2(1f, 1f), Vector2.zero, 300f);
                // Descriptions, map info and page hints use half the template's size.
                _descriptionLabel.fontSize *= 0.5f;
                ConfigureModifierLabel(_descriptionLabel);
                _detailsPage = 1;
            }
            if (_mapLabel == null)
            {
                _mapLabel = CreateLabel("IHM_MapSuite", template, Color.white,
                    TextAlignmentOptions.TopRight, new Vector2(1f, 1f), Vector2.zero, 300f);
                _mapLabel.fontSize *= 0.5f;
                ConfigureModifierLabel(_mapLabel);
                _mapLabel.fontStyle = template.fontStyle;
                // Map info pages instead of ending in an ellipsis, and RenderDetails uses its page
                // count.
                _mapLabel.overflowMode = TextOverflowModes.Page;
            }

            if (_detailsPageLabel == null)
            {
                _detailsPageLabel = CreateLabel("IHM_DetailsPage", template, ModColor,
                    TextAlignmentOptions.TopRight, new Vector2(1f, 1f), Vector2.zero, 300f);
                _detailsPageLabel.fontSize *= 0.5f;
                // Page hints wrap but keep rich text off and the template's style.
                _detailsPageLabel.textWrappingMode = TextWrappingModes.Normal;
            }
            return true;
        }

        /// <summary>
        /// Works only while the map is open and a layout exists: it pages the map info, builds the
        /// colored description blocks, shrinks the description box to leave room for page hints
        /// below it, and pages the descriptions.
        /// </summary>
        private void RenderDetails()
        {
            _descriptionLabel.enabled = _detailsPageLabel.enabled = false;
            bool tabOpen = TabOpen;
            // Paging restarts on the first frame the map is open and whenever it is closed.
            if (!tabOpen || !_tabWasOpen)
            {
                _detailsPage = 1;
                _mapPage = 1;
            }
            _tabWasOpen = tabOpen;
            if (!tabOpen || !_layoutReady)
                return;
            int mapPages = _mapLabel.enabled
                ? Mathf.Max(1, _mapLabel.textInfo.pageCount)
                : 1;
            if (SemiFunc.NoTextInputsActive())
            {
                // Period moves forward and Comma back, wrapping: with 3 pages, forward from 3
                // gives 3 % 3 + 1 = 1 and back from 1 gives (1 + 3 - 2) % 3 + 1 = 3.
                if (Input.GetKeyDown(KeyCode.Period))
                    _mapPage = _mapPage % mapPages + 1;
                if (Input.GetKeyDown(KeyCode.Comma))
                    _mapPage = (_mapPage + mapPages - 2) % mapPages + 1;
            }
            // Clamping keeps the page valid when the page count shrank since the last frame.
            _mapPage = Mathf.Clamp(_mapPage, 1, mapPages);
            _mapLabel.pageToDisplay = _mapPage;

            _descriptions.Clear();
            // Indices of _effectDescriptions and _effectColors match, so each block keeps its
            // entry's color; empty descriptions are skipped.
            for (int i = 0; i < _effectDescriptions.Count; i++)
                if (!string.IsNullOrEmpty(_effectDescriptions[i]))
                    _descriptions.Add("<color=#" + _effectColors[i] + ">" + _effectDescriptions[i] + "</color>");
            _descriptionLabel.text = string.Join("\n\n", _descriptions);
            _descriptionLabel.enableAutoSizing = false;
            _descriptionLabel.overflowMode = TextOverflowModes.Page;
            RectTransform panel = _descriptionLabel.rectTransform;
            bool modsPaged = _modsLabel.enabled && _modsLabel.textInfo.pageCount > 1;
            int detailPages = 1;
            // A box lower than 1.6 font sizes is treated as unable to hold a line, so the
            // description label stays off.
            float detailGuard = _descriptionLabel.fontSize * 1.6f;
            if (panel.rect.height >= detailGuard && !string.IsNullOrEmpty(_descriptionLabel.text))
            {
                _descriptionLabel.enabled = true;
                _descriptionLabel.ForceMeshUpdate();
                detailPages = Mathf.Max(1, _descriptionLabel.textInfo.pageCount);
            }
            // One hint row per paged block: names, map info and descriptions.
            int pageRows = (modsPaged ? 1 : 0) + (mapPages > 1 ? 1 : 0) + (detailPages > 1 ? 1 : 0);
            float controlsHeight = 0f;
            if (pageRows > 0)
            {
                // When the descriptions do not page yet, one extra row is reserved, since
                // shrinking the box can split them into pages and add their hint line.
                if (detailPages == 1)
                    pageRows++;
                // E.g. hint font 12 with two rows reserves 12 * 1.4 * 2 = 33.6 units; the box is
                // shrunk by that and measured again, and if less than the guard remains the
                // descriptions stay hidden.
                controlsHeight = _detailsPageLabel.fontSize * 1.4f * pageRows;
                if (panel.rect.height - controlsHeight < detailGuard)
                {
                    _descriptionLabel.enabled = false;
                    return;
                }
                // The shrink does not pile up over frames because PositionMods sets the box size
                // again every frame through SetBlock.
                panel.sizeDelta = new Vector2(panel.sizeDelta.x, panel.rect.height - controlsHeight);
                _descriptionLabel.ForceMeshUpdate();
                detailPages = Mathf.Max(1, _descriptionLabel.textInfo.pageCount);
            }
            // A label that measured no line is turned off.
            if (_descriptionLabel.enabled && _descriptionLabel.textInfo.lineCount == 0)
                _descriptionLabel.enabled = false;
            if (SemiFunc.NoTextInputsActive())
            {
                // Left and Right page the descriptions with the same wrapping as the map keys.
                if (Input.GetKeyDown(KeyCode.RightArrow))
                    _detailsPage = _detailsPage % detailPages + 1;
                if (Input.GetKeyDown(KeyCode.LeftArrow))
                    _detailsPage = (_detailsPage + detailPages - 2) % detailPages + 1;
            }
            _detailsPage = Mathf.Clamp(_detailsPage, 1, detailPages);
            _descriptionLabel.pageToDisplay = _detailsPage;
            bool ru = GameLanguage.Russian;
            _detailsPageLabel.text = (_modsLabel.enabled && _modsLabel.textInfo.pageCount > 1
                    ? (ru ? "END: НАЗВАНИЯ\n" : "END: NAMES\n") : "")
                + (mapPages > 1 ? $", / .: {(ru ? "КАРТА" : "MAP SUITE")}  {_mapPage}/{mapPages}\n" : "")
                + (detailPages > 1 ? $"{(ru ? "ВЛЕВО / ВПРАВО" : "LEFT / RIGHT")}  {_detailsPage}/{detailPages}" : "");
            // The hint label sits directly under the shrunk description box, sharing its top-right
            // anchor and width, in the height reserved for hints.
            _detailsPageLabel.rectTransform.anchoredPosition = panel.anchoredPosition
                + new Vector2(0f, -panel.rect.height);
            _detailsPageLabel.rectTransform.sizeDelta = new Vector2(panel.rect.width, controlsHeight);
            _detailsPageLabel.enabled = !string.IsNullOrEmpty(_detailsPageLabel.text);
        }

        /// <summary>
        /// Makes an unwrapped, non-interactive, plain-text label on the HUD canvas copying the
        /// template's font, material, size, style and spacing; anchor and pivot are the same point,
        /// so the offset is measured from that corner and the 40-unit box grows from it.
        /// </summary>
        private static TextMeshProUGUI CreateLabel(string name, TextMeshProUGUI template, Color color,
            TextAlignmentOptions align, Vector2 anchor, Vector2 offset, float width)
        {
            GameObject go = new GameObject(name) { layer = HUDCanvas.instance.gameObject.layer };
            go.transform.SetParent(HUDCanvas.instance.transform, false);
            TextMeshProUGUI label = go.AddComponent<TextMeshProUGUI>();
            label.font = template.font;
            label.fontSharedMaterial = template.fontSharedMaterial;
            label.fontSize = template.fontSize;
            label.fontStyle = template.fontStyle;
            label.characterSpacing = template.characterSpacing;
            label.lineSpacing = template.lineSpacing;
            label.color = color;
            label.alignment = align;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.raycastTarget = false;
            label.richText = false;
            RectTransform rect = label.rectTransform;
            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
            rect.pivot = anchor;
            rect.sizeDelta = new Vector2(width, 40f);
            rect.anchoredPosition = offset;
            return label;
        }

        // Canvas scale varies by resolution; without this the label size is wrong.
        private static float OnScreenScale(TextMeshProUGUI native)
        {
            Transform canvas = HUDCanvas.instance != null ? HUDCanvas.instance.transform : null;
            if (native == null || canvas == null)
                return 1f;
            // The template's world scale over the canvas's gives its size as seen on the canvas,
            // e.g. 0.5 over 1 gives 0.5; the result is clamped to 0.3..1.5 and is 1 when a scale
            // is not positive or an object is missing.
            float worldScale = native.transform.lossyScale.y;
            float canvasScale = canvas.lossyScale.y;
            if (worldScale <= 0f || canvasScale <= 0f)
                return 1f;
            return Mathf.Clamp(worldScale / canvasScale, 0.3f, 1.5f);
        }

        /// <summary>
        /// Enables wrapping and color tags, fixes the size by setting min and max to the current
        /// size, and ends overflow with an ellipsis; since SetBlock compares box height with
        /// fontSizeMin, a box shorter than one font size turns the label off.
        /// </summary>
        private static void ConfigureModifierLabel(TextMeshProUGUI label)
        {
            label.textWrappingMode = TextWrappingModes.Normal;
            label.richText = true;
            label.enableAutoSizing = false;
            label.fontSizeMax = label.fontSize;
            label.fontSizeMin = label.fontSize;
            label.overflowMode = TextOverflowModes.Ellipsis;
            label.fontStyle |= FontStyles.UpperCase;
        }

        /// <summary>
        /// Actual rendered text bounds in HUD-canvas space.
        /// </summary>
        private Rect Bounds(RectTransform target)
        {
            TextMeshProUGUI label = target.GetComponent<TextMeshProUGUI>();
            // With text, the mesh bounds of the rendered glyphs are used; an empty label falls
            // back to its RectTransform corners.
            if (label != null && !string.IsNullOrEmpty(label.text))
            {
                label.ForceMeshUpdate();
                Bounds b = label.textBounds;
                _corners[0] = target.TransformPoint(new Vector3(b.min.x, b.min.y));
                _corners[1] = target.TransformPoint(new Vector3(b.min.x, b.max.y));
                _corners[2] = target.TransformPoint(new Vector3(b.max.x, b.max.y));
                _corners[3] = target.TransformPoint(new Vector3(b.max.x, b.min.y));
            }
            else
                target.GetWorldCorners(_corners);

            // Corners are mapped into HUD canvas local space and reduced to their min and max,
            // which stays correct if the transform is rotated or flipped.
            RectTransform space = HUDCanvas.instance.rect;
            Vector2 min = space.InverseTransformPoint(_corners[0]);
            Vector2 max = min;
            for (int i = 1; i < 4; i++)
            {
                Vector2 point = space.InverseTransformPoint(_corners[i]);
                min = Vector2.Min(min, point);
                max = Vector2.Max(max, point);
            }
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        /// <summary>
        /// Stacks the map info, the mod names and the description block between
        /// the Quota/Haul panels and the level text.
        /// </summary>
        private void PositionMods(string mapInfo)
        {
            // Canvas y grows upward here: bottom holds the upper edge where the stack starts, just
            // under Quota/Haul, and top the lowest y it may reach; labels hang down from bottom.
            _layoutReady = false;
            RectTransform canvas = HUDCanvas.instance.rect;
            LevelUI levelUi = LevelUI.instance;
            if (canvas == null)
            {
                _modsLabel.enabled = _mapLabel.enabled = _descriptionLabel.enabled = false;
                return;
            }

            _layoutReady = true;
            Rect screen = canvas.rect;
            bool quotaVisible = GoalUI.instance != null && GoalUI.instance.uiText != null
                && GoalUI.instance.uiText.isActiveAndEnabled && !GoalUI.instance.isHidden;

            // The panel sits between the rendered Quota/Haul bottom and the rendered
            // level text, so it does not overlap the labels that are actually visible.
            Rect levelHeading = levelUi != null && levelUi.uiText != null ? Bounds(levelUi.uiText.rectTransform) : default;
            Rect levelNumber = levelUi != null && levelUi.textNumber != null ? Bounds(levelUi.textNumber.rectTransform) : default;
            if (levelUi != null && levelUi.objectMoon != null && levelUi.objectMoon.activeInHierarchy)
            {
                if (levelUi.iconMoon != null && levelUi.iconMoon.isActiveAndEnabled)
                    levelNumber = Union(levelNumber, Bounds(levelUi.iconMoon.rectTransform));
                if (levelUi.textMoon != null && levelUi.textMoon.isActiveAndEnabled
                    && !string.IsNullOrEmpty(levelUi.textMoon.text))
                    levelNumber = Union(levelNumber, Bounds(levelUi.textMoon.rectTransform));
            }
            // Without a visible Quota panel, a zero-size point one font size in from the right
            // edge and three font sizes below the top is used, e.g. y 480 for font 20 and yMax
            // 540.
            Rect quota = quotaVisible ? Bounds(GoalUI.instance.uiText.rectTransform)
                : new Rect(screen.xMax - _modsLabel.fontSizeMax, screen.yMax - _modsLabel.fontSizeMax * 3f, 0f, 0f);
            bool haulVisible = HaulUI.instance != null && HaulUI.instance.uiText != null
                && HaulUI.instance.uiText.isActiveAndEnabled && !HaulUI.instance.isHidden;
            // A visible Haul panel is merged vertically with Quota, or used alone when Quota is
            // hidden.
            if (haulVisible)
            {
                Rect haul = Bounds(HaulUI.instance.uiText.rectTransform);
                quota = quotaVisible
                    ? Rect.MinMaxRect(quota.xMin, Mathf.Min(quota.yMin, haul.yMin), quota.xMax, Mathf.Max(quota.yMax, haul.yMax))
                    : haul;
            }
            float gap = _modsLabel.fontSizeMax * 0.4f;
            float right = quota.xMax;
            // Width is 23% of the canvas capped at 360, e.g. a 1920-wide canvas gives 360.
            float available = Mathf.Min(screen.width * 0.23f, 360f);
            float bottom = quota.yMin - gap;
            // Stay clear of the other HUD blocks stacked in the top-right corner.
            float reservedTop = IncreaseHardMod.Hud.HudStack.LowestScreenEdge(IncreaseHardMod.Hud.HudCorner.TopRight);
            // Only a non-negative reserved edge is applied. It is mapped from display into canvas
            // space, e.g. display y 0 and height 1080 with edge 810 on a canvas from -540 to 540
            // gives 270, and the stack then starts at least a gap below it.
            if (reservedTop >= 0f)
            {
                Camera canvasCamera = HudProjection.CanvasCamera(_modsLabel.canvas);
                Rect displayed = HudProjection.DisplayRect(canvasCamera);
                if (displayed.height > 1f)
                {
                    float localTop = screen.yMin + (reservedTop - displayed.y) / displayed.height * screen.height;
                    bottom = Mathf.Min(bottom, localTop - gap);
                }
            }
            // Lower limit sits 10% above the canvas bottom with the map open and 24% otherwise,
            // e.g. -432 on a 1080-high canvas from -540 with the map open.
            float panelTop = screen.yMin + screen.height * (TabOpen ? 0.10f : 0.24f);
            float levelBottom = Mathf.Max(levelHeading.yMax, levelNumber.yMax);
            // The level text counts only if its upper edge is above 0 and a gap below bottom; a
            // default, empty rectangle gives 0 and is ignored.
            bool levelBelow = levelBottom > 0f && levelBottom + gap < bottom;
            float top = levelBelow ? Mathf.Max(panelTop, levelBottom + gap) : panelTop;
            // E.g. bottom 400, level text from 60 to 100, gap 8 and panelTop -300: above the text
            // the stack gets 400 - 108 = 292 and below it 52 - (-300) = 352, so the region below
            // is chosen.
            if (levelBelow)
            {
                float levelTop = Mathf.Min(levelHeading.height > 0f ? levelHeading.yMin : float.MaxValue,
                    levelNumber.height > 0f ? levelNumber.yMin : float.MaxValue);
                float stackBottom = levelTop - gap;
                if (levelTop < float.MaxValue && stackBottom - panelTop > bottom - top)
                {
                    bottom = stackBottom;
                    top = panelTop;
                }
            }
            // A region shorter than three font sizes drops the lower limit to panelTop even if
            // that overlaps the level text.
            if (bottom - top < _modsLabel.fontSizeMax * 3f)
                top = Mathf.Min(top, panelTop);
            float available_height = Mathf.Max(0f, bottom - top);
            _layoutArea = screen;
            _layoutQuota = quota;
            _layoutHeading = levelHeading;
            _layoutNumber = levelNumber;
            _layoutQuotaVisible = quotaVisible;
            _layoutHaulVisible = haulVisible;
            _layoutLevelBelow = levelBelow;
            // _layoutTop takes bottom and _layoutBottom takes top, matching which edge each value
            // marks on the canvas.
            _layoutTop = bottom;
            _layoutBottom = top;
            _layoutAvailable = available_height;

            // Map info appears only with the map open in a level; it may take up to 80% of the
            // height when no names exist and 35% otherwise, and its real height plus gap is then
            // taken off the top.
            _mapLabel.text = TabOpen && SafeRunIsLevel() ? mapInfo : "";
            float mapWanted = string.IsNullOrEmpty(_mapLabel.text)
                ? 0f : _mapLabel.GetPreferredValues(_mapLabel.text, available, float.PositiveInfinity).y;
            float mapReserve = string.IsNullOrEmpty(_modsLabel.text)
                ? available_height * 0.80f : available_height * 0.35f;
            SetBlock(_mapLabel, right, bottom, available, Mathf.Min(mapWanted, mapReserve));
            if (_mapLabel.enabled)
            {
                _mapLabel.ForceMeshUpdate();
                bottom -= _mapLabel.rectTransform.rect.height + gap;
            }
            available_height = Mathf.Max(0f, bottom - top);

            float modsWanted = _modsLabel.GetPreferredValues(_modsLabel.text, available, float.PositiveInfinity).y;
            // Names get at most 45% of what remains; with the map open the names label is turned
            // off and the descriptions use its room.
            SetBlock(_modsLabel, right, bottom, available, Mathf.Min(modsWanted, available_height * 0.45f));
            if (TabOpen)
                _modsLabel.enabled = false;
            if (_modsLabel.enabled)
            {
                // Align the measured glyph edge with the right edge.
                _modsLabel.ForceMeshUpdate();
                // The glyph edge may sit inside the box, so the label is shifted until its
                // rendered right edge meets the Quota/Haul right edge.
                float rightDelta = right - Bounds(_modsLabel.rectTransform).xMax;
                _modsLabel.rectTransform.anchoredPosition += new Vector2(rightDelta, 0f);
            }

            float modsHeight = _modsLabel.enabled ? _modsLabel.rectTransform.rect.height + gap : 0f;
            bottom -= modsHeight;
            // Descriptions receive all remaining height; the label stays off until RenderDetails
            // decides to show it.
            SetBlock(_descriptionLabel, right, bottom, available, bottom - top);
            _descriptionLabel.enabled = false;
        }

        private static Rect Union(Rect a, Rect b)
        {
            // A rectangle with no positive width and height counts as empty, so the other one is
            // returned unchanged.
            if (a.width <= 0f && a.height <= 0f) return b;
            if (b.width <= 0f && b.height <= 0f) return a;
            return Rect.MinMaxRect(Mathf.Min(a.xMin, b.xMin), Mathf.Min(a.yMin, b.yMin),
                Mathf.Max(a.xMax, b.xMax), Mathf.Max(a.yMax, b.yMax));
        }

        private static void SetBlock(TextMeshProUGUI label, float right, float top, float width, float height)
        {
            Rect screen = HUDCanvas.instance.rect.rect;
            // Offsets are taken from the canvas's top-right corner, where these labels are
            // anchored, e.g. right equal to xMax gives x 0.
            label.rectTransform.anchoredPosition = new Vector2(right - screen.xMax, top - screen.yMax);
            label.rectTransform.sizeDelta = new Vector2(width, Mathf.Max(0f, height));
            // A label shows only with text and a box at least fontSizeMin tall.
            label.enabled = height >= label.fontSizeMin && !string.IsNullOrEmpty(label.text);
        }

        /// <summary>
        /// Turns off every label and returns paging to page 1, so the next showing starts fresh.
        /// </summary>
        private void HideAll()
        {
            _tabWasOpen = false;
            _detailsPage = 1;
            _mapPage = 1;
            if (_mapLabel != null)
            {
                _mapLabel.enabled = false;
                _mapLabel.pageToDisplay = 1;
            }
            if (_modsLabel != null)
                _modsLabel.pageToDisplay = 1;
            if (_timerLabel != null) _timerLabel.enabled = false;
            if (_modsLabel != null) _modsLabel.enabled = false;
            if (_descriptionLabel != null) _descriptionLabel.enabled = false;
            if (_detailsPageLabel != null) _detailsPageLabel.enabled = false;
        }

        private void OnDisable()
        {
            // Dropping the request and snapshot keeps SnapshotReady false until a new reply, and a
            // reply to the old id no longer matches.
            _request = null;
            _snapshotModifiers = null;
            HideAll();
        }

        private void OnDestroy()
        {
            // Labels are separate objects on the HUD canvas, so they must be destroyed with this
            // component.
            foreach (TextMeshProUGUI label in new[] { _timerLabel, _modsLabel, _mapLabel, _descriptionLabel, _detailsPageLabel })
                if (label != null) Destroy(label.gameObject);
            // The static reference is cleared only if another component has not replaced it.
            if (_instance == this)
            {
                _instance = null;
            }
        }

        /// <summary>
        /// Returns the stats UI text whose font and style every label copies, or null when it is
        /// unavailable.
        /// </summary>
        private static TextMeshProUGUI FindTemplate()
        {
            if (StatsUI.instance != null && StatsUI.instance.Text != null)
                return StatsUI.instance.Text;

            return null;
        }

        /// <summary>
        /// Linear lookup in Names, falling back to the enum's own name.
        /// </summary>
        internal static string NameOf(ModifierType m)
        {
            foreach ((ModifierType mType, string name) in Names)
            {
                if (mType == m)
                    return name;
            }
            return m.ToString();
        }

        private void AddModifier(string name, string description, EconomyTier tier)
        {
            // Good stays green so the panel keeps at most three colors.
            string color = tier == EconomyTier.VeryGood || tier == EconomyTier.Good
                ? "70FF45" : tier == EconomyTier.Bad || tier == EconomyTier.VeryBad ? "FF4545" : "FF9E14";
            // Name and description pass through ModifierText.T; the name carries its color tag,
            // while the description's color is stored separately for RenderDetails.
            _parts.Add("<color=#" + color + ">" + ModifierText.T(name) + "</color>");
            _effectDescriptions.Add(ModifierText.T(description));
            _effectColors.Add(color);
        }

        /// <summary>
        /// Adds one entry per active modifier in Names order, then one per stat modifier id;
        /// unknown stat ids are skipped.
        /// </summary>
        private void BuildParts(LevelModifiers mods)
        {
            foreach ((ModifierType mod, string name) in Names)
            {
                if (!mods.Has(mod))
                    continue;
                string description;
                switch (mod)
                {
                    // Three modifiers get descriptions built from their values on mods; every
                    // other one uses the configured description text.
                    case ModifierType.ReducedPlayerHp:
                        description = ModifierText.ReducedHp(mods.PlayerHpPercent);
                        break;
                    case ModifierType.ExtraSouls:
                        description = ModifierText.ExtraSouls(mods.ExtraSouls);
                        break;
                    case ModifierType.MoneyLossOnDeath:
                        description = ModifierText.MoneyLoss(mods.MoneyLossPercent);
                        break;
                    default:
                        description = ModConfig.ModifierDescription(mod);
                        break;
                }
                // The color tier comes from BlackMarket.TierOfModifier.
                AddModifier(name, description, IncreaseHardMod.Economy.BlackMarket.TierOfModifier(mod));
            }

            foreach (int id in mods.Stats)
            {
                StatModifier stat = StatModifiers.Get(id);
                if (stat != null)
                    AddModifier(stat.Name, stat.Description, stat.Tier);
            }
        }

        /// <summary>
        /// The wrappers treat an exception from the game's check as false.
        /// </summary>
        private static bool SafeMenuLevel()
        {
            try { return SemiFunc.MenuLevel(); } catch { return false; }
        }

        private static bool SafeRunIsShop()
        {
            try { return SemiFunc.RunIsShop(); } catch { return false; }
        }

        private static bool SafeRunIsLevel()
        {
            try { return SemiFunc.RunIsLevel(); } catch { return false; }
        }
    }
}
