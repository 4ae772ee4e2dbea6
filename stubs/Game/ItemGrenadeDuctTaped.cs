// Stand-in for the game's ItemGrenadeDuctTaped: a duct-taped grenade: its blast hurts what it hits.
using UnityEngine;

public class ItemGrenadeDuctTaped : MonoBehaviour
{
    public void Start() => ItemGrenadeExplosive.ExplodeOnDetonate(this, 50, 100);
}
