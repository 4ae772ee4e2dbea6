/*
 * Builds a one-use tranquilizer item on the first run start by copying the first item, in sorted
 * key order, whose prefab carries ItemGunTranq, then retunes it to one short-range stun shot,
 * gives it new colliders and registers it with REPOLib. If no donor is found or a step throws,
 * _built stays false, so the next run start tries again. A GetValue postfix pins the shop price on
 * the host and sends it to other clients. SpritzDose marks the item used inside the host's
 * ShootRPC (outside the shop), then drains its battery, removes it from the stats and destroys it;
 * once it is used, Shoot is refused.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

using IncreaseHardMod.Drones;
using IncreaseHardMod.Visuals;

namespace IncreaseHardMod.Gear;

/// <summary>
/// Spritz: a single-use tranquilizer injector, cloned from the game's own
/// tranq gun prefab. It is consumed after one use, even on a miss
/// (see SpritzDose).
/// </summary>
internal static class SpritzItems
{
    internal const string AssetName = "Item Spritz";
    internal const int PriceThousands = 5;
    private static bool _built;

    /// <summary>
    /// Turns off every non-trigger collider, inactive children included, then builds a barrel
    /// capsule, a needle capsule and a grip box along the visual's local Z axis (direction 2) and
    /// moves the centre of mass. The "IHM Blender Visual" child must exist, which the caller checks
    /// just before calling.
    /// </summary>
    private static void FitCollision(GameObject go)
    {
        foreach (Collider original in go.GetComponentsInChildren<Collider>(true))
            if (!original.isTrigger) original.enabled = false;
        var visual = go.transform.Find("IHM Blender Visual");

        // NameToLayer returns -1 for an unknown layer, and the parts then take the root object's
        // layer.
        int layer = LayerMask.NameToLayer("PhysGrabObject");
        GameObject Part(string name, Vector3 center)
        {
            var part = new GameObject(name);
            part.transform.SetParent(visual, false);
            part.transform.localPosition = center;
            part.layer = layer >= 0 ? layer : go.layer;
            part.AddComponent<PhysGrabObjectCollider>();
            GrabSurface.Mark(part);
            return part;
        }
        // Centre plus or minus half the height gives the span: the barrel covers z -0.395 to
        // -0.195 and the needle covers -0.19 to 0, so the needle reaches the tip.
        var barrel = Part("Spritz barrel collision", new Vector3(0f, 0f, -0.295f)).AddComponent<CapsuleCollider>();
        barrel.direction = 2; barrel.radius = 0.031f; barrel.height = 0.2f;
        var needle = Part("Spritz needle collision", new Vector3(0f, 0f, -0.095f)).AddComponent<CapsuleCollider>();
        needle.direction = 2; needle.radius = 0.004f; needle.height = 0.19f;
        // The grip covers z -0.53 to -0.35, behind the barrel.
        var grip = Part("Spritz grip collision", new Vector3(0f, 0f, -0.44f)).AddComponent<BoxCollider>();
        grip.size = new Vector3(0.147f, 0.035f, 0.18f);
        var centre = go.transform.Find("Center of Mass");
        // The centre of mass goes to local z -0.34, where the grip meets the barrel.
        if (centre != null) centre.position = visual.TransformPoint(new Vector3(0f, 0f, -0.34f));
    }

    [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.RunStartStats))]
    private static class Register
    {
        [HarmonyPostfix, HarmonyPriority(Priority.High)]
        private static void Postfix()
        {
            if (_built || !ModConfig.GearEnabled.Value) return;
            GameObject instance = null;
            try
            {
                Item donor = null;
                // Sorting the keys makes the donor choice depend only on the dictionary's
                // contents, not on its enumeration order.
                var keys = new List<string>(StatsManager.instance.itemDictionary.Keys);
                keys.Sort(StringComparer.Ordinal);
                foreach (var key in keys)
                {
                    var item = StatsManager.instance.itemDictionary[key];
                    if (item?.prefab?.Prefab != null && item.prefab.Prefab.GetComponent<ItemGunTranq>() != null)
                    {
                        donor = item;
                        break;
                    }
                }
                if (donor == null)
                {
                    Plugin.Log.LogWarning("[Spritz] Native tranquilizer prefab unavailable; registration will retry on the next run.");
                    return;
                }
                ItemArt.LoadModel("spritz");

                // Only the item asset is copied, and its value asset is cloned separately below,
                // because a shared value would reprice the donor tranq gun as well.
                var spritz = UnityEngine.Object.Instantiate(donor);
                spritz.name = AssetName;
                spritz.itemName = "Spritz";
                spritz.itemNameLocalized = null;
                spritz.description = "Single-use tranquilizer injector. Stuns a monster or knocks out a player at close range. Consumed on use, even if you miss. Free to try in the shop.";
                spritz.value = UnityEngine.Object.Instantiate(donor.value);
                // 5 * 1000 gives 5000 for both bounds, so the price has no random range.
                spritz.value.valueMin = spritz.value.valueMax = PriceThousands * 1000f;
                spritz.maxAmount = 3;
                spritz.maxAmountInShop = 1;
                spritz.maxPurchase = false;
                spritz.minPlayerCount = 1;

                instance = UnityEngine.Object.Instantiate(donor.prefab.Prefab, DroneItems.EnsureHolder().transform);
                instance.name = AssetName;
                var attributes = instance.GetComponent<ItemAttributes>();
                attributes.item = spritz;

                var gun = instance.GetComponent<ItemGun>();
                // Throwing here sends control to the catch block, which destroys the half-built
                // instance.
                if (gun == null || gun.bulletPrefab == null) throw new InvalidOperationException("Incomplete native tranq donor.");
                gun.hasOneShot = true;
                gun.hasBuildUp = false;
                gun.numberOfBullets = 1;
                gun.gunRange = 1.8f;
                gun.gunRandomSpread = 0f;
                gun.gunRecoilForce = 0f;
                gun.cameraShakeMultiplier = 0.08f;
                gun.cameraImpactMultiplier = 0.08f;
                gun.investigateRadius = 2f;
                gun.batteryDrainFullBar = false;
                // With hasOneShot true and no full-bar drain, UtilityGearRules.ShotsPerCharge
                // gives 100 / 100 = 1 shot per charge.
                gun.batteryDrain = 100f;
                var battery = instance.GetComponent<ItemBattery>();
                // The chained assignment sets all four battery fields to 1, so the item shows a
                // single bar.
                if (battery != null) battery.batteryBars = battery.batteryLifeCountBarsPrev = battery.currentBars = battery.batteryLifeInt = 1;

                // Keep the native tranq hit but strip its harmful damage: no kill,
                // no impact, no hit force -- the hit only stuns.
                var bullet = UnityEngine.Object.Instantiate(gun.bulletPrefab, DroneItems.EnsureHolder().transform);
                bullet.name = "Spritz Native Tranq Hit";
                foreach (var hurt in bullet.GetComponentsInChildren<HurtCollider>(true))
                {
                    hurt.enemyLogic = true; hurt.enemyKill = false; hurt.deathPit = false;
                    hurt.enemyDamage = 0; hurt.enemyStun = true;
                    hurt.enemyImpact = HurtCollider.BreakImpact.None;
                    hurt.enemyHitTorque = hurt.enemyHitForce = 0f;
                    hurt.playerDamage = 0;
                    hurt.physLogic = false; hurt.physHitTorque = hurt.physHitForce = 0f;
                }
                // The gun fires the copied hit, and the donor's bulletPrefab stays unchanged for
                // the real tranq gun.
                gun.bulletPrefab = bullet;
                instance.AddComponent<SpritzDose>();
                ItemArt.Weapon(instance, "spritz");
                if (instance.transform.Find("IHM Blender Visual") == null) throw new InvalidOperationException("Spritz visual could not be attached.");

                FitCollision(instance);
                gun.soundShoot = ItemAudio.Cue("spritz_shot", 0.35f);
                gun.soundShootGlobal = new Sound { Sounds = Array.Empty<AudioClip>() };
                gun.soundHit = ItemAudio.Cue("spritz_shot", 0.12f);
                InventoryItemVisuals.Prepare(instance);
                // A null result from RegisterItem counts as rejection and reaches the catch, so
                // _built stays false.
                if (Items.RegisterItem(attributes) == null) throw new InvalidOperationException("REPOLib rejected Spritz.");
                _built = true;
                Plugin.Log.LogInfo("[Spritz] Registered: fixed $5,000, one close-range tranquilizer use (1 bar).");
            }
            catch (Exception e)
            {
                if (instance != null) UnityEngine.Object.DestroyImmediate(instance);
                Plugin.Log.LogError($"[Spritz] Registration failed: {e}");
            }
        }
    }

    /// <summary>Spritz is worth exactly its configured amount.</summary>
    [HarmonyPatch(typeof(ItemAttributes), nameof(ItemAttributes.GetValue))]
    private static class FixedPrice
    {
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void Postfix(ItemAttributes __instance)
        {
            // Only Spritz instances that are shop items are affected, and only on the host or in
            // single player.
            if (__instance.item == null || __instance.item.name != AssetName ||
                !__instance.shopItem || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            // Priority.Last runs this after other GetValue postfixes, so PriceThousands replaces
            // whatever value they computed.
            __instance.value = PriceThousands;
            var view = __instance.GetComponent<PhotonView>();
            // The RPC needs a real view ID, so it is skipped in single player and for objects that
            // have no network view yet.
            if (GameManager.Multiplayer() && view != null && view.ViewID != 0)
                view.RPC("GetValueRPC", RpcTarget.Others, PriceThousands);
        }
    }
}

/// <summary>
/// Tracks the single use of one Spritz and retires the item once it has fired.
/// </summary>
internal sealed class SpritzDose : MonoBehaviour
{
    /// <summary>
    /// _removing keeps FinishUse from starting a second removal, and _removedFromStats makes sure
    /// ItemRemove runs only once.
    /// </summary>
    private bool _removing;
    private bool _removedFromStats;
    internal bool Used { get; private set; }

    /// <summary>
    /// Works as a test-and-set: it returns true only on the first call and false every time after
    /// that.
    /// </summary>
    internal bool BeginUse()
    {
        if (Used) return false;
        Used = true;
        return true;
    }

    internal void FinishUse()
    {
        // Only the host or single player retires the item, and only after BeginUse has succeeded.
        if (!Used || _removing || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        _removing = true;
        var battery = GetComponent<ItemBattery>();
        if (battery != null) battery.batteryLife = 0;
        var toggle = GetComponent<ItemToggle>();
        if (toggle != null) toggle.ToggleDisable(true);
        RemoveFromStatsWhenReady();
        StartCoroutine(RemoveAfterNativeHit());
    }

    /// <summary>
    /// Returns false while the item has no instanceName yet, so the coroutine keeps retrying until
    /// one is assigned.
    /// </summary>
    private bool RemoveFromStatsWhenReady()
    {
        if (_removedFromStats) return true;
        var attributes = GetComponent<ItemAttributes>();
        if (attributes == null || string.IsNullOrEmpty(attributes.instanceName)) return false;
        StatsManager.instance.ItemRemove(attributes.instanceName);
        _removedFromStats = true;
        return true;
    }

    /// <summary>
    /// After 0.65 s, it polls each frame until the stats removal succeeds. If this client stops
    /// being host, it clears _removing and stops, so a later FinishUse can start again.
    /// </summary>
    private IEnumerator RemoveAfterNativeHit()
    {
        // Give the already-sent native hit time to play out before removal.
        yield return new WaitForSeconds(0.65f);
        while (SemiFunc.IsMasterClientOrSingleplayer() && !RemoveFromStatsWhenReady()) yield return null;
        if (!SemiFunc.IsMasterClientOrSingleplayer()) { _removing = false; yield break; }
        var physics = GetComponent<PhysGrabObject>();
        if (physics != null) physics.DestroyPhysGrabObject();
    }

    /// <summary>
    /// Retries FinishUse each frame for a used dose that is not already being removed.
    /// </summary>
    private void Update()
    {
        if (Used && !_removing && SemiFunc.IsMasterClientOrSingleplayer()) FinishUse();
    }

    /// <summary>
    /// Once the dose is used, Shoot is skipped and returns false.
    /// </summary>
    [HarmonyPatch(typeof(ItemGun), nameof(ItemGun.Shoot))]
    private static class BlockReactivation
    {
        [HarmonyPrefix]
        private static bool Prefix(ItemGun __instance, ref bool __result)
        {
            var dose = __instance.GetComponent<SpritzDose>();
            if (dose == null || !dose.Used) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(ItemGun), nameof(ItemGun.MuzzleFlash))]
    private static class NoGunFlash
    {
        // The injector has no muzzle flash.
        [HarmonyPrefix]
        private static bool Prefix(ItemGun __instance) =>
            __instance.GetComponent<SpritzDose>() == null;
    }

    /// <summary>
    /// __state tells the postfix whether this call used up the dose. A second RPC on a dose that is
    /// already used is dropped entirely.
    /// </summary>
    [HarmonyPatch(typeof(ItemGun), "ShootRPC")]
    private static class UseOnce
    {
        [HarmonyPrefix]
        private static bool Prefix(ItemGun __instance, PhotonMessageInfo _info, out bool __state)
        {
            __state = false;
            var dose = __instance.GetComponent<SpritzDose>();
            if (dose == null || !SemiFunc.MasterOnlyRPC(_info)) return true;
            // The item is free to try in the shop, so its use is not spent there.
            if (SemiFunc.RunIsShop()) return true;
            if (!dose.BeginUse()) return false;
            __state = true;
            return true;
        }

        [HarmonyPostfix]
        private static void Postfix(ItemGun __instance, bool __state)
        {
            if (__state) __instance.GetComponent<SpritzDose>()?.FinishUse();
        }
    }
}
