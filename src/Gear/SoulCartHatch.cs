using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using IncreaseHardMod.Drones;
using UnityEngine;

namespace IncreaseHardMod.Gear;

/// <summary>
/// Storage of the soul cart: accepts only monster loot, keeps accepted loot from breaking on
/// the way in, and keeps a single buffered value update for late joiners.
/// </summary>
internal sealed class SoulCartHatch : MonoBehaviour
{
    internal static void Attach(GameObject cart, ItemVehicle hauler)
    {
        // The cart's box uses the configured soul cart value cap as its limit.
        ItemValuableBox box = FlameCartItem.AddStorage(cart, hauler, new Vector3(0.022f, 0.052f, 0f), 0.96f, ModConfig.SoulCartValueCap.Value);
        box.gameObject.AddComponent<SoulCartHatch>();
        box.typeLimit = ValuableVolume.Type.Medium;
        // Type checks are off, so intake is decided by the SoulValue filter instead.
        box.boxChecker.checkForValuableTypes = false;
        // Check intervals are capped at 0.08 seconds; longer ones are shortened and shorter ones
        // kept.
        foreach (var layer in box.boxChecker.layerMasksToCheck)
        { layer.checkInterval = Mathf.Min(layer.checkInterval, 0.08f); }
    }

    // Only enemy-dropped valuables (monster loot) with a set, positive value are accepted.
    internal static ValuableObject SoulValue(PhysGrabObject target)
        => target != null && !target.dead && target.GetComponent<EnemyValuable>() != null
           && target.GetComponent<ValuableObject>() is { dollarValueSet: true, dollarValueCurrent: > 0f } v
            ? v : null;

    [HarmonyPatch(typeof(ItemValuableBox), nameof(ItemValuableBox.OnObjectsFound))]
    private static class FilterIntake
    {
        private static bool Prefix(ItemValuableBox __instance, ref List<PhysGrabObject> foundObjects)
        {
            // Boxes without a SoulCartHatch run the stock logic unchanged.
            if (!__instance.TryGetComponent<SoulCartHatch>(out _)) { return true; }
            var kept = new List<PhysGrabObject>(foundObjects.Count);
            foreach (PhysGrabObject target in foundObjects)
            {
                ValuableObject soul = SoulValue(target);
                if (soul == null) { continue; }
                kept.Add(target);
                // Because && binds tighter than or, the capacity check applies only to the On
                // state; Idle and Filling always grant protection.
                if (__instance.currentState is ItemValuableBox.State.Idle or ItemValuableBox.State.Filling
                    or ItemValuableBox.State.On && __instance.CurrentValue + soul.dollarValueCurrent <= __instance.valueLimit)
                {
                    // Protection lasts 0.4 seconds per detection, and the faster check interval
                    // renews it while the loot is in range.
                    target.OverrideIndestructible(.4f); // let it reach the cart instead of breaking on contact
                }
            }
            // Replacing the list makes the stock method see only monster loot.
            foundObjects = kept;
            return true;
        }
    }

    // Before the box opens, drop held objects that no longer count as monster loot.
    [HarmonyPatch(typeof(ItemValuableBox), nameof(ItemValuableBox.StateOpen))]
    private static class DiscardStaleSouls
    {
        /// <summary>
        /// Objects that died or lost their value since detection are dropped before opening.
        /// </summary>
        private static void Prefix(ItemValuableBox __instance, List<PhysGrabObject> ___validObjectsInBox)
        {
            if (__instance.TryGetComponent<SoulCartHatch>(out _))
            { ___validObjectsInBox.RemoveAll(target => SoulValue(target) == null); }
        }
    }

    // On the master, the previous buffered value update is removed before the new one is
    // sent buffered, so a late joiner receives only the latest value.
    [HarmonyPatch(typeof(ItemValuableBox), nameof(ItemValuableBox.UpdateValue))]
    private static class PreserveValueForLateJoin
    {
        private static bool Prefix(ItemValuableBox __instance, float newValue, PhotonView ___photonView)
        {
            // Non-masters, other boxes, and views without a valid ID fall back to the original
            // method.
            if (!__instance.TryGetComponent<SoulCartHatch>(out _) || !SemiFunc.IsMasterClient()
                || ___photonView == null || ___photonView.ViewID == 0) { return true; }
            // Removing the old buffered call first keeps only one value update in Photon's buffer.
            PhotonNetwork.RemoveBufferedRPCs(___photonView.ViewID, "UpdateValueRPC", null);
            ___photonView.RPC("UpdateValueRPC", RpcTarget.AllBuffered, newValue);
            // Returning false skips the original so the value is not sent twice.
            return false;
        }
    }
}
