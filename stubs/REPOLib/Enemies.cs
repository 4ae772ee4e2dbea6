// Stand-in for REPOLib's Enemies module (REPOLib.Modules): adds enemies to the enemy director's lists.
using System.Collections.Generic;
using REPOLib.Objects.Sdk;
using UnityEngine;

namespace REPOLib.Modules
{
    public static class Enemies
    {
        private static readonly List<EnemySetup> _enemies = new List<EnemySetup>();

        // Registers each spawn object as a network prefab and points the setup's spawnObjects at
        // them; a refused enemy leaves its setup untouched.
        public static void RegisterEnemy(EnemyContent enemyContent)
        {
            GameHooks.Ensure();
            var setup = enemyContent != null ? enemyContent.Setup : null;
            if (setup == null || _enemies.Contains(setup) || enemyContent.SpawnObjects == null
                || enemyContent.SpawnObjects.Count == 0)
                return;
            var refs = new List<PrefabRef>();
            foreach (var spawnObject in enemyContent.SpawnObjects)
            {
                var prefabRef = spawnObject != null
                    ? NetworkPrefabs.RegisterNetworkPrefab("Enemies/" + spawnObject.name, spawnObject)
                    : null;
                if (prefabRef == null)
                    return;
                refs.Add(prefabRef);
            }
            setup.spawnObjects = refs;
            _enemies.Add(setup);
            AddToGame();
        }

        public static List<EnemyParent> SpawnEnemy(EnemySetup enemySetup, Vector3 position, Quaternion rotation,
            bool spawnDespawned = true)
        {
            if (enemySetup == null || enemySetup.spawnObjects == null)
                return null;
            var spawned = new List<EnemyParent>();
            foreach (var prefabRef in enemySetup.spawnObjects)
            {
                var instance = NetworkPrefabs.SpawnNetworkPrefab(prefabRef, position, rotation);
                var parent = instance != null ? instance.GetComponent<EnemyParent>() : null;
                if (parent == null)
                    continue;
                // Set up here, so the director does not move it to a spawn point of its own.
                parent.SetupDone = true;
                parent.firstSpawnPointUsed = true;
                var enemy = instance.GetComponentInChildren<Enemy>();
                if (enemy != null)
                    enemy.EnemyTeleported(position);
                if (!spawnDespawned)
                    parent.Spawn();
                spawned.Add(parent);
            }
            return spawned;
        }

        // Puts every registered setup into the live enemy director's list for its difficulty.
        internal static void AddToGame()
        {
            var director = EnemyDirector.instance;
            if (director == null)
                return;
            foreach (var setup in _enemies)
            {
                var list = ListOf(director, setup);
                if (list != null && !list.Contains(setup))
                    list.Add(setup);
            }
        }

        private static List<EnemySetup> ListOf(EnemyDirector director, EnemySetup setup)
        {
            foreach (var prefabRef in setup.spawnObjects)
            {
                var parent = prefabRef.Prefab != null ? prefabRef.Prefab.GetComponent<EnemyParent>() : null;
                if (parent == null)
                    continue;
                switch (parent.difficulty)
                {
                    case EnemyParent.Difficulty.Easy: return director.enemiesDifficulty1;
                    case EnemyParent.Difficulty.Medium: return director.enemiesDifficulty2;
                    default: return director.enemiesDifficulty3;
                }
            }
            return null;
        }
    }
}
