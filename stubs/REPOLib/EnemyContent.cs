// Stand-in for REPOLib's EnemyContent (REPOLib.Objects.Sdk): an enemy's setup and the prefabs it spawns.
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib.Objects.Sdk
{
    public class EnemyContent : ScriptableObject
    {
        public EnemySetup _setup;
        public List<GameObject> _spawnObjects = new List<GameObject>();

        public EnemySetup Setup => _setup;
        public IReadOnlyList<GameObject> SpawnObjects => _spawnObjects;
    }
}
