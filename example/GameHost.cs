/*
 * Builds the start-up state that the mod loader and the game set up, in their order, and then the
 * objects of the level scene. Start sets the loader's folders, puts the Plugin on a persistent
 * loader object so it wakes before the game's managers, hooks BuildScene to StubHost.SceneLoading,
 * builds the managers and loads the level scene. Each load of that scene runs BuildScene, which
 * adds directors, camera, HUD, menu, rooms, truck, shop and loot, then the local player, and
 * NetworkConnect and LevelGenerator last. Enemy setups, menu pages and the player prefab are built
 * once and cached across loads.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace IncreaseHardMod.Example
{
    /// <summary>
    /// What the mod loader and the game do at start: the game's managers as its first scene holds
    /// them, the loader's object with the plug-in on it, then the first level's scene.
    /// </summary>
    public static class GameHost
    {
        /// <summary>
        /// Name of the scene that Start loads and whose load triggers BuildScene.
        /// </summary>
        public const string LevelScene = "Level";

        /// <summary>
        /// Plugin and Managers are set once, by Start. LocalPlayer is set again each time
        /// BuildScene runs, to that scene's spawned avatar.
        /// </summary>
        public static Plugin Plugin { get; private set; }
        public static GameObject Managers { get; private set; }
        public static PlayerAvatar LocalPlayer { get; private set; }

        /// <summary>Starts everything under <paramref name="root"/> (the loader's and the game's folders).</summary>
        public static Plugin Start(string root)
        {
            // The loader's config folder and the persistent data folder all derive from root: a
            // root R gives R/BepInEx, R/BepInEx/config and R/PersistentData.
            Paths.BepInExRootPath = Path.Combine(root, "BepInEx");
            Paths.ConfigPath = Path.Combine(Paths.BepInExRootPath, "config");
            StubHost.PersistentDataPath = Path.Combine(root, "PersistentData");
            // The loader starts before the game's first scene, so the plug-in wakes first; then the
            // game's managers wake (a new run starts) and the first level loads.
            var loader = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(loader);
            // Adding the Plugin to an active object runs its Awake at once, before MakeManagers
            // creates any of the game's managers.
            Plugin = loader.AddComponent<Plugin>();
            // Subscribed before LoadScene, so the very first level load already builds its scene.
            StubHost.SceneLoading += BuildScene;
            Managers = MakeManagers();
            // The managers exist and are active before this load, so BuildScene and MenuPages can
            // use them, such as MetaManager's palette.
            SceneManager.LoadScene(LevelScene);
            return Plugin;
        }

        private static GameObject MakeManagers()
        {
            // Made inactive and filled first, so Awake sees what the scene file would hold.
            var go = new GameObject("Game Managers");
            // Every manager component is added while the object is inactive. Their Awake runs only
            // at SetActive(true), when all managers and their data are in place.
            go.SetActive(false);
            Object.DontDestroyOnLoad(go);
            go.AddComponent<PhotonView>();
            go.AddComponent<GameManager>();
            go.AddComponent<DataDirector>();
            // MakeItems runs first because it creates GameContent's holder, which MakeSouls and
            // MakeValuables then parent their prefabs to.
            GameContent.MakeItems(go.AddComponent<StatsManager>());
            GameContent.MakeSouls(go.AddComponent<AssetManager>());
            // The palette set here is what the colour menu page later reads through
            // MetaManager.instance.
            go.AddComponent<MetaManager>().colors = Palette();
            go.AddComponent<Inventory>();
            go.AddComponent<InputManager>();
            go.AddComponent<AudioManager>();
            go.AddComponent<SteamLobbyManager>();
            go.AddComponent<PunManager>();
            go.AddComponent<Photon.Voice.PUN.PunVoiceClient>();
            var run = go.AddComponent<RunManager>();
            // Three run levels, one shop and one arena, plus the lobby, lobby menu and main menu
            // levels, each a newly created Level asset.
            run.levels = new List<Level> { NewLevel("Level - Manor"), NewLevel("Level - Arctic"), NewLevel("Level - Wizard") };
            run.levelShop = new List<Level> { NewLevel("Level - Shop") };
            run.levelArena = new List<Level> { NewLevel("Level - Arena") };
            run.levelLobby = NewLevel("Level - Lobby");
            run.levelLobbyMenu = NewLevel("Level - Lobby Menu");
            run.levelMainMenu = NewLevel("Level - Main Menu");
            // The run starts on the first run level, Manor.
            run.levelCurrent = run.levels[0];
            // Four moons, for phases 1 to 4.
            for (int phase = 1; phase <= 4; phase++)
                run.moons.Add(NewMoon(phase));
            // The run levels must exist before this call, since each receives the shared valuable
            // preset. The shop, arena, lobby and menu levels get none.
            GameContent.MakeValuables(run.levels);
            // Activation wakes every manager on the object together.
            go.SetActive(true);
            return go;
        }

        /// <summary>The game's colour palette, for the player and the costumes.</summary>
        private static List<MetaManager.ColorEntry> Palette()
        {
            // Ten colours. Their order in the list is the colour ID the menu's swatch buttons use.
            var palette = new List<MetaManager.ColorEntry>();
            foreach (Color color in new[] { Color.white, Color.gray, Color.black, Color.red, new Color(1f, 0.5f, 0f), Color.yellow, Color.green, Color.cyan, Color.blue, Color.magenta })
                palette.Add(new MetaManager.ColorEntry { color = color });
            return palette;
        }

        private static Level NewLevel(string name)
        {
            var level = ScriptableObject.CreateInstance<Level>();
            level.name = name;
            // The narrative name drops the prefix, so "Level - Manor" becomes "Manor".
            level.NarrativeName = name.Replace("Level - ", "");
            return level;
        }

        private static Moon NewMoon(int phase)
        {
            var moon = ScriptableObject.CreateInstance<Moon>();
            moon.name = "Moon " + phase;
            moon.moonName = "MOON " + phase;
            // The icon is a 4 by 4 texture named after its phase.
            moon.moonIcon = new Texture2D(4, 4) { name = "Moon Icon " + phase };
            return moon;
        }

        /// <summary>The level scene's objects, as the scene file holds them.</summary>
        private static void BuildScene(Scene scene)
        {
            // Made inactive and filled first, so Awake sees what the scene file would hold.
            var director = new GameObject("Level Directors");
            // The directors and managers on this object all wake at SetActive(true), after the
            // enemy table and the cosmetic setups are filled.
            director.SetActive(false);
            director.AddComponent<GameDirector>();
            // Difficulty-1 enemies: the animal with 100 health and the gnome with 20.
            // EnemyPrefab's cache returns the same setups on every load.
            director.AddComponent<EnemyDirector>().enemiesDifficulty1.AddRange(new[] { EnemyPrefab("Animal", 100), EnemyPrefab("Gnome", 20) });
            // Copies the cosmetic boxes that MakeValuables built during MakeManagers.
            director.AddComponent<ValuableDirector>().cosmeticWorldObjectSetups.AddRange(GameContent.CosmeticSetups);
            director.AddComponent<RoundDirector>();
            director.AddComponent<ShopManager>();
            director.AddComponent<ItemManager>();
            director.AddComponent<Map>();
            director.SetActive(true);

            // Tagged MainCamera so that Camera.main finds it. It is placed at eye height 1.6, two
            // units behind the spawn point at the origin.
            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
            camera.AddComponent<CameraZoom>();
            camera.transform.position = new Vector3(0f, 1.6f, -2f);

            // Made inactive and filled first, so the widgets wake with their children.
            var hud = new GameObject("HUD Canvas", typeof(RectTransform));
            // Kept inactive so that each widget wakes only after its labels exist.
            hud.SetActive(false);
            hud.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            hud.AddComponent<HUDCanvas>();
            // Health and energy sit in the top-left corner, 40 in from each edge and 40 apart
            // vertically.
            Widget<HealthUI>(hud, "Health", new Vector2(0f, 1f), new Vector2(40f, -40f));
            // The energy widget's max label sits 60 to the right of the energy text.
            Label(Widget<EnergyUI>(hud, "Energy", new Vector2(0f, 1f), new Vector2(40f, -80f)).transform, "EnergyMax", new Vector2(60f, 0f));
            var stats = Widget<StatsUI>(hud, "Stats", new Vector2(0f, 0.5f), new Vector2(40f, 0f));
            // The stats labels sit 32 below the stats widget, with the level numbers 200 to the
            // right of the upgrade names.
            stats.Text = Label(stats.transform, "Upgrades", new Vector2(0f, -32f));
            stats.textNumbers = Label(stats.transform, "Upgrade Levels", new Vector2(200f, -32f));
            var level = Widget<LevelUI>(hud, "Level", new Vector2(0.5f, 1f), new Vector2(0f, -40f));
            level.textNumber = Label(level.transform, "Level Number", new Vector2(200f, 0f));
            // The moon name label is a child of the moon object, 32 below it, so deactivating the
            // moon object also hides the name.
            level.objectMoon = new GameObject("Moon", typeof(RectTransform));
            level.objectMoon.transform.SetParent(level.transform, false);
            level.textMoon = Label(level.objectMoon.transform, "Moon Name", new Vector2(0f, -32f));
            Widget<MissionUI>(hud, "Mission", new Vector2(0.5f, 0.5f), new Vector2(0f, 200f));
            var inventory = new GameObject("Inventory", typeof(RectTransform));
            inventory.transform.SetParent(hud.transform, false);
            inventory.AddComponent<InventoryUI>();
            // Three inventory slots, indexes 0 to 2.
            for (int i = 0; i < 3; i++)
                InventorySlot(inventory.transform, i);
            hud.SetActive(true);

            var menu = new GameObject("Menu Canvas", typeof(RectTransform));
            menu.SetActive(false);
            menu.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            // Every load of the scene gets the same cached page list.
            menu.AddComponent<MenuManager>().menuPages = MenuPages();
            menu.SetActive(true);

            var floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            floor.name = "Floor";
            // A cube scaled to 60 by 1 by 60 and centred at y -0.5 has its top face at y 0, where
            // all the points and the spawn stand.
            floor.transform.localScale = new Vector3(60f, 1f, 60f);
            floor.transform.position = new Vector3(0f, -0.5f, 0f);
            // Six level points at x -15, -9, -3, 3, 9 and 15, along z 10. Only the first is in the
            // start room, and none is given a Room.
            for (int i = 0; i < 6; i++)
            {
                var point = new GameObject("Level Point " + i).AddComponent<LevelPoint>();
                point.transform.position = new Vector3(-15f + i * 6f, 0f, 10f);
                point.inStartRoom = i == 0;
            }
            new GameObject("Spawn Point").AddComponent<SpawnPoint>().transform.position = Vector3.zero;
            Rooms();
            DeathPit();
            Truck();
            // The shop's furniture is added only when the run is in the shop.
            if (SemiFunc.RunIsShop())
                BuildShop();
            // Runs after the HUD exists, since the discovery marker holder goes under it.
            LootFurniture(hud);

            // The player is spawned after the scene's rooms and furniture exist.
            LocalPlayer = MakePlayer();
            // These two go on active objects, so their Awake runs immediately. They come last so
            // that every scene object above already exists.
            new GameObject("Network Connect").AddComponent<NetworkConnect>();
            new GameObject("Level Generator").AddComponent<LevelGenerator>();
        }

        /// <summary>The level's rooms: the hall around the spawn and a far room with its level points.</summary>
        private static void Rooms()
        {
            // The hall is centred at z 2 and 28 deep, so it spans z -12 to 16. The far room,
            // centred at 23 and 14 deep, continues from 16 to 30.
            Room("Room Volume - Hall", new Vector3(0f, 2f, 2f), new Vector3(60f, 4f, 28f));
            RoomVolume far = Room("Room Volume - Far", new Vector3(0f, 2f, 23f), new Vector3(60f, 4f, 14f));
            // Four far points, all within the far room's z range of 16 to 30. Unlike BuildScene's
            // six level points, these are given their Room.
            foreach (Vector3 at in new[] { new Vector3(20f, 0f, 25f), new Vector3(-20f, 0f, 22.5f), new Vector3(-4f, 0f, 22.5f), new Vector3(16f, 0f, 22.5f) })
            {
                var point = new GameObject("Level Point Far").AddComponent<LevelPoint>();
                point.transform.position = at;
                point.Room = far;
            }
        }

        /// <summary>A death pit at the hall's east side: a trigger box that kills the players who fall in and hurts enemies.</summary>
        private static void DeathPit()
        {
            var pit = new GameObject("Death Pit");
            // The pit sits at x 24, inside the hall's x range of -30 to 30. Its 3 by 1 by 3
            // trigger spans x 22.5 to 25.5 and z -5.5 to -2.5.
            pit.transform.position = new Vector3(24f, 0f, -4f);
            var box = pit.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(3f, 1f, 3f);
            var hurt = pit.AddComponent<HurtCollider>();
            // Only these two flags are set; every other HurtCollider value keeps its default.
            hurt.deathPit = true;
            hurt.playerKill = true;
        }

        /// <summary>
        /// The truck beside the hall: its room (flagged), level point, safety spawn point, healer,
        /// screen, charging station and, in a run level, the item slots the bought items are put on.
        /// </summary>
        private static void Truck()
        {
            // Centred at z -21 and 18 deep, the truck room spans z -30 to -12, meeting the hall's
            // south edge at -12.
            RoomVolume room = Room("Room Volume - Truck", new Vector3(0f, 2f, -21f), new Vector3(10f, 4f, 18f));
            room.Truck = true;
            var point = new GameObject("Level Point Truck").AddComponent<LevelPoint>();
            point.transform.position = new Vector3(0f, 0f, -19f);
            point.Truck = true;
            point.Room = room;
            // The safety spawn at z -21, the healer at -25 and the screen at -29, 2 up, all lie
            // inside the truck room.
            new GameObject("Truck Safety Spawn Point").AddComponent<TruckSafetySpawnPoint>().transform.position = new Vector3(0f, 0f, -21f);
            new GameObject("Truck Healer").AddComponent<TruckHealer>().transform.position = new Vector3(0f, 0f, -25f);
            new GameObject("Truck Screen").AddComponent<TruckScreenText>().transform.position = new Vector3(0f, 2f, -29f);

            var station = new GameObject("Charging Station");
            station.transform.position = new Vector3(3f, 0f, -27f);
            // The charge area child is made before ChargingStation is added, because adding the
            // component to the active station runs its Awake at once.
            var area = new GameObject("Charge Area");
            area.transform.SetParent(station.transform, false);
            area.transform.localPosition = new Vector3(0f, 0.5f, 1f);
            station.AddComponent<ChargingStation>();

            // The truck's item slots exist only in a run level; in other levels the method stops
            // here.
            if (!SemiFunc.RunIsLevel())
                return;
            var sizes = new[] { SemiFunc.itemVolume.small, SemiFunc.itemVolume.small, SemiFunc.itemVolume.medium,
                SemiFunc.itemVolume.medium, SemiFunc.itemVolume.large };
            // Five slots in a line at x -3: small, small, medium, medium and large, at z -16, -18,
            // -20, -22 and -24, all inside the truck room.
            for (int i = 0; i < sizes.Length; i++)
            {
                var volume = new GameObject("Item Volume " + sizes[i]).AddComponent<ItemVolume>();
                volume.itemVolume = sizes[i];
                volume.transform.position = new Vector3(-3f, 0.5f, -16f - i * 2f);
            }
        }

        private static RoomVolume Room(string name, Vector3 center, Vector3 size)
        {
            // The object is on the RoomVolume layer, and its trigger box is sized before
            // RoomVolume is added, so the component already has its collider when it wakes.
            var go = new GameObject(name) { layer = LayerMask.NameToLayer("RoomVolume") };
            go.transform.position = center;
            var box = go.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = size;
            return go.AddComponent<RoomVolume>();
        }

        /// <summary>
        /// The shop's furniture: its walls, the upgrade shelf with its upgrade slots, the item
        /// slots of every size, the shopkeeper and the extraction point that items are bought at.
        /// </summary>
        private static void BuildShop()
        {
            // Unlike GameContent's parts, these boxes keep the cube's collider, so the walls and
            // the shelf are solid.
            Transform Box(string name, Vector3 at, Vector3 size)
            {
                var box = GameObject.CreatePrimitive(PrimitiveType.Cube);
                box.name = name;
                box.transform.position = at;
                box.transform.localScale = size;
                return box.transform;
            }
            // The slot is placed in world space first, and parenting keeps that world position, so
            // the shelf's scale neither moves nor shrinks it.
            void Slot(SemiFunc.itemVolume size, Vector3 at, Transform parent)
            {
                var slot = new GameObject("Item Volume " + size);
                slot.transform.position = at;
                slot.transform.SetParent(parent, true);
                slot.AddComponent<ItemVolume>().itemVolume = size;
            }

            // The four walls enclose x -8 to 8 and z -6 to 8.
            Box("Shop Wall North", new Vector3(0f, 1.5f, 8f), new Vector3(16f, 3f, 0.2f));
            Box("Shop Wall South", new Vector3(0f, 1.5f, -6f), new Vector3(16f, 3f, 0.2f));
            Box("Shop Wall East", new Vector3(8f, 1.5f, 1f), new Vector3(0.2f, 3f, 14f));
            Box("Shop Wall West", new Vector3(-8f, 1.5f, 1f), new Vector3(0.2f, 3f, 14f));
            // The shelf's top is at y 1.2, just in front of the north wall at z 8.
            Transform shelf = Box("Upgrade Shelf", new Vector3(0f, 0.6f, 7.6f), new Vector3(2f, 1.2f, 0.5f));
            // Three upgrade slots at x -0.6, 0 and 0.6, 0.1 above the shelf's top.
            for (int i = -1; i <= 1; i++)
                Slot(SemiFunc.itemVolume.upgrade, new Vector3(i * 0.6f, 1.3f, 7.6f), shelf);
            var sizes = new[]
            {
                SemiFunc.itemVolume.small, SemiFunc.itemVolume.small, SemiFunc.itemVolume.small, SemiFunc.itemVolume.small,
                SemiFunc.itemVolume.medium, SemiFunc.itemVolume.medium, SemiFunc.itemVolume.medium, SemiFunc.itemVolume.medium,
                SemiFunc.itemVolume.large, SemiFunc.itemVolume.large, SemiFunc.itemVolume.large_plus, SemiFunc.itemVolume.large_plus,
                SemiFunc.itemVolume.healthPack, SemiFunc.itemVolume.healthPack,
            };
            // Fourteen slots: the first seven form a row at z 3 and the rest a row at z -3, with x
            // stepping by 2 from -6. For example, slot 9 lands at x -2, z -3 and holds a large
            // item.
            for (int i = 0; i < sizes.Length; i++)
                Slot(sizes[i], new Vector3(-6f + i % 7 * 2f, 0.3f, i < 7 ? 3f : -3f), null);
            new GameObject("Shop Keeper").AddComponent<ShopKeeper>().transform.position = new Vector3(6f, 0f, 6f);
            // The only extraction point flagged isShop.
            Extraction(new Vector3(-5f, 0f, 6f)).isShop = true;
        }

        /// <summary>
        /// Where the level's loot lies and goes: tiny to big valuable volumes in a row in the hall and
        /// one in the far room, the level's seven extraction spots with their extraction room at the
        /// far wall (the generator keeps as many as the level gets), and the HUD's discovery marker holder.
        /// </summary>
        private static void LootFurniture(GameObject hud)
        {
            // 32 volumes cycling through the first four Type values. Volumes 0 to 15 sit at z 14
            // in the hall and 16 to 31 at z 20 in the far room, with x running from -22.5 to 22.5
            // in steps of 3.
            for (int i = 0; i < 32; i++)
            {
                var volume = new GameObject("Valuable Volume " + i).AddComponent<ValuableVolume>();
                volume.VolumeType = (ValuableVolume.Type)(i % 4);
                volume.transform.position = new Vector3(-22.5f + i % 16 * 3f, 0.5f, i < 16 ? 14f : 20f);
            }
            // x takes -24, -16, -8, 0, 8, 16 and 24, giving seven points along z 26 in the far
            // room. Steps of 8 are exact in float, so the loop does reach 24.
            for (float x = -24f; x <= 24f; x += 8f)
                Extraction(new Vector3(x, 0f, 26f));
            var discover = new GameObject("Valuable Discover", typeof(RectTransform));
            discover.transform.SetParent(hud.transform, false);
            discover.AddComponent<ValuableDiscover>();
        }

        /// <summary>An extraction point with its extraction room around it.</summary>
        private static ExtractionPoint Extraction(Vector3 at)
        {
            var point = new GameObject("Extraction Point").AddComponent<ExtractionPoint>();
            point.transform.position = at;
            // The room is 4 by 3 by 4 and centred 1.5 up, so its floor is level with the point. It
            // is parented with its world position kept.
            RoomVolume room = Room("Extraction Room Volume", at + new Vector3(0f, 1.5f, 0f), new Vector3(4f, 3f, 4f));
            room.transform.SetParent(point.transform, true);
            room.Extraction = true;
            return point;
        }

        /// <summary>
        /// Setups by enemy name, built once and reused across scene loads.
        /// </summary>
        private static readonly Dictionary<string, EnemySetup> _enemies = new Dictionary<string, EnemySetup>();

        /// <summary>
        /// One of the game's own enemies (the animal, the gnome): its prefab kept inactive,
        /// registered in Photon's pool, and its setup as the director's tables list it. A despawn
        /// hides its enabled child; its body lies on the Enemy layer and needs a grab of its grab
        /// force to be held down. The gnome's core also carries its attack.
        /// </summary>
        private static EnemySetup EnemyPrefab(string name, int health)
        {
            // A known name returns the cached setup, so a health passed on a later call is
            // ignored.
            if (_enemies.TryGetValue(name, out EnemySetup known))
                return known;
            // Each new enemy gets its own inactive, persistent holder, so its prefab never wakes
            // and survives scene loads.
            var prefabs = new GameObject("Game Prefabs");
            prefabs.SetActive(false);
            Object.DontDestroyOnLoad(prefabs);
            var enemy = new GameObject("Enemy - " + name);
            enemy.transform.SetParent(prefabs.transform, false);
            enemy.AddComponent<PhotonView>();
            var parent = enemy.AddComponent<EnemyParent>();
            parent.enemyName = name;
            var core = new GameObject("Enable");
            core.transform.SetParent(enemy.transform, false);
            // The "Enable" child holds the enemy's logic and is what EnemyParent keeps as its
            // EnableObject.
            parent.EnableObject = core;
            core.AddComponent<UnityEngine.AI.NavMeshAgent>();
            core.AddComponent<EnemyNavMeshAgent>();
            core.AddComponent<PhotonView>();
            core.AddComponent<Enemy>();
            core.AddComponent<EnemyVision>();
            core.AddComponent<EnemyStateSpawn>();
            core.AddComponent<EnemyStateChase>();
            core.AddComponent<EnemyStateStunned>();
            core.AddComponent<EnemyStateInvestigate>();
            core.AddComponent<EnemyHealth>().health = health;
            // Only the gnome gets EnemyGnome.
            if (name == "Gnome")
                core.AddComponent<EnemyGnome>();
            // The body is on the Enemy layer. It has a NotValuableObject without health, and its
            // EnemyRigidbody gets a newly created GrabForce.
            var body = new GameObject("Rigidbody") { layer = LayerMask.NameToLayer("Enemy") };
            body.transform.SetParent(core.transform, false);
            body.AddComponent<Rigidbody>();
            body.AddComponent<BoxCollider>();
            body.AddComponent<PhysGrabObject>();
            body.AddComponent<PhysGrabObjectImpactDetector>();
            body.AddComponent<NotValuableObject>().hasHealth = false;
            body.AddComponent<EnemyRigidbody>().grabForceNeeded = ScriptableObject.CreateInstance<GrabForce>();
            // The gnome, for example, is cached under "Enemies/Enemy - Gnome", the same path its
            // setup's PrefabRef carries.
            string path = "Enemies/" + enemy.name;
            ((DefaultPool)PhotonNetwork.PrefabPool).ResourceCache[path] = enemy;
            var setup = ScriptableObject.CreateInstance<EnemySetup>();
            setup.name = enemy.name;
            setup.spawnObjects.Add(new PrefabRef { PrefabName = enemy.name, ResourcePath = path, Prefab = enemy });
            _enemies[name] = setup;
            return setup;
        }

        /// <summary>
        /// The widget component goes on the same object as its text, so each widget is itself a
        /// line of text.
        /// </summary>
        private static T Widget<T>(GameObject hud, string name, Vector2 anchor, Vector2 at) where T : Component =>
            Text(hud.transform, name, anchor, at).gameObject.AddComponent<T>();

        /// <summary>A widget's text child, placed from the widget's top-left corner.</summary>
        private static TMPro.TextMeshProUGUI Label(Transform widget, string name, Vector2 at) =>
            Text(widget, name, new Vector2(0f, 1f), at);

        /// <summary>A text of one row under the parent, placed from the anchor.</summary>
        private static TMPro.TextMeshProUGUI Text(Transform parent, string name, Vector2 anchor, Vector2 at)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            // Anchors and pivot share one point, so anchoredPosition is an offset from it. With
            // anchor (0, 1) and (40, -40), the text's top-left corner sits 40 right of and 40
            // below the parent's top-left corner.
            rect.anchorMin = rect.anchorMax = rect.pivot = anchor;
            // Each text is 200 wide and 32 high, the row height that the labels step by.
            rect.sizeDelta = new Vector2(200f, 32f);
            rect.anchoredPosition = at;
            return go.AddComponent<TMPro.TextMeshProUGUI>();
        }

        /// <summary>One inventory slot: its icon, its number and the held item's battery.</summary>
        private static void InventorySlot(Transform inventory, int index)
        {
            var go = new GameObject("Inventory Slot " + (index + 1), typeof(RectTransform));
            go.transform.SetParent(inventory, false);
            // Slots at x -60, 0 and 60, centred on the inventory.
            go.transform.localPosition = new Vector3((index - 1) * 60f, 0f, 0f);
            var spot = go.AddComponent<InventorySpot>();
            spot.inventorySpotIndex = index;
            var icon = new GameObject("Icon", typeof(RectTransform));
            icon.transform.SetParent(go.transform, false);
            spot.inventoryIcon = icon.AddComponent<UnityEngine.UI.Image>();
            // Label puts the number at the slot's top-left corner. It shows 1 to 3, one more than
            // the slot index.
            spot.noItem = Label(go.transform, "Number", Vector2.zero);
            spot.noItem.text = (index + 1).ToString();
            var battery = new GameObject("Battery", typeof(RectTransform));
            battery.transform.SetParent(go.transform, false);
            spot.batteryVisualLogic = battery.AddComponent<BatteryVisualLogic>();
        }

        /// <summary>
        /// Cache for MenuPages, shared by every menu canvas.
        /// </summary>
        private static List<MenuManager.MenuPages> _menuPages;

        /// <summary>The game's menu pages, kept inactive for the menu manager to open a copy of.</summary>
        private static List<MenuManager.MenuPages> MenuPages()
        {
            // Built once; later calls return the same page objects.
            if (_menuPages != null)
                return _menuPages;
            var prefabs = new GameObject("Menu Pages");
            prefabs.SetActive(false);
            Object.DontDestroyOnLoad(prefabs);
            GameObject esc = Page(prefabs, "Menu Page Esc", MenuPageIndex.Escape);
            PageButton(esc.transform, "RESUME", 80f);
            PageButton(esc.transform, "SETTINGS", 40f);
            // The Esc page's buttons sit at y 80, 40 and 0, and only the quit button is kept, on
            // MenuPageEsc.
            esc.AddComponent<MenuPageEsc>().quitButton = PageButton(esc.transform, "QUIT", 0f);
            GameObject color = Page(prefabs, "Menu Page Color", MenuPageIndex.Color);
            var colors = color.AddComponent<MenuPageColor>();
            colors.colorButtonHolder = new GameObject("Color Buttons", typeof(RectTransform)).transform;
            colors.colorButtonHolder.SetParent(color.transform, false);
            // One swatch per palette colour, 40 apart, with each colorID set to its palette index.
            for (int i = 0; i < MetaManager.instance.colors.Count; i++)
            {
                var swatch = new GameObject("Color Button " + i, typeof(RectTransform));
                swatch.transform.SetParent(colors.colorButtonHolder, false);
                swatch.transform.localPosition = new Vector3(i * 40f, 0f, 0f);
                swatch.AddComponent<UnityEngine.UI.Button>();
                swatch.AddComponent<MenuButtonColor>().colorID = i;
            }
            colors.menuColorSelected = new GameObject("Color Selected", typeof(RectTransform)).AddComponent<MenuColorSelected>();
            colors.menuColorSelected.transform.SetParent(color.transform, false);
            // Confirm sits at y -80, below the swatch row at 0.
            PageButton(color.transform, "CONFIRM", -80f);
            _menuPages = new List<MenuManager.MenuPages>
            {
                new MenuManager.MenuPages { menuPageIndex = MenuPageIndex.Escape, menuPage = esc },
                new MenuManager.MenuPages { menuPageIndex = MenuPageIndex.Color, menuPage = color }
            };
            return _menuPages;
        }

        private static GameObject Page(GameObject prefabs, string name, MenuPageIndex index)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(prefabs.transform, false);
            go.AddComponent<MenuPage>().menuPageIndex = index;
            return go;
        }

        /// <summary>A menu button with its label, one row of the page at the given height.</summary>
        private static MenuButton PageButton(Transform page, string label, float y)
        {
            var go = new GameObject("Menu Button - " + label, typeof(RectTransform));
            go.transform.SetParent(page, false);
            ((RectTransform)go.transform).sizeDelta = new Vector2(200f, 32f);
            go.transform.localPosition = new Vector3(0f, y, 0f);
            go.AddComponent<UnityEngine.UI.Button>();
            var text = new GameObject("Text", typeof(RectTransform));
            text.transform.SetParent(go.transform, false);
            text.AddComponent<TMPro.TextMeshProUGUI>().text = label;
            // MenuButton is added after its text child and carries the same label string.
            var button = go.AddComponent<MenuButton>();
            button.buttonTextString = label;
            return button;
        }

        /// <summary>
        /// The player prefab, built on the first MakePlayer call.
        /// </summary>
        private static GameObject _player;

        /// <summary>
        /// The local player's avatar, spawned through Photon from the game's player prefab, so
        /// this player owns it as in the game.
        /// </summary>
        private static PlayerAvatar MakePlayer()
        {
            if (_player == null)
                _player = PlayerPrefab();
            // Spawns by name: DefaultPool finds the prefab cached under "Player", and the client
            // that calls Instantiate owns the copy.
            return PhotonNetwork.Instantiate(_player.name, Vector3.zero, Quaternion.identity).GetComponent<PlayerAvatar>();
        }

        private static GameObject PlayerPrefab()
        {
            var holder = new GameObject("Player Prefab");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            // Cached in Photon's pool under its bare object name, with no folder, which is the
            // name MakePlayer spawns by.
            var go = new GameObject("Player");
            go.transform.SetParent(holder.transform, false);
            ((DefaultPool)PhotonNetwork.PrefabPool).ResourceCache[go.name] = go;
            go.AddComponent<PhotonView>();
            go.AddComponent<Rigidbody>();
            go.AddComponent<CapsuleCollider>();
            var avatar = go.AddComponent<PlayerAvatar>();
            // The Steam ID is read once, when the prefab is built, so every copy carries the local
            // Steam user's ID.
            avatar.steamID = Steamworks.SteamClient.SteamId.Value.ToString();
            go.AddComponent<PlayerHealth>();
            go.AddComponent<PlayerController>();
            var grabber = go.AddComponent<PhysGrabber>();
            go.AddComponent<PhysGrabObject>().isPlayer = true;
            go.AddComponent<PlayerTumble>();
            go.AddComponent<RoomVolumeCheck>();
            go.AddComponent<PlayerVoiceChat>();
            var recorder = go.AddComponent<Photon.Voice.Unity.Recorder>();
            // Recording and transmitting both start enabled.
            recorder.RecordingEnabled = true;
            recorder.TransmitEnabled = true;

            var visuals = Part(go, "Visuals", Vector3.zero);
            // The head-top attach point sits 1.8 up, under the visuals.
            visuals.AddComponent<PlayerAvatarVisuals>().attachPointTopHeadMiddle = Part(visuals, "Head Top", new Vector3(0f, 1.8f, 0f)).transform;
            visuals.AddComponent<PlayerCosmetics>();
            var flashlight = Part(go, "Flashlight", new Vector3(0.2f, 1.4f, 0.3f));
            var spot = flashlight.AddComponent<Light>();
            spot.type = LightType.Spot;
            // A spot light with a range of 12 and a 50-degree cone.
            spot.range = 12f;
            spot.spotAngle = 50f;
            flashlight.AddComponent<FlashlightController>();
            Part(go, "Map Tool", new Vector3(0f, 1.2f, 0.4f)).AddComponent<MapToolController>();
            grabber.physGrabPoint = Part(go, "Grab Point", Vector3.zero).transform;
            // The death head is a networked, grabbable object of its own, linked back to the
            // avatar.
            var head = Part(go, "Death Head", new Vector3(0f, 1.6f, 0f));
            head.AddComponent<PhotonView>();
            head.AddComponent<Rigidbody>();
            head.AddComponent<PhysGrabObject>();
            head.AddComponent<PlayerDeathHead>().playerAvatar = avatar;
            return go;
        }

        /// <summary>
        /// An empty child at a local position, with no mesh or collider, unlike GameContent's
        /// parts.
        /// </summary>
        private static GameObject Part(GameObject parent, string name, Vector3 at)
        {
            var part = new GameObject(name);
            part.transform.SetParent(parent.transform, false);
            part.transform.localPosition = at;
            return part;
        }
    }
}
