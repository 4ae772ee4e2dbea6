// Stand-in for the game's ItemGrenadeExplosive: an explosive grenade: its blast hurts what it hits.
using UnityEngine;

public class ItemGrenadeExplosive : MonoBehaviour
{
    public void Start() => ExplodeOnDetonate(this, 75, 160);

    // Has the grenade's explosion go off where it is, with these damages, when it detonates.
    internal static void ExplodeOnDetonate(MonoBehaviour grenade, int playerDamage, int enemyDamage)
    {
        ParticleScriptExplosion explosion = grenade.GetComponent<ParticleScriptExplosion>();
        ItemGrenade item = grenade.GetComponent<ItemGrenade>();
        if (explosion != null && item != null)
            item.onDetonate.AddListener(() => explosion.Spawn(grenade.transform.position, 1.2f, playerDamage, enemyDamage, 4f));
    }
}
