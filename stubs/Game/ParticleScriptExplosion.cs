// Stand-in for the game's ParticleScriptExplosion: spawns an explosion with a size and damage.
using UnityEngine;

public class ParticleScriptExplosion : MonoBehaviour
{
    public ExplosionPreset explosionPreset;
    public PlayerAvatar playerCausingHurtOverride;
    public bool playerHitFullRuckusOverride;

    public ParticlePrefabExplosion Spawn(Vector3 position, float size, int damage, int enemyDamage, float forceMulti = 1f, bool onlyParticleEffect = false, bool disableSound = false)
    {
        GameObject prefab = Resources.Load<GameObject>("Effects/Part Prefab Explosion");
        GameObject explosionObject = prefab != null
            ? Instantiate(prefab, position, Quaternion.identity)
            : new GameObject("Part Prefab Explosion");
        explosionObject.transform.position = position;
        ParticlePrefabExplosion explosion = explosionObject.GetComponent<ParticlePrefabExplosion>();
        if (explosion == null)
            explosion = explosionObject.AddComponent<ParticlePrefabExplosion>();
        explosion.explosionSize = size;
        explosion.explosionDamage = damage;
        explosion.explosionDamageEnemy = enemyDamage;
        explosion.forceMultiplier = forceMulti * (explosionPreset != null ? explosionPreset.explosionForceMultiplier : 1f);
        explosion.SkipHurtColliderSetup = onlyParticleEffect;
        explosion.playerCausingHurt = playerCausingHurtOverride;
        return explosion;
    }
}
