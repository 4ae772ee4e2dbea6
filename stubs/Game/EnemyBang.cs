// Stand-in for the game's EnemyBang: a small exploding enemy that runs to the player, faster when under or over it.
using UnityEngine;

public class EnemyBang : MonoBehaviour
{
    public Enemy enemy;

    public void Awake()
    {
        enemy = GetComponent<Enemy>();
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
