using UnityEngine;

namespace IncreaseHardMod.Patches.Effects;

/// <summary>
/// The late joiner's own repairs once the host's snapshot is in: enemies that were spawned before
/// the join are put on the director's list, and a local health that never got its first value is
/// set from the saved stats.
/// </summary>
internal static class LateJoinController
{
    private static float _nextEnemyCheck;

    /// <summary>
    /// Once a second, for a late joiner in a generated level: every enemy in the scene that the
    /// director does not list yet is added, so the plug-in's enemy loops see it.
    /// </summary>
    internal static void EnsureEnemyRegistrations()
    {
        if (LateJoinProgress.JoinedLateAt < 0f || LateJoinProgress.Waiting || Time.realtimeSinceStartup < _nextEnemyCheck
            || EnemyDirector.instance == null || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
            return;
        _nextEnemyCheck = Time.realtimeSinceStartup + 1f;
        var spawned = EnemyDirector.instance.enemiesSpawned;
        if (spawned == null) return;
        foreach (EnemyParent parent in Object.FindObjectsOfType<EnemyParent>())
        {
            if (parent != null && !spawned.Contains(parent))
            {
                spawned.Add(parent);
                Plugin.Log.LogInfo("[LateJoin] Registered enemy spawned before the join: " + parent.enemyName + ".");
            }
        }
    }

    /// <summary>
    /// After the snapshot, a local health that is still unset takes the saved value (or the
    /// maximum when nothing is saved), so the blocked heals and hurts work again.
    /// </summary>
    internal static void EnsureLocalHealthInitialized()
    {
        if (LateJoinProgress.JoinedLateAt < 0f || LateJoinProgress.Waiting) return;
        PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
        PlayerHealth health = local != null ? local.playerHealth : null;
        StatsManager stats = StatsManager.instance;
        if (health == null || health.healthSet || stats == null || health.maxHealth <= 0) return;
        string steam = SemiFunc.PlayerGetSteamID(local);
        int saved = string.IsNullOrEmpty(steam) ? 0 : stats.GetPlayerHealth(steam);
        health.health = saved > 0 ? Mathf.Min(saved, health.maxHealth) : health.maxHealth;
        health.healthSet = true;
        Plugin.Log.LogInfo($"[LateJoin] Local health initialised at {health.health}/{health.maxHealth}.");
    }
}
