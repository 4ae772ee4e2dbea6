using HarmonyLib;
using IncreaseHardMod.Modifiers;
using UnityEngine;

namespace IncreaseHardMod.Skills;

internal static class ContractPerks
{
    /// <summary>
    /// Each active modifier counts as two extra perk levels.
    /// </summary>
    private const int ModifierLevels = 2;
    internal const float CartPerLevel = 0.20f;
    internal const float LootPerLevel = 0.05f;
    internal const float CalmPerLevel = 0.6f;
    internal const float NoisePerLevel = 0.15f;

    /// <summary>
    /// Filled by the prefix and read by the postfix of the same CartSteer call.
    /// </summary>
    private static Vector3 _cartBefore;
    /// <summary>
    /// Non-null only while a patched noise source is running, so SetInvestigate can tell who made
    /// the noise.
    /// </summary>
    private static PlayerAvatar _noisy;

    private static bool Has(ModifierType modifier) => ModifierManager.Current.Has(modifier);

    private static float NoiseScale(PlayerAvatar player)
    {
        var factor = 1f;
        // Silent Night applies 0.6 as a flat noise multiplier.
        if (Has(ModifierType.SilentNight)) factor *= 0.6f;
        if (Has(ModifierType.LoudFacility)) factor *= 1.5f;
        var soft = SkillEffects.Level(player, "IHM_ST_SoftSteps");
        // For example, Soft Steps at level 2 gives a factor of 0.7.
        if (soft > 0) factor *= 1f - NoisePerLevel * soft;
        return factor * TradeOffs.Factor(player, Fx.Noise);
    }

    [HarmonyPatch(typeof(PhysGrabCart), nameof(PhysGrabCart.CartSteer))]
    private static class CartPush
    {
        [HarmonyPrefix]
        private static void Prefix(PhysGrabCart __instance) => _cartBefore = __instance.rb != null ? __instance.rb.linearVelocity : Vector3.zero;

        [HarmonyPostfix]
        private static void Postfix(PhysGrabCart __instance)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !__instance.cartBeingPulled || __instance.rb == null) return;
            var grabbers = __instance.physGrabObject != null ? __instance.physGrabObject.playerGrabbing : null;
            var level = SkillEffects.Level(grabbers != null && grabbers.Count > 0 && grabbers[0] != null ? grabbers[0].playerAvatar : null,
                    "IHM_ST_CartHandling") + (Has(ModifierType.GreasedWheels) ? ModifierLevels : 0);
            if (level <= 0) return;

            var rb = __instance.rb;
            var after = rb.linearVelocity;
            // Only the velocity change from this steer is amplified, and only horizontally.
            // Vertical speed is kept unchanged.
            var delta = after - _cartBefore;
            var planar = new Vector3(delta.x, 0f, delta.z);
            var pushed = after + planar * (CartPerLevel * level);
            // The horizontal speed cap grows with level. Level 2 gives 5 × 1.2 = 6.
            var cap = Vector3.ClampMagnitude(new Vector3(pushed.x, 0f, pushed.z), 5f * (1f + 0.1f * level));
            rb.linearVelocity = new Vector3(cap.x, after.y, cap.z);
        }
    }

    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), nameof(PhysGrabObjectImpactDetector.Break))]
    private static class GentleLoot
    {
        [HarmonyPrefix]
        private static void Prefix(PhysGrabObjectImpactDetector __instance, ref float valueLost)
        {
            if (valueLost <= 0f || !__instance.isValuable || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            var physObject = __instance.physGrabObject;
            // Credits the current holder, or the last one to grab the object if no one is holding
            // it.
            var player = physObject == null ? null : physObject.playerGrabbing.Count > 0 && physObject.playerGrabbing[0] != null
                ? physObject.playerGrabbing[0].playerAvatar : physObject.lastPlayerGrabbing;
            var level = SkillEffects.Level(player, "IHM_ST_GentleHands");
            // For example, level 2 reduces the value lost by 10%.
            if (level > 0) valueLost *= 1f - LootPerLevel * level;
            valueLost *= TradeOffs.Factor(player, Fx.LootBreakLoss);
        }
    }

    [HarmonyPatch(typeof(EnemyStateChase), nameof(EnemyStateChase.Update))]
    private static class CalmChase
    {
        [HarmonyPostfix]
        private static void Postfix(EnemyStateChase __instance)
        {
            var enemy = __instance.Enemy;
            if (enemy == null || !enemy.MasterClient || enemy.CurrentState != EnemyState.Chase) return;
            var player = enemy.TargetPlayerAvatar;
            if (player == null || player.photonView == null || enemy.Vision == null) return;
            var level = SkillEffects.Level(player, "IHM_ST_CalmPresence")
                + (Has(ModifierType.ShortMemory) ? ModifierLevels : 0);
            if (level <= 0) return;
            // Memory decays only while the target is out of sight.
            if (enemy.Vision.VisionTriggered.TryGetValue(player.photonView.ViewID, out var inSight) && inSight) return;
            // At level 1, both timers lose an extra 0.6 s per second.
            var decay = Time.deltaTime * CalmPerLevel * level;
            __instance.VisionTimer = Mathf.Max(0f, __instance.VisionTimer - decay);
            __instance.StateTimer = Mathf.Max(0f, __instance.StateTimer - decay);
        }
    }

    [HarmonyPatch(typeof(EnemyDirector), nameof(EnemyDirector.SetInvestigate))]
    private static class QuieterNoise
    {
        [HarmonyPrefix]
        private static void Prefix(ref float radius)
        {
            // Investigations from other sources leave _noisy null and keep their radius unscaled.
            if (_noisy == null || radius <= 0f) return;
            radius *= NoiseScale(_noisy);
        }
    }

    [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.Footstep))]
    private static class FootstepNoise
    {
        [HarmonyPrefix]
        private static void Prefix(PlayerAvatar __instance) => _noisy = __instance;

        [HarmonyPostfix]
        private static void Postfix() => _noisy = null;
    }

    [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.LandRPC))]
    private static class LandingNoise
    {
        [HarmonyPrefix]
        private static void Prefix(PlayerAvatar __instance) => _noisy = __instance;

        [HarmonyPostfix]
        private static void Postfix() => _noisy = null;
    }

    [HarmonyPatch(typeof(PlayerVoiceChat), nameof(PlayerVoiceChat.Update))]
    private static class VoiceNoise
    {
        [HarmonyPrefix]
        private static void Prefix(PlayerVoiceChat __instance) => _noisy = __instance.playerAvatar;

        [HarmonyPostfix]
        private static void Postfix() => _noisy = null;
    }

    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), nameof(PhysGrabObjectImpactDetector.EnemyInvestigate),
        new[] { typeof(float), typeof(Vector3) })]
    private static class LootNoise
    {
        [HarmonyPrefix]
        private static void Prefix(PhysGrabObjectImpactDetector __instance)
        {
            var physObject = __instance.physGrabObject;
            _noisy = physObject == null ? null : physObject.playerGrabbing.Count > 0 && physObject.playerGrabbing[0] != null
                ? physObject.playerGrabbing[0].playerAvatar : physObject.lastPlayerGrabbing;
        }

        [HarmonyPostfix]
        private static void Postfix() => _noisy = null;
    }
}
