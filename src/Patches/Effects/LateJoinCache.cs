/*
 * On the host, removes the events of the level being left from the Photon room cache, so a player
 * who joins later does not have them replayed. LeaveLevel runs from a LoadLevel prefix: it removes
 * scene views' RPC entries at once and queues both entries of each runtime-spawned view. Tick then
 * sends those removals at up to 80 per frame. RememberDestroyed collects spawned views destroyed
 * during the level so their entries are removed too, and LevelReady re-enables that collection
 * after the load.
 */
using System.Collections.Generic;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace IncreaseHardMod.Patches.Effects;

internal static class LateJoinCache
{
    /// <summary>
    /// Caps how many removals each Tick sends.
    /// </summary>
    private const int PerFrame = 80;
    private const byte InstantiationEvent = 202;
    private const byte RpcEvent = 200;
    private static readonly Queue<(byte Code, int Id)> Pending = new();
    /// <summary>
    /// Packs the code into the upper 32 bits and the id as unsigned into the lower bits, so one set
    /// deduplicates both event kinds. For example, code 202 with id 5 becomes (202 &lt;&lt; 32) |
    /// 5.
    /// </summary>
    private static readonly HashSet<long> Queued = new();
    private static readonly HashSet<int> DestroyedInstantiations = new();
    private static readonly HashSet<int> DestroyedViews = new();
    private static readonly RaiseEventOptions Remove = new() { CachingOption = EventCaching.RemoveFromRoomCache };
    private static bool _leaving;
    private static int _total;

    /// <summary>
    /// True while queued removals remain unsent.
    /// </summary>
    internal static bool Busy => Pending.Count > 0;

    private static bool On => ModConfig.LateJoinEnabled.Value && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;

    // Only scene-loaded-together root objects can come back with fresh local IDs.
    private static bool Persistent(PhotonView view) =>
        view == null || view.gameObject == null || view.gameObject.scene.buildIndex == -1 ||
        view.gameObject.scene.name == "DontDestroyOnLoad";

    private static void Enqueue(byte code, int id)
    {
        // Ids of zero or below and pairs already queued are ignored until Queued is cleared.
        if (id <= 0 || !Queued.Add((long)code << 32 | (uint)id)) return;
        Pending.Enqueue((code, id));
    }

    // Replaying a spawn recreates a destroyed view and runtime state; both must leave with it.
    private static void Send(byte code, int id)
    {
        var data = new Hashtable { [code == InstantiationEvent ? (byte)7 : (byte)0] = id };
        PhotonNetwork.NetworkingClient.OpRaiseEvent(code, data, Remove, SendOptions.SendReliable);
    }

    // Called before LoadLevel: the old room still supplies this same node's cached full set.
    internal static void LeaveLevel(string scene)
    {
        // When the feature is off or this client is not the master, any queued state is dropped
        // instead.
        if (!On) { Clear(); return; }
        _leaving = true;
        int scenes = 0;
        foreach (var view in PhotonNetwork.PhotonViewCollection)
        {
            if (view == null || Persistent(view)) continue;
            // Spawned views queue both their instantiation and RPC entries. Scene views, except
            // the one holding RunManagerPUN, have their RPC entries removed immediately.
            if (view.isRuntimeInstantiated)
            {
                Enqueue(InstantiationEvent, view.InstantiationId);
                Enqueue(RpcEvent, view.ViewID);
            }
            else if (view.GetComponent<RunManagerPUN>() == null)
            {
                Send(RpcEvent, view.ViewID); scenes++;
            }
        }

        // The native buffer can already omit an object destroyed this frame; replay its HUD death too.
        foreach (var id in DestroyedInstantiations) Enqueue(InstantiationEvent, id);
        foreach (var id in DestroyedViews) Enqueue(RpcEvent, id);
        DestroyedInstantiations.Clear();
        DestroyedViews.Clear();
        // Kept for the log line that Tick writes once the queue empties.
        _total = Pending.Count;
        Plugin.Log.LogInfo($"[LateJoin] Clearing the join cache of the level being left " +
            $"(loading {scene}): {scenes} scene object(s) now, {_total} spawned entr(y/ies) queued.");
        // Flushes the immediate removals out before the load continues.
        PhotonNetwork.SendAllOutgoingCommands();
    }

    internal static void Tick()
    {
        if (Pending.Count == 0) return;
        if (!On) { Clear(); return; }
        // For example, 200 queued removals go out as 80, 80 and 40 over three ticks.
        for (int sent = 0; sent < PerFrame && Pending.Count > 0; sent++)
        {
            var (code, id) = Pending.Dequeue();
            Send(code, id);
        }
        // Queued is cleared only once the queue drains, so ids can be queued again on the next
        // leave.
        if (Pending.Count == 0)
        {
            Queued.Clear();
            Plugin.Log.LogInfo($"[LateJoin] Join cache cleared ({_total} spawned entr(y/ies)).");
        }
    }

    /// <summary>
    /// Ends the leaving state, so destroys are recorded again.
    /// </summary>
    internal static void LevelReady() => _leaving = false;

    private static void Clear()
    {
        Pending.Clear();
        Queued.Clear();
        DestroyedInstantiations.Clear();
        DestroyedViews.Clear();
        _leaving = false;
    }

    // Photon has no hook at either destroy API's buffer mutation; cover both paths without LoadLevel.
    [HarmonyPatch(typeof(PhotonNetwork), "LocalCleanPhotonView")]
    private static class RememberDestroyed
    {
        [HarmonyPrefix]
        private static void Prefix(PhotonView view)
        {
            // Destroys between LeaveLevel and LevelReady are ignored, which keeps them out of the
            // next level's lists.
            if (LateJoinCache._leaving || view == null || !view.isRuntimeInstantiated ||
                !On || Persistent(view)) return;
            DestroyedInstantiations.Add(view.InstantiationId);
            DestroyedViews.Add(view.ViewID);
        }
    }

    [HarmonyPatch(typeof(PhotonNetwork), nameof(PhotonNetwork.LoadLevel), typeof(string))]
    private static class LeaveOnLoad
    {
        [HarmonyPrefix]
        private static void Prefix(string levelName)
        {
            // The prefix swallows any failure and logs it as a warning, so LoadLevel itself still
            // runs.
            try { LateJoinCache.LeaveLevel(levelName); }
            catch (System.Exception ex) { Plugin.Log.LogWarning("[LateJoin] Join cache cleanup failed: " + ex.Message); }
        }
    }
}
