/*
 * Registers the HP regeneration upgrade and a MonoBehaviour that heals the local player every
 * frame while a level is running. The rate per second is level × percent per level × max health ×
 * heal power × the regen trade-off factor. Fractional healing builds up in an accumulator and is
 * applied in whole points, up to a ceiling given as a share of max health. Any condition that
 * stops regeneration clears the accumulator, so a partial point never carries over a pause, a
 * change of player or reaching the cap.
 */
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using IncreaseHardMod.Skills;
using REPOLib.Modules;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IncreaseHardMod.Upgrades
{
    // HP regeneration.
    internal static class HpRegenUpgrade
    {
        public const string Id = "IHM_HpRegen";

        public static void Register()
        {
            if (!ModConfig.PlayerUpgradesEnabled.Value)
            {
                return;
            }

            PlayerUpgradeRegistry.Define(new PlayerUpgradeRegistry.Definition
            {
                Id = Id,
                DisplayName = "HP Regeneration",
                MaxLevel = ModConfig.RegenMaxLevel.Value,
                StartAction = null,
                UpgradeAction = null
            });
        }

        /// <summary>
        /// Tick takes dt as a parameter, so it can be driven other than from Update.
        /// </summary>
        internal sealed class RegenController : MonoBehaviour
        {
            private float _accumulated;
            private PlayerAvatar _avatar;

            private void Update()
            {
                Tick(Time.deltaTime);
            }

            // Heals the local player during a level, up to the capped share of max health.
            internal void Tick(float dt)
            {
                if (!ModConfig.PlayerUpgradesEnabled.Value)
                {
                    _accumulated = 0f;
                    return;
                }

                if (RunManager.instance == null
                    || RunManager.instance.levelCurrent == null
                    || !SemiFunc.RunIsLevel())
                {
                    _accumulated = 0f;
                    return;
                }

                PlayerAvatar avatar = SemiFunc.PlayerAvatarLocal();
                if (_avatar != avatar)
                {
                    _avatar = avatar;
                    _accumulated = 0f;
                }

                if (avatar == null || avatar.isDisabled)
                {
                    _accumulated = 0f;
                    return;
                }

                // The level comes from skill equivalence and may be fractional; it is clamped to
                // 0..configured max.
                float level = Mathf.Clamp(SkillEffects.Equivalent(avatar, "IHM_ST_HpRegen", ModConfig.RegenMaxLevel.Value), 0f, ModConfig.RegenMaxLevel.Value);
                if (level <= 0f)
                {
                    _accumulated = 0f;
                    return;
                }

                PlayerHealth health = avatar.playerHealth;
                if (health == null || !health.healthSet || health.health <= 0)
                {
                    _accumulated = 0f;
                    return;
                }

                // regen-cap skill raises the heal ceiling toward full HP
                float cap = PerkRules.RegenCap(ModConfig.RegenMaxHpFraction.Value, SkillEffects.Level(avatar, "IHM_ST_RegenCap"));
                // Example: max health 100 and cap 0.5 gives a ceiling of 50.
                int ceiling = Mathf.RoundToInt(health.maxHealth * Mathf.Clamp01(cap));
                if (health.health >= ceiling)
                {
                    _accumulated = 0f;
                    return;
                }

                float power = Patches.Effects.HealPowerEffect.Multiplier;
                // Example: level 2, 0.01 per level, max health 100, power 1, factor 1 gives 2 HP
                // per second. At dt 0.016 that is 0.032 per frame, so the first point comes after
                // about 32 frames.
                float rate = level * ModConfig.RegenPercentPerLevel.Value * health.maxHealth * power * TradeOffs.Factor(avatar, Fx.RegenRate);
                _accumulated += rate * Mathf.Max(0f, dt);
                if (_accumulated < 1f)
                {
                    return;
                }

                int gained = Mathf.FloorToInt(_accumulated);
                // Only the fractional remainder carries over. Whatever the ceiling clamp below
                // cuts off is dropped: with 2.3 accumulated, 49 health and a ceiling of 50, 1
                // point is healed and 0.3 is kept.
                _accumulated -= gained;
                gained = Mathf.Min(gained, ceiling - health.health);
                if (gained > 0)
                {
                    Patches.Effects.HealPowerEffect.HealRegeneration(health, gained);
                }
            }
        }
    }
}
