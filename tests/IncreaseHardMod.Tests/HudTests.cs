using System.Linq;
using ExitGames.Client.Photon;
using IncreaseHardMod.Hud;
using IncreaseHardMod.Monsters;
using IncreaseHardMod.Patches.Effects;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace IncreaseHardMod.Tests
{
    public class HudTests
    {
        [Fact]
        public void AfflictionConditionCountsDownRefreshesHidesWithScreenEffectsAndFades()
        {
            Game.FreshLevel();
            Afflict(Affliction.Burning, 4f);
            StubHost.RunFrame();
            GameObject frame = GameObject.Find("IHM_Condition_Burning");
            GameObject card = GameObject.Find("IHM_ConditionCard_Burning");
            Assert.NotNull(frame);
            Assert.Equal("BURNING  4s", Label(card));

            StubHost.RunFrames(60);
            Assert.Equal("BURNING  3s", Label(card));
            Assert.InRange(Bar(card), .7f, .8f);

            Afflict(Affliction.Burning, 8f);
            StubHost.RunFrame();
            Assert.Equal("BURNING  8s", Label(card));
            Assert.InRange(Bar(card), .99f, 1f);

            ModConfig.ScreenEffectsEnabled.Value = false;
            StubHost.RunFrame();
            bool hidden = !frame.activeSelf && !card.activeSelf;
            ModConfig.ScreenEffectsEnabled.Value = true;
            StubHost.RunFrame();
            Assert.True(hidden);
            Assert.True(frame.activeSelf && card.activeSelf);

            Afflict(Affliction.Burning, 0f);
            StubHost.RunFrame();
            Assert.True(card.activeSelf);
            StubHost.RunFrames(30);
            Assert.False(frame.activeSelf);
            Assert.False(card.activeSelf);
        }

        [Fact]
        public void ToastPanelSitsUnderTheHudCanvasAndMovesToItsReplacement()
        {
            Game.FreshLevel();
            HudNotify.Toast("TEST TOAST", Color.white, 5f, "test.toast");
            StubHost.RunFrame();
            NativeHudPanel panel = ToastPanel("TEST TOAST");
            Assert.True(panel.HasCurrentOwner);
            Assert.Same(HUDCanvas.instance.transform, panel.transform.parent);

            HUDCanvas replacement = new GameObject("HUD Canvas", typeof(RectTransform)).AddComponent<HUDCanvas>();
            Assert.False(panel.HasCurrentOwner);
            StubHost.RunFrame();
            Assert.True(panel == null);
            Assert.Same(replacement.transform, ToastPanel("TEST TOAST").transform.parent);
            HudNotify.Clear("test.toast");
        }

        // The host's affliction event for the local player, as MonsterAfflictions sends it.
        private static void Afflict(Affliction kind, float seconds)
        {
            int view = PlayerAvatar.instance.photonView.ViewID;
            PhotonNetwork.RaiseEvent(MonsterAfflictions.EventCode,
                new object[] { view, (byte)kind, seconds, PhotonNetwork.Time, MonsterAfflictions.LevelKey(), 0, false },
                new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);
        }

        private static string Label(GameObject card) => card.GetComponentInChildren<TextMeshProUGUI>().text;

        private static float Bar(GameObject card) => card.transform.Find("Bar").GetComponent<Image>().fillAmount;

        private static NativeHudPanel ToastPanel(string text) => HUDCanvas.instance.GetComponentsInChildren<NativeHudPanel>()
            .Single(p => p.GetComponentInChildren<TextMeshProUGUI>().text == text);
    }
}
