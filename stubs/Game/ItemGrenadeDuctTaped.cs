// Stand-in for the game's ItemGrenadeDuctTaped: a duct-taped grenade: its blast hurts what it hits.
using UnityEngine;

public class ItemGrenadeDuctTaped : MonoBehaviour
{
    public ParticleScriptExplosion particleScriptExplosion;

    public void Start()
    {
        particleScriptExplosion = GetComponent<ParticleScriptExplosion>();
        ItemGrenade grenade = GetComponent<ItemGrenade>();
        if (grenade != null) grenade.onDetonate.AddListener(Explosion);
    }

    public void Explosion()
    {
        if (particleScriptExplosion != null)
            particleScriptExplosion.Spawn(transform.position, 1.2f, 50, 100, 4f);
    }
}
