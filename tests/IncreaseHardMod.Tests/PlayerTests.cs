/*
 * Exercises the local player's side of the mod: level modifiers on health, noise and revival,
 * skills that change the death head, flashlight, map and dodge, the ping circlet, costume colours,
 * the voice watchdog, and recovery from a gorgon's trample and a basilisk's hold. Skills are
 * granted with Game.Owning, modifiers with ModifierManager.ApplyReceived, and input is faked by
 * pressing and releasing keys around StubHost frames, where a second RunFrames argument sets the
 * time per frame. Each test restores what it changes through using, KeepRun or finally, because
 * the player, the recorder and the meta settings are shared by every test.
 */
using ExitGames.Client.Photon;
using IncreaseHardMod.Example;
using IncreaseHardMod.Monsters;
using IncreaseHardMod.Modifiers;
using IncreaseHardMod.Networking;
using IncreaseHardMod.Patches.Effects;
using IncreaseHardMod.Skills;
using Photon.Pun;
using Photon.Voice.Unity;
using UnityEngine;
using Xunit;

namespace IncreaseHardMod.Tests
{
    // The local player: the level's modifiers on its health and noise, the lobby it opens, and the
    // parts of its prefab (death head, flashlight, map tool, visuals, voice recorder).
    public class PlayerTests
    {
        [Fact]
        public void ReducedPlayerHpCutsTheHealthAPlayerBringsIntoTheLevel()
        {
            Game.FreshLevel();
            using var keep = Game.KeepRun();
            // Health is lowered to 70 before the level change, so the test checks the health
            // brought in, not a full bar.
            GameHost.LocalPlayer.playerHealth.health = 70;
            RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.RunLevel);
            // 40 % of the 70 brought in is 28, while maxHealth stays 100, so the cut applies to
            // current health only.
            ModifierManager.ApplyReceived(new LevelModifiers { Active = ModifierType.ReducedPlayerHp, PlayerHpPercent = 40 });
            StubHost.RunFrames(3);
            Assert.Equal(28, GameHost.LocalPlayer.playerHealth.health);
            Assert.Equal(100, GameHost.LocalPlayer.playerHealth.maxHealth);
        }

        [Fact]
        public void MorePlayersRaisesTheLimitOfTheRoomALobbyOpens()
        {
            Game.Start();
            GameManager manager = GameManager.instance;
            // The game's three player limits are saved and restored by hand in the finally block.
            int max = manager.maxPlayers, photon = manager.maxPlayersPhoton, room = PhotonNetwork.CurrentRoom.MaxPlayers;
            using var enabled = Game.Setting(ModConfig.MorePlayersEnabled, true);
            using var configured = Game.Setting(ModConfig.MorePlayersMax, 10);
            try
            {
                Game.FreshLevel();
                Assert.Equal(10, PhotonNetwork.CurrentRoom.MaxPlayers);
            }
            finally
            {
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
            // The animal stands 7 m from the player, and one frame lets it initialise before its
            // investigate event is counted.
            EnemyParent animal = REPOLib.Modules.Enemies.SpawnEnemy(EnemyDirector.instance.enemiesDifficulty1[0],
                player.transform.position + new Vector3(7f, 0f, 0f), Quaternion.identity, false)[0];
            StubHost.RunFrame();
            int heard = 0;
            animal.Enemy.StateInvestigate.onInvestigateTriggered.AddListener(() => heard++);
            using (Game.KeepRun())
            {
                // A plain footstep at 7 m isn't heard, but under LoudFacility it triggers an
                // investigation.
                player.Footstep();
                Assert.Equal(0, heard);
                ModifierManager.ApplyReceived(new LevelModifiers { Active = ModifierType.LoudFacility });
                player.Footstep();
                Assert.Equal(1, heard);

                // With no modifiers a landing is heard; under SilentNight the same landing is not,
                // so the count stays 2.
                ModifierManager.ApplyReceived(LevelModifiers.Empty);
                // The RPC targets All, so the local avatar runs LandRPC itself.
                player.photonView.RPC(nameof(PlayerAvatar.LandRPC), RpcTarget.All);
                Assert.Equal(2, heard);
                ModifierManager.ApplyReceived(new LevelModifiers { Active = ModifierType.SilentNight });
                player.photonView.RPC(nameof(PlayerAvatar.LandRPC), RpcTarget.All);
                Assert.Equal(2, heard);
            }
        }

        [Fact]
        public void AutoReviveBringsADeadPlayerBack()
        {
            Game.FreshLevel();
            PlayerAvatar player = GameHost.LocalPlayer;
            using (Game.KeepRun())
            {
                ModifierManager.ApplyReceived(new LevelModifiers { Active = ModifierType.AutoRevive });
                // The player dies, and 30 frames are enough for AutoRevive to bring them back with
                // health above 0.
                player.PlayerDeath(-1);
                Assert.True(player.deadSet);
                StubHost.RunFrames(30);
                Assert.False(player.deadSet);
                Assert.True(player.playerHealth.health > 0);
            }
        }

        [Fact]
        public void HeadLeapRaisesTheJumpOfADeadPlayersHeadAndHeadRechargeRefillsItsEnergy()
        {
            Game.FreshLevel();
            PlayerAvatar player = GameHost.LocalPlayer;
            player.PlayerDeath(-1);
            // One frame after death lets the spectate camera take over before the head's jump is
            // measured.
            StubHost.RunFrame();
            SpectateCamera spectate = SpectateCamera.instance;
            float plain = HeadJump(player);
            Assert.True(plain > 0f);
            StubHost.RunFrames(60);
            // After 60 frames without the perk, head energy is back at exactly 0.75.
            Assert.Equal(0.75f, spectate.headEnergy);

            using (Game.Owning((SkillCatalog.HeadLeap, 2), (SkillCatalog.HeadRecharge, 1)))
            {
                // Reach grows with the square of launch speed, so a distance factor d shows up as
                // √d in speed: a factor of 1.44 gives 1.2 times the plain speed.
                Assert.Equal(plain * Mathf.Sqrt(DeathHeadPerks.LeapDistance(2)), HeadJump(player), 3);
                float spent = spectate.headEnergy;
                StubHost.RunFrames(60);
                // With HeadRecharge, energy spent on the jump grows back within 60 frames.
                Assert.True(spectate.headEnergy > spent);
            }
        }

        [Fact]
        public void FlashlightTuningLengthensWidensAndBrightensTheBeam()
        {
            Game.FreshLevel();
            PlayerAvatar player = GameHost.LocalPlayer;
            Light beam = player.flashlightController.spotlight;
            using (Game.Owning((SkillCatalog.FlashTuning, 1), (SkillCatalog.BeamWidth, 2), (SkillCatalog.Brightness, 1)))
            {
                // Three frames let the owned skills reach the beam before it is measured.
                StubHost.RunFrames(3);
                float bright = ModConfig.SkillFlashBrightnessPerLevel.Value;
                // Base values of 12, 50 and 1 are scaled. With a range bonus of 0.25 and
                // brightness of 0.2 per level, range is 12 × 1.35 = 16.2; brightness also adds
                // half its value to range.
                Assert.Equal(12f * (1f + ModConfig.SkillFlashRange.Value + 0.5f * bright), beam.range, 3);
                Assert.Equal(50f * (1f + 2 * ModConfig.SkillFlashWidthPerLevel.Value), beam.spotAngle, 3);
                Assert.Equal(1f + bright, beam.intensity, 3);
            }
        }

        [Fact]
        public void HoldingTabRaisesTheMapWithItsInfoAndBetterMapOpensTheBigMap()
        {
            Game.FreshLevel();
            using var owned = Game.Owning((SkillCatalog.MapUplink, 1), (SkillCatalog.ActiveMonsters, 1),
                (SkillCatalog.RespawnTimers, 1), (SkillCatalog.BetterMap, 1));
            // Tab stays held for the whole try block and is released in finally, so later tests
            // don't start with it down.
            StubHost.PressKey(KeyCode.Tab);
            try
            {
                StubHost.RunFrames(3);
                Assert.True(Map.Instance.Active);
                // The HUD text must show the players-alive count and the monster and respawn lines
                // from the owned map skills.
                Assert.Contains("Players alive: 1", Upgrades.MapUpgrade.HudInfo);
                Assert.Contains("Monsters active: ", Upgrades.MapUpgrade.HudInfo);
                Assert.Contains("Respawning: ", Upgrades.MapUpgrade.HudInfo);
                Assert.False(SpectatorMapHud.Showing);

                // Tapping the BetterMap key, a press and a release each followed by a frame, opens
                // the big map while Tab is still held.
                StubHost.PressKey(ModConfig.BetterMapKey.Value);
                StubHost.RunFrame();
                StubHost.ReleaseKey(ModConfig.BetterMapKey.Value);
                StubHost.RunFrame();
                Assert.True(SpectatorMapHud.Showing);
            }
            finally
            {
                StubHost.ReleaseKey(KeyCode.Tab);
                StubHost.RunFrame();
            }
        }

        [Fact]
        public void ATeammatesPingRaisesTheWingedCircletOverThePlayersHead()
        {
            Game.FreshLevel();
            PlayerAvatar player = GameHost.LocalPlayer;
            // 70 frames pass first, so the circlet under the head's attach point is in place and
            // found inactive.
            StubHost.RunFrames(70);
            Transform circlet = player.playerAvatarVisuals.attachPointTopHeadMiddle.Find("IHM Winged Circlet");
            Assert.False(circlet.gameObject.activeSelf);

            Vector3 at = player.transform.position;
            // The ping payload holds the type, the position, two names and the pinged avatar's
            // view ID, as if teammate 2 pinged this player.
            ModNetwork.Instance.OnEvent(new EventData
            {
                Code = ModNetwork.PingEventCode, Sender = 2,
                CustomData = new object[] { (byte)PingType.Player, at.x, at.y, at.z, "Player", "Mate", player.photonView.ViewID },
            });
            StubHost.RunFrame();
            Assert.True(circlet.gameObject.activeSelf);
        }

        [Fact]
        public void AnEquippedCostumeIsWornInTheColourChosenForItsSlot()
        {
            Game.FreshLevel();
            MetaManager meta = MetaManager.instance;
            int hat = (int)SemiFunc.CosmeticType.Hat, colour = meta.colorsEquipped[hat];
            int hood = meta.cosmeticAssets.FindIndex(a => a.assetName == "Plush Shark Hood");
            // The hood is added to the equipped list before the hat slot's colour is set, so the
            // worn hood takes the new colour.
            meta.cosmeticEquipped.Add(hood);
            try
            {
                meta.CosmeticColorSet(hat, 3);
                Cosmetic worn = GameHost.LocalPlayer.playerAvatarVisuals.GetComponentInChildren<Cosmetic>();
                PlayerMaterial part = worn.GetComponentInChildren<PlayerMaterial>();
                // The worn part must belong to the local player's cosmetics and use colour index
                // 3.
                Assert.Same(GameHost.LocalPlayer.playerCosmetics, part.cosmetic.playerCosmetics);
                Assert.Equal(3, part.colorIndex);
            }
            finally
            {
                // The hood and the slot's colour are put back so later tests see the player as
                // before.
                meta.cosmeticEquipped.Remove(hood);
                meta.CosmeticColorSet(hat, colour);
            }
        }

        [Fact]
        public void TheVoiceWatchdogLeavesAHealthyCaptureAloneAndTheRecoveryKeyRestartsIt()
        {
            Game.FreshLevel();
            var recorder = PlayerVoiceChat.instance.GetComponent<Recorder>();
            var meter = recorder.LevelMeter;
            // 200 frames of 0.25 s with the same level meter show that the watchdog didn't restart
            // a healthy capture.
            StubHost.RunFrames(200, 0.25f);
            Assert.Same(meter, recorder.LevelMeter);

            // Left Ctrl and the recovery key reset the audio; the capture restarts once the device is back.
            StubHost.PressKey(KeyCode.LeftControl);
            StubHost.PressKey(ModConfig.AudioRecoveryKey.Value);
            StubHost.RunFrame();
            StubHost.ReleaseKey(ModConfig.AudioRecoveryKey.Value);
            StubHost.ReleaseKey(KeyCode.LeftControl);
            // 12 frames of 0.25 s let the device come back. A new level meter shows the capture
            // was restarted.
            StubHost.RunFrames(12, 0.25f);
            Assert.NotSame(meter, recorder.LevelMeter);
        }

        [Fact]
        public void DodgeRollThrowsThePlayerSidewaysWithThePerkAndWaitsForItsCooldown()
        {
            Game.FreshLevel();
            PlayerAvatar player = GameHost.LocalPlayer;
            Assert.Equal(Vector3.zero, Dodge(player));
            using (Game.Owning((SkillCatalog.DodgeRoll, 1)))
            {
                // The perk throws the player 7.5 along x and 1.5 up. A second press at once gives
                // nothing, because the cooldown is running.
                Assert.Equal(new Vector3(7.5f, 1.5f, 0f), Dodge(player));
                Assert.Equal(Vector3.zero, Dodge(player));
            }
        }

        [Fact]
        public void APlayerAGorgonTramplesLiesDownThenGetsUpAndDodgesAgain()
        {
            PlayerAvatar player = MonsterBeside(MonsterKind.Gorgon);
            // Frames of 0.05 s run for up to 15 s until the trample makes the player tumble.
            for (int i = 0; i < 300 && !player.isTumbling; i++)
                StubHost.RunFrame(0.05f);
            Assert.True(player.isTumbling);
            Game.MonstersLeave();
            // With the gorgon gone, 2 s of frames are enough for the player to get up, and the
            // dodge works again.
            StubHost.RunFrames(40, 0.05f);
            Assert.False(player.isTumbling);
            using (Game.Owning((SkillCatalog.DodgeRoll, 1)))
                Assert.NotEqual(Vector3.zero, Dodge(player));
            StubHost.RunFrames(23, 1f); // the dodge's cooldown is over before another test dodges
        }

        [Fact]
        public void APlayerABasiliskHoldsMashesSpaceAndStrugglesFree()
        {
            MonsterBeside(MonsterKind.Basilisk);
            GameObject held = null;
            // Up to 1200 frames are spent waiting for the Constricted card that marks the hold.
            for (int i = 0; i < 1200 && held == null; i++)
            {
                StubHost.RunFrame();
                held = GameObject.Find("IHM_ConditionCard_Constricted");
            }
            Assert.NotNull(held);
            // Mashing from the first moment of the five-second hold.
            for (int i = 0; i < 24; i++)
            {
                StubHost.PressKey(KeyCode.Space);
                StubHost.RunFrame();
                StubHost.ReleaseKey(KeyCode.Space);
                StubHost.RunFrames(4);
            }
            StubHost.RunFrames(30);
            // Being free is read before the monsters leave, so their leaving can't be what freed
            // the player. They still leave before the assert, so a failure doesn't keep the
            // basilisk in later tests.
            bool free = !held.activeSelf;
            Game.MonstersLeave();
            Assert.True(free);
        }

        // A fresh level whose only monster stands 2 m in front of the player; returns the player.
        private static PlayerAvatar MonsterBeside(MonsterKind kind)
        {
            Game.FreshLevel();
            // The level's own monsters leave first, so the spawned one is the only monster.
            Game.MonstersLeave();
            PlayerAvatar player = GameHost.LocalPlayer;
            REPOLib.Modules.Enemies.SpawnEnemy(MonsterRegistry.SetupOf(kind),
                player.transform.position + Vector3.forward * 2f, Quaternion.identity, false);
            return player;
        }

        // The dead player presses jump once; returns the upward speed it gave the head.
        private static float HeadJump(PlayerAvatar player)
        {
            Rigidbody head = player.playerDeathHead.physGrabObject.rb;
            // The head's velocity is zeroed, so the y speed read afterwards comes from this jump
            // alone.
            head.linearVelocity = Vector3.zero;
            StubHost.PressKey(KeyCode.Space);
            StubHost.RunFrame();
            StubHost.ReleaseKey(KeyCode.Space);
            StubHost.RunFrames(3);
            return head.linearVelocity.y;
        }

        // Presses the dodge key once; returns the velocity it gave the player.
        private static Vector3 Dodge(PlayerAvatar player)
        {
            // Velocity is zeroed and read right after the release, so it is the dodge's push
            // alone, before later frames change it.
            player.rb.linearVelocity = Vector3.zero;
            StubHost.PressKey(ModConfig.DodgeKey.Value);
            StubHost.RunFrame();
            StubHost.ReleaseKey(ModConfig.DodgeKey.Value);
            return player.rb.linearVelocity;
        }
    }
}
