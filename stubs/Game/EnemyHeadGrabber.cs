// Stand-in for the game's EnemyHeadGrabber: an enemy that grabs heads and moves over obstacles to them.
using UnityEngine;

public class EnemyHeadGrabber : MonoBehaviour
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

    public void GotoOverLogic()
    {
        enemy.MoveToTarget(enemy.NavMeshAgent.DefaultSpeed * 1.5f);
    }
}
