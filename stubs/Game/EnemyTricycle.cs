// Stand-in for the game's EnemyTricycle: an enemy whose attack waits on a cooldown.
using UnityEngine;

public class EnemyTricycle : MonoBehaviour
{
    public float attackCooldown;

    public void Update()
    {
        if (attackCooldown > 0f)
            attackCooldown -= Time.deltaTime;
    }
}
