/*
 * Adds extra drone shop items by cloning a vanilla item drone into hidden prefabs and registering
 * each through REPOLib. A Harmony postfix on StatsManager.RunStartStats calls BuildOnce here and
 * then the gear builder. BuildOnce picks a base with FindBaseDrone and calls Make once per enabled
 * kind. Make copies the Item, its Value and the prefab, swaps the drone scripts, styles the clone
 * and registers it. A second patch wraps StatsManager.ItemPurchase so LinkSets can take state
 * before a purchase and receive it again afterwards.
 */
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;

namespace IncreaseHardMod.Drones;

// Registers the utility drones and the two Link Drones.
//
// Each is a clone of an existing item drone prefab: the indestructible drone if
// present, otherwise the first item drone found. The vanilla ItemDrone* companion
// scripts are removed and the mod's UtilityDrone takes over, while
// [targetValuables], [targetNonValuables], [targetPlayers] and [targetEnemies]
// decide which things each drone may be attached to. Drones are capped at three;
// Link Drone B is never sold on its own.
internal static class DroneItems
{
    /// <summary>
    /// Asset names passed to Make, which gives them to both the cloned Item and its prefab; the
    /// display names are passed separately.
    /// </summary>
    public const string GhostName = "Item Drone Ghost";
    public const string SilencerName = "Item Drone Silencer";
    public const string LinkAName = "Item Drone Link A";
    public const string LinkBName = "Item Drone Link B";
    public const string RepairName = "Item Drone Repair";

    /// <summary>
    /// Set before any work is done, so a build that throws partway is not retried. It stays false
    /// while drones are disabled, so a later run start can still build them.
    /// </summary>
    private static bool _built;
    /// <summary>
    /// Inactive parent kept across scene loads; clones placed under it stay inactive while they
    /// serve as templates.
    /// </summary>
    private static GameObject _holder;

    internal static GameObject EnsureHolder()
    {
        // Unity's overloaded null check also catches a destroyed holder, which is then recreated.
        if (_holder == null)
        {
            _holder = new GameObject("IHM_DronePrefabs");
            _holder.SetActive(false);
            Object.DontDestroyOnLoad(_holder);
        }
        return _holder;
    }

    private static void BuildOnce()
    {
        if (_built || !ModConfig.DronesEnabled.Value) return;
        _built = true;

        // One try covers every Make call, so an exception stops the remaining drones but does not
        // escape into the RunStartStats postfix.
        try
        {
            var baseItem = FindBaseDrone();
            if (baseItem == null)
            {
                Plugin.Log.LogWarning("[Drones] No vanilla drone found to clone; utility drones disabled.");
                return;
            }

            // Must run before Make, which parents each cloned prefab to _holder.transform.
            EnsureHolder();

            if (ModConfig.GhostEnabled.Value)
            {
                // Make halves the price range, so Ghost's 11,000–15,000 becomes a value range of
                // 5,500–7,500.
                Make(
                    baseItem, GhostName, "Ghost Drone",
                    DroneKind.Ghost, 0,
                    priceMin: 11_000, priceMax: 15_000, shop: 1,
                    color: new Color(0.75f, 0.85f, 1f),
                    description:
                        "Three minutes of base charge. Players can pass through the attached valuable, item or cart. " +
                        "Valuables take 50% less impact damage and stay out of extraction counting while active.",
                    targets: (true, true, false, false));
            }

            if (ModConfig.SilencerEnabled.Value)
            {
                Make(
                    baseItem, SilencerName, "Silencer Drone",
                    DroneKind.Silencer, 0,
                    priceMin: 7_000, priceMax: 9_000, shop: 1,
                    color: new Color(0.55f, 0.55f, 0.6f),
                    description:
                        "Three minutes of base charge. " +
                        "Attach to a valuable, item, cart, player or enemy to suppress its noise and the radius enemies investigate it from.",
                    targets: (true, true, true, true));
            }

            if (ModConfig.RepairEnabled.Value)
            {
                Make(
                    baseItem, RepairName, "Repair Drone",
                    DroneKind.Repair, 0,
                    priceMin: 15_000, priceMax: 18_000, shop: 1,
                    color: new Color(0.4f, 1f, 0.5f),
                    description:
                        "Attach to a damaged valuable to restore its lost value (up to its original value). " +
                        "Destroyed valuables cannot be repaired.",
                    targets: (true, false, false, false));
            }

            if (ModConfig.LinkEnabled.Value)
            {
                Make(
                    baseItem, LinkAName, "2 Drones: Link Set (A + B)",
                    DroneKind.Link, 0,
                    priceMin: 19_000, priceMax: 24_000, shop: 1,
                    color: new Color(1f, 0.6f, 0.2f),
                    description:
                        "Two drones, five minutes of active battery each. " +
                        "Attach one to a player and one to cargo to follow a safe route. " +
                        "Linked valuables take 50% less damage while being towed. " +
                        "Oversized cargo waits where a passage is blocked.",
                    targets: (true, true, true, true));

                // Link B uses slot 1, zero price and no shop stock. Make lifts its maxAmount to
                // int.MaxValue instead of the cap of three.
                Make(
                    baseItem, LinkBName, "Link Drone B",
                    DroneKind.Link, 1,
                    priceMin: 0, priceMax: 0, shop: 0,
                    color: new Color(0.2f, 0.8f, 1f),
                    description:
                        "Second half of the Link Drone Set.",
                    targets: (true, true, true, true));
            }
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError($"[Drones] Failed to build drone items: {ex}");
        }
    }

    // Prefer the indestructible drone as the base.
    internal static Item FindBaseDrone()
    {
        // Each check matters because Make reads baseItem.prefab.Prefab and uses its ItemDrone
        // without checking for null.
        if (StatsManager.instance.itemDictionary.TryGetValue("Item Drone Indestructible", out var preferred) &&
            preferred.prefab != null &&
            preferred.prefab.Prefab != null &&
            preferred.prefab.Prefab.GetComponent<ItemDrone>() != null)
        {
            return preferred;
        }

        // Otherwise take the first item drone in a stable (ordinal) key order.
        var keys = new System.Collections.Generic.List<string>(StatsManager.instance.itemDictionary.Keys);
        // Sorting a copied key list makes the choice independent of dictionary enumeration order
        // and of culture.
        keys.Sort(System.StringComparer.Ordinal);
        foreach (var key in keys)
        {
            var item = StatsManager.instance.itemDictionary[key];
            var prefab = item != null && item.prefab != null ? item.prefab.Prefab : null;
            if (prefab != null && prefab.GetComponent<ItemDrone>() != null)
                return item;
        }

        // No item drone anywhere; BuildOnce then logs a warning and builds nothing.
        return null;
    }

    // One prefab -> one Item asset -> one shop price.
    static internal void Make(
        Item baseItem, string assetName, string display, DroneKind kind, int slot,
        float priceMin, float priceMax, int shop, Color color, string description,
        (bool values, bool nonValues, bool players, bool enemies) targets)
    {
        // Separate Item per drone: sharing one ScriptableObject means price,
        // inventory count and itemAmount are the same asset for all siblings.
        var item = Object.Instantiate(baseItem);
        item.name = assetName;
        item.itemName = display;
        item.physicalItem = true;
        item.itemNameLocalized = null;
        item.description = description;
        // Only Link B (Link kind, slot 1) is uncapped; every other drone, Link A included, gets 3.
        item.maxAmount = kind == DroneKind.Link && slot == 1 ? int.MaxValue : 3;
        item.maxAmountInShop = shop;
        item.maxPurchase = false;
        item.minPlayerCount = 1;

        // Own Value copy, so the halved price range leaves the base drone untouched.
        item.value = Object.Instantiate(baseItem.value);
        // For example, Silencer's 7,000 and 9,000 become 3,500 and 4,500.
        item.value.valueMin = priceMin * 0.5f;
        item.value.valueMax = priceMax * 0.5f;

        // Fresh preset per drone. Repair's (0.4, 1, 0.5) gives a light colour of (0.7, 1, 0.75)
        // and a dark colour of (0.2, 0.5, 0.25).
        var preset = ScriptableObject.CreateInstance<ColorPresets>();
        preset.colorMain = color;
        preset.colorLight = Color.Lerp(color, Color.white, 0.5f);
        preset.colorDark = Color.Lerp(color, Color.black, 0.5f);
        item.colorPreset = preset;

        // Instantiated under the inactive holder, so the clone is a dormant template rather than a
        // live drone.
        var prefab = Object.Instantiate(baseItem.prefab.Prefab, _holder.transform);
        prefab.name = assetName;

        // Strip the vanilla ItemDrone* companion scripts; ItemDrone itself stays.
        foreach (var component in prefab.GetComponents<MonoBehaviour>())
        {
            if (component == null) continue;
            var name = component.GetType().Name;
            if (name.StartsWith("ItemDrone") && name != "ItemDrone")
                Object.DestroyImmediate(component);
        }

        // Cannot be null, since FindBaseDrone only returns items whose prefab has an ItemDrone.
        var drone = prefab.GetComponent<ItemDrone>();
        drone.targetValuables = targets.values;
        drone.targetNonValuables = targets.nonValues;
        drone.targetPlayers = targets.players;
        drone.targetEnemies = targets.enemies;

        prefab.AddComponent<Gear.ItemHover>();

        var utility = prefab.AddComponent<UtilityDrone>();
        utility.kind = kind;
        utility.slot = slot;

        if (kind == DroneKind.Defence)
            prefab.AddComponent<Gear.ShieldItem>().mode = Gear.ShieldMode.DefenceDrone;

        // Points the prefab at the cloned Item instead of the base drone's asset.
        var itemData = prefab.GetComponent<ItemAttributes>();
        itemData.item = item;

        // Key for art and audio: "link_a" or "link_b" for the two links, otherwise the lowercase
        // kind, e.g. Ghost gives "ghost".
        string catalog = kind == DroneKind.Link
            ? (slot == 0 ? "link_a" : "link_b")
            : kind.ToString().ToLowerInvariant();

        Visuals.ItemArt.Skin(prefab, catalog, false);
        Visuals.ItemAudio.Attach(prefab, catalog);
        Visuals.InventoryItemVisuals.Prepare(prefab);

        if (Items.RegisterItem(itemData) == null)
        {
            // A REPOLib clash is skipped rather than aborting - other drones may still register.
            Plugin.Log.LogWarning($"[Drones] REPOLib refused to register {assetName}.");
            return;
        }

        Plugin.Log.LogInfo($"[Drones] Registered {assetName}.");
    }

    // Registers after the game's own StatsManager so the vanilla catalogue exists.
    [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.RunStartStats))]
    static class OnRunStartStats
    {
        /// <summary>
        /// High priority runs this before default-priority postfixes, and drones are built before
        /// gear.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.High)]
        static void Postfix()
        {
            DroneItems.BuildOnce();
            Gear.GearItems.BuildOnce();
        }
    }

    [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.ItemPurchase))]
    static class OnPurchase
    {
        /// <summary>
        /// Harmony hands the out __state from the prefix to the postfix of the same ItemPurchase
        /// call.
        /// </summary>
        [HarmonyPrefix]
        static void Prefix(StatsManager __instance, string itemName, out LinkSets.Purchase __state)
        {
            __state = LinkSets.BeforePurchase(__instance, itemName);
        }

        [HarmonyPostfix]
        static void Postfix(StatsManager __instance, string itemName, LinkSets.Purchase __state)
        {
            LinkSets.AfterPurchase(__instance, itemName, __state);
        }
    }
}
