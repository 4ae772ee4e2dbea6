// Stand-in for the game's ItemGrenadeHuman: marks the human grenade.
using UnityEngine;

public class ItemGrenadeHuman : MonoBehaviour
{
}
