/*
 * Startup checks for the mod. One test loads a level and confirms that no patch failed, that the
 * load message was logged, that the runtime object carries its components, and that the upgrades
 * are registered. The other checks that an old module switch has moved into the Modules section of
 * the saved config file.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace IncreaseHardMod.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartsWithEveryPatchAndComponent()
        {
            Game.FreshLevel();
            // The log is read while holding its own lock, so no entry can be added during the
            // scan.
            lock (Game.Log)
            {
                Assert.DoesNotContain(Game.Log, l => l.Contains("Patch ") && l.Contains(" failed"));
                Assert.Contains(Game.Log, l => l.Contains("IncreaseDifficultyMod v0.10.13 loaded."));
            }
            var runtime = UnityEngine.GameObject.Find("IncreaseHardMod_Runtime");
            Assert.NotNull(runtime);
            var behaviours = runtime.GetComponents<UnityEngine.MonoBehaviour>();
            // Forty distinct behaviour types are expected on the runtime object.
            Assert.Equal(40, behaviours.Select(b => b.GetType()).Distinct().Count());
            Assert.NotNull(runtime.GetComponent<Patches.Effects.SpectatorMapHud>());
            Assert.NotNull(runtime.GetComponent<VoiceRecoveryController>());
            Assert.NotNull(runtime.GetComponent<ModifierHud.BlackMarketHud>());
            Assert.True(REPOLib.Modules.Upgrades.TryGetUpgrade(Upgrades.StaminaUpgrade.Id, out _));
            Assert.True(REPOLib.Modules.Upgrades.TryGetUpgrade(Skills.SkillCatalog.BetterMap, out _));
        }

        [Fact]
        public void LegacyModuleSwitchMovesToModules()
        {
            Game.Start();
            Assert.False(ModConfig.ServerInfoEnabled.Value);
            // The saved config text is read to confirm the switch was written under `[Modules]`.
            string saved = File.ReadAllText(Game.ConfigFile);
            Assert.Contains("[Modules]", saved);
            Assert.Matches(@"ServerInfo = false", saved);
        }
    }
}
