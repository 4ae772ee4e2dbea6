// Stand-in for the game's CosmeticWorldObject: a cosmetic box lying in the level.
using UnityEngine;

public class CosmeticWorldObject : MonoBehaviour
{
    public SemiFunc.Rarity rarity;
}
