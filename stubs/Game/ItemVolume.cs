// Stand-in for the game's ItemVolume: a shop or truck slot where an item of a given size is placed.
using UnityEngine;

public class ItemVolume : MonoBehaviour
{
    public SemiFunc.itemVolume itemVolume;
    public SemiFunc.itemSecretShopType itemSecretShopType;
}
