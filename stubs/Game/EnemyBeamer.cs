// Stand-in for the game's EnemyBeamer: an enemy firing a laser on a cooldown, resting after each attack.
using UnityEngine;

public class EnemyBeamer : MonoBehaviour
{
    public Enemy enemy;
    public float laserCooldown;
    public float stateTimer;

    public void Awake()
    {
        enemy = GetComponent<Enemy>();
    }

    public void Update()
    {
        if (laserCooldown > 0f)
            laserCooldown -= Time.deltaTime;
    }

    // Rests until the state time runs out, then goes back to roaming.
    public void StateAttackEnd()
    {
        stateTimer -= Time.deltaTime;
        if (stateTimer <= 0f && enemy != null)
            enemy.CurrentState = EnemyState.Roaming;
    }
}
