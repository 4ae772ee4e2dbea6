/*
 * Lets a late-joining guest receive the host's saved health and upgrade stats, and holds back
 * player start-up until they arrive. JoinedRoom marks the room as pending when the room property
 * is true. Tick then sends RequestCode to the master client once a second, for up to 20 seconds.
 * On the host, OnRequest, given the requesting actor number, sends that guest a marked, filtered
 * stats table through ReceiveSyncData. The prefix accepts such a table only from the master client
 * while the room is pending, and the postfix then clears the pending state. While Waiting holds,
 * start-up coroutines are delayed and local heals or hurts are blocked. Afterwards,
 * ReconcileHealth raises a stale maximum health.
 */
using System.Collections;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace IncreaseHardMod.Patches.Effects;

internal static class LateJoinProgress
{
    /// <summary>
    /// The host's Publish sets this room property to true. A guest treats only a bool true as a
    /// late join.
    /// </summary>
    internal const string Property = "ihm_join_progress";
    /// <summary>
    /// This event code is raised reliably, to the master client only.
    /// </summary>
    internal const byte RequestCode = 159;
    /// <summary>
    /// This key marks a join snapshot inside the table, so the ReceiveSyncData prefix can tell it
    /// apart from ordinary sync data.
    /// </summary>
    private const string SnapshotMarker = "ihm_join_snapshot";
    /// <summary>
    /// A value of -1 means this was not a late join. ReconcileHealth works only within 120 seconds
    /// of the time stored here.
    /// </summary>
    internal static float JoinedLateAt = -1f;
    /// <summary>
    /// The request is pending only while CurrentRoom is still this same room object, so leaving or
    /// switching rooms cancels it.
    /// </summary>
    private static Room? _pendingRoom;
    private static float _nextRequest;
    /// <summary>
    /// This holds -1 until the first request is sent, and that moment starts the 20-second timeout.
    /// </summary>
    private static float _firstRequest;
    private static float _nextReconcile;

    private static bool Pending => ModConfig.LateJoinEnabled.Value && _pendingRoom != null && PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom == _pendingRoom && !PhotonNetwork.IsMasterClient;
    /// <summary>
    /// Waiting also needs a RunManager outside a menu level, because the delayed coroutines and
    /// health guards apply only in play.
    /// </summary>
    internal static bool Waiting => Pending && RunManager.instance != null && !SemiFunc.MenuLevel();

    internal static void JoinedRoom()
    {
        _pendingRoom = null;
        JoinedLateAt = -1f;
        if (!ModConfig.LateJoinEnabled.Value || !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient) return;
        Room room = PhotonNetwork.CurrentRoom;
        if (room.CustomProperties[Property] is bool late && late) { _pendingRoom = room; JoinedLateAt = Time.realtimeSinceStartup; _firstRequest = -1f; _nextRequest = 0f; }
    }

    internal static void Tick()
    {
        // Once any condition fails, the pending room is dropped for good, so a later return does
        // not restart the requests.
        if (!Pending) { _pendingRoom = null; return; }
        PunManager? punManager = PunManager.instance;
        PlayerAvatar? local = SemiFunc.PlayerAvatarLocal();
        // Requests start only when PunManager has an assigned view (ViewID 0 means none), a stats
        // manager, and a local avatar with a Steam ID. The timeout clock does not start before
        // that.
        if (!Waiting || punManager == null || punManager.photonView == null || punManager.photonView.ViewID == 0 ||
            punManager.statsManager == null || local == null || string.IsNullOrEmpty(local.steamID)) return;
        float now = Time.realtimeSinceStartup;
        if (now < _nextRequest) return;
        if (_firstRequest < 0f) _firstRequest = now;
        // For example, with a first request at 10.0s, one request goes out per second until 30.0s,
        // when the wait is given up with a warning.
        if (now - _firstRequest >= 20f) { _pendingRoom = null; Plugin.Log.LogWarning("[LateJoin] Timed out waiting for the host's player stats."); return; }
        _nextRequest = now + 1f;
        PhotonNetwork.RaiseEvent(RequestCode, null, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
    }

    internal static void OnRequest(int actor)
    {
        // Only the host answers, and only in a generated lobby, shop or level, where its stats
        // reflect the current run.
        if (!ModConfig.LateJoinEnabled.Value || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || LevelGenerator.Instance == null ||
            !LevelGenerator.Instance!.Generated || (!SemiFunc.RunIsLobby() && !SemiFunc.RunIsShop() && !SemiFunc.RunIsLevel())) return;
        Player? requester = PhotonNetwork.CurrentRoom.GetPlayer(actor);
        PunManager? punManager = PunManager.instance;
        if (requester == null || punManager == null || punManager.photonView == null || punManager.statsManager == null || GameDirector.instance == null) return;

        // The Steam IDs of spawned avatars are gathered with ordinal comparison. Only these
        // players' entries are sent.
        HashSet<string> participants = new(System.StringComparer.Ordinal);
        bool knowsRequester = false;
        foreach (PlayerAvatar player in GameDirector.instance!.PlayerList)
        {
            if (player == null || string.IsNullOrEmpty(player.steamID)) continue;
            participants.Add(player.steamID);
            if (player.photonView != null && player.photonView!.Owner == requester) knowsRequester = true;
        }
        if (!knowsRequester) return;   // Only send stats to a player who has already spawned.

        ExitGames.Client.Photon.Hashtable data = new() { [SnapshotMarker] = true };
        foreach ((string category, Dictionary<string, int> values) in punManager.statsManager.dictionaryOfDictionaries)
        {
            // Only the playerHealth category and categories starting with playerUpgrade are sent.
            // A category with no matching player is still sent, as an empty table.
            if (category != "playerHealth" && !category.StartsWith("playerUpgrade", System.StringComparison.Ordinal)) continue;
            ExitGames.Client.Photon.Hashtable filtered = new();
            foreach (string steamId in participants) if (values.TryGetValue(steamId, out int saved)) filtered.Add(steamId, saved);
            data.Add(category, filtered);
        }
        // The RPC targets only the requester, not the whole room.
        punManager.photonView!.RPC(nameof(PunManager.ReceiveSyncData), requester, new object[] { data, false });
    }

    /// Checkpoint stats may arrive before the late player is spawned. PlayerHealth then stores an
    /// incomplete item-derived maximum. Correct only a stale maximum; future item changes keep
    /// their normal incremental behaviour, and current collectible healing is preserved.
    internal static void ReconcileHealth()
    {
        // The correction runs only after waiting has ended, within 120 seconds of the late join,
        // and at most once a second.
        if (JoinedLateAt < 0f || Time.realtimeSinceStartup - JoinedLateAt > 120f || Waiting || Time.realtimeSinceStartup < _nextReconcile) return;
        _nextReconcile = Time.realtimeSinceStartup + 1f;
        PlayerAvatar? local = SemiFunc.PlayerAvatarLocal();
        PlayerHealth? health = local != null ? local.playerHealth : null;
        StatsManager? stats = StatsManager.instance;
        if (health == null || !health.healthSet || stats == null || local!.isDisabled || local.deadSet) return;
        string steam = SemiFunc.PlayerGetSteamID(local);
        if (string.IsNullOrEmpty(steam)) return;
        // The base of 100 plus the saved upgrade bonus gives the intended maximum. For example, a
        // bonus of 40 gives 140.
        int intendedMax = 100 + stats.GetPlayerMaxHealth(steam);
        // The maximum is never lowered. After one correction, later runs stop here.
        if (intendedMax <= health.maxHealth) return;
        int savedHealth = stats.GetPlayerHealth(steam);
        // For example, with current 100, stale maximum 100, saved 130 and new maximum 140, the
        // player is at the stale cap and the saved value is higher, so the result is 130.
        int corrected = LateJoinRules.ReconciledHealth(health.health, health.maxHealth, savedHealth, intendedMax);
        Plugin.Log.LogInfo($"[LateJoin] Max health corrected from the host's upgrades: {health.health}/{health.maxHealth} -> {corrected}/{intendedMax}.");
        health.maxHealth = intendedMax;
        health.health = corrected;
        // The corrected value is written back so that the stats manager agrees with the component.
        stats.SetPlayerHealth(steam, corrected);
        // Other clients receive the new health and maximum. This is skipped in single player or
        // without a view.
        if (GameManager.Multiplayer() && health.photonView != null) health.photonView.RPC("UpdateHealthRPC", RpcTarget.Others, new object[] { health.health, health.maxHealth, true, false });
    }

    [HarmonyPatch(typeof(PunManager), nameof(PunManager.ReceiveSyncData))]
    private static class ReceiveProgress
    {
        [HarmonyPrefix] private static bool Prefix(ExitGames.Client.Photon.Hashtable data, PhotonMessageInfo _info, out bool __state)
        {
            // When data is null, the marker is null, so the table is treated as ordinary sync
            // data.
            object? marker = data?[SnapshotMarker];
            __state = marker is bool snapshot && snapshot;
            // Ordinary sync data always passes. A snapshot is dropped unless this guest is pending
            // and the sender is the current master client.
            return !__state || (Pending && _info.Sender != null && _info.Sender == PhotonNetwork.MasterClient);
        }
        [HarmonyPostfix] private static void Postfix(bool __state, bool __runOriginal)
        {
            // A postfix still runs when the prefix skipped the original. __runOriginal prevents a
            // rejected snapshot from clearing the pending state.
            if (!__state || !__runOriginal) return;
            _pendingRoom = null;   // One targeted join snapshot is sufficient.
            Plugin.Log.LogInfo("[LateJoin] Applied the host's saved health, upgrades and skill levels.");
        }
    }

    // Do not let a heal or hurt write an unset maximum on the local player while the host's stats are awaited.
    [HarmonyPatch]
    private static class ProtectUninitializedHealth
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // Heal and Hurt are the two writers guarded here.
            yield return AccessTools.Method(typeof(PlayerHealth), nameof(PlayerHealth.Heal));
            yield return AccessTools.Method(typeof(PlayerHealth), nameof(PlayerHealth.Hurt));
        }

        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static bool Prefix(PlayerHealth __instance)
        {
            // A call is blocked only when all of these hold: health is not yet set, the guest is
            // waiting, and the view belongs to the local player.
            return __instance.healthSet || !Waiting || __instance.photonView == null || !__instance.photonView!.IsMine;
        }
    }

    [HarmonyPatch]
    private static class WaitForProgress
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(PlayerHealth), nameof(PlayerHealth.Fetch));
            yield return AccessTools.Method(typeof(PlayerAvatar), nameof(PlayerAvatar.LateStart));
            yield return AccessTools.Method(typeof(PlayerController), nameof(PlayerController.LateStart));
            yield return AccessTools.Method(typeof(PhysGrabber), nameof(PhysGrabber.LateStart));
            yield return AccessTools.Method(typeof(PlayerTumble), nameof(PlayerTumble.TumbleLaunchFetch));
        }
        /// <summary>
        /// When the guest is not waiting, the coroutine is returned unchanged, so normal start-up
        /// is untouched.
        /// </summary>
        [HarmonyPostfix] private static void Postfix(ref IEnumerator __result) { if (Waiting) __result = AfterProgress(__result); }
        private static IEnumerator AfterProgress(IEnumerator original)
        {
            while (Waiting) yield return null;
            // Unity runs a yielded IEnumerator as a nested coroutine, so the original start-up
            // logic runs in full once waiting ends.
            yield return original;
        }
    }
}
