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
        enemy.MoveToTarget(enemy.NavMeshAgent.DefaultSpeed * 2f);
    }

    public void StateAttackUnderEnd()
    {
        enemy.MoveToTarget(enemy.NavMeshAgent.DefaultSpeed);
    }

    public void StateAttackOver()
    {
        enemy.MoveToTarget(enemy.NavMeshAgent.DefaultSpeed * 2f);
    }
}
