/*
 * Runs xUnit facts on the level's enemies. Each fact starts from Game.FreshLevel and sets run
 * state such as levelsCompleted, moonLevel or an active modifier. It then spawns enemies through
 * REPOLib's Enemies module and advances time with StubHost.RunFrame or RunFrames. The checks cover
 * speed, health, chase state, mass, grabs, soul drops and blast damage. Most facts keep their
 * changes inside the disposable scope from Game.KeepRun. Private helpers spawn the animal or a
 * named difficulty-1 setup, break a soul beside the player or a vase, test whether a grab stuns,
 * and time the gap between enemy hits.
 */
using System.Linq;
using IncreaseHardMod.Example;
using IncreaseHardMod.Modifiers;
using IncreaseHardMod.Monsters;
using IncreaseHardMod.Visuals;
using UnityEngine;
using Xunit;

namespace IncreaseHardMod.Tests
{
    // The level's enemies: their speed, spawn, sight, chase, body, souls and the moons.
    public class EnemyTests
    {
        [Fact]
        public void AnOverriddenSpeedIsScaledOnceAndReturnsToTheScaledDefault()
        {
            Game.FreshLevel();
            using (Game.KeepRun())
            {
                // The factor is read only after levelsCompleted is set, and it must not be 1.
                // Otherwise the scaled and unscaled speeds below would match and prove nothing.
                RunManager.instance.levelsCompleted = 10;
                EnemyNavMeshAgent nav = Animal(new Vector3(3f, 0f, 3f)).NavMeshAgent;
                float factor = EnemyBalance.Speed;
                Assert.NotEqual(1f, factor);
                // The overridden values must come back multiplied by the factor exactly once. With
                // a factor of, say, 1.5, speed 5 reads 7.5, not the 11.25 a second scaling would
                // give.
                nav.OverrideAgent(5f, 8f, 0.2f);
                Assert.Equal(5f * factor, nav.Agent.speed, 3);
                Assert.Equal(8f * factor, nav.Agent.acceleration, 3);
                // Twenty frames later the override has lapsed. Speed must fall back to
                // DefaultSpeed, still scaled by the same factor rather than left raw.
                StubHost.RunFrames(20);
                Assert.Equal(nav.DefaultSpeed * factor, nav.Agent.speed, 3);
            }
        }

        [Fact]
        public void AMonstersHealthTakesItsFactorWithoutRoundingUpFloatNoise()
        {
            Game.FreshLevel();
            using (Game.KeepRun())
            {
                // 100 HP at x1.9 is 190, not 191.
                RunManager.instance.levelsCompleted = 10;
                Assert.Equal(190, Animal(new Vector3(3f, 0f, 3f)).Health.health);
            }
        }

        [Fact]
        public void ASpawnedMonsterLeavesItsSpawnStateAndHuntsAPlayer()
        {
            Game.FreshLevel();
            PlayerAvatar player = GameHost.LocalPlayer;
            // SpawnEnemy answers a list whose first entry carries the Enemy. The witch starts six
            // units in front of the player and, after 300 frames, must target that same avatar in
            // whichever of the three chase states it has reached.
            Enemy witch = REPOLib.Modules.Enemies.SpawnEnemy(MonsterRegistry.SetupOf(MonsterKind.Witch),
                player.transform.position + Vector3.forward * 6f, Quaternion.identity, false)[0].Enemy;
            StubHost.RunFrames(300);
            Assert.Same(player, witch.TargetPlayerAvatar);
            Assert.Contains(witch.CurrentState, new[] { EnemyState.ChaseBegin, EnemyState.Chase, EnemyState.ChaseSlow });
        }

        [Fact]
        public void AnEnemyKeepsChasingAPlayerInSightAndShortMemoryForgetsOneOutOfSight()
        {
            Game.FreshLevel();
            PlayerAvatar player = GameHost.LocalPlayer;
            Enemy near = Animal(player.transform.position + Vector3.forward * 6f);
            Enemy far = Animal(player.transform.position + Vector3.forward * 40f);
            using (Game.KeepRun())
            {
                ModifierManager.ApplyReceived(new LevelModifiers { Active = ModifierType.ShortMemory });
                StubHost.RunFrames(90);
                // Both enemies are ordered onto the same player, one six units away and one forty.
                // Under ShortMemory only the near one may still be chasing 150 frames later, while
                // the far one must have reached ChaseEnd.
                near.SetChaseTarget(player);
                far.SetChaseTarget(player);
                StubHost.RunFrames(150);
                Assert.Equal(EnemyState.Chase, near.CurrentState);
                Assert.Equal(EnemyState.ChaseEnd, far.CurrentState);
            }
        }

        [Fact]
        public void HeavyMonstersWeighAnEnemyDown()
        {
            Game.FreshLevel();
            using (Game.KeepRun())
            {
                ModifierManager.ApplyReceived(new LevelModifiers { Active = ModifierType.HeavyMonsters });
                Enemy animal = Animal(new Vector3(3f, 0f, 3f));
                // One frame is enough for the modifier to reach the spawned body, and the mass
                // must equal HeavyMass exactly, not a multiple of the old mass.
                StubHost.RunFrame();
                Assert.Equal(EnemyBalance.HeavyMass, animal.Rigidbody.rb.mass);
            }
        }

        [Fact]
        public void FromMoonSixAGrabNoLongerHoldsTheAnimalDown()
        {
            Game.FreshLevel();
            Game.MonstersLeave();
            using (Game.KeepRun())
            {
                Enemy animal = Animal(new Vector3(3f, 0f, 3f));
                // Moon 5 is the last moon where a grab still stuns the animal. From moon 6 the
                // same grab must leave it free.
                RunManager.instance.moonLevel = 5;
                Assert.True(GrabbedDown(animal));
                RunManager.instance.moonLevel = 6;
                Assert.False(GrabbedDown(animal));
            }
        }

        [Fact]
        public void AKilledEnemyDropsASoulThatBiggerSoulDropsRaises()
        {
            Game.FreshLevel();
            using (Game.KeepRun())
            {
                ModifierManager.ApplyReceived(new LevelModifiers { Active = ModifierType.BiggerSoulDrops });
                Enemy animal = Animal(new Vector3(3f, 0f, 3f));
                StubHost.RunFrame();
                // Hurting by healthCurrent takes the animal exactly to zero. One frame later a
                // soul exists, and Single throws if there is none or more than one.
                animal.Health.Hurt(animal.Health.healthCurrent, Vector3.zero);
                StubHost.RunFrame();
                EnemyValuable soul = Object.FindObjectsByType<EnemyValuable>(FindObjectsSortMode.None).Single();
                Value preset = AssetManager.instance.enemyValuableSmall.GetComponent<ValuableObject>().valuePreset;
                // The soul's original value must lie within the small soul preset's range times
                // BiggerSoulDropsFactor. For example, a range of 100 to 300 at a factor of 2 gives
                // bounds of 200 and 600.
                Assert.InRange(soul.GetComponent<ValuableObject>().dollarValueOriginal,
                    preset.valueMin * ModConfig.BiggerSoulDropsFactor.Value, preset.valueMax * ModConfig.BiggerSoulDropsFactor.Value);
                Assert.NotNull(soul.GetComponent<HeroAura>());
            }
        }

        [Fact]
        public void ABrokenSoulExplodesHarderUnderTheModifierAndHarderStillOnTheMoons()
        {
            Game.FreshLevel();
            using (Game.KeepRun())
            {
                // The plain blast is measured before any modifier or moon change and is the base
                // for both later figures.
                int plain = SoulBlast();
                Assert.True(plain > 0);
                ModifierManager.ApplyReceived(new LevelModifiers { Active = ModifierType.SoulsExplodeHarder });
                float factor = ModConfig.SoulsExplodeHarderFactor.Value;
                // Each expectation rounds the product to the nearest whole point of health. A base
                // of 30 at factor 1.5 expects 45, and on moon 5 the moon's doubling on top expects
                // 90.
                Assert.Equal(Mathf.RoundToInt(plain * factor), SoulBlast());
                RunManager.instance.moonLevel = 5;
                Assert.Equal(Mathf.RoundToInt(plain * factor * 2f), SoulBlast());
            }
        }

        [Fact]
        public void ASoulBlastOnTheMoonsCostsNearbyLootTwiceAsMuch()
        {
            Game.FreshLevel();
            Game.MonstersLeave();
            // Loose loot is spared until first grabbed; the guard would join the vase at any moment.
            using (Game.Setting(ModConfig.ValuableInvulnerableUntilGrab, false))
            using (Game.KeepRun())
            {
                // The loss is a share of the vase's original value, so the two runs compare
                // without depending on the vase's price. On moon 5 that share must double, to four
                // decimals.
                float plain = BlastLoss();
                Assert.True(plain > 0f);
                RunManager.instance.moonLevel = 5;
                Assert.Equal(plain * 2f, BlastLoss(), 4);
            }
        }

        [Fact]
        public void TheGoldenPigKeepsTheHealthItGrewFromThreeMealsAndLeavesTheFlamethrower()
        {
            Game.FreshLevel();
            PlayerAvatar player = GameHost.LocalPlayer;
            Vector3 at = player.transform.position + Vector3.forward * 8f;
            Enemy pig = REPOLib.Modules.Enemies.SpawnEnemy(MonsterRegistry.SetupOf(MonsterKind.Pig), at, Quaternion.identity, false)[0].Enemy;
            StubHost.RunFrames(90);
            // The flamethrower, too valuable to eat, handled and set down under the pig with its meals.
            var dear = Object.Instantiate(Resources.Load<GameObject>("Valuables/04 Big/Valuable Arctic Flamethrower"),
                pig.Rigidbody.rb.position + Vector3.down, Quaternion.identity).GetComponent<PhysGrabObject>();
            dear.lastPlayerGrabbing = player;
            // Each meal is a copy of the first small prefab in the level's first valuable preset.
            GameObject vase = RunManager.instance.levelCurrent.ValuablePresets[0].small[0].Prefab;
            for (int meal = 0; meal < 3; meal++)
            {
                // A vase the player has handled, set down under the pig.
                var offered = Object.Instantiate(vase, pig.Rigidbody.rb.position + Vector3.down, Quaternion.identity).GetComponent<PhysGrabObject>();
                offered.lastPlayerGrabbing = player;
                // Each meal gets up to 600 frames. The loop ends early once Unity's overloaded
                // equality reports the destroyed object as null, and the assert after it requires
                // that the pig ate it.
                for (int i = 0; i < 600 && offered != null; i++)
                    StubHost.RunFrame();
                Assert.True(offered == null);
            }
            StubHost.RunFrames(10);
            // The expected health is PigHealth for three meals times the Golden Pig factor,
            // rounded up with CeilToInt. For example, 120 at x1.5 gives 180.
            Assert.Equal(Mathf.CeilToInt(MonsterRules.PigHealth(3) * EnemyBalance.Health("Golden Pig")), pig.Health.health);
            // The flamethrower is still there, so the pig passed it over even though the player
            // handled it.
            Assert.True(dear != null);
        }

        [Fact]
        public void MoonSevenComesAfterThirtyFiveLevelsAndShieldsEnemies()
        {
            Game.FreshLevel();
            var run = RunManager.instance;
            using (Game.KeepRun())
            {
                // Starting from 34 completed levels, ChangeLevel must land the run on moon 7,
                // named MOON 7.
                run.levelsCompleted = 34;
                run.ChangeLevel(true, false, RunManager.ChangeLevelType.RunLevel);
                Assert.Equal(7, run.moonLevel);
                Assert.Equal("MOON 7", run.MoonGetName(run.moonLevel));
                Enemy animal = Animal(new Vector3(3f, 0f, 3f));
                int health = animal.Health.healthCurrent;
                // A 20-point hit loses 18 with a tenth off (20 - 2). It loses 12 when the moon's
                // guard also takes a third off that (18 - 6).
                animal.Health.Hurt(20, Vector3.zero);
                // A tenth off, or a third off that as well when the moon's guard comes up.
                Assert.Contains(health - animal.Health.healthCurrent, new[] { 18, 12 });
            }
        }

        // A soul breaks beside the local player at full health; returns the health its blast took.
        private static int SoulBlast()
        {
            PlayerHealth health = GameHost.LocalPlayer.playerHealth;
            // Filling health first means maxHealth minus health reads as the blast's damage alone.
            health.health = health.maxHealth;
            var soul = Object.Instantiate(AssetManager.instance.enemyValuableSmall,
                GameHost.LocalPlayer.transform.position + Vector3.up, Quaternion.identity).GetComponent<ValuableObject>();
            StubHost.RunFrame();
            // Break gets the soul's current value and position, and the damage is read only after
            // 20 more frames.
            soul.GetComponent<PhysGrabObjectImpactDetector>().Break(soul.dollarValueCurrent, soul.transform.position, 2, true);
            StubHost.RunFrames(20);
            return health.maxHealth - health.health;
        }

        // The share of its value the level's vase loses to the blast of a soul that breaks beside it.
        private static float BlastLoss()
        {
            Vector3 at = GameHost.LocalPlayer.transform.position + new Vector3(5f, 0.5f, 0f);
            // The vase sits half a unit to the right of the soul, which breaks five units to the
            // player's side.
            var vase = Object.Instantiate(RunManager.instance.levelCurrent.ValuablePresets[0].small[0].Prefab,
                at + Vector3.right * 0.5f, Quaternion.identity).GetComponent<ValuableObject>();
            var soul = Object.Instantiate(AssetManager.instance.enemyValuableSmall, at, Quaternion.identity).GetComponent<ValuableObject>();
            StubHost.RunFrame();
            float before = vase.dollarValueCurrent;
            soul.GetComponent<PhysGrabObjectImpactDetector>().Break(soul.dollarValueCurrent, at, 2, true);
            StubHost.RunFrames(20);
            // For example, a vase worth 1000 that drops to 800 gives 0.2.
            return (before - vase.dollarValueCurrent) / vase.dollarValueOriginal;
        }

        // Whether the local player's grab on the animal's body stuns it.
        private static bool GrabbedDown(Enemy animal)
        {
            // The view is aimed at the animal's body before Mouse0 is pressed to grab it.
            SkillGearTests.LookAt(animal.Rigidbody.rb.position);
            StubHost.PressKey(KeyCode.Mouse0);
            try
            {
                StubHost.RunFrames(3);
                return animal.IsStunned();
            }
            finally
            {
                // The key is released and 30 frames run even when the check throws. Since
                // GrabbedDown is called twice in one fact, the second call never starts with a
                // held grab.
                StubHost.ReleaseKey(KeyCode.Mouse0);
                StubHost.RunFrames(30);
            }
        }

        [Fact]
        public void OnMoonSixAGnomesAttackComesBackSooner()
        {
            Game.FreshLevel();
            Game.MonstersLeave();
            using (Game.KeepRun())
            {
                Spawn("Enemy - Gnome", GameHost.LocalPlayer.transform.position + Vector3.right);
                // The gnome stands one unit to the player's right, and the gap on moon 6 must be
                // shorter than on moon 1.
                int plain = FramesBetweenHits(1);
                Assert.True(FramesBetweenHits(6) < plain);
            }
        }

        // On this moon, the frames of a tenth of a second from one enemy hit on the player to the next.
        private static int FramesBetweenHits(int moon)
        {
            RunManager.instance.moonLevel = moon;
            PlayerHealth health = GameHost.LocalPlayer.playerHealth;
            var hits = new System.Collections.Generic.List<int>();
            // The loop runs up to 60 steps of 0.1 s and stops at the second hit. The gap counts
            // steps, so hits at steps 4 and 14 give 10, one second apart.
            for (int frame = 0; frame < 60 && hits.Count < 2; frame++)
            {
                int before = health.health;
                StubHost.RunFrame(0.1f);
                if (health.health < before)
                    hits.Add(frame);
            }
            // Fewer than two hits within six seconds fails here instead of returning a meaningless
            // gap.
            Assert.Equal(2, hits.Count);
            return hits[1] - hits[0];
        }

        // The game's animal, spawned in the level.
        private static Enemy Animal(Vector3 at) => Spawn("Enemy - Animal", at);

        /// <summary>
        /// First throws if enemiesDifficulty1 has no setup with exactly that name.
        /// </summary>
        private static Enemy Spawn(string setup, Vector3 at) =>
            REPOLib.Modules.Enemies.SpawnEnemy(EnemyDirector.instance.enemiesDifficulty1.First(s => s.name == setup),
                at, Quaternion.identity, false)[0].Enemy;
    }
}
