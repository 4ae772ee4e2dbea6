using System.Linq;
using ExitGames.Client.Photon;
using IncreaseHardMod.Courier;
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
            int owned = ModConfig.CourierOwned.Value;
            ModConfig.CourierOwned.Value = 1;
            try
            {
                StubHost.RunFrames(2);
                CourierManager.Instance.Request(CourierManager.Op.Dash, 0, 0);
                StubHost.RunFrame();
                Assert.Contains(Toasts(), t => t.EndsWith(": NEEDS A COURIER PERK"));

                CourierManager.Instance.Request(CourierManager.Op.Stash, 0, 0);
                StubHost.RunFrame();
                Assert.Contains(Toasts(), t => t.EndsWith(": HOLD THE ITEM IN YOUR HANDS FIRST"));
            }
            finally
            {
                ModConfig.CourierOwned.Value = owned;
            }
        }

        [Fact]
        public void MasterMonsterEffectPlaysOnlyForThisLevel()
        {
            Game.FreshLevel();
            MonsterBrain brain = REPOLib.Modules.Enemies.SpawnEnemy(MonsterRegistry.SetupOf(MonsterKind.Witch),
                new Vector3(3f, 0f, 3f), Quaternion.identity, false)[0].GetComponentInChildren<MonsterBrain>();

            var stale = new Vector3(3f, 1f, 4f);
            Fx(brain, MonsterFx.FireBurst, stale, "0:an earlier level");
            var at = new Vector3(3f, 1f, 3f);
            Fx(brain, MonsterFx.FireBurst, at, MonsterAfflictions.LevelKey());
            var bursts = Object.FindObjectsOfType<Transform>().Where(t => t.name == "IHM MonsterFx " + MonsterFx.FireBurst)
                .Select(t => t.position).ToList();
            Assert.Contains(at, bursts);
            Assert.DoesNotContain(stale, bursts);
        }

        private static void Fx(MonsterBrain brain, byte fx, Vector3 at, string level) =>
            PhotonNetwork.RaiseEvent(MonsterBrain.FxCode,
                new object[] { brain.Enemy.PhotonView.ViewID, fx, at, Vector3.zero, level },
                new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);

        private static string[] Toasts() => HUDCanvas.instance.GetComponentsInChildren<TextMeshProUGUI>()
            .Select(t => t.text).ToArray();
    }
}
