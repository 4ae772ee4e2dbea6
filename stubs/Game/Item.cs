// Stand-in for the game's Item: the asset describing one buyable item.
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName = "N/A";
    public string itemNameLocalized;
    public string description = "";
    public bool disabled;
    public SemiFunc.itemType itemType;
    public SemiFunc.itemVolume itemVolume;
    public SemiFunc.itemSecretShopType itemSecretShopType;
    public PrefabRef prefab;
    public Value value;
    public ColorPresets colorPreset;
    public Sprite emojiIcon;
    public int maxAmount = 1;
    public int maxAmountInShop = 1;
    public bool maxPurchase;
    public int maxPurchaseAmount = 1;
    public int minPlayerCount = 1;
    public bool physicalItem = true;
    public Quaternion spawnRotationOffset = Quaternion.identity;
}
