// Stand-in for the game's EnemySnatcher: an enemy with tongue, punch and kick attacks, each on its own cooldown, and per-player cooldowns.
using System.Collections.Generic;
using UnityEngine;

public class EnemySnatcher : MonoBehaviour
{
    public float mainAttackCooldownTimer;
    public float tongueAttackRecoveryTimer;
    public float attackPauseTimer;
    public float frontPunchCooldownTimer;
    public float backKickCooldownTimer;

    public float tongueAttackCooldown = 2f;
    public float playerAttackRecovery = 6f;
    public float defensiveAttackRecovery = 4f;

    public Dictionary<PlayerAvatar, float> playerAttackCooldowns = new Dictionary<PlayerAvatar, float>();
    public Dictionary<PlayerAvatar, float> defensiveAttackPlayerCooldowns = new Dictionary<PlayerAvatar, float>();

    public void Update()
    {
        float dt = Time.deltaTime;
        mainAttackCooldownTimer = Mathf.Max(0f, mainAttackCooldownTimer - dt);
        tongueAttackRecoveryTimer = Mathf.Max(0f, tongueAttackRecoveryTimer - dt);
        attackPauseTimer = Mathf.Max(0f, attackPauseTimer - dt);
        frontPunchCooldownTimer = Mathf.Max(0f, frontPunchCooldownTimer - dt);
        backKickCooldownTimer = Mathf.Max(0f, backKickCooldownTimer - dt);
        Tick(playerAttackCooldowns, dt);
        Tick(defensiveAttackPlayerCooldowns, dt);
    }

    public float TongueAttackCooldownTime()
    {
        return tongueAttackCooldown;
    }

    public void PlayerAttackCooldownSet(PlayerAvatar _player)
    {
        if (_player != null)
            playerAttackCooldowns[_player] = TongueAttackCooldownTime() + playerAttackRecovery;
    }

    public void DefensiveAttackPlayerCooldownSet(PlayerAvatar _player)
    {
        if (_player != null)
            defensiveAttackPlayerCooldowns[_player] = TongueAttackCooldownTime() + defensiveAttackRecovery;
    }

    private static void Tick(Dictionary<PlayerAvatar, float> cooldowns, float dt)
    {
        foreach (PlayerAvatar player in new List<PlayerAvatar>(cooldowns.Keys))
        {
            float left = cooldowns[player] - dt;
            if (left <= 0f || player == null)
                cooldowns.Remove(player);
            else
                cooldowns[player] = left;
        }
    }
}
