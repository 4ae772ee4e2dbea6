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
        enemy.MoveToTarget(enemy.NavMeshAgent.DefaultSpeed * 1.5f);
    }

    public void StateMoveOver()
    {
        enemy.MoveToTarget(enemy.NavMeshAgent.DefaultSpeed * 1.5f);
    }

    public void StateMoveBack()
    {
        enemy.MoveToTarget(enemy.NavMeshAgent.DefaultSpeed);
    }
}
