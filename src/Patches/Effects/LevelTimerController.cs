using HarmonyLib;
using IncreaseHardMod.Localization;
using IncreaseHardMod.Modifiers;
using IncreaseHardMod.Networking;
using UnityEngine;

namespace IncreaseHardMod.Patches.Effects;

/// <summary>
/// Modifier-only <b>Time Limit</b>: every level gets a countdown. The host owns the clock
/// and broadcasts it; clients only run it down locally between updates. When it reaches
/// zero the host restarts the level.
/// </summary>
internal static class LevelTimerController
{
    private static float _remaining;
    private static bool _running;

    public static float Remaining => _remaining;
    public static bool Running => _running;

    public static void StartForLevel()
    {
        // Clamped to at least one second so a zero or negative config value cannot start a timer
        // that expires on its first tick.
        _remaining = Mathf.Max(1f, ModConfig.LevelTimerSeconds.Value);
        _running = true;
        // Clearing the cooldown makes the next host tick broadcast again straight after this start
        // broadcast.
        _broadcastCooldown = 0f;
        Broadcast();
    }

    public static void ResetForNewLevel()
    {
        _running = false;
        _remaining = 0f;
    }

    public static void AddTime(float seconds)
    {
        // Only the host changes the clock; a client that changed it would be overwritten by the
        // next broadcast anyway.
        if (!_running || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        _remaining += seconds;
        Broadcast();
    }

    public static void RemoveTime(float seconds)
    {
        if (!_running || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        // Never goes below zero; the next host tick then sees zero and restarts the level.
        _remaining = Mathf.Max(0f, _remaining - seconds);
        Broadcast();
    }

    public static void ApplyNetworkState(float remaining, bool running)
    {
        // The host is the source of the clock and ignores echoed state.
        if (SemiFunc.IsMasterClientOrSingleplayer()) return;
        _remaining = remaining;
        _running = running;
    }

    public static void Tick(float dt)
    {
        if (!_running) return;

        // The timer stops as soon as the modifier is inactive or the run is no longer in a level.
        if (!ModifierManager.Current.Has(ModifierType.LevelTimer) || !SemiFunc.RunIsLevel())
        {
            _running = false;
            return;
        }

        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            // Host broadcasts at most every 0.5 s (see Broadcast), plus once more on expiry so
            // clients see zero and stopped.
            _remaining -= dt;
            _broadcastCooldown -= dt;
            if (_broadcastCooldown <= 0f) Broadcast();
            if (_remaining <= 0f)
            {
                // Running is cleared before the restart so later ticks cannot restart the level a
                // second time.
                _remaining = 0f;
                _running = false;
                Broadcast();
                RestartLevel();
            }
        }
        else
        {
            // Clients only extrapolate between host updates and clamp at zero; they never trigger
            // the restart.
            _remaining = Mathf.Max(0f, _remaining - dt);
        }
    }

    /// <summary>Restarts and rerolls the level when time runs out. Host-only.</summary>
    private static void RestartLevel()
    {
        var rm = RunManager.instance;
        if (rm == null) return;
        // Neither completed nor failed: the same run level is reloaded and rerolled, not advanced.
        rm.ChangeLevel(_completedLevel: false, _levelFailed: false,
            _changeLevelType: RunManager.ChangeLevelType.RunLevel);
        Plugin.Log.LogInfo("[LevelTimer] Time expired — restarting and rerolling the level.");
    }

    private static float _broadcastCooldown;

    private static void Broadcast()
    {
        // The cooldown is reset even in singleplayer, so Tick's cooldown logic behaves the same
        // offline.
        _broadcastCooldown = 0.5f;
        if (!SemiFunc.IsMultiplayer()) return;
        ModNetwork.Instance?.BroadcastLevelTimer(_remaining, _running);
    }
}
