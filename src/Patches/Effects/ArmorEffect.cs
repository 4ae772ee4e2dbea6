using System.Collections.Generic;
using HarmonyLib;
using IncreaseHardMod.Hud;
using IncreaseHardMod.Modifiers;
using IncreaseHardMod.Networking;
using IncreaseHardMod.Quests;
using IncreaseHardMod.Upgrades;
using Photon.Pun;
using UnityEngine;

namespace IncreaseHardMod.Patches.Effects;

/// <summary>
/// Shows the local player's armor damage reduction as a HUD vitals row (value and cap
/// in percent). The row stays hidden while the player has no armor.
/// </summary>
internal static class ArmorHud
{
    internal static void Register()
    {
        HudVitals.Register(new VitalsRowSpec
        {
            Id = "armor",
            Order = 10,
            Icon = static () => HudIcons.Shield,
            ValueColor = HudStyle.Armor,
            MaxColor = HudStyle.ArmorMax,
            Read = Read
        });
    }

    /// <summary>
    /// -1 never equals a rounded percent or cap, so the first visible read always builds the cached
    /// reading.
    /// </summary>
    private static int _percent = -1;
    private static int _cap = -1;
    private static VitalsReading _reading;

    private static VitalsReading Read()
    {
        PlayerAvatar avatar = PlayerController.instance != null
            ? PlayerController.instance.playerAvatarScript
            : null;
        float reduction = avatar != null ? SurvivalUpgrades.ArmorReduction(avatar) : 0f;

        if (reduction <= 0f)
            return VitalsReading.Hidden;

        // Example: a reduction of 0.257 shows as 26 and a cap of 0.6 shows as "60%".
        var percent = Mathf.RoundToInt(reduction * 100f);
        var cap = Mathf.RoundToInt(SurvivalUpgrades.ArmorCap * 100f);
        // The label strings are rebuilt only when a rounded value changes, so a steady reading
        // allocates nothing per frame.
        if (percent != _percent || cap != _cap)
        {
            _percent = percent;
            _cap = cap;
            _reading = VitalsReading.Of(percent.ToString(), cap + "%");
        }

        return _reading;
    }
}

/// <summary>
/// Auto-Revive (curse): the host revives each player once per level when that player
/// dies. Patches PlayerAvatar.PlayerDeathRPC to detect the death; a resource-point death
/// (enemyIndex -2) is handled as a regular death (-1) and its head is recovered near the
/// death spot. A coroutine waits until the death head is fully set up (deadSet,
/// isDisabled, triggered, triggeredTimer elapsed), moves the head to the truck when
/// "Auto-Revive at car" is on, and revives via the game's own PlayerAvatar.Revive.
/// </summary>
[HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.PlayerDeathRPC))]
internal static class AutoReviveEffect
{
    // Per player, per level: each player may auto-revive at most once per level.
    private static readonly HashSet<PlayerAvatar> UsedThisLevel = new();

    /// <summary>
    /// Clearing the set lets every player revive once again on the next level.
    /// </summary>
    public static void ResetForNewLevel() => UsedThisLevel.Clear();

    [HarmonyPrefix]
    private static void Prefix(ref int enemyIndex, out bool __state)
    {
        // -2 is the resource-point death: remember it so the head gets recovered,
        // and handle it as a regular death (-1).
        __state = enemyIndex == -2;
        if (__state)
            enemyIndex = -1;
    }

    [HarmonyPostfix]
    private static void Postfix(PlayerAvatar __instance, bool __state)
    {
        // Only the host acts on deaths, and only once deadSet confirms the death really took hold.
        if (!SemiFunc.IsMasterClientOrSingleplayer()
            || __instance == null
            || !__instance.deadSet)
            return;
        ModNetwork mod = ModNetwork.Instance;
        if (mod == null)
            return;

        // Only while the modifier is on this level: each player may auto-revive once.
        bool curseRevive = ModifierManager.Current.Has(ModifierType.AutoRevive)
            && UsedThisLevel.Add(__instance);
        // Head recovery runs independently of the revive.
        if (!__state && !curseRevive)
            return;

        mod.StartCoroutine(ResolveDeathWhenReady(__instance, __state, curseRevive));
    }

    private static System.Collections.IEnumerator ResolveDeathWhenReady(PlayerAvatar player, bool recoverHead, bool autoRevive)
    {
        const float timeoutSeconds = 10f;
        const float pollInterval = 0.1f;
        float waited = 0f;
        // The wait stops early if the player is revived or destroyed; after 10 seconds it gives
        // up, and the DeathReady check below then decides.
        while (player != null && player.deadSet && waited < timeoutSeconds && !DeathReady(player))
        {
            waited += pollInterval;
            yield return new WaitForSeconds(pollInterval);
        }

        // Checked again because the host may have changed, or the head may still be unready after
        // the timeout.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !DeathReady(player))
            yield break;

        bool atCar = autoRevive && ModConfig.AutoReviveAtCar.Value
            && TryMoveHeadToSafety(player.playerDeathHead);
        // Head recovery is skipped when the head was already moved to the truck.
        if (recoverHead && !atCar)
            DeathHeadRecovery.TryMoveHeadNear(player.playerDeathHead);

        if (!autoRevive)
            yield break;

        if (atCar)
        {
            // The short pause gives the teleported head time to settle before the revive, and the
            // state is then checked again.
            yield return new WaitForSeconds(0.15f);
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !DeathReady(player))
                yield break;
        }

        QuestManager.MarkAutoRevive(player);
        bool healAtTruck = atCar && ModConfig.AutoReviveAtCar.Value;
        // The truck heal is passed only when the head really reached the car and a TruckHealer
        // exists.
        player.Revive(healAtTruck && TruckHealer.instance != null);
    }

    private static bool DeathReady(PlayerAvatar player)
    {
        return player != null
            && player.deadSet
            && player.isDisabled
            && player.playerDeathHead != null
            && player.playerDeathHead.triggered
            && player.playerDeathHead.triggeredTimer <= 0f;
    }

    internal static bool TryMoveHeadToSafety(PlayerDeathHead head, Transform preferredPoint = null)
    {
        if (head == null || head.physGrabObject == null)
            return false;

        // Preferred point first, then the truck; only without both is a spawn point used.
        TruckSafetySpawnPoint truck = TruckSafetySpawnPoint.instance;
        // The spawn point scan runs only when neither a preferred point nor the truck is
        // available.
        SpawnPoint car = preferredPoint == null && truck == null
            ? FindCarSpawnPoint()
            : null;
        Transform destination = preferredPoint != null
            ? preferredPoint
            : truck != null
                ? truck.transform
                : car != null
                    ? car.transform
                    : null;
        if (destination == null)
            return false;

        PhysGrabObject grabHead = head.physGrabObject;
        // Grabs are released from the end of the list backwards, because a release may remove an
        // entry from playerGrabbing.
        for (int i = grabHead.playerGrabbing.Count - 1; i >= 0; i--)
        {
            if (grabHead.playerGrabbing[i] != null)
            {
                grabHead.playerGrabbing[i].OverrideGrabRelease(
                    grabHead.photonView != null ? grabHead.photonView.ViewID : -1,
                    0.5f);
            }
        }

        // Only a spawn point destination is lifted one unit, so the head is not placed inside the
        // floor.
        Vector3 position = car != null
            ? destination.position + Vector3.up
            : destination.position;
        grabHead.Teleport(position, destination.rotation);
        if (grabHead.rb != null)
        {
            // Clearing the velocities stops the head from keeping the momentum it had before the
            // teleport.
            grabHead.rb.linearVelocity = Vector3.zero;
            grabHead.rb.angularVelocity = Vector3.zero;
        }

        return true;
    }

    private static SpawnPoint FindCarSpawnPoint()
    {
        SpawnPoint[] all = Object.FindObjectsByType<SpawnPoint>(FindObjectsSortMode.None);
        if (all == null || all.Length == 0)
            return null;

        // Prefer a spawn point flagged debug, else take the first one.
        foreach (SpawnPoint spawn in all)
        {
            if (spawn != null && spawn.debug)
                return spawn;
        }

        return all[0];
    }
}

/// <summary>
/// Bigger Soul Drops (curse): each enemy soul valuable is worth more. Patches
/// ValuableObject.DollarValueSetLogic: when a valuable's value was rolled fresh
/// (dollarValueSet false, no override) and it is an enemy valuable, its
/// dollarValueOriginal is multiplied by the configured factor.
/// </summary>
[HarmonyPatch(typeof(ValuableObject), nameof(ValuableObject.DollarValueSetLogic))]
internal static class BiggerSoulDropsEffect
{
    [HarmonyPrefix]
    private static void Prefix(ValuableObject __instance, out bool __state)
    {
        // The flag is captured before the original runs; once it has run, it no longer shows
        // whether the value was rolled fresh.
        __state = __instance.dollarValueSet;
    }

    [HarmonyPostfix]
    private static void Postfix(ValuableObject __instance, bool __state)
    {
        // Values that were already set or overridden are left alone, so the factor is never
        // applied twice.
        if (__state || __instance.dollarValueOverride != 0)
            return;
        if (!ModifierManager.Current.Has(ModifierType.BiggerSoulDrops))
            return;
        if (!IsEnemyValuable(__instance))
            return;

        // The factor is clamped to at least 1, so this curse can never lower a value.
        float factor = Mathf.Max(1f, ModConfig.BiggerSoulDropsFactor.Value);
        __instance.dollarValueOriginal = Mathf.Round(__instance.dollarValueOriginal * factor);
        __instance.dollarValueCurrent = __instance.dollarValueOriginal;
    }

    internal static bool IsEnemyValuable(ValuableObject obj)
    {
        AssetManager assets = AssetManager.instance;
        if (assets == null)
            return false;

        string instanceName = obj.name;
        return NameMatches(instanceName, assets.enemyValuableSmall)
            || NameMatches(instanceName, assets.enemyValuableMedium)
            || NameMatches(instanceName, assets.enemyValuableBig);
    }

    // Instances are named after their prefab, so a prefix match identifies them.
    private static bool NameMatches(string instanceName, GameObject prefab)
        => prefab != null && instanceName.StartsWith(prefab.name);
}

/// <summary>
/// Change Voices (curse): pitch shift on every player's voice chat. Harmony Postfix on
/// PlayerVoiceChat.FixedUpdate applies a per-player OverridePitch (lerp 0.15s, hold
/// 0.3s), refreshed every tick while the modifier is active.
/// </summary>
[HarmonyPatch(typeof(PlayerVoiceChat), nameof(PlayerVoiceChat.FixedUpdate))]
internal static class ChangeVoicesEffect
{
    // Kept short so the pitch shift eases in quickly; the hold is refreshed on every
    // FixedUpdate while the modifier is active.
    private const float LerpTime = 0.15f;
    private const float HoldTimer = 0.3f;
    private const float Epsilon = 0.001f;

    [HarmonyPostfix]
    private static void Postfix(PlayerVoiceChat __instance)
    {
        if (!ModifierManager.Current.Has(ModifierType.ChangeVoices))
            return;
        if (__instance == null || __instance.playerAvatar == null)
            return;

        string steamId = SemiFunc.PlayerGetSteamID(__instance.playerAvatar);
        if (string.IsNullOrEmpty(steamId))
            return;

        float target = PitchForPlayer(steamId);
        // A pitch override that some other source has already set to a different target is left in
        // place.
        if (__instance.overridePitchIsActive
            && Mathf.Abs(__instance.overridePitchMultiplierTarget - target) > Epsilon)
            return;

        __instance.OverridePitch(target, LerpTime, LerpTime, HoldTimer, 0f, 0f);
    }

    // Deterministic per-player mapping: each distinct steam id lands on a stable low
    // pitch (slow) or high pitch (fast), so every peer sees the same voice shift for
    // the same player. Different ids spread across the range via FNV-1a.
    private static float PitchForPlayer(string steamId)
    {
        uint hash = 2166136261u;
        foreach (char c in steamId)
        {
            hash ^= c;
            hash *= 16777619u;
        }

        // t lies in 0..0.999; for example, t = 0.25 gives a pitch of 0.75, and t = 0.75 gives
        // about 1.325.
        float t = (hash % 1000u) / 1000f;
        // Low band: pitch 0.6..0.9 (t<0.5). High band: 1.15..1.5 (t>=0.5).
        if (t < 0.5f)
            return 0.6f + t * 0.6f;
        return 1.15f + (t - 0.5f) * 0.7f;
    }
}

/// <summary>
/// Charge Efficiency: the charging station's battery charge cost is scaled by
/// TruckUpgrades.ChargeDrainMultiplier. Reapply recomputes it for the current station;
/// the station also re-applies it in its own Update so a station that (re)spawns later
/// picks it up, too.
/// </summary>
[HarmonyPatch(typeof(ChargingStation), nameof(ChargingStation.Start))]
internal static class ChargeEfficiencyEffect
{
    // Base cost is captured at station start so Reapply and the in-Update
    // refresh don't compound on their own previous output.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ChargingStation, State> States = new();

    private sealed class State
    {
        internal float BaseRate;
    }

    [HarmonyPostfix]
    private static void Postfix(ChargingStation __instance)
    {
        // Remove comes before Add because Add throws on a key already present, for example when
        // Start runs a second time.
        States.Remove(__instance);
        States.Add(__instance, new State { BaseRate = __instance.batteryChargeCost });
        Apply(__instance);
    }

    public static void Reapply()
    {
        ChargingStation station = ChargingStation.instance;
        if (station != null)
            Apply(station);
    }

    [HarmonyPatch(typeof(ChargingStation), nameof(ChargingStation.Update))]
    private static class Refresh
    {
        [HarmonyPrefix]
        private static void Prefix(ChargingStation __instance)
        {
            // Applying on every Update keeps the cost in line with upgrade changes, and it never
            // compounds because the base rate is stored separately.
            Apply(__instance);
        }
    }

    internal static void Apply(ChargingStation station)
    {
        // Stations whose Start never ran here have no base rate and are left unchanged.
        if (station == null || !States.TryGetValue(station, out State state))
            return;

        station.batteryChargeCost = state.BaseRate * TruckUpgrades.ChargeDrainMultiplier;
    }
}
