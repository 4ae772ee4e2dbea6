// Stand-in for the game's EnemyStateStunned: keeps an enemy stunned for a time.
using UnityEngine;

public class EnemyStateStunned : MonoBehaviour
{
    public Enemy enemy;
    public float stunTimer;

    public void Awake()
    {
        if (enemy == null)
            enemy = GetComponent<Enemy>();
    }

    public void Update()
    {
        if (stunTimer <= 0f)
            return;
        stunTimer -= Time.deltaTime;
        if (stunTimer <= 0f && enemy != null && enemy.CurrentState == EnemyState.Stunned)
            enemy.CurrentState = EnemyState.Roaming;
    }

    public void Set(float time)
    {
        stunTimer = Mathf.Max(stunTimer, time);
        if (enemy != null)
            enemy.CurrentState = EnemyState.Stunned;
    }
}
