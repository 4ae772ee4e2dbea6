// Stand-in for the game's EnemyBirthdayBoy: a birthday enemy that charges the player from under or over it.
using UnityEngine;

public class EnemyBirthdayBoy : MonoBehaviour
{
    public Enemy enemy;

    public void Awake()
    {
        enemy = GetComponent<Enemy>();
    }

    public void StateAttackUnder()
    {
        MoveToTarget(enemy.NavMeshAgent.DefaultSpeed * 2f);
    }

    public void StateAttackUnderEnd()
    {
        MoveToTarget(enemy.NavMeshAgent.DefaultSpeed);
    }

    public void StateAttackOver()
    {
        MoveToTarget(enemy.NavMeshAgent.DefaultSpeed * 2f);
    }

    private void MoveToTarget(float speed)
    {
        if (enemy == null || !enemy.HasNavMeshAgent || enemy.TargetPlayerAvatar == null)
            return;
        enemy.NavMeshAgent.SetDestination(enemy.TargetPlayerAvatar.transform.position);
        enemy.NavMeshAgent.OverrideAgent(speed, enemy.NavMeshAgent.DefaultAcceleration, 0.2f);
    }
}
