// Stand-in for PUN's IPunPrefabPool and DefaultPool (Photon.Pun): where PhotonNetwork.Instantiate gets its objects.
using System.Collections.Generic;
using UnityEngine;

namespace Photon.Pun
{
    public interface IPunPrefabPool
    {
        GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);

        void Destroy(GameObject gameObject);
    }

    public class DefaultPool : IPunPrefabPool
    {
        public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();

        // Returns an inactive copy of the cached (or Resources-loaded) prefab; PhotonNetwork
        // activates it once its views are set up.
        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
        {
            if (!ResourceCache.TryGetValue(prefabId, out GameObject prefab))
            {
                prefab = Resources.Load<GameObject>(prefabId);
                if (prefab == null) return null;
                ResourceCache.Add(prefabId, prefab);
            }
            bool wasActive = prefab.activeSelf;
            if (wasActive) prefab.SetActive(false);
            GameObject instance = Object.Instantiate(prefab, position, rotation);
            if (wasActive) prefab.SetActive(true);
            return instance;
        }

        public void Destroy(GameObject gameObject) => Object.Destroy(gameObject);
    }
}
