/*
 * Exercises level-wide behaviour: restarting a level, where purchases land and the courier's
 * fetch, the per-room threat limit, falling out of the map and into a death pit, the truck
 * charger's drain, the courier coin's placement, depth scaling and the ExtraBigCart modifier. Each
 * test builds a level with Game.Start or Game.FreshLevel, drives it with StubHost frames and reads
 * results from the game's singletons. State changed for a test, such as purchases, settings or
 * levelsCompleted, is restored through using blocks, Game.KeepRun or finally, because later tests
 * reuse the same singletons.
 */
using System.Collections.Generic;
using System.Linq;
using IncreaseHardMod.Courier;
using IncreaseHardMod.Example;
using IncreaseHardMod.Modifiers;
using IncreaseHardMod.Patches;
using IncreaseHardMod.Patches.Effects;
using IncreaseHardMod.Upgrades;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace IncreaseHardMod.Tests
{
    // The level and its truck: restarts, bought items, rooms, the ground, the death pit, the
    // charger and the courier's coin.
    public class LevelTests
    {
        [Fact]
        public void RestartingTheLevelBringsTheSameMapUpAgain()
        {
            // Both the level and the old generator are kept, to show later that the restart builds
            // a new generator for the same level.
            Game.FreshLevel();
            Level level = RunManager.instance.levelCurrent;
            LevelGenerator before = LevelGenerator.Instance;
            // The level fails and its players' vote opens; the host restarts from the ESC menu.
            RunManager.instance.ChangeLevel(false, true);

            // Generation is awaited for up to 120 frames, so a broken restart fails the asserts
            // instead of hanging.
            HostRunControls.RestartLevel();
            for (int i = 0; i < 120 && !LevelGenerator.Instance.Generated; i++)
                StubHost.RunFrame();

            Assert.NotSame(before, LevelGenerator.Instance);
            Assert.True(LevelGenerator.Instance.Generated);
            Assert.Same(level, LevelGenerator.Instance.Level);
            // The old vote ended with the restart and does not restart the new level at its deadline.
            LevelGenerator restarted = LevelGenerator.Instance;
            // 960 frames run. If the old vote were still counting, its restart would swap in yet
            // another generator and the Same check would fail.
            StubHost.RunFrames(60 * 16);
            Assert.Same(restarted, LevelGenerator.Instance);
        }

        [Fact]
        public void BoughtItemsAreSetInTheTruckWhereTheCourierFetchesThem()
        {
            Game.Start();
            StatsManager stats = StatsManager.instance;
            const string handgun = "Item Gun Handgun", pack = "Item Health Pack Small";
            // Purchases are entered straight into the stats, so the next FreshLevel places them.
            stats.itemsPurchased[handgun] = 1;
            // More health packs than the truck's five slots hold three deep.
            stats.itemsPurchased[pack] = 21;
            // CourierOwned at 1 gives the run a courier for the fetch below.
            using var courier = Game.Setting(ModConfig.CourierOwned, 1);
            try
            {
                Game.FreshLevel();
                ItemGun gun = Object.FindObjectsByType<ItemGun>(FindObjectsSortMode.None).Single();
                Assert.True(TruckBounds().Contains(gun.transform.position));
                // All 21 packs must exist, so none are dropped when they outnumber the 15 places
                // of five slots three deep.
                Assert.Equal(21, Object.FindObjectsByType<ItemHealthPack>(FindObjectsSortMode.None).Length);

                // A Fetch request names the gun by its Photon view ID. After one frame the HUD
                // shows a line ending in ": ON IT!" as the courier's acknowledgement.
                CourierManager.Instance.Request(CourierManager.Op.Fetch, gun.GetComponent<PhotonView>().ViewID, 0);
                StubHost.RunFrame();
                Assert.Contains(HUDCanvas.instance.GetComponentsInChildren<TMPro.TextMeshProUGUI>(), t => t.text.EndsWith(": ON IT!"));
            }
            finally
            {
                // The purchases are removed so later levels don't spawn them.
                stats.itemsPurchased.Remove(handgun);
                stats.itemsPurchased.Remove(pack);
            }
        }

        [Fact]
        public void AFifthEnemyInThePlayersRoomIsHeldOff()
        {
            Game.FreshLevel();
            PlayerAvatar player = GameHost.LocalPlayer;
            var enemies = new List<Enemy>();
            // The loop is inclusive, so it spawns MaxThreats + 1 enemies 2 m apart. With
            // MaxThreats of 4, five enemies stand at x = -4, -2, 0, 2 and 4.
            for (int i = 0; i <= RoomAttackRules.MaxThreats; i++)
                enemies.Add(REPOLib.Modules.Enemies.SpawnEnemy(EnemyDirector.instance.enemiesDifficulty1[0],
                    new Vector3(-4f + 2f * i, 0f, 4f), Quaternion.identity, false)[0].GetComponentInChildren<Enemy>());

            foreach (Enemy enemy in enemies)
                enemy.SetChaseTarget(player);

            // The first enemy may chase the player, but the one past the limit is left with no
            // target.
            Assert.Same(player, enemies[0].TargetPlayerAvatar);
            Assert.Null(enemies[RoomAttackRules.MaxThreats].TargetPlayerAvatar);
        }

        [Fact]
        public void APlayerWhoFallsOutOfTheLevelIsPutBackOnItsGround()
        {
            Game.FreshLevel();
            PlayerAvatar player = GameHost.LocalPlayer;
            // The player is set 20 m below the floor and given 300 frames to be caught and
            // returned.
            player.transform.position = new Vector3(0f, -20f, 0f);
            StubHost.RunFrames(60 * 5);

            Vector3 at = player.transform.position;
            // Back on the ground means a height of 0 to 1 m, within 30 m of the origin on both
            // horizontal axes, and not tumbling.
            Assert.InRange(at.y, 0f, 1f);
            Assert.InRange(Mathf.Abs(at.x), 0f, 30f);
            Assert.InRange(Mathf.Abs(at.z), 0f, 30f);
            Assert.False(player.isTumbling);
        }

        [Fact]
        public void APlayerWhoFallsIntoADeathPitDiesAndTheHeadIsSetDownOutsideIt()
        {
            Game.FreshLevel();
            PlayerAvatar player = GameHost.LocalPlayer;
            Bounds pit = Object.FindObjectsByType<HurtCollider>(FindObjectsSortMode.None).Single(h => h.deathPit).GetComponent<Collider>().bounds;
            // The player is dropped at the pit's centre and given 60 frames to die.
            player.transform.position = pit.center;
            StubHost.RunFrames(60);

            Assert.True(player.deadSet);
            Vector3 head = player.playerDeathHead.transform.position;
            // The head is projected to the pit's centre height, so only its horizontal position is
            // tested against the pit's box.
            Assert.False(pit.Contains(new Vector3(head.x, pit.center.y, head.z)));
        }

        [Fact]
        public void ChargeEfficiencyMakesTheTruckChargerLastLonger()
        {
            Game.FreshLevel();
            using (Game.Owning((TruckUpgrades.ChargeId, 2)))
            {
                ChargingStation station = ChargingStation.instance;
                // A handgun prefab is placed in the charge area because its ItemBattery is what
                // the station charges.
                ItemBattery battery = Object.Instantiate(StatsManager.instance.itemDictionary["Item Gun Handgun"].prefab.Prefab,
                    station.chargeArea.position, Quaternion.identity).GetComponent<ItemBattery>();
                battery.batteryLife = 50f;
                // The station's charge is read just before the frames run, so the drop measured
                // below comes only from this charging.
                float charge = station.chargeFloat;
                StubHost.RunFrames(10);

                float gained = battery.batteryLife - 50f;
                Assert.True(gained > 0f);
                Assert.True(TruckUpgrades.ChargeDrainMultiplier < 1f);
                // The drain is the battery's gain times 0.01 times the multiplier. A gain of 10
                // with a multiplier of 0.8 takes 0.08 off chargeFloat, compared to 4 decimals.
                Assert.Equal(gained * 0.01f * TruckUpgrades.ChargeDrainMultiplier, charge - station.chargeFloat, 4);
            }
        }

        [Fact]
        public void TheCourierHidesItsCoinFarFromTheTruck()
        {
            Game.Start();
            // A coin chance of 1 makes the coin spawn on this level, and Single then requires
            // exactly one.
            using (Game.Setting(ModConfig.CourierCoinChance, 1f))
            {
                Game.FreshLevel();
                StubHost.RunFrames(5);
                CourierCoin coin = Object.FindObjectsByType<CourierCoin>(FindObjectsSortMode.None).Single();
                Vector3 truck = LevelGenerator.Instance.LevelPathTruck.transform.position;
                Assert.True(Vector3.Distance(coin.transform.position, truck) >= 25f);
            }
        }

        [Fact]
        public void DeeperLevelsAreBiggerAndHoldMoreEnemies()
        {
            Game.Start();
            var run = RunManager.instance;
            using (Game.KeepRun())
            {
                // The director picks 7 enemies after 10 levels and 10 after 20; the scaling adds
                // 6% (none) and 36% (4) and makes the map that much bigger.
                foreach (var (depth, size, enemies) in new[] { (10, 1.06f, 7), (20, 1.36f, 14) })
                {
                    // Setting levelsCompleted before each FreshLevel makes the level generate at
                    // that depth, and KeepRun restores the count afterwards.
                    run.levelsCompleted = depth;
                    Game.FreshLevel();
                    // The level size is compared to 3 decimals: 1.06 at depth 10 and 1.36 at depth
                    // 20.
                    Assert.Equal(size, LevelGenerator.Instance.DebugLevelSize, 3);
                    Assert.Equal(enemies, EnemyDirector.instance.enemyList.Count);
                }
            }
        }

        [Fact]
        public void ExtraBigCartAddsTheGamesBigCart()
        {
            Game.Start();
            using (Game.KeepRun())
            {
                // The modifier is applied before FreshLevel, so it is active while the level
                // generates its carts.
                ModifierManager.ApplyReceived(new LevelModifiers { Active = ModifierType.ExtraBigCart });
                Game.FreshLevel();
                Assert.Contains(Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None), c => c.name.StartsWith("Item Cart Medium"));
            }
        }

        // The truck's room, as the level's room volumes flag it.
        private static Bounds TruckBounds() => Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None)
            .Single(r => r.Truck).GetComponent<BoxCollider>().bounds;
    }
}
