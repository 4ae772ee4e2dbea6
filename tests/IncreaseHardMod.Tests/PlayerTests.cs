using IncreaseHardMod.Example;
using IncreaseHardMod.Modifiers;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace IncreaseHardMod.Tests
{
    // The local player: the level's modifiers on its health and noise, and the lobby it opens.
    public class PlayerTests
    {
        [Fact]
        public void ReducedPlayerHpCutsTheHealthAPlayerBringsIntoTheLevel()
        {
            string steam = Steamworks.SteamClient.SteamId.Value.ToString();
            Game.Start();
            StatsManager.instance.SetPlayerHealth(steam, 100);
            ModifierManager.ApplyReceived(new LevelModifiers { Active = ModifierType.ReducedPlayerHp, PlayerHpPercent = 40 });
            try
            {
                Game.FreshLevel();
                Assert.Equal(40, GameHost.LocalPlayer.playerHealth.health);
                Assert.Equal(100, GameHost.LocalPlayer.playerHealth.maxHealth);
            }
            finally
            {
                ModifierManager.ApplyReceived(LevelModifiers.Empty);
                StatsManager.instance.playerHealth.Remove(steam);
            }
        }

        [Fact]
        public void MorePlayersRaisesTheLimitOfTheRoomALobbyOpens()
        {
            Game.FreshLevel();
            GameManager manager = GameManager.instance;
            int max = manager.maxPlayers, photon = manager.maxPlayersPhoton, room = PhotonNetwork.CurrentRoom.MaxPlayers;
            ModConfig.MorePlayersEnabled.Value = true;
            ModConfig.MorePlayersMax.Value = 10;
            try
            {
                new GameObject("Network Connect").AddComponent<NetworkConnect>();
                StubHost.RunFrame();
                Assert.Equal(10, PhotonNetwork.CurrentRoom.MaxPlayers);
            }
            finally
            {
                ModConfig.MorePlayersEnabled.Value = false;
                ModConfig.MorePlayersMax.Value = 6;
                manager.maxPlayers = max;
                manager.maxPlayersPhoton = photon;
                PhotonNetwork.CurrentRoom.MaxPlayers = room;
            }
        }

        [Fact]
        public void SilentNightAndLoudFacilityScaleHowFarStepsAndLandingsCarry()
        {
            Game.FreshLevel();
            PlayerAvatar player = GameHost.LocalPlayer;
            EnemyParent animal = REPOLib.Modules.Enemies.SpawnEnemy(EnemyDirector.instance.enemiesDifficulty1[0],
                player.transform.position + new Vector3(7f, 0f, 0f), Quaternion.identity, false)[0];
            StubHost.RunFrame();
            int heard = 0;
            animal.Enemy.StateInvestigate.onInvestigateTriggered.AddListener(() => heard++);
            try
            {
                player.Footstep();
                Assert.Equal(0, heard);
                ModifierManager.ApplyReceived(new LevelModifiers { Active = ModifierType.LoudFacility });
                player.Footstep();
                Assert.Equal(1, heard);

                ModifierManager.ApplyReceived(LevelModifiers.Empty);
                player.photonView.RPC(nameof(PlayerAvatar.LandRPC), RpcTarget.All);
                Assert.Equal(2, heard);
                ModifierManager.ApplyReceived(new LevelModifiers { Active = ModifierType.SilentNight });
                player.photonView.RPC(nameof(PlayerAvatar.LandRPC), RpcTarget.All);
                Assert.Equal(2, heard);
            }
            finally
            {
                ModifierManager.ApplyReceived(LevelModifiers.Empty);
            }
        }
    }
}
