// Stand-in for the game's EnemyGnome: a small enemy that runs to the player and hits them.
using UnityEngine;

public class EnemyGnome : MonoBehaviour
{
    public Enemy enemy;
    public float attackCooldown;

    public void Awake()
    {
        enemy = GetComponent<Enemy>();
    }

    // The attack: once its cooldown is over, the host's gnome hits a player within reach, which
    // hurts them and sets the cooldown again.
    public void Update()
    {
        if (attackCooldown > 0f)
        {
            attackCooldown -= Time.deltaTime;
            return;
        }
        if (!SemiFunc.IsMasterClientOrSingleplayer() || enemy.IsStunned())
            return;
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
        {
            if (player == null || player.isDisabled || Vector3.Distance(player.transform.position, transform.position) > 1.5f)
                continue;
            player.playerHealth.HurtOther(10, transform.position, false, SemiFunc.EnemyGetIndex(enemy));
            attackCooldown = 2f;
            return;
        }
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
