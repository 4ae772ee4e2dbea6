// Stand-in for the game's EnemyOogly: an enemy whose attack waits on a cooldown.
using UnityEngine;

public class EnemyOogly : MonoBehaviour
{
    public float attackCooldownTimer;

    public void Update()
    {
        if (attackCooldownTimer > 0f)
            attackCooldownTimer -= Time.deltaTime;
    }
}
