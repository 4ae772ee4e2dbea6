// Stand-in for the game's EnemyTick: a tick that returns to its path after a jump.
using UnityEngine;

public class EnemyTick : MonoBehaviour
{
    public Enemy enemy;

    public void Awake()
    {
        enemy = GetComponent<Enemy>();
    }

    public void StateMoveBackToNavMesh()
    {
        enemy.MoveToTarget(enemy.NavMeshAgent.DefaultSpeed);
    }
}
