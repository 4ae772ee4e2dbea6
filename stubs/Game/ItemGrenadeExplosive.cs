// Stand-in for the game's ItemGrenadeExplosive: marks an explosive grenade.
using UnityEngine;

public class ItemGrenadeExplosive : MonoBehaviour
{
}
