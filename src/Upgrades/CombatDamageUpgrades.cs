/*
 * Registers the melee and grenade damage upgrades, and patches enemy hurting and explosion
 * spawning so that hits on enemies scale with the attacker's upgrades, skills, trade-offs and
 * buffs. The HurtCollider prefix first snapshots the collider's damage and stun and the enemy's
 * health. It then rewrites damage and stun for this one hit, using the first source that matches:
 * pit, tracked weapon, laser gun, tumble or melee item. The postfix puts the snapshot values back,
 * so the changes last only for that call. Melee hits also hand the wielder and the final damage to
 * the postfix, which uses them for vampire healing and thorns reflection. Grenade explosions get
 * their size and damage changed before they spawn, and their stun boosted on the spawned collider
 * afterwards.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using IncreaseHardMod.Skills;
using REPOLib.Modules;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IncreaseHardMod.Upgrades
{
    // Melee- and grenade-damage upgrades, plus the damage and stun scaling applied when
    // weapons, tumbles and melee items hit an enemy.
    internal static class CombatDamageUpgrades
    {
        public const string MeleeId = "IHM_MeleeDamage";
        public const string GrenadeId = "IHM_GrenadeDamage";

        /// <summary>
        /// Does nothing when player upgrades are off in config; otherwise defines both upgrades,
        /// reading each max level from config once at registration.
        /// </summary>
        public static void Register()
        {
            if (!ModConfig.PlayerUpgradesEnabled.Value)
            {
                return;
            }

            PlayerUpgradeRegistry.Define(new PlayerUpgradeRegistry.Definition
            {
                Id = MeleeId,
                DisplayName = "Melee Damage",
                MaxLevel = ModConfig.MeleeDamageMaxLevel.Value
            });
            PlayerUpgradeRegistry.Define(new PlayerUpgradeRegistry.Definition
            {
                Id = GrenadeId,
                DisplayName = "Grenade Damage",
                MaxLevel = ModConfig.GrenadeDamageMaxLevel.Value
            });
        }

        /// <summary>
        /// Returns 1, meaning no change, when upgrades are off or the player is null or has no
        /// steamID. Any id other than MeleeId is treated as grenade. Example: 10% per level (0.1),
        /// level 3, no Brawler gives 1 + 0.1 × 3 = 1.3.
        /// </summary>
        internal static float Multiplier(string id, PlayerAvatar player)
        {
            if (!ModConfig.PlayerUpgradesEnabled.Value
                || player == null
                || string.IsNullOrEmpty(player.steamID))
            {
                return 1f;
            }

            bool melee = id == MeleeId;
            // The configured max is kept within 1..100, and the skill-derived level is then
            // clamped to 0..configured, so a level may be fractional.
            int configured = Mathf.Clamp(melee ? ModConfig.MeleeDamageMaxLevel.Value : ModConfig.GrenadeDamageMaxLevel.Value, 1, 100);
            string skill = melee ? "IHM_ST_MeleeDamage" : "IHM_ST_GrenadeDamage";
            float level = Mathf.Clamp(SkillEffects.Equivalent(player, skill, configured), 0f, configured);
            float fraction = Mathf.Clamp(melee ? ModConfig.MeleeDamagePercentPerLevel.Value : ModConfig.GrenadeDamagePercentPerLevel.Value, 0f, 1f);
            // Brawler adds its flat RootBonus on top of the per-level bonus, not as a multiplier.
            float brawler = SkillEffects.Has(player, "IHM_ST_Brawler") ? SkillEffects.RootBonus : 0f;
            return 1f + fraction * level + brawler;
        }

        // Scales the damage, rounding the fractional part up at random; a scaled hit never drops below 1.
        private static int Scale(int damage, float multiplier)
        {
            // Zero or negative damage and a multiplier of about 1 pass through untouched, so the
            // floor of 1 only applies to hits that are really rescaled.
            if (damage <= 0 || Mathf.Approximately(multiplier, 1f))
            {
                return damage;
            }

            float scaled = damage * Mathf.Max(0f, multiplier);
            int whole = Mathf.FloorToInt(scaled);
            // Example: 10 damage × 1.25 = 12.5 gives 12, plus 1 when Random.value < 0.5, which
            // averages 12.5. A zero or negative multiplier still yields 1.
            return Mathf.Max(1, whole + (Random.value < scaled - whole ? 1 : 0));
        }

        /// <summary>
        /// Caches, per collider, the ItemMelee found in its parents. Null results are cached too,
        /// so the parent search runs once per collider, and the weak keys let entries go away with
        /// the collider.
        /// </summary>
        private static readonly ConditionalWeakTable<HurtCollider, MeleeRef> MeleeOwners = new ConditionalWeakTable<HurtCollider, MeleeRef>();

        private sealed class MeleeRef
        {
            internal ItemMelee Melee;
        }

        // Applies the stun-length trade-off and extra seconds, capped at the longer of the
        // original stun and 8 seconds plus the extra seconds.
        private static float TradeOffStun(PlayerAvatar player, float stun, float extraSeconds)
        {
            float penalty = TradeOffs.Factor(player, Fx.StunLength);
            if (extraSeconds <= 0f && Mathf.Approximately(penalty, 1f))
            {
                return stun;
            }

            // Example: stun 3, extra 2, penalty 1.5 gives min(7.5, 8 + 2) = 7.5. Stun 10, no
            // extra, penalty 2 gives min(20, 10) = 10.
            return Mathf.Min((stun + extraSeconds) * penalty, Mathf.Max(stun, 8f) + extraSeconds);
        }

        private static readonly ConditionalWeakTable<HurtCollider, TumbleRef> TumbleOwners = new ConditionalWeakTable<HurtCollider, TumbleRef>();

        private sealed class TumbleRef
        {
            internal PlayerTumble Tumble;
        }

        private static PlayerTumble TumbleOf(HurtCollider collider)
        {
            // A PlayerTumble only counts when its own hurtCollider is this collider, so other
            // colliders under a tumble are not taken as tumble hits. The answer, null included, is
            // cached.
            return TumbleOwners.GetValue(collider, col =>
            {
                PlayerTumble found = col.GetComponentInParent<PlayerTumble>();
                return new TumbleRef { Tumble = found != null && found.hurtCollider == col ? found : null };
            }).Tumble;
        }

        /// <summary>
        /// Unlike TumbleOf, any ItemMelee in the parents is accepted, with no check that this is
        /// its striking collider.
        /// </summary>
        private static ItemMelee MeleeOf(HurtCollider collider)
        {
            return MeleeOwners.GetValue(collider, col =>
            {
                return new MeleeRef { Melee = col.GetComponentInParent<ItemMelee>() };
            }).Melee;
        }

        // Who is actually wielding this weapon.
        private static PlayerAvatar Wielder(ItemMelee melee)
        {
            // Prefers the first current grabber and falls back to the last grabber, so a dropped
            // or thrown weapon still credits its last holder. Returns null when there is no grab
            // object.
            PhysGrabObject grabbed = melee.physGrabObject;
            if (grabbed == null)
            {
                return null;
            }

            if (grabbed.playerGrabbing.Count > 0 && grabbed.playerGrabbing[0] != null)
            {
                return grabbed.playerGrabbing[0].playerAvatar;
            }

            return grabbed.lastPlayerGrabbing;
        }

        [HarmonyPatch(typeof(HurtCollider), "EnemyHurt")]
        private static class MeleeEnemyHurt
        {
            /// <summary>
            /// __state holds the original damage, the original stun, the melee wielder (null unless
            /// the melee branch runs), the final melee damage, and the enemy's health before the
            /// hit (0 when it has none).
            /// </summary>
            [HarmonyPrefix]
            private static void Prefix(HurtCollider __instance, Enemy _enemy, out (int, float, PlayerAvatar, int, int) __state)
            {
                __state = (__instance.enemyDamage, __instance.enemyStunTime, null, 0,
                    _enemy != null && _enemy.HasHealth && _enemy.Health != null ? _enemy.Health.healthCurrent : 0);
                // Pit-tanky monsters take the pit's chip damage scaled; instant-kill pits stay lethal.
                if (__instance.deathPit && !__instance.enemyKill
                    && IncreaseHardMod.Modifiers.ModifierManager.Current.Has(IncreaseHardMod.Modifiers.ModifierType.MonstersPitTanky))
                {
                    // This branch leaves the wielder null, so the postfix neither heals nor
                    // reflects for pit damage.
                    __instance.enemyDamage = Scale(__instance.enemyDamage, EnemyBalance.PitDamage);
                    return;
                }
                // Tracked weapons are handled here and return early, so the laser, tumble and
                // melee lookups below never see them.
                SkillEffects.Weapon weapon = SkillEffects.WeaponHit(__instance, out PlayerAvatar trader, out bool tranq);
                if (weapon != SkillEffects.Weapon.None)
                {
                    // The tranq stun is set even when the hit carries no damage, and it takes the
                    // trade-off penalty with no extra seconds.
                    if (tranq && __instance.enemyStun && __instance.enemyStunTime > 0f)
                    {
                        __instance.enemyStunTime = TradeOffStun(trader,
                            SkillEffects.StatusSeconds(trader, SkillEffects.Status.Tranq, __instance.enemyStunTime), 0f);
                    }

                    bool laser = weapon == SkillEffects.Weapon.CartLaser || weapon == SkillEffects.Weapon.HandheldLaser;
                    bool gun = TradeOffs.KindOf(weapon) == TradeOffs.Damage.Gun;
                    if (__instance.enemyDamage > 0)
                    {
                        __instance.enemyDamage = Scale(__instance.enemyDamage,
                            SkillEffects.WeaponMultiplier(trader, weapon)
                            * TradeOffs.TargetFactor(trader, _enemy)
                            * BuffPerks.DamageFactorFor(trader, melee: false, laser, gun));
                    }
                    // The hit is noted even when the damage is zero.
                    BuffPerks.NoteHit(trader, _enemy, melee: false, laser, gun);
                    return;
                }

                // Untracked sources with no damage leave the collider as it is.
                if (__instance.enemyDamage <= 0)
                {
                    return;
                }

                ItemGunLaser laserWeapon = __instance.GetComponentInParent<ItemGunLaser>();
                if (laserWeapon != null)
                {
                    PhysGrabObject grabbed = laserWeapon.GetComponent<PhysGrabObject>();
                    // Credits playerCausingHurt first, then the gun's last grabber; it may end up
                    // null.
                    PlayerAvatar shooter = __instance.playerCausingHurt != null ? __instance.playerCausingHurt : grabbed != null ? grabbed.lastPlayerGrabbing : null;
                    __instance.enemyDamage = Scale(__instance.enemyDamage, TradeOffs.DamageFactor(shooter, TradeOffs.Damage.Gun, _enemy) * BuffPerks.DamageFactorFor(shooter, melee: false, laser: true, gun: true));
                    BuffPerks.NoteHit(shooter, _enemy, melee: false, laser: true, gun: true);
                    return;
                }

                PlayerTumble tumble = TumbleOf(__instance);
                if (tumble != null)
                {
                    __instance.enemyDamage = Scale(__instance.enemyDamage,
                        SurvivalUpgrades.TumbleDamageMultiplier(tumble) * TradeOffs.DamageFactor(tumble.playerAvatar, TradeOffs.Damage.Tumble, _enemy));
                    BuffPerks.NoteHit(tumble.playerAvatar, _enemy, melee: false, laser: false, gun: false);
                    return;
                }

                ItemMelee melee = MeleeOf(__instance);
                if (melee == null)
                {
                    return;
                }

                PlayerAvatar avatar = Wielder(melee);
                // When the avatar is null, Multiplier contributes 1; the other factors receive the
                // null avatar as is.
                __instance.enemyDamage = Scale(__instance.enemyDamage, Multiplier(MeleeId, avatar) * TradeOffs.DamageFactor(avatar, TradeOffs.Damage.Melee, _enemy) * BuffPerks.DamageFactorFor(avatar, melee: true, laser: false, gun: false));
                BuffPerks.NoteHit(avatar, _enemy, melee: true, laser: false, gun: false);
                // Stored so the postfix can heal and reflect with the damage as actually dealt
                // after scaling.
                __state.Item3 = avatar;
                __state.Item4 = __instance.enemyDamage;

                // Heavy Hitter raises the stun first, so the trade-off cap below is computed from
                // the already-raised stun.
                int heavyHitter = SkillEffects.Level(avatar, "IHM_ST_HeavyHitter");
                if (heavyHitter > 0 && __instance.enemyStun && __instance.enemyStunTime > 0f)
                {
                    __instance.enemyStunTime = PerkRules.MeleeStun(__instance.enemyStunTime, heavyHitter,
                        ModConfig.SkillHeavyHitterPerLevel.Value, 8f);
                }

                if (__instance.enemyStun && __instance.enemyStunTime > 0f)
                {
                    __instance.enemyStunTime = TradeOffStun(avatar, __instance.enemyStunTime,
                        TradeOffs.Sum(avatar, Fx.MeleeStunSeconds));
                }
            }

            [HarmonyPostfix]
            private static void Postfix(HurtCollider __instance, Enemy _enemy, bool __result, (int, float, PlayerAvatar, int, int) __state)
            {
                if (__result && __state.Item3 != null && _enemy != null && _enemy.HasHealth && _enemy.Health != null)
                {
                    // Damage dealt is worked out from the health snapshot taken in the prefix and
                    // the health left now.
                    int actualHit = PerkRules.ActualHitDamage(__state.Item5, _enemy.Health.healthCurrent);
                    SupportPerks.Vampire(__state.Item3, _enemy, actualHit);
                }

                // Thorns monsters reflect the buffed melee hit back on the player (self-damage).
                if (__result && __state.Item3 != null && __state.Item4 > 0)
                {
                    IncreaseHardMod.Modifiers.ThornyMonsters.Reflect(__state.Item3, _enemy, __state.Item4);
                }

                // Restoring the originals keeps one hit's scaling from building up on a collider
                // that is reused.
                __instance.enemyDamage = __state.Item1;
                __instance.enemyStunTime = __state.Item2;
            }
        }

        // Grenade perks scale the blast radius and damage before the explosion spawns.
        [HarmonyPatch(typeof(ParticleScriptExplosion), "Spawn")]
        private static class GrenadeExplosion
        {
            [HarmonyPrefix]
            private static void Prefix(ParticleScriptExplosion __instance, ref float size, ref int enemyDamage, bool onlyParticleEffect, out int __state)
            {
                __state = 0;
                if (onlyParticleEffect || enemyDamage <= 0)
                {
                    return;
                }

                ItemGrenade grenade = __instance.GetComponent<ItemGrenade>();
                if (grenade == null)
                {
                    return;
                }

                // Credits the player who activated the grenade, falling back to the explosion's
                // hurt override.
                PlayerAvatar avatar = grenade.activatorPlayerAvatar != null ? grenade.activatorPlayerAvatar : __instance.playerCausingHurtOverride;
                __state = GrenadePerks.BlastRank(grenade, avatar);
                size *= PerkRules.GrenadeRadius(__state);
                // The rank-based damage is applied first, then the general perks on the result.
                enemyDamage = GrenadePerks.DamageWithGeneralPerks(PerkRules.GrenadeDamage(enemyDamage, __state), avatar);
            }

            [HarmonyPostfix]
            private static void Postfix(ParticlePrefabExplosion __result, int __state)
            {
                // Only ranked grenade blasts that spawned a prefab get the extra stun.
                if (__state > 0 && __result != null)
                {
                    GrenadePerks.BoostStun(__result.HurtCollider, __state);
                }
            }
        }
    }
}
