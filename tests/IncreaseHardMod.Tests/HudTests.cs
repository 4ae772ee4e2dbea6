/*
 * Checks the mod's HUD in freshly loaded levels, from affliction cards and toasts to vitals,
 * modifier text, font sizes, the Escape menu and extra inventory slots. Most tests act through key
 * presses and frames on StubHost, then read objects found by name or through the game's singleton
 * UI instances. Settings, upgrades and run state are changed through Game's disposables so each is
 * put back after the test. Keys are released in finally blocks so a failed assertion does not
 * leave input held for the next test.
 */
using System.Linq;
using ExitGames.Client.Photon;
using IncreaseHardMod.Example;
using IncreaseHardMod.Hud;
using IncreaseHardMod.Modifiers;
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
            // A 4 s burn shows as "BURNING  4s", with two spaces before the time.
            Afflict(Affliction.Burning, 4f);
            StubHost.RunFrame();
            GameObject frame = GameObject.Find("IHM_Condition_Burning");
            GameObject card = GameObject.Find("IHM_ConditionCard_Burning");
            Assert.NotNull(frame);
            Assert.Equal("BURNING  4s", Label(card));

            // After 60 frames the label reads 3s and the bar sits near 3 of 4 seconds, 0.75.
            StubHost.RunFrames(60);
            Assert.Equal("BURNING  3s", Label(card));
            Assert.InRange(Bar(card), .7f, .8f);

            // A new 8 s event replaces the countdown: the label reads 8s and the bar is full
            // again.
            Afflict(Affliction.Burning, 8f);
            StubHost.RunFrame();
            Assert.Equal("BURNING  8s", Label(card));
            Assert.InRange(Bar(card), .99f, 1f);

            // hidden is read before the setting is restored and asserted after, so the setting is
            // back on even when the check fails.
            ModConfig.ScreenEffectsEnabled.Value = false;
            StubHost.RunFrame();
            bool hidden = !frame.activeSelf && !card.activeSelf;
            ModConfig.ScreenEffectsEnabled.Value = true;
            StubHost.RunFrame();
            Assert.True(hidden);
            Assert.True(frame.activeSelf && card.activeSelf);

            // Zero seconds ends it: the card is still shown after one frame and both are gone
            // within 30.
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
            // While the panel sits under HUDCanvas.instance it has a current owner.
            Assert.True(panel.HasCurrentOwner);
            Assert.Same(HUDCanvas.instance.transform, panel.transform.parent);

            // A new HUDCanvas takes the owner away at once; after one frame the old panel is
            // destroyed and a new one with the same text sits under the replacement.
            HUDCanvas replacement = new GameObject("HUD Canvas", typeof(RectTransform)).AddComponent<HUDCanvas>();
            Assert.False(panel.HasCurrentOwner);
            StubHost.RunFrame();
            Assert.True(panel == null);
            Assert.Same(replacement.transform, ToastPanel("TEST TOAST").transform.parent);
            // Clearing by key removes the toast so it does not show in later tests.
            HudNotify.Clear("test.toast");
        }

        [Fact]
        public void ArmorShowsAVitalsRowWithItsCapUnderTheGamesEnergyWidget()
        {
            Game.FreshLevel();
            // At armor level 5 the row reads 20 and its cap text ends in 20%.
            using (Game.Owning(("IHM_ST_Armor", 5)))
            {
                StubHost.RunFrames(2);
                Assert.True(EnergyUI.instance != null);
                Assert.Equal("Energy", EnergyUI.instance.name);
                Transform row = EnergyUI.instance.transform.Find("IHM Vitals armor");
                Assert.True(row.gameObject.activeSelf);
                Assert.Equal("20", row.GetComponent<TextMeshProUGUI>().text);
                // The cap text ends with ">20%", after a markup tag.
                Assert.EndsWith(">20%", row.Find("EnergyMax").GetComponent<TextMeshProUGUI>().text);
            }
        }

        [Fact]
        public void APingIsSpokenOnTheMissionLine()
        {
            Game.FreshLevel();
            // The ping key is read from the setting rather than fixed.
            StubHost.PressKey(ModConfig.PingKey.Value);
            StubHost.RunFrame();
            StubHost.ReleaseKey(ModConfig.PingKey.Value);
            // With no ping upgrade owned, the mission line states what is needed.
            lock (Game.Log) Assert.Contains(Game.Log, l => l.EndsWith("[FocusText] Requires Ping Anywhere"));
        }

        [Fact]
        public void TheLevelsModifiersAreListedOnTheHud()
        {
            Game.FreshLevel();
            using (Game.KeepRun())
            {
                ModifierManager.ApplyReceived(new LevelModifiers { Active = ModifierType.MonstersPitTanky });
                StubHost.RunFrames(2);
                // NameOf gives the label the HUD lists for the modifier.
                TextMeshProUGUI mods = GameObject.Find("IHM_LevelMods").GetComponent<TextMeshProUGUI>();
                Assert.True(mods.enabled);
                Assert.Contains(LevelInfoHud.NameOf(ModifierType.MonstersPitTanky), mods.text);
            }
        }

        [Fact]
        public void HoldingTabShowsTheModifiersDescriptionsOnTheMap()
        {
            Game.FreshLevel();
            using var keep = Game.KeepRun();
            ModifierManager.ApplyReceived(new LevelModifiers { Active = ModifierType.MonstersPitTanky });
            // Tab is held for three frames; finally releases it even when an assertion fails.
            StubHost.PressKey(KeyCode.Tab);
            try
            {
                StubHost.RunFrames(3);
                TextMeshProUGUI details = GameObject.Find("IHM_LevelModDescriptions").GetComponent<TextMeshProUGUI>();
                Assert.True(details.enabled);
                Assert.Contains(ModConfig.ModifierDescription(ModifierType.MonstersPitTanky), details.text);
            }
            finally
            {
                StubHost.ReleaseKey(KeyCode.Tab);
                StubHost.RunFrame();
            }
        }

        [Fact]
        public void ALongUpgradesListShrinksToStayOnScreen()
        {
            Game.FreshLevel();
            string steamId = GameHost.LocalPlayer.steamID;
            // Raises up to 30 upgrade entries to 1 for the local player so the list grows long.
            var raised = StatsManager.instance.dictionaryOfDictionaries.Where(e => e.Key.StartsWith("playerUpgrade")).Take(30).ToList();
            foreach (var entry in raised) entry.Value[steamId] = 1;
            try
            {
                StatsUI stats = StatsUI.instance;
                float native = stats.Text.fontSize;
                stats.Fetch();
                Assert.True(stats.Text.fontSize < native);
                // Both texts must shrink by the same ratio, to three decimal places.
                Assert.Equal(stats.Text.fontSize / native, stats.textNumbers.fontSize / native, 3);
            }
            finally
            {
                // The entries are removed again rather than set to 0, so they are as before the
                // test.
                foreach (var entry in raised) entry.Value.Remove(steamId);
            }
        }

        [Fact]
        public void TheLevelHeadingShrinksWithItsNumberBesideIt()
        {
            Game.FreshLevel();
            LevelUI level = LevelUI.instance;
            // The heading is 0.62 of 36, about 22.3, and its number is ten percent larger.
            Assert.Equal(36f * .62f, level.uiText.fontSize, 3);
            Assert.Equal(36f * .62f * 1.1f, level.textNumber.fontSize, 3);
            var corners = new Vector3[4];
            level.uiText.rectTransform.GetWorldCorners(corners);
            // GetWorldCorners fills corners 2 and 3 with the top-right and bottom-right, so the
            // number must sit at the midpoint of the heading's right edge.
            Assert.True(Vector3.Distance((corners[2] + corners[3]) * .5f, level.textNumber.rectTransform.position) < .01f);
            Assert.False(level.objectMoon.activeSelf);
        }

        [Fact]
        public void EscapeOpensTheEscMenuWithTheHostsButtonsAndSkillTreeOpensTheTree()
        {
            Game.FreshLevel();
            StubHost.PressKey(KeyCode.Escape);
            StubHost.RunFrame();
            StubHost.ReleaseKey(KeyCode.Escape);
            StubHost.RunFrame();
            // Rows are sorted top to bottom by local height.
            MenuButton[] rows = MenuPageEsc.instance.GetComponentsInChildren<MenuButton>()
                .OrderByDescending(b => b.transform.localPosition.y).ToArray();
            Assert.Equal(new[] { "RESUME", "SETTINGS", "SKILL TREE", "RESTART LEVEL", "RETURN TO LOBBY", "QUIT" },
                rows.Select(b => b.buttonText.text));

            // rows[2] is SKILL TREE; both results are read before Escape closes the tree, and
            // asserted after.
            rows[2].GetComponent<Button>().onClick.Invoke();
            StubHost.RunFrame();
            bool open = Skills.SkillTreeScreen.IsOpen;
            bool menuClosed = MenuManager.instance.currentMenuPage == null;
            StubHost.PressKey(KeyCode.Escape);
            StubHost.RunFrame();
            StubHost.ReleaseKey(KeyCode.Escape);
            Assert.True(open);
            Assert.True(menuClosed);
        }

        [Fact]
        public void AFourthInventorySlotsKeyPutsTheHeldItemInAndTakesItOut()
        {
            Game.FreshLevel();
            using (Game.Owning(("IHM_ST_InventorySlot", 1)))
            {
                // Fifteen frames pass before the fourth slot is read.
                StubHost.RunFrames(15);
                var spots = Inventory.instance.inventorySpots;
                Assert.Equal(4, spots.Count);
                Assert.Same(InventoryUI.instance.transform, spots[3].transform.parent);
                Assert.Equal("4", spots[3].noItem.text);

                var gun = PhotonNetwork.InstantiateRoomObject("Items/Item Gun Handgun", Vector3.up, Quaternion.identity)
                    .GetComponent<ItemEquippable>();
                SkillGearTests.LookAt(gun.transform.position);
                StubHost.PressKey(KeyCode.Mouse0);
                StubHost.RunFrames(2);
                // With the gun grabbed, pressing 4 puts it into the fourth slot, index 3.
                StubHost.PressKey(KeyCode.Alpha4);
                StubHost.RunFrame();
                StubHost.ReleaseKey(KeyCode.Alpha4);
                StubHost.ReleaseKey(KeyCode.Mouse0);
                StubHost.RunFrame();
                Assert.Same(gun, spots[3].CurrentItem);

                // Pressing 4 again takes the stored gun out, back to the ground state.
                StubHost.PressKey(KeyCode.Alpha4);
                StubHost.RunFrame();
                StubHost.ReleaseKey(KeyCode.Alpha4);
                Assert.Equal(ItemEquippable.ItemState.Ground, gun.currentState);
                Assert.True(spots[3].CurrentItem == null);
            }
        }

        [Fact]
        public void ABoughtGunInTheFifthSlotIsBackInItOnTheNextLevel()
        {
            Game.Start();
            using var keep = Game.KeepRun();
            // The purchase happens inside KeepRun, so the item list is restored on dispose.
            StatsManager.instance.ItemPurchase("Item Gun Handgun");
            using var slots = Game.Owning(("IHM_ST_InventorySlot", 2));
            Game.FreshLevel();
            StubHost.RunFrames(15);
            // Slot index 4 is the fifth slot, which the second slot level provides.
            Object.FindFirstObjectByType<ItemEquippable>().RequestEquip(4, -1);

            Game.NextLevel();
            StubHost.RunFrames(15);
            ItemEquippable kept = Inventory.instance.inventorySpots[4].CurrentItem;
            // The item back in the fifth slot must carry the bought handgun's instance name.
            Assert.Equal("Item Gun Handgun/1", kept.GetComponent<ItemAttributes>().instanceName);
        }

        // The host's affliction event for the local player, as MonsterAfflictions sends it.
        private static void Afflict(Affliction kind, float seconds)
        {
            // Payload order is view ID, affliction byte, seconds, send time, level key, 0 and
            // false.
            int view = PlayerAvatar.instance.photonView.ViewID;
            PhotonNetwork.RaiseEvent(MonsterAfflictions.EventCode,
                new object[] { view, (byte)kind, seconds, PhotonNetwork.Time, MonsterAfflictions.LevelKey(), 0, false },
                new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);
        }

        private static string Label(GameObject card) => card.GetComponentInChildren<TextMeshProUGUI>().text;

        /// <summary>
        /// The condition bar is the fill amount of the card's "Bar" image.
        /// </summary>
        private static float Bar(GameObject card) => card.transform.Find("Bar").GetComponent<Image>().fillAmount;

        /// <summary>
        /// Single requires exactly one panel under the current canvas to show the text.
        /// </summary>
        private static NativeHudPanel ToastPanel(string text) => HUDCanvas.instance.GetComponentsInChildren<NativeHudPanel>()
            .Single(p => p.GetComponentInChildren<TextMeshProUGUI>().text == text);
    }
}
