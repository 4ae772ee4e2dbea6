// Stand-in for the game's own vanilla items: the Item assets of its item list and their networked prefabs.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace IncreaseHardMod.Example
{
    /// <summary>
    /// The game's items that the plug-in builds on, as the game ships them: each prefab kept
    /// inactive, registered in Photon's prefab pool, and its Item listed in the item dictionary.
    /// </summary>
    public static class GameContent
    {
        /// <summary>
        /// Parent of every item, valuable and effect prefab built here. MakeItems creates it, so
        /// MakeItems must run before MakeValuables or MakeSouls, which parent their objects to it
        /// too.
        /// </summary>
        private static GameObject _holder;
        /// <summary>
        /// Holds the StatsManager's own dictionary by reference, so each item that NewItem adds
        /// lands directly in the manager's table. A repeated asset name replaces the earlier entry.
        /// </summary>
        private static Dictionary<string, Item> _items;

        /// <summary>Puts the game's items into StatsManager's item dictionary, before the managers wake.</summary>
        public static void MakeItems(StatsManager stats)
        {
            _items = stats.itemDictionary;
            // Kept inactive for the whole program and carried across scene loads by
            // DontDestroyOnLoad, so the prefabs under it never wake; copies instantiated from them
            // have no inactive parent and do wake.
            _holder = new GameObject("Game Items");
            _holder.SetActive(false);
            Object.DontDestroyOnLoad(_holder);

            // One bullet prefab is shared by the handgun, revolver, shockwave gun and the C.A.R.T.
            // Cannon. The tranquilizer gets its own, because its hurt collider settings differ.
            GameObject bullet = Bullet();
            // The spread is set after Gun returns, on the ItemGun that Gun added, so only the
            // handgun gets 5 and the other guns keep the component's default.
            Gun("Item Gun Handgun", "Handgun", 6000f, bullet).GetComponent<ItemGun>().gunRandomSpread = 5f;
            Gun("Item Gun Tranq", "Tranq Gun", 5000f, TranqBullet()).AddComponent<ItemGunTranq>();
            Gun("Item Gun Revolver", "Revolver", 4500f, bullet).AddComponent<ItemGunRevolver>();
            Gun("Item Gun Shockwave", "Shockwave Gun", 9000f, bullet);
            Orb();
            Drone();
            // The stun grenade's blast is Blast with stun 5 and push 0: enemies in range are held
            // for five seconds and nothing is shoved.
            Grenade("Item Grenade Stun", "Stun Grenade", 1000f).AddComponent<ItemGrenadeStun>().stunExplosion = Blast("Stun Explosion", 5f, 0f);
            GameObject explosive = Grenade("Item Grenade Explosive", "Grenade", 1500f);
            // Each explosive grenade gets a newly created ExplosionPreset of its own, not a shared
            // asset.
            explosive.AddComponent<ParticleScriptExplosion>().explosionPreset = ScriptableObject.CreateInstance<ExplosionPreset>();
            explosive.AddComponent<ItemGrenadeExplosive>();
            // The shockwave blast turns the stun grenade's numbers around: a stun of only 1
            // second, but a force of 10 on enemies and physics objects.
            Grenade("Item Grenade Shockwave", "Shockwave Grenade", 1500f).AddComponent<ItemGrenadeShockwave>().shockwavePrefab = Blast("Shockwave", 1f, 10f);
            GameObject taped = Grenade("Item Grenade Duct Taped", "Duct Taped Grenade", 2500f);
            taped.AddComponent<ParticleScriptExplosion>().explosionPreset = ScriptableObject.CreateInstance<ExplosionPreset>();
            taped.AddComponent<ItemGrenadeDuctTaped>();
            Sword();
            // The two carts differ only in price, width and depth. Both are 0.51 high, so both
            // floors sit at the same height (see Cart).
            Cart("Item Cart Medium", "C.A.R.T.", 3000f, new Vector3(1f, 0.51f, 1.2f));
            Cart("Item Cart Small", "Small C.A.R.T.", 2000f, new Vector3(0.6f, 0.51f, 0.7f));
            // The cannon reuses the guns' bullet, which is why Bullet is built before any gun or
            // cannon.
            Cannon(bullet);
            Hauler();
            HealthUpgrade();
            HealthPack();
            PowerCrystal();
        }

        /// <summary>The prefab root with its Item, under the holder so no Awake runs on it.</summary>
        private static GameObject NewItem(string assetName, string display, SemiFunc.itemType type,
            SemiFunc.itemVolume volume, float price)
        {
            // Parented without keeping world position, so the prefab sits at the holder's origin.
            // Because it is under the inactive holder, none of the components added below runs
            // Awake here.
            var go = new GameObject(assetName);
            go.transform.SetParent(_holder.transform, false);
            // The PhotonView lets PhotonNetwork spawn copies by path. The Rigidbody,
            // PhysGrabObject and RoomVolumeCheck are the physics pieces every item gets, whatever
            // its type.
            go.AddComponent<PhotonView>();
            go.AddComponent<Rigidbody>();
            go.AddComponent<PhysGrabObject>();
            go.AddComponent<RoomVolumeCheck>();

            // The price is the bottom of the value range and the top is a quarter above it: the
            // 6000 handgun ranges from 6000 to 7500, and the 1000 power crystal from 1000 to 1250.
            var value = ScriptableObject.CreateInstance<Value>();
            value.name = "Value " + display;
            value.valueMin = price;
            value.valueMax = price * 1.25f;
            // The Item asset is named after the prefab, matching both the dictionary key and the
            // resource path below.
            var item = ScriptableObject.CreateInstance<Item>();
            item.name = assetName;
            item.itemName = display;
            item.itemType = type;
            item.itemVolume = volume;
            item.value = value;
            // PUN's DefaultPool looks in ResourceCache before falling back to Resources.Load.
            // Caching the prefab under "Items/" plus the asset name therefore lets a spawn by that
            // path find this in-memory object.
            string path = "Items/" + assetName;
            ((DefaultPool)PhotonNetwork.PrefabPool).ResourceCache[path] = go;
            // The PrefabRef carries the same name, path and object, so code holding only the Item
            // can spawn it through the cached path.
            item.prefab = new PrefabRef { PrefabName = assetName, ResourcePath = path, Prefab = go };
            // ItemAttributes links the prefab back to its Item. The Item reaches the prefab
            // through its PrefabRef, and the prefab reaches the Item through this component.
            go.AddComponent<ItemAttributes>().item = item;
            _items[assetName] = item;
            return go;
        }

        /// <summary>A box part: a grab collider when solid, otherwise mesh only.</summary>
        private static Transform Part(Transform parent, string name, Vector3 at, Vector3 size, bool solid)
        {
            // CreatePrimitive gives a unit cube with a MeshFilter, MeshRenderer and BoxCollider,
            // so the local scale alone sets the part's size in its parent's space.
            var part = GameObject.CreatePrimitive(PrimitiveType.Cube);
            part.name = name;
            part.transform.SetParent(parent, false);
            part.transform.localPosition = at;
            part.transform.localScale = size;
            // Solid parts keep the cube's BoxCollider and mark it for grabbing with
            // PhysGrabObjectCollider. Visual parts lose the collider at once through
            // DestroyImmediate, whereas Destroy would only remove it at the end of the frame.
            if (solid) part.AddComponent<PhysGrabObjectCollider>();
            else Object.DestroyImmediate(part.GetComponent<Collider>());
            return part.transform;
        }

        /// <summary>
        /// Adds an ItemBattery with the given number of bars and builds its display child. The
        /// display's height is read from the battery's own upOffset, after the component exists.
        /// Guns get 4 bars, the sword 5, and the orb, drone and cannon 6.
        /// </summary>
        private static ItemBattery Battery(GameObject go, int bars)
        {
            var battery = go.AddComponent<ItemBattery>();
            battery.batteryBars = bars;
            var display = new GameObject("Battery");
            display.transform.SetParent(go.transform, false);
            display.transform.localPosition = Vector3.up * battery.upOffset;
            battery.batteryVisualLogic = display.AddComponent<BatteryVisualLogic>();
            battery.batteryTransform = display.transform;
            return battery;
        }

        /// <summary>The guns' bullet: its hurt collider is switched on where it hits.</summary>
        private static GameObject Bullet()
        {
            // The bullet has no PhotonView or Item. It goes under the holder so that it stays
            // inactive and survives scene loads.
            var go = new GameObject("Gun Bullet");
            go.transform.SetParent(_holder.transform, false);
            var hurt = new GameObject("Hurt Collider");
            hurt.transform.SetParent(go.transform, false);
            // Starts inactive, so the trigger sphere hurts nothing until it is switched on.
            hurt.SetActive(false);
            hurt.AddComponent<SphereCollider>().isTrigger = true;
            go.AddComponent<ItemGunBullet>().hurtCollider = hurt.AddComponent<HurtCollider>();
            return go;
        }

        /// <summary>The tranquilizer's dart: a bullet whose hit stuns players and enemies.</summary>
        private static GameObject TranqBullet()
        {
            // Starts from a new plain bullet, so this dart has its own hurt collider and the
            // shared bullet's settings stay untouched.
            GameObject go = Bullet();
            go.name = "Gun Bullet Tranq";
            HurtCollider hurt = go.GetComponent<ItemGunBullet>().hurtCollider;
            // Five seconds each for the player stun time, the player tumble time and the enemy
            // stun time, set on this dart's collider only.
            hurt.playerStunTime = hurt.playerTumbleTime = 5f;
            hurt.enemyStun = true;
            hurt.enemyStunTime = 5f;
            return go;
        }

        /// <summary>
        /// Builds every gun the same way: a toggled, equippable medium item with a 4-bar battery, a
        /// visual body, two grab colliders and a muzzle. It returns the root so the caller can add
        /// the gun-specific component.
        /// </summary>
        private static GameObject Gun(string assetName, string display, float price, GameObject bullet)
        {
            var go = NewItem(assetName, display, SemiFunc.itemType.gun, SemiFunc.itemVolume.medium, price);
            go.AddComponent<ItemToggle>();
            go.AddComponent<ItemEquippable>();
            Battery(go, 4);
            Part(go.transform, "Mesh", Vector3.zero, new Vector3(0.05f, 0.12f, 0.3f), false);
            var colliders = new GameObject("Colliders").transform;
            colliders.SetParent(go.transform, false);
            // The barrel collider is centred 0.05 forward and is 0.3 long, so it spans z -0.1 to
            // 0.2. The grip below it spans z -0.09 to -0.03.
            Part(colliders, "Semi Box Collider", new Vector3(0f, 0.03f, 0.05f), new Vector3(0.05f, 0.06f, 0.3f), true);
            Part(colliders, "Semi Box Collider (1)", new Vector3(0f, -0.05f, -0.06f), new Vector3(0.04f, 0.12f, 0.06f), true);
            var muzzle = new GameObject("Muzzle").transform;
            muzzle.SetParent(go.transform, false);
            // The muzzle sits at z 0.22, 0.02 past the barrel collider's front face at 0.2, and
            // level with the barrel's centre at y 0.03.
            muzzle.localPosition = new Vector3(0f, 0.03f, 0.22f);
            // ItemGun is added last, once the muzzle and the bullet exist, and both references are
            // set on it right away.
            var gun = go.AddComponent<ItemGun>();
            gun.gunMuzzle = muzzle;
            gun.bulletPrefab = bullet;
            return go;
        }

        /// <summary>
        /// The orb and the drone share one shape: a small, toggled, equippable item with a 6-bar
        /// battery and a single solid part.
        /// </summary>
        private static void Orb()
        {
            var go = NewItem("Item Orb Indestructible", "Indestructible Orb", SemiFunc.itemType.orb, SemiFunc.itemVolume.small, 4000f);
            go.AddComponent<ItemToggle>();
            go.AddComponent<ItemEquippable>();
            Battery(go, 6);
            Part(go.transform, "Item Orb Mesh", Vector3.zero, Vector3.one * 0.2f, true);
            go.AddComponent<ItemOrb>();
        }

        private static void Drone()
        {
            var go = NewItem("Item Drone Indestructible", "Indestructible Drone", SemiFunc.itemType.drone, SemiFunc.itemVolume.small, 5000f);
            go.AddComponent<ItemToggle>();
            go.AddComponent<ItemEquippable>();
            Battery(go, 6);
            Part(go.transform, "Drone", Vector3.zero, new Vector3(0.25f, 0.1f, 0.25f), true);
            go.AddComponent<ItemDrone>();
        }

        /// <summary>
        /// Grenades have no battery. The caller adds the grenade-specific component to the returned
        /// root.
        /// </summary>
        private static GameObject Grenade(string assetName, string display, float price)
        {
            var go = NewItem(assetName, display, SemiFunc.itemType.grenade, SemiFunc.itemVolume.small, price);
            go.AddComponent<ItemToggle>();
            go.AddComponent<ItemEquippable>();
            Part(go.transform, "Mesh", Vector3.zero, Vector3.one * 0.12f, true);
            go.AddComponent<ItemGrenade>();
            return go;
        }

        /// <summary>
        /// A utility grenade's blast: its effect, gone a moment later, and a hurt collider of its own
        /// that stuns enemies and pushes what it hits, hurting nobody.
        /// </summary>
        private static GameObject Blast(string name, float stun, float push)
        {
            // The ParticlePrefabExplosion is added before the hurt collider child. The caller
            // stores the returned object as its grenade's blast prefab.
            var go = new GameObject(name);
            go.transform.SetParent(_holder.transform, false);
            go.AddComponent<ParticlePrefabExplosion>();
            HurtCollider hurt = ExplosionHurt(go);
            // A SphereCollider's default radius is 0.5, so scaling the child by 6 gives a trigger
            // about 3 units in radius.
            hurt.transform.localScale = Vector3.one * 6f;
            // Zero damage and no break impact leave only the stun time and the push force, both
            // passed in by the caller.
            hurt.playerDamage = hurt.enemyDamage = 0;
            hurt.physImpact = HurtCollider.BreakImpact.None;
            hurt.enemyStun = true;
            hurt.enemyStunTime = stun;
            hurt.enemyHitForce = hurt.physHitForce = push;
            return go;
        }

        /// <summary>The sword: healthy and broken meshes, a grip, its swing hit box and swing point.</summary>
        private static void Sword()
        {
            // A large melee item. Unlike the guns it has no ItemToggle, and its battery has 5
            // bars.
            var go = NewItem("Item Melee Sword", "Sword", SemiFunc.itemType.melee, SemiFunc.itemVolume.large, 4000f);
            go.AddComponent<ItemEquippable>();
            Battery(go, 5);
            // The healthy blade is 1 long and centred 0.1 up. The broken blade is 0.4 long,
            // centred 0.2 down, and starts inactive, so only the healthy blade shows at first.
            Part(go.transform, "Mesh Healthy", new Vector3(0f, 0.1f, 0f), new Vector3(0.06f, 1f, 0.02f), false);
            Part(go.transform, "Mesh Broken", new Vector3(0f, -0.2f, 0f), new Vector3(0.06f, 0.4f, 0.02f), false).gameObject.SetActive(false);
            // The grab collider matches the healthy blade in position and length but is 0.03 thick
            // instead of 0.02.
            Part(go.transform, "Semi Box Collider", new Vector3(0f, 0.1f, 0f), new Vector3(0.06f, 1f, 0.03f), true);
            var hurt = new GameObject("Hurt Collider");
            hurt.transform.SetParent(go.transform, false);
            // Starts off, like the bullet's, so the blade's trigger box hurts nothing until it is
            // switched on.
            hurt.SetActive(false);
            var box = hurt.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(0.2f, 1f, 0.2f);
            var swing = new GameObject("Swing Point").transform;
            swing.SetParent(go.transform, false);
            // The swing point is at y 0.5, at the top end of the 1-long hurt box centred on the
            // root.
            swing.localPosition = new Vector3(0f, 0.5f, 0f);
            go.AddComponent<ItemMelee>().hurtCollider = hurt.AddComponent<HurtCollider>();
        }

        /// <summary>A C.A.R.T.: body mesh, floor and walls from floor (y -0.255) to rim, the load box (tagged Cart) and the handle.</summary>
        private static void Cart(string assetName, string display, float price, Vector3 size)
        {
            // Both carts are large_plus items with a Rigidbody mass of 8, which no other item here
            // gets.
            var go = NewItem(assetName, display, SemiFunc.itemType.cart, SemiFunc.itemVolume.large_plus, price);
            go.GetComponent<Rigidbody>().mass = 8f;
            // Half sizes put the walls on the box faces: for the medium cart (1, 0.51, 1.2), x is
            // 0.5 and z is 0.6.
            float x = size.x / 2f, z = size.z / 2f;
            Part(go.transform, "Cart Mesh", Vector3.zero, size, false);
            // The floor is 0.02 thick and centred at y -0.245, so it spans -0.255 to -0.235. Its
            // bottom matches half of the 0.51 height both carts use.
            Part(go.transform, "Cart Floor Collider", new Vector3(0f, -0.245f, 0f), new Vector3(size.x, 0.02f, size.z), true);
            Part(go.transform, "Cart Wall Collider", new Vector3(-x, 0f, 0f), new Vector3(0.04f, size.y, size.z), true);
            Part(go.transform, "Cart Wall Collider", new Vector3(x, 0f, 0f), new Vector3(0.04f, size.y, size.z), true);
            Part(go.transform, "Cart Wall Collider", new Vector3(0f, 0f, -z), new Vector3(size.x, size.y, 0.04f), true);
            Part(go.transform, "Cart Wall Collider", new Vector3(0f, 0f, z), new Vector3(size.x, size.y, 0.04f), true);
            // This trigger box fills the whole cart volume and is the only part tagged Cart.
            var load = new GameObject("In Cart") { tag = "Cart" };
            load.transform.SetParent(go.transform, false);
            var inside = load.AddComponent<BoxCollider>();
            inside.isTrigger = true;
            inside.size = size;
            // The handle spans the cart's full width, 0.4 up and 0.1 behind the back wall: z -0.7
            // for the medium cart and -0.45 for the small one. It joins PhysGrabCart's grabMesh
            // list as soon as that component exists.
            var handle = Part(go.transform, "Cart Handle", new Vector3(0f, 0.4f, -z - 0.1f), new Vector3(size.x, 0.04f, 0.04f), true);
            go.AddComponent<PhysGrabCart>().grabMesh.Add(handle);
        }

        /// <summary>The C.A.R.T. Cannon: a toggled battery item with its barrel and bullet.</summary>
        private static void Cannon(GameObject bullet)
        {
            // A large item, not large_plus like the carts it shares a name with. It is toggled,
            // has 6 battery bars and has no ItemEquippable.
            var go = NewItem("Item Cart Cannon", "C.A.R.T. Cannon", SemiFunc.itemType.cart_cannon, SemiFunc.itemVolume.large, 8000f);
            go.AddComponent<ItemToggle>();
            Battery(go, 6);
            Part(go.transform, "Mesh", new Vector3(0f, 0.2f, 0f), new Vector3(0.6f, 0.4f, 1f), false);
            Part(go.transform, "Semi Box Collider", new Vector3(0f, 0.2f, 0f), new Vector3(0.6f, 0.4f, 1f), true);
            var muzzle = new GameObject("Muzzle").transform;
            muzzle.SetParent(go.transform, false);
            // The muzzle sits at y 0.5 and z 0.6, just above and ahead of the body, which spans y
            // 0 to 0.4 and z -0.5 to 0.5.
            muzzle.localPosition = new Vector3(0f, 0.5f, 0.6f);
            var cannon = go.AddComponent<ItemCartCannon>();
            cannon.muzzle = muzzle;
            cannon.bulletPrefab = bullet;
        }

        /// <summary>The Hauler: a vehicle carrying a valuable box with its box checker.</summary>
        private static void Hauler()
        {
            // The most expensive item here at 10000. It is of tool type, with no battery or
            // toggle.
            var go = NewItem("Item Vehicle Semiscooter", "Hauler", SemiFunc.itemType.tool, SemiFunc.itemVolume.large_plus, 10000f);
            Part(go.transform, "Mesh", new Vector3(0f, 0.3f, 0f), new Vector3(0.8f, 0.4f, 1.4f), true);
            var boxGo = new GameObject("Item Valuable Box");
            boxGo.transform.SetParent(go.transform, false);
            boxGo.transform.localPosition = new Vector3(0f, 0.7f, -0.3f);
            // The box has its own PhotonView, separate from the vehicle's.
            boxGo.AddComponent<PhotonView>();
            Part(boxGo.transform, "Item Valuable Box Mesh", Vector3.zero, new Vector3(0.7f, 0.4f, 0.7f), true);
            var checker = new GameObject("Box Checker");
            checker.transform.SetParent(boxGo.transform, false);
            var box = boxGo.AddComponent<ItemValuableBox>();
            box.boxChecker = checker.AddComponent<ValuableBoxChecker>();
            // Half extents of 0.33, 0.2 and 0.33 give a checked box of 0.66 by 0.4 by 0.66, just
            // inside the 0.7 by 0.4 by 0.7 box mesh.
            box.boxChecker.halfExtents = new Vector3(0.33f, 0.2f, 0.33f);
            go.AddComponent<ItemVehicle>().valuableBox = box;
        }

        /// <summary>The player health upgrade, its card painted with the game's upgrade art.</summary>
        private static void HealthUpgrade()
        {
            // The upgrade volume type matches the upgrade slots on the shop's shelf that GameHost
            // builds.
            var go = NewItem("Item Upgrade Player Health", "Health Upgrade", SemiFunc.itemType.player_upgrade, SemiFunc.itemVolume.upgrade, 2000f);
            go.AddComponent<ItemToggle>();
            var card = Part(go.transform, "Mesh", Vector3.zero, new Vector3(0.3f, 0.3f, 0.05f), true);
            // The texture goes on the material that the card's renderer shares. It is 4 by 4 and
            // carries the name of the game's health upgrade albedo.
            card.GetComponent<MeshRenderer>().sharedMaterial.SetTexture("_MainTex", new Texture2D(4, 4) { name = "Upgrade_Health_Albedo" });
            go.AddComponent<ItemUpgrade>().isPlayerUpgrade = true;
        }

        /// <summary>A small health pack: switched on, it heals its user once.</summary>
        private static void HealthPack()
        {
            // The healthPack volume type matches the shop's healthPack slots.
            var go = NewItem("Item Health Pack Small", "Small Health Pack", SemiFunc.itemType.healthPack, SemiFunc.itemVolume.healthPack, 2000f);
            go.AddComponent<ItemToggle>();
            Part(go.transform, "Mesh", Vector3.zero, new Vector3(0.25f, 0.15f, 0.15f), true);
            go.AddComponent<ItemHealthPack>();
        }

        /// <summary>A power crystal, the charging station's charge.</summary>
        private static void PowerCrystal()
        {
            // At 1000 this is the cheapest item. It has one solid mesh and no component beyond
            // those NewItem adds.
            var go = NewItem("Item Power Crystal", "Power Crystal", SemiFunc.itemType.power_crystal, SemiFunc.itemVolume.small, 1000f);
            Part(go.transform, "Mesh", Vector3.zero, new Vector3(0.1f, 0.25f, 0.1f), true);
        }

        /// <summary>
        /// The game's valuables and effect prefabs that the plug-in builds on: a plain vase and the
        /// gumball in every run level's valuable preset, the cosmetic boxes, the arctic flamethrower
        /// valuable and the explosion effect that the game loads from its resources.
        /// </summary>
        public static void MakeValuables(IEnumerable<Level> levels)
        {
            // Relies on the holder that MakeItems creates. Valuables range from their price to 1.5
            // times it, so the vase's 800 gives 800 to 1200.
            var vase = NewValuable("Valuable Vase Small", ValuableVolume.Type.Small, 800f);
            vase.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.4f, 0.3f);
            // Registered in Photon's cache by hand here, since NewValuable leaves registration to
            // its callers.
            const string path = "Valuables/02 Small/Valuable Vase Small";
            ((DefaultPool)PhotonNetwork.PrefabPool).ResourceCache[path] = vase;
            // One preset, holding the vase and the gumball, is added to the ValuablePresets list
            // of every level passed in.
            var preset = ScriptableObject.CreateInstance<LevelValuables>();
            preset.name = "Valuables - Generic";
            preset.small.Add(new PrefabRef { PrefabName = vase.name, ResourcePath = path, Prefab = vase });
            preset.small.Add(Gumball());
            foreach (Level level in levels)
                level.ValuablePresets.Add(preset);
            // The cosmetic boxes are built here, so CosmeticSetups is filled before a level scene
            // reads it.
            CosmeticWorldObjects();

            // The flames child's Fire particles go into SemiZuperFlames' pukeParticles list. The
            // prefab is registered through StubHost.RegisterResource rather than through Photon's
            // cache.
            var flamethrower = NewValuable("Valuable Arctic Flamethrower", ValuableVolume.Type.Big, 5000f);
            flamethrower.AddComponent<BoxCollider>().size = new Vector3(0.4f, 0.4f, 1f);
            var jet = new GameObject("Flames");
            jet.transform.SetParent(flamethrower.transform, false);
            var flames = jet.AddComponent<SemiZuperFlames>();
            flames.pukeParticles.Add(Particles(jet, "Fire"));
            StubHost.RegisterResource("Valuables/04 Big/Valuable Arctic Flamethrower", flamethrower);

            // The explosion effect gets fire and smoke particle children and a hurt collider
            // child, and is registered through StubHost under its Effects path.
            var explosion = new GameObject("Part Prefab Explosion");
            explosion.transform.SetParent(_holder.transform, false);
            var effect = explosion.AddComponent<ParticlePrefabExplosion>();
            effect.particleFire = Particles(explosion, "Particle Fire");
            effect.particleSmoke = Particles(explosion, "Particle Smoke");
            effect.HurtCollider = ExplosionHurt(explosion);
            StubHost.RegisterResource("Effects/Part Prefab Explosion", explosion);
        }

        /// <summary>
        /// The souls that killed enemies drop, by the enemy's difficulty, as the game's asset
        /// manager holds them: valuables marked with EnemyValuable.
        /// </summary>
        public static void MakeSouls(AssetManager assets)
        {
            // One explosion prefab is shared by all three souls.
            GameObject explosion = SoulExplosion();
            // Each soul is one volume size up from its name: small is Tiny, medium is Small and
            // big is Medium. Their bases are 1000, 2500 and 5000; with NewValuable's 1.5 factor,
            // the big soul ranges from 5000 to 7500.
            assets.enemyValuableSmall = Soul("Enemy Valuable - Small", ValuableVolume.Type.Tiny, 1000f, explosion);
            assets.enemyValuableMedium = Soul("Enemy Valuable - Medium", ValuableVolume.Type.Small, 2500f, explosion);
            assets.enemyValuableBig = Soul("Enemy Valuable - Big", ValuableVolume.Type.Medium, 5000f, explosion);
        }

        private static GameObject Soul(string name, ValuableVolume.Type volume, float price, GameObject explosion)
        {
            var go = NewValuable(name, volume, price);
            // A 0.2-radius sphere is the soul's only collider, and EnemyValuable keeps the shared
            // explosion to use.
            go.AddComponent<SphereCollider>().radius = 0.2f;
            go.AddComponent<EnemyValuable>().explosionPrefab = explosion;
            return go;
        }

        /// <summary>The blast a broken soul leaves: its explosion and the explosion's hurt collider.</summary>
        private static GameObject SoulExplosion()
        {
            var go = new GameObject("Enemy Valuable Explosion");
            go.transform.SetParent(_holder.transform, false);
            go.AddComponent<EnemyValuableExplosion>();
            var effect = go.AddComponent<ParticlePrefabExplosion>();
            // The explosion is size 2 and deals 10 damage to players and 20 to enemies.
            effect.explosionSize = 2f;
            effect.explosionDamage = 10;
            effect.explosionDamageEnemy = 20;
            effect.HurtCollider = ExplosionHurt(go);
            return go;
        }

        /// <summary>An explosion's hurt collider: a trigger sphere on a child of the effect.</summary>
        private static HurtCollider ExplosionHurt(GameObject explosion)
        {
            // The trigger sphere keeps its default radius and scale, whereas Blast scales the same
            // kind of child by 6.
            var hurt = new GameObject("Hurt Collider");
            hurt.transform.SetParent(explosion.transform, false);
            hurt.AddComponent<SphereCollider>().isTrigger = true;
            return hurt.AddComponent<HurtCollider>();
        }

        /// <summary>
        /// The gumball, a trap valuable: a hypnosis line prefab it makes one of per player, under
        /// its own holder, and a hurt collider that hurts the players who touch it.
        /// </summary>
        private static PrefabRef Gumball()
        {
            // The body box is 0.3 by 0.4 by 0.3, the same as the vase's.
            var gumball = NewValuable("Valuable Gumball", ValuableVolume.Type.Small, 1000f);
            gumball.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.4f, 0.3f);
            var hurt = new GameObject("Hurt Collider");
            hurt.transform.SetParent(gumball.transform, false);
            var touch = hurt.AddComponent<BoxCollider>();
            touch.isTrigger = true;
            // The trigger reaches 0.1 past the body on every side: 0.5 by 0.6 by 0.5 around the
            // 0.3 by 0.4 by 0.3 body.
            touch.size = new Vector3(0.5f, 0.6f, 0.5f);
            var harm = hurt.AddComponent<HurtCollider>();
            // With enemy and physics logic off, this collider acts on players only.
            harm.enemyLogic = harm.physLogic = false;
            var line = new GameObject("Hypnosis Line");
            // The line prefab sits under the inactive holder, so it never wakes. The gumball's own
            // "Hypnosis Lines" child is the parent given to GumballValuable for the lines it
            // makes.
            line.transform.SetParent(_holder.transform, false);
            line.AddComponent<EyeLines>();
            var lines = new GameObject("Hypnosis Lines");
            lines.transform.SetParent(gumball.transform, false);
            var trap = gumball.AddComponent<GumballValuable>();
            trap.hypnosisLine = line;
            trap.HypnosisLinesParenTransform = lines.transform;
            const string path = "Valuables/02 Small/Valuable Gumball";
            ((DefaultPool)PhotonNetwork.PrefabPool).ResourceCache[path] = gumball;
            // Returned instead of added, so MakeValuables puts it into the preset's small list
            // after the vase.
            return new PrefabRef { PrefabName = gumball.name, ResourcePath = path, Prefab = gumball };
        }

        /// <summary>The cosmetic boxes (gacha cubes) a level's valuable director spawns, one per rarity.</summary>
        public static List<ValuableDirector.CosmeticWorldObjectSetup> CosmeticSetups { get; } = new List<ValuableDirector.CosmeticWorldObjectSetup>();

        private static void CosmeticWorldObjects()
        {
            // Enum.GetValues yields each Rarity value once, so exactly one box is made per rarity,
            // in declaration order.
            foreach (SemiFunc.Rarity rarity in System.Enum.GetValues(typeof(SemiFunc.Rarity)))
            {
                var go = new GameObject("Cosmetic World Object " + rarity);
                go.transform.SetParent(_holder.transform, false);
                go.layer = LayerMask.NameToLayer("PhysGrabObject");
                go.AddComponent<PhotonView>();
                go.AddComponent<Rigidbody>();
                go.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
                go.AddComponent<PhysGrabObject>();
                go.AddComponent<CosmeticWorldObject>().rarity = rarity;
                // The path is built from the object's name, so each rarity gets its own key in
                // Photon's cache and the same string in its setup's PrefabRef.
                string path = "Cosmetics/" + go.name;
                ((DefaultPool)PhotonNetwork.PrefabPool).ResourceCache[path] = go;
                // Appended to the static CosmeticSetups list, which GameHost copies into each
                // level scene's ValuableDirector.
                CosmeticSetups.Add(new ValuableDirector.CosmeticWorldObjectSetup
                {
                    prefab = new PrefabRef { PrefabName = go.name, ResourcePath = path, Prefab = go },
                    rarity = rarity
                });
            }
        }

        /// <summary>
        /// Builds the body every valuable, soul and gumball shares, without any Photon
        /// registration; MakeValuables and Gumball register their own valuables afterwards.
        /// </summary>
        private static GameObject NewValuable(string name, ValuableVolume.Type volume, float price)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_holder.transform, false);
            // The same PhysGrabObject layer the cosmetic boxes use, looked up by name.
            go.layer = LayerMask.NameToLayer("PhysGrabObject");
            go.AddComponent<PhotonView>();
            go.AddComponent<Rigidbody>();
            go.AddComponent<PhysGrabObject>();
            go.AddComponent<PhysGrabObjectImpactDetector>();
            go.AddComponent<RoomVolumeCheck>();
            var valuable = go.AddComponent<ValuableObject>();
            valuable.volumeType = volume;
            // Each valuable gets newly created preset assets of its own. Only the debug meshes are
            // shared, through VolumeMeshes.
            valuable.valuePreset = ScriptableObject.CreateInstance<Value>();
            valuable.valuePreset.valueMin = price;
            // The value range reaches half again above the base, wider than the factor of 1.25
            // that NewItem uses for items.
            valuable.valuePreset.valueMax = price * 1.5f;
            valuable.durabilityPreset = ScriptableObject.CreateInstance<Durability>();
            valuable.physAttributePreset = ScriptableObject.CreateInstance<PhysAttribute>();
            valuable.audioPreset = ScriptableObject.CreateInstance<PhysAudio>();
            valuable.debugValuableMeshes = VolumeMeshes();
            return go;
        }

        /// <summary>
        /// Cache for VolumeMeshes. It stays null until the first valuable is built.
        /// </summary>
        private static ValuableDebugMeshes _volumes;

        /// <summary>The reference box of each valuable volume size, shared by every valuable.</summary>
        private static ValuableDebugMeshes VolumeMeshes()
        {
            // Built on the first call and returned unchanged after that, so all valuables share
            // one asset and its seven meshes.
            if (_volumes != null)
                return _volumes;
            _volumes = ScriptableObject.CreateInstance<ValuableDebugMeshes>();
            _volumes.tiny = Box(new Vector3(0.2f, 0.2f, 0.2f));
            _volumes.small = Box(new Vector3(0.4f, 0.4f, 0.4f));
            _volumes.medium = Box(new Vector3(0.6f, 0.6f, 0.6f));
            _volumes.big = Box(new Vector3(1f, 1f, 1f));
            // Wide, tall and veryTall each stretch one axis: wide is twice as long as it is deep,
            // and veryTall is 2 high.
            _volumes.wide = Box(new Vector3(1.6f, 0.6f, 0.8f));
            _volumes.tall = Box(new Vector3(0.6f, 1.2f, 0.6f));
            _volumes.veryTall = Box(new Vector3(0.8f, 2f, 0.8f));
            return _volumes;
        }

        private static Mesh Box(Vector3 size)
        {
            // Two vertices at opposite corners are enough for RecalculateBounds to give a box of
            // exactly the given size around the origin. For example, size 0.4 gives vertices at
            // -0.2 and 0.2 and bounds 0.4 across. With no triangles, the mesh draws nothing.
            var mesh = new Mesh { vertices = new[] { -size * 0.5f, size * 0.5f } };
            mesh.RecalculateBounds();
            return mesh;
        }

        private static ParticleSystem Particles(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            // Adding a ParticleSystem also adds its ParticleSystemRenderer, which is why
            // GetComponent finds one on the next line. The new material takes the object's name.
            var particles = go.AddComponent<ParticleSystem>();
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Particles/Standard Unlit")) { name = name };
            return particles;
        }
    }
}
