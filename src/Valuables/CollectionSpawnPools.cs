/*
 * Builds one dedicated valuable preset per recognised loot map for the run's levels, registers it
 * through REPOLib, attaches it to each matching level and records the map-to-name pairing that For
 * later reads, so Prepare must run before For. For turns a collection entry into the sorted names
 * of the pools its allowed maps have, and throws rather than return an empty or unregistered set.
 * The Harmony patch on ValuableDirector.SpawnValuable tests the full mesh footprint of custom-art
 * valuables against existing colliders. If the spot is taken, it swaps in the first plain prefab
 * of that volume's size class or cancels the spawn, and after a spawn it aligns the three wheeled
 * assets on the host.
 */
using System.Collections.Generic;
using System.Linq;
using REPOLib.Modules;
using UnityEngine;

namespace IncreaseHardMod.Valuables;

internal static class CollectionSpawnPools
{
    /// <summary>
    /// Keyed by map, so several levels that resolve to the same map share one entry, and the last
    /// level processed sets its value.
    /// </summary>
    private static readonly Dictionary<LootMap, string> Names = new();

    internal static void Prepare(RunManager run)
    {
        foreach (var level in run.levels)
        {
            if (level == null)
            {
                continue;
            }
            var map = CollectionCatalog.Identify(level.name, level.NarrativeName);
            // LootMap.None is treated as a level with no dedicated map, and it never gets a pool.
            if (map == LootMap.None)
            {
                continue;
            }
            // The name depends only on the map, so two levels of the same map get the same name
            // and, through TryGetValue below, the same pool object.
            var name = "Valuables - IHM Collection - " + map;
            if (!ValuablePresets.AllValuablePresets.TryGetValue(name, out var pool))
            {
                // Every size list starts empty, and nothing is added to them here.
                pool = ScriptableObject.CreateInstance<LevelValuables>();
                pool.name = name;
                pool.tiny = new List<PrefabRef>();
                pool.small = new List<PrefabRef>();
                pool.medium = new List<PrefabRef>();
                pool.big = new List<PrefabRef>();
                pool.wide = new List<PrefabRef>();
                pool.tall = new List<PrefabRef>();
                pool.veryTall = new List<PrefabRef>();
                ValuablePresets.RegisterValuablePreset(pool);
            }
            // The Contains check keeps a repeated Prepare run, or a shared pool, from being added
            // to a level twice.
            if (!level.ValuablePresets.Contains(pool))
            {
                level.ValuablePresets.Add(pool);
            }
            Names[map] = name;
            Plugin.Log.LogInfo($"[Valuables] Dedicated spawn pool: {level.NarrativeName} ({level.name}) -> {name}");
        }
    }

    internal static List<string> For(CollectionEntry entry)
    {
        // Ordering by the enum key gives a stable result regardless of the dictionary's
        // enumeration order.
        var names = Names.Where(p => CollectionCatalog.Allows(entry, p.Key))
            .OrderBy(p => p.Key).Select(p => p.Value).ToList();
        // Throws both when no recorded map allows the entry and when any chosen name is no longer
        // registered.
        if (names.Count == 0 || names.Any(n => !ValuablePresets.AllValuablePresets.ContainsKey(n)))
        {
            throw new System.InvalidOperationException("No validated location-specific pool for " + entry.Key + "; refusing generic fallback.");
        }
        return names;
    }
}

[HarmonyLib.HarmonyPatch(typeof(ValuableDirector), "SpawnValuable")]
internal static class CollectionSpawnSafety
{
    /// <summary>
    /// Runs after each spawn. Only the master client or a single player aligns the rigidbody, and
    /// only for the three wheeled asset keys.
    /// </summary>
    [HarmonyLib.HarmonyPostfix]
    private static void Postfix(ValuableObject __result)
    {
        if (__result == null || !SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }
        var art = __result.GetComponent<ValuableArtInstance>();
        if (art != null && (art.assetKey == "cannon" || art.assetKey == "skeleton" || art.assetKey == "robot_vacuum"))
        {
            WheeledPropPhysics.AlignAtSpawn(__result.GetComponent<Rigidbody>());
        }
    }

    /// <summary>
    /// Returning true lets the original method run, possibly with a replaced _valuable. Returning
    /// false skips it and leaves a null result.
    /// </summary>
    [HarmonyLib.HarmonyPrefix]
    private static bool Prefix(ValuableDirector __instance, ref PrefabRef _valuable, ValuableVolume _volume,
        ref ValuableObject __result)
    {
        var ordinaryPrefab = _valuable?.Prefab;
        var art = ordinaryPrefab != null ? ordinaryPrefab.GetComponent<ValuableArtInstance>() : null;
        // Prefabs without custom art, or a missing volume, spawn unchanged.
        if (art == null || _volume == null)
        {
            return true;
        }
        var local = ValuableLayout.MeshBounds(ordinaryPrefab.transform, art.visualRoot);
        var rotation = _volume.transform.rotation;
        if (art.assetKey == "cannon" || art.assetKey == "skeleton" || art.assetKey == "robot_vacuum")
        {
            rotation = WheeledPropPhysics.Upright(rotation);
        }
        // The local bounds centre is scaled, then rotated into the volume's pose. For example, a
        // centre of (0,0.5,0) with scale 2 and no rotation puts the test box 1 m above the volume.
        var center = _volume.transform.position + rotation * Vector3.Scale(local.center, ordinaryPrefab.transform.localScale);
        // Pads each half-extent by 0.006, so the box is 1.2 cm larger on every axis.
        var extents = Vector3.Scale(local.extents, ordinaryPrefab.transform.localScale) + (Vector3.one * 0.006f);
        // Flushes pending transform changes so OverlapBox sees objects that were just moved or
        // spawned.
        Physics.SyncTransforms();
        var layer = LayerMask.GetMask("Default") | SemiFunc.LayerMaskGetPhysGrabObject();
        // A hit only counts when its collider is not under the prefab's own transform.
        if (!Physics.OverlapBox(center, extents, rotation, layer, QueryTriggerInteraction.Ignore)
            .Any(c => c != null && !c.transform.IsChildOf(ordinaryPrefab.transform)))
        {
            return true;
        }
        // Indexed by the volume type cast to int, so this array's order must match that enum's
        // order. The first prefab without ValuableArtInstance is chosen.
        var fallback = new[] { __instance.tinyValuables, __instance.smallValuables, __instance.mediumValuables,
            __instance.bigValuables, __instance.wideValuables, __instance.tallValuables, __instance.veryTallValuables }
            [(int)_volume.VolumeType].FirstOrDefault(p => p?.Prefab != null && p.Prefab.GetComponent<ValuableArtInstance>() == null);
        Plugin.Log.LogInfo($"[Valuables] Occupied full footprint; skipped custom spawn: {art.assetKey}");
        if (fallback != null)
        {
            _valuable = fallback;
            return true;
        }
        // With no plain fallback, the spawn is cancelled. The postfix then receives null and
        // returns at once.
        __result = null;
        return false;
    }
}
