using System.Linq;
using IncreaseHardMod.Economy;
using IncreaseHardMod.Example;
using IncreaseHardMod.Gear;
using IncreaseHardMod.Testing;
using IncreaseHardMod.Upgrades;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

namespace IncreaseHardMod.Tests
{
    // The shop: its pools, its prices and its level.
    public class ShopTests
    {
        [Fact]
        public void TheShopStocksItsSlotsAndAnUpgradeShelfAddsAShelf()
        {
            Game.Start();
            Level level = RunManager.instance.levelCurrent;
            PlayerUpgrade shelf = REPOLib.Modules.Upgrades.GetUpgrade(ShopUpgrades.ShelfId);
            shelf.SetLevel(GameHost.LocalPlayer.steamID, 1);
            try
            {
                Game.Shop();
                var stock = Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None).Where(item => item.shopItem).ToList();
                Assert.Equal(ShopManager.instance.itemSpawnTargetAmount, stock.Count(item => item.item.itemType != SemiFunc.itemType.player_upgrade));
                Assert.Equal(3 + ShopUpgrades.UpgradesPerShelfLevel, stock.Count(item => item.item.itemType == SemiFunc.itemType.player_upgrade));
                Assert.NotNull(GameObject.Find("IHM Upgrade Shelf (Upgrade Shelf)"));
            }
            finally
            {
                shelf.SetLevel(GameHost.LocalPlayer.steamID, 0);
                RunManager.instance.levelCurrent = level;
            }
        }

        [Fact]
        public void HagglingGivesTheShopkeeperAFourthDiscount()
        {
            Game.Start();
            Level level = RunManager.instance.levelCurrent;
            PlayerUpgrade haggle = REPOLib.Modules.Upgrades.GetUpgrade(ShopUpgrades.HaggleId);
            haggle.SetLevel(GameHost.LocalPlayer.steamID, 1);
            try
            {
                Game.Shop();
                var keeper = Object.FindFirstObjectByType<ShopKeeper>();
                ItemAttributes item = Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None).First(i => i.shopItem);
                for (int i = 0; i < ShopUpgrades.VanillaDiscountAttempts + 1; i++)
                {
                    keeper.ItemNoticeStart(item);
                    Assert.True(keeper.TryStartItemDiscount());
                }
                keeper.ItemNoticeStart(item);
                Assert.False(keeper.TryStartItemDiscount());
            }
            finally
            {
                haggle.SetLevel(GameHost.LocalPlayer.steamID, 0);
                RunManager.instance.levelCurrent = level;
            }
        }

        [Fact]
        public void TheFlameCartShortcutFindsAPadForTheCart()
        {
            Game.Start();
            Level level = RunManager.instance.levelCurrent;
            TestShortcuts.ForceFlameCart.Value = true;
            int seen = Game.Log.Count;
            try
            {
                Game.Shop();
                lock (Game.Log)
                    Assert.Contains(Game.Log.Skip(seen), line => line.Contains("ForceFlameCartInShop: Flamethrower C.A.R.T. placed on a shop pad"));
                Assert.Contains(Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None),
                    item => item.shopItem && item.item.name == FlameCartItem.AssetName);
            }
            finally
            {
                TestShortcuts.ForceFlameCart.Value = false;
                RunManager.instance.levelCurrent = level;
            }
        }

        [Fact]
        public void ThePlugInsUpgradesAreOfferedAmongTheShopsUpgrades()
        {
            Game.FreshLevel();
            ShopManager.instance.GetAllItemsFromStatsManager();
            Assert.Contains(ShopManager.instance.potentialItemUpgrades, item => item.itemName == "Skill Point");
            Assert.DoesNotContain(ShopManager.instance.potentialItems, item => item.itemName == "Skill Point");
        }

        [Fact]
        public void AnUpgradesPriceFollowsTheShopsEconomy()
        {
            Game.FreshLevel();
            Item health = StatsManager.instance.itemDictionary["Item Upgrade Player Health"];
            var upgrade = PhotonNetwork.InstantiateRoomObject(health.prefab.ResourcePath, new Vector3(2f, 0.5f, 2f), Quaternion.identity)
                .GetComponent<ItemAttributes>();
            upgrade.GetValue();
            Assert.Equal(2, upgrade.value);
            ShopEconomy.Set(ShopEconomy.All.Find(e => e.Name == "Upgrade Surcharge").Id);
            try
            {
                upgrade.GetValue();
                Assert.InRange(upgrade.value, 3, 4);
            }
            finally
            {
                ShopEconomy.Set(0);
            }
        }
    }
}
