/*
 * Plays whole rounds through the game's own loop: each test starts a level through Game, makes the
 * monsters leave, moves the local player or the loot by hand, advances frames with StubHost and
 * then checks health, run currency, on-screen text or placed objects. Extract is the shared step
 * the truck-heal, cash-in and results tests use to finish their extractions the same way: it holds
 * the loot over the level's one extraction point, runs frames, lets go and activates the point.
 * Owned upgrades, changed settings and the kept run are scoped to each test with using statements.
 */
using System.Collections.Generic;
using System.Linq;
using IncreaseHardMod.Example;
using IncreaseHardMod.Patches.Effects;
using IncreaseHardMod.Upgrades;
using IncreaseHardMod.Valuables;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace IncreaseHardMod.Tests
{
    // The round and its end: the truck upgrades, the results, the lobby's map vote, the collectible
    // valuables and the retried level's crystals.
    public class RoundTests
    {
        [Fact]
        public void HealPowerRaisesTheTruckHeal()
        {
            Game.Start();
            // The heal upgrade is owned at level 2, which is why the expected heal below raises
            // the per-level factor to the power 2.
            using (Game.Owning((TruckUpgrades.HealId, 2)))
            {
                Game.FreshLevel();
                Game.MonstersLeave();
                PlayerAvatar player = GameHost.LocalPlayer;
                player.playerHealth.Hurt(60, false);
                // Health read right after the hit is the baseline that the truck heal is added to
                // in the final check.
                int health = player.playerHealth.health;
                // Extracting every valuable on the level finishes all extractions, the state in
                // which the truck heal is checked here.
                Extract(ValuableDirector.instance.valuableList.ToList());

                // Every extraction is done, so the player walks back into the truck.
                player.transform.position = LevelGenerator.Instance.LevelPathTruck.transform.position;
                StubHost.RunFrames(3);

                // The expected heal compounds per owned level and rounds up: a base heal of 25
                // with a 0.1 setting gives 25 × 1.1² = 30.25, ceiled to 31.
                int heal = Mathf.CeilToInt(player.finalHealAmount * Mathf.Pow(1f + ModConfig.TruckHealPercentPerLevel.Value, 2));
                // Without this, a heal equal to the base amount could satisfy the equality below,
                // so the upgrade's effect would go unchecked.
                Assert.True(heal > player.finalHealAmount);
                Assert.Equal(health + heal, player.playerHealth.health);
                // The truck screen message has to end with the same heal amount, closing its
                // colour tag.
                Assert.Contains(TruckScreenText.instance.messages, m => m.EndsWith("+" + heal + "</color>"));
            }
        }

        [Fact]
        public void LootCashInSellsTheLeftoversOnceTheExtractionsAreDone()
        {
            Game.Start();
            using var quests = Game.Setting(ModConfig.QuestsEnabled, false);
            // The sell upgrade at level 1 is what turns the leftover valuable into money once the
            // extractions are done.
            using var owned = Game.Owning((TruckUpgrades.SellId, 1));
            using var keep = Game.KeepRun();
            Game.FreshLevel();
            Game.MonstersLeave();
            // Sorted by value, the cheapest valuable is the one left in the level; every other one
            // is extracted so the extractions count as done.
            var loot = ValuableDirector.instance.valuableList.OrderBy(v => v.dollarValueCurrent).ToList();
            ValuableObject left = loot[0];
            Extract(loot.Skip(1));
            float value = left.dollarValueCurrent;
            int paid = SemiFunc.StatGetRunCurrency();
            // A leftover worth nothing would make the payout check pass with no sale at all.
            Assert.True(value > 0f);

            // Seventy frames give the cash-in time to happen after the last extraction.
            StubHost.RunFrames(70);
            Assert.Equal(0f, left.dollarValueCurrent);
            // Run currency counts thousands, so the payout is value × fraction / 1000 rounded up:
            // a 4000 leftover at a 0.5 fraction adds 2.
            Assert.Equal(paid + Mathf.CeilToInt(value * ModConfig.TruckSellFraction.Value / 1000f), SemiFunc.StatGetRunCurrency());
        }

        [Fact]
        public void TheResultsShowWhatThePlayerBrokeAndDelivered()
        {
            Game.Start();
            var run = RunManager.instance;
            using (Game.KeepRun())
            {
                Game.FreshLevel();
                Game.MonstersLeave();
                PlayerAvatar player = GameHost.LocalPlayer;
                var loot = ValuableDirector.instance.valuableList.ToList();
                // The vase is picked by its name prefix so that a breakable, grabbable valuable is
                // the one damaged.
                ValuableObject vase = loot.First(v => v.name.StartsWith("Valuable Vase"));
                float before = vase.dollarValueCurrent;
                SkillGearTests.LookAt(vase.transform.position);
                StubHost.PressKey(KeyCode.Mouse0);
                // The grab has to be held through physics steps before the break, or the break has
                // no holder to be charged to.
                StubHost.RunFrames(3); // a physics step after the grab records who holds the vase
                vase.GetComponent<PhysGrabObjectImpactDetector>().Break(100f, vase.transform.position, 1, true);
                StubHost.ReleaseKey(KeyCode.Mouse0);
                StubHost.RunFrame();
                // Broken is the vase's lost value, rounded to whole dollars as the results show
                // it.
                int broken = Mathf.RoundToInt(before - vase.dollarValueCurrent);
                loot.Remove(vase);
                // Each valuable is rounded on its own before summing, matching the whole-dollar
                // delivered figure the results row is checked against.
                int delivered = loot.Sum(v => Mathf.RoundToInt(v.dollarValueCurrent));
                Extract(loot);

                // The truck leaves for the shop, where the results open on their key.
                run.ChangeLevel(true, false);
                // The results open on the configured key: pressed for one frame, then released.
                StubHost.PressKey(ModConfig.RoundResultsKey.Value);
                StubHost.RunFrame();
                StubHost.ReleaseKey(ModConfig.RoundResultsKey.Value);

                // Single fails unless exactly one text object is named Results.
                string results = Object.FindObjectsByType<TMPro.TextMeshProUGUI>(FindObjectsSortMode.None).Single(t => t.name == "Results").text;
                // The player's row holds delivered, broken and a third column of 0 at fixed tab
                // stops.
                Assert.Contains($"\n{player.playerName}<pos=38%>${delivered:N0}<pos=58%>${broken:N0}<pos=76%>0", results);
                // The vase the player grabbed was found.
                Assert.Contains("UNFOUND (included above): 0 items / $0\n", results);
            }
        }

        [Fact]
        public void AKeyPressInTheLobbyVotesAndTheTruckLeavingAppliesTheWinner()
        {
            Game.FreshLevel();
            var run = RunManager.instance;
            using (Game.KeepRun())
            {
                run.ChangeLevel(false, false, RunManager.ChangeLevelType.Lobby);
                // Two frames let the lobby set up its vote candidates before a key is pressed.
                StubHost.RunFrames(2);
                // The vote goes to the candidate last in the run's map list; the roll below makes
                // the game's own pick the first map it may take.
                Level voted = MapVoteState.Levels.OrderBy(run.levels.IndexOf).Last();
                // Candidates map to keypad keys in the order of MapVoteState.Levels: the first is
                // Keypad1, the second Keypad2, and so on.
                KeyCode key = KeyCode.Keypad1 + System.Array.IndexOf(MapVoteState.Levels, voted);
                StubHost.PressKey(key);
                StubHost.RunFrame();
                StubHost.ReleaseKey(key);
                StubHost.RunFrame();

                // A fixed seed makes the game's own pick repeatable, so the vote is what decides
                // the level and not a lucky roll.
                Random.InitState(1);
                run.ChangeLevel(false, false, RunManager.ChangeLevelType.RunLevel);
                // Same compares the level objects themselves, not names.
                Assert.Same(voted, run.levelCurrent);
            }
        }

        [Fact]
        public void ACustomValuableSpawnsWithItsPartsButNotOnAnOccupiedSpot()
        {
            Game.FreshLevel();
            var director = ValuableDirector.instance;
            // The custom valuable is the first tiny or small prefab carrying a
            // ValuableArtInstance.
            PrefabRef custom = director.tinyValuables.Concat(director.smallValuables)
                .First(p => p.Prefab.GetComponent<ValuableArtInstance>() != null);
            var loot = director.valuableList.ToList();
            // The spot is more than 1 unit from every valuable already placed, so it is free
            // before the first spawn.
            ValuableVolume spot = Object.FindObjectsByType<ValuableVolume>(FindObjectsSortMode.None)
                .First(s => loot.All(v => Vector3.Distance(v.transform.position, s.transform.position) > 1f));

            ValuableObject spawned = director.SpawnValuable(custom, spot);
            // The second spawn targets the same spot, now taken by the first.
            ValuableObject again = director.SpawnValuable(custom, spot);

            ValuableArtInstance art = spawned.GetComponent<ValuableArtInstance>();
            Assert.NotEmpty(art.bindings);
            // Each bound part sits under the spawned valuable's transform, so the parts were built
            // inside that object.
            Assert.All(art.bindings, part => Assert.True(part.node.IsChildOf(spawned.transform)));
            // The second spawn gives either nothing or a valuable without the custom parts.
            Assert.True(again == null || again.GetComponent<ValuableArtInstance>() == null);
        }

        [Fact]
        public void ARetriedLevelPlacesCrystalsThatChargeAHeldBattery()
        {
            Game.FreshLevel();
            // The seed sits between the two FreshLevel calls, so the crystals' count and spots on
            // the second level are repeatable.
            Random.InitState(3); // the crystals' count and spots
            Game.FreshLevel();
            Game.MonstersLeave();
            PlayerAvatar player = GameHost.LocalPlayer;
            RetryCrystalVisual crystal = Object.FindObjectsByType<RetryCrystalVisual>(FindObjectsSortMode.None).First();
            // A handgun is spawned at the player for the battery it carries.
            ItemBattery battery = Object.Instantiate(StatsManager.instance.itemDictionary["Item Gun Handgun"].prefab.Prefab,
                player.transform.position, Quaternion.identity).GetComponent<ItemBattery>();
            // One frame lets the gun's components start before its battery life is set.
            StubHost.RunFrame();
            battery.batteryLife = 50f;
            // Adding the player's grabber makes the gun count as held without a real grab.
            battery.GetComponent<PhysGrabObject>().playerGrabbing.Add(player.physGrabber);

            player.transform.position = crystal.transform.position;
            // Thirty frames standing on the crystal give it time to charge.
            StubHost.RunFrames(30);
            // The charge lands exactly once: 50 plus the configured charge, nothing more.
            Assert.Equal(50f + ModConfig.RetryCrystalCharge.Value, battery.batteryLife);
        }

        // The player carries the loot into the level's one extraction point, lets go and the point takes it.
        private static void Extract(IEnumerable<ValuableObject> loot)
        {
            // Single fails unless the level has exactly one extraction point.
            ExtractionPoint point = Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None).Single();
            // The list fixes the items, so the same ones are released that were moved.
            var carried = loot.ToList();
            foreach (var v in carried)
            {
                v.physGrabObject.playerGrabbing.Add(GameHost.LocalPlayer.physGrabber);
                // Each item goes 1 unit above the point so it falls into it.
                v.physGrabObject.Teleport(point.transform.position + Vector3.up, Quaternion.identity);
            }
            // Thirty frames held over the point let the items settle before they are let go.
            StubHost.RunFrames(30);
            foreach (var v in carried)
                v.physGrabObject.playerGrabbing.Clear();
            // Activating the point after release makes it take the loot.
            point.StateSet(ExtractionPoint.State.Active);
            StubHost.RunFrame();
        }
    }
}
