/*
 * Logs how a guest sees the room during its first 90 seconds in it, so that late-join problems can
 * be traced. The OnJoinedRoom postfix calls Joined, which records the join time, or clears it on
 * the master client. Tick, when called repeatedly, samples avatars and voice views at most every
 * five seconds and logs only reports that differ from the previous one. The two PhotonNetwork
 * patches log avatar or voice spawns and PUN local cleanups. All of them check Watching, which
 * reads the shared static _joinedAt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.PUN;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace IncreaseHardMod.Patches.Effects;

internal static class LateJoinNetworkDiagnostics
{
    /// <summary>
    /// A value of -1 means no watch is running, because Watching needs a value of zero or more.
    /// </summary>
    private static float _joinedAt = -1f;
    private static float _nextCheck;
    private static string? _lastReport;

    /// <summary>
    /// The watch ends 90 real-time seconds after the join. It is also off on the master client,
    /// outside a room, or when the late-join option is disabled.
    /// </summary>
    private static bool Watching => ModConfig.LateJoinEnabled.Value && _joinedAt >= 0f &&
                                    PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient &&
                                    Time.realtimeSinceStartup - _joinedAt < 90f;

    internal static void Joined()
    {
        // The master client is never watched, so every check stays off on the host.
        if (PhotonNetwork.IsMasterClient) { _joinedAt = -1f; return; }
        _joinedAt = Time.realtimeSinceStartup;
        // Resetting both fields makes the first Tick after a join check at once and always log its
        // report.
        _nextCheck = 0f; _lastReport = null;
        Room? room = PhotonNetwork.CurrentRoom;
        Plugin.Log.LogInfo($"[LateJoin] Guest joined room {room?.Name}: players={room?.PlayerCount}, scene={SceneManager.GetActiveScene().name}, queue={PhotonNetwork.IsMessageQueueRunning}, syncScene={PhotonNetwork.AutomaticallySyncScene}.");
    }

    internal static void Tick()
    {
        // The throttle uses real time, so the checks keep their five-second spacing even when the
        // game's time scale changes.
        if (!Watching || Time.realtimeSinceStartup < _nextCheck) return;
        _nextCheck = Time.realtimeSinceStartup + 5f;
        try
        {
            LevelGenerator? level = LevelGenerator.Instance;
            PlayerAvatar[] avatars = UnityEngine.Object.FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None);
            PhotonVoiceView[] voices = UnityEngine.Object.FindObjectsByType<PhotonVoiceView>(FindObjectsSortMode.None);
            // This collects the actor numbers that own a spawned avatar. A room player whose actor
            // number is not in the set is listed as missing.
            HashSet<int> withAvatar = new(avatars
                .Where(a => a.photonView != null && a.photonView!.Owner != null)
                .Select(a => a.photonView!.Owner!.ActorNumber));
            HashSet<int> withVoice = new(voices
                .Select(v => v.GetComponent<PhotonView>())
                .Where(v => v != null && v!.Owner != null)
                .Select(v => v!.Owner!.ActorNumber));
            // These queries are lazy and only run inside string.Join below.
            IEnumerable<string> missingAvatars = PhotonNetwork.PlayerList
                .Where(p => !withAvatar.Contains(p.ActorNumber)).Select(p => p.NickName);
            IEnumerable<string> missingVoices = PhotonNetwork.PlayerList
                .Where(p => !withVoice.Contains(p.ActorNumber)).Select(p => p.NickName);
            string report = $"generated={(level != null && level!.Generated)}, avatars={avatars.Length} (list {GameDirector.instance?.PlayerList?.Count ?? 0}), voices={voices.Length}, " +
                $"room={PhotonNetwork.CurrentRoom?.PlayerCount}, missing avatar=[{string.Join(", ", missingAvatars)}], missing voice=[{string.Join(", ", missingVoices)}], queue={PhotonNetwork.IsMessageQueueRunning}";
            // Only changes are logged. For example, if the report at t+10s is the same as the one
            // at t+5s, nothing is written.
            if (report == _lastReport) return;
            _lastReport = report;
            Plugin.Log.LogInfo($"[LateJoin] Guest view t+{Time.realtimeSinceStartup - _joinedAt:0}s: {report}.");
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[LateJoin] Guest view check failed harmlessly: {ex.Message}"); }
    }

    [HarmonyPatch(typeof(NetworkConnect), nameof(NetworkConnect.OnJoinedRoom))]
    private static class JoinedPatch
    {
        /// <summary>
        /// Exceptions are swallowed here so that the patched OnJoinedRoom carries on unaffected.
        /// </summary>
        [HarmonyPostfix] private static void Postfix() { try { Joined(); } catch { } }
    }

    [HarmonyPatch(typeof(PhotonNetwork), nameof(PhotonNetwork.NetworkInstantiate), typeof(Hashtable), typeof(Player))]
    private static class CachedSpawnPatch
    {
        [HarmonyPostfix]
        private static void Postfix(UnityEngine.GameObject __result, object[] __args)
        {
            if (!Watching || __result == null) return;
            // For the (Hashtable, Player) overload, argument 1 is the sending player. The name
            // falls back to "?" when that argument is missing.
            Player? player = __args != null && __args.Length > 1 ? __args[1] as Player : null;
            try
            {
                // Only objects that carry a PlayerAvatar or a PhotonVoiceView are logged. Other
                // network spawns are ignored.
                if (__result.GetComponent<PlayerAvatar>() == null && __result.GetComponent<PhotonVoiceView>() == null) return;
                PhotonView? view = __result.GetComponent<PhotonView>();
                Plugin.Log.LogInfo($"[LateJoin] Received spawn {__result.name} from {player?.NickName ?? "?"} (actor {player?.ActorNumber}), view {view?.ViewID}, scene={__result.scene.name}, t+{Time.realtimeSinceStartup - _joinedAt:0.0}s.");
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(PhotonNetwork), nameof(PhotonNetwork.LocalCleanupAnythingInstantiated))]
    private static class CleanupPatch
    {
        [HarmonyPrefix]
        private static void Prefix(object[]? __args)
        {
            if (!Watching) return;
            // Each argument is shown through its ToString, separated by commas.
            string arguments = __args == null ? "?" : string.Join(",", __args);
            Plugin.Log.LogInfo($"[LateJoin] PUN local cleanup of instantiated objects ({arguments}), t+{Time.realtimeSinceStartup - _joinedAt:0.0}s.");
        }
    }
}
