// Stand-in for the game's EnemySlowMouth: a floating mouth that goes to the player and back to its path.
using UnityEngine;

public class EnemySlowMouth : MonoBehaviour
{
    public Enemy enemy;

    public void Awake()
    {
        enemy = GetComponent<Enemy>();
    }

    public void StateGoToPlayerOver()
    {
        MoveToTarget(enemy.NavMeshAgent.DefaultSpeed * 1.5f);
    }

    public void StateGoToPlayerUnder()
    {
        MoveToTarget(enemy.NavMeshAgent.DefaultSpeed * 1.5f);
    }

    public void StateMoveBackToNavmesh()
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
