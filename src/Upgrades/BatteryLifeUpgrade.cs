using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace IncreaseHardMod.Upgrades
{
    internal static class BatteryLifeUpgrade
    {
        private enum Category
        {
            None,
            GunBullet,
            GunLaser,
            GunTranq,
            Drone,
            Other
        }

        public const string BulletId = "IHM_GunBatteryBullet";
        public const string LaserId = "IHM_GunBatteryLaser";
        public const string TranqId = "IHM_GunBatteryTranq";
        public const string DroneId = "IHM_DroneBattery";

        private sealed class State
        {
            public int Level;
            public float BarsCheckTimer;
            /// <summary>
            /// NaN means no baseline yet; the Update prefix and postfix seed it from the current
            /// life before any refund is computed.
            /// </summary>
            public float PrevLife = float.NaN;
            /// <summary>
            /// Starts at the unresolved sentinel (None - 1), not None: None is a resolved result
            /// meaning the battery is excluded.
            /// </summary>
            public Category Category = Category.None - 1;
            /// <summary>
            /// Below 1 means the natural bar count has not been captured yet; BaseBars fills it
            /// from the battery on first use.
            /// </summary>
            public int BaseBars = -1;
            public float GunDrainFactor = 1f;
            /// <summary>
            /// Bar count pushed by the host; a positive value overrides the locally computed target
            /// on clients.
            /// </summary>
            public int RemoteBars = -1;
        }

        private const int MaxGunBars = 40;

        /// <summary>
        /// Keyed weakly, so a destroyed battery's state is collected with it and never holds the
        /// item alive.
        /// </summary>
        private static readonly ConditionalWeakTable<ItemBattery, State> _states =
            new ConditionalWeakTable<ItemBattery, State>();

        /// <summary>
        /// Negative means not measured yet; once positive it is cached for the session.
        /// </summary>
        private static float _referenceShots = -1f;

        /// <summary>
        /// Host-sent capacity. BaseBars runs first so the natural count is captured before
        /// batteryBars is overwritten with the host value.
        /// </summary>
        internal static void AuthoritativeBars(ItemBattery battery, int bars)
        {
            var state = _states.GetOrCreateValue(battery);
            BaseBars(battery, state);
            state.RemoteBars = bars;
            battery.batteryBars = bars;
        }
        private const string ReferenceGun = "Item Gun Handgun";
        private static bool _referenceMissing;
        private const float TechnicianDroneBonus = 0.1f;

        public static void Register()
        {
            if (!ModConfig.PlayerUpgradesEnabled.Value)
                return;

            DefineGun(BulletId, "Bullet Gun Extra Shots");
            DefineGun(LaserId, "Laser Gun Extra Shots");
            DefineGun(TranqId, "Tranq Gun Extra Shots");
            PlayerUpgradeRegistry.Define(new PlayerUpgradeRegistry.Definition
            {
                Id = DroneId,
                DisplayName = "Drone Battery Life",
                MaxLevel = EffectiveMaxLevel(true)
            });
        }

        private static void DefineGun(string id, string name) =>
            PlayerUpgradeRegistry.Define(new PlayerUpgradeRegistry.Definition
            {
                Id = id,
                DisplayName = name,
                MaxLevel = EffectiveMaxLevel(false)
            });

        /// <summary>
        /// Drone levels are capped so percent-per-level times level can reach but not far pass
        /// 100%: at 0.2 per level the cap is ceil(1/0.2) = 5.
        /// </summary>
        internal static int EffectiveMaxLevel(bool drone)
        {
            if (!drone)
                return Mathf.Clamp(ModConfig.GunExtraBulletsMaxLevel.Value, 1, 100);
            float per = Mathf.Clamp(ModConfig.DroneBatteryPercentPerLevel.Value, 0.01f, 0.5f);
            return Mathf.Clamp(ModConfig.DroneBatteryMaxLevel.Value, 1, Mathf.CeilToInt(1f / per));
        }

        /// <summary>
        /// Order matters: a drone check wins over gun checks, and SpritzDose is excluded before any
        /// gun rule; an unrecognised gun falls back to the bullet category.
        /// </summary>
        private static Category Resolve(ItemBattery battery)
        {
            GameObject obj = battery.gameObject;
            if (obj.GetComponent<ItemDrone>() != null)
                return Category.Drone;

            if (obj.GetComponent<ItemGun>() != null)
            {
                if (obj.GetComponent<Gear.SpritzDose>() != null)
                    return Category.None;

                var gearGun = obj.GetComponent<Gear.GearGun>();
                if (gearGun != null)
                    return gearGun.kind == Gear.GearKind.Lightning ? Category.GunLaser : Category.GunTranq;

                if (obj.GetComponent<ItemGunTranq>() != null)
                    return Category.GunTranq;
                if (obj.GetComponent<ItemGunLaser>() != null)
                    return Category.GunLaser;

                // Name fallback for guns without a laser or tranq component; shockwave and stun
                // guns are grouped with laser.
                string itemName = obj.GetComponent<ItemAttributes>()?.item?.name ?? obj.name;
                if (itemName.Contains("Gun Shockwave") || itemName.Contains("Gun Stun"))
                    return Category.GunLaser;

                return Category.GunBullet;
            }

            return Category.Other;
        }

        /// <summary>
        /// Captures the natural bar count once and keeps it, so later upgraded counts are never
        /// mistaken for the base; floored at 1 to avoid divide-by-zero in shot maths.
        /// </summary>
        private static int BaseBars(ItemBattery battery, State state)
        {
            if (state.BaseBars < 1)
                state.BaseBars = Mathf.Max(1, battery.batteryBars);
            return state.BaseBars;
        }

        private static float BaseShots(ItemGun gun, int baseBars) =>
            Gear.UtilityGearRules.ShotsPerCharge(
                gun.hasOneShot,
                gun.batteryDrainFullBar,
                gun.batteryDrainFullBars,
                baseBars,
                gun.batteryDrain);

        private static bool SpendsWholeBars(ItemGun gun) =>
            gun != null && Gear.UtilityGearRules.SpendsWholeBars(gun.hasOneShot, gun.batteryDrainFullBar);

        /// <summary>
        /// Returns -1 when no factor can be computed; callers keep the previous stored factor on
        /// non-positive results.
        /// </summary>
        private static float GunDrainFactor(PlayerAvatar user)
        {
            if (user == null || !ModConfig.PlayerUpgradesEnabled.Value)
                return -1f;
            return Skills.TradeOffs.Factor(user, Skills.Fx.BatteryGuns);
        }

        /// <summary>
        /// Shots per charge of the handgun prefab, used to scale the flat per-level bonus. A failed
        /// lookup is remembered so the search and warning happen only once; an empty item
        /// dictionary returns 0 without marking it missing, so it is retried later.
        /// </summary>
        private static float ReferenceShots()
        {
            if (_referenceShots > 0f || _referenceMissing)
                return Mathf.Max(0f, _referenceShots);
            var stats = StatsManager.instance;
            if (stats == null || stats.itemDictionary == null || stats.itemDictionary.Count == 0)
                return 0f;
            try
            {
                if (stats.itemDictionary.TryGetValue(ReferenceGun, out Item item) &&
                    item != null && item.prefab != null && item.prefab.IsValid())
                {
                    GameObject prefab = item.prefab.Prefab;
                    var gun = prefab != null ? prefab.GetComponentInChildren<ItemGun>(true) : null;
                    var battery = prefab != null
                        ? prefab.GetComponentInChildren<ItemBattery>(true)
                        : null;
                    if (gun != null && battery != null)
                    {
                        _referenceShots = BaseShots(gun, Mathf.Max(1, battery.batteryBars));
                        Plugin.Log?.LogInfo(
                            $"[Upgrades] Gun Extra Shots reference: {ReferenceGun} fires " +
                            $"{_referenceShots:0.##} shot(s) per charge.");
                        return _referenceShots;
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning($"[Upgrades] Gun Extra Shots reference lookup failed: {e.Message}");
            }
            _referenceMissing = true;
            Plugin.Log?.LogWarning(
                $"[Upgrades] {ReferenceGun} not found; Gun Extra Shots gives every gun the flat per-level bonus.");
            return 0f;
        }

        /// <summary>
        /// Scales the flat bonus by the gun's own shots relative to the reference. With 2 shots per
        /// level at level 3 (flat 6), a gun firing 20 against a reference of 10 gains 12 shots.
        /// </summary>
        private static float ExtraShots(int level, float baseShots)
        {
            float flat = level * Mathf.Max(0f, ModConfig.GunExtraBulletsPerLevel.Value);
            float reference = ReferenceShots();
            return reference > 0f ? flat * baseShots / reference : flat;
        }

        /// <summary>
        /// Whole-bar guns go through UpgradedBars, which also folds in the drain factor even at
        /// level 0; other guns grow bars in proportion to shots, never below base nor above 40.
        /// </summary>
        private static int TargetGunBars(ItemGun gun, int baseBars, int level, float drainFactor)
        {
            if (SpendsWholeBars(gun))
            {
                float baseShots = BaseShots(gun, baseBars);
                return Gear.UtilityGearRules.UpgradedBars(
                    baseBars,
                    baseShots,
                    level > 0 ? ExtraShots(level, baseShots) : 0f,
                    drainFactor,
                    Gear.UtilityGearRules.BarsPerShot(
                        gun.hasOneShot,
                        gun.batteryDrainFullBar,
                        gun.batteryDrainFullBars),
                    MaxGunBars);
            }
            if (level <= 0)
                return baseBars;
            // Example: 10 base bars, 20 base shots, 6 extra gives round(10 × 26 / 20) = 13 bars.
            float baseShotsLegacy = BaseShots(gun, baseBars);
            return Mathf.Clamp(
                Mathf.RoundToInt(baseBars * (baseShotsLegacy + ExtraShots(level, baseShotsLegacy)) /
                                 baseShotsLegacy),
                baseBars,
                Mathf.Max(baseBars, MaxGunBars));
        }

        // ----- resolved grant levels -------------------------------------------

        private static string NodeFor(Category c) => c switch
        {
            Category.GunBullet => "IHM_ST_BulletShots",
            Category.GunLaser => "IHM_ST_LaserShots",
            Category.GunTranq => "IHM_ST_TranqShots",
            Category.Drone => "IHM_ST_DroneBattery",
            _ => null
        };

        /// <summary>
        /// Returns -1 when the user is unknown so callers keep the last known level instead of
        /// dropping to zero. The skill bonus is added after the clamp, so it can exceed the
        /// configured max.
        /// </summary>
        private static int LevelOf(PlayerAvatar user, Category category)
        {
            if (user == null || string.IsNullOrEmpty(user.steamID))
                return -1;
            bool drone = category == Category.Drone;
            int max = EffectiveMaxLevel(drone);
            int effective = Mathf.RoundToInt(
                Skills.SkillEffects.Equivalent(user, NodeFor(category), max));
            // Technician adds about 10% of drone battery in levels: at 5% per level that is
            // round(0.1 / 0.05) = 2 levels, at least 1.
            int bonus = drone
                ? (Skills.SkillEffects.Has(user, "IHM_ST_Technician")
                    ? Mathf.Max(1, Mathf.RoundToInt(TechnicianDroneBonus /
                          Mathf.Clamp(ModConfig.DroneBatteryPercentPerLevel.Value, 0.01f, 0.5f)))
                    : 0)
                : (Skills.SkillEffects.Has(user, "IHM_ST_Gunsmith") ? 1 : 0);
            return Mathf.Clamp(effective, 0, Mathf.Max(0, max)) + bonus;
        }

        private static bool IsGun(Category c) =>
            c == Category.GunBullet || c == Category.GunLaser || c == Category.GunTranq;

        private static bool HasUpgradeBars(Category c) =>
            IsGun(c) || c == Category.Drone;

        /// <summary>
        /// Example: 10 bars at 20% per level, level 2 gives round(10 × 1.4) = 14 bars; the percent
        /// total is capped at 100%.
        /// </summary>
        private static int TargetDroneBars(int baseBars, int level)
        {
            if (level <= 0)
                return baseBars;
            return Mathf.Clamp(
                Mathf.RoundToInt(baseBars *
                    (1f + Mathf.Clamp01(ModConfig.DroneBatteryPercentPerLevel.Value * level))),
                baseBars, Mathf.Max(baseBars, MaxGunBars));
        }

        /// <summary>Apply the upgrade bar target to the battery, configuration-safely.</summary>
        private static void SyncUpgradeBars(ItemBattery battery, State state)
        {
            if (!HasUpgradeBars(state.Category))
                return;
            ItemGun gun = IsGun(state.Category)
                ? battery.gameObject.GetComponent<ItemGun>()
                : null;
            // A gun category with no ItemGun component has no shot data to size bars from.
            if (IsGun(state.Category) && gun == null)
                return;

            int baseBars = BaseBars(battery, state);
            PlayerAvatar user = UserOf(battery);
            int level = LevelOf(user, state.Category);
            // Keep the previous level and factor when the user is unresolved, so a dropped or
            // passed item does not flicker back to base bars.
            if (level >= 0)
                state.Level = level;
            float drain = gun != null ? GunDrainFactor(user) : -1f;
            if (drain > 0f)
                state.GunDrainFactor = drain;
            int target = !ModConfig.PlayerUpgradesEnabled.Value
                ? baseBars
                : gun != null
                    ? TargetGunBars(gun, baseBars, state.Level, state.GunDrainFactor)
                    : TargetDroneBars(baseBars, state.Level);
            // Clients follow the host's bar count once it has arrived, so both sides agree on
            // capacity.
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient && state.RemoteBars > 0)
                target = state.RemoteBars;
            // Reinitialising resets the charge display; skipping the write when unchanged keeps
            // the 0.25 s resync from touching the battery.
            if (target == battery.batteryBars)
                return;

            battery.batteryBars = target;
            battery.BatteryStateInitialize();
            // Resets current bars to match the re-initialised life under the new capacity.
            battery.currentBars = battery.batteryLifeInt;
            BatteryVisualLogic visual = battery.batteryVisualLogic;
            if (visual != null)
                visual.BatteryBarsSet();
            // The carried-battery HUD keeps its own logic: re-sync it so the new bars appear immediately.
            BatteryVisualLogic hud = BatteryUI.instance != null
                ? BatteryUI.instance.batteryVisualLogic
                : null;
            if (hud != null && hud.itemBattery == battery)
                hud.BatteryBarsSet();
            IncreaseHardMod.Patches.Effects.LateJoinBattery.CapacityChanged(battery);
        }

        /// <summary>
        /// Precedence: cart operator, equipped owner, drone owner or toggler, last grabber, then
        /// toggler for any item.
        /// </summary>
        private static PlayerAvatar UserOf(ItemBattery battery)
        {
            var flame = battery.GetComponent<IncreaseHardMod.Gear.FlameCart>();
            if (flame != null && flame.Operator() != null)
                return flame.Operator();

            var equippable = battery.GetComponent<ItemEquippable>();
            if (equippable != null && equippable.isEquipped)
                return equippable.GetOwnerPlayerAvatar();

            var drone = battery.GetComponent<ItemDrone>();
            var toggle = battery.GetComponent<ItemToggle>();
            if (drone != null)
            {
                PlayerAvatar user = drone.droneOwner != null
                    ? drone.droneOwner
                    : toggle != null
                        ? SemiFunc.PlayerAvatarGetFromPhotonID(toggle.playerTogglePhotonID)
                        : null;
                if (user != null)
                    return user;
            }

            var grabbable = battery.physGrabObject != null
                ? battery.physGrabObject
                : battery.GetComponentInChildren<PhysGrabObject>();
            if (grabbable != null && grabbable.lastPlayerGrabbing != null)
                return grabbable.lastPlayerGrabbing;
            if (toggle == null)
                return null;
            return SemiFunc.PlayerAvatarGetFromPhotonID(toggle.playerTogglePhotonID);
        }

        // ----- drain multiplier: perk factor × user quality ---------------------

        private static float DrainMultiplier(ItemBattery battery)
        {
            // Clients and disabled upgrades get only the perk factor without the quality scaling.
            float skill = PerkDrainMultiplier(battery);
            if (!ModConfig.PlayerUpgradesEnabled.Value ||
                !SemiFunc.IsMasterClientOrSingleplayer() || battery == null)
            {
                return skill;
            }
            State state = _states.GetOrCreateValue(battery);
            Category c = state.Category != Category.None - 1
                ? state.Category
                : Resolve(battery);
            // A challenge can make gun shots free outright.
            if (IsGun(c) && Challenges.ChallengeManager.FreeGunBattery)
                return 0f;
            // A whole-bar gun spends its own discrete bar: Battery Quality doesn't apply.
            if (IsGun(c) && SpendsWholeBars(battery.GetComponent<ItemGun>()))
                return skill;
            Skills.Fx? quality = c switch
            {
                Category.Drone => Skills.Fx.BatteryDrones,
                var g when IsGun(g) => Skills.Fx.BatteryGuns,
                Category.Other => Skills.Fx.BatteryItems,
                _ => (Skills.Fx?)null
            };
            return quality.HasValue ? skill * Skills.TradeOffs.Factor(UserOf(battery), quality.Value) : skill;
        }

        /// <summary>
        /// Returns a factor in (0, 1] by which drain is scaled; 1 means no change. Drone and gun
        /// paths also resync bars as a side effect.
        /// </summary>
        private static float PerkDrainMultiplier(ItemBattery battery)
        {
            if (!ModConfig.PlayerUpgradesEnabled.Value ||
                !SemiFunc.IsMasterClientOrSingleplayer() || battery == null)
            {
                return 1f;
            }
            Category c = Resolve(battery);
            if (c == Category.None)
                return 1f;
            if (c == Category.Other)
            {
                return Skills.PerkRules.BatteryDrainMultiplier(
                    Skills.SkillEffects.Level(UserOf(battery), "IHM_ST_BatterySaver"),
                    ModConfig.SkillBatterySaverPerLevel.Value);
            }

            int level = LevelOf(UserOf(battery), c);
            if (c == Category.Drone)
            {
                State droneState = _states.GetOrCreateValue(battery);
                if (droneState.Category == Category.None - 1) droneState.Category = c;
                if (level >= 0) droneState.Level = level;
                SyncUpgradeBars(battery, droneState);
                return Skills.PerkRules.DroneThriftFactor(
                    Skills.SkillEffects.Level(UserOf(battery), "IHM_ST_DroneThrift"))
                    * (level <= 0
                        ? 1f
                        : 1f / (1f + Mathf.Clamp01(
                              ModConfig.DroneBatteryPercentPerLevel.Value * level)));
            }

            var gun = battery.GetComponent<ItemGun>();
            if (gun == null)
                return 1f;
            State state = _states.GetOrCreateValue(battery);
            if (state.Category == Category.None - 1) state.Category = c;
            if (level >= 0) state.Level = level;
            SyncUpgradeBars(battery, state);
            // A whole-bar gun's upgrade is carried by its extra bars,
            // so no further per-level multiplier applies.
            if (SpendsWholeBars(gun))
                return 1f;

            int baseBars = BaseBars(battery, state);
            float baseShots = BaseShots(gun, baseBars);
            float shots = baseShots + ExtraShots(state.Level, baseShots);
            // Cost per shot in percent for the upgraded shot count, compared with the gun's native
            // cost. Example: 20 shots costs 5%, native 10% gives factor 0.5.
            float drain = 100f / shots;
            float standard = gun.batteryDrainFullBar
                ? Mathf.Max(1, gun.batteryDrainFullBars) * 100f / Mathf.Max(1, battery.batteryBars)
                : Mathf.Max(0.01f, gun.batteryDrain);
            // Lower bound keeps a shot from ever being free through this path; free shots come
            // only from the free-use perk.
            return Mathf.Clamp(drain / standard, 0.01f, 1f);
        }

        // ----- free use: per-weapon perk ---------------------------------------

        private static string FreeUseNode(Category c) => c switch
        {
            Category.GunBullet => "IHM_ST_FreeBullet",
            Category.GunLaser => "IHM_ST_FreeLaser",
            Category.GunTranq => "IHM_ST_FreeTranq",
            _ => null
        };

        /// <summary>
        /// Registered-use refund check: when the per-weapon free-use proc lands,
        /// restore the charge so the whole draw is refunded.
        /// </summary>
        private static bool TryFreeUse(ItemBattery battery, float before, string node)
        {
            // Only runs when charge actually fell; a rise or no change is not a use to refund.
            if (node == null || battery == null || !ModConfig.PlayerUpgradesEnabled.Value ||
                !SemiFunc.IsMasterClientOrSingleplayer() || battery.batteryLife >= before)
            {
                return false;
            }
            int level = Skills.SkillEffects.Level(UserOf(battery), node);
            float chance = node == "IHM_ST_FreeCartShot"
                ? Skills.PerkRules.CartFreeShotChance(level)
                : Skills.PerkRules.FreeUseChance(level);
            if (chance <= 0f || UnityEngine.Random.value >= chance)
                return false;
            // Restores the exact pre-use charge, then rebuilds bar count and display from it.
            battery.batteryLife = Mathf.Clamp(before, 0f, 100f);
            battery.batteryLifeInt = battery.BatteryBarsGet();
            battery.BatteryFullPercentChange(battery.batteryLifeInt, false, false);
            // Baseline update stops the Update postfix from treating the refund as drain or
            // charge.
            _states.GetOrCreateValue(battery).PrevLife = battery.batteryLife;
            return true;
        }

        /// <summary>Sets life to before − rawCost × factor, with the free-use refund
        /// checked first: a free use draws nothing.</summary>
        private static void SetDrainResult(ItemBattery battery, float before, float rawCost)
        {
            // Guns use their per-weapon node; cart cannon and cart laser share the cart node;
            // anything else gets no free use.
            string node = FreeUseNode(Resolve(battery)) ??
                (battery.GetComponent<ItemCartCannon>() != null ||
                    battery.GetComponent<ItemCartLaser>() != null
                        ? "IHM_ST_FreeCartShot"
                        : null);
            if (TryFreeUse(battery, before, node))
                return;
            float factor = DrainMultiplier(battery);
            if (battery.batteryLife >= before)
                return;                       // charged this tick, not spent
            // Factor 1 leaves the game's own result; otherwise life is recomputed from the raw
            // cost rather than scaling what was already taken.
            if (Mathf.Abs(factor - 1f) > 0.001f)
            {
                battery.batteryLife = Mathf.Clamp(
                    before - Mathf.Max(0f, rawCost) * factor, 0f, 100f);
                battery.batteryLifeInt = battery.BatteryBarsGet();
                battery.BatteryFullPercentChange(battery.batteryLifeInt, false, false);
            }
            _states.GetOrCreateValue(battery).PrevLife = battery.batteryLife;
        }

        // ----- melee Energy-Saving (melee is battery-life based) -------------

        private static float MeleeLife(ItemMelee melee)
        {
            var battery = melee != null ? melee.GetComponent<ItemBattery>() : null;
            return battery != null ? battery.batteryLife : -1f;
        }

        private static void MeleeFreeUse(ItemMelee melee, float before)
        {
            if (before < 0f || melee == null)
                return;
            TryFreeUse(melee.GetComponent<ItemBattery>(), before,
                "IHM_ST_FreeMelee");
        }

        [HarmonyPatch(typeof(ItemGun), "ShootRPC")]
        private static class ShotDrain
        {
            [HarmonyPrefix]
            private static void Prefix(ItemGun __instance, out float __state)
            {
                // Life before the shot, so the postfix can recompute the cost from the raw drain.
                __state = __instance.itemBattery != null ? __instance.itemBattery.batteryLife : 0f;
            }

            [HarmonyPostfix]
            private static void Postfix(ItemGun __instance, float __state)
            {
                // Whole-bar guns are handled by the RemoveFullBar patch; handling them here too
                // would charge twice.
                if (__instance.itemBattery != null && !SpendsWholeBars(__instance))
                    SetDrainResult(__instance.itemBattery, __state, __instance.batteryDrain);
            }
        }

        [HarmonyPatch(typeof(ItemMelee), "SwingHitRPC")]
        private static class MeleeHitDurability
        {
            [HarmonyPrefix]
            private static void Prefix(ItemMelee __instance, out float __state) =>
                __state = MeleeLife(__instance);

            [HarmonyPostfix]
            private static void Postfix(ItemMelee __instance, float __state) =>
                MeleeFreeUse(__instance, __state);
        }

        [HarmonyPatch(typeof(ItemMelee), "EnemyOrPVPSwingHitRPC")]
        private static class MeleeEnemyDurability
        {
            [HarmonyPrefix]
            private static void Prefix(ItemMelee __instance, out float __state) =>
                __state = MeleeLife(__instance);

            [HarmonyPostfix]
            private static void Postfix(ItemMelee __instance, float __state) =>
                MeleeFreeUse(__instance, __state);
        }

        [HarmonyPatch(typeof(ItemBattery), "RemoveFullBar")]
        private static class FullBarDrain
        {
            [HarmonyPrefix]
            private static void Prefix(ItemBattery __instance, out float __state)
            {
                __state = __instance.batteryLife;
            }

            [HarmonyPostfix]
            private static void Postfix(ItemBattery __instance, int _bars, float __state)
            {
                if (_bars > 0 && __instance.batteryBars > 0)
                    SetDrainResult(__instance, __state, _bars * (100f / __instance.batteryBars));
            }
        }

        [HarmonyPatch(typeof(ItemBattery), "DrainContinuous")]
        private static class ContinuousDrain
        {
            [HarmonyPrefix]
            private static void Prefix(ItemBattery __instance, ref float _rate, out float __state)
            {
                __state = __instance.batteryLife;
                // Continuous drain is scaled at the source, so its effect is already in the rate.
                _rate *= DrainMultiplier(__instance);
            }

            [HarmonyPostfix]
            private static void Postfix(ItemBattery __instance, float __state)
            {
                var state = _states.GetOrCreateValue(__instance);
                // The baseline is settled here so the Update postfix does not refund continuous
                // drain a second time.
                state.PrevLife = Gear.UtilityGearRules.SettledBaseline(
                    state.PrevLife,
                    __state,
                    __instance.batteryLife);
            }
        }

        /// <summary>
        /// Per-frame bar sync before the battery update, and the drain refund after it.
        /// </summary>
        [HarmonyPatch(typeof(ItemBattery), "Update")]
        private static class RefundPatch
        {
            [HarmonyPrefix]
            private static void Prefix(ItemBattery __instance)
            {
                var state = _states.GetOrCreateValue(__instance);
                // First frame for this battery: seed the baseline so no false drain is seen.
                if (float.IsNaN(state.PrevLife))
                    state.PrevLife = __instance.batteryLife;

                // Resolve the category before drain patches run.
                if (state.Category == Category.None - 1)
                {
                    state.Category = Resolve(__instance);
                    if (HasUpgradeBars(state.Category))
                        BaseBars(__instance, state);
                }

                if (!HasUpgradeBars(state.Category))
                    return;
                // Bars are rechecked every 0.25 s, not every frame, since each check looks up the
                // user and skills.
                state.BarsCheckTimer -= Time.deltaTime;
                if (state.BarsCheckTimer > 0f)
                    return;
                state.BarsCheckTimer = 0.25f;
                SyncUpgradeBars(__instance, state);
            }

            [HarmonyPostfix]
            private static void Postfix(ItemBattery __instance)
            {
                // Clients just track life so the baseline stays current if authority changes.
                if (!ModConfig.PlayerUpgradesEnabled.Value || !SemiFunc.IsMasterClientOrSingleplayer())
                {
                    _states.GetOrCreateValue(__instance).PrevLife = __instance.batteryLife;
                    return;
                }

                State state = _states.GetOrCreateValue(__instance);
                // Category.None - 1 is the "not yet resolved" sentinel; it sits below every real
                // category, so None stays a resolved answer meaning "leave this battery alone".
                if (state.Category == Category.None - 1) // sentinel for "unresolved"
                    state.Category = Resolve(__instance);
                if (state.Category == Category.None)
                    return;

                float current = __instance.batteryLife;
                if (float.IsNaN(state.PrevLife))
                {
                    state.PrevLife = current;
                    return;
                }

                float realDrain = state.PrevLife - current;
                // Charging or a rise in life only moves the baseline; nothing is refunded.
                if (realDrain <= 0f || __instance.isCharging)
                {
                    state.PrevLife = current;
                    return;
                }

                float factor = DrainMultiplier(__instance);
                // Refunds the share of observed drain the multiplier removes: 10 drained at factor
                // 0.6 returns 4.
                float refund = realDrain * (1f - factor);
                __instance.batteryLife = Mathf.Clamp(current + refund, 0f, 100f);
                state.PrevLife = __instance.batteryLife;
            }
        }
    }
}
