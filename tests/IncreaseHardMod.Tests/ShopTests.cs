using IncreaseHardMod.Economy;
using IncreaseHardMod.Example;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace IncreaseHardMod.Tests
{
    // The shop: its pools, its prices and its level.
    public class ShopTests
    {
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
