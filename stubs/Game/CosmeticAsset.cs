// Stand-in for the game's CosmeticAsset: the shop entry of one cosmetic piece.
using System.Collections.Generic;
using UnityEngine;

public class CosmeticAsset : ScriptableObject
{
    public enum Status
    {
        Active,
        Hidden,
        Disabled
    }

    public string assetId;
    public string assetName;
    public SemiFunc.CosmeticType type;
    public SemiFunc.Rarity rarity;
    public Status status;
    public List<CosmeticCustomCondition.Type> customTypeList = new List<CosmeticCustomCondition.Type>();
    public bool tintable;
    public Sprite icon;
    public PrefabRef prefab;
}
