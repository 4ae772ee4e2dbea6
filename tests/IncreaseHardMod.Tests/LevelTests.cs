using IncreaseHardMod.Patches.Effects;
using UnityEngine;
using Xunit;

namespace IncreaseHardMod.Tests
{
    // The level: restarts.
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
    }
}
