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
        public const string LevelScene = "Level";

        public static Plugin Plugin { get; private set; }
        public static GameObject Managers { get; private set; }
        public static PlayerAvatar LocalPlayer { get; private set; }

        /// <summary>Starts everything under <paramref name="root"/> (the loader's and the game's folders).</summary>
        public static Plugin Start(string root)
        {
            Paths.BepInExRootPath = Path.Combine(root, "BepInEx");
            Paths.ConfigPath = Path.Combine(Paths.BepInExRootPath, "config");
            StubHost.PersistentDataPath = Path.Combine(root, "PersistentData");
            PhotonNetwork.StartOfflineRoom("Host");
            // The loader starts before the game's first scene, so the plug-in wakes first; then the
            // game's managers wake (a new run starts) and the first level loads.
            var loader = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(loader);
            Plugin = loader.AddComponent<Plugin>();
            StubHost.SceneLoading += BuildScene;
            Managers = MakeManagers();
            SceneManager.LoadScene(LevelScene);
            return Plugin;
        }

        private static GameObject MakeManagers()
        {
            // Made inactive and filled first, so Awake sees what the scene file would hold.
            var go = new GameObject("Game Managers");
            go.SetActive(false);
            Object.DontDestroyOnLoad(go);
            go.AddComponent<PhotonView>();
            go.AddComponent<GameManager>();
            go.AddComponent<DataDirector>();
            GameContent.MakeItems(go.AddComponent<StatsManager>());
            go.AddComponent<MetaManager>();
            go.AddComponent<InputManager>();
            go.AddComponent<AudioManager>();
            go.AddComponent<SteamLobbyManager>();
            go.AddComponent<PunManager>();
            var run = go.AddComponent<RunManager>();
            run.levels = new List<Level> { NewLevel("Level - Manor"), NewLevel("Level - Arctic"), NewLevel("Level - Wizard") };
            run.levelShop = new List<Level> { NewLevel("Level - Shop") };
            run.levelArena = new List<Level> { NewLevel("Level - Arena") };
            run.levelLobby = NewLevel("Level - Lobby");
            run.levelLobbyMenu = NewLevel("Level - Lobby Menu");
            run.levelMainMenu = NewLevel("Level - Main Menu");
            run.levelCurrent = run.levels[0];
            GameContent.MakeValuables(run.levels);
            go.SetActive(true);
            return go;
        }

        private static Level NewLevel(string name)
        {
            var level = ScriptableObject.CreateInstance<Level>();
            level.name = name;
            level.NarrativeName = name.Replace("Level - ", "");
            return level;
        }

        /// <summary>The level scene's objects, as the scene file holds them.</summary>
        private static void BuildScene(Scene scene)
        {
            // Made inactive and filled first, so Awake sees what the scene file would hold.
            var director = new GameObject("Level Directors");
            director.SetActive(false);
            director.AddComponent<GameDirector>();
            director.AddComponent<EnemyDirector>().enemiesDifficulty1.Add(Animal());
            director.AddComponent<ValuableDirector>().cosmeticWorldObjectSetups.AddRange(GameContent.CosmeticSetups);
            director.AddComponent<RoundDirector>();
            director.AddComponent<ShopManager>();
            director.AddComponent<ItemManager>();
            director.AddComponent<Map>();
            director.SetActive(true);

            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
            camera.AddComponent<CameraZoom>();
            camera.transform.position = new Vector3(0f, 1.6f, -2f);

            var hud = new GameObject("HUD Canvas", typeof(RectTransform));
            hud.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            hud.AddComponent<HUDCanvas>();
            Widget<HealthUI>(hud, "Health", new Vector2(0f, 1f), new Vector2(40f, -40f));
            Widget<EnergyUI>(hud, "Energy", new Vector2(0f, 1f), new Vector2(40f, -80f));
            Widget<StatsUI>(hud, "Stats", new Vector2(0f, 0.5f), new Vector2(40f, 0f));
            Widget<LevelUI>(hud, "Level", new Vector2(0.5f, 1f), new Vector2(0f, -40f));

            var floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            floor.name = "Floor";
            floor.transform.localScale = new Vector3(60f, 1f, 60f);
            floor.transform.position = new Vector3(0f, -0.5f, 0f);
            for (int i = 0; i < 6; i++)
            {
                var point = new GameObject("Level Point " + i).AddComponent<LevelPoint>();
                point.transform.position = new Vector3(-15f + i * 6f, 0f, 10f);
                point.inStartRoom = i == 0;
            }
            new GameObject("Spawn Point").AddComponent<SpawnPoint>().transform.position = Vector3.zero;
            LootFurniture(hud);

            LocalPlayer = MakePlayer();
            new GameObject("Level Generator").AddComponent<LevelGenerator>();
        }

        /// <summary>
        /// Where the level's loot lies and goes: tiny to big valuable volumes in two rows, two
        /// extraction points with their extraction room, and the HUD's discovery marker holder.
        /// </summary>
        private static void LootFurniture(GameObject hud)
        {
            for (int i = 0; i < 32; i++)
            {
                var volume = new GameObject("Valuable Volume " + i).AddComponent<ValuableVolume>();
                volume.VolumeType = (ValuableVolume.Type)(i % 4);
                volume.transform.position = new Vector3(-22.5f + i % 16 * 3f, 0.5f, i < 16 ? 16f : -16f);
            }
            foreach (float x in new[] { -20f, 20f })
            {
                var point = new GameObject("Extraction Point").AddComponent<ExtractionPoint>();
                point.transform.position = new Vector3(x, 0f, 25f);
                var room = new GameObject("Extraction Room Volume") { layer = LayerMask.NameToLayer("RoomVolume") };
                room.transform.SetParent(point.transform, false);
                var box = room.AddComponent<BoxCollider>();
                box.isTrigger = true;
                box.center = new Vector3(0f, 1.5f, 0f);
                box.size = new Vector3(4f, 3f, 4f);
                room.AddComponent<RoomVolume>().Extraction = true;
            }
            var discover = new GameObject("Valuable Discover", typeof(RectTransform));
            discover.transform.SetParent(hud.transform, false);
            discover.AddComponent<ValuableDiscover>();
        }

        private static EnemySetup _animal;

        /// <summary>
        /// The game's own animal enemy: its prefab kept inactive, registered in Photon's pool, and
        /// its setup as the director's tables list it.
        /// </summary>
        private static EnemySetup Animal()
        {
            if (_animal != null)
                return _animal;
            var prefabs = new GameObject("Game Prefabs");
            prefabs.SetActive(false);
            Object.DontDestroyOnLoad(prefabs);
            var enemy = new GameObject("Enemy - Animal");
            enemy.transform.SetParent(prefabs.transform, false);
            enemy.AddComponent<PhotonView>();
            enemy.AddComponent<EnemyParent>().enemyName = "Animal";
            var core = new GameObject("Enable");
            core.transform.SetParent(enemy.transform, false);
            core.AddComponent<UnityEngine.AI.NavMeshAgent>();
            core.AddComponent<EnemyNavMeshAgent>();
            core.AddComponent<PhotonView>();
            core.AddComponent<Enemy>();
            core.AddComponent<EnemyVision>();
            core.AddComponent<EnemyStateStunned>();
            core.AddComponent<EnemyHealth>().health = 100;
            var body = new GameObject("Rigidbody");
            body.transform.SetParent(core.transform, false);
            body.AddComponent<Rigidbody>();
            body.AddComponent<BoxCollider>();
            body.AddComponent<EnemyRigidbody>();
            const string path = "Enemies/Enemy - Animal";
            ((DefaultPool)PhotonNetwork.PrefabPool).ResourceCache[path] = enemy;
            _animal = ScriptableObject.CreateInstance<EnemySetup>();
            _animal.name = "Enemy - Animal";
            _animal.spawnObjects.Add(new PrefabRef { PrefabName = enemy.name, ResourcePath = path, Prefab = enemy });
            return _animal;
        }

        private static void Widget<T>(GameObject hud, string name, Vector2 anchor, Vector2 at) where T : Component
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(hud.transform, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = rect.anchorMax = rect.pivot = anchor;
            rect.sizeDelta = new Vector2(200f, 32f);
            rect.anchoredPosition = at;
            go.AddComponent<TMPro.TextMeshProUGUI>();
            go.AddComponent<T>();
        }

        private static GameObject _player;

        /// <summary>
        /// The local player's avatar, spawned through Photon from the game's player prefab, so
        /// this player owns it as in the game.
        /// </summary>
        private static PlayerAvatar MakePlayer()
        {
            if (_player == null)
                _player = PlayerPrefab();
            return PhotonNetwork.Instantiate(_player.name, Vector3.zero, Quaternion.identity).GetComponent<PlayerAvatar>();
        }

        private static GameObject PlayerPrefab()
        {
            var holder = new GameObject("Player Prefab");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            var go = new GameObject("Player");
            go.transform.SetParent(holder.transform, false);
            ((DefaultPool)PhotonNetwork.PrefabPool).ResourceCache[go.name] = go;
            go.AddComponent<PhotonView>();
            go.AddComponent<Rigidbody>();
            go.AddComponent<CapsuleCollider>();
            var avatar = go.AddComponent<PlayerAvatar>();
            avatar.steamID = Steamworks.SteamClient.SteamId.Value.ToString();
            go.AddComponent<PlayerHealth>();
            go.AddComponent<PlayerController>();
            go.AddComponent<PhysGrabber>();
            go.AddComponent<PlayerTumble>();
            go.AddComponent<PlayerVoiceChat>();
            return go;
        }
    }
}
