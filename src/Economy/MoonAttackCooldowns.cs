/*
 * Shortens enemy attack cooldowns on moons at or above MoonRules.First by making their float timer
 * fields drain faster. Targets resolves each Clocks entry to a declared method and its float
 * fields, caches them in Fields and yields the method, so one shared Prefix/Postfix pair patches
 * every listed method. The prefix snapshots the fields, and the postfix rewrites any field that
 * dropped by a frame-sized amount. The snapshot is taken only on the host or in singleplayer, and
 * a null snapshot makes the postfix do nothing. The two nested classes handle the snatcher's
 * per-player cooldown dictionaries, where only the part beyond the tongue cooldown is rescaled.
 */
using System;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace IncreaseHardMod.Economy;

[HarmonyPatch]
internal static class MoonAttackCooldowns
{
    /// <summary>
    /// Filled by Targets before the patches apply, and read by Prefix and Postfix through the
    /// original method. Each array holds only fields that exist and are typed float.
    /// </summary>
    private static readonly Dictionary<MethodBase, FieldInfo[]> Fields = [];
    /// <summary>
    /// Each entry names a type, a method on it, and the timer fields that method counts down. The
    /// same type can appear more than once for different methods.
    /// </summary>
    private static readonly (Type Type, string Name, string[] Fields)[] Clocks =
    [
        (typeof(EnemyBombThrower), nameof(EnemyBombThrower.Update),
            [nameof(EnemyBombThrower.headAttackCooldown), nameof(EnemyBombThrower.meleeCooldown)]),
        (typeof(EnemyBeamer), nameof(EnemyBeamer.Update), [nameof(EnemyBeamer.laserCooldown)]),
        (typeof(EnemyGnome), nameof(EnemyGnome.Update), [nameof(EnemyGnome.attackCooldown)]),
        (typeof(EnemyHeadGrabber), nameof(EnemyHeadGrabber.Update), [nameof(EnemyHeadGrabber.attackCooldown)]),
        (typeof(EnemyOogly), nameof(EnemyOogly.Update), [nameof(EnemyOogly.attackCooldownTimer)]),
        (typeof(EnemySnatcher), nameof(EnemySnatcher.Update),
            [nameof(EnemySnatcher.mainAttackCooldownTimer), nameof(EnemySnatcher.tongueAttackRecoveryTimer),
                nameof(EnemySnatcher.attackPauseTimer), nameof(EnemySnatcher.frontPunchCooldownTimer),
                nameof(EnemySnatcher.backKickCooldownTimer)]),
        (typeof(EnemyTricycle), nameof(EnemyTricycle.Update), [nameof(EnemyTricycle.attackCooldown)]),
        (typeof(EnemyBeamer), nameof(EnemyBeamer.StateAttackEnd), [nameof(EnemyBeamer.stateTimer)]),
        (typeof(EnemyHunter), nameof(EnemyHunter.StateShootEnd), [nameof(EnemyHunter.stateTimer)]),
        (typeof(EnemyShadow), nameof(EnemyShadow.StateCoolDown), [nameof(EnemyShadow.stateTimer)])
    ];

    [HarmonyPatch(typeof(EnemySnatcher), nameof(EnemySnatcher.PlayerAttackCooldownSet))]
    private static class PlayerClock
    {
        [HarmonyPrefix]
        private static void Prefix(EnemySnatcher __instance, PlayerAvatar _player, out float __state)
        {
            // Remembers the player's cooldown before the call, or 0 if there is none, so the
            // postfix can tell whether this call raised it.
            __state = _player != null && __instance.playerAttackCooldowns.TryGetValue(_player, out var before)
                ? before
                : 0f;
        }

        [HarmonyPostfix]
        private static void Postfix(EnemySnatcher __instance, PlayerAvatar _player, float __state)
        {
            // Returns unless this call raised an existing entry, so ticks down, unchanged values
            // and missing players are left alone.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || _player == null || ExtendedMoons.Current < MoonRules.First ||
                !__instance.playerAttackCooldowns.TryGetValue(_player, out var after) || after <= __state)
                return;

            // This clock sets tongue + recovery after an attack completes. Split only the
            // remaining recovery time.
            var remaining = after - __instance.TongueAttackCooldownTime();
            // Keeps the tongue cooldown whole and passes only the rest through
            // ExtendedMoons.Cooldown. The result never falls below the value held before the call.
            __instance.playerAttackCooldowns[_player] = Mathf.Max(__state,
                __instance.TongueAttackCooldownTime() + ExtendedMoons.Cooldown(remaining));
        }
    }

    [HarmonyPatch(typeof(EnemySnatcher), nameof(EnemySnatcher.DefensiveAttackPlayerCooldownSet))]
    private static class DefensiveClock
    {
        [HarmonyPrefix]
        private static void Prefix(EnemySnatcher __instance, PlayerAvatar _player, out float __state)
        {
            __state = _player != null && __instance.defensiveAttackPlayerCooldowns.TryGetValue(_player, out var before)
                ? before
                : 0f;
        }

        [HarmonyPostfix]
        private static void Postfix(EnemySnatcher __instance, PlayerAvatar _player, float __state)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || _player == null || ExtendedMoons.Current < MoonRules.First ||
                !__instance.defensiveAttackPlayerCooldowns.TryGetValue(_player, out var after) || after <= __state)
                return;

            // Same split as the player clock: the tongue cooldown stays fixed and only the
            // remainder above it goes through ExtendedMoons.Cooldown.
            var remaining = after - __instance.TongueAttackCooldownTime();
            __instance.defensiveAttackPlayerCooldowns[_player] = Mathf.Max(__state,
                __instance.TongueAttackCooldownTime() + ExtendedMoons.Cooldown(remaining));
        }
    }

    [HarmonyTargetMethods]
    private static IEnumerable<MethodBase?> Targets()
    {
        foreach (var clock in Clocks)
        {
            // Entries whose method isn't declared on that type, or whose fields are missing or not
            // float, are dropped instead of patched.
            if (AccessTools.DeclaredMethod(clock.Type, clock.Name) is not {} method) continue;
            var fields = clock.Fields
                .Select(name => AccessTools.Field(clock.Type, name))
                .Where(field => field?.FieldType == typeof(float))
                .ToList();
            if (fields.Count == 0) continue;

            Fields[method] = fields.ToArray();
            yield return method;
        }
    }

    [HarmonyPrefix]
    private static void Prefix(object __instance, MethodBase __originalMethod, out float[]? __state)
    {
        __state = null;
        if (!SemiFunc.IsMasterClientOrSingleplayer() || ExtendedMoons.Current < MoonRules.First)
            return;

        // The lookup can't miss, because Harmony calls this only for methods that Targets put in
        // Fields.
        var fields = Fields[__originalMethod];
        __state = new float[fields.Length];
        for (var index = 0; index < fields.Length; index++)
            __state[index] = (float)fields[index].GetValue(__instance)!;
    }

    [HarmonyPostfix]
    private static void Postfix(object __instance, MethodBase __originalMethod, float[]? __state)
    {
        // Null means the prefix skipped, on a client or a low moon, so the timers stay as the game
        // set them.
        if (__state == null) return;

        var fields = Fields[__originalMethod];
        for (var index = 0; index < fields.Length; index++)
        {
            var after = (float)fields[index].GetValue(__instance)!;
            var before = __state[index];
            // Only scale a clock that ticked down by about one frame.
            if (before > 0f && after > 0f && after < before && before - after <= Time.deltaTime * 4.1f)
                fields[index].SetValue(__instance, MoonRules.CooldownRemaining(before, after, ExtendedMoons.Current));
        }
    }
}
