// Stand-in for the game's EnemyStateChase: how long an enemy keeps chasing its target.
using UnityEngine;

public class EnemyStateChase : MonoBehaviour
{
    public Enemy Enemy;
    public float StateTimer;
    public float VisionTimer;

    public void Awake()
    {
        if (Enemy == null)
            Enemy = GetComponent<Enemy>();
    }

    // Chases while the target is seen; memory of the target runs out, then the state ends.
    public void Update()
    {
        if (Enemy == null)
            return;
        if (Enemy.CurrentState == EnemyState.ChaseBegin)
        {
            StateTimer = 10f;
            VisionTimer = 3f;
            Enemy.CurrentState = EnemyState.Chase;
        }
        if (Enemy.CurrentState != EnemyState.Chase)
            return;

        PlayerAvatar target = Enemy.TargetPlayerAvatar;
        bool seen = target != null && Enemy.HasVision && target.photonView != null
            && Enemy.Vision.VisionTriggered.TryGetValue(target.photonView.ViewID, out bool inSight) && inSight;
        if (seen)
            VisionTimer = 3f;
        else
            VisionTimer -= Time.deltaTime;
        StateTimer -= Time.deltaTime;

        if (target != null && Enemy.HasNavMeshAgent)
            Enemy.NavMeshAgent.SetDestination(target.transform.position);
        if (StateTimer <= 0f || VisionTimer <= 0f)
            Enemy.CurrentState = EnemyState.ChaseEnd;
    }
}
