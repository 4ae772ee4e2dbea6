using ExitGames.Client.Photon;
using IncreaseHardMod.Challenges;
using IncreaseHardMod.Modifiers;
using IncreaseHardMod.Patches.Effects;
using TMPro;
using UnityEngine;
using Xunit;

namespace IncreaseHardMod.Tests
{
    // Challenges and level effects: mystery boxes, the map ritual's props and the unstuck guard.
    public class ChallengeTests
    {
        [Fact]
        public void SoulDroppedInAMysteryBoxRollsThenOpensWithAPrize()
        {
            Game.Start();
            ModifierManager.ApplyReceived(new LevelModifiers { Active = ModifierType.MysteryBoxes });
            Game.FreshLevel();
            var box = GameObject.Find("IHM Mystery Box 0");
            Assert.NotNull(box);
            var label = box.GetComponentInChildren<TextMeshPro>();
            Assert.Equal("?", label.text);

            var soul = Soul(box.transform.position + Vector3.up * 0.3f);
            StubHost.RunFrames(15);
            Assert.True(soul == null);
            Assert.Contains(label.text, new[] { "?", "$", "!", "★" });

            StubHost.RunFrames(150);
            Assert.Matches(@"^(\$\d{1,3}(,\d{3})*|UPGRADE: .+|.+ \(THIS LEVEL\)|COSTUME PIECE FOR EVERYONE)$", label.text);
            lock (Game.Log) Assert.Contains(Game.Log, l => l.EndsWith("[FocusText] MYSTERY BOX: " + label.text));

            // A level without the modifier keeps none of the old boxes.
            ModifierManager.ApplyReceived(LevelModifiers.Empty);
            Game.FreshLevel();
            Assert.Empty(Object.FindObjectsByType<MysteryBoxVisual>(FindObjectsInactive.Include, FindObjectsSortMode.None));
        }

        [Fact]
        public void AcceptedRitualOfferingLightsItsGem()
        {
            Game.Start();
            var run = RunManager.instance;
            run.levelCurrent = run.levels.Find(l => l.name == "Level - Manor");
            Game.FreshLevel();
            string key = run.levelsCompleted + ":" + run.levelCurrent.name;

            // A mask bit outside the Manor's one goal is refused outright.
            RitualState(key, 2);
            StubHost.RunFrame();
            Assert.Null(GameObject.Find("IHM Map Ritual"));

            RitualState(key, 0);
            StubHost.RunFrame();
            var altar = GameObject.Find("IHM Map Ritual").transform.Find("Altar");
            var gem = altar.Find("Gem 0");
            var light = altar.GetComponentsInChildren<Light>(true)[0];
            Assert.False(light.enabled);
            Assert.False(gem.GetComponent<Renderer>().sharedMaterial.IsKeywordEnabled("_EMISSION"));

            RitualState(key, 1);
            StubHost.RunFrame();
            Assert.True(light.enabled);
            Assert.True(gem.GetComponent<Renderer>().sharedMaterial.IsKeywordEnabled("_EMISSION"));
        }

        [Fact]
        public void EmbeddedValuableIsFreedButOneRestingOnTheFloorStays()
        {
            Game.FreshLevel();
            var buried = Valuable("Valuable Vase", new Vector3(5f, -0.05f, -5f));
            var resting = Valuable("Valuable Bowl", new Vector3(-5f, 0.17f, -5f));
            for (int i = 0; i < 150 && buried.transform.position.y < 0f; i++)
                StubHost.RunFrame(0.1f);
            StubHost.RunFrame();

            Assert.Equal(new Vector3(5f, 0.2f, -5f), buried.transform.position);
            Assert.Equal(new Vector3(-5f, 0.17f, -5f), resting.transform.position);
            Assert.Contains(Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None), t => t.text == "Relocated stuck loot: Vase");
        }

        private static GameObject Soul(Vector3 at)
        {
            var go = new GameObject("Valuable Soul");
            go.transform.position = at;
            go.AddComponent<Rigidbody>();
            go.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
            go.AddComponent<PhysGrabObject>();
            go.AddComponent<EnemyValuable>();
            return go;
        }

        private static GameObject Valuable(string name, Vector3 at)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            go.AddComponent<Rigidbody>();
            go.AddComponent<BoxCollider>().size = Vector3.one * 0.4f;
            go.AddComponent<PhysGrabObject>();
            go.AddComponent<ValuableObject>();
            return go;
        }

        // The Manor's ritual state as the host sends it: an altar, two skeleton offerings, variant 0.
        private static void RitualState(string key, int accepted)
        {
            var data = new object[] { key, new[] { 6f, 0f, -6f, 0f }, 0, accepted, false,
                new float[0], new[] { 12f, 0f, -6f, 12f, 0f, 0f }, new[] { 0, 0 } };
            MapRitual.Receive(new EventData { Code = MapRitual.EventCode, Sender = 1, CustomData = data });
        }
    }
}
