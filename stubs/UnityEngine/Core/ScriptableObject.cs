// Stand-in for Unity's ScriptableObject (UnityEngine): data assets made with CreateInstance, which runs Awake and OnEnable.
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            StubHost.SendToAsset(instance, "Awake");
            StubHost.SendToAsset(instance, "OnEnable");
            return instance;
        }
    }
}
