/*
 * Tracks a shock effect on enemies and on the local player. Enemy expiry times live in a static
 * dictionary, and the local player has a single expiry time. MarkEnemy and ShockLocal only ever
 * extend these times, capping each new shock at 30 seconds. The Controller component turns the
 * stored times into effects: on the master it slows shocked enemies' nav agents, and on every
 * client it reduces the local player's stamina regain. ShockSpark attaches a flickering light to a
 * marked enemy until its shock ends.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using IncreaseHardMod.Skills;
using IncreaseHardMod.Upgrades;
using UnityEngine;

namespace IncreaseHardMod.Gear;

/// <summary>Shock effect: slows marked enemies and the local player, and reduces the local player's stamina regain.</summary>
internal static class Shock
{
    private static readonly Dictionary<Enemy, float> Enemies = [];
    internal const byte EnemyKind = 3;
    internal const float SlowFactor = 0.5f;
    internal const float StaminaFactor = 0.5f;
    internal const float MonsterDamageFactor = 0.75f;
    private static float _localUntil;

    internal static bool IsShocked(Enemy enemy) => enemy != null && Enemies.TryGetValue(enemy, out float until) && until > Time.time;
    internal static bool LocalShocked => Time.time < _localUntil;

    internal static void MarkEnemy(Enemy enemy, float seconds)
    {
        if (enemy == null || seconds <= 0f) { return; }
        // Max keeps the later expiry, so a short shock never cuts a longer one. Example: old
        // expiry 110, time 100, seconds 45 gives min(45, 30) = 30, so 130 is kept. The spark is
        // reused or added and given the same end time.
        Enemies[enemy] = Mathf.Max(Enemies.TryGetValue(enemy, out float old) ? old : 0, Time.time + Mathf.Min(seconds, 30f));
        (enemy.GetComponent<ShockSpark>() ?? enemy.gameObject.AddComponent<ShockSpark>()).Until = Enemies[enemy];
    }
    internal static void ShockLocal(float seconds)
    {
        if (seconds <= 0f) { return; }
        _localUntil = Mathf.Max(_localUntil, Time.time + Mathf.Min(seconds, 30f));
        // The speed override is given the full remaining time, so each new shock refreshes the
        // slow to the latest expiry.
        if (PlayerController.instance != null) { PlayerController.instance.OverrideSpeed(SlowFactor, _localUntil - Time.time, -1f); }
    }

    internal sealed class Controller : MonoBehaviour
    {
        private float _lastEnergy;
        private PlayerController _controller;

        private void Update()
        {
            if (Enemies.Count == 0) { return; }
            bool master = SemiFunc.IsMasterClientOrSingleplayer();
            List<Enemy> expired = null;
            foreach (KeyValuePair<Enemy, float> entry in Enemies)
            {
                Enemy enemy = entry.Key;
                // Destroyed or expired entries are collected and removed after the loop, because
                // changing a Dictionary during enumeration throws.
                if (enemy == null || entry.Value <= Time.time) { (expired ??= []).Add(enemy); continue; }
                // Only the master or a singleplayer game moves agents; on other clients the entry
                // still drives IsShocked and the spark.
                if (!master || !enemy.HasNavMeshAgent || enemy.NavMeshAgent == null) { continue; }
                // The override lasts 0.2 s and is renewed every frame, so it lapses shortly after
                // the entry is removed.
                enemy.NavMeshAgent.OverrideAgent(
                    enemy.NavMeshAgent.DefaultSpeed * SlowFactor,
                    enemy.NavMeshAgent.DefaultAcceleration * SlowFactor, 0.2f);
            }
            if (expired != null) { foreach (Enemy enemy in expired) { Enemies.Remove(enemy); } }
        }

        // While the local player is shocked, the stamina regained since the last frame is reduced.
        private void LateUpdate()
        {
            PlayerController player = PlayerController.instance;
            // When the player instance changes, the baseline is reset so the first frame does not
            // count the whole energy value as regain.
            if (player != _controller) { _controller = player; _lastEnergy = player != null ? player.EnergyCurrent : 0f; }
            if (player == null) { return; }
            float energy = player.EnergyCurrent;
            float gain = energy - _lastEnergy;
            // Only per-frame gains between 0 and 20 are reduced; larger jumps pass through
            // unchanged. Example: energy going from 10 to 14 is a gain of 4, so energy becomes 12.
            if (LocalShocked && gain > 0f && gain < 20f) { energy -= gain * StaminaFactor; player.EnergyCurrent = energy; }
            // The reduced value becomes the baseline, so the next frame's gain is measured from
            // it.
            _lastEnergy = energy;
        }
    }

    private sealed class ShockSpark : MonoBehaviour
    {
        internal float Until;
        private Light _light;

        private void Update()
        {
            // On expiry, the light's host object and the component itself are both destroyed; a
            // later MarkEnemy adds a new spark.
            if (Time.time >= Until) { if (_light != null) { Destroy(_light.gameObject); } Destroy(this); return; }
            if (_light == null)
            {
                GameObject host = new("IHM Shock Spark");
                host.transform.SetParent(transform, false);
                host.transform.localPosition = Vector3.up;
                _light = host.AddComponent<Light>();
                _light.type = LightType.Point;
                _light.color = new Color(.55f, .8f, 1f);
                _light.range = 3f;
                _light.shadows = LightShadows.None;
            }
            // Each frame there is a 25% chance the light goes dark; otherwise its intensity is
            // between 1.2 and 3.2, which produces the flicker.
            _light.intensity = Random.value < .25f ? 0f : 1.2f + Random.value * 2f;
        }
    }
}
