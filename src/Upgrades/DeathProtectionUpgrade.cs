/*
 * Defines a consumable upgrade whose level counts death-saving charges, and a late prefix on
 * PlayerHealth.Hurt that cuts a lethal hit down so the player keeps 1 HP. Each save through a
 * charge removes one level. With no charge held, a Last Stand spend may make the save instead. The
 * prefix only acts on the local owner's health during the main game state. It skips god mode,
 * invincibility frames, players already dead, the native saving-grace case, and damage from the
 * enemy holding the player in a cocoon.
 */
using HarmonyLib;
using IncreaseHardMod.Skills;
using REPOLib.Modules;
using UnityEngine;

namespace IncreaseHardMod.Upgrades
{
    // Each charge saves the owner from one lethal hit, leaving 1 HP.
    // One charge is spent per save and the lost one must be rebought.
    // Without a charge, Last Stand may save the player instead.
    internal static class DeathProtectionUpgrade
    {
        public const string Id = "IHM_DeathProtect";

        /// <summary>
        /// StartAction and UpgradeAction are null; the Hurt patch reads the charge count directly
        /// by steamID.
        /// </summary>
        public static void Register()
        {
            if (!ModConfig.PlayerUpgradesEnabled.Value)
            {
                return;
            }

            PlayerUpgradeRegistry.Define(new PlayerUpgradeRegistry.Definition
            {
                Id = Id,
                DisplayName = "Death Protection",
                Description = "Survive one lethal hit at 1 HP. Consumed on use — re-buy to restore.",
                MaxLevel = ModConfig.DeathProtectMaxCharges.Value,
                BaseShopPrice = ModConfig.DeathProtectBasePrice.Value,
                Consumable = true,
                IconFile = "Upgrade_Additional-Life.png",
                StartAction = null,
                UpgradeAction = null
            });
        }

        [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
        private static class HurtPatch
        {
            // Runs after the other Hurt prefixes so it sees the final damage value.
            [HarmonyPrefix, HarmonyPriority(-100)]
            private static void Prefix(PlayerHealth __instance, ref int damage, bool savingGrace, int enemyIndex)
            {
                PlayerAvatar avatar = __instance.playerAvatar;
                // In multiplayer, only the instance owning this health view decides, so a save is
                // not applied by several clients at once.
                if (!ModConfig.PlayerUpgradesEnabled.Value
                    || damage <= 0
                    || __instance.health <= 0
                    || avatar == null
                    || avatar.deadSet
                    || __instance.godMode
                    || __instance.invincibleTimer > 0f
                    || GameDirector.instance == null
                    || GameDirector.instance.currentState != GameDirector.gameState.Main
                    || (GameManager.Multiplayer() && (__instance.photonView == null || !__instance.photonView.IsMine))
                    || (enemyIndex >= 0 && avatar.tumble != null && avatar.tumble.CocoonHeld() && avatar.tumble.cocoonOwner != null && enemyIndex == SemiFunc.EnemyGetIndex(avatar.tumble.cocoonOwner.enemy)))
                {
                    return;
                }

                // don't interfere with the native no-death "saving grace" revive
                if (savingGrace && damage <= 25 && __instance.health > 5 && __instance.health <= 20)
                {
                    return;
                }

                // Example: 30 health and 30 damage leaves 0, which is not above 0, so the hit
                // counts as lethal and the save goes ahead.
                if (__instance.health - damage > 0)
                {
                    return;
                }

                PlayerUpgrade upgrade = REPOLib.Modules.Upgrades.GetUpgrade(Id);
                bool charges = upgrade != null && upgrade.GetLevel(avatar.steamID) > 0;
                // Charges come first; Last Stand is only spent when no charge is held, and when it
                // cannot be spent the hit stays lethal.
                if (!charges && !TradeOffs.SpendLastStand(avatar))
                {
                    return;
                }

                // Example: 30 health becomes 29 damage, leaving exactly 1 HP.
                damage = __instance.health - 1;
                if (charges)
                {
                    upgrade.RemoveLevel(avatar, 1);
                    Plugin.Log.LogInfo($"[Upgrades] Death Protection saved {avatar.steamID}; charges left {upgrade.GetLevel(avatar.steamID)}.");
                }
                else
                {
                    Plugin.Log.LogInfo($"[Skills] Last Stand saved {avatar.steamID} this level.");
                }
            }
        }
    }
}
