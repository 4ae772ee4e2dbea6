// Stand-in for the game's ItemGrenadeShockwave: a shockwave grenade: its blast pushes what it hits.
using UnityEngine;

public class ItemGrenadeShockwave : MonoBehaviour
{
    public GameObject shockwavePrefab;

    public void Start()
    {
        ItemGrenade grenade = GetComponent<ItemGrenade>();
        if (grenade != null) grenade.onDetonate.AddListener(Explosion);
    }

    public void Explosion()
    {
        if (shockwavePrefab == null) return;
        GameObject blast = Object.Instantiate<GameObject>(shockwavePrefab, transform.position, transform.rotation);
        blast.SetActive(true);
    }
}
