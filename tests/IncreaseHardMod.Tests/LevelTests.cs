using System.Linq;
using IncreaseHardMod.Courier;
using IncreaseHardMod.Example;
using IncreaseHardMod.Patches.Effects;
using IncreaseHardMod.Upgrades;
using UnityEngine;
using Xunit;

namespace IncreaseHardMod.Tests
{
    // The level and its truck: restarts, bought items, the charger and the courier's coin.
    public class LevelTests
    {
        [Fact]
        public void RestartingTheLevelBringsTheSameMapUpAgain()
        {
            Game.FreshLevel();
            Level level = RunManager.instance.levelCurrent;
            LevelGenerator before = LevelGenerator.Instance;

            HostRunControls.RestartLevel();
            for (int i = 0; i < 120 && !LevelGenerator.Instance.Generated; i++)
                StubHost.RunFrame();

            Assert.NotSame(before, LevelGenerator.Instance);
            Assert.True(LevelGenerator.Instance.Generated);
            Assert.Same(level, LevelGenerator.Instance.Level);
        }

        [Fact]
        public void BoughtItemsAreSetInTheTruckOnEveryLevel()
        {
            Game.Start();
            StatsManager stats = StatsManager.instance;
            const string handgun = "Item Gun Handgun";
            stats.itemsPurchased[handgun] = 1;
            try
            {
                Game.FreshLevel();
                ItemGun gun = Object.FindObjectsByType<ItemGun>(FindObjectsSortMode.None).Single();
                Assert.True(TruckBounds().Contains(gun.transform.position));
            }
            finally
            {
                stats.itemsPurchased.Remove(handgun);
            }
        }

        [Fact]
        public void ChargeEfficiencyMakesTheTruckChargerLastLonger()
        {
            Game.FreshLevel();
            PlayerAvatar player = GameHost.LocalPlayer;
            REPOLib.Modules.Upgrades.TryGetUpgrade(TruckUpgrades.ChargeId, out var upgrade);
            upgrade.SetLevel(player.steamID, 2);
            try
            {
                ChargingStation station = ChargingStation.instance;
                ItemBattery battery = Object.Instantiate(StatsManager.instance.itemDictionary["Item Gun Handgun"].prefab.Prefab,
                    station.chargeArea.position, Quaternion.identity).GetComponent<ItemBattery>();
                battery.batteryLife = 50f;
                float charge = station.chargeFloat;
                StubHost.RunFrames(10);

                float gained = battery.batteryLife - 50f;
                Assert.True(gained > 0f);
                Assert.True(TruckUpgrades.ChargeDrainMultiplier < 1f);
                Assert.Equal(gained * 0.01f * TruckUpgrades.ChargeDrainMultiplier, charge - station.chargeFloat, 4);
            }
            finally
            {
                upgrade.SetLevel(player.steamID, 0);
            }
        }

        [Fact]
        public void TheCourierHidesItsCoinFarFromTheTruck()
        {
            float chance = ModConfig.CourierCoinChance.Value;
            Game.Start();
            ModConfig.CourierCoinChance.Value = 1f;
            try
            {
                Game.FreshLevel();
                StubHost.RunFrames(5);
                CourierCoin coin = Object.FindObjectsByType<CourierCoin>(FindObjectsSortMode.None).Single();
                Vector3 truck = LevelGenerator.Instance.LevelPathTruck.transform.position;
                Assert.True(Vector3.Distance(coin.transform.position, truck) >= 25f);
            }
            finally
            {
                ModConfig.CourierCoinChance.Value = chance;
            }
        }

        // The truck's room, as the level's room volumes flag it.
        private static Bounds TruckBounds() => Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None)
            .Single(r => r.Truck).GetComponent<BoxCollider>().bounds;
    }
}
