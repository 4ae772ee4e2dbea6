// Stand-in for the game's ItemGrenadeStun: a stun grenade: its blast stuns what it hits.
using UnityEngine;

public class ItemGrenadeStun : MonoBehaviour
{
    public GameObject stunExplosion;

    public void Start()
    {
        ItemGrenade grenade = GetComponent<ItemGrenade>();
        if (grenade != null) grenade.onDetonate.AddListener(Explosion);
    }

    public void Explosion()
    {
        if (stunExplosion == null) return;
        GameObject blast = Object.Instantiate<GameObject>(stunExplosion, transform.position, transform.rotation);
        blast.SetActive(true);
    }
}
