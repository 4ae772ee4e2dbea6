/*
 * Moon-dependent physics changes for enemies and soul explosions. Lift gives each enemy rigidbody
 * its own GrabForce asset with a tier-based amount for the span of FixedUpdate, and a finalizer
 * puts the shared asset back. SoulImpact marks an object's impact detector for 0.15 seconds after
 * a hurt collider under an EnemyValuableExplosion damages it with no enemy given. The next Break
 * or Impact on that detector consumes the mark and doubles the loss. SoulHits is a
 * ConditionalWeakTable, so a mark does not keep a destroyed detector alive.
 */
using HarmonyLib;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace IncreaseHardMod.Economy;

internal static class MoonPhysics
{
    private static readonly ConditionalWeakTable<PhysGrabObjectImpactDetector, SoulHit> SoulHits = [];

    // Swap in a per-body asset only for this method, so shared tier tables remain untouched.
    [HarmonyPatch(typeof(EnemyRigidbody), nameof(EnemyRigidbody.FixedUpdate))]
    private static class Lift
    {
        [HarmonyPrefix]
        private static void Prefix(EnemyRigidbody __instance, out GrabForce? __state)
        {
            __state = __instance.grabForceNeeded;
            // Leaves the shared asset in place below RandomSouls, when there is no asset, when its
            // amount is 100 or more, or when there is no enemy parent.
            if (ExtendedMoons.Current < MoonRules.RandomSouls || __state == null || __state.amount >= 100f ||
                __instance.enemy == null || __instance.enemy.EnemyParent == null)
                return;

            // The asset is created once per body and reused after that; MoonBodyForce destroys it
            // together with the component.
            var lift = __instance.GetComponent<MoonBodyForce>() ?? __instance.gameObject.AddComponent<MoonBodyForce>();
            if (lift.Force == null) lift.Force = ScriptableObject.CreateInstance<GrabForce>();

            // Difficulty becomes a 1-based tier: a difficulty value of 0 gives tier 1, Strength 3,
            // and a force of 4 * (1 + .6) = 6.4.
            var tier = (int)__instance.enemy.EnemyParent.difficulty + 1;
            lift.Force!.amount = MoonRules.GrabForce(tier);
            __instance.grabForceNeeded = lift.Force;
        }

        [HarmonyFinalizer]
        private static void Restore(EnemyRigidbody __instance, GrabForce? __state)
        {
            // As a finalizer this runs even when FixedUpdate throws, so the original asset is
            // always restored.
            __instance.grabForceNeeded = __state!;
        }
    }

    private sealed class SoulHit
    {
        internal float Until;
    }

    [HarmonyPatch(typeof(HurtCollider), nameof(HurtCollider.PhysObjectHurt))]
    private static class SoulImpact
    {
        [HarmonyPostfix]
        private static void Postfix(HurtCollider __instance, PhysGrabObject physGrabObject,
            bool apply, Enemy? enemy, bool __result)
        {
            // Enemy-owned hurt colliders pass an enemy. Keep the exception to
            // summoned souls; player/environment hits must never get doubled.
            if (!__result || !apply || enemy != null || ExtendedMoons.Current < MoonRules.First ||
                physGrabObject == null || physGrabObject.isEnemy ||
                physGrabObject.impactDetector == null ||
                __instance.GetComponentInParent<EnemyValuableExplosion>() == null)
                return;

            // GetValue creates the mark on the first hit; later hits only push the deadline
            // forward.
            SoulHits.GetValue(physGrabObject.impactDetector, _ => new SoulHit()).Until =
                Time.time + 0.15f;
        }
    }

    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), nameof(PhysGrabObjectImpactDetector.Break))]
    private static class SoulValueDamage
    {
        [HarmonyPrefix]
        [HarmonyPriority(810)]
        private static void Prefix(PhysGrabObjectImpactDetector __instance, ref float valueLost)
        {
            if (!__instance.isValuable || valueLost <= 0f) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !SoulHits.TryGetValue(__instance, out var hit))
                return;

            // The mark is removed before the expiry check, so it applies to at most one Break, and
            // a stale mark is simply discarded.
            SoulHits.Remove(__instance);
            if (Time.time > hit.Until || valueLost <= 0f || __instance.valuableObject == null)
                return;

            // Run early so this argument is doubled first. Clamp to the object's current value.
            valueLost = Mathf.Min(__instance.valuableObject.dollarValueCurrent, valueLost * MoonRules.SoulDanger);
        }
    }

    [HarmonyPatch(typeof(NotValuableObject), nameof(NotValuableObject.Impact))]
    private static class SoulItemDamage
    {
        [HarmonyPrefix]
        private static void Prefix(NotValuableObject __instance, out (int Light, int Medium, int Heavy) __state)
        {
            __state = (__instance.healthLossOnBreakLight, __instance.healthLossOnBreakMedium,
                __instance.healthLossOnBreakHeavy);
            // Uses the same one-shot mark as the valuable path; the doubled values affect this
            // Impact call only.
            var detector = __instance.GetComponent<PhysGrabObjectImpactDetector>();
            if (detector == null || !SoulHits.TryGetValue(detector, out var hit)) return;

            SoulHits.Remove(detector);
            if (Time.time > hit.Until) return;

            __instance.healthLossOnBreakLight *= 2;
            __instance.healthLossOnBreakMedium *= 2;
            __instance.healthLossOnBreakHeavy *= 2;
        }

        [HarmonyFinalizer]
        private static void Restore(NotValuableObject __instance, (int Light, int Medium, int Heavy) __state)
        {
            // Restores the saved health losses so the doubling never persists, even if Impact
            // throws.
            __instance.healthLossOnBreakLight = __state.Light;
            __instance.healthLossOnBreakMedium = __state.Medium;
            __instance.healthLossOnBreakHeavy = __state.Heavy;
        }
    }
}

/// <summary>
/// Owns the per-body GrabForce that Lift creates and destroys it in OnDestroy, because a
/// ScriptableObject instance is not freed together with its GameObject.
/// </summary>
internal sealed class MoonBodyForce : MonoBehaviour
{
    internal GrabForce? Force;

    private void OnDestroy()
    {
        if (Force != null) Destroy(Force);
    }
}
