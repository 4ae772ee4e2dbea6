/*
 * Replaces PunManager.ShopPopulateItemVolumes on the master client with its own stocking routine.
 * It raises the shop's target counts, adds extra upgrade shelf volumes and crystal stock, and
 * rolls the secret volumes. It then fills ordinary volumes by category priority and fits
 * still-missing items into leftover volumes. Returning false skips the native method, and all
 * volumes are destroyed once items are queued. Any exception logs a warning and returns true, so
 * the native method runs instead.
 */
using System.Collections.Generic;
using HarmonyLib;
using IncreaseHardMod.Upgrades;
using UnityEngine;

namespace IncreaseHardMod.Patches.Effects
{
    [HarmonyPatch(typeof(PunManager), "ShopPopulateItemVolumes", new System.Type[] { typeof(List<PunManager.ItemSpawn>) })]
    internal static class ShopStockEffect
    {
        // The base counts are captured once, from the first shop this prefix handles, with -1
        // meaning not yet captured. Later calls add the configured extras to these stored values,
        // so the extras do not pile up on already raised amounts.
        private static int _baseItems = -1;
        private static int _baseUpgrades = -1;

        [HarmonyPrefix]
        private static bool Prefix(PunManager __instance, List<PunManager.ItemSpawn> _spawns)
        {
            var shop = ShopManager.instance;
            // Clients, and calls made with no shop, leave stocking to the native method.
            if (shop == null || SemiFunc.IsNotMasterClient()) return true;

            try
            {
                if (_baseItems < 0)
                {
                    _baseItems = shop.itemSpawnTargetAmount;
                    _baseUpgrades = shop.itemUpgradesAmount;
                }

                shop.itemSpawnTargetAmount = _baseItems + ModConfig.ShopExtraItems.Value;
                shop.itemUpgradesAmount = _baseUpgrades + ShopUpgrades.ExtraUpgradeSlots;

                int extraSlots = ShopUpgrades.ExtraUpgradeSlots;
                // The extra shelf volumes join itemVolumes so the placement loop below fills them
                // like the native ones.
                if (extraSlots > 0)
                    shop.itemVolumes.AddRange(UpgradeShelfRack.HostBuild(shop, extraSlots));

                int crystalStock = ShopUpgrades.CrystalStock;
                if (crystalStock > 0)
                {
                    // Raises the consumable target to at least the crystal stock, then passes the
                    // consumable pool and that target to ShopUpgrades.TopUpCrystals.
                    shop.itemConsumablesAmount = Mathf.Max(shop.itemConsumablesAmount, crystalStock);
                    ShopUpgrades.TopUpCrystals(shop.potentialItemConsumables, shop.itemConsumablesAmount);
                }

                int spawned = 0;
                // Each secret volume has a one-in-three chance, since Random.Range(0, 3) returns
                // 0, 1 or 2, of spawning an item from its key's pool. Every secret volume is then
                // destroyed and its list cleared, whether or not an item spawned.
                foreach (var kv in shop.secretItemVolumes)
                {
                    foreach (var volume in kv.Value)
                        if (volume != null && shop.potentialSecretItems.ContainsKey(kv.Key) && Random.Range(0, 3) == 0)
                            __instance.SpawnShopItem(volume, shop.potentialSecretItems[kv.Key], ref spawned, true, _spawns);
                    foreach (var volume in kv.Value)
                        if (volume != null) Object.Destroy(volume.gameObject);
                    kv.Value.Clear();
                }

                // Priority order: important categories before anything else.
                var categories = new List<Item>[]
                {
                    shop.potentialItems,
                    shop.potentialItemConsumables,
                    shop.potentialItemUpgrades,
                    shop.potentialItemHealthPacks
                };
                // Targets are index-aligned with categories: items, consumables, upgrades, health
                // packs.
                var targets = new int[]
                {
                    shop.itemSpawnTargetAmount,
                    shop.itemConsumablesAmount,
                    shop.itemUpgradesAmount,
                    shop.itemHealthPacksAmount
                };
                int[] spawns = new int[4];
                var leftover = new List<ItemVolume>();

                // Each volume tries the categories in order, skipping any already at its target,
                // and the first successful SpawnShopItem claims it. Example: once the items target
                // is met, the next volume tries consumables first. Volumes that no category
                // accepted are collected as leftovers.
                foreach (var volume in shop.itemVolumes)
                {
                    if (volume == null) continue;
                    bool placed = false;
                    for (int c = 0; c < 4 && !placed; c++)
                    {
                        if (spawns[c] >= targets[c]) continue;
                        placed = __instance.SpawnShopItem(volume, categories[c], ref spawns[c], false, _spawns);
                    }
                    if (!placed) leftover.Add(volume);
                }

                // Put still-unplaced vital items into empty slots that really fit them,
                // instead of leaving those slots blank.
                int recovered = 0;
                // The recovery pass walks each category still under target from the end, so
                // RemoveAt does not shift unvisited entries. Each item gets the first leftover
                // volume for which TruckItemSlotsPatch.Fits returns true. A placed item is removed
                // from its pool and its volume taken out of the leftovers, so neither is used
                // twice.
                for (int c = 0; c < 4; c++)
                {
                    for (int i = categories[c].Count - 1; i >= 0 && spawns[c] < targets[c]; i--)
                    {
                        var item = categories[c][i];
                        if (item == null) continue;
                        var slot = leftover.Find(v => TruckItemSlotsPatch.Fits(item.itemVolume, v.itemVolume));
                        if (slot == null) continue;
                        if (!PlaceOn(__instance, slot, item, _spawns)) continue;
                        categories[c].RemoveAt(i);
                        spawns[c]++;
                        leftover.Remove(slot);
                        recovered++;
                    }
                }

                Plugin.Log.LogInfo(
                    $"[Shop] Stocked {spawns[0]}/{targets[0]} items, {spawns[1]}/{targets[1]} consumables, " +
                    $"{spawns[2]}/{targets[2]} upgrades, {spawns[3]}/{targets[3]} health packs on {shop.itemVolumes.Count} slot(s) " +
                    $"({recovered} on a bigger slot, {leftover.Count} slot(s) left empty).");

                // Destroys the volumes only after every item has been queued or spawned, since
                // placement reads their transforms.
                foreach (var volume in shop.itemVolumes)
                    if (volume != null) Object.Destroy(volume.gameObject);
                shop.itemVolumes.Clear();
                return false;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[Shop] Stocking fell back to native: " + e.Message);
                return true;
            }
        }

        // Computes the spawn rotation by briefly parenting the shop's rotate helper to the volume
        // and applying the item's rotation offset locally. It reads the resulting world rotation
        // and then returns the helper to the shop. The spawn is queued when a list is given and
        // applied directly otherwise, and the method always reports success.
        private static bool PlaceOn(PunManager pun, ItemVolume volume, Item item, List<PunManager.ItemSpawn> spawns)
        {
            var helper = ShopManager.instance.itemRotateHelper.transform;
            helper.parent = volume.transform;
            helper.localRotation = item.spawnRotationOffset;
            var rotation = helper.rotation;
            helper.parent = ShopManager.instance.transform;

            var entry = new PunManager.ItemSpawn
            {
                prefab = item.prefab,
                position = volume.transform.position,
                rotation = rotation
            };
            if (spawns != null) spawns.Add(entry);
            else pun.ItemSpawnApply(entry);
            return true;
        }
    }
}
