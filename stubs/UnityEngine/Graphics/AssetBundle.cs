// Stand-in for Unity's AssetBundle (UnityEngine): a bundle answers the assets it holds; a bundle the stand-in cannot read holds none.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> _assets = new Dictionary<string, Object>();

        private AssetBundle() { }

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            // Any non-null array, even an empty one, gives an empty bundle. Unity returns null for
            // data it cannot load.
            return binary == null ? null : new AssetBundle { name = "memory bundle" };
        }

        public T LoadAsset<T>(string name) where T : Object => LoadAsset(name, typeof(T)) as T;

        public Object LoadAsset(string name, Type type)
        {
            return name != null && _assets.TryGetValue(name, out Object asset) && type.IsInstanceOfType(asset) ? asset : null;
        }

        public T[] LoadAllAssets<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Object asset in _assets.Values)
            {
                if (asset is T typed)
                {
                    found.Add(typed);
                }
            }
            return found.ToArray();
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
            {
                foreach (Object asset in _assets.Values)
                {
                    Destroy(asset);
                }
            }
            _assets.Clear();
        }
    }
}
