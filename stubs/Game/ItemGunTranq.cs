// Stand-in for the game's ItemGunTranq: marks a gun whose darts put targets to sleep.
using UnityEngine;

public class ItemGunTranq : MonoBehaviour
{
}
