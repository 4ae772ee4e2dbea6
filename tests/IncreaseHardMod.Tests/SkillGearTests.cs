using IncreaseHardMod.Example;
using IncreaseHardMod.Gear;
using IncreaseHardMod.Skills;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace IncreaseHardMod.Tests
{
    // Skills and gear: a trade-off's factor on the stat it scales, and the orbs that guard loot.
    public class SkillGearTests
    {
        [Fact]
        public void GlassCannonMakesItsOwnerTakeMoreDamage()
        {
            Game.FreshLevel();
            PlayerAvatar player = GameHost.LocalPlayer;
            REPOLib.Modules.Upgrades.TryGetUpgrade(SkillCatalog.GlassCannon, out var glassCannon);
            glassCannon.SetLevel(player.steamID, 1);
            try
            {
                player.playerHealth.health = 100;
                player.playerHealth.Hurt(10, false);
                Assert.Equal(88, player.playerHealth.health);
            }
            finally
            {
                glassCannon.SetLevel(player.steamID, 0);
            }
        }

        [Fact]
        public void ADefenceOrbAbsorbsBrokenValueAndAProtectionOrbDoesNot()
        {
            Game.FreshLevel();
            var defence = Orb(ShieldMode.DefenceOrb, new Vector3(10f, 1f, 0f));
            Orb(ShieldMode.ProtectionOrb, new Vector3(-10f, 1f, 0f));
            var guarded = Valuable(new Vector3(10f, 1f, 0f));
            var exposed = Valuable(new Vector3(-10f, 1f, 0f));
            StubHost.RunFrames(3);
            float charge = defence.batteryLife;

            guarded.GetComponent<PhysGrabObjectImpactDetector>().Break(100f, guarded.transform.position, 1, true);
            exposed.GetComponent<PhysGrabObjectImpactDetector>().Break(100f, exposed.transform.position, 1, true);

            Assert.Equal(1000f, guarded.dollarValueCurrent);
            Assert.True(defence.batteryLife < charge);
            Assert.Equal(900f, exposed.dollarValueCurrent);
        }

        // A switched-on orb of the given mode, as the shop's orbs are built.
        private static ItemBattery Orb(ShieldMode mode, Vector3 at)
        {
            var go = new GameObject("Orb " + mode);
            go.transform.position = at;
            go.AddComponent<PhotonView>();
            go.AddComponent<ItemToggle>().toggleState = true;
            var battery = go.AddComponent<ItemBattery>();
            go.AddComponent<ItemOrb>();
            go.AddComponent<ShieldItem>().mode = mode;
            return battery;
        }

        private static ValuableObject Valuable(Vector3 at)
        {
            var go = new GameObject("Valuable");
            go.transform.position = at;
            go.AddComponent<PhotonView>();
            go.AddComponent<Rigidbody>();
            go.AddComponent<PhysGrabObject>();
            var valuable = go.AddComponent<ValuableObject>();
            valuable.dollarValueOverride = 1000;
            go.AddComponent<PhysGrabObjectImpactDetector>();
            return valuable;
        }
    }
}
