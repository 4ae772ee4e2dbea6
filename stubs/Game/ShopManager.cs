// Stand-in for the game's ShopManager: the shop's volumes, the item pools it stocks from, and prices.
using System.Collections.Generic;
using UnityEngine;

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;

    public Transform itemRotateHelper;
    public List<ItemVolume> itemVolumes = new List<ItemVolume>();
    public Dictionary<SemiFunc.itemSecretShopType, List<ItemVolume>> secretItemVolumes = new Dictionary<SemiFunc.itemSecretShopType, List<ItemVolume>>();

    public List<Item> potentialItems = new List<Item>();
    public List<Item> potentialItemConsumables = new List<Item>();
    public List<Item> potentialItemUpgrades = new List<Item>();
    public List<Item> potentialItemHealthPacks = new List<Item>();
    public Dictionary<SemiFunc.itemSecretShopType, List<Item>> potentialSecretItems = new Dictionary<SemiFunc.itemSecretShopType, List<Item>>();

    public int itemSpawnTargetAmount = 8;
    public int itemConsumablesAmount = 4;
    public int itemUpgradesAmount = 3;
    public int itemHealthPacksAmount = 2;

    public List<ItemAttributes> shoppingList = new List<ItemAttributes>();
    public int totalCurrency;

    public void Awake()
    {
        instance = this;
        if (itemRotateHelper == null)
        {
            itemRotateHelper = new GameObject("Item Rotate Helper").transform;
            itemRotateHelper.parent = transform;
        }
    }

    // In the shop the budget is the run's money and the list holds the shop items put in the extraction point.
    public void Update()
    {
        if (!SemiFunc.RunIsShop())
            return;
        totalCurrency = SemiFunc.StatGetRunCurrency();
        shoppingList.Clear();
        foreach (ItemAttributes item in FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None))
        {
            RoomVolumeCheck check = item.GetComponent<RoomVolumeCheck>();
            if (item.shopItem && check != null && check.inExtractionPoint)
                shoppingList.Add(item);
        }
    }

    // Takes the shop's volumes from the scene, builds the item pools and has them stocked.
    public void ShopInitialize(List<PunManager.ItemSpawn> _spawns)
    {
        if (!SemiFunc.RunIsShop() || !SemiFunc.IsMasterClientOrSingleplayer())
            return;
        itemVolumes.Clear();
        secretItemVolumes.Clear();
        foreach (ItemVolume volume in FindObjectsByType<ItemVolume>(FindObjectsSortMode.None))
        {
            if (volume.itemSecretShopType == SemiFunc.itemSecretShopType.none)
            {
                itemVolumes.Add(volume);
                continue;
            }
            if (!secretItemVolumes.TryGetValue(volume.itemSecretShopType, out List<ItemVolume> secret))
                secretItemVolumes[volume.itemSecretShopType] = secret = new List<ItemVolume>();
            secret.Add(volume);
        }
        GetAllItemsFromStatsManager();
        if (PunManager.instance != null)
            PunManager.instance.ShopPopulateItemVolumes(_spawns);
    }

    // Sorts every buyable item into its pool, one entry per copy the shop may offer, in random order.
    public void GetAllItemsFromStatsManager()
    {
        potentialItems.Clear();
        potentialItemConsumables.Clear();
        potentialItemUpgrades.Clear();
        potentialItemHealthPacks.Clear();
        potentialSecretItems.Clear();
        if (StatsManager.instance == null)
            return;
        foreach (Item item in StatsManager.instance.itemDictionary.Values)
        {
            if (item == null || item.disabled)
                continue;
            int owned = StatsManager.instance.GetItemPurchased(item.name);
            int copies = Mathf.Min(item.maxAmountInShop, item.maxAmount - owned);
            if (item.maxPurchase && StatsManager.instance.GetItemsUpgradesPurchasedTotal(item.name) >= item.maxPurchaseAmount)
                copies = 0;
            List<Item> pool = PoolOf(item);
            for (int i = 0; i < copies; i++)
                pool.Insert(Random.Range(0, pool.Count + 1), item);
        }
    }

    // An upgrade costs more for each one the team has bought.
    public float UpgradeValueGet(float _value, Item _item)
    {
        int bought = _item != null && StatsManager.instance != null ? StatsManager.instance.GetItemsUpgradesPurchasedTotal(_item.name) : 0;
        return _value * (1f + 0.1f * bought);
    }

    public float HealthPackValueGet(float _value)
    {
        return _value;
    }

    public float CrystalValueGet(float _value)
    {
        return _value;
    }

    private List<Item> PoolOf(Item item)
    {
        if (item.itemSecretShopType != SemiFunc.itemSecretShopType.none)
        {
            if (!potentialSecretItems.TryGetValue(item.itemSecretShopType, out List<Item> secret))
                potentialSecretItems[item.itemSecretShopType] = secret = new List<Item>();
            return secret;
        }
        switch (item.itemType)
        {
            case SemiFunc.itemType.item_upgrade:
            case SemiFunc.itemType.player_upgrade:
                return potentialItemUpgrades;
            case SemiFunc.itemType.healthPack:
                return potentialItemHealthPacks;
            case SemiFunc.itemType.power_crystal:
                return potentialItemConsumables;
            default:
                return potentialItems;
        }
    }
}
