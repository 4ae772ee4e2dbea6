using System.Linq;
using IncreaseHardMod.Example;
using IncreaseHardMod.Modifiers;
using IncreaseHardMod.Skills;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace IncreaseHardMod.Tests
{
    // The level's loot: Autoscan, gacha cubes and the gumball.
    public class LootTests
    {
        [Fact]
        public void AutoscanDiscoversTheLootWithinItsRange()
        {
            Game.Start();
            PlayerAvatar player = GameHost.LocalPlayer;
            REPOLib.Modules.Upgrades.TryGetUpgrade(SkillCatalog.Autoscan, out var autoscan);
            autoscan.SetLevel(player.steamID, SkillCatalog.Find(SkillCatalog.Autoscan).MaxLevel);
            try
            {
                Game.FreshLevel();
                player = GameHost.LocalPlayer;
                StubHost.RunFrames(70);

                float range = ModConfig.AutoscanMaxLevel.Value * ModConfig.AutoscanRangePerLevel.Value;
                var loot = ValuableDirector.instance.valuableList;
                Assert.Contains(loot, v => !v.discovered);
                Assert.All(loot, v => Assert.Equal(Vector3.Distance(v.transform.position, player.transform.position) <= range, v.discovered));
                Assert.Equal(loot.Where(v => v.discovered).Select(v => v.physGrabObject),
                    ValuableDiscover.instance.graphics.Select(g => g.target));
            }
            finally
            {
                autoscan.SetLevel(player.steamID, 0);
            }
        }

        [Fact]
        public void ALevelHoldsAGachaCubeAndMoreGachaCubesAddsItsExtra()
        {
            Game.FreshLevel();
            Assert.Single(Object.FindObjectsByType<CosmeticWorldObject>(FindObjectsSortMode.None));

            ModifierManager.ApplyReceived(new LevelModifiers { Active = ModifierType.MoreGachaCubes });
            try
            {
                Game.FreshLevel();
                Assert.Equal(1 + ModConfig.ExtraGachaCubesPerSpawn.Value,
                    Object.FindObjectsByType<CosmeticWorldObject>(FindObjectsSortMode.None).Length);
            }
            finally
            {
                ModifierManager.ApplyReceived(LevelModifiers.Empty);
            }
        }

        [Fact]
        public void TheGumballGivesAPlayerWhoJoinsLaterAHypnosisLine()
        {
            Game.FreshLevel();
            var gumball = Object.FindObjectsByType<GumballValuable>(FindObjectsSortMode.None).Single();
            var joiner = PhotonNetwork.Instantiate("Player", Vector3.zero, Quaternion.identity);
            try
            {
                StubHost.RunFrames(2);
                Assert.Equal(new[] { GameHost.LocalPlayer, joiner.GetComponent<PlayerAvatar>() },
                    gumball.GetComponentsInChildren<EyeLines>(true).Select(l => l.targetPlayer));
            }
            finally
            {
                Object.Destroy(joiner);
                StubHost.RunFrame();
            }
        }
    }
}
