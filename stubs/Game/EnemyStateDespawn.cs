// Stand-in for the game's EnemyStateDespawn: an enemy's own way out of the level.
using UnityEngine;

public class EnemyStateDespawn : MonoBehaviour
{
    public Enemy Enemy;
    public bool ChaseDespawn = true;

    public void Awake()
    {
        if (Enemy == null)
            Enemy = GetComponent<Enemy>();
    }

    public void Despawn()
    {
        if (Enemy != null && Enemy.EnemyParent != null)
            Enemy.EnemyParent.Despawn();
    }
}
