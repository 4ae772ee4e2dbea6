// Stand-in for the copying behind Unity's Object.Instantiate (UnityEngine): clones objects and hierarchies, remapping inner references.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine
{
    internal static class Cloner
    {
        private const int MaxDepth = 10;

        private sealed class ByReference : IEqualityComparer<object>
        {
            public new bool Equals(object x, object y) => ReferenceEquals(x, y);

            public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
        }

        internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (!Object.IsAlive(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            var map = new Dictionary<object, object>(new ByReference());
            switch (original)
            {
                case GameObject go:
                    return CloneHierarchy(go, parent, worldPositionStays, position, rotation, map);
                case Component component:
                    CloneHierarchy(component.gameObject, parent, worldPositionStays, position, rotation, map);
                    return (Object)map[component];
                default:
                    return CloneAsset(original, map);
            }
        }

        private static Object CloneAsset(Object original, Dictionary<object, object> map)
        {
            var clone = (Object)New(original.GetType());
            map[original] = clone;
            CopyFields(original, clone, typeof(Object), map, 0);
            clone.name = original.name + "(Clone)";
            if (clone is ScriptableObject)
            {
                StubHost.SendToAsset(clone, "Awake");
                StubHost.SendToAsset(clone, "OnEnable");
            }
            return clone;
        }

        private static GameObject CloneHierarchy(GameObject source, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation, Dictionary<object, object> map)
        {
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject root = CloneObjects(source.transform, map, pairs);
            root.name = source.name + "(Clone)";
            foreach (KeyValuePair<Component, Component> pair in pairs)
            {
                CopyFields(pair.Key, pair.Value, typeof(Component), map, 0);
            }

            Transform rt = root.transform;
            Transform st = source.transform;
            if (parent != null)
            {
                Link(rt, parent);
            }
            if (position.HasValue)
            {
                rt.position = position.Value;
                rt.rotation = rotation ?? Quaternion.identity;
            }
            else if (parent == null || worldPositionStays)
            {
                rt.position = st.position;
                rt.rotation = st.rotation;
            }

            if (root.activeInHierarchy)
            {
                AwakenTree(rt);
            }
            return root;
        }

        private static void AwakenTree(Transform t)
        {
            GameObject go = t._gameObject;
            if (go._destroyed || !go.activeInHierarchy)
            {
                return;
            }
            foreach (Component c in go._components.ToArray())
            {
                StubHost.Awaken(c);
                if (go.activeInHierarchy && StubHost.IsEnabledFlag(c))
                {
                    StubHost.Enable(c);
                }
            }
            foreach (Transform child in t._children.ToArray())
            {
                AwakenTree(child);
            }
        }

        private static void Link(Transform child, Transform parent)
        {
            child._parent = parent;
            parent._children.Add(child);
        }

        // Creates the GameObjects and empty components of the copy, recording source -> clone.
        private static GameObject CloneObjects(Transform source, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            GameObject sourceGo = source._gameObject;
            var go = new GameObject(sourceGo.name);
            if (source.GetType() != typeof(Transform))
            {
                go.ReplaceTransform(source.GetType());
            }
            go.tag = sourceGo.tag;
            go.layer = sourceGo.layer;
            go.isStatic = sourceGo.isStatic;
            go.hideFlags = sourceGo.hideFlags;
            go._activeSelf = sourceGo._activeSelf;
            map[sourceGo] = go;
            map[source] = go.transform;
            pairs.Add(new KeyValuePair<Component, Component>(source, go.transform));
            foreach (Component component in sourceGo._components.ToArray())
            {
                if (component is Transform || component._destroyed)
                {
                    continue;
                }
                Component clone = go.AttachNew(component.GetType());
                map[component] = clone;
                pairs.Add(new KeyValuePair<Component, Component>(component, clone));
            }
            foreach (Transform child in source._children.ToArray())
            {
                GameObject childClone = CloneObjects(child, map, pairs);
                Link(childClone.transform, go.transform);
            }
            return go;
        }

        private static object New(Type type)
        {
            return type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true)
                : RuntimeHelpers.GetUninitializedObject(type);
        }

        // The stand-ins keep their state in plain fields, so all of theirs are copied; other types
        // (the plug-in's scripts) get what Unity would serialize: public or [SerializeField] fields.
        private static void CopyFields(object source, object target, Type stopAt, Dictionary<object, object> map, int depth)
        {
            for (Type t = source.GetType(); t != null && t != stopAt && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                bool standIn = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (t == typeof(Transform) && (f.Name == nameof(Transform._parent) || f.Name == nameof(Transform._children)))
                    {
                        continue;
                    }
                    if (!standIn && !IsSerialized(f))
                    {
                        continue;
                    }
                    f.SetValue(target, CopyValue(f.GetValue(source), map, depth));
                }
            }
        }

        private static bool IsSerialized(FieldInfo f)
        {
            if (f.IsInitOnly || (f.Attributes & FieldAttributes.NotSerialized) != 0 || !(f.IsPublic || f.IsDefined(typeof(SerializeField), true)))
            {
                return false;
            }
            return IsSerializableType(f.FieldType, true);
        }

        private static bool IsSerializableType(Type type, bool allowCollection)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type))
            {
                return true;
            }
            if (allowCollection && type.IsArray && type.GetArrayRank() == 1)
            {
                return IsSerializableType(type.GetElementType(), false);
            }
            if (allowCollection && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                return IsSerializableType(type.GetGenericArguments()[0], false);
            }
            if (typeof(Delegate).IsAssignableFrom(type) || type.IsAbstract || type.IsInterface || type.Assembly == typeof(object).Assembly)
            {
                return false;
            }
            return type.Assembly == typeof(Object).Assembly && type.IsValueType || IsMarkedSerializable(type);
        }

        private static bool IsMarkedSerializable(Type type) => (type.Attributes & TypeAttributes.Serializable) != 0;

        private static object CopyValue(object value, Dictionary<object, object> map, int depth)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object unityObject:
                    return map.TryGetValue(unityObject, out object clone) ? clone : unityObject;
                case UnityEventBase unityEvent:
                    // Listeners added at run time are not part of a copy.
                    return New(unityEvent.GetType());
                case string _:
                case Delegate _:
                    return value;
            }
            Type type = value.GetType();
            if (type.IsValueType || depth >= MaxDepth)
            {
                return value;
            }
            if (map.TryGetValue(value, out object done))
            {
                return done;
            }
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                map[value] = copy;
                if (!type.GetElementType().IsValueType)
                {
                    for (int i = 0; i < copy.Length; i++)
                    {
                        copy.SetValue(CopyValue(array.GetValue(i), map, depth + 1), i);
                    }
                }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(type);
                map[value] = copy;
                foreach (object item in (IList)value)
                {
                    copy.Add(CopyValue(item, map, depth + 1));
                }
                return copy;
            }
            if (type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(Dictionary<,>) || type.GetGenericTypeDefinition() == typeof(HashSet<>)))
            {
                object copy = Activator.CreateInstance(type, value);
                map[value] = copy;
                return copy;
            }
            // Unlike Unity, whose serializer copies a plain serializable class inline at each
            // field, an object reached from two fields is cloned once and both clone fields share
            // it, and a null field stays null where Unity would hold a new default instance.
            if (IsMarkedSerializable(type) && type.Assembly != typeof(object).Assembly && !type.IsAbstract)
            {
                object copy = New(type);
                map[value] = copy;
                CopyFields(value, copy, typeof(object), map, depth + 1);
                return copy;
            }
            return value;
        }
    }
}
