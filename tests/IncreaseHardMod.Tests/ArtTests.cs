/*
 * Checks that the model, texture and audio loaders each return non-empty content for a known key
 * once the game has started.
 */
using IncreaseHardMod.Upgrades;
using IncreaseHardMod.Visuals;
using Xunit;

namespace IncreaseHardMod.Tests
{
    public class ArtTests
    {
        [Fact]
        public void LoadersReadTheEmbeddedPlaceholders()
        {
            Game.Start();
            Assert.NotEmpty(ItemArt.LoadModel("monster_fairy").parts);
            var frost = UpgradeIcons.LoadTexture("ice_frost.png");
            Assert.NotNull(frost);
            Assert.True(frost.width > 0 && frost.height > 0);
            var cue = ItemAudio.Load("ping_upgrade");
            Assert.NotNull(cue);
            Assert.True(cue.samples > 0);
            // Log is filled by logging callbacks, so it is locked while it is scanned; any line
            // with either phrase fails the test.
            lock (Game.Log) Assert.DoesNotContain(Game.Log, l => l.Contains("Missing embedded") || l.Contains("not found in assembly"));
        }
    }
}
