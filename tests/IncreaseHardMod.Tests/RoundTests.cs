using System.Collections.Generic;
using System.Linq;
using IncreaseHardMod.Example;
using IncreaseHardMod.Upgrades;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace IncreaseHardMod.Tests
{
    // The round and its end: the truck upgrades.
    public class RoundTests
    {
        [Fact]
        public void HealPowerRaisesTheTruckHeal()
        {
            Game.Start();
            PlayerAvatar player = GameHost.LocalPlayer;
            REPOLib.Modules.Upgrades.TryGetUpgrade(TruckUpgrades.HealId, out var upgrade);
            upgrade.SetLevel(player.steamID, 2);
            try
            {
                Game.FreshLevel();
                Game.MonstersLeave();
                player = GameHost.LocalPlayer;
                player.playerHealth.Hurt(60, false);
                int health = player.playerHealth.health;
                Extract(ValuableDirector.instance.valuableList.ToList());

                // Every extraction is done, so the player walks back into the truck.
                player.transform.position = LevelGenerator.Instance.LevelPathTruck.transform.position;
                StubHost.RunFrames(3);

                int heal = Mathf.CeilToInt(player.finalHealAmount * Mathf.Pow(1f + ModConfig.TruckHealPercentPerLevel.Value, 2));
                Assert.True(heal > player.finalHealAmount);
                Assert.Equal(health + heal, player.playerHealth.health);
                Assert.Contains(TruckScreenText.instance.messages, m => m.EndsWith("+" + heal + "</color>"));
            }
            finally
            {
                upgrade.SetLevel(player.steamID, 0);
            }
        }

        [Fact]
        public void LootCashInSellsTheLeftoversOnceTheExtractionsAreDone()
        {
            Game.Start();
            bool quests = ModConfig.QuestsEnabled.Value;
            ModConfig.QuestsEnabled.Value = false;
            PlayerAvatar player = GameHost.LocalPlayer;
            REPOLib.Modules.Upgrades.TryGetUpgrade(TruckUpgrades.SellId, out var upgrade);
            upgrade.SetLevel(player.steamID, 1);
            int currency = SemiFunc.StatGetRunCurrency();
            try
            {
                Game.FreshLevel();
                Game.MonstersLeave();
                var loot = ValuableDirector.instance.valuableList.OrderBy(v => v.dollarValueCurrent).ToList();
                ValuableObject left = loot[0];
                Extract(loot.Skip(1));
                float value = left.dollarValueCurrent;
                int paid = SemiFunc.StatGetRunCurrency();
                Assert.True(value > 0f);

                StubHost.RunFrames(70);
                Assert.Equal(0f, left.dollarValueCurrent);
                Assert.Equal(paid + Mathf.CeilToInt(value * ModConfig.TruckSellFraction.Value / 1000f), SemiFunc.StatGetRunCurrency());
            }
            finally
            {
                ModConfig.QuestsEnabled.Value = quests;
                upgrade.SetLevel(player.steamID, 0);
                SemiFunc.StatSetRunCurrency(currency);
            }
        }

        // The player carries the loot into the level's one extraction point, lets go and the point takes it.
        private static void Extract(IEnumerable<ValuableObject> loot)
        {
            ExtractionPoint point = Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None).Single();
            var carried = loot.ToList();
            foreach (var v in carried)
            {
                v.physGrabObject.playerGrabbing.Add(GameHost.LocalPlayer.physGrabber);
                v.physGrabObject.Teleport(point.transform.position + Vector3.up, Quaternion.identity);
            }
            StubHost.RunFrames(30);
            foreach (var v in carried)
                v.physGrabObject.playerGrabbing.Clear();
            point.StateSet(ExtractionPoint.State.Active);
            StubHost.RunFrame();
        }
    }
}
