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
