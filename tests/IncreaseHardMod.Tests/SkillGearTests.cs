/*
 * Tests that each skill, gear item and drone changes the game as its perk says. Each test starts
 * from a fresh level, often clears the level's monsters, and spawns the items and animals it
 * needs. It measures a value with no perk, then again inside a `Game.Owning` scope that holds the
 * skill at a set rank, and compares the two through the same `PerkRules` formula the mod uses. The
 * private helpers at the end spawn objects, fire guns from a fixed random seed and read back
 * damage, spread, shots or lost value. Tests that buy items or change the run undo this in
 * `finally` blocks or `KeepRun` scopes.
 */
using System.Linq;
using IncreaseHardMod.Drones;
using IncreaseHardMod.Example;
using IncreaseHardMod.Gear;
using IncreaseHardMod.Skills;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

namespace IncreaseHardMod.Tests
{
    // Skills and gear: a trade-off's factor on the stat it scales, the orbs that guard loot, the
    // guns and their perks, and the perks on grenades and carts.
    public class SkillGearTests
    {
        [Fact]
        public void GlassCannonMakesItsOwnerTakeMoreDamage()
        {
            Game.FreshLevel();
            PlayerAvatar player = GameHost.LocalPlayer;
            // With rank 1 held, a 10-point hit takes 12 health, so 100 falls to 88.
            using (Game.Owning((SkillCatalog.GlassCannon, 1)))
            {
                player.playerHealth.health = 100;
                player.playerHealth.Hurt(10, false);
                Assert.Equal(88, player.playerHealth.health);
            }
        }

        [Fact]
        public void ADefenceOrbAbsorbsBrokenValueAndAProtectionOrbDoesNot()
        {
            Game.FreshLevel();
            // The two orbs stand 20 m apart, each next to one vase, so each vase has only one orb
            // near it.
            ItemBattery defence = SwitchedOn("Item Orb Defence", new Vector3(10f, 0.5f, 0f));
            SwitchedOn("Item Orb Protection", new Vector3(-10f, 0.5f, 0f));
            ValuableObject guarded = Vase(new Vector3(10f, 0.5f, 0f)), exposed = Vase(new Vector3(-10f, 0.5f, 0f));
            // A few frames let the switched-on orbs find the vases near them before anything
            // breaks.
            StubHost.RunFrames(3);
            float charge = defence.batteryLife;
            Assert.Equal(0f, Loss(guarded, 100f));
            // The defence orb takes the absorbed loss out of its own charge.
            Assert.True(defence.batteryLife < charge);
            Assert.Equal(100f, Loss(exposed, 100f));
        }

        [Fact]
        public void AHandgunShotCarriesItsShooterSoHandgunDamageCounts()
        {
            Game.FreshLevel();
            Game.MonstersLeave();
            PlayerAvatar player = GameHost.LocalPlayer;
            // From the hall's end across into the far room.
            Enemy animal = Animal(new Vector3(3f, 0f, 18f));
            ItemGun gun = Gun("Item Gun Handgun", player, Quaternion.identity);
            // Moving the gun puts it 3 m short of the animal along the same line that the default
            // spot uses.
            gun.physGrabObject.Teleport(new Vector3(3f, 0.3f, 15f), Quaternion.identity);
            Assert.Equal(10, Hit(gun, animal));
            using (Game.Owning((SkillCatalog.HandgunDamage, 5)))
            {
                // The same seeded shot that dealt 10 damage deals 18 once the handgun skill is
                // held at rank 5.
                Assert.Equal(18, Hit(gun, animal));
            }
        }

        [Fact]
        public void AHandgunKillHeatsTheBarrel()
        {
            Game.FreshLevel();
            PlayerAvatar player = GameHost.LocalPlayer;
            Enemy animal = Animal();
            ItemGun gun = Gun("Item Gun Handgun", player, Quaternion.identity);
            try
            {
                using (Game.Owning((SkillCatalog.HotBarrel, 1)))
                {
                    // At 5 health, the plain 10-damage shot is enough to kill, which is the event
                    // that should start the buff.
                    animal.Health.healthCurrent = 5;
                    Hit(gun, animal);
                    Assert.True(animal.Health.dead);
                    Assert.True(BuffPerks.Active(player, Buff.HotBarrel));
                }
            }
            finally
            {
                // The barrel cools before the next test.
                StubHost.RunFrames(10, 0.5f);
            }
        }

        [Fact]
        public void ATranquilizerDartPutsTheAnimalToSleep()
        {
            Game.FreshLevel();
            Enemy animal = Animal();
            Hit(Gun("Item Gun Tranq", GameHost.LocalPlayer, Quaternion.identity), animal);
            Assert.True(animal.IsStunned());
        }

        /// <summary>
        /// The perk's factor is taken from `PerkRules`, so the test follows any change to that
        /// formula.
        /// </summary>
        [Fact]
        public void GunAccuracyNarrowsTheSpreadOfAShot()
        {
            Game.FreshLevel();
            PlayerAvatar player = GameHost.LocalPlayer;
            // Turned 180 degrees, the gun points away from the spawn, so the bullet's hit point
            // reflects only its spread.
            ItemGun gun = Gun("Item Gun Handgun", player, Quaternion.Euler(0f, 180f, 0f));
            float plain = Spread(gun);
            using (Game.Owning((SkillCatalog.GunAccuracy, 3)))
            {
                // Both shots use seed 7, so the only change between them is the perk, and the
                // angle should scale by exactly `GunInaccuracy(3)`, to two decimals.
                Assert.Equal(plain * PerkRules.GunInaccuracy(3), Spread(gun), 2);
            }
        }

        [Fact]
        public void BulletGunShotsAddShotsOneBatteryBarEach()
        {
            Game.FreshLevel();
            PlayerAvatar player = GameHost.LocalPlayer;
            ItemGun gun = Gun("Item Gun Handgun", player, Quaternion.Euler(0f, 180f, 0f));
            // With no perk, a full battery fires four handgun shots.
            Assert.Equal(4, ShotsPerCharge(gun));
            using (Game.Owning((SkillCatalog.BulletShots, 5)))
            {
                // The first charge with the perk takes the gun's new bars.
                ShotsPerCharge(gun);
                int bars = gun.itemBattery.batteryBars;
                Assert.True(bars > 4);
                // Once the new bar count is set, a full charge fires one shot per bar.
                Assert.Equal(bars, ShotsPerCharge(gun));
            }
        }

        [Fact]
        public void SapperCutsTheDamageOfYourOwnGrenade()
        {
            Game.FreshLevel();
            Game.MonstersLeave();
            PlayerAvatar player = GameHost.LocalPlayer;
            // The damage with no perk is measured before the skill is owned. The using declaration
            // holds Sapper until the method ends, so the `finally` below runs while it is still
            // held.
            int plain = OwnBlast(player);
            using var owned = Game.Owning((SkillCatalog.Sapper, 3));
            try
            {
                // The expected damage is rounded the same way the game rounds it. For example, 40
                // plain damage at a factor of 0.7 gives 28.
                Assert.Equal(Mathf.RoundToInt(plain * PerkRules.SapperFactor(3)), OwnBlast(player));
            }
            finally
            {
                // Health goes back to full so later tests do not start out hurt.
                player.playerHealth.health = player.playerHealth.maxHealth;
            }
        }

        [Fact]
        public void TheStunGrenadePerkStunsAMonsterLonger()
        {
            Game.FreshLevel();
            Game.MonstersLeave();
            // Each measurement spawns a new animal at its own spot, 12 m from the other, so the
            // first blast does not touch the second animal.
            float plain = AfterGrenade("Item Grenade Stun", new Vector3(6f, 0f, -6f)).StateStunned.stunTimer;
            Assert.True(plain > 0f);
            using (Game.Owning((SkillCatalog.StunGrenade, 3)))
            {
                // Rank 3 adds 1.5 seconds to the stun, checked to two decimals.
                Assert.Equal(plain + 1.5f, AfterGrenade("Item Grenade Stun", new Vector3(-6f, 0f, -6f)).StateStunned.stunTimer, 2);
            }
        }

        [Fact]
        public void TheShockwaveGrenadePerkWidensItsBlast()
        {
            Game.FreshLevel();
            Game.MonstersLeave();
            // The plain blast reaches 3 m to the side; rank 3 makes it 30% wider.
            Assert.Equal(0f, AfterGrenade("Item Grenade Shockwave", new Vector3(6f, 0f, -6f), 3.6f).StateStunned.stunTimer);
            using (Game.Owning((SkillCatalog.ShockwaveGrenade, 3)))
            {
                // 3 m times 1.3 is 3.9 m, which now reaches an animal 3.6 m to the side.
                Assert.True(AfterGrenade("Item Grenade Shockwave", new Vector3(-6f, 0f, -6f), 3.6f).StateStunned.stunTimer > 0f);
            }
        }

        [Fact]
        public void TheDuctTapedGrenadePerkRaisesItsBlastsDamage()
        {
            Game.FreshLevel();
            Game.MonstersLeave();
            using var keep = Game.KeepRun();
            RunManager.instance.levelsCompleted = 10; // monsters with more health than a blast takes
            // Damage is read as the animal's full health minus what it has left after the blast.
            int Damage(Vector3 at)
            {
                EnemyHealth health = AfterGrenade("Item Grenade Duct Taped", at).Health;
                return health.health - health.healthCurrent;
            }
            int plain = Damage(new Vector3(6f, 0f, -6f));
            Assert.True(plain > 0);
            using (Game.Owning((SkillCatalog.ClusterGrenade, 3)))
            {
                // `GrenadeDamage(plain, 3)` gives the expected damage at rank 3 from the measured
                // plain damage.
                Assert.Equal(PerkRules.GrenadeDamage(plain, 3), Damage(new Vector3(-6f, 0f, -6f)));
            }
        }

        [Fact]
        public void LightBasketStrengthensTheGripOnACart()
        {
            Game.FreshLevel();
            PlayerAvatar player = GameHost.LocalPlayer;
            PhysGrabber grabber = player.physGrabber;
            // The cart lies 1.5 m in front of the spawn, near enough to grab once the camera looks
            // at it.
            var cart = Spawn("Item Cart Medium", new Vector3(0f, 0.3f, 1.5f), Quaternion.identity).GetComponent<PhysGrabObject>();
            StubHost.RunFrame();
            LookAt(cart.transform.position);
            // Holding the left mouse button starts and keeps the grab. The `finally` releases it
            // so later tests do not start with a held object.
            StubHost.PressKey(KeyCode.Mouse0);
            try
            {
                StubHost.RunFrames(2);
                Assert.Same(cart, grabber.grabbedPhysGrabObject);
                float plain = grabber.grabStrength;
                using (Game.Owning((SkillCatalog.LightBasket, 5)))
                {
                    // One frame lets the grabber pick up the perk's new strength while still
                    // holding the cart.
                    StubHost.RunFrame();
                    Assert.Equal(plain * PerkRules.BasketLift(5), grabber.grabStrength, 4);
                }
            }
            finally
            {
                StubHost.ReleaseKey(KeyCode.Mouse0);
                StubHost.RunFrame();
            }
        }

        [Fact]
        public void ABoughtIcePistolSpendsABarAShotAndFreezesAMonsterForAWhile()
        {
            // The run starts before the purchase so that the next level places the bought pistol
            // in the truck.
            Game.Start();
            const string ice = "Item Gun Ice Pulse";
            StatsManager.instance.ItemPurchase(ice);
            try
            {
                // The bought pistol waits in the truck; an animal stands three metres ahead of its muzzle.
                Game.FreshLevel();
                ItemGun gun = Object.FindFirstObjectByType<GearGun>().GetComponent<ItemGun>();
                // The shot counts as the local player's.
                gun.physGrabObject.lastPlayerGrabbing = GameHost.LocalPlayer;
                // The animal stands 3 m along the muzzle's aim and 0.3 m lower, bringing it from
                // the muzzle's height down to the floor.
                Enemy animal = Animal(gun.gunMuzzle.position + gun.gunMuzzle.forward * 3f + Vector3.down * 0.3f);
                StubHost.RunFrame();
                Assert.True(gun.Shoot());
                StubHost.RunFrame();
                // Four shots a charge, as its donor gun has: one shot leaves three bars.
                Assert.Equal(75f, gun.itemBattery.batteryLife, 2);
                Assert.True(animal.FreezeTimer > 0f);
                // At 60 frames a second, this runs out the full freeze plus half a second more.
                // For example, a freeze of 2 seconds gives 150 frames.
                StubHost.RunFrames(Mathf.CeilToInt(ModConfig.IceFreezeSeconds.Value * 60f) + 30);
                Assert.False(animal.FreezeTimer > 0f);
            }
            finally
            {
                // Both the bought instance and the purchase count are removed so later levels do
                // not spawn the pistol.
                StatsManager.instance.ItemRemove(ice + "/1");
                StatsManager.instance.itemsPurchasedTotal.Remove(ice);
            }
        }

        [Fact]
        public void AUsedSpritzIsGoneFromTheRunAndTheNextTruck()
        {
            Game.Start();
            using var keep = Game.KeepRun();
            // `KeepRun` holds this run while the bought spritz is used up, so the next level comes
            // from the same run.
            StatsManager.instance.ItemPurchase(SpritzItems.AssetName);
            Game.FreshLevel();
            ItemGun spritz = Object.FindFirstObjectByType<SpritzDose>().GetComponent<ItemGun>();
            spritz.physGrabObject.lastPlayerGrabbing = GameHost.LocalPlayer;
            Assert.True(spritz.Shoot());
            // The 60 frames give the dose time to be used and taken off the run's items.
            StubHost.RunFrames(60);
            Assert.DoesNotContain(SpritzItems.AssetName, StatsManager.instance.item.Values);

            Game.NextLevel();
            // The next level's truck places no new dose, because the item left the run.
            Assert.Null(Object.FindFirstObjectByType<SpritzDose>());
        }

        [Fact]
        public void AStaffBoltSplitsItsDamageBetweenTwoMonstersAndShocksThem()
        {
            Game.FreshLevel();
            // Far from the spawn, where the level's monsters hunt the player.
            var at = new Vector3(-25f, 0.3f, -25f);
            ItemGun staff = Spawn("Item Gun Wizard Staff", at, Quaternion.identity).GetComponent<ItemGun>();
            StubHost.RunFrame();
            staff.physGrabObject.lastPlayerGrabbing = GameHost.LocalPlayer;
            // Both animals stand 3 m ahead of the staff, 1.5 m apart, so one bolt can reach both.
            Enemy first = Animal(at + new Vector3(0f, -0.3f, 3f)), second = Animal(at + new Vector3(1.5f, -0.3f, 3f));
            StubHost.RunFrame();
            Assert.True(staff.Shoot());
            StubHost.RunFrames(2);
            // The damage is split as 38 and 37, the first animal taking the odd point of 75.
            Assert.Equal(new[] { 38, 37 }, new[] { first.Health.health - first.Health.healthCurrent, second.Health.health - second.Health.healthCurrent });
            foreach (Enemy shocked in new[] { first, second })
                Assert.Equal(shocked.NavMeshAgent.DefaultSpeed * Shock.SlowFactor * EnemyBalance.Speed, shocked.NavMeshAgent.Agent.speed, 3);
        }

        [Fact]
        public void AFlameCartBurnsAMonsterOnlyWhileHeld()
        {
            Game.FreshLevel();
            PlayerAvatar player = GameHost.LocalPlayer;
            var at = new Vector3(-25f, 0.3f, -25f);
            GameObject cart = Spawn(FlameCartItem.AssetName, at, Quaternion.identity);
            Enemy animal = Animal(at + new Vector3(0f, -0.3f, 2.5f));
            StubHost.RunFrame();
            var toggle = cart.GetComponent<ItemToggle>();

            // Switched on without being held, the cart turns itself off within a second and deals
            // no damage.
            toggle.ToggleItem(true, player.photonView.ViewID);
            StubHost.RunFrames(60);
            Assert.False(toggle.toggleState);
            Assert.Equal(animal.Health.health, animal.Health.healthCurrent);

            LookAt(cart.transform.position);
            StubHost.PressKey(KeyCode.Mouse0);
            try
            {
                StubHost.RunFrames(2);
                toggle.ToggleItem(true, player.photonView.ViewID);
                // At 60 frames a second, these 120 frames give two seconds of flame.
                StubHost.RunFrames(120);
                // Two seconds of flame at its damage per second.
                Assert.InRange(animal.Health.health - animal.Health.healthCurrent, 2 * ModConfig.FlameDamagePerSecond.Value - 3, 2 * ModConfig.FlameDamagePerSecond.Value);
            }
            finally
            {
                StubHost.ReleaseKey(KeyCode.Mouse0);
                StubHost.RunFrame();
            }
        }

        [Fact]
        public void AGhostDroneOnHalvesABrokenValuablesLossAndKeepsItOutOfTheHaulAndOffItDoesNot()
        {
            Game.FreshLevel();
            // In the level's extraction point, counting its haul.
            ExtractionPoint point = Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None)[0];
            Vector3 at = point.transform.position + new Vector3(0f, 0.5f, 0f);
            ItemBattery ghost = SwitchedOn(IncreaseHardMod.Drones.DroneItems.GhostName, at);
            ValuableObject vase = Vase(at + new Vector3(0.5f, 0f, 0f));
            // Activating the point makes it count what is inside it, including the vase beside the
            // drone.
            point.StateSet(ExtractionPoint.State.Active);
            StubHost.RunFrames(3);
            // With the ghost drone on, the vase is left out of the haul.
            Assert.Equal(0, point.haulCurrent);
            // A 200-point break costs the guarded vase only half, 100.
            Assert.Equal(100f, Loss(vase, 200f));
            ghost.GetComponent<ItemToggle>().ToggleItem(false, GameHost.LocalPlayer.photonView.ViewID);
            StubHost.RunFrames(2);
            // Once the drone is off, the same break costs the full 200.
            Assert.Equal(200f, Loss(vase, 200f));
        }

        [Fact]
        public void ABoughtLinkPairSwitchedOnTiesItsTwoLoadsTogether()
        {
            Game.Start();
            using var keep = Game.KeepRun();
            // Buying the link's first part is expected to bring both drones of the pair into the
            // truck.
            StatsManager.instance.ItemPurchase(DroneItems.LinkAName);
            Game.FreshLevel();
            // `ToList` takes the matching drones before the loop moves them and spawns vases.
            foreach (UtilityDrone drone in UtilityDrone.All.Where(d => d.kind == DroneKind.Link).ToList())
            {
                // Each drone goes to its own spot, 2 m apart by its slot, with a vase half a metre
                // to its side as its load.
                var at = new Vector3(10f + 2f * drone.slot, 0.5f, 0f);
                drone.GetComponent<PhysGrabObject>().Teleport(at, Quaternion.identity);
                Vase(at + new Vector3(0.5f, 0f, 0f));
                drone.GetComponent<ItemToggle>().ToggleItem(true, GameHost.LocalPlayer.photonView.ViewID);
            }
            StubHost.RunFrames(10);
            // A cable line that is switched on shows that the two loads are tied together.
            Assert.Contains(Object.FindObjectsByType<LineRenderer>(FindObjectsSortMode.None), line => line.name == "Cable" && line.enabled);
        }

        [Fact]
        public void ADefenceOrbAndAGhostDroneDrainAtTheirStatedRates()
        {
            Game.FreshLevel();
            ItemBattery orb = SwitchedOn("Item Orb Defence", new Vector3(10f, 0.5f, 0f));
            ItemBattery ghost = SwitchedOn(IncreaseHardMod.Drones.DroneItems.GhostName, new Vector3(-10f, 0.5f, 0f));
            StubHost.RunFrames(3);
            float orbCharge = orb.batteryLife, ghostCharge = ghost.batteryLife;
            // Six hundred frames of 0.1 s each make one minute.
            StubHost.RunFrames(600, 0.1f);
            // Per minute: the orb's idle drain as set, and a third of the ghost's three minutes.
            Assert.Equal(Mathf.Min(10f, ModConfig.DefenceIdleDrainPerMinute.Value), orbCharge - orb.batteryLife, 1);
            // A full charge that lasts three minutes loses a third of 100, about 33.3, each
            // minute, checked to one decimal.
            Assert.Equal(100f / 3f, ghostCharge - ghost.batteryLife, 1);
        }

        // The player's eyes turned on a point from a step away, as the game's camera looks.
        internal static void LookAt(Vector3 point)
        {
            // Moving the main camera moves the point the grabber aims from.
            Transform eye = Camera.main.transform;
            // The eye sits 1 m above the point and 1.5 m behind it.
            eye.position = point + new Vector3(0f, 1f, -1.5f);
            eye.LookAt(point);
        }

        // The host's item of that name, spawned as the game spawns items.
        private static GameObject Spawn(string name, Vector3 at, Quaternion rotation) =>
            PhotonNetwork.InstantiateRoomObject(StatsManager.instance.itemDictionary[name].prefab.ResourcePath, at, rotation);

        // The example's animal, by default three metres ahead of the guns.
        private static Enemy Animal(Vector3? at = null) =>
            REPOLib.Modules.Enemies.SpawnEnemy(EnemyDirector.instance.enemiesDifficulty1[0],
                at ?? new Vector3(3f, 0f, 3f), Quaternion.identity, false)[0].GetComponentInChildren<Enemy>();

        // A gun last grabbed by the holder, lying at the animal's side of the spawn.
        private static ItemGun Gun(string name, PlayerAvatar holder, Quaternion facing)
        {
            // Spawned at (3, 0.3, 0), a gun facing along +z points straight at the default animal
            // 3 m away.
            var gun = Spawn(name, new Vector3(3f, 0.3f, 0f), facing).GetComponent<ItemGun>();
            // One frame lets the spawned gun's components start before it is used.
            StubHost.RunFrame();
            // The holder is set as the last player to grab the gun, so that player's skills and
            // kills apply to its shots.
            gun.physGrabObject.lastPlayerGrabbing = holder;
            return gun;
        }

        /// <summary>
        /// Spawns the named item, lets it start for a frame, switches it on as the local player and
        /// returns its battery.
        /// </summary>
        private static ItemBattery SwitchedOn(string name, Vector3 at)
        {
            var item = Spawn(name, at, Quaternion.identity);
            StubHost.RunFrame();
            item.GetComponent<ItemToggle>().ToggleItem(true, GameHost.LocalPlayer.photonView.ViewID);
            return item.GetComponent<ItemBattery>();
        }

        // Fires one shot, from the same roll each time, and answers the damage its bullet dealt.
        private static int Hit(ItemGun gun, Enemy enemy)
        {
            int health = enemy.Health.healthCurrent;
            // A full battery and a cleared cooldown let the gun fire whatever shots came before.
            gun.itemBattery.batteryLife = 100f;
            gun.shootCooldownTimer = 0f;
            // A fixed seed makes every call fire the same roll, so any change in damage comes only
            // from perks.
            Random.InitState(7);
            Assert.True(gun.Shoot());
            // Fifteen frames give the bullet time to land and its damage to apply.
            StubHost.RunFrames(15);
            return health - enemy.Health.healthCurrent;
        }

        // The angle off the muzzle's aim of one shot, from the same roll each time.
        private static float Spread(ItemGun gun)
        {
            gun.shootCooldownTimer = 0f;
            gun.itemBattery.batteryLife = 100f;
            Random.InitState(7);
            Assert.True(gun.Shoot());
            // The bullet is read right after the shot, before the frames that follow are run.
            var bullet = Object.FindObjectsByType<ItemGunBullet>(FindObjectsSortMode.None)[0];
            float angle = Vector3.Angle(bullet.hitPosition - gun.gunMuzzle.position, gun.gunMuzzle.forward);
            StubHost.RunFrames(15);
            return angle;
        }

        // The shots a full battery fires.
        private static int ShotsPerCharge(ItemGun gun)
        {
            gun.itemBattery.batteryLife = 100f;
            StubHost.RunFrame();
            int shots = 0;
            // The cooldown is cleared before each shot so only the battery stops the loop. The cap
            // of 40 ends it if the gun never fails to shoot.
            for (gun.shootCooldownTimer = 0f; shots < 40 && gun.Shoot(); gun.shootCooldownTimer = 0f)
            {
                shots++;
                StubHost.RunFrame();
            }
            return shots;
        }

        // The damage the player takes from a grenade they armed at their feet, in the frame it
        // goes off (a monster may hit them while it ticks).
        private static int OwnBlast(PlayerAvatar player)
        {
            player.playerHealth.health = player.playerHealth.maxHealth;
            var grenade = Spawn("Item Grenade Explosive", player.transform.position + new Vector3(0.4f, 0.2f, 0f), Quaternion.identity);
            StubHost.RunFrame();
            grenade.GetComponent<ItemToggle>().ToggleItem(true, player.photonView.ViewID);
            int health = player.playerHealth.health;
            // Each frame, the health just before that frame is recorded. The loop stops when Unity
            // destroys the grenade, or after 240 frames.
            for (int i = 0; i < 240 && grenade != null; i++)
            {
                health = player.playerHealth.health;
                StubHost.RunFrame();
            }
            // Only the last frame's drop is returned. For example, if health is 100 before the
            // blast frame and 70 after it, the result is 30, even if a monster hit earlier.
            return health - player.playerHealth.health;
        }

        // The stun a new animal at that spot takes from a stun grenade the local player armed there
        // and set off.
        // The level's animal at the spot, a moment after the local player's grenade of that name went
        // off the given distance beside it.
        private static Enemy AfterGrenade(string name, Vector3 at, float beside = 0f)
        {
            Enemy animal = Animal(at);
            var grenade = Spawn(name, at + new Vector3(beside, 0.2f, 0f), Quaternion.identity);
            StubHost.RunFrame();
            // Arming the grenade as the local player makes that player its owner before it goes
            // off.
            grenade.GetComponent<ItemToggle>().ToggleItem(true, GameHost.LocalPlayer.photonView.ViewID);
            StubHost.RunFrame();
            // Setting it off directly skips waiting for its fuse.
            grenade.GetComponent<ItemGrenade>().Detonate();
            StubHost.RunFrames(5);
            return animal;
        }

        // The value a valuable loses when it breaks losing the given amount.
        private static float Loss(ValuableObject valuable, float lost)
        {
            float value = valuable.dollarValueCurrent;
            // The valuable breaks at its own position, with the given loss passed to its impact
            // detector.
            valuable.GetComponent<PhysGrabObjectImpactDetector>().Break(lost, valuable.transform.position, 1, true);
            // The result is the drop in current value, which is 0 when the whole loss is absorbed.
            return value - valuable.dollarValueCurrent;
        }

        // The level's vase, as the game spawns valuables.
        private static ValuableObject Vase(Vector3 at) =>
            PhotonNetwork.InstantiateRoomObject(RunManager.instance.levelCurrent.ValuablePresets[0].small[0].ResourcePath, at, Quaternion.identity)
                .GetComponent<ValuableObject>();
    }
}
