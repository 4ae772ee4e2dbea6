// Stand-in for the game's ItemGrenadeDuctTaped: marks the duct-taped grenade.
using UnityEngine;

public class ItemGrenadeDuctTaped : MonoBehaviour
{
}
