// Stand-in for the game's EnemyValuableExplosion: the blast of a broken enemy soul.
using UnityEngine;

public class EnemyValuableExplosion : MonoBehaviour
{
    public ParticleScriptExplosion particleScriptExplosion;

    public void Start()
    {
        if (particleScriptExplosion == null)
            particleScriptExplosion = GetComponent<ParticleScriptExplosion>();
    }
}
