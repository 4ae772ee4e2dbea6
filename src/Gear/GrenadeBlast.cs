/*
 * A component that stores a reference to a grenade's recorded thrower.
 */
using UnityEngine;

namespace IncreaseHardMod.Gear
{
    internal sealed class GrenadeBlast : MonoBehaviour
    {
        internal PlayerAvatar Thrower;
    }
}
