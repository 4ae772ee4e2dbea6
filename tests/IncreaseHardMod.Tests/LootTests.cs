/*
 * Exercises how loot is valued and paid: extraction pay under an economy event, the quota share
 * per extraction point, bonus points at depth, the safety net's top-up, Autoscan's range, gacha
 * cubes, the gumball's eye lines for a joiner and Dangerous Loot's damage factor. Each test sets
 * up a level, changes the run or modifiers through Game helpers and drives frames with StubHost.
 * Expected numbers are recomputed from ModConfig values and the game's round state, so the tests
 * follow the configured values.
 */
using System;
using System.Linq;
using IncreaseHardMod.Economy;
using IncreaseHardMod.Example;
using IncreaseHardMod.Modifiers;
using IncreaseHardMod.Patches.Effects;
using IncreaseHardMod.Skills;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace IncreaseHardMod.Tests
{
    // The level's loot: extraction pay, the quota and a deep level's extra points, the safety net, Autoscan,
    // gacha cubes, the gumball and Dangerous Loot.
    public class LootTests
    {
        [Fact]
        public void ExtractedLootPaysAtTheEconomysRateAndCountsAsItsCarriersDelivery()
        {
            Game.Start();
            // Quests are off so no quest reward adds to the currency being checked.
            using var quests = Game.Setting(ModConfig.QuestsEnabled, false);
            var run = RunManager.instance;
            // Currency is read before extraction so only this extraction's pay is compared.
            int currency = SemiFunc.StatGetRunCurrency();
            using var keep = Game.KeepRun();
            EconomyEvents.Set(EconomyEvents.All.FindIndex(e => e.Name == "Poor Facility") + 1);
            Game.FreshLevel();
            PlayerAvatar player = GameHost.LocalPlayer;
            var point = Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None)[0];
            var loot = ValuableDirector.instance.valuableList.ToList();
            // Each valuable's value is rounded before summing, matching how the delivered total is
            // expected to count it.
            int value = loot.Sum(v => Mathf.RoundToInt(v.dollarValueCurrent));

            // The player carries the level's loot into the extraction point and lets go.
            foreach (var v in loot)
            {
                // Adding the player's grabber marks every valuable as carried by this player,
                // which is what credits the delivery to them.
                v.physGrabObject.playerGrabbing.Add(player.physGrabber);
                v.physGrabObject.Teleport(point.transform.position + Vector3.up, Quaternion.identity);
            }
            // 30 frames let the teleported loot settle inside the point. Grabbing is cleared
            // before the point activates, so the loot is let go inside it.
            StubHost.RunFrames(30);
            foreach (var v in loot)
                v.physGrabObject.playerGrabbing.Clear();
            point.StateSet(ExtractionPoint.State.Active);
            // The goal is read after activation, which sets this point's share of the quota.
            int goal = RoundDirector.instance.extractionHaulGoal;
            StubHost.RunFrame();

            Assert.Equal(ExtractionPoint.State.Complete, point.currentState);
            // Pay counts whole thousands, scaled and then rounded; Math.Round rounds halves to
            // even. Loot worth 12,500 against a goal of 8,000 with a PayMult of 0.5 pays Pay(4) =
            // 2 for the surplus and Pay(8) = 4 for the goal.
            int Pay(int units) => (int)Math.Round(units * EconomyEvents.PayMult);
            Assert.Equal(currency + Pay((value - goal) / 1000) + Pay(goal / 1000), SemiFunc.StatGetRunCurrency());
            // Finishing the level completes the round, so RoundStats holds one result whose
            // Delivered equals the carried value.
            run.ChangeLevel(true, false);
            Assert.Equal(value, Assert.Single(RoundStats.Results).Delivered);
        }

        [Fact]
        public void AnExtractionPointTakesItsShareOfTheScaledQuota()
        {
            Game.Start();
            using (Game.KeepRun())
            {
                RunManager.instance.levelsCompleted = 8;
                Game.FreshLevel();
                var round = RoundDirector.instance;
                // At depth 8 the quota must sit above 70 % of haulGoalMax, showing it has been
                // scaled up.
                Assert.True(round.haulGoal > Mathf.RoundToInt(round.haulGoalMax * 0.7f));

                Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None)[0].StateSet(ExtractionPoint.State.Active);
                // Each point takes the quota divided by the point count, rounded up: a goal of
                // 10,000 over 3 points gives 3,334.
                Assert.Equal(Mathf.CeilToInt(round.haulGoal / (float)round.extractionPointList.Count), round.extractionHaulGoal);
            }
        }

        [Fact]
        public void ADeepLevelGetsAnExtractionPointMorePerBonusInterval()
        {
            Game.Start();
            using var keep = Game.KeepRun();
            RunManager.instance.levelsCompleted = 20;
            // ExtractionMax of 8 keeps a cap from hiding the bonus points at depth 20.
            using (Game.Setting(ModConfig.ExtractionMax, 8))
            {
                Game.FreshLevel();
                // The game's own four at this depth, and one more every ten levels.
                Assert.Equal(4 + 20 / ModConfig.ExtractionBonusInterval.Value,
                    Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None).Length);
            }
        }

        [Fact]
        public void TheSafetyNetSpawnsLootAtFreeVolumesWhenTheLevelsLootIsGone()
        {
            Game.FreshLevel();
            var loot = ValuableDirector.instance.valuableList.ToList();
            // Destroying every valuable leaves the level with no loot, which the safety net must
            // notice.
            foreach (var v in loot)
                v.GetComponent<PhysGrabObjectImpactDetector>().DestroyObject();
            // The log's length is marked so only lines written after activation are searched.
            int logged = Game.Log.Count;
            Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None)[0].StateSet(ExtractionPoint.State.Active);
            // 420 frames give the safety net time to react after the point activates.
            StubHost.RunFrames(420);

            var volumes = Object.FindObjectsByType<ValuableVolume>(FindObjectsSortMode.None);
            // The top-up's loot, set at free volumes, each counted at the value it was given.
            var fresh = ValuableDirector.instance.valuableList.Except(loot)
                .Where(v => volumes.Any(s => s.transform.position == v.transform.position)).ToList();
            Assert.Contains(Game.Log.Skip(logged), l => l.Contains(
                $"spawned {fresh.Count} valuable(s) worth {fresh.Sum(v => Mathf.RoundToInt(v.dollarValueCurrent))}."));
        }

        [Fact]
        public void AutoscanDiscoversTheLootWithinItsRange()
        {
            Game.Start();
            // Autoscan is owned at its maximum level, which is the level the range below is
            // computed from.
            using (Game.Owning((SkillCatalog.Autoscan, SkillCatalog.Find(SkillCatalog.Autoscan).MaxLevel)))
            {
                Game.FreshLevel();
                PlayerAvatar player = GameHost.LocalPlayer;
                StubHost.RunFrames(70);

                // The range is the maximum level times the range per level; with 5 levels of 4 m a
                // valuable counts as in range up to 20 m.
                float range = ModConfig.AutoscanMaxLevel.Value * ModConfig.AutoscanRangePerLevel.Value;
                var loot = ValuableDirector.instance.valuableList;
                // At least one valuable must stay undiscovered, or the range check would pass
                // without testing the limit.
                Assert.Contains(loot, v => !v.discovered);
                // A valuable must be discovered exactly when it lies within range, inclusive of
                // the range itself.
                Assert.All(loot, v => Assert.Equal(Vector3.Distance(v.transform.position, player.transform.position) <= range, v.discovered));
                // The discover graphics must target the discovered valuables in the same order,
                // one for one.
                Assert.Equal(loot.Where(v => v.discovered).Select(v => v.physGrabObject),
                    ValuableDiscover.instance.graphics.Select(g => g.target));
            }
        }

        [Fact]
        public void ALevelHoldsAGachaCubeAndMoreGachaCubesAddsItsExtra()
        {
            Game.FreshLevel();
            // A plain level holds exactly one gacha cube.
            Assert.Single(Object.FindObjectsByType<CosmeticWorldObject>(FindObjectsSortMode.None));

            using (Game.KeepRun())
            {
                ModifierManager.ApplyReceived(new LevelModifiers { Active = ModifierType.MoreGachaCubes });
                Game.FreshLevel();
                Assert.Equal(1 + ModConfig.ExtraGachaCubesPerSpawn.Value,
                    Object.FindObjectsByType<CosmeticWorldObject>(FindObjectsSortMode.None).Length);
            }
        }

        [Fact]
        public void TheGumballGivesAPlayerWhoJoinsLaterAHypnosisLine()
        {
            Game.FreshLevel();
            var gumball = Object.FindObjectsByType<GumballValuable>(FindObjectsSortMode.None).Single();
            // A second avatar is spawned as a late joiner, after the gumball already exists.
            var joiner = PhotonNetwork.Instantiate("Player", Vector3.zero, Quaternion.identity);
            try
            {
                StubHost.RunFrames(2);
                // Inactive eye lines are included, and one must target each player, the local
                // player first and then the joiner.
                Assert.Equal(new[] { GameHost.LocalPlayer, joiner.GetComponent<PlayerAvatar>() },
                    gumball.GetComponentsInChildren<EyeLines>(true).Select(l => l.targetPlayer));
            }
            finally
            {
                // The joiner is destroyed and a frame runs so the destruction takes effect before
                // the next test.
                Object.Destroy(joiner);
                StubHost.RunFrame();
            }
        }

        [Fact]
        public void DangerousLootRaisesWhatATrapValuableDealsAPlayer()
        {
            Game.FreshLevel();
            // The monsters leave so only the gumball can take health away.
            Game.MonstersLeave();
            int plain = GumballSting();
            Assert.True(plain > 0);
            using (Game.KeepRun())
            {
                ModifierManager.ApplyReceived(new LevelModifiers { Active = ModifierType.DangerousLoot });
                // The sting under Dangerous Loot is the plain sting times the factor, rounded: 10
                // with a factor of 1.5 gives 15.
                Assert.Equal(Mathf.RoundToInt(plain * ModConfig.DangerousLootDamageFactor.Value), GumballSting());
            }
        }

        // The health the local player at full health loses touching the level's gumball for a frame.
        private static int GumballSting()
        {
            PlayerAvatar player = GameHost.LocalPlayer;
            // Health starts full, so the loss returned below is exactly the sting.
            player.playerHealth.health = player.playerHealth.maxHealth;
            player.transform.position = Object.FindObjectsByType<GumballValuable>(FindObjectsSortMode.None).Single().transform.position;
            // One frame at the gumball's position is the only contact. The player then moves to
            // the origin for 30 frames before health is read.
            StubHost.RunFrame();
            player.transform.position = Vector3.zero;
            StubHost.RunFrames(30);
            return player.playerHealth.maxHealth - player.playerHealth.health;
        }
    }
}
