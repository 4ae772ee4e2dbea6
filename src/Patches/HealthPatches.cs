/*
 * Scales enemy damage to players, enemy maximum health and enemy respawn delays by the current
 * EnemyBalance values. Health and respawn keep each instance's unscaled values in a
 * ConditionalWeakTable. Because every refresh multiplies those stored originals, calling it each
 * frame from Update never compounds the scaling.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using IncreaseHardMod.Gear;
using UnityEngine;

namespace IncreaseHardMod.Patches;

[HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.Hurt))]
internal static class EnemyDamagePatch
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void Prefix(ref int damage, int enemyIndex, bool hurtByHeal)
    {
        // Only enemy hits (enemyIndex >= 0) with positive damage are scaled; hurtByHeal hits pass
        // through.
        if (enemyIndex < 0 || hurtByHeal || damage <= 0) return;
        float multiplier = EnemyBalance.Damage;
        var source = SemiFunc.EnemyGetFromIndex(enemyIndex);
        // A shocked attacker deals a quarter less, on top of the balance multiplier.
        if (Shock.IsShocked(source)) multiplier *= 0.75f;
        if (Mathf.Approximately(multiplier, 1f)) return;
        // Rounds up with a floor of 1. For example, 10 × 1.25 = 12.5 gives 13, and 1 × 0.5 still
        // gives 1.
        damage = Mathf.Max(1, Mathf.CeilToInt(damage * multiplier));
    }
}

[HarmonyPatch(typeof(EnemyHealth), nameof(EnemyHealth.Awake))]
internal static class EnemyHealthPatch
{
    /// <summary>
    /// Weak keys let an entry go away with its component.
    /// </summary>
    private static readonly ConditionalWeakTable<EnemyHealth, State> States = new();
    /// <summary>
    /// Each enemy name is logged once per session.
    /// </summary>
    private static readonly HashSet<string> Logged = new();
    /// <summary>
    /// The key is name@levelsCompleted, so each scaling change is reported once per name per level
    /// count.
    /// </summary>
    private static readonly HashSet<string> Reported = new();
    private sealed class State { internal int Base; }

    [HarmonyPrefix]
    private static void Prefix(EnemyHealth __instance) => Refresh(__instance, false);

    [HarmonyPatch(typeof(EnemyHealth), nameof(EnemyHealth.OnSpawn))]
    private static class Spawn
    {
        [HarmonyPrefix]
        private static void Prefix(EnemyHealth __instance) => Refresh(__instance, false);
    }

    [HarmonyPatch(typeof(EnemyHealth), nameof(EnemyHealth.Update))]
    private static class Live
    {
        [HarmonyPostfix]
        private static void Postfix(EnemyHealth __instance) => Refresh(__instance, true);
    }

    // A growing enemy hands over its new unscaled health; the scaling applies on top of it.
    internal static void Rebase(EnemyHealth health, int baseHealth)
    {
        // Creates the state without capturing h.health, so the handed-over base replaces whatever
        // was stored.
        States.GetValue(health, h => new State()).Base = baseHealth;
        Refresh(health, false);
    }

    internal static void Refresh(EnemyHealth health, bool preserveCurrent)
    {
        // The first refresh, from the Awake prefix, records the unscaled health as the base.
        var state = States.GetValue(health, h => new State { Base = h.health });
        var enemy = health.GetComponentInParent<EnemyParent>();
        string enemyName = enemy != null ? enemy.enemyName : health.gameObject.name;
        if (ModConfig.LogEnemyNames.Value && Logged.Add(enemyName))
            Plugin.Log.LogInfo("[Enemy] Spawned enemy internal name: \"" + enemyName + "\"");
        // Rounding to 3 decimals before the ceiling stops float noise from adding a point; for
        // example 100 × 1.1 = 110.0000001 would otherwise round up to 111. A non-positive base is
        // left unscaled.
        int baseHealth = state.Base > 0 ? Mathf.Max(1, Mathf.CeilToInt((float)System.Math.Round(state.Base * EnemyBalance.Health(enemyName), 3))) : state.Base;
        if (baseHealth != state.Base && Reported.Add(enemyName + "@" + Difficulty.LevelsCompleted))
            Plugin.Log.LogInfo($"[Scaling] {enemyName}: HP {state.Base} -> {baseHealth} (x{(float)baseHealth / state.Base:0.00}) at {Difficulty.LevelsCompleted} completed level(s).");
        if (baseHealth == health.health) return;
        // From Update, current health keeps its ratio. For example, 50/100 rescaled to a 150 max
        // gives 75. A dead or empty enemy stays at 0, and any other result is clamped to 1..max.
        if (preserveCurrent && health.health > 0)
            health.healthCurrent = health.dead || health.healthCurrent <= 0
                ? 0
                : Mathf.Clamp(Mathf.CeilToInt((float)health.healthCurrent / health.health * baseHealth), 1, baseHealth);
        health.health = baseHealth;
    }
}

[HarmonyPatch(typeof(EnemyParent), nameof(EnemyParent.Awake))]
internal static class EnemyRespawnPatch
{
    private static readonly ConditionalWeakTable<EnemyParent, State> States = new();
    private sealed class State
    {
        internal float Min, Max;
        internal float Factor = 1f;
    }

    internal static void Refresh(EnemyParent parent, bool timer)
    {
        // The despawn time range is captured once, on the first refresh.
        var state = States.GetValue(parent, p => new State { Min = p.DespawnedTimeMin, Max = p.DespawnedTimeMax });
        float multiplier = EnemyBalance.Respawn;
        parent.DespawnedTimeMin = state.Min * multiplier;
        parent.DespawnedTimeMax = state.Max * multiplier;
        // A running respawn timer is rescaled by the ratio of multipliers. For example, 10 s left
        // under Factor 1 becomes 20 s when the multiplier turns 2.
        if (timer && !parent.Spawned && parent.DespawnedTimer > 0f && !Mathf.Approximately(state.Factor, multiplier))
            parent.DespawnedTimer *= multiplier / state.Factor;
        // Records the applied multiplier so the next change is measured against it.
        state.Factor = multiplier;
    }

    [HarmonyPatch(typeof(EnemyParent), nameof(EnemyParent.Despawn))]
    private static class Despawn
    {
        [HarmonyPrefix]
        private static void Prefix(EnemyParent __instance) => Refresh(__instance, false);
    }

    [HarmonyPatch(typeof(EnemyParent), nameof(EnemyParent.Update))]
    private static class Live
    {
        [HarmonyPostfix]
        private static void Postfix(EnemyParent __instance) => Refresh(__instance, true);
    }

    [HarmonyPostfix]
    private static void Postfix(EnemyParent __instance) => Refresh(__instance, false);
}
