// Stand-in for the game's PunManager: synced stat writes, and stocking the shop and truck with items.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

public class PunManager : MonoBehaviourPun
{
    public class ItemSpawn
    {
        public PrefabRef prefab;
        public Vector3 position;
        public Quaternion rotation;
    }

    public static PunManager instance;

    public StatsManager statsManager;

    // The current level's item manager.
    public ItemManager itemManager => ItemManager.instance;

    public void Awake()
    {
        instance = this;
    }

    public void Start()
    {
        if (statsManager == null)
            statsManager = StatsManager.instance;
    }

    public void UpdateStat(string dictionaryName, string key, int value)
    {
        if (SemiFunc.IsMultiplayer())
            photonView.RPC(nameof(UpdateStatRPC), RpcTarget.All, dictionaryName, key, value);
        else
            UpdateStatRPC(dictionaryName, key, value);
    }

    [PunRPC]
    public void UpdateStatRPC(string dictionaryName, string key, int value)
    {
        if (StatsManager.instance != null)
            StatsManager.instance.DictionaryUpdateValue(dictionaryName, key, value);
    }

    // Takes stat dictionaries sent by the host: each entry names a dictionary and holds its values by key.
    [PunRPC]
    public void ReceiveSyncData(Hashtable data, bool finalChunk, PhotonMessageInfo _info = default)
    {
        if (data == null || StatsManager.instance == null)
            return;
        foreach (object category in data.Keys)
        {
            if (!(category is string name) || !(data[category] is Hashtable values))
                continue;
            foreach (object key in values.Keys)
            {
                if (key is string entry && values[key] is int value)
                    StatsManager.instance.DictionaryUpdateValue(name, entry, value);
            }
        }
    }

    // Adds levels of a player upgrade: "playerUpgrade" + the upgrade's name, for the player's Steam id.
    [PunRPC]
    public void TesterUpgradeCommandRPC(string _steamID, string upgradeName, int upgradeNum, PhotonMessageInfo _info = default)
    {
        StatsManager stats = StatsManager.instance;
        if (stats == null || string.IsNullOrEmpty(_steamID))
            return;
        string dictionaryName = "playerUpgrade" + upgradeName;
        int current = stats.dictionaryOfDictionaries.TryGetValue(dictionaryName, out Dictionary<string, int> levels)
            && levels.TryGetValue(_steamID, out int level) ? level : 0;
        stats.DictionaryUpdateValue(dictionaryName, _steamID, current + upgradeNum);
    }

    // Fills every shop volume from the shop's lists in turn: items, consumables, upgrades, health packs.
    public void ShopPopulateItemVolumes(List<ItemSpawn> _spawns)
    {
        ShopManager shop = ShopManager.instance;
        if (shop == null)
            return;
        int spawned = 0;
        foreach (KeyValuePair<SemiFunc.itemSecretShopType, List<ItemVolume>> entry in shop.secretItemVolumes)
        {
            if (!shop.potentialSecretItems.TryGetValue(entry.Key, out List<Item> secretItems))
                continue;
            foreach (ItemVolume volume in entry.Value)
            {
                if (volume != null)
                    SpawnShopItem(volume, secretItems, ref spawned, true, _spawns);
            }
        }

        int items = 0;
        int consumables = 0;
        int upgrades = 0;
        int healthPacks = 0;
        foreach (ItemVolume volume in shop.itemVolumes)
        {
            if (volume == null)
                continue;
            if (items < shop.itemSpawnTargetAmount && SpawnShopItem(volume, shop.potentialItems, ref items, false, _spawns))
                continue;
            if (consumables < shop.itemConsumablesAmount && SpawnShopItem(volume, shop.potentialItemConsumables, ref consumables, false, _spawns))
                continue;
            if (upgrades < shop.itemUpgradesAmount && SpawnShopItem(volume, shop.potentialItemUpgrades, ref upgrades, false, _spawns))
                continue;
            if (healthPacks < shop.itemHealthPacksAmount)
                SpawnShopItem(volume, shop.potentialItemHealthPacks, ref healthPacks, false, _spawns);
        }
    }

    // Takes the last item of the list that fits the volume and places it there.
    public bool SpawnShopItem(ItemVolume itemVolume, List<Item> itemList, ref int spawnCount, bool isSecret, List<ItemSpawn> spawns)
    {
        for (int i = itemList.Count - 1; i >= 0; i--)
        {
            Item item = itemList[i];
            if (item == null || item.itemVolume != itemVolume.itemVolume)
                continue;
            itemList.RemoveAt(i);
            Place(item, itemVolume.transform, spawns);
            spawnCount++;
            return true;
        }
        return false;
    }

    public void ItemSpawnApply(ItemSpawn _spawn)
    {
        if (_spawn == null || _spawn.prefab == null || _spawn.prefab.Prefab == null)
            return;
        if (SemiFunc.IsMultiplayer())
            PhotonNetwork.InstantiateRoomObject(_spawn.prefab.ResourcePath, _spawn.position, _spawn.rotation);
        else
            Instantiate(_spawn.prefab.Prefab, _spawn.position, _spawn.rotation);
    }

    // Places the run's purchased items on the truck's volumes of the same size.
    public void TruckPopulateItemVolumes(List<ItemSpawn> _spawns)
    {
        if (itemManager == null)
            return;
        var volumes = new List<ItemVolume>(itemManager.itemVolumes);
        foreach (Item item in itemManager.purchasedItems)
        {
            ItemVolume volume = volumes.Find(v => v != null && v.itemVolume == item.itemVolume);
            if (volume == null)
                continue;
            volumes.Remove(volume);
            Place(item, volume.transform, _spawns);
        }
    }

    // An item set on a volume: collected into spawns when given, else spawned at once.
    private void Place(Item item, Transform at, List<ItemSpawn> spawns)
    {
        var spawn = new ItemSpawn
        {
            prefab = item.prefab,
            position = at.position,
            rotation = at.rotation * item.spawnRotationOffset
        };
        if (spawns != null)
            spawns.Add(spawn);
        else
            ItemSpawnApply(spawn);
    }

    public void SetItemNameLOGIC(string _name, int photonViewID, ItemAttributes _itemAttributes = null)
    {
        ItemAttributes attributes = _itemAttributes;
        if (attributes == null && photonViewID != 0)
        {
            PhotonView view = PhotonView.Find(photonViewID);
            attributes = view != null ? view.GetComponent<ItemAttributes>() : null;
        }
        if (attributes != null)
            attributes.instanceName = _name;
    }
}
