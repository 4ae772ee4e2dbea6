// Stand-in for the game's StatsManager: the run's saved dictionaries (run stats, items, purchases, player upgrades).
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

public class StatsManager : MonoBehaviour
{
    public class UpgradeInfo
    {
        public string displayName;
    }

    public static StatsManager instance;

    public string saveFileCurrent = "";

    public Dictionary<string, Dictionary<string, int>> dictionaryOfDictionaries = new Dictionary<string, Dictionary<string, int>>();

    public Dictionary<string, int> runStats = new Dictionary<string, int>();
    public Dictionary<string, int> itemsPurchased = new Dictionary<string, int>();
    public Dictionary<string, int> itemsPurchasedTotal = new Dictionary<string, int>();
    public Dictionary<string, int> itemsUpgradesPurchased = new Dictionary<string, int>();
    public Dictionary<string, int> itemStatBattery = new Dictionary<string, int>();
    public Dictionary<string, int> playerHealth = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeHealth = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeDeathHeadBattery = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeTumbleWings = new Dictionary<string, int>();
    public Dictionary<string, int> playerInventorySpot1 = new Dictionary<string, int>();
    public Dictionary<string, int> playerInventorySpot2 = new Dictionary<string, int>();
    public Dictionary<string, int> playerInventorySpot3 = new Dictionary<string, int>();
    public Dictionary<string, int> playerInventorySpot1Taken = new Dictionary<string, int>();
    public Dictionary<string, int> playerInventorySpot2Taken = new Dictionary<string, int>();
    public Dictionary<string, int> playerInventorySpot3Taken = new Dictionary<string, int>();

    // Instance name ("Item Name/3") of every owned item, with the item's asset name.
    public Dictionary<string, string> item = new Dictionary<string, string>();

    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    public Dictionary<string, UpgradeInfo> upgradesInfo = new Dictionary<string, UpgradeInfo>();

    public void Awake()
    {
        instance = this;
        dictionaryOfDictionaries["runStats"] = runStats;
        dictionaryOfDictionaries["itemsPurchased"] = itemsPurchased;
        dictionaryOfDictionaries["itemsPurchasedTotal"] = itemsPurchasedTotal;
        dictionaryOfDictionaries["itemsUpgradesPurchased"] = itemsUpgradesPurchased;
        dictionaryOfDictionaries["itemStatBattery"] = itemStatBattery;
        dictionaryOfDictionaries["playerHealth"] = playerHealth;
        dictionaryOfDictionaries["playerUpgradeHealth"] = playerUpgradeHealth;
        dictionaryOfDictionaries["playerUpgradeDeathHeadBattery"] = playerUpgradeDeathHeadBattery;
        dictionaryOfDictionaries["playerUpgradeTumbleWings"] = playerUpgradeTumbleWings;
        dictionaryOfDictionaries["playerInventorySpot1"] = playerInventorySpot1;
        dictionaryOfDictionaries["playerInventorySpot2"] = playerInventorySpot2;
        dictionaryOfDictionaries["playerInventorySpot3"] = playerInventorySpot3;
        RunStartStats();
    }

    public void RunStartStats()
    {
        runStats.Clear();
        runStats["level"] = 0;
        runStats["currency"] = 0;
        runStats["lives"] = 3;
        runStats["saveLevel"] = 0;
        runStats["totalHaul"] = 0;
        foreach (Dictionary<string, int> dictionary in dictionaryOfDictionaries.Values)
        {
            if (dictionary != runStats)
                dictionary.Clear();
        }
        item.Clear();
    }

    public void ItemPurchase(string itemName)
    {
        Increment(itemsPurchased, itemName);
        Increment(itemsPurchasedTotal, itemName);
        if (itemDictionary.TryGetValue(itemName, out Item bought) && bought != null)
        {
            if (bought.itemType == SemiFunc.itemType.item_upgrade || bought.itemType == SemiFunc.itemType.player_upgrade)
                Increment(itemsUpgradesPurchased, itemName);
            if (bought.physicalItem)
                ItemAdd(itemName);
        }
    }

    public void ItemAdd(string itemName, ItemAttributes itemAttributes = null, int itemBattery = -1)
    {
        int number = 1;
        while (item.ContainsKey(itemName + "/" + number))
            number++;
        string key = itemName + "/" + number;
        item[key] = itemName;
        itemStatBattery[key] = itemBattery < 0 ? 100 : itemBattery;
        if (itemAttributes != null)
            itemAttributes.instanceName = key;
    }

    public void ItemRemove(string instanceName)
    {
        if (string.IsNullOrEmpty(instanceName))
            return;
        if (item.TryGetValue(instanceName, out string itemName) && itemsPurchased.TryGetValue(itemName, out int count))
            itemsPurchased[itemName] = Mathf.Max(0, count - 1);
        item.Remove(instanceName);
        itemStatBattery.Remove(instanceName);
    }

    // Gives a spawned item the first name of its kind that no item spawned in the level holds.
    public void ItemFetchName(string itemName, ItemAttributes itemAttributes, int photonViewID)
    {
        foreach (KeyValuePair<string, string> owned in item)
        {
            if (owned.Value == itemName && !ItemManager.instance.spawnedItems.Exists(spawned => spawned != null && spawned.instanceName == owned.Key))
            {
                PunManager.instance.SetItemNameLOGIC(owned.Key, photonViewID, itemAttributes);
                return;
            }
        }
    }

    public int GetItemsUpgradesPurchasedTotal(string itemName)
    {
        return itemsUpgradesPurchased.TryGetValue(itemName, out int count) ? count : 0;
    }

    public int GetItemPurchased(string itemName)
    {
        return itemsPurchased.TryGetValue(itemName, out int count) ? count : 0;
    }

    public void SetItemBattery(string itemName, int value)
    {
        itemStatBattery[itemName] = value;
    }

    public int GetPlayerHealth(string _steamID)
    {
        return playerHealth.TryGetValue(_steamID, out int health) ? health : 0;
    }

    public void SetPlayerHealth(string _steamID, int health, bool setInShop = false)
    {
        playerHealth[_steamID] = health;
    }

    public int GetPlayerMaxHealth(string _steamID)
    {
        return playerUpgradeHealth.TryGetValue(_steamID, out int level) ? level * 20 : 0;
    }

    public Dictionary<string, int> FetchPlayerUpgrades(string _steamID)
    {
        var upgrades = new Dictionary<string, int>();
        foreach (KeyValuePair<string, Dictionary<string, int>> entry in dictionaryOfDictionaries)
        {
            if (entry.Key.StartsWith("playerUpgrade") && entry.Value.TryGetValue(_steamID, out int level))
                upgrades[entry.Key] = level;
        }
        return upgrades;
    }

    public void PlayerInventoryUpdate(string _steamID, string itemName, int spot, bool sync = true)
    {
        Dictionary<string, int> slot = spot == 0 ? playerInventorySpot1 : spot == 1 ? playerInventorySpot2 : spot == 2 ? playerInventorySpot3 : null;
        if (slot == null)
            return;
        if (string.IsNullOrEmpty(itemName))
            slot.Remove(_steamID);
        else
            slot[_steamID] = itemName.GetHashCode();
        if (sync && PunManager.instance != null)
            PunManager.instance.UpdateStat("playerInventorySpot" + (spot + 1), _steamID, slot.TryGetValue(_steamID, out int value) ? value : -1);
    }

    public void DictionaryUpdateValue(string dictionaryName, string key, int value)
    {
        if (!dictionaryOfDictionaries.TryGetValue(dictionaryName, out Dictionary<string, int> dictionary))
            dictionaryOfDictionaries[dictionaryName] = dictionary = new Dictionary<string, int>();
        dictionary[key] = value;
    }

    // Writes every dictionary to saves/<name>/<name>.json under the persistent data path.
    public void SaveFileSave()
    {
        if (string.IsNullOrEmpty(saveFileCurrent))
            return;
        string folder = Path.Combine(Application.persistentDataPath, "saves", saveFileCurrent);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, saveFileCurrent + ".json"), JsonConvert.SerializeObject(dictionaryOfDictionaries));
    }

    public void SaveFileDelete(string saveFileName)
    {
        if (string.IsNullOrEmpty(saveFileName))
            return;
        string folder = Path.Combine(Application.persistentDataPath, "saves", saveFileName);
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
        if (saveFileCurrent == saveFileName)
            saveFileCurrent = "";
    }

    private static void Increment(Dictionary<string, int> dictionary, string key)
    {
        dictionary[key] = dictionary.TryGetValue(key, out int count) ? count + 1 : 1;
    }
}
