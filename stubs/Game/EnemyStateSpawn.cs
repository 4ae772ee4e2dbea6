// Stand-in for the game's EnemyStateSpawn: raises its event when the enemy spawns, then ends the spawn state.
using UnityEngine;
using UnityEngine.Events;

public class EnemyStateSpawn : MonoBehaviour
{
    public Enemy Enemy;
    public float StateTimer;
    public UnityEvent OnSpawn = new UnityEvent();

    private bool _stateImpulse = true;

    public void Awake()
    {
        if (Enemy == null)
            Enemy = GetComponent<Enemy>();
    }

    // On the first frame of the spawn state the event is raised; a second later the enemy is idle.
    public void Update()
    {
        if (Enemy == null || Enemy.CurrentState != EnemyState.Spawn)
        {
            _stateImpulse = true;
            return;
        }
        if (_stateImpulse)
        {
            _stateImpulse = false;
            StateTimer = 1f;
            OnSpawn.Invoke();
            return;
        }
        StateTimer -= Time.deltaTime;
        if (StateTimer <= 0f)
            Enemy.CurrentState = EnemyState.Idle;
    }
}
