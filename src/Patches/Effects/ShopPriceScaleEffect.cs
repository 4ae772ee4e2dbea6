/*
 * Raises shop item prices after the game's ItemAttributes.GetValue has set them, in single player
 * or on the master client only. A player-count multiplier grows for each player above a configured
 * baseline. It is then multiplied by ShopEconomy.ItemMult for every item type except upgrades,
 * health packs and power crystals. The result is rounded up to at least 1 and, in multiplayer,
 * pushed to the other clients through the GetValueRPC RPC.
 */
using HarmonyLib;
using IncreaseHardMod.Economy;
using IncreaseHardMod.Upgrades;
using Photon.Pun;
using UnityEngine;

namespace IncreaseHardMod.Patches.Effects
{
    [HarmonyPatch(typeof(ItemAttributes), "GetValue")]
    internal static class ShopPriceScaleEffect
    {
        [HarmonyPostfix]
        private static void Postfix(ItemAttributes __instance)
        {
            if (!__instance.shopItem) return;
            // Multiplayer clients skip the change and receive the host's price through the RPC
            // below.
            if (GameManager.Multiplayer() && !PhotonNetwork.IsMasterClient) return;

            float mult = 1f;
            if (ModConfig.ShopPriceScaleEnabled.Value)
            {
                var gd = GameDirector.instance;
                if (gd != null && gd.PlayerList != null)
                {
                    // Example: with 6 players, a baseline of 4 and 0.25 per extra player, mult
                    // becomes 1.5, so a value of 25 becomes CeilToInt(37.5) = 38.
                    int extra = gd.PlayerList.Count - ModConfig.ShopPriceBaselinePlayers.Value;
                    if (extra > 0)
                        mult += ModConfig.ShopPricePerExtraPlayer.Value * extra;
                }
            }

            // An item without Item data is treated as a gun, so it is not exempt.
            SemiFunc.itemType itemType = __instance.item != null
                ? __instance.item.itemType
                : SemiFunc.itemType.gun;
            bool exempt = itemType == SemiFunc.itemType.item_upgrade ||
                          itemType == SemiFunc.itemType.player_upgrade ||
                          itemType == SemiFunc.itemType.healthPack ||
                          itemType == SemiFunc.itemType.power_crystal;
            if (!exempt)
                mult *= ShopEconomy.ItemMult;

            // Returns early when the price is unchanged, so no RPC is sent.
            if (Mathf.Approximately(mult, 1f)) return;

            __instance.value = Mathf.Max(1, Mathf.CeilToInt(__instance.value * mult));
            if (GameManager.Multiplayer() && __instance.photonView != null && __instance.photonView.ViewID != 0)
                __instance.photonView.RPC("GetValueRPC", RpcTarget.Others, __instance.value);
        }
    }
}
