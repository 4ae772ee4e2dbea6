/*
 * Harmony prefixes that let powered shield items soak up harm. When a valuable breaks, the host
 * spends battery from each covering shield to cancel lost value, and skips the break entirely if
 * 0.5 or less is left. When a player is hurt, the client that owns that player applies the global
 * player damage multiplier. It then applies one flat percentage cut if a powered ProtectionOrb
 * covers them, and finally absorbs what remains into DefenceDrone batteries, broadcasting each
 * drain when it is not the host.
 */
using HarmonyLib;
using IncreaseHardMod.Modifiers;
using IncreaseHardMod.Monsters;
using IncreaseHardMod.Networking;
using Photon.Pun;
using UnityEngine;

namespace IncreaseHardMod.Gear
{
    internal static class ShieldPatches
    {
        [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "Break")]
        private static class BreakValuable
        {
            [HarmonyPrefix]
            private static bool Prefix(PhysGrabObjectImpactDetector __instance, ref float valueLost)
            {
                if (valueLost <= 0f || !__instance.isValuable || ShieldItem.All.Count == 0 || !SemiFunc.IsMasterClientOrSingleplayer())
                    return true;

                // Capacity is counted per 100 battery: a capacity of 200 gives 2 value per battery
                // point, so 50 battery can cancel up to 100 value.
                float perBattery = UtilityGearRules.LootCapacity(ModConfig.DefenceItemAbsorb.Value) / 100f;
                Vector3 position = __instance.transform.position;
                foreach (ShieldItem shield in ShieldItem.All)
                {
                    // Shields are drained in list order; once the loss is covered, the rest keep
                    // their charge.
                    if (valueLost <= 0f)
                        break;
                    // Any shield mode counts here, unlike the Hurt prefix, which checks the mode.
                    if (shield.Battery == null || shield.Battery.batteryLife <= 0f || !shield.CoversObject(position))
                        continue;

                    float absorbed = Mathf.Min(valueLost, shield.Battery.batteryLife * perBattery);
                    valueLost -= absorbed;
                    // Value is converted back to battery: cancelling 30 value at 2 per point costs
                    // 15 battery.
                    shield.Battery.batteryLife = Mathf.Max(0f, shield.Battery.batteryLife - absorbed / perBattery);
                }
                // Returning false cancels the original Break, so a leftover loss of 0.5 or less
                // breaks nothing; otherwise Break runs with the reduced loss.
                return valueLost > 0.5f;
            }
        }

        [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
        private static class Hurt
        {
            /// <summary>
            /// Last priority makes this run after other Hurt prefixes, so it works on the damage
            /// they leave.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(PlayerHealth __instance, ref int damage, bool hurtByHeal, int enemyIndex)
            {
                // While MonsterAfflictions.DotDamage is positive, the hit passes through with no
                // multiplier and no shields.
                if (MonsterAfflictions.DotDamage > 0)
                    return;

                PlayerAvatar avatar = __instance.playerAvatar;
                if (hurtByHeal || damage <= 0 || avatar == null || __instance.invincibleTimer > 0f)
                    return;
                // In multiplayer only the client that owns this health runs the reductions.
                if (GameManager.Multiplayer() && !__instance.photonView.IsMine)
                    return;
                if (avatar.deadSet || __instance.godMode || GameDirector.instance.currentState != GameDirector.gameState.Main)
                    return;
                // A hit from the enemy whose cocoon currently holds the player is left unreduced.
                if (enemyIndex >= 0 && avatar.tumble != null && avatar.tumble.CocoonHeld()
                    && enemyIndex == SemiFunc.EnemyGetIndex(avatar.tumble.cocoonOwner.enemy))
                    return;

                // Any multiplier other than 1 rounds up with a floor of 1: damage 5 at 0.3 gives
                // ceil(1.5) = 2, and at 0.1 gives 1.
                float damageMult = StatModifiers.Mult(StatAxis.PlayerDamage);
                if (!Mathf.Approximately(damageMult, 1f))
                    damage = Mathf.Max(1, Mathf.CeilToInt(damage * damageMult));

                if (ShieldItem.All.Count == 0)
                    return;

                // Orbs do not stack: the first powered orb that covers the player applies the cut
                // once, and no orb battery is drained for it.
                float reduction = UtilityGearRules.Protection(ModConfig.ProtectionReductionPercent.Value);
                bool protectedByOrb = false;
                foreach (ShieldItem shield in ShieldItem.All)
                {
                    if (shield.mode == ShieldMode.ProtectionOrb && shield.Battery != null && shield.Battery.batteryLife > 0f && shield.Covers(avatar))
                    {
                        protectedByOrb = true;
                        break;
                    }
                }
                // With a reduction of 0.25, damage 10 becomes ceil(7.5) = 8, and it never drops
                // below 1.
                if (protectedByOrb)
                    damage = Mathf.Max(1, Mathf.CeilToInt(damage * (1f - reduction)));

                float perBattery = UtilityGearRules.DefenceCapacity(ModConfig.DefenceAbsorb.Value) / 100f;
                foreach (ShieldItem shield in ShieldItem.All)
                {
                    if (damage <= 0)
                        return;
                    if (shield.mode != ShieldMode.DefenceDrone || shield.Battery == null || shield.Battery.batteryLife <= 0f || !shield.Covers(avatar))
                        continue;

                    // An enemy hit always keeps at least 1 damage, while other hits can be fully
                    // absorbed; whole battery-paid points cap absorption, e.g. enemy damage 10
                    // with 7 battery at 1 per point absorbs min(9, 7) = 7.
                    int absorbed = Mathf.Min(Mathf.Max(0, damage - (enemyIndex >= 0 ? 1 : 0)), Mathf.FloorToInt(shield.Battery.batteryLife * perBattery));
                    if (absorbed <= 0)
                        continue;

                    damage -= absorbed;
                    float drain = absorbed / perBattery;
                    shield.Battery.batteryLife = Mathf.Max(0f, shield.Battery.batteryLife - drain);
                    // A client's drain is only local, so it is broadcast with the battery's
                    // PhotonView ID for other peers to apply.
                    if (!SemiFunc.IsMasterClientOrSingleplayer())
                        ModNetwork.Instance?.BroadcastBatteryDrain(shield.Battery.GetComponent<PhotonView>().ViewID, drain);
                }
            }
        }
    }
}
