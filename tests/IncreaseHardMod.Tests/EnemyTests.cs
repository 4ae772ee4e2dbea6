using System.Linq;
using UnityEngine;
using Xunit;

namespace IncreaseHardMod.Tests
{
    // The level's enemies: their speed, spawn, sight, body and souls.
    public class EnemyTests
    {
        [Fact]
        public void AnOverriddenSpeedIsScaledOnceAndReturnsToTheScaledDefault()
        {
            Game.FreshLevel();
            var run = RunManager.instance;
            int completed = run.levelsCompleted;
            run.levelsCompleted = 10;
            try
            {
                EnemyNavMeshAgent nav = Animal().NavMeshAgent;
                float factor = EnemyBalance.Speed;
                Assert.NotEqual(1f, factor);
                nav.OverrideAgent(5f, 8f, 0.2f);
                Assert.Equal(5f * factor, nav.Agent.speed, 3);
                Assert.Equal(8f * factor, nav.Agent.acceleration, 3);
                StubHost.RunFrames(20);
                Assert.Equal(nav.DefaultSpeed * factor, nav.Agent.speed, 3);
            }
            finally
            {
                run.levelsCompleted = completed;
            }
        }

        // The game's animal that the level spawned.
        private static Enemy Animal() => EnemyDirector.instance.enemiesSpawned.First(p => p.enemyName == "Animal").Enemy;
    }
}
