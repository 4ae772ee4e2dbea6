using HarmonyLib;
using UnityEngine;

namespace IncreaseHardMod.Skills;

/// <summary>
/// Perks against soul explosions (the game's enemy valuable explosions). Every such
/// explosion object is marked, and only marked objects are affected:
/// Ward: each level takes 20 % off the damage a marked HurtCollider deals to the player.
/// Keeper: each level cuts the value lost when a held enemy valuable breaks by 15 %
/// (host side, the best level among the players holding it counts).
/// </summary>
internal static class SoulPerks
{
    /// <summary>
    /// Fraction off per level; five levels reach 100 %, cut to 1 damage by the floor in the prefix.
    /// </summary>
    internal const float WardPerLevel = 0.20f;
    /// <summary>
    /// Seven or more levels clamp to a full keep: 1 - 0.15 × 7 &lt; 0, so no value is lost.
    /// </summary>
    internal const float KeeperPerLevel = 0.15f;

    // True when the component sits under an object marked as a soul explosion.
    private static bool FromSoul(Component c)
        => c != null && c.GetComponentInParent<SoulBlast>() != null;

    /// <summary>
    /// Empty marker; only its presence on a root is checked.
    /// </summary>
    internal sealed class SoulBlast : MonoBehaviour { }

    [HarmonyPatch(typeof(EnemyValuableExplosion), "Start")]
    private static class MarkBlast
    {
        [HarmonyPostfix]
        private static void Postfix(EnemyValuableExplosion __instance)
        {
            // Marks the root so any child collider or explosion finds it through
            // GetComponentInParent.
            GameObject root = __instance.transform.root.gameObject;
            if (root.GetComponent<SoulBlast>() == null)
                root.AddComponent<SoulBlast>();
        }
    }

    // An explosion spawned from a marked object is marked as well.
    [HarmonyPatch(typeof(ParticleScriptExplosion), "Spawn")]
    private static class MarkSpawnedBlast
    {
        [HarmonyPostfix]
        private static void Postfix(ParticleScriptExplosion __instance,
            ParticlePrefabExplosion __result)
        {
            // Only explosions spawned by a marked source are marked; others pass through
            // untouched.
            if (__result == null || !FromSoul(__instance))
                return;
            GameObject root = __result.transform.root.gameObject;
            if (root.GetComponent<SoulBlast>() == null)
                root.AddComponent<SoulBlast>();
        }
    }

    // Soul Ward: the collider's player damage is lowered for this one hit and restored
    // afterwards.
    [HarmonyPatch(typeof(HurtCollider), "PlayerHurt")]
    private static class WardBlast
    {
        [HarmonyPrefix]
        private static void Prefix(HurtCollider __instance, PlayerAvatar _player,
            out int __state)
        {
            // -1 tells the postfix nothing was changed; real damage saved is always positive.
            __state = -1;
            if (_player == null || __instance.playerDamage <= 0 || !FromSoul(__instance))
                return;

            int level = SkillEffects.Level(_player, "IHM_ST_SoulWard");
            if (level <= 0)
                return;

            __state = __instance.playerDamage;
            // 20 % off per level, at least 1 damage.
            float scale = Mathf.Clamp01(1f - WardPerLevel * level);
            // Example: 30 damage at level 2 gives round(30 × 0.6) = 18; at level 5 it gives 1,
            // never 0.
            __instance.playerDamage = Mathf.Max(1, Mathf.RoundToInt(__instance.playerDamage * scale));
        }

        [HarmonyPostfix]
        private static void Postfix(HurtCollider __instance, int __state)
        {
            // Restoring keeps the shared collider's damage unchanged for other players and later
            // hits.
            if (__state >= 0)
                __instance.playerDamage = __state;
        }
    }

    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "Break")]
    private static class KeepSoul
    {
        // Soul Keeper: a held enemy valuable loses less value when it breaks. Host or
        // single player only.
        [HarmonyPrefix]
        private static void Prefix(PhysGrabObjectImpactDetector __instance, ref float valueLost)
        {
            // Value loss is settled only on the host or in single player, so clients skip it.
            if (valueLost <= 0f || !__instance.isValuable || !SemiFunc.IsMasterClientOrSingleplayer())
                return;
            PhysGrabObject obj = __instance.physGrabObject;
            if (obj == null || obj.playerGrabbing.Count == 0)
                return;
            if (obj.GetComponent<EnemyValuable>() == null)
                return;

            int keep = 0;
            foreach (PhysGrabber grabber in obj.playerGrabbing)
            {
                if (grabber == null)
                    continue;
                // The best holder's level counts; levels are not added together.
                keep = Mathf.Max(keep, SkillEffects.Level(grabber.playerAvatar, "IHM_ST_SoulKeeper"));
            }

            if (keep > 0)
                valueLost *= Mathf.Clamp01(1f - KeeperPerLevel * keep);
        }
    }
}
