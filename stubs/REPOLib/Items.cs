// Stand-in for REPOLib's Items module (REPOLib.Modules): adds items to the game's item list.
using System.Collections.Generic;

namespace REPOLib.Modules
{
    public static class Items
    {
        private static readonly Dictionary<string, Item> _items = new Dictionary<string, Item>();

        // Answers the registered item, or null for a missing item, an item without a name or a
        // name already registered.
        public static Item RegisterItem(ItemAttributes itemAttributes)
        {
            GameHooks.Ensure();
            var item = itemAttributes != null ? itemAttributes.item : null;
            if (item == null || string.IsNullOrEmpty(item.name) || _items.ContainsKey(item.name))
                return null;
            var prefabRef = NetworkPrefabs.RegisterNetworkPrefab("Items/" + itemAttributes.gameObject.name,
                itemAttributes.gameObject);
            if (prefabRef == null)
                return null;
            item.prefab = prefabRef;
            _items[item.name] = item;
            AddToGame();
            return item;
        }

        // Puts every registered item into the live StatsManager's item list.
        internal static void AddToGame()
        {
            var stats = StatsManager.instance;
            if (stats == null)
                return;
            foreach (var item in _items.Values)
                stats.itemDictionary[item.name] = item;
        }
    }
}
