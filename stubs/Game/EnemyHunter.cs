// Stand-in for the game's EnemyHunter: an enemy that shoots, then waits before doing anything else.
using UnityEngine;

public class EnemyHunter : MonoBehaviour
{
    public Enemy enemy;
    public float stateTimer;

    public void Awake()
    {
        enemy = GetComponent<Enemy>();
    }

    // Waits until the state time runs out, then goes back to roaming.
    public void StateShootEnd()
    {
        stateTimer -= Time.deltaTime;
        if (stateTimer <= 0f && enemy != null)
            enemy.CurrentState = EnemyState.Roaming;
    }
}
