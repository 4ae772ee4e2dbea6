/*
 * Reads each player's allocated skill levels and turns them into gameplay changes: weapon damage
 * multipliers, status durations, flashlight beam shape and colour, and the local player's stamina.
 * Damage attribution uses Harmony patches. A gun's fire RPC records which weapon is firing, and
 * the bullet's hurt colliders are tagged in a weak table when they activate. Lasers retag their
 * collider on every Update with whoever holds or toggled them. WeaponHit reads these tags back to
 * find the weapon and shooter, and WeaponMultiplier turns that into a damage factor. When player
 * upgrades are disabled, every query falls back to a neutral value: level 0, multiplier 1, or the
 * base duration.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using IncreaseHardMod.Gear;
using REPOLib.Modules;
using UnityEngine;

namespace IncreaseHardMod.Skills
{
    /// <summary>Applies every allocated skill. Damage bonuses tag the collider a hit comes from,
    /// so a hit can be traced back to its weapon and shooter.</summary>
    internal static class SkillEffects
    {
        /// <summary>
        /// None means the source could not be attributed. OtherGun is a gun with no damage node of
        /// its own, so NodeFor gives it null and only the root bonus and trade-offs apply to it.
        /// </summary>
        internal enum Weapon : byte { None, Handgun, Revolver, Shotgun, CartCannon, CartLaser,
            WizardStaff, PoisonCrossbow, OtherGun, FlameCart, HandheldLaser }

        internal enum Status : byte { Tranq, Net, Freeze, Poison }

        /// <summary>
        /// Master switch read from config on every call. When it is false, Level returns 0, so
        /// every Has check fails as well.
        /// </summary>
        internal static bool On => ModConfig.PlayerUpgradesEnabled.Value;

        // ---------- queries ----------

        internal static int Level(PlayerAvatar avatar, string node)
        {
            // The store is keyed by steamID, so an avatar without one counts as having nothing
            // allocated.
            if (!On || avatar == null || string.IsNullOrEmpty(avatar.steamID)) return 0;
            int level = SkillStore.Level(avatar.steamID, node);
            // Back-compat: Hunter's Eye stands in for Monster Dots and Enemy HP.
            if (level == 0 && (node == "IHM_ST_MonsterDots" || node == "IHM_ST_EnemyHp")
                           && SkillStore.Level(avatar.steamID, "IHM_ST_TO_HuntersEye") > 0) return 1;
            return level;
        }

        /// <summary>
        /// True for any level of 1 or more, including the Hunter's Eye substitute level.
        /// </summary>
        internal static bool Has(PlayerAvatar avatar, string node) => Level(avatar, node) > 0;

        /// <summary>
        /// PlayerAvatarLocal may be null, for example outside a level, and Level then returns 0.
        /// </summary>
        internal static int LocalLevel(string node) => Level(SemiFunc.PlayerAvatarLocal(), node);
        internal static bool LocalHas(string node) => LocalLevel(node) > 0;

        /// <summary>An allocation re-expressed on the old 0-max track: the fraction of the node's
        /// levels, times the old cap.</summary>
        internal static float Equivalent(PlayerAvatar avatar, string node, int oldMax)
        {
            // Worked example: node max 5, level 2, oldMax 10 gives 2 * 10 / 5 = 4. An oldMax below
            // 1 is treated as 1.
            var n = SkillCatalog.Find(node);
            if (n == null || Level(avatar, node) <= 0) return 0f;
            return (float)Level(avatar, node) * Mathf.Max(1, oldMax) / n.MaxLevel;
        }

        /// <summary>Root node bonus, clamped to 0–50%.</summary>
        internal static float RootBonus => Mathf.Clamp(ModConfig.SkillRootBonus.Value, 0f, 0.5f);

        // ---------- per-player weapon damage ----------

        private sealed class Tag
        {
            /// <summary>
            /// The weapon recorded for this collider, read back by WeaponHit.
            /// </summary>
            internal Weapon Weapon;
            /// <summary>
            /// Set from the tranq gun check while its bullet fires.
            /// </summary>
            internal bool Tranq;
            internal PlayerAvatar Owner;   // for carts/lasers — who piloted / wielded it
        }

        /// <summary>
        /// Keys are the colliders themselves, so a tag lasts as long as its collider and needs no
        /// manual cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<HurtCollider, Tag> Tags = new();

        /// <summary>
        /// Maps a weapon to its damage node id. None and OtherGun map to null.
        /// </summary>
        private static string NodeFor(Weapon weapon) => weapon switch
        {
            Weapon.Handgun => "IHM_ST_HandgunDamage",
            Weapon.Revolver => "IHM_ST_RevolverDamage",
            Weapon.Shotgun => "IHM_ST_ShotgunDamage",
            Weapon.CartCannon => "IHM_ST_CartCannonDamage",
            Weapon.CartLaser => "IHM_ST_CartLaserDamage",
            Weapon.FlameCart => "IHM_ST_FlameCartDamage",
            Weapon.HandheldLaser => "IHM_ST_LaserGunDamage",
            Weapon.WizardStaff => "IHM_ST_StaffDamage",
            Weapon.PoisonCrossbow => "IHM_ST_CrossbowDamage",
            _ => null,
        };

        /// <summary>A weapon damage node's bonus at its max level. The handgun has a fixed cap; the
        /// flame cart and handheld laser are capped below the configured maximum.</summary>
        internal static float WeaponDamageMax(string node) => node switch
        {
            "IHM_ST_HandgunDamage" => 0.80f,
            "IHM_ST_FlameCartDamage" => PerkRules.CappedWeaponBonus(ModConfig.SkillWeaponDamageMax.Value, PerkRules.FlameDamageCap),
            "IHM_ST_LaserGunDamage" => PerkRules.CappedWeaponBonus(ModConfig.SkillWeaponDamageMax.Value, PerkRules.LaserDamageCap),
            _ => Mathf.Max(0f, ModConfig.SkillWeaponDamageMax.Value),
        };

        /// <summary>Damage multiplier for a shooter's weapon: the Marksman root bonus plus the weapon's
        /// damage node, times the shooter's trade-offs.</summary>
        internal static float WeaponMultiplier(PlayerAvatar shooter, Weapon weapon)
        {
            // Returns a neutral 1 when skills are off, when there is no shooter, or when the hit
            // was not attributed.
            if (!On || shooter == null || weapon == Weapon.None) return 1f;
            // The root bonus comes from RootBonus, which is already clamped to 0–0.5.
            float m = 1f + (Has(shooter, "IHM_ST_Marksman") ? RootBonus : 0f);
            var node = SkillCatalog.Find(NodeFor(weapon));
            // The node's bonus scales linearly with its level. Example: Marksman at 0.2, handgun
            // level 2 of 4 gives 1 + 0.2 + 0.8 * 2 / 4 = 1.6, before trade-offs.
            if (node != null) m += WeaponDamageMax(node.Id) * Level(shooter, node.Id) / node.MaxLevel;
            // The trade-off factor multiplies the whole sum, root bonus included.
            return m * TradeOffs.DamageFactor(shooter, TradeOffs.KindOf(weapon));
        }

        // ---------- source attribution ----------

        /// <summary>The weapon currently firing, set around its fire RPC so the bullet's colliders
        /// can be tagged when they activate.</summary>
        private static Weapon _firing;
        /// <summary>
        /// Static state shared with BulletActivate. It is only meaningful between a fire prefix and
        /// its postfix.
        /// </summary>
        private static bool _firingTranq;

        /// <summary>Which weapon a game object belongs to: carts and lasers first, then the mod's own
        /// guns by kind, then vanilla guns by item name or class.</summary>
        internal static Weapon WeaponOf(GameObject source)
        {
            // The order matters: the cart and laser checks come before the generic gun checks, and
            // the mod's GearGun before the name match.
            if (source == null) return Weapon.None;
            if (source.GetComponentInParent<ItemCartCannon>() != null) return Weapon.CartCannon;
            if (source.GetComponentInParent<ItemCartLaser>() != null) return Weapon.CartLaser;
            if (source.GetComponentInParent<ItemGunLaser>() != null) return Weapon.HandheldLaser;
            var mod = source.GetComponentInParent<GearGun>();
            if (mod != null)
                return mod.kind == GearKind.Lightning ? Weapon.WizardStaff
                     : mod.kind == GearKind.Poison ? Weapon.PoisonCrossbow : Weapon.OtherGun;

            // Falls back to the GameObject's own name when there is no ItemAttributes or item.
            string name = source.GetComponentInParent<ItemAttributes>()?.item?.name ?? source.name;
            if (name.Contains("Gun Handgun")) return Weapon.Handgun;
            if (name.Contains("Gun Shotgun")) return Weapon.Shotgun;
            // The revolver is matched by name or by its component.
            if (name.Contains("Gun Revolver") || source.GetComponentInParent<ItemGunRevolver>() != null) return Weapon.Revolver;
            // Any remaining ItemGun counts as OtherGun. Anything else counts as None.
            return source.GetComponentInParent<ItemGun>() != null ? Weapon.OtherGun : Weapon.None;
        }

        /// <summary>What weapon a hit came from, and who fired it.</summary>
        internal static Weapon WeaponHit(HurtCollider collider, out PlayerAvatar shooter, out bool tranq)
        {
            shooter = null;
            tranq = false;
            if (collider == null) return Weapon.None;
            // For a tagged collider, the shooter comes from the override first, then
            // playerCausingHurt, then the Owner recorded by a laser patch. Bullet tags carry no
            // Owner.
            if (Tags.TryGetValue(collider, out var tag))
            {
                shooter = collider.playerCausingHurtOverride ?? collider.playerCausingHurt ?? tag.Owner;
                tranq = tag.Tranq;
                return tag.Weapon;
            }
            // An untagged collider is resolved by searching its parents for a handheld laser, then
            // a cart laser.
            var held = collider.GetComponentInParent<ItemGunLaser>();
            if (held != null)
            {
                var equippable = held.GetComponent<ItemEquippable>();
                shooter = collider.playerCausingHurtOverride ?? collider.playerCausingHurt
                    ?? (equippable != null && equippable.isEquipped ? equippable.GetOwnerPlayerAvatar()
                        // Not equipped: whoever last grabbed it.
                        : held.GetComponent<PhysGrabObject>()?.lastPlayerGrabbing);
                return Weapon.HandheldLaser;
            }
            var cartLaser = collider.GetComponentInParent<ItemCartLaser>();
            if (cartLaser != null)
            {
                var grab = cartLaser.GetComponent<PhysGrabObject>();
                // Unlike the handheld branch, this ignores playerCausingHurtOverride and uses only
                // playerCausingHurt or the last grabber.
                shooter = collider.playerCausingHurt != null ? collider.playerCausingHurt : grab != null ? grab.lastPlayerGrabbing : null;
                return Weapon.CartLaser;
            }
            return Weapon.None;
        }

        /// <summary>
        /// The prefix records the gun before the RPC runs and the postfix clears it afterwards, so
        /// only bullets activated during this RPC pick up the tag.
        /// </summary>
        [HarmonyPatch(typeof(ItemGun), "ShootBulletRPC")]
        private static class GunFiring
        {
            [HarmonyPrefix]
            private static void Prefix(ItemGun __instance)
            {
                _firing = WeaponOf(__instance.gameObject);
                // A tranq gun is recognised by its ItemGunTranq component.
                _firingTranq = __instance.GetComponent<ItemGunTranq>() != null;
            }

            [HarmonyPostfix]
            private static void Postfix()
            {
                _firing = Weapon.None;
                _firingTranq = false;
            }
        }

        /// <summary>
        /// The cart cannon always fires non-tranq bullets.
        /// </summary>
        [HarmonyPatch(typeof(ItemCartCannon), "ShootBulletRPC")]
        private static class CannonFiring
        {
            [HarmonyPrefix]
            private static void Prefix()
            {
                _firing = Weapon.CartCannon;
                _firingTranq = false;
            }

            [HarmonyPostfix]
            private static void Postfix()
            {
                // Only _firing is cleared here; the prefix already set _firingTranq to false.
                _firing = Weapon.None;
            }
        }

        [HarmonyPatch(typeof(ItemGunBullet), "ActivateAll")]
        private static class BulletActivate
        {
            [HarmonyPrefix]
            private static void Prefix(ItemGunBullet __instance)
            {
                // Bullets activated outside a fire RPC stay untagged.
                if (_firing == Weapon.None) return;
                // Passing true includes inactive children, so colliders that are not yet enabled
                // also get tagged.
                foreach (var collider in __instance.GetComponentsInChildren<HurtCollider>(true))
                {
                    // ConditionalWeakTable.Add throws on an existing key, so a reused collider's
                    // old tag is removed first.
                    Tags.Remove(collider);
                    Tags.Add(collider, new Tag { Weapon = _firing, Tranq = _firingTranq });
                }
            }
        }

        [HarmonyPatch(typeof(ItemCartLaser), "Update")]
        private static class LaserSource
        {
            [HarmonyPrefix]
            private static void Prefix(ItemCartLaser __instance)
            {
                // Runs every frame, so the owner follows whoever currently holds the cart.
                var hurt = __instance.semiLaser != null ? __instance.semiLaser.hurtCollider : null;
                if (hurt == null) return;
                // The tag is created once per collider and then updated in place.
                var tag = Tags.GetValue(hurt, _ => new Tag());
                tag.Weapon = Weapon.CartLaser;
                // The owner is the last grabber, falling back to the player who toggled the laser
                // on, found by photon ID.
                tag.Owner = __instance.GetComponent<PhysGrabObject>()?.lastPlayerGrabbing;
                if (tag.Owner == null)
                {
                    var toggle = __instance.GetComponent<ItemToggle>();
                    if (toggle != null) tag.Owner = SemiFunc.PlayerAvatarGetFromPhotonID(toggle.playerTogglePhotonID);
                }
            }
        }

        [HarmonyPatch(typeof(ItemGunLaser), "Update")]
        private static class HandheldLaserSource
        {
            [HarmonyPrefix]
            private static void Prefix(ItemGunLaser __instance)
            {
                var hurt = __instance.semiLaser != null ? __instance.semiLaser.hurtCollider : null;
                if (hurt == null) return;
                var tag = Tags.GetValue(hurt, _ => new Tag());
                tag.Weapon = Weapon.HandheldLaser;
                var equippable = __instance.GetComponent<ItemEquippable>();
                // The owner is the equipped player if there is one, otherwise the last grabber.
                tag.Owner = equippable != null && equippable.isEquipped ? equippable.GetOwnerPlayerAvatar()
                    : __instance.GetComponent<PhysGrabObject>()?.lastPlayerGrabbing;
            }
        }

        /// <summary>A status effect's duration for its shooter. Freeze goes through its own rule;
        /// the others use the node's level, then Status Lab, then the shooter's trade-offs.</summary>
        internal static float StatusSeconds(PlayerAvatar shooter, Status status, float baseSeconds)
        {
            // Returns the base duration unchanged when skills are off or there is no shooter.
            if (!On || shooter == null) return baseSeconds;
            // Freeze returns early here, so the switch below never reaches its Freeze arm.
            if (status == Status.Freeze) return TradeOffs.StatusSeconds(shooter, PerkRules.FreezeSeconds(baseSeconds,
                Level(shooter, "IHM_ST_FreezeTime"), Has(shooter, "IHM_ST_StatusLab"),
                ModConfig.SkillStatusRootSeconds.Value));
            string id = status switch { Status.Tranq => "IHM_ST_TranqTime",
                                        Status.Net => "IHM_ST_NetTime", Status.Freeze => "IHM_ST_FreezeTime",
                                        _ => "IHM_ST_PoisonRush" };
            var node = SkillCatalog.Find(id);
            bool poison = status == Status.Poison;
            // The node lookup is assumed to succeed, since MaxLevel is read without a null check.
            float value = SkillCatalog.StatusSeconds(baseSeconds, Level(shooter, id), node.MaxLevel, poison);
            // Status Lab: poison is pulled down toward 8 s, the other statuses up toward it.
            if (Has(shooter, "IHM_ST_StatusLab"))
            {
                // A negative config value is treated as 0.
                float roots = Mathf.Max(0f, ModConfig.SkillStatusRootSeconds.Value);
                // Example with an 8 s cap and 4 roots: poison at 14 s becomes max(8, 10) = 10 s,
                // and tranq at 5 s becomes min(8, 9) = 8 s. Values already past the cap are left
                // unchanged.
                if (poison && value > SkillCatalog.StatusCapSeconds) value = Mathf.Max(SkillCatalog.StatusCapSeconds, value - roots);
                else if (!poison && value < SkillCatalog.StatusCapSeconds) value = Mathf.Min(SkillCatalog.StatusCapSeconds, value + roots);
            }
            // Trade-offs apply last, after Status Lab.
            return TradeOffs.StatusSeconds(shooter, value);
        }

        // ---------- Beam Colour ----------
        internal const string BeamColourChoiceId = "IHM_ST_BeamColourChoice";

        /// <summary>
        /// Index 0 means keep the flashlight's own colour. BeamColourNames is a parallel array of
        /// the same nine entries.
        /// </summary>
        internal static readonly Color[] BeamColours =
        {
            Color.white, new Color(1f, 0.93f, 0.78f), new Color(0.82f, 0.9f, 1f),
            new Color(1f, 0.7f, 0.3f), new Color(1f, 0.35f, 0.3f), new Color(0.45f, 1f, 0.45f),
            new Color(0.4f, 0.95f, 1f), new Color(0.45f, 0.55f, 1f), new Color(0.85f, 0.45f, 1f),
        };

        internal static readonly string[] BeamColourNames =
            { "Default", "Warm", "Cool", "Amber", "Red", "Green", "Cyan", "Blue", "Violet" };

        /// <summary>
        /// The chosen colour is stored as the level of a REPOLib upgrade per steamID. Without the
        /// Beam Colour node the result is always 0.
        /// </summary>
        internal static int BeamColourIndex(PlayerAvatar avatar)
        {
            if (!Has(avatar, "IHM_ST_BeamColour")) return 0;
            if (!REPOLib.Modules.Upgrades.TryGetUpgrade(BeamColourChoiceId, out var choice)) return 0;
            // The stored value is clamped so an out-of-range level still indexes the array safely.
            return Mathf.Clamp(choice.GetLevel(avatar.steamID), 0, BeamColours.Length - 1);
        }

        /// <summary>
        /// Only the local player can set their own choice, and only while they own the node.
        /// </summary>
        internal static void ChooseBeamColour(int index)
        {
            var me = SemiFunc.PlayerAvatarLocal();
            if (me == null || !Has(me, "IHM_ST_BeamColour")) return;
            if (!REPOLib.Modules.Upgrades.TryGetUpgrade(BeamColourChoiceId, out var choice)) return;
            choice.SetLevel(me.steamID, Mathf.Clamp(index, 0, BeamColours.Length - 1));
        }

        /// <summary>
        /// Holds each flashlight's vanilla values, captured on its first patched Update.
        /// </summary>
        private sealed class Beam
        {
            internal float Range, Angle;
            internal Color Colour;
            /// <summary>
            /// The colour index last applied. It starts at 0, so TintLamp does nothing until a
            /// non-default colour is first chosen.
            /// </summary>
            internal int Applied;

            // The lamp model's material, resolved lazily, with its original colour and emission.
            internal Material Lamp;
            internal Color LampColour, LampEmission;
            internal bool HasColour, HasEmission;
        }

        private static readonly ConditionalWeakTable<FlashlightController, Beam> Beams = new();

        /// <summary>Tints the lamp model and halo to the chosen beam colour, once per change.</summary>
        private static void TintLamp(FlashlightController flashlight, Beam beam, int colour)
        {
            // The material writes, halo update and log line happen only when the index changes.
            if (beam.Applied == colour) return;
            beam.Applied = colour;
            // Colour 0 multiplies by white, which restores the cached original colours.
            var tint = colour > 0 ? BeamColours[colour] : Color.white;
            var mesh = flashlight.mesh;
            // Cache the lamp material and its original colours, so the tint never compounds.
            if (mesh != null && beam.Lamp == null && mesh.sharedMaterial != null)
            {
                // Renderer.material creates an instance, so only this flashlight's lamp is
                // recoloured.
                beam.Lamp = mesh.material;
                beam.HasColour = beam.Lamp.HasProperty("_Color");
                beam.HasEmission = beam.Lamp.HasProperty("_EmissionColor");
                if (beam.HasColour) beam.LampColour = beam.Lamp.GetColor("_Color");
                if (beam.HasEmission) beam.LampEmission = beam.Lamp.GetColor("_EmissionColor");
            }
            if (beam.Lamp != null)
            {
                if (beam.HasColour) beam.Lamp.SetColor("_Color", beam.LampColour * tint);
                if (beam.HasEmission) beam.Lamp.SetColor("_EmissionColor", beam.LampEmission * tint);
            }
            // The halo is recoloured where it has a writable colour property.
            var halo = flashlight.halo;
            // The halo's colour property is found by reflection. If it is missing, not a Color, or
            // read-only, the halo is left as it is.
            var p = halo != null ? halo.GetType().GetProperty("color") : null;
            if (p != null && p.PropertyType == typeof(Color) && p.CanWrite)
                try { p.SetValue(halo, colour > 0 ? tint : beam.Colour); } catch { /* keep vanilla */ }
            var owner = flashlight.PlayerAvatar;
            // Logged once per colour change, because of the early return above.
            Plugin.Log.LogInfo($"[Skills] Flashlight colour for {(owner != null ? SemiFunc.PlayerGetName(owner) : "?")}: {BeamColourNames[colour]}{(owner != null && owner.isLocal ? " (you)" : "")}.");
        }

        [HarmonyPatch(typeof(FlashlightController), "Update")]
        private static class FlashlightBeam
        {
            [HarmonyPostfix]
            private static void Postfix(FlashlightController __instance)
            {
                var light = __instance.spotlight;
                if (light == null) return;
                // The first frame captures vanilla range, angle and colour. Later frames multiply
                // from these cached values, so range and width do not compound.
                var beam = Beams.GetValue(__instance, _ => new Beam { Range = light.range, Angle = light.spotAngle, Colour = light.color });

                var owner = __instance.PlayerAvatar;
                float rangeMul = 1f, widthMul = 1f, powerMul = 1f;
                int colour = 0;
                if (On && owner != null && Has(owner, "IHM_ST_FlashTuning"))
                {
                    int width = Level(owner, "IHM_ST_BeamWidth"), bright = Level(owner, "IHM_ST_Brightness");
                    // Brightness counts half toward range. Example: range 0.25, brightness level
                    // 2, 0.1 per level gives 1 + 0.25 + 0.5 * 2 * 0.1 = 1.35.
                    rangeMul += Mathf.Max(0f, ModConfig.SkillFlashRange.Value) + 0.5f * bright * Mathf.Max(0f, ModConfig.SkillFlashBrightnessPerLevel.Value);
                    widthMul += width * Mathf.Max(0f, ModConfig.SkillFlashWidthPerLevel.Value);
                    powerMul += bright * Mathf.Max(0f, ModConfig.SkillFlashBrightnessPerLevel.Value);
                    colour = BeamColourIndex(owner);
                }
                // Trade-offs apply even without Flash Tuning.
                if (On && owner != null)
                {
                    widthMul *= TradeOffs.Factor(owner, Fx.FlashWidth);
                    rangeMul *= TradeOffs.Factor(owner, Fx.FlashRange);
                    powerMul *= TradeOffs.Factor(owner, Fx.FlashBright);
                }

                light.range = beam.Range * rangeMul;
                // The spot angle is capped at 170 degrees.
                light.spotAngle = Mathf.Min(170f, beam.Angle * widthMul);
                // Flash Stun's flare brightens the beam on top.
                light.intensity *= powerMul * FlashStun.Flare(owner);
                // The owner's chosen tint, or the original colour.
                light.color = colour > 0 ? BeamColours[colour] : beam.Colour;
                // Called every frame, but TintLamp only does work when the colour changes.
                TintLamp(__instance, beam, colour);
            }
        }

        // ---------- stamina ----------

        /// <summary>The local player's stamina: Survivor's extra pool and the max-stamina trade-off,
        /// applied as a tracked delta, plus Second Wind's faster refill.</summary>
        internal sealed class StaminaController : MonoBehaviour
        {
            /// <summary>
            /// _applied is the extra stamina this component has added to EnergyStart. _last is
            /// EnergyCurrent at the end of the previous frame.
            /// </summary>
            private PlayerController _controller;
            private float _applied;
            private float _last;

            private void LateUpdate()
            {
                var pc = PlayerController.instance;
                // A new controller starts with nothing applied, so tracking restarts from its
                // current energy.
                if (pc != _controller)
                {
                    _controller = pc;
                    _applied = 0f;
                    _last = pc != null ? pc.EnergyCurrent : 0f;
                }
                if (pc == null || pc.playerAvatarScript == null) return;
                var avatar = pc.playerAvatarScript;

                float extra = Has(avatar, "IHM_ST_Survivor") ? Mathf.Max(0f, ModConfig.SkillSurvivorStamina.Value) : 0f;
                // The base maximum is EnergyStart minus this component's own delta. Example: base
                // 100, Survivor 20, factor 1.1 gives 20 + 100 * 0.1 = 30, so EnergyStart becomes
                // 130. The next frame computes the same 30 from 130 − 30 and changes nothing.
                extra += (pc.EnergyStart - _applied) * (TradeOffs.Factor(avatar, Fx.MaxStamina) - 1f);
                if (!Mathf.Approximately(extra, _applied))
                {
                    pc.EnergyStart += extra - _applied;
                    // Keeps current stamina within a lowered maximum.
                    if (pc.EnergyCurrent > pc.EnergyStart) pc.EnergyCurrent = pc.EnergyStart;
                    _applied = extra;
                }

                float after = pc.EnergyCurrent;
                float gained = after - _last;
                int wind = Level(avatar, "IHM_ST_SecondWind");
                // Only a positive gain under 20 in one frame, while below maximum, is boosted.
                // Example: a gain of 0.5, level 2, 0.25 per level adds 0.25 more.
                if (wind > 0 && gained > 0f && gained < 20f && after < pc.EnergyStart)
                {
                    after = Mathf.Min(pc.EnergyStart, after + gained * wind * Mathf.Max(0f, ModConfig.SkillSecondWindPerLevel.Value));
                    pc.EnergyCurrent = after;
                }
                // The boost is included in _last so it is not counted as a gain next frame.
                _last = after;
            }
        }
    }
}
