// Stand-in for the game's EnemyGnome: a small enemy that runs to the player to attack.
using UnityEngine;

public class EnemyGnome : MonoBehaviour
{
    public Enemy enemy;
    public float attackCooldown;

    public void Awake()
    {
        enemy = GetComponent<Enemy>();
    }

    public void Update()
    {
        if (attackCooldown > 0f)
            attackCooldown -= Time.deltaTime;
    }

    public void StateMoveUnder()
    {
        MoveToTarget(enemy.NavMeshAgent.DefaultSpeed * 1.5f);
    }

    public void StateMoveOver()
    {
        MoveToTarget(enemy.NavMeshAgent.DefaultSpeed * 1.5f);
    }

    public void StateMoveBack()
    {
        MoveToTarget(enemy.NavMeshAgent.DefaultSpeed);
    }

    private void MoveToTarget(float speed)
    {
        if (enemy == null || !enemy.HasNavMeshAgent || enemy.TargetPlayerAvatar == null)
            return;
        enemy.NavMeshAgent.SetDestination(enemy.TargetPlayerAvatar.transform.position);
        enemy.NavMeshAgent.OverrideAgent(speed, enemy.NavMeshAgent.DefaultAcceleration, 0.2f);
    }
}
