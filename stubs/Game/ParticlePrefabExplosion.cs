// Stand-in for the game's ParticlePrefabExplosion: a spawned explosion that hands its size and damage to its hurt collider, gone a moment later.
using UnityEngine;

public class ParticlePrefabExplosion : MonoBehaviour
{
    public HurtCollider HurtCollider;
    public bool SkipHurtColliderSetup;
    public float explosionSize = 1f;
    public int explosionDamage;
    public int explosionDamageEnemy;
    public float forceMultiplier = 1f;
    public PlayerAvatar playerCausingHurt;
    public ParticleSystem particleFire;
    public ParticleSystem particleSmoke;

    public void Start()
    {
        Destroy(gameObject, 0.2f);
        if (SkipHurtColliderSetup || HurtCollider == null)
            return;
        HurtCollider.playerDamage = explosionDamage;
        HurtCollider.enemyDamage = explosionDamageEnemy;
        HurtCollider.physHitForce = 10f * forceMultiplier;
        HurtCollider.enemyHitForce = 10f * forceMultiplier;
        HurtCollider.playerCausingHurt = playerCausingHurt;
        HurtCollider.transform.localScale = Vector3.one * explosionSize;
    }
}
