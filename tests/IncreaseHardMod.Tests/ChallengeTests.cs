/*
 * Drives generated levels frame by frame to check challenge features: a mystery box that swallows
 * a dropped soul and shows a prize, a ritual altar that lights only for the skeleton its chalk
 * draws, floor placement of the arctic ritual, a valuable sunk into the floor being lifted out,
 * and shrine challenges won or lost. Tests that change the run wrap it in Game.KeepRun after
 * Game.Start, because KeepRun reads RunManager.instance and its dispose clears the rolled
 * modifiers. Helpers build bare valuables and search seeds for a shrine that holds a given
 * challenge.
 */
using System.Linq;
using IncreaseHardMod.Challenges;
using IncreaseHardMod.Example;
using IncreaseHardMod.Modifiers;
using IncreaseHardMod.Patches.Effects;
using IncreaseHardMod.Skills;
using IncreaseHardMod.Valuables;
using TMPro;
using UnityEngine;
using Xunit;

namespace IncreaseHardMod.Tests
{
    // Challenges and level effects: mystery boxes, the map ritual's props and the unstuck guard.
    public class ChallengeTests
    {
        [Fact]
        public void SoulDroppedInAMysteryBoxRollsThenOpensWithAPrize()
        {
            Game.Start();
            using var keep = Game.KeepRun();
            // The modifier is applied before the level loads; the box is then found by its
            // generated name.
            ModifierManager.ApplyReceived(new LevelModifiers { Active = ModifierType.MysteryBoxes });
            Game.FreshLevel();
            var box = GameObject.Find("IHM Mystery Box 0");
            Assert.NotNull(box);
            var label = box.GetComponentInChildren<TextMeshPro>();
            Assert.Equal("?", label.text);

            // The soul appears 0.3 units above the box; after 15 frames it must be gone and the
            // label still spinning through its symbols.
            var soul = Soul(box.transform.position + Vector3.up * 0.3f);
            StubHost.RunFrames(15);
            // Unity's overloaded equality is true for a destroyed object, so this checks that the
            // box consumed the soul.
            Assert.True(soul == null);
            Assert.Contains(label.text, new[] { "?", "$", "!", "★" });

            StubHost.RunFrames(150);
            // A prize is one of four forms: a dollar amount with comma-grouped thousands such as
            // $1,250, an upgrade name, a one-level effect, or the costume line.
            Assert.Matches(@"^(\$\d{1,3}(,\d{3})*|UPGRADE: .+|.+ \(THIS LEVEL\)|COSTUME PIECE FOR EVERYONE)$", label.text);
            // The same text must also have been logged as focus text, matched at the end of the
            // line.
            lock (Game.Log) Assert.Contains(Game.Log, l => l.EndsWith("[FocusText] MYSTERY BOX: " + label.text));

            // A level without the modifier keeps none of the old boxes.
            ModifierManager.ApplyReceived(LevelModifiers.Empty);
            Game.FreshLevel();
            // FindObjectsInactive.Include also counts disabled boxes, so a hidden leftover fails
            // the test too.
            Assert.Empty(Object.FindObjectsByType<MysteryBoxVisual>(FindObjectsInactive.Include, FindObjectsSortMode.None));
        }

        [Fact]
        public void AcceptedRitualOfferingLightsItsGem()
        {
            Game.Start();
            using var keep = Game.KeepRun();
            var run = RunManager.instance;
            // Sets the manor as the level before loading so the ritual lookups below run in it.
            run.levelCurrent = run.levels.Find(l => l.name == "Level - Manor");
            Game.FreshLevel();
            var altar = GameObject.Find("IHM Map Ritual").transform.Find("Altar");
            var gem = altar.Find("Gem 0").GetComponent<Renderer>();
            var light = altar.GetComponentsInChildren<Light>(true)[0];
            // The chalk on the altar draws the skeleton the ritual asks for.
            string chalk = altar.Find("Chalk").GetComponent<MeshFilter>().sharedMesh.name;
            // The chalk mesh name ends in a number after its last space; a name ending " 2" gives
            // 2, which SkeletonKey turns into the wanted skeleton's asset key.
            string wanted = RitualLoot.SkeletonKey(int.Parse(chalk.Substring(chalk.LastIndexOf(' ') + 1)));
            var skeletons = Object.FindObjectsByType<ValuableArtInstance>(FindObjectsSortMode.None)
                .Where(a => a.assetKey.StartsWith("ritual_bones_")).ToList();
            Assert.False(light.enabled);

            // A wrong skeleton first must leave the light off and the gem without its emission
            // keyword.
            Offer(skeletons.First(a => a.assetKey != wanted), altar);
            Assert.False(light.enabled);
            Assert.False(gem.sharedMaterial.IsKeywordEnabled("_EMISSION"));

            Offer(skeletons.First(a => a.assetKey == wanted), altar);
            Assert.True(light.enabled);
            Assert.True(gem.sharedMaterial.IsKeywordEnabled("_EMISSION"));
        }

        [Fact]
        public void TheArcticRitualFindsPlacesOnTheFloorForItsAltarAndOfferings()
        {
            Game.Start();
            using var keep = Game.KeepRun();
            var run = RunManager.instance;
            run.levelCurrent = run.levels.Find(l => l.name == "Level - Arctic");
            // Monsters stand at level points too; the altar goes on the floor, never on one.
            for (int seed = 0; seed < 10; seed++)
            {
                // Each seed gives a different generation, and all ten must log a placement.
                Random.InitState(seed);
                int from = Game.Log.Count;
                Game.FreshLevel();
                // Only lines added since this seed's load are checked, for a placement line that
                // includes a 0.00 coordinate.
                lock (Game.Log) Assert.Contains(Game.Log.Skip(from), l => l.Contains("[Ritual] Placed ") && l.Contains(", 0.00, "));
            }
        }

        // Sets the offering down on the altar and lets the host's scan see it.
        private static void Offer(ValuableArtInstance offering, Transform altar)
        {
            // Lifted 0.6 units above the altar, then 30 frames pass before the caller reads the
            // light.
            offering.transform.position = altar.position + Vector3.up * 0.6f;
            StubHost.RunFrames(30);
        }

        [Fact]
        public void EmbeddedValuableIsFreedButOneRestingOnTheFloorStays()
        {
            // FreshLevel calls Game.Start itself, and no run state is changed here, so no KeepRun
            // is needed.
            Game.FreshLevel();
            var buried = Valuable("Valuable Vase", new Vector3(5f, -0.05f, -5f));
            var resting = Valuable("Valuable Bowl", new Vector3(-5f, 0.17f, -5f));
            // The vase starts 0.05 below the floor; frames of 0.1 s run until it rises to 0 or
            // above, at most 150 frames or 15 s.
            for (int i = 0; i < 150 && buried.transform.position.y < 0f; i++)
                StubHost.RunFrame(0.1f);
            StubHost.RunFrame();

            // The sunk vase is moved to height 0.2 with x and z kept, while the bowl resting at
            // 0.17 is left where it was.
            Assert.Equal(new Vector3(5f, 0.2f, -5f), buried.transform.position);
            Assert.Equal(new Vector3(-5f, 0.17f, -5f), resting.transform.position);
            Assert.Contains(Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None), t => t.text == "Relocated stuck loot: Vase");
        }

        [Fact]
        public void AShrineStartedWithEIsWonByKillsOrWavesOrLostOnTime()
        {
            Game.Start();
            string steam = Steamworks.SteamClient.SteamId.Value.ToString();
            // The earned points are saved first, because the challenges may change them; finally
            // puts them back even when an assertion fails.
            int points = SkillStore.EarnedPoints(steam);
            try
            {
                // Each round kills every spawned enemy that still has health by hurting it for all
                // of it, then runs 10 frames of 0.1 s, up to 40 rounds.
                int from = StartShrine("CULL");
                for (int i = 0; i < 40 && !RunTests.Logged(from, "[FocusText] CHALLENGE COMPLETE: "); i++)
                {
                    foreach (EnemyParent enemy in EnemyDirector.instance.enemiesSpawned.ToList())
                        if (enemy.Spawned && enemy.Enemy.Health.healthCurrent > 0)
                            enemy.Enemy.Health.Hurt(enemy.Enemy.Health.healthCurrent, Vector3.zero);
                    StubHost.RunFrames(10, 0.1f);
                }
                Assert.True(RunTests.Logged(from, "[Challenge] Cull won (kills)"));
                Assert.True(RunTests.Logged(from, "[FocusText] CHALLENGE COMPLETE: "));

                // A wave stands until its monsters die or leave; leaving without dying ends it too.
                from = StartShrine("MONSTER WAVES");
                // 200 frames of 0.1 s, or 20 s, with the monsters still present must not win the
                // waves challenge.
                StubHost.RunFrames(200, 0.1f);
                Assert.False(RunTests.Logged(from, "[Challenge] Waves won"));
                for (int i = 0; i < 40 && !RunTests.Logged(from, "[FocusText] CHALLENGE COMPLETE: "); i++)
                {
                    // Despawning every monster ends the current wave; repeated until completion is
                    // logged.
                    Game.MonstersLeave();
                    StubHost.RunFrames(10, 0.1f);
                }
                Assert.True(RunTests.Logged(from, "[Challenge] Waves won (waves)"));

                from = StartShrine("TARGET PRACTICE");
                // 92 frames of 0.5 s, 46 s of game time, with no target hit must run out the
                // timer.
                StubHost.RunFrames(92, 0.5f);
                Assert.True(RunTests.Logged(from, "[Challenge] Targets lost (time)"));
                Assert.True(RunTests.Logged(from, "[FocusText] CHALLENGE FAILED"));
            }
            finally
            {
                REPOLib.Modules.Upgrades.TryGetUpgrade(SkillStore.PointsId, out var earned);
                earned.SetLevel(steam, points);
            }
        }

        // Loads the first seeded level whose shrine holds this challenge and starts it with E from
        // beside the shrine; returns the log's count before the start.
        private static int StartShrine(string challenge)
        {
            TextMeshPro label = null;
            // Tries seeds 0 to 49 and stops at the first level whose shrine label reads exactly
            // the challenge; the null-conditional keeps the loop going when no shrine was
            // generated.
            for (int seed = 0; seed < 50 && label?.text != challenge; seed++)
            {
                Random.InitState(seed);
                Game.FreshLevel();
                label = GameObject.Find("IHM Challenge Shrine")?.GetComponentInChildren<TextMeshPro>();
            }
            PlayerAvatar player = GameHost.LocalPlayer;
            // Standing one unit behind the shrine's root for one frame turns its label into the
            // start prompt.
            player.transform.position = label.transform.root.position + Vector3.back;
            StubHost.RunFrame();
            Assert.Equal("[E] START · " + challenge, label.text);
            // The count is taken before E so callers check only lines written after this start.
            int from = Game.Log.Count;
            // E is down for exactly one frame, then released for another.
            StubHost.PressKey(KeyCode.E);
            StubHost.RunFrame();
            StubHost.ReleaseKey(KeyCode.E);
            StubHost.RunFrame();
            return from;
        }

        private static GameObject Soul(Vector3 at)
        {
            // A bare soul for the box to take: rigidbody, 0.3-unit collider, grab object and enemy
            // valuable.
            var go = new GameObject("Valuable Soul");
            go.transform.position = at;
            go.AddComponent<Rigidbody>();
            go.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
            go.AddComponent<PhysGrabObject>();
            go.AddComponent<EnemyValuable>();
            return go;
        }

        private static GameObject Valuable(string name, Vector3 at)
        {
            // A bare valuable with a 0.4-unit collider, placed where the caller says.
            var go = new GameObject(name);
            go.transform.position = at;
            go.AddComponent<Rigidbody>();
            go.AddComponent<BoxCollider>().size = Vector3.one * 0.4f;
            go.AddComponent<PhysGrabObject>();
            go.AddComponent<ValuableObject>();
            return go;
        }
    }
}
