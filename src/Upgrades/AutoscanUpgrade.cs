/*
 * Periodically marks valuables near the local player as discovered, with a reach that grows with
 * an upgrade level. Register defines the upgrade only when player upgrades are enabled in config.
 * A Harmony postfix adds every ValuableDiscoverCustom to a shared static set as it wakes.
 * ScanController.Update rebuilds that set from the scene whenever the ValuableDirector instance
 * changes, then on a timer calls Scan. Scan checks both the director's valuable list and the
 * custom set against a squared radius.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace IncreaseHardMod.Upgrades;

internal static class AutoscanUpgrade
{
    public const string Id = "IHM_Autoscan";

    public static void Register()
    {
        if (!ModConfig.PlayerUpgradesEnabled.Value) return;
        PlayerUpgradeRegistry.Define(new()
        {
            Id = Id,
            DisplayName = "Autoscan",
            MaxLevel = ModConfig.AutoscanMaxLevel.Value
        });
    }

    /// <summary>
    /// Shared by the Awake patch and the controller; entries may become destroyed objects, which
    /// Scan prunes.
    /// </summary>
    private static readonly HashSet<ValuableDiscoverCustom> CustomTargets = [];

    [HarmonyPatch(typeof(ValuableDiscoverCustom), "Awake")]
    private static class TrackCustomTarget
    {
        [HarmonyPostfix]
        private static void Postfix(ValuableDiscoverCustom __instance) => CustomTargets.Add(__instance);
    }

    internal sealed class ScanController : MonoBehaviour
    {
        private float _timer;
        private ValuableDirector _director;

        private void Update()
        {
            if (!ModConfig.PlayerUpgradesEnabled.Value || RunManager.instance == null ||
                RunManager.instance.levelCurrent == null || !SemiFunc.RunIsLevel() ||
                LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated ||
                ValuableDirector.instance == null || ValuableDiscover.instance == null || Map.Instance == null)
            {
                return;
            }

            var player = SemiFunc.PlayerAvatarLocal();
            if (player == null || player.isDisabled || string.IsNullOrEmpty(player.steamID)) return;

            var max = Mathf.Clamp(ModConfig.AutoscanMaxLevel.Value, 1, 20);
            // The level is clamped to 0..max, with max itself held to 1..20; a level of 0 or less
            // disables scanning.
            var level = Mathf.Clamp(Skills.SkillEffects.Equivalent(player, "IHM_ST_Autoscan", max), 0f,
                max);
            if (level <= 0f) return;

            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            // The interval is floored at 0.1 seconds, so a zero or negative config value cannot
            // trigger a scan every frame.
            _timer = Mathf.Max(.1f, ModConfig.AutoscanInterval.Value);

            // A different director instance means a new level, so the set is cleared and refilled
            // from the scene, including inactive targets.
            if (_director != ValuableDirector.instance)
            {
                _director = ValuableDirector.instance;
                CustomTargets.Clear();
                foreach (var target in FindObjectsByType<ValuableDiscoverCustom>(
                             FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    CustomTargets.Add(target);
                }
            }

            // Radius is level × range per level (clamped 1..30) × the trade-off factor; for
            // example, level 3 with 10 per level and a factor of 1 gives 30.
            Scan(player.transform.position,
                level * Mathf.Clamp(ModConfig.AutoscanRangePerLevel.Value, 1f, 30f) *
                Skills.TradeOffs.Factor(player, Skills.Fx.AutoscanReach));
        }

        internal static void Scan(Vector3 center, float radius)
        {
            if (ValuableDirector.instance == null || ValuableDiscover.instance == null || Map.Instance == null ||
                radius <= 0f)
            {
                return;
            }

            // Squared distances avoid square roots; a radius of 30 compares against 900.
            var squared = radius * radius;
            foreach (var valuable in ValuableDirector.instance.valuableList)
            {
                if (valuable == null || !valuable.isActiveAndEnabled || valuable.discovered ||
                    !valuable.dollarValueSet || !InRange(valuable.physGrabObject, center, squared)) continue;
                valuable.Discover(ValuableDiscoverGraphic.State.Discover);
            }

            // Destroyed Unity objects compare equal to null and are removed before the loop reads
            // their fields.
            CustomTargets.RemoveWhere(target => target == null);
            foreach (var target in CustomTargets)
            {
                if (!target.isActiveAndEnabled || target.discovered || !InRange(target.physGrabObject, center, squared))
                {
                    continue;
                }

                target.Discover();
            }
        }

        /// <summary>
        /// In multiplayer, objects without a photon view or with ViewID 0 are skipped; distance is
        /// measured from centerPoint.
        /// </summary>
        private static bool InRange(PhysGrabObject physical, Vector3 center, float radiusSquared) =>
            physical != null && physical.spawned && physical.isActiveAndEnabled &&
            (!GameManager.Multiplayer() || physical.photonView != null && physical.photonView.ViewID != 0) &&
            (physical.centerPoint - center).sqrMagnitude <= radiusSquared;
    }
}
