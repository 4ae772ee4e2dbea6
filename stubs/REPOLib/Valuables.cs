// Stand-in for REPOLib's Valuables module (REPOLib.Modules): puts valuables into the game's spawn pools.
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib.Modules
{
    public static class Valuables
    {
        // Registers the valuable as a network prefab and adds it to each named pool's list for its
        // volume type; answers null when the valuable or its prefab is refused.
        public static PrefabRef RegisterValuable(ValuableObject valuableObject, List<string> presetNames)
        {
            if (valuableObject == null)
                return null;
            var prefab = valuableObject.gameObject;
            var prefabRef = NetworkPrefabs.RegisterNetworkPrefab("Valuables/" + prefab.name, prefab);
            if (prefabRef == null)
                return null;
            if (presetNames != null)
                foreach (var name in presetNames)
                    if (name != null && ValuablePresets.AllValuablePresets.TryGetValue(name, out var preset))
                    {
                        var pool = PoolOf(preset, valuableObject.volumeType);
                        if (pool != null && !pool.Contains(prefabRef))
                            pool.Add(prefabRef);
                    }
            return prefabRef;
        }

        public static GameObject SpawnValuable(PrefabRef prefabRef, Vector3 position, Quaternion rotation) =>
            NetworkPrefabs.SpawnNetworkPrefab(prefabRef, position, rotation);

        private static List<PrefabRef> PoolOf(LevelValuables preset, ValuableVolume.Type type)
        {
            switch (type)
            {
                case ValuableVolume.Type.Tiny: return preset.tiny;
                case ValuableVolume.Type.Small: return preset.small;
                case ValuableVolume.Type.Medium: return preset.medium;
                case ValuableVolume.Type.Big: return preset.big;
                case ValuableVolume.Type.Wide: return preset.wide;
                case ValuableVolume.Type.Tall: return preset.tall;
                case ValuableVolume.Type.VeryTall: return preset.veryTall;
                default: return null;
            }
        }
    }
}
