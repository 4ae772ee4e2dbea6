using System.Collections.Generic;
using HarmonyLib;
using IncreaseHardMod.Modifiers;
using Photon.Pun;
using UnityEngine;

namespace IncreaseHardMod.Patches.Effects;

/// <summary>
/// Extra cart modifiers: "Extra Small Cart" spawns an additional small cart and
/// "Extra Big Cart" an additional big one once the level has been generated. Only the
/// master client (or singleplayer) spawns; in multiplayer the cart is a room object
/// so every client sees it.
/// </summary>
[HarmonyPatch(typeof(LevelGenerator), "GenerateDone")]
internal static class ExtraCartEffect
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        LevelModifiers current = ModifierManager.Current;
        bool wantSmall = current.Has(ModifierType.ExtraSmallCart);
        bool wantBig = current.Has(ModifierType.ExtraBigCart);
        if (!wantSmall && !wantBig)
            return;

        // Only the master client instantiates; singleplayer qualifies as well.
        if (!SemiFunc.IsMasterClientOrSingleplayer())
            return;

        if (wantSmall)
            SpawnCart(false);
        if (wantBig)
            SpawnCart(true);
    }

    private static void SpawnCart(bool wantBig)
    {
        Item cartItem = FindCartItem(wantBig);
        if (cartItem == null || cartItem.prefab == null)
        {
            Plugin.Log.LogWarning($"[ExtraCart] No cart item found (wantBig={wantBig}); nothing spawned.");
            return;
        }

        if (!TryGetSpawnPose(out Vector3 position, out Quaternion rotation))
        {
            Plugin.Log.LogWarning("[ExtraCart] No level point to spawn a cart on; nothing spawned.");
            return;
        }

        if (SemiFunc.IsMultiplayer())
        {
            // Room object: the spawned cart must appear for the host and every client.
            PhotonNetwork.InstantiateRoomObject(
                cartItem.prefab.ResourcePath,
                position,
                rotation);
        }
        else
        {
            // In singleplayer a local Instantiate is enough.
            Object.Instantiate(cartItem.prefab.Prefab, position, rotation);
        }

        Plugin.Log.LogInfo($"[ExtraCart] Spawned '{cartItem.name}' (wantBig={wantBig}) at {position}.");
    }

    private static Item FindCartItem(bool wantBig)
    {
        StatsManager stats = StatsManager.instance;
        if (stats == null)
            return null;

        var carts = new List<Item>();
        foreach (Item item in stats.itemDictionary.Values)
        {
            if (item != null && item.itemType == SemiFunc.itemType.cart
                && !Gear.CustomCarts.IsModCart(item.name))
                carts.Add(item);
        }

        if (carts.Count == 0)
            return null;

        Plugin.Log.LogInfo("[ExtraCart] Available carts: " + string.Join(", ", carts.ConvertAll(c => c.name)));

        // Names containing "large"/"big"/"medium" are the big carts ("Item Cart Medium"), and
        // "small" the small one ("Item Cart Small"). Falls back to first/last when nothing matches by name.
        string[] keywords = wantBig ? new[] { "large", "big", "medium" } : new[] { "small" };
        foreach (string key in keywords)
        {
            Item match = carts.Find(c => c.name.ToLowerInvariant().Contains(key));
            if (match != null)
                return match;
        }

        // Example: with carts [a, b, c] and no name match, small takes a and big takes c.
        return wantBig ? carts[carts.Count - 1] : carts[0];
    }

    private static bool TryGetSpawnPose(out Vector3 pos, out Quaternion rot)
    {
        rot = Quaternion.identity;
        pos = Vector3.zero;

        List<LevelPoint> points = SemiFunc.LevelPointsGetInStartRoom();
        if (points == null || points.Count == 0)
            points = SemiFunc.LevelPointsGetAll();
        if (points == null || points.Count == 0)
            return false;

        LevelPoint chosen = points[Random.Range(0, points.Count)];
        if (chosen == null)
            return false;

        // The cart is lifted one unit so it does not spawn inside the floor.
        pos = chosen.transform.position + Vector3.up;
        return true;
    }
}
