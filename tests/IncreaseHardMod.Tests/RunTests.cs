/*
 * Covers what outlasts one level: a skill box's one-time points, the backup a lost run leaves, and
 * the testing shortcuts for invulnerability and shop money. Each test changes lasting values such
 * as earned skill points, the current save name or config entries, and sets them back in finally
 * blocks or through scoped using statements. Logged lets a test look only at log lines written
 * after a count it took before acting.
 */
using System.IO;
using System.Linq;
using IncreaseHardMod.Example;
using IncreaseHardMod.Skills;
using IncreaseHardMod.Testing;
using UnityEngine;
using Xunit;

namespace IncreaseHardMod.Tests
{
    // The run around the levels: skill boxes, the save's backup and the testing shortcuts.
    public class RunTests
    {
        [Fact]
        public void WalkingIntoASkillBoxGivesItsPointsOnce()
        {
            Game.Start();
            // Every box holds three points.
            using var empty0 = Game.Setting(ModConfig.SkillBoxWeight0, 0);
            using var empty1 = Game.Setting(ModConfig.SkillBoxWeight1, 0);
            using var empty2 = Game.Setting(ModConfig.SkillBoxWeight2, 0);
            // Steam stays null until the level has started, so the finally block restores points
            // only when they were read.
            string steam = null;
            int earned = 0;
            try
            {
                Game.FreshLevel();
                Game.MonstersLeave();
                PlayerAvatar player = GameHost.LocalPlayer;
                steam = player.steamID;
                earned = SkillStore.EarnedPoints(steam);
                // The start spot is kept so the player can walk out of the box and back in.
                Vector3 start = player.transform.position, box = GameObject.Find("IHM Skill Box").transform.position;

                // The log count is taken before entering, so only lines written by this visit can
                // match.
                int logged = Game.Log.Count;
                player.transform.position = box;
                // Fifteen frames inside the box let it open and pay out.
                StubHost.RunFrames(15);
                Assert.Equal(earned + 3, SkillStore.EarnedPoints(steam));
                Assert.True(Logged(logged, "[FocusText] SKILL BOX: +3 SKILL POINTS"));

                // Back to the start and into the opened box again.
                player.transform.position = start;
                // Leaving and coming back checks that an opened box does not pay a second time.
                StubHost.RunFrames(15);
                player.transform.position = box;
                StubHost.RunFrames(15);
                Assert.Equal(earned + 3, SkillStore.EarnedPoints(steam));
            }
            finally
            {
                if (steam != null)
                {
                    // Setting the points upgrade's level for this player puts the earned points
                    // back to what they were before the test.
                    REPOLib.Modules.Upgrades.TryGetUpgrade(SkillStore.PointsId, out var points);
                    points.SetLevel(steam, earned);
                }
            }
        }

        [Fact]
        public void ALostRunBacksTheSaveUpAndKeepsIt()
        {
            Game.FreshLevel();
            RunManager run = RunManager.instance;
            StatsManager stats = StatsManager.instance;
            using var keep = Game.KeepRun();
            string save = stats.saveFileCurrent, data = Application.persistentDataPath;
            // The kept save and the backup folder both live under the game's persistent data path.
            string kept = Path.Combine(data, "saves", "Lost Run"), backups = Path.Combine(data, "saves_IncreaseHardMod_backups");
            using var vote = Game.Setting(ModConfig.FailVoteEnabled, false);
            try
            {
                stats.saveFileCurrent = "Lost Run";
                // Saving first gives the run a file on disk to keep and to back up.
                SemiFunc.SaveFileSave();
                // Every player died: the level fails and the run is over.
                run.ChangeLevel(false, true);
                Assert.True(File.Exists(Path.Combine(kept, "Lost Run.json")));
                // Single fails on zero or several backups named Lost Run_, which is why the
                // finally block deletes the backup folder.
                Assert.True(File.Exists(Path.Combine(Directory.GetDirectories(backups, "Lost Run_*").Single(), "Lost Run.json")));
            }
            finally
            {
                stats.saveFileCurrent = save;
                // The flag set by the failed level is cleared so later tests start with living
                // players.
                run.allPlayersDead = false;
                if (Directory.Exists(kept))
                    Directory.Delete(kept, true);
                if (Directory.Exists(backups))
                    Directory.Delete(backups, true);
            }
        }

        [Fact]
        public void TheTestingSectionBlocksDamageAndSetsTheShopsMoney()
        {
            Game.Start();
            var (invulnerable, money) = (TestShortcuts.FullInvulnerability, TestShortcuts.ShopCurrency);
            bool blocked = invulnerable.Value;
            int wanted = money.Value;
            using var keep = Game.KeepRun();
            try
            {
                // The same steps run with the shortcuts on and then off, so each check is paired
                // with its control.
                foreach (bool on in new[] { true, false })
                {
                    invulnerable.Value = on;
                    money.Value = on ? 50 : 0;
                    // Currency is set to 3 before entering, so the off case shows the value
                    // untouched.
                    SemiFunc.StatSetRunCurrency(3);
                    Game.Shop();
                    PlayerHealth health = GameHost.LocalPlayer.playerHealth;
                    int before = health.health;
                    health.Hurt(10, false);
                    // On, the 10 damage is ignored; off, health drops by exactly 10.
                    Assert.Equal(on ? before : before - 10, health.health);
                    // On, entering the shop sets the money to the configured 50; off, with 0
                    // configured, the 3 stays.
                    Assert.Equal(on ? 50 : 3, SemiFunc.StatGetRunCurrency());
                }
            }
            finally
            {
                invulnerable.Value = blocked;
                money.Value = wanted;
            }
        }

        // Whether a log line written since the given count holds the text.
        internal static bool Logged(int from, string text)
        {
            // Skip drops the lines counted before from, and the read happens while holding
            // Game.Log's lock.
            lock (Game.Log) return Game.Log.Skip(from).Any(l => l.Contains(text));
        }
    }
}
