// Stand-in for REPOLib's NetworkPrefabs module (REPOLib.Modules): prefabs Photon can spawn by id.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace REPOLib.Modules
{
    public static class NetworkPrefabs
    {
        private static readonly Dictionary<string, PrefabRef> _prefabs = new Dictionary<string, PrefabRef>();

        // Answers the existing reference when the same prefab is registered again under its id,
        // and null when the id is empty or already taken by another prefab.
        public static PrefabRef RegisterNetworkPrefab(string prefabId, GameObject prefab)
        {
            if (string.IsNullOrEmpty(prefabId) || prefab == null)
                return null;
            if (_prefabs.TryGetValue(prefabId, out var existing))
                return existing.Prefab == prefab ? existing : null;
            if (PhotonNetwork.PrefabPool is DefaultPool pool)
                pool.ResourceCache[prefabId] = prefab;
            var prefabRef = new PrefabRef { PrefabName = prefab.name, ResourcePath = prefabId, Prefab = prefab };
            _prefabs[prefabId] = prefabRef;
            return prefabRef;
        }

        public static PrefabRef GetNetworkPrefabRef(string prefabId) =>
            prefabId != null && _prefabs.TryGetValue(prefabId, out var prefabRef) ? prefabRef : null;

        public static GameObject SpawnNetworkPrefab(PrefabRef prefabRef, Vector3 position, Quaternion rotation,
            byte group = 0, object[] data = null)
        {
            if (prefabRef == null || prefabRef.Prefab == null)
                return null;
            return SemiFunc.IsMultiplayer()
                ? PhotonNetwork.InstantiateRoomObject(prefabRef.ResourcePath, position, rotation, group, data)
                : Object.Instantiate(prefabRef.Prefab, position, rotation);
        }
    }
}
