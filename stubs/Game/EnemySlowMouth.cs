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
        enemy.MoveToTarget(enemy.NavMeshAgent.DefaultSpeed * 1.5f);
    }

    public void StateGoToPlayerUnder()
    {
        enemy.MoveToTarget(enemy.NavMeshAgent.DefaultSpeed * 1.5f);
    }

    public void StateMoveBackToNavmesh()
    {
        enemy.MoveToTarget(enemy.NavMeshAgent.DefaultSpeed);
    }
}
