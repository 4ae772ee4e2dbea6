// Stand-in for the game's ItemManager: the truck's item slots, the items bought for it and those spawned.
using System.Collections.Generic;
using UnityEngine;

public class ItemManager : MonoBehaviour
{
    public static ItemManager instance;

    public List<ItemVolume> itemVolumes = new List<ItemVolume>();
    public List<Item> purchasedItems = new List<Item>();
    public List<ItemAttributes> spawnedItems = new List<ItemAttributes>();

    public void Awake()
    {
        instance = this;
    }

    public void Start()
    {
        itemVolumes.Clear();
        itemVolumes.AddRange(FindObjectsByType<ItemVolume>(FindObjectsSortMode.None));
        GetPurchasedItems();
    }

    public void GetPurchasedItems()
    {
        purchasedItems.Clear();
        StatsManager stats = StatsManager.instance;
        if (stats == null) return;
        foreach (var entry in stats.itemsPurchased)
        {
            if (!stats.itemDictionary.TryGetValue(entry.Key, out Item item) || item == null) continue;
            for (int i = 0; i < entry.Value; i++) purchasedItems.Add(item);
        }
    }
}
