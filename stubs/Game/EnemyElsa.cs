// Stand-in for the game's EnemyElsa: an enemy that grows big and rushes the player.
using UnityEngine;

public class EnemyElsa : MonoBehaviour
{
    public Enemy enemy;

    public void Awake()
    {
        enemy = GetComponent<Enemy>();
    }

    public void StateGoToPlayerOverBig()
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
