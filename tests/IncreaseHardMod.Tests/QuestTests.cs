using System.Collections.Generic;
using ExitGames.Client.Photon;
using IncreaseHardMod.Example;
using IncreaseHardMod.Networking;
using IncreaseHardMod.Quests;
using IncreaseHardMod.Skills;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace IncreaseHardMod.Tests
{
    // The team board as the host sends it to the other players, and a quest that runs on it.
    public class QuestTests
    {
        [Fact]
        public void AFullBoardWithAContractReachesTheOtherPlayers()
        {
            Game.FreshLevel();
            var board = new List<object> { 6 };
            for (int i = 1; i <= 5; i++)
                board.AddRange(Record(i, ObjectiveType.KillAny, 3, "Kill 3 enemies", false));
            board.AddRange(Record(6, ObjectiveType.HatTrick, 4, "CONTRACT: Hat trick", true));

            GameManager.instance.gameMode = 1;
            try
            {
                HostSends(board.ToArray());
            }
            finally
            {
                GameManager.instance.gameMode = 0;
            }

            Assert.Equal(6, QuestManager.TeamQuests.Count);
            Assert.True(QuestManager.TeamQuests[5].Special);
        }

        [Fact]
        public void LightsOutCountsDarkMovingTimeWithNoOtherTimedQuest()
        {
            Game.FreshLevel();
            Game.MonstersLeave();
            var board = new List<object> { 1 };
            board.AddRange(Record(1, ObjectiveType.LightsOut, 120, "Lights out", false));
            // The host that sent this board leaves, and this player carries on as the host.
            GameManager.instance.gameMode = 1;
            try
            {
                HostSends(board.ToArray());
                PlayerAvatar player = GameHost.LocalPlayer;
                player.tumble.TumbleSet(true, true);
                player.rb.linearVelocity = new Vector3(2f, 0f, 0f);
                StubHost.RunFrames(150, 0.2f);
                Assert.False(player.flashlightController.LightActive);
                Assert.InRange(QuestManager.TeamQuests[0].Progress, 29, 30);
            }
            finally
            {
                GameManager.instance.gameMode = 0;
            }
        }

        [Fact]
        public void QuestRanksCountPerSaveAndADeletedSaveStartsOver()
        {
            Game.Start();
            RunManager run = RunManager.instance;
            StatsManager stats = StatsManager.instance;
            Level level = run.levelCurrent;
            using var keep = Game.KeepRun();
            string save = stats.saveFileCurrent, steam = Steamworks.SteamClient.SteamId.Value.ToString();
            int points = SkillStore.EarnedPoints(steam);
            try
            {
                stats.saveFileCurrent = "Quest Save A";
                string a = FinishLevel(level);
                Assert.NotEqual("F 0/10", a);
                stats.saveFileCurrent = "Quest Save B";
                Assert.Equal("F 0/10", Rank());
                string b = FinishLevel(level);

                stats.saveFileCurrent = "Quest Save A";
                Assert.Equal(a, Rank());
                SemiFunc.SaveFileDelete("Quest Save A");
                // A new save under the deleted one's name starts over; the other save keeps its rank.
                stats.saveFileCurrent = "Quest Save A";
                Assert.Equal("F 0/10", Rank());
                stats.saveFileCurrent = "Quest Save B";
                Assert.Equal(b, Rank());
            }
            finally
            {
                stats.saveFileCurrent = save;
                REPOLib.Modules.Upgrades.TryGetUpgrade(SkillStore.PointsId, out var earned);
                earned.SetLevel(steam, points);
            }
        }

        // Plays the level and leaves it for the shop; the quests that finished well count for the rank.
        private static string FinishLevel(Level level)
        {
            RunManager.instance.levelCurrent = level;
            Game.FreshLevel();
            Game.MonstersLeave();
            RunManager.instance.ChangeLevel(true, false);
            return Rank();
        }

        // The rank line of the quest panel.
        private static string Rank() => QuestRankInfo.Label(QuestManager.LocalRank()) + " "
            + QuestManager.LocalRankProgress() + "/" + QuestManager.LocalRankRequirement();

        // The host, actor 2, sends its board to this player, a guest of the multiplayer game.
        private static void HostSends(object[] board)
        {
            PhotonNetwork.SetOfflineMaster(2);
            try
            {
                ModNetwork.Instance.OnEvent(new EventData { Code = ModNetwork.QuestStateEventCode, Sender = 2, CustomData = board });
            }
            finally
            {
                PhotonNetwork.SetOfflineMaster(1);
                PhotonNetwork.CurrentRoom.Players.Remove(2);
            }
        }

        // One quest's fields in the order the host writes them.
        private static object[] Record(int id, ObjectiveType objective, int target, string title, bool contract) => new object[]
        {
            id, (byte)objective, (byte)QuestCategory.Combat, (byte)QuestRank.F, target, 0, "",
            (byte)(contract ? RewardType.QuestPerk : RewardType.Money), 3000, (byte)0, (byte)0, title,
            (byte)(contract ? 4 : 0), (byte)0, (byte)(contract ? 0 : 255),
        };
    }
}
