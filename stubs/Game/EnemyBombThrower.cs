// Stand-in for the game's EnemyBombThrower: an enemy with head and melee attacks on cooldowns, backing away from close players.
using UnityEngine;

public class EnemyBombThrower : MonoBehaviour
{
    public Enemy enemy;
    public float headAttackCooldown;
    public float meleeCooldown;

    public void Awake()
    {
        enemy = GetComponent<Enemy>();
    }

    public void Update()
    {
        if (headAttackCooldown > 0f)
            headAttackCooldown -= Time.deltaTime;
        if (meleeCooldown > 0f)
            meleeCooldown -= Time.deltaTime;
    }

    // Walks away from the target player at its normal speed.
    public void BackAwayLogic()
    {
        if (enemy == null || !enemy.HasNavMeshAgent || enemy.TargetPlayerAvatar == null)
            return;
        Vector3 away = enemy.transform.position - enemy.TargetPlayerAvatar.transform.position;
        enemy.NavMeshAgent.SetDestination(enemy.transform.position + away.normalized * 3f);
        enemy.NavMeshAgent.OverrideAgent(enemy.NavMeshAgent.DefaultSpeed, enemy.NavMeshAgent.DefaultAcceleration, 0.2f);
    }
}
