using System.Collections.Generic;
using HarmonyLib;
using IncreaseHardMod.Economy;
using IncreaseHardMod.Modifiers;
using UnityEngine;

namespace IncreaseHardMod.Patches.Effects
{
    /// <summary>
    /// SoulsExplodeHarder: when a soultuple explosion starts, multiply the player damage
    /// of its ParticlePrefabExplosions and standalone HurtColliders by a host config factor.
    /// On extended moons (5 and up) the factor is doubled and enemy damage is halved.
    /// </summary>
    [HarmonyPatch(typeof(EnemyValuableExplosion), "Start")]
    internal static class SoulsExplodeHarderEffect
    {
        [HarmonyPostfix]
        private static void Postfix(EnemyValuableExplosion __instance)
        {
            // From moon 5 up, damage is raised even without the modifier: factor becomes 2, or
            // twice the config factor when it is active.
            bool lateMoon = ExtendedMoons.Current >= 5;
            float factor = ModifierManager.Current.Has(ModifierType.SoulsExplodeHarder)
                ? Mathf.Max(1f, ModConfig.SoulsExplodeHarderFactor.Value) : 1f;

            if (lateMoon)
                factor *= 2f;

            if (factor <= 1f && !lateMoon)
                return;

            Transform root = __instance.transform.root;
            int boostedExplosions = 0;
            foreach (ParticlePrefabExplosion ppe in root.GetComponentsInChildren<ParticlePrefabExplosion>(true))
            {
                if (lateMoon)
                    ppe.explosionDamageEnemy = Mathf.RoundToInt(ppe.explosionDamageEnemy * 0.5f);
                if (ppe.explosionDamage > 0)
                {
                    ppe.explosionDamage = Mathf.RoundToInt(ppe.explosionDamage * factor);
                    boostedExplosions++;
                }
            }
            // HurtColliders owned by a ParticlePrefabExplosion are skipped; only standalone ones are scaled.
            int boostedColliders = 0;
            // Colliders a particle explosion sets up itself are collected first so they are not
            // scaled twice, once through explosionDamage and once here.
            HashSet<HurtCollider> ownedByParticles = new HashSet<HurtCollider>();
            foreach (ParticlePrefabExplosion ppe in root.GetComponentsInChildren<ParticlePrefabExplosion>(true))
            {
                if (!ppe.SkipHurtColliderSetup && ppe.HurtCollider != null)
                    ownedByParticles.Add(ppe.HurtCollider);
            }
            foreach (HurtCollider hc in root.GetComponentsInChildren<HurtCollider>(true))
            {
                if (ownedByParticles.Contains(hc))
                    continue;
                if (lateMoon)
                    hc.enemyDamage = Mathf.RoundToInt(hc.enemyDamage * 0.5f);
                if (hc.playerDamage <= 0)
                    continue; // nothing to amplify
                hc.playerDamage = Mathf.RoundToInt(hc.playerDamage * factor);
                boostedColliders++;
            }
            Plugin.Log.LogInfo($"[SoulsExplodeHarder] Boosted soul explosion x{factor} " +
                               $"(ParticlePrefabExplosions={boostedExplosions}, HurtColliders={boostedColliders}).");
        }
    }
}
