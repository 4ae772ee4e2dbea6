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
        enemy.MoveToTarget(enemy.NavMeshAgent.DefaultSpeed * 2f);
    }
}
