/*
 * Tests the shop scene: stock counts and the shelf upgrade, haggling discounts, the shopping list
 * bought through the shop's extraction point, the flame cart shortcut, the item info panel, the
 * black market's odds, the plug-in's upgrade entry and prices under shop economies. Tests enter
 * the shop with Game.Shop and act through the local player: Carry grabs an item, moves it and lets
 * go, Press taps a key across two frames, Price spawns an item and reads its value under a named
 * economy, and NextRoll leaves the shop under a fixed seed to read the next level's modifiers
 * before coming back.
 */
using System.Collections.Generic;
using System.Linq;
using IncreaseHardMod.Economy;
using IncreaseHardMod.Example;
using IncreaseHardMod.Gear;
using IncreaseHardMod.Modifiers;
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
            using var keep = Game.KeepRun();
            // The upgrade shelf is owned at level 1, adding its upgrades on top of the usual
            // three.
            using (Game.Owning((ShopUpgrades.ShelfId, 1)))
            {
                Game.Shop();
                var stock = Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None).Where(item => item.shopItem).ToList();
                // Everything that is not an upgrade, health pack or crystal fills the shop's
                // regular slots, one per target amount.
                Assert.Equal(ShopManager.instance.itemSpawnTargetAmount, stock.Count(item => item.item.itemType is not
                    (SemiFunc.itemType.player_upgrade or SemiFunc.itemType.healthPack or SemiFunc.itemType.power_crystal)));
                // Three upgrades on the usual shelf plus the extra shelf's share.
                Assert.Equal(3 + ShopUpgrades.UpgradesPerShelfLevel, stock.Count(item => item.item.itemType == SemiFunc.itemType.player_upgrade));
                Assert.Single(stock, item => item.item.itemType == SemiFunc.itemType.healthPack);
                Assert.Single(stock, item => item.item.itemType == SemiFunc.itemType.power_crystal);
                Assert.NotNull(GameObject.Find("IHM Upgrade Shelf (Upgrade Shelf)"));
            }
        }

        [Fact]
        public void HagglingGivesTheShopkeeperAFourthDiscount()
        {
            Game.Start();
            using var keep = Game.KeepRun();
            // The haggle upgrade is owned at level 1.
            using (Game.Owning((ShopUpgrades.HaggleId, 1)))
            {
                Game.Shop();
                var keeper = Object.FindFirstObjectByType<ShopKeeper>();
                // Items dear enough that a discount shows in the price; the fifth gets none.
                List<ItemAttributes> items = Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None)
                    .Where(i => i.shopItem && i.value > 2).Take(ShopUpgrades.VanillaDiscountAttempts + 2).ToList();
                // Prices are read before any item reaches the keeper, so each later price can be
                // compared with its own start.
                int[] prices = items.Select(i => i.value).ToArray();
                foreach (ItemAttributes item in items)
                    Carry(item, keeper.transform.position + new Vector3(0f, 1f, -1f));
                Assert.Equal(new[] { true, true, true, true, false }, items.Select((item, i) => item.value < prices[i]));
            }
        }

        [Fact]
        public void ItemsPutInTheShopsExtractionPointAreListedAndBoughtForTheNextLevelsTruck()
        {
            Game.Start();
            using var keep = Game.KeepRun();
            // The shopping list is switched on for this test.
            using var list = Game.Setting(ModConfig.ShoppingListEnabled, true);
            Game.Shop();
            // Run currency counts thousands, so 50 shows as $50K on the list.
            SemiFunc.StatSetRunCurrency(50);
            ExtractionPoint point = Object.FindFirstObjectByType<ExtractionPoint>();
            ItemAttributes gun = Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None).First(i => i.shopItem && i.GetComponent<ItemGun>() != null);
            Item bought = gun.item;
            try
            {
                // Dropping the gun into the shop's extraction point puts it on the shopping list.
                Carry(gun, point.transform.position + Vector3.up);
                StubHost.RunFrames(3);
                // The list's total row shows the gun's price against the money held.
                Assert.Contains(GameObject.Find("IHM_List_shopping").GetComponentsInChildren<TMPro.TextMeshProUGUI>(), t => t.text == $"TOTAL  ${gun.value}K / $50K");

                // Activating the point buys what it holds, taking the gun's price from the
                // currency.
                point.StateSet(ExtractionPoint.State.Active);
                StubHost.RunFrame();
                Assert.Equal(50 - gun.value, SemiFunc.StatGetRunCurrency());
                // Leaving the shop loads the next level, where the bought gun has to be inside the
                // truck.
                RunManager.instance.ChangeLevel(true, false);
                Game.WaitGenerated();
                Assert.Contains(Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None), i => i.item == bought && i.GetComponent<RoomVolumeCheck>().inTruck);
            }
            finally
            {
                // The purchase is undone in the stats: the item entry and its purchase count.
                StatsManager.instance.ItemRemove(bought.name + "/1");
                StatsManager.instance.itemsPurchasedTotal.Remove(bought.name);
            }
        }

        [Fact]
        public void TheFlameCartShortcutFindsAPadForTheCart()
        {
            Game.Start();
            using var keep = Game.KeepRun();
            // The log count is taken first, so only lines written during this shop visit can
            // match.
            int seen = Game.Log.Count;
            using (Game.Setting(TestShortcuts.ForceFlameCart, true))
            {
                Game.Shop();
                lock (Game.Log)
                    Assert.Contains(Game.Log.Skip(seen), line => line.Contains("ForceFlameCartInShop: Flamethrower C.A.R.T. placed on a shop pad"));
                Assert.Contains(Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None),
                    item => item.shopItem && item.item.name == FlameCartItem.AssetName);
            }
        }

        [Fact]
        public void IOnAShopItemOpensItsRowsAndIOnNothingOpensNothing()
        {
            Game.Start();
            using (Game.KeepRun())
            {
                Game.Shop();
                ItemAttributes item = Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None).First(i => i.shopItem);
                SkillGearTests.LookAt(item.transform.position);
                StubHost.RunFrame();
                Press(KeyCode.I);
                var rows = GameObject.Find("IHM_List_item-info").GetComponentsInChildren<TMPro.TextMeshProUGUI>().Select(t => t.text).ToList();
                Assert.Contains("PRICE", rows);
                Assert.Contains("$" + item.value.ToString("N0") + "K", rows);

                // I while looking up from it at nothing shows no rows.
                Camera.main.transform.rotation = Quaternion.LookRotation(Vector3.up);
                StubHost.RunFrame();
                Press(KeyCode.I);
                Assert.Null(GameObject.Find("IHM_List_item-info"));
            }
        }

        [Fact]
        public void TheBlackMarketRefusesOddsWithoutTheMoneyAndBoughtOddsChangeTheNextRoll()
        {
            Game.Start();
            using var keep = Game.KeepRun();
            using var special = Game.Setting(ModConfig.SpecialLevelChancePercent, 100);
            // Four levels completed is the count the next roll is made at.
            RunManager.instance.levelsCompleted = 4;
            string odds = null;
            try
            {
                Game.Shop();
                // The roll with no odds bought is the baseline for the final comparison.
                LevelModifiers plain = NextRoll();
                // The first surprise the next level would roll, chosen on the market's surprise tab.
                List<string> ids = BlackMarket.Ids(BlackMarket.Kind.Modifier);
                // An id is either stat: followed by a number, matched against the rolled stats, or
                // a modifier name, matched with Has.
                odds = ids.First(id => id.StartsWith("stat:") ? plain.Stats.Contains(int.Parse(id.Substring(5))) : plain.Has(System.Enum.Parse<ModifierType>(id)));
                // With no money the first step down has to fail.
                SemiFunc.StatSetRunCurrency(0);
                // The market opens on its key, the arrow moves to the chosen id's row and Minus
                // steps its odds down.
                Press(ModConfig.BlackMarketKey.Value);
                for (int i = 0; i < ids.IndexOf(odds); i++)
                    Press(KeyCode.DownArrow);
                Press(KeyCode.Minus);
                Assert.EndsWith("Not enough money.", GameObject.Find("IHM_BlackMarket").GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
                Assert.Equal(0, BlackMarket.OddsLevel(odds));

                // With the money, three steps rarer: it never rolls.
                SemiFunc.StatSetRunCurrency(1000);
                // Three more steps down with enough money.
                for (int i = 0; i < 3; i++)
                    Press(KeyCode.Minus);
                Assert.True(SemiFunc.StatGetRunCurrency() < 1000);
                // The same seed rolls differently once the odds changed.
                Assert.NotEqual(plain.ToString(), NextRoll().ToString());
            }
            finally
            {
                // Both odds entries for the id are cleared from the run's stats, and the market
                // reloads so its own state matches them.
                StatsManager.instance.runStats.Remove("ihm_odds:" + odds);
                StatsManager.instance.runStats.Remove("ihm_oddsoff:" + odds);
                BlackMarket.LoadFromStats();
            }
        }

        [Fact]
        public void ThePlugInsUpgradesAreOfferedAmongTheShopsUpgrades()
        {
            Game.FreshLevel();
            // The shop's lists are rebuilt from the stats before checking where Skill Point lands.
            ShopManager.instance.GetAllItemsFromStatsManager();
            // Skill Point is offered as an upgrade and not among the regular items.
            Assert.Contains(ShopManager.instance.potentialItemUpgrades, item => item.itemName == "Skill Point");
            Assert.DoesNotContain(ShopManager.instance.potentialItems, item => item.itemName == "Skill Point");
        }

        [Fact]
        public void UpgradeHealthPackAndCrystalPricesFollowTheShopsEconomy()
        {
            Game.FreshLevel();
            // Each item's price is read without an economy and then under the economy that should
            // raise it.
            Assert.Equal(2, Price("Item Upgrade Player Health", null));
            Assert.InRange(Price("Item Upgrade Player Health", "Upgrade Surcharge"), 3, 4);
            Assert.Equal(2, Price("Item Health Pack Small", null));
            Assert.InRange(Price("Item Health Pack Small", "Medical Shortage"), 3, 4);
            Assert.Equal(1, Price("Item Power Crystal", null));
            Assert.Equal(2, Price("Item Power Crystal", "Crystal Shortage"));
        }

        // The price the item asks under the shop economy of that name (none when null).
        private static int Price(string name, string economy)
        {
            // The item is spawned as a room object at a fixed spot in the level.
            var item = PhotonNetwork.InstantiateRoomObject(StatsManager.instance.itemDictionary[name].prefab.ResourcePath,
                new Vector3(2f, 0.5f, 2f), Quaternion.identity).GetComponent<ItemAttributes>();
            using (Game.KeepRun())
            {
                // A null name selects economy id 0; any other name selects the economy whose Name
                // matches.
                ShopEconomy.Set(economy == null ? 0 : ShopEconomy.All.Find(e => e.Name == economy).Id);
                // GetValue recomputes the price under the economy just set.
                item.GetValue();
                return item.value;
            }
        }

        // The player grabs the item, carries it to the spot and lets go.
        private static void Carry(ItemAttributes item, Vector3 to)
        {
            SkillGearTests.LookAt(item.transform.position);
            // The mouse button is held while the item is aimed at, a frame grabs it, it is moved
            // and another frame passes before letting go.
            StubHost.PressKey(KeyCode.Mouse0);
            StubHost.RunFrame();
            item.physGrabObject.Teleport(to, Quaternion.identity);
            StubHost.RunFrame();
            StubHost.ReleaseKey(KeyCode.Mouse0);
            StubHost.RunFrame();
        }

        /// <summary>
        /// Press, frame, release, frame: the key is seen down for one frame and up again before any
        /// next press.
        /// </summary>
        private static void Press(KeyCode key)
        {
            StubHost.PressKey(key);
            StubHost.RunFrame();
            StubHost.ReleaseKey(key);
            StubHost.RunFrame();
        }

        // The surprises the next level rolls from a fixed draw, leaving the shop and coming back.
        private static LevelModifiers NextRoll()
        {
            RunManager run = RunManager.instance;
            // The fixed seed makes the roll repeatable, so two calls differ only by what changed
            // in between.
            Random.InitState(23);
            run.ChangeLevel(true, false);
            LevelModifiers rolled = ModifierManager.Current;
            // Stepping levelsCompleted back by one lets repeated calls compare rolls at the same
            // count of completed levels.
            run.levelsCompleted--;
            Game.Shop();
            return rolled;
        }
    }
}
