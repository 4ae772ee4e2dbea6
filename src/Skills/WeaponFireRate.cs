/*
 * Speeds up firing for Rapid Fire holders and tightens shots for Gun Accuracy holders. It changes
 * a gun's timing, spread and recoil fields just before certain game methods run and restores them
 * in finalizers, so the stored values return to their base after each call. A per-gun Scope in a
 * ConditionalWeakTable keeps the original values and an Active flag. When one patched method runs
 * inside another on the same gun, the inner call neither scales the values a second time nor
 * overwrites the saved originals.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace IncreaseHardMod.Skills
{
    // Rapid Fire: a gun's shoot cooldown (and a revolver's recover and index
    // times) is shortened for the duration of each patched call and restored
    // afterwards. Gun Accuracy narrows a shot the same way.
    [HarmonyPatch]
    internal static class WeaponFireRate
    {
        private sealed class Scope
        {
            internal bool Active;
            internal ItemGun Gun;
            internal ItemGunRevolver Revolver;
            internal float Cooldown;
            internal float Recover;
            internal float Index;
        }

        /// <summary>
        /// Weak keys let a gun's scope be collected along with the gun.
        /// </summary>
        private static readonly ConditionalWeakTable<ItemGun, Scope> Scopes =
            new ConditionalWeakTable<ItemGun, Scope>();

        [HarmonyTargetMethods]
        private static IEnumerable<MethodBase> Targets()
        {
            yield return AccessTools.Method(typeof(ItemGun), "Update");
            yield return AccessTools.Method(typeof(ItemGunRevolver), "Update");
            yield return AccessTools.Method(typeof(ItemGunRevolver), "TriggerPull");
            yield return AccessTools.Method(typeof(ItemGunRevolver), "TriggerRPC");
            yield return AccessTools.Method(typeof(ItemGunRevolver), "ChamberRPC");
        }

        [HarmonyPrefix]
        private static void Prefix(object __instance, out Scope __state)
        {
            __state = null;
            // A revolver instance is mapped to its ItemGun component, so both share one scope.
            var gun = __instance as ItemGun ?? (__instance as ItemGunRevolver)?.GetComponent<ItemGun>();
            if (gun == null) return;
            var scope = Scopes.GetOrCreateValue(gun);
            // While an outer call holds the scope, the inner call leaves __state null, so its
            // finalizer restores nothing.
            if (scope.Active) return;
            var level = SkillEffects.Level(Holder(gun), "IHM_ST_RapidFire");
            var factor = PerkRules.FireRate(level);
            // A factor of 1 or less leaves the gun untouched.
            if (factor <= 1f) return;

            scope.Gun = gun;
            scope.Revolver = gun.GetComponent<ItemGunRevolver>();
            scope.Cooldown = gun.shootCooldown;
            scope.Active = true;
            __state = scope;

            // With a factor of 1.25, a 0.5 s cooldown becomes 0.4 s for this call.
            gun.shootCooldown /= factor;
            if (scope.Revolver != null)
            {
                scope.Recover = scope.Revolver.recoverTime;
                scope.Index = scope.Revolver.indexTime;
                scope.Revolver.recoverTime /= factor;
                scope.Revolver.indexTime /= factor;
            }
        }

        /// <summary>
        /// The holder: whoever has it equipped, else whoever is grabbing it, else whoever grabbed
        /// it last.
        /// </summary>
        private static PlayerAvatar Holder(ItemGun gun)
        {
            var equippable = gun.GetComponent<ItemEquippable>();
            var physGrabbing = gun.GetComponent<PhysGrabObject>();
            // Equipped owner first, then the first current grabber, then the last grabber.
            return equippable != null && equippable.isEquipped
                ? equippable.GetOwnerPlayerAvatar()
                : physGrabbing != null && physGrabbing.playerGrabbing.Count > 0
                    ? physGrabbing.playerGrabbing[0]?.playerAvatar
                    : physGrabbing != null ? physGrabbing.lastPlayerGrabbing : null;
        }

        [HarmonyFinalizer]
        private static void Restore(Scope __state)
        {
            if (__state == null) return;
            if (__state.Gun != null) __state.Gun.shootCooldown = __state.Cooldown;
            if (__state.Revolver != null)
            {
                __state.Revolver.recoverTime = __state.Recover;
                __state.Revolver.indexTime = __state.Index;
            }
            // Clearing Active lets the next outermost call scale the gun again.
            __state.Active = false;
        }

        // Gun Accuracy: the holder's spread and recoil are narrowed for the one shot and restored
        // afterwards.
        [HarmonyPatch(typeof(ItemGun), "ShootRPC")]
        private static class Accuracy
        {
            [HarmonyPrefix]
            private static void Prefix(ItemGun __instance, out (float Spread, float Recoil)? __state)
            {
                __state = null;
                // A factor of 1 or more means no change and no state.
                var factor = PerkRules.GunInaccuracy(SkillEffects.Level(Holder(__instance), SkillCatalog.GunAccuracy));
                if (factor >= 1f) return;
                __state = (__instance.gunRandomSpread, __instance.gunRecoilForce);
                // A factor of 0.7 turns a spread of 10 into 7 for this shot only.
                __instance.gunRandomSpread *= factor;
                __instance.gunRecoilForce *= factor;
            }

            [HarmonyFinalizer]
            private static void Restore(ItemGun __instance, (float Spread, float Recoil)? __state)
            {
                // Null state means the prefix changed nothing.
                if (__state == null) return;
                __instance.gunRandomSpread = __state.Value.Spread;
                __instance.gunRecoilForce = __state.Value.Recoil;
            }
        }
    }
}
