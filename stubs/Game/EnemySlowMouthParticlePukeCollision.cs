// Stand-in for the game's EnemySlowMouthParticlePukeCollision: the slow mouth's puke particles that hurt what they hit.
using UnityEngine;

public class EnemySlowMouthParticlePukeCollision : MonoBehaviour
{
    public HurtCollider hurtCollider;
}
