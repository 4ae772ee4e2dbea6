// Stand-in for the game's EnemyShadow: an enemy that cools down after an attack.
using UnityEngine;

public class EnemyShadow : MonoBehaviour
{
    public Enemy enemy;
    public float stateTimer;

    public void Awake()
    {
        enemy = GetComponent<Enemy>();
    }

    // Cools down until the state time runs out, then goes back to roaming.
    public void StateCoolDown()
    {
        stateTimer -= Time.deltaTime;
        if (stateTimer <= 0f && enemy != null)
            enemy.CurrentState = EnemyState.Roaming;
    }
}
