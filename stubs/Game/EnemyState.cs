// Stand-in for the game's EnemyState: the state an enemy's behaviour is in.
public enum EnemyState
{
    None,
    Spawn,
    Idle,
    Roaming,
    Investigate,
    ChaseBegin,
    Chase,
    ChaseSlow,
    ChaseEnd,
    LookUnder,
    Stunned,
    Leave,
    Despawn
}
