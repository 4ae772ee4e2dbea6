// Stand-in for the game's EnemyDuck: the duck that follows a player and returns to its path.
using UnityEngine;

public class EnemyDuck : MonoBehaviour
{
    public Enemy enemy;

    public void Awake()
    {
        enemy = GetComponent<Enemy>();
    }

    public void StateGoToPlayerUnder()
    {
        enemy.MoveToTarget(enemy.NavMeshAgent.DefaultSpeed * 1.5f);
    }

    public void StateGoToPlayerOver()
    {
        enemy.MoveToTarget(enemy.NavMeshAgent.DefaultSpeed * 1.5f);
    }

    public void StateMoveBackToNavMesh()
    {
        enemy.MoveToTarget(enemy.NavMeshAgent.DefaultSpeed);
    }
}
