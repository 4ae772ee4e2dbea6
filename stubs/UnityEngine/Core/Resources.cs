// Stand-in for Unity's Resources (UnityEngine): a path-keyed store the host fills; Load answers null for anything not registered.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly Dictionary<string, Object> _registered = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (path != null && _registered.TryGetValue(path, out Object found) && Object.IsAlive(found) && systemTypeInstance.IsInstanceOfType(found))
            {
                return found;
            }
            return null;
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.FindAll(typeof(T), true).ConvertAll(o => (T)o).ToArray();
        }

        internal static void Register(string path, Object asset) => _registered[path] = asset;
    }
}
