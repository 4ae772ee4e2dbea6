/*
 * Keeps a late-joining client's copies of batteries in step with the host. After Begin, the
 * client's Tick asks the master for state at growing delays. The host answers through OnRequest
 * and SendAll, which pack started batteries into batched snapshot events; CapacityChanged pushes a
 * single battery to everyone else. Receive checks each event with LateJoinBatteryRules.Read, then
 * applies it or parks it in Pending for Tick to retry. A per-battery Stamp, shared with the
 * Harmony patches, stores server send times so that neither snapshots nor native charge RPCs
 * overwrite newer data with older data.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using HarmonyLib;
using IncreaseHardMod.Networking;
using IncreaseHardMod.Upgrades;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace IncreaseHardMod.Patches.Effects;

internal static class LateJoinBattery
{
    /// <summary>
    /// Started is set by the Start postfix. ChargeAt and CapacityAt hold the server send time of
    /// the last applied charge and capacity, and start at -1 so the first snapshot always passes.
    /// </summary>
    private sealed class Stamp { internal bool Started; internal double ChargeAt = -1; internal double CapacityAt = -1; }
    /// <summary>
    /// A ConditionalWeakTable holds its keys weakly, so a stamp goes away with its battery and
    /// never needs explicit removal.
    /// </summary>
    private static readonly ConditionalWeakTable<ItemBattery, Stamp> Stamps = new();
    /// <summary>
    /// Holds at most one unapplied snapshot per PhotonView ID.
    /// </summary>
    private static readonly Dictionary<int, JoinBatterySnapshot> Pending = new();
    /// <summary>
    /// Maps each actor to the realtime before which further requests from that actor are ignored.
    /// </summary>
    private static readonly Dictionary<int, float> HostRequests = new();
    /// <summary>
    /// Keys are collected here because removing from Pending while enumerating it would throw.
    /// </summary>
    private static readonly List<int> Done = new();
    /// <summary>
    /// Seconds since Begin at which each request goes out; after the fifth, at 15 s, no more are
    /// sent.
    /// </summary>
    private static readonly float[] RetryDelays = { 0f, 1f, 3f, 7f, 15f };
    private static Room _room;
    private static LevelGenerator _generation;
    private static float _began, _next;
    private static int _requests;

    // Binding all run machine lifetimes prevents a late retry from a prior failed join.
    internal static void Begin()
    {
        Pending.Clear();
        HostRequests.Clear();
        _room = PhotonNetwork.CurrentRoom;
        _generation = LevelGenerator.Instance;
        _began = Time.realtimeSinceStartup;
        _next = 0f;
        _requests = 0;
    }

    internal static void Tick()
    {
        // A different room or level generator means Begin's binding is stale. Nulling _room keeps
        // every later tick on this early return until Begin runs again.
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom != _room || LevelGenerator.Instance != _generation)
        {
            Pending.Clear();
            _room = null;
            return;
        }
        if (PhotonNetwork.IsMasterClient || !ModConfig.LateJoinEnabled.Value || !SemiFunc.RunIsLevel() || Time.realtimeSinceStartup < _next)
            return;

        _next = Time.realtimeSinceStartup + 0.25f;
        Done.Clear();
        foreach (var item in Pending)
        {
            // A snapshot more than MaxAge (10 s) old by server time is dropped without applying;
            // otherwise it is removed once Apply reports it done.
            if (PhotonNetwork.Time - item.Value.Sent > LateJoinBatteryRules.MaxAge || Apply(item.Value))
                Done.Add(item.Key);
        }
        foreach (var view in Done)
            Pending.Remove(view);
        // Sends at most one request per tick, so a tick that falls due late catches up one request
        // at a time. For example, at 4 s after Begin with _requests at 2, the delay of 3 s has
        // passed and the third request goes out.
        if (_requests < RetryDelays.Length && Time.realtimeSinceStartup - _began >= RetryDelays[_requests])
        {
            _requests++;
            PhotonNetwork.RaiseEvent(161, new object[] { (byte)2 }, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
        }
    }

    internal static void OnRequest(int actor)
    {
        if (!PhotonNetwork.IsMasterClient || !ModConfig.LateJoinEnabled.Value || !PhotonNetwork.InRoom ||
            LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated || !SemiFunc.RunIsLevel()) return;
        var target = PhotonNetwork.CurrentRoom.GetPlayer(actor);
        // && binds tighter than ||, so a repeat request within 0.9 s of the last accepted one from
        // that actor is ignored.
        if (target == null || HostRequests.TryGetValue(actor, out float allowed) && Time.realtimeSinceStartup < allowed) return;
        HostRequests[actor] = Time.realtimeSinceStartup + 0.9f;
        SendAll(target);
    }

    internal static void SendAll(Player target)
    {
        var batteries = new List<ItemBattery>();
        // Batteries whose Start has not run have no Started stamp and are skipped, matching the
        // check in Apply on the client.
        foreach (var battery in UnityEngine.Object.FindObjectsByType<ItemBattery>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (!Stamps.TryGetValue(battery, out var stamp) || !stamp.Started) continue;
            var view = battery.GetComponent<PhotonView>();
            if (view == null || view.ViewID <= 0) continue;
            batteries.Add(battery);
            // Batches match the BatchSize cap that Read enforces; for example, 130 batteries go
            // out as 64, 64 and 2.
            if (batteries.Count == LateJoinBatteryRules.BatchSize)
            {
                Send(batteries, target);
                batteries.Clear();
            }
        }
        if (batteries.Count > 0) Send(batteries, target);
    }

    internal static void CapacityChanged(ItemBattery battery)
    {
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || !ModConfig.LateJoinEnabled.Value ||
            LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated || !SemiFunc.RunIsLevel()) return;
        var view = battery.GetComponent<PhotonView>();
        // A null target sends the event to all other players.
        if (view != null && view.ViewID > 0) Send(new List<ItemBattery> { battery }, null);
    }

    private static void Send(List<ItemBattery> batteries, Player target)
    {
        int count = batteries.Count;
        // Parallel arrays in which index i describes one battery; Read rejects them unless all
        // lengths are equal.
        int[] views = new int[count], bars = new int[count], segments = new int[count];
        float[] charges = new float[count];
        bool[] charging = new bool[count];
        for (int i = 0; i < count; i++)
        {
            var battery = batteries[i];
            views[i] = battery.GetComponent<PhotonView>().ViewID;
            bars[i] = battery.batteryBars;
            segments[i] = battery.BatteryBarsGet();
            // Read rejects charges outside 0–100, so the value is clamped before sending.
            charges[i] = Mathf.Clamp(battery.batteryLife, 0f, 100f);
            charging[i] = battery.isCharging;
        }
        var options = target == null
            ? new RaiseEventOptions { Receivers = ReceiverGroup.Others }
            : new RaiseEventOptions { TargetActors = new[] { target.ActorNumber } };
        // The element order must match the index checks in Read. PhotonNetwork.Time becomes each
        // snapshot's Sent value, which is used for ordering.
        PhotonNetwork.RaiseEvent(161, new object[]
        {
            (byte)1, ModNetwork.FreezeLevelKey(), PhotonNetwork.Time,
            views, bars, segments, charges, charging
        }, options, SendOptions.SendReliable);
    }

    internal static void Receive(EventData message)
    {
        // Only events from the current master that pass every Read check are used.
        if (!ModConfig.LateJoinEnabled.Value || !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient ||
            PhotonNetwork.MasterClient == null || message.Sender != PhotonNetwork.MasterClient.ActorNumber ||
            !LateJoinBatteryRules.Read(message.CustomData, PhotonNetwork.Time,
                ModNetwork.FreezeLevelKey(), out var snapshots)) return;
        foreach (var snapshot in snapshots)
        {
            // Host UDP can reorder the usually once-per-second charge RPC; never revert a newer value.
            if (Pending.TryGetValue(snapshot.View, out var queued) && queued.Sent > snapshot.Sent) continue;
            // If the view or its Start is not there yet, the snapshot is queued, replacing an
            // older one. Once 2048 are pending, new views are dropped.
            if (Apply(snapshot)) Pending.Remove(snapshot.View);
            else if (Pending.Count < 2048) Pending[snapshot.View] = snapshot;
        }
    }

    private static bool Apply(JoinBatterySnapshot snapshot)
    {
        // Returning true means the snapshot is finished with, even when it was discarded as stale;
        // false means Tick should retry it later.
        var view = PhotonView.Find(snapshot.View);
        var battery = view != null ? view.GetComponent<ItemBattery>() : null;
        if (battery == null) return false;
        var stamp = Stamps.GetOrCreateValue(battery);
        if (!stamp.Started) return false;
        // For example, with CapacityAt at 105.2, a snapshot sent at 104.9 is ignored and reported
        // done.
        if (snapshot.Sent < stamp.CapacityAt) return true;
        stamp.CapacityAt = snapshot.Sent;
        BatteryLifeUpgrade.AuthoritativeBars(battery, snapshot.Bars);
        EnsureColors(battery);
        // Charge follows its own time, which NativeUpdate also advances. A native charge RPC sent
        // after this snapshot therefore keeps its value while the bar count still updates.
        if (snapshot.Sent >= stamp.ChargeAt)
        {
            battery.batteryLife = snapshot.Charge;
            battery.isCharging = snapshot.Charging;
            var attributes = battery.GetComponent<ItemAttributes>();
            if (StatsManager.instance != null && attributes != null && !string.IsNullOrEmpty(attributes.instanceName))
                SemiFunc.StatSetBattery(attributes.instanceName, Mathf.FloorToInt(snapshot.Charge));
            stamp.ChargeAt = snapshot.Sent;
        }
        // Reinitializes the state first so that currentBars is copied from the recomputed
        // batteryLifeInt before redrawing.
        battery.BatteryStateInitialize();
        battery.currentBars = battery.batteryLifeInt;
        Rebuild(battery);
        return true;
    }

    private static bool EnsureColors(ItemBattery battery)
    {
        // Returns true only when it filled in colors, which happens if either color has zero
        // alpha.
        if (battery == null || battery.batteryColor.a > 0f && battery.batteryColorMedium.a > 0f) return false;
        var preset = battery.GetComponent<ItemAttributes>()?.colorPreset;
        if (preset == null) return false;
        battery.batteryColor = preset.GetColorLight();
        battery.batteryColorMedium = preset.GetColorMain();
        return true;
    }

    private static void Rebuild(ItemBattery battery)
    {
        if (battery.batteryVisualLogic != null)
            battery.batteryVisualLogic.BatteryBarsSet();
        // The HUD has its own visual, which is redrawn only when it is showing this battery.
        var visual = BatteryUI.instance != null ? BatteryUI.instance.batteryVisualLogic : null;
        if (visual != null && visual.itemBattery == battery)
            visual.BatteryBarsSet();
    }

    [HarmonyPatch(typeof(ItemBattery), nameof(ItemBattery.Start))]
    private static class Started
    {
        [HarmonyPostfix]
        private static void Postfix(ItemBattery __instance)
        {
            // Marking the battery started lets Apply and SendAll handle it from now on.
            Stamps.GetOrCreateValue(__instance).Started = true;
            if (EnsureColors(__instance)) Rebuild(__instance);
        }
    }

    // Host's later native tint or a join-time capacity RPC can clear a restored remote copy.
    [HarmonyPatch(typeof(BatteryVisualLogic), nameof(BatteryVisualLogic.BatteryBarsSet))]
    private static class VisualColors
    {
        [HarmonyPrefix]
        private static void Prefix(BatteryVisualLogic __instance) => EnsureColors(__instance.itemBattery);
    }

    [HarmonyPatch(typeof(ItemBattery), nameof(ItemBattery.BatteryFullPercentChangeRPC))]
    private static class NativeUpdate
    {
        [HarmonyPrefix]
        private static bool Prefix(ItemBattery __instance, PhotonMessageInfo _info) =>
            !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient || _info.Sender == null ||
            _info.Sender != PhotonNetwork.MasterClient ||
            !Stamps.TryGetValue(__instance, out var stamp) || _info.SentServerTime >= stamp.ChargeAt;

        [HarmonyPostfix]
        private static void Postfix(ItemBattery __instance, PhotonMessageInfo _info, bool __runOriginal)
        {
            // __runOriginal is false when the prefix skipped the RPC, so ChargeAt is not moved in
            // that case.
            if (!__runOriginal || !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient ||
                _info.Sender == null || _info.Sender != PhotonNetwork.MasterClient) return;
            // Recording the RPC's send time stops older snapshots that arrive later from reverting
            // the charge.
            Stamps.GetOrCreateValue(__instance).ChargeAt = _info.SentServerTime;
            if (EnsureColors(__instance)) Rebuild(__instance);
        }
    }
}
