/*
 * Replaces the game's placement of purchased items in the truck with a four-pass packer. The
 * prefix copies the purchased items and the non-null item volumes, then fills slots in order:
 * exact size, then an empty slot allowed by the Bigger table, then stacked above used slots, then
 * overflow stacking for upgrades and health packs. Each placement goes through Spawn, which queues
 * or applies an item spawn, and afterwards every volume object is destroyed. Any exception falls
 * back to the game's own placement.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace IncreaseHardMod.Patches
{
    // ── Truck item slots ───────────────────────────────────────────────
    //
    // Places bought items in the truck: exact slots first, then larger empty
    // slots, then stacked on slots already in use. Upgrades and health packs
    // may stack deeper on layered slots.
    [HarmonyPatch(typeof(PunManager), nameof(PunManager.TruckPopulateItemVolumes),
        new[] { typeof(System.Collections.Generic.List<PunManager.ItemSpawn>) })]
    internal static class TruckItemSlotsPatch
    {
        // These are per-slot layer limits. Both stacking passes share one layers dictionary, so
        // layers added by the normal stacking pass count toward the overflow limit of eight.
        const int MaxLayers = 3;
        const int UpgradeOverflowLayers = 8;

        // Maps an item size to the other slot sizes it may use, in order of preference; in the
        // larger-slot pass the first size with a free slot wins. An item size with no key, such as
        // large_wide, fits only exact-size slots in the first two passes.
        static readonly Dictionary<SemiFunc.itemVolume, SemiFunc.itemVolume[]> Bigger =
            new() {
                [SemiFunc.itemVolume.small] = new[] {
                    SemiFunc.itemVolume.medium, SemiFunc.itemVolume.healthPack,
                    SemiFunc.itemVolume.upgrade,
                    SemiFunc.itemVolume.large, SemiFunc.itemVolume.large_wide,
                    SemiFunc.itemVolume.large_high, SemiFunc.itemVolume.large_plus },
                [SemiFunc.itemVolume.healthPack] = new[] {
                    SemiFunc.itemVolume.small,
                    SemiFunc.itemVolume.medium,
                    SemiFunc.itemVolume.large },
                [SemiFunc.itemVolume.upgrade] = new[] {
                    SemiFunc.itemVolume.small, SemiFunc.itemVolume.medium,
                    SemiFunc.itemVolume.large },
                [SemiFunc.itemVolume.medium] = new[] {
                    SemiFunc.itemVolume.large, SemiFunc.itemVolume.large_wide,
                    SemiFunc.itemVolume.large_high, SemiFunc.itemVolume.large_plus },
                [SemiFunc.itemVolume.large] = new[] {
                    SemiFunc.itemVolume.large_plus, SemiFunc.itemVolume.large_wide,
                    SemiFunc.itemVolume.large_high } };

        internal static bool Fits(SemiFunc.itemVolume item, SemiFunc.itemVolume slot)
            => item == slot || (Bigger.TryGetValue(item, out var bigger) && Array.IndexOf(bigger, slot) >= 0);

        // Height in world units that each stacked layer adds for this size. A value of 0 means
        // items of this size never stack, and in the overflow pass it also marks slots that cannot
        // take a stack.
        static float StackStep(SemiFunc.itemVolume v) => v switch
        {
            SemiFunc.itemVolume.medium => 0.50f,
            SemiFunc.itemVolume.small or SemiFunc.itemVolume.upgrade or SemiFunc.itemVolume.healthPack => 0.35f,
            _ => 0f,
        };

        // Null counts as not an upgrade; either upgrade item type or the upgrade volume qualifies.
        internal static bool IsUpgrade(Item item) =>
            item == null ? false : item.itemType == SemiFunc.itemType.item_upgrade || item.itemType == SemiFunc.itemType.player_upgrade
                || item.itemVolume == SemiFunc.itemVolume.upgrade;

        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        static bool Prefix(PunManager __instance, List<PunManager.ItemSpawn> _spawns)
        {
            try
            {
            var im = ItemManager.instance;
            if (im == null || __instance.itemManager == null) return true;

            // Cleared on every client; clients other than the host then skip both this placement
            // and the original.
            im.spawnedItems.Clear();
            if (SemiFunc.IsNotMasterClient()) return false;

            StatsManager.instance.playerInventorySpot1Taken.Clear();
            StatsManager.instance.playerInventorySpot2Taken.Clear();
            StatsManager.instance.playerInventorySpot3Taken.Clear();

            var pool = new List<ItemVolume>();
            foreach (var v in __instance.itemManager.itemVolumes) if (v != null) pool.Add(v);
            var unplaced = new List<Item>(__instance.itemManager.purchasedItems);
            var used = new List<ItemVolume>();
            var layers = new Dictionary<ItemVolume, int>();
            int exact = 0, larger = 0, stacked = 0;

            // Pass 0: a perfect match.
            for (int i = 0; i < unplaced.Count; i++)
            {
                var item = unplaced[i];
                // List.Find returns the first matching volume in itemVolumes order, so the
                // earliest exact slot is used.
                var exactSlot = pool.Find(v => v.itemVolume == item.itemVolume);
                if (exactSlot == null) continue;

                Spawn(__instance, item, exactSlot, 0f, _spawns);
                pool.Remove(exactSlot);
                used.Add(exactSlot);
                // Decrementing i after RemoveAt keeps the next item from being skipped; the later
                // passes do the same.
                unplaced.RemoveAt(i--);
                exact++;
            }

            // Pass 1: a larger empty slot for anything still unplaced, in the
            // listed order of sizes.
            for (int i = 0; i < unplaced.Count; i++)
            {
                var item = unplaced[i];
                if (!Bigger.TryGetValue(item.itemVolume, out var sizes)) continue;
                ItemVolume bigSlot = null;
                foreach (var size in sizes)
                {
                    bigSlot = pool.Find(v => v.itemVolume == size);
                    if (bigSlot != null) break;
                }
                if (bigSlot == null) continue;

                Spawn(__instance, item, bigSlot, 0f, _spawns);
                pool.Remove(bigSlot);
                used.Add(bigSlot);
                unplaced.RemoveAt(i--);
                larger++;
            }

            // Pass 2: stack on slots already used, lowest layer first.
            for (int i = 0; i < unplaced.Count; i++)
            {
                var item = unplaced[i];
                var step = StackStep(item.itemVolume);
                if (step <= 0f) continue;

                ItemVolume target = null;
                int targetLayer = int.MaxValue;
                // Picks the compatible used slot with the fewest layers that is still below
                // MaxLayers; the strict comparison keeps the earliest slot on ties. Example: a
                // small item placed on a slot's second layer is lifted 0.35 times 2, or 0.70.
                foreach (var u in used)
                {
                    if (u == null) continue;
                    var compatible = u.itemVolume == item.itemVolume
                        || (Bigger.TryGetValue(item.itemVolume, out var sizes) && Array.IndexOf(sizes, u.itemVolume) >= 0);
                    if (!compatible) continue;
                    if (!layers.TryGetValue(u, out var layer)) layer = 0;
                    if (layer >= MaxLayers || layer >= targetLayer) continue;
                    target = u; targetLayer = layer;
                }
                if (target == null) continue;

                layers[target] = targetLayer + 1;
                Spawn(__instance, item, target, step * (targetLayer + 1), _spawns);
                unplaced.RemoveAt(i--);
                stacked++;
            }

            // Pass 3: remaining upgrades and health packs stack on any layered slot.
            for (int i = 0; i < unplaced.Count; i++)
            {
                var item = unplaced[i];
                if (!IsUpgrade(item) && item.itemVolume != SemiFunc.itemVolume.healthPack) continue;
                ItemVolume target = null;
                int targetLayer = int.MaxValue;
                foreach (var u in used)
                {
                    // Unlike the previous pass, this one ignores size compatibility: any used slot
                    // of a stackable size takes up to eight layers, each 0.35 high.
                    if (u == null || StackStep(u.itemVolume) <= 0f) continue;      // layered storage only
                    if (!layers.TryGetValue(u, out var layer)) layer = 0;
                    if (layer >= UpgradeOverflowLayers || layer >= targetLayer) continue;
                    target = u; targetLayer = layer;
                }
                if (target == null) continue;
                layers[target] = targetLayer + 1;
                Spawn(__instance, item, target, StackStep(SemiFunc.itemVolume.upgrade) * (targetLayer + 1), _spawns);
                unplaced.RemoveAt(i--);
                stacked++;
            }

            // Logs only when an item went beyond its exact slot or could not be placed; unplaced
            // items are listed by name.
            if (larger + stacked > 0 || unplaced.Count > 0)
                Plugin.Log.LogInfo($"[Truck] Placed {exact + larger + stacked} bought item(s): {exact} in their own slots, {larger} in bigger slots, {stacked} stacked"
                    + (unplaced.Count > 0 ? $"; no room for {unplaced.Count}: {string.Join(", ", unplaced.ConvertAll(x => x.itemName))}." : "."));

            // All volumes are destroyed, including unused ones, and the list is emptied; returning
            // false keeps the native placement from running.
            foreach (var v in __instance.itemManager.itemVolumes)
                if (v != null) UnityEngine.Object.Destroy(v.gameObject);
            __instance.itemManager.itemVolumes.Clear();
            return false;
            }
            catch (Exception e)
            {
                // Fall back to the native placement.
                Plugin.Log.LogWarning($"[Truck] Item placement fell back to native: {e.Message}");
                // Returning true lets the native method run after this prefix.
                return true;
            }
        }

        // The item's own spawn rotation is applied relative to the volume.
        static void Spawn(PunManager pun, Item item, ItemVolume volume, float up, List<PunManager.ItemSpawn> spawns)
        {
            // Borrows the shop's rotate helper as scratch. Parented to the volume with the item's
            // offset as its local rotation, its world rotation is that offset taken relative to
            // the volume; the helper is then moved back under the ShopManager.
            var holder = ShopManager.instance.itemRotateHelper.transform;
            holder.parent = volume.transform;
            holder.localRotation = item.spawnRotationOffset;
            var rotation = holder.rotation;
            holder.parent = ShopManager.instance.transform;

            var spawn = new PunManager.ItemSpawn
            {
                prefab = item.prefab,
                position = volume.transform.position + Vector3.up * up,
                rotation = rotation,
            };
            // With a spawn list the spawn is queued for the caller; without one it is applied at
            // once.
            if (spawns != null) spawns.Add(spawn);
            else pun.ItemSpawnApply(spawn);
        }

    }
}
