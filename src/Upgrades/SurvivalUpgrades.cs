/*
 * Registers three personal upgrades and applies them through Harmony patches on damage and
 * grab-beam code. Every effect reads its level through Level, which maps the upgrade to a skill id
 * and clamps the result. ArmorHurt adjusts the damage passed to PlayerHealth.Hurt in a fixed
 * order: tumble self scale, trade-off tax, then armor. TumbleSelfDamage sets the shared
 * _tumbleSelfScale before PlayerTumble.HitEnemy and resets it afterwards, so any Hurt or HurtOther
 * calls made during that method are scaled. The overcharge patches slow buildup and speed up
 * recovery, for the local grabber only.
 */
using HarmonyLib;
using UnityEngine;

namespace IncreaseHardMod.Upgrades
{
    /// <summary>
    /// Personal upgrades of the "survival" kind that buff instead of adding
    /// content: damage reduction, a longer grab-beam overcharge budget, and
    /// stronger tumble hits with less tumble self damage.
    ///
    /// Heal arrives through the same Hurt path with hurtByHeal set, so armor
    /// only touches hurtByHeal == false: healing is never reduced. All
    /// multipliers apply only to positive damage.
    /// </summary>
    internal static class SurvivalUpgrades
    {
        public const string ArmorId = "IHM_Armor";
        public const string OverchargeId = "IHM_Overcharge";
        public const string TumbleId = "IHM_TumbleDamage";

        /// <summary>
        /// Each upgrade is defined only when both the global player-upgrade switch and its own
        /// switch are on.
        /// </summary>
        public static void Register()
        {
            if (!ModConfig.PlayerUpgradesEnabled.Value) return;
            if (ModConfig.ArmorEnabled.Value)
                PlayerUpgradeRegistry.Define(new PlayerUpgradeRegistry.Definition
                {
                    Id = ArmorId, DisplayName = "Armor",
                    MaxLevel = ModConfig.ArmorMaxLevel.Value,
                });
            if (ModConfig.OverchargeEnabled.Value)
                PlayerUpgradeRegistry.Define(new PlayerUpgradeRegistry.Definition
                {
                    Id = OverchargeId, DisplayName = "Overcharge",
                    MaxLevel = ModConfig.OverchargeMaxLevel.Value,
                });
            if (ModConfig.TumbleBonusEnabled.Value)
                PlayerUpgradeRegistry.Define(new PlayerUpgradeRegistry.Definition
                {
                    Id = TumbleId, DisplayName = "Tumble Damage",
                    MaxLevel = ModConfig.TumbleMaxLevel.Value,
                });
        }

        /// <summary>Highest reduction armor can reach: the configured cap, within PercentPerLevel * MaxLevel.</summary>
        internal static float ArmorCap => Mathf.Clamp01(Mathf.Min(
            ModConfig.ArmorMaxReduction.Value,
            ModConfig.ArmorPercentPerLevel.Value * ModConfig.ArmorMaxLevel.Value));

        /// <summary>Fraction of a hit that the player's level of Armor removes.</summary>
        internal static float ArmorReduction(PlayerAvatar player)
        {
            // Example: 0.1 per level at level 3 with a cap of 0.25 gives min(0.25, 0.3) = 0.25.
            if (!ModConfig.ArmorEnabled.Value) return 0f;
            float level = Level(ArmorId, player, ModConfig.ArmorMaxLevel.Value);
            if (level <= 0f) return 0f;
            return Mathf.Min(ArmorCap, ModConfig.ArmorPercentPerLevel.Value * level);
        }

        private static float Level(string id, PlayerAvatar player, int max)
        {
            // Any id other than Armor or Tumble maps to the Overcharge skill.
            string skillId = id == ArmorId ? "IHM_ST_Armor"
                : id == TumbleId ? "IHM_ST_TumbleDamage" : "IHM_ST_Overcharge";
            // The level may be fractional. The upper bound is at least 1, even when the configured
            // max is 0 or less.
            return Mathf.Clamp(Skills.SkillEffects.Equivalent(player, skillId, max), 0f, Mathf.Max(1, max));
        }

        private static int Reduce(int damage, float fraction)
        {
            // Zero or negative damage, or a non-positive fraction, returns the damage unchanged.
            // Otherwise the result is floored: 7 damage at 0.25 gives floor(5.25) = 5.
            if (damage <= 0 || fraction <= 0f) return damage;
            return Mathf.FloorToInt(damage * (1f - Mathf.Clamp01(fraction)));
        }

        /// <summary>
        /// The bonus compounds per level and the Brawler root bonus is added on top. A rate of 0.1
        /// at level 2 gives 1.21; level 0 gives 1 plus any root bonus.
        /// </summary>
        internal static float TumbleDamageMultiplier(PlayerTumble tumble)
        {
            if (!ModConfig.TumbleBonusEnabled.Value) return 1f;
            if (tumble == null) return 1f;
            float level = Level(TumbleId, tumble.playerAvatar, ModConfig.TumbleMaxLevel.Value);
            float root = Skills.SkillEffects.Has(tumble.playerAvatar, "IHM_ST_Brawler")
                ? Skills.SkillEffects.RootBonus : 0f;
            float rate = Mathf.Max(0f, ModConfig.TumbleDamagePerLevel.Value);
            float curve = level <= 0f ? 1f : Mathf.Pow(1f + rate, level);
            return curve + root;
        }

        /// <summary>
        /// Returns 0 for a null or non-local grabber, or when the upgrade is disabled, so the
        /// overcharge patches only act on the local player.
        /// </summary>
        private static float OverchargeLevel(PhysGrabber grabber)
        {
            if (grabber == null || !grabber.isLocal || !ModConfig.OverchargeEnabled.Value) return 0f;
            return Level(OverchargeId, grabber.playerAvatar, ModConfig.OverchargeMaxLevel.Value);
        }

        /// <summary>
        /// Scale for self damage while PlayerTumble.HitEnemy runs; 1 at all other times.
        /// Set by the HitEnemy prefix and reset in its postfix.
        /// </summary>
        private static float _tumbleSelfScale = 1f;

        [HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.Hurt))]
        private static class ArmorHurt
        {
            /// <summary>
            /// Low priority runs this after normal-priority prefixes, so it sees the damage they
            /// leave.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPriority(Priority.Low)]
            private static void Prefix(PlayerHealth __instance, ref int damage, bool hurtByHeal)
            {
                // Affliction damage over time skips every modifier below.
                if (Monsters.MonsterAfflictions.DotDamage > 0) return;
                if (damage <= 0) return;
                // This step has no floor of 1: 1 damage at a scale of 0.5 becomes 0.
                if (_tumbleSelfScale < 1f)
                    damage = Mathf.FloorToInt(damage * _tumbleSelfScale);
                if (hurtByHeal || __instance.playerAvatar == null) return;
                float tax = Skills.TradeOffs.Factor(__instance.playerAvatar, Skills.Fx.DamageTaken);
                // The tax rounds and keeps at least 1, so it never removes a positive hit; 3 at
                // 1.2 becomes 4.
                if (damage > 0 && !Mathf.Approximately(tax, 1f))
                    damage = Mathf.Max(1, Mathf.RoundToInt(damage * tax));
                if (!ModConfig.ArmorEnabled.Value) return;
                float level = Level(ArmorId, __instance.playerAvatar, ModConfig.ArmorMaxLevel.Value);
                if (level <= 0f || damage <= 0) return;
                // Armor also keeps at least 1: 2 damage at a 0.6 reduction floors to 0 and is
                // raised back to 1.
                damage = Mathf.Max(1, Reduce(damage,
                    Mathf.Min(ArmorCap, ModConfig.ArmorPercentPerLevel.Value * level)));
            }
        }

        [HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.HurtOther))]
        private static class TumbleSelfHurtOther
        {
            [HarmonyPrefix]
            private static void Prefix(ref int damage)
            {
                // Same scale as in ArmorHurt, applied while HitEnemy is running.
                if (_tumbleSelfScale < 1f && damage > 0)
                    damage = Mathf.FloorToInt(damage * _tumbleSelfScale);
            }
        }

        [HarmonyPatch(typeof(PlayerTumble), "HitEnemy")]
        private static class TumbleSelfDamage
        {
            [HarmonyPrefix]
            private static bool Prefix(PlayerTumble __instance)
            {
                // Resets first, so each HitEnemy call starts from an unscaled 1.
                _tumbleSelfScale = 1f;
                if (!ModConfig.TumbleBonusEnabled.Value) return true;
                if (__instance == null) return true;
                float level = Level(TumbleId, __instance.playerAvatar, ModConfig.TumbleMaxLevel.Value);
                if (level <= 0f) return true;
                float cut = Mathf.Min(ModConfig.TumbleSelfDamageMaxReduction.Value,
                    ModConfig.TumbleSelfDamageReductionPerLevel.Value * level);
                // A cut of 1 or more skips HitEnemy entirely, instead of scaling by zero. Example:
                // 0.15 per level at level 3, below the cap, gives a cut of 0.45 and a scale of
                // 0.55.
                if (cut >= 1f) return false;
                _tumbleSelfScale = 1f - Mathf.Max(0f, cut);
                return true;
            }

            [HarmonyPostfix]
            private static void Postfix() => _tumbleSelfScale = 1f;
        }

        [HarmonyPatch(typeof(PhysGrabber), nameof(PhysGrabber.PhysGrabOverCharge))]
        private static class OverchargeBuildup
        {
            [HarmonyPrefix]
            private static void Prefix(PhysGrabber __instance, ref float _amount, ref float _multiplier)
            {
                float level = OverchargeLevel(__instance);
                float tax = __instance != null && __instance.isLocal
                    ? Skills.TradeOffs.Factor(__instance.playerAvatar, Skills.Fx.GrabHold) : 1f;
                if (level <= 0f && Mathf.Approximately(tax, 1f)) return;
                // The level cuts buildup by at most 80%, and the tax divides the result, so a tax
                // above 1 slows buildup. Example: 0.1 per level at level 2 gives 0.8; with a tax
                // of 1.25 the scale is 0.64.
                float scale = (level > 0f
                    ? 1f - Mathf.Min(0.8f, ModConfig.OverchargeBuildupPerLevel.Value * level) : 1f)
                    / Mathf.Max(0.1f, tax);
                _amount *= scale;
            }

            [HarmonyPostfix]
            private static void Postfix(PhysGrabber __instance)
            {
                float level = OverchargeLevel(__instance);
                if (level <= 0f) return;
                // Shorter wait before the overcharge starts to drain again.
                float graceDrop = 1f - Mathf.Min(0.7f, 0.1f * level);
                __instance.physGrabBeamOverchargeDecreaseCooldown = Mathf.Min(
                    __instance.physGrabBeamOverchargeDecreaseCooldown, 1.5f * graceDrop);
            }
        }

        [HarmonyPatch(typeof(PhysGrabber), "PhysGrabOverChargeLogic")]
        private static class OverchargeRecovery
        {
            [HarmonyPostfix]
            private static void Postfix(PhysGrabber __instance)
            {
                float level = OverchargeLevel(__instance);
                if (level <= 0f) return;
                // Extra drain applies only once both the timer and the cooldown have run out and
                // some charge is left.
                if (__instance.physGrabBeamOverChargeTimer > 0f
                    || __instance.physGrabBeamOverchargeDecreaseCooldown > 0f
                    || __instance.physGrabBeamOverChargeFloat <= 0f) return;
                // A recovery rate of 1 at level 2 removes 0.2 per second, scaled by the frame
                // time.
                float extra = 0.1f * ModConfig.OverchargeRecoveryPerLevel.Value * level
                    * Time.deltaTime;
                __instance.physGrabBeamOverChargeFloat =
                    Mathf.Max(0f, __instance.physGrabBeamOverChargeFloat - extra);
                // Keeps the byte copy in step with the float, at 200 per unit: 0.5 becomes 100.
                __instance.physGrabBeamOverCharge =
                    (byte)(__instance.physGrabBeamOverChargeFloat * 200f);
            }
        }
    }
}
