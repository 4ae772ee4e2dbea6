// Stand-in for the game's EnemyStateInvestigate: sends an enemy to a noise and raises the event.
using UnityEngine;
using UnityEngine.Events;

public class EnemyStateInvestigate : MonoBehaviour
{
    public Enemy Enemy;
    public UnityEvent onInvestigateTriggered = new UnityEvent();
    public Vector3 onInvestigateTriggeredPosition;
    public bool onInvestigateTriggeredPathfindOnly;

    public void Awake()
    {
        if (Enemy == null)
            Enemy = GetComponent<Enemy>();
    }

    public void Set(Vector3 position, bool pathfindOnly)
    {
        onInvestigateTriggeredPosition = position;
        onInvestigateTriggeredPathfindOnly = pathfindOnly;
        if (Enemy != null && Enemy.CurrentState != EnemyState.Spawn && Enemy.CurrentState != EnemyState.Despawn
            && Enemy.CurrentState != EnemyState.Stunned)
            Enemy.CurrentState = EnemyState.Investigate;
        onInvestigateTriggered.Invoke();
    }
}
