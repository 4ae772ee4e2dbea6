/*
 * Checks courier orders and some monster behaviour in freshly loaded levels. Courier tests turn on
 * CourierOwned through Game.Setting, which puts the old value back on dispose, send orders through
 * CourierManager.Instance.Request and read the outcome from HUD toasts or from the item's
 * colliders and renderers. Monster tests spawn a kind through REPOLib from MonsterRegistry, then
 * run frames and check effects by object name, position or the brain's Extra value. Fx raises the
 * monster effect event directly so its level filter can be tested.
 */
using System.Linq;
using ExitGames.Client.Photon;
using IncreaseHardMod.Courier;
using IncreaseHardMod.Example;
using IncreaseHardMod.Monsters;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using Xunit;

namespace IncreaseHardMod.Tests
{
    public class CourierMonsterTests
    {
        [Fact]
        public void RefusedCourierOrdersToastTheirReason()
        {
            Game.FreshLevel();
            // With CourierOwned at 1, Dash is refused with the perk message and Stash with nothing
            // held is refused with the hold message.
            using (Game.Setting(ModConfig.CourierOwned, 1))
            {
                StubHost.RunFrames(2);
                CourierManager.Instance.Request(CourierManager.Op.Dash, 0, 0);
                StubHost.RunFrame();
                // Toasts are matched by their ending only, so the text before the colon is not
                // checked.
                Assert.Contains(Toasts(), t => t.EndsWith(": NEEDS A COURIER PERK"));

                CourierManager.Instance.Request(CourierManager.Op.Stash, 0, 0);
                StubHost.RunFrame();
                Assert.Contains(Toasts(), t => t.EndsWith(": HOLD THE ITEM IN YOUR HANDS FIRST"));
            }
        }

        [Fact]
        public void AHandgunStashedInTheBackpackLeavesTheWorldUntilItIsTakenOut()
        {
            Game.FreshLevel();
            using (Game.Setting(ModConfig.CourierOwned, 1))
            {
                // Spawned as a room object one unit up, where the player looks at it and grabs it
                // with Mouse0.
                var gun = PhotonNetwork.InstantiateRoomObject("Items/Item Gun Handgun", Vector3.up, Quaternion.identity)
                    .GetComponent<PhysGrabObject>();
                SkillGearTests.LookAt(gun.transform.position);
                // Mouse0 stays down through the stash, and finally releases it even if an
                // assertion fails.
                StubHost.PressKey(KeyCode.Mouse0);
                try
                {
                    StubHost.RunFrames(2);
                    // The gun is named by its photon view ID; after 60 frames it must be out of
                    // every hand with no enabled collider or renderer.
                    CourierManager.Instance.Request(CourierManager.Op.Stash, gun.photonView.ViewID, 0);
                    StubHost.RunFrames(60);
                    // Still holding the grab key: the stashed gun is out of hand and out of sight.
                    Assert.Empty(gun.playerGrabbing);
                    Assert.DoesNotContain(gun.GetComponentsInChildren<Collider>(), c => c.enabled);
                    Assert.DoesNotContain(gun.GetComponentsInChildren<Renderer>(), r => r.enabled);

                    // Unstash needs no view ID; one frame later every collider on the gun is
                    // enabled again.
                    CourierManager.Instance.Request(CourierManager.Op.Unstash, 0, 0);
                    StubHost.RunFrame();
                    Assert.All(gun.GetComponentsInChildren<Collider>(), c => Assert.True(c.enabled));
                }
                finally
                {
                    StubHost.ReleaseKey(KeyCode.Mouse0);
                    StubHost.RunFrame();
                }
            }
        }

        [Fact]
        public void MasterMonsterEffectPlaysOnlyForThisLevel()
        {
            Game.FreshLevel();
            // SpawnEnemy returns the spawned objects; the brain is looked up in the first one's
            // children.
            MonsterBrain brain = REPOLib.Modules.Enemies.SpawnEnemy(MonsterRegistry.SetupOf(MonsterKind.Witch),
                new Vector3(3f, 0f, 3f), Quaternion.identity, false)[0].GetComponentInChildren<MonsterBrain>();

            var stale = new Vector3(3f, 1f, 4f);
            // Two FireBurst events: one with a foreign level key at z 4 and one with the current
            // LevelKey at z 3; only the current one may leave an effect there.
            Fx(brain, MonsterFx.FireBurst, stale, "0:an earlier level");
            var at = new Vector3(3f, 1f, 3f);
            Fx(brain, MonsterFx.FireBurst, at, MonsterAfflictions.LevelKey());
            // Effect objects are found by the name "IHM MonsterFx " followed by the effect byte.
            var bursts = Object.FindObjectsOfType<Transform>().Where(t => t.name == "IHM MonsterFx " + MonsterFx.FireBurst)
                .Select(t => t.position).ToList();
            Assert.Contains(at, bursts);
            Assert.DoesNotContain(stale, bursts);
        }

        [Fact]
        public void GrabbingAGoldenPigThatAteThreeMealsFinishesIt()
        {
            Game.FreshLevel();
            PlayerAvatar player = GameHost.LocalPlayer;
            // The pig spawns eight units ahead of the player, and 90 frames pass before the first
            // meal.
            MonsterBrain pig = REPOLib.Modules.Enemies.SpawnEnemy(MonsterRegistry.SetupOf(MonsterKind.Pig),
                player.transform.position + Vector3.forward * 8f, Quaternion.identity, false)[0].GetComponentInChildren<MonsterBrain>();
            StubHost.RunFrames(90);
            // The first small valuable of the level's first preset serves as every meal.
            GameObject vase = RunManager.instance.levelCurrent.ValuablePresets[0].small[0].Prefab;
            for (int meal = 0; meal < 3; meal++)
            {
                // A vase the player has handled, set down under the pig.
                var offered = Object.Instantiate(vase, pig.BodyPosition + Vector3.down, Quaternion.identity).GetComponent<PhysGrabObject>();
                // lastPlayerGrabbing marks the vase as handled by the player; each meal waits up
                // to 600 frames until Unity reports the vase destroyed.
                offered.lastPlayerGrabbing = player;
                for (int i = 0; i < 600 && offered != null; i++)
                    StubHost.RunFrame();
            }
            StubHost.RunFrames(10);
            // After three meals Extra stays under 100 until the pig is grabbed.
            Assert.True(pig.Extra < 100f);
            SkillGearTests.LookAt(pig.BodyPosition);
            StubHost.PressKey(KeyCode.Mouse0);
            try
            {
                StubHost.RunFrames(5);
                // Landed: the pig's synced state counts a hundred once it is finished.
                Assert.True(pig.Extra >= 100f);
            }
            finally
            {
                StubHost.ReleaseKey(KeyCode.Mouse0);
                StubHost.RunFrame();
            }
        }

        [Fact]
        public void TheMischiefFairyStealsAVaseFromACart()
        {
            Game.FreshLevel();
            // The level's own monsters are despawned so only the fairy acts on the cart.
            Game.MonstersLeave();
            // Amid the hall's level points, which the fairy roams between.
            var at = new Vector3(0f, 0.3f, 12f);
            // Cart and vase share one point, and the fairy spawns four units ahead of it.
            PhotonNetwork.InstantiateRoomObject(StatsManager.instance.itemDictionary["Item Cart Medium"].prefab.ResourcePath, at, Quaternion.identity);
            Transform vase = PhotonNetwork.InstantiateRoomObject(RunManager.instance.levelCurrent.ValuablePresets[0].small[0].ResourcePath,
                at, Quaternion.identity).transform;
            REPOLib.Modules.Enemies.SpawnEnemy(MonsterRegistry.SetupOf(MonsterKind.Fairy), at + Vector3.forward * 4f, Quaternion.identity, false);
            // Up to 600 frames of 0.05 s, 30 s of game time, until the vase is at least two units
            // from where it was put.
            for (int i = 0; i < 600 && Vector3.Distance(vase.position, at) < 2f; i++)
                StubHost.RunFrame(0.05f);
            Assert.True(Vector3.Distance(vase.position, at) >= 2f);
        }

        /// <summary>
        /// Payload order is view ID, effect byte, position, a zero vector and level key, sent
        /// reliably to all receivers including this client.
        /// </summary>
        private static void Fx(MonsterBrain brain, byte fx, Vector3 at, string level) =>
            PhotonNetwork.RaiseEvent(MonsterBrain.FxCode,
                new object[] { brain.Enemy.PhotonView.ViewID, fx, at, Vector3.zero, level },
                new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);

        /// <summary>
        /// Reads every TextMeshProUGUI under the HUD canvas, so any toast text is included.
        /// </summary>
        private static string[] Toasts() => HUDCanvas.instance.GetComponentsInChildren<TextMeshProUGUI>()
            .Select(t => t.text).ToArray();
    }
}
