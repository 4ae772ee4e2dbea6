/*
 * Exercises late-join networking, the timed level, pit-tanky monsters, the lobby's quest reset and
 * the reopening of the room, each against a level built by Game.FreshLevel and advanced by
 * StubHost frames. The tests share global state: RunManager.instance, the Photon room and its
 * master, mod settings and the Steam lobby. Each test therefore restores what it changes through
 * Game.KeepRun, Game.Setting disposables or a finally block. Events reach the mod either through a
 * real PhotonNetwork.RaiseEvent or as an EventData handed straight to ModNetwork.Instance.OnEvent,
 * so sender and master can be staged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using IncreaseHardMod.Example;
using IncreaseHardMod.Modifiers;
using IncreaseHardMod.Networking;
using IncreaseHardMod.Patches.Effects;
using IncreaseHardMod.Quests;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace IncreaseHardMod.Tests
{
    // The parts that nothing started before: late-join batteries, the timed level, pit-tanky
    // monsters and the quest board's reset in the lobby.
    public class JoinTests
    {
        [Fact]
        public void ALateJoinerTakesTheHostsBatteryCharge()
        {
            Game.FreshLevel();
            var battery = new GameObject("Battery Item", typeof(PhotonView)).AddComponent<ItemBattery>();
            // The frame runs before the charge is set, so 37 is the value in place when the
            // snapshot is requested.
            StubHost.RunFrame();
            battery.batteryLife = 37f;

            // The host answers a joiner's request with its batteries' snapshot.
            var answers = new Snapshots();
            // The collector is registered only around the raise, so the snapshot must arrive
            // during the RaiseEvent call. The finally unregisters it even if raising throws, so it
            // doesn't collect events in later tests.
            PhotonNetwork.AddCallbackTarget(answers);
            try
            {
                // The payload's first byte is the kind: 2 is sent here as the request, and
                // Snapshots keeps only kind 1, the answer.
                PhotonNetwork.RaiseEvent(161, new object[] { (byte)2 },
                    new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
            }
            finally
            {
                PhotonNetwork.RemoveCallbackTarget(answers);
            }
            // Exactly one kind-1 answer must come back; the joiner steps below replay that same
            // payload.
            Assert.Single(answers.Received);

            // This process now plays the joiner, whose copy of the battery is still full.
            battery.batteryLife = 100f;
            // Player 2 becomes master, so the local process is no longer host and must accept
            // snapshots only from player 2.
            PhotonNetwork.SetOfflineMaster(2);
            try
            {
                // Sender 3 isn't the master, so the snapshot is ignored and the battery keeps its
                // 100.
                ModNetwork.Instance.OnEvent(new EventData { Code = 161, Sender = 3, CustomData = answers.Received[0] });
                Assert.Equal(100f, battery.batteryLife);
                // The same payload from the master (2) is applied, setting the charge to the
                // host's 37.
                ModNetwork.Instance.OnEvent(new EventData { Code = 161, Sender = 2, CustomData = answers.Received[0] });
                Assert.Equal(37f, battery.batteryLife);
            }
            finally
            {
                // Master goes back to player 1, and the player 2 entry is dropped so it doesn't
                // stay in the room for later tests.
                PhotonNetwork.SetOfflineMaster(1);
                PhotonNetwork.CurrentRoom.Players.Remove(2);
            }
        }

        [Fact]
        public void ATimedLevelStartsOnTheClockAndTakesKillsAndDeaths()
        {
            Game.FreshLevel();
            var run = RunManager.instance;
            // KeepRun's disposal puts the run back after the level change below.
            using var keep = Game.KeepRun();
            Action undo = OnlyModifier(ModifierType.LevelTimer);
            try
            {
                // Changing to a run level rolls modifiers under OnlyModifier's settings, so
                // LevelTimer is the one rolled.
                run.ChangeLevel(false, false, RunManager.ChangeLevelType.RunLevel);
                Assert.True(LevelTimerController.Running);
                // No frame runs between these asserts, so the clock doesn't tick down and exact
                // float equality holds. With, say, 300 s, a 10 s kill bonus and a 20 s death
                // penalty, the clock reads 300, then 310, then 290.
                Assert.Equal(ModConfig.LevelTimerSeconds.Value, LevelTimerController.Remaining);

                Animal().GetComponentInChildren<EnemyHealth>().Death(Vector3.zero);
                float afterKill = ModConfig.LevelTimerSeconds.Value + ModConfig.LevelTimerKillBonus.Value;
                Assert.Equal(afterKill, LevelTimerController.Remaining);

                GameHost.LocalPlayer.PlayerDeath(-1);
                Assert.Equal(afterKill - ModConfig.LevelTimerDeathPenalty.Value, LevelTimerController.Remaining);
            }
            finally
            {
                undo();
            }
        }

        [Fact]
        public void PitTankyMonstersTakeScaledPitChipDamageButInstantKillPitsStillKill()
        {
            Game.FreshLevel();
            EnemyParent animal = Animal();
            var enemy = animal.GetComponentInChildren<Enemy>();
            // Single requires the fresh level to hold exactly one death-pit collider.
            HurtCollider pit = UnityEngine.Object.FindObjectsByType<HurtCollider>(FindObjectsSortMode.None).Single(h => h.deathPit);
            using (Game.KeepRun())
            {
                // ApplyReceived sets the modifier as if it came from the host, without a level
                // change.
                ModifierManager.ApplyReceived(new LevelModifiers { Active = ModifierType.MonstersPitTanky });
                int health = enemy.Health.healthCurrent;
                pit.EnemyHurt(enemy);
                // Chip damage is scaled and rounded: an enemyDamage of 50 with a PitDamage of 0.2
                // costs 10 health.
                Assert.Equal(health - Mathf.RoundToInt(pit.enemyDamage * EnemyBalance.PitDamage), enemy.Health.healthCurrent);

                // With enemyKill set, the pit kills even under the tanky scaling.
                pit.enemyKill = true;
                pit.EnemyHurt(enemy);
                Assert.True(enemy.Health.dead);
            }
        }

        [Fact]
        public void TheQuestBoardIsEmptyBackInTheLobby()
        {
            Game.FreshLevel();
            // The board must start filled, or the empty check after the lobby change would prove
            // nothing.
            Assert.NotEmpty(QuestManager.TeamQuests);
            using (Game.KeepRun())
            {
                RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.Lobby);
                Assert.Empty(QuestManager.TeamQuests);
                Assert.Null(QuestManager.PersonalQuest);
            }
        }

        [Fact]
        public void TheRoomAndTheSteamLobbyOpenAgainToLateJoinersOnTheNextLevel()
        {
            Game.FreshLevel();
            Steamworks.Data.Lobby lobby = SteamLobbyManager.instance.currentLobby;
            // Both the Photon room and the Steam lobby are closed first, so the next FreshLevel
            // has something to reopen.
            PhotonNetwork.SetRoomOpen(false);
            lobby.SetJoinable(false);
            try
            {
                Game.FreshLevel();
                Assert.True(PhotonNetwork.CurrentRoom.IsOpen);
                Assert.True(lobby.Joinable);
                // The lobby's RoomName data must match the Photon room, so a Steam joiner lands in
                // the right room.
                Assert.Equal(PhotonNetwork.CurrentRoom.Name, lobby.GetData("RoomName"));
            }
            finally
            {
                // Both are reopened even if an assert failed, so later tests start with a joinable
                // room.
                PhotonNetwork.SetRoomOpen(true);
                lobby.SetJoinable(true);
            }
        }

        // The example's animal, spawned in the level.
        private static EnemyParent Animal() =>
            REPOLib.Modules.Enemies.SpawnEnemy(EnemyDirector.instance.enemiesDifficulty1[0],
                new Vector3(3f, 0f, 3f), Quaternion.identity, false)[0];

        // Host settings under which the next level rolls exactly this modifier; returns the undo.
        private static Action OnlyModifier(ModifierType type)
        {
            var undo = new List<IDisposable>();
            // Each Game.Setting result is collected so the returned action can restore every
            // changed entry.
            void Set<T>(BepInEx.Configuration.ConfigEntry<T> entry, T value) => undo.Add(Game.Setting(entry, value));
            // Surprises are on from level 0 with a 100 % chance and exactly one modifier per
            // level, so the next run level rolls one.
            Set(ModConfig.SurprisesEnabled, true);
            Set(ModConfig.SurprisesStartLevel, 0);
            Set(ModConfig.SpecialLevelChancePercent, 100);
            Set(ModConfig.ModifiersPerLevelMin, 1);
            Set(ModConfig.ModifiersPerLevelMax, 1);
            // Only the requested type stays enabled, and the stat modifiers are switched off, so
            // the single roll can only pick that type.
            foreach (var entry in ModConfig.ModifierEnabled)
                Set(entry.Value, entry.Key == type);
            foreach (var entry in ModConfig.StatModifierEnabled.Values)
                Set(entry, false);
            return () => undo.ForEach(setting => setting.Dispose());
        }

        // Keeps the battery snapshots (event 161, kind 1) that reach this player.
        private sealed class Snapshots : IOnEventCallback
        {
            internal readonly List<object> Received = new List<object>();

            public void OnEvent(EventData photonEvent)
            {
                // Both the code and the kind byte are checked, so the kind-2 request and any other
                // 161 traffic are not counted as snapshots.
                if (photonEvent.Code == 161 && photonEvent.CustomData is object[] data && data[0] is byte kind && kind == 1)
                    Received.Add(data);
            }
        }
    }
}
