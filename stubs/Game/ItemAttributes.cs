// Stand-in for the game's ItemAttributes: an item instance's asset, names and shop price.
using Photon.Pun;
using UnityEngine;

public class ItemAttributes : MonoBehaviour
{
    public PhotonView photonView;
    public PhysGrabObject physGrabObject;
    public Item item;
    public string instanceName;
    public string itemName;
    public string cachedItemName;
    public ColorPresets colorPreset;
    public Sprite icon;
    public int value;
    public bool shopItem;

    public void Awake()
    {
        photonView = GetComponent<PhotonView>();
        physGrabObject = GetComponent<PhysGrabObject>();
    }

    public void Start()
    {
        if (item != null)
        {
            itemName = item.itemName;
            if (colorPreset == null) colorPreset = item.colorPreset;
        }
        shopItem = SemiFunc.RunIsShop();
        RefreshLocalizations();
        if (shopItem && SemiFunc.IsMasterClientOrSingleplayer()) GetValue();
        // A bought item that spawns in a level takes one of the run's names for it.
        if (item != null && SemiFunc.RunIsLevel() && SemiFunc.IsMasterClientOrSingleplayer() && StatsManager.instance != null && ItemManager.instance != null)
        {
            StatsManager.instance.ItemFetchName(item.name, this, photonView != null ? photonView.ViewID : 0);
            ItemManager.instance.spawnedItems.Add(this);
        }
    }

    public void Update()
    {
    }

    public void RefreshLocalizations()
    {
        cachedItemName = item != null && !string.IsNullOrEmpty(item.itemNameLocalized) ? item.itemNameLocalized : itemName;
    }

    public void GetValue()
    {
        if (item == null || item.value == null) return;
        float raw = Random.Range(item.value.valueMin, item.value.valueMax);
        ShopManager shop = ShopManager.instance;
        if (shop != null)
        {
            switch (item.itemType)
            {
                case SemiFunc.itemType.item_upgrade:
                case SemiFunc.itemType.player_upgrade:
                    raw = shop.UpgradeValueGet(raw, item);
                    break;
                case SemiFunc.itemType.healthPack:
                    raw = shop.HealthPackValueGet(raw);
                    break;
                case SemiFunc.itemType.power_crystal:
                    raw = shop.CrystalValueGet(raw);
                    break;
            }
        }
        value = Mathf.Max(1, Mathf.RoundToInt(raw / 1000f));
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(GetValueRPC), RpcTarget.Others, value);
    }

    [PunRPC]
    public void GetValueRPC(int _value)
    {
        value = _value;
    }
}
