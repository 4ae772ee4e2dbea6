/*
 * Plain HUD data types: the screen corners elements can sit in, the labels, colours and link flag
 * for one tree entry, and the player conditions the HUD can show.
 */
using UnityEngine;

namespace IncreaseHardMod.Hud
{
    internal enum HudCorner
    {
        TopRight = 0,
        TopLeft = 1,
        UpperCentre = 2,
        BottomCentre = 3,
    }

    internal struct HudTreeLook
    {
        public string Name;
        public string Value;
        public Color Fill;
        public Color Edge;
        public Color Text;
        public Color ValueColour;
        public bool Linked;
    }

    /// <summary>
    /// Values 5 to 13 carry the nine Affliction names in the same order, offset by 5 (Burning 0
    /// becomes 5, Seized 8 becomes 13).
    /// </summary>
    internal enum PlayerCondition
    {
        Frozen = 0,
        Poisoned = 1,
        Sedated = 2,
        Netted = 3,
        Shocked = 4,
        Burning = 5,
        Electrified = 6,
        Constricted = 7,
        Petrified = 8,
        Bleeding = 9,
        Venom = 10,
        Slowed = 11,
        Dragged = 12,
        Seized = 13,
    }
}
