// Stand-in for Unity's GameObject (UnityEngine): components, activation, tags, layers and lookups.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        [ThreadStatic]
        internal static GameObject ConstructingOwner;

        private static readonly Dictionary<Type, Type[]> _requiredTypes = new Dictionary<Type, Type[]>();

        internal readonly List<Component> _components = new List<Component>();
        internal int _scene;
        internal bool _activeSelf = true;
        private Transform _transform;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            _scene = SceneManagement.SceneManager.ActiveHandle;
            _transform = (Transform)CreateComponent(typeof(Transform));
            _components.Add(_transform);
            StubHost.RegisterGameObject(this);
            foreach (Type type in components ?? Type.EmptyTypes)
            {
                AddComponent(type);
            }
        }

        public Transform transform => _transform;

        public GameObject gameObject => this;

        /// <summary>
        /// Any string is accepted here. Unity throws a UnityException when the tag is not defined
        /// in the Tag Manager.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        /// <summary>
        /// There is no range check here. Unity logs an error for a layer outside 0 to 31.
        /// </summary>
        public int layer { get; set; }

        public bool isStatic { get; set; }

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (!_activeSelf)
                {
                    return false;
                }
                Transform parent = _transform?._parent;
                return parent == null || parent._gameObject.activeInHierarchy;
            }
        }

        public SceneManagement.Scene scene => new SceneManagement.Scene(_transform.root._gameObject._scene);

        public void SetActive(bool value)
        {
            if (_activeSelf == value)
            {
                return;
            }
            var before = StubHost.SnapshotActivation(this);
            _activeSelf = value;
            StubHost.ApplyActivation(before);
        }

        public bool CompareTag(string tag) => this.tag == tag;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent asking for invalid type " + componentType);
                return null;
            }
            foreach (Type required in RequiredTypes(componentType))
            {
                if (GetComponent(required) == null)
                {
                    AddComponent(required);
                }
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                return ReplaceTransform(componentType);
            }
            Component component = AttachNew(componentType);
            if (activeInHierarchy)
            {
                StubHost.Awaken(component);
                if (activeInHierarchy && StubHost.IsEnabledFlag(component))
                {
                    StubHost.Enable(component);
                }
            }
            return component;
        }

        // Creates and attaches a component without sending it any message (used by AddComponent and Instantiate).
        internal Component AttachNew(Type componentType)
        {
            Component component = CreateComponent(componentType);
            _components.Add(component);
            return component;
        }

        private Component CreateComponent(Type componentType)
        {
            GameObject previous = ConstructingOwner;
            ConstructingOwner = this;
            try
            {
                var component = (Component)Activator.CreateInstance(componentType, true);
                component._gameObject = this;
                return component;
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            finally
            {
                ConstructingOwner = previous;
            }
        }

        // Unity swaps the plain Transform for a RectTransform (or other Transform subclass) in place.
        internal Transform ReplaceTransform(Type transformType)
        {
            Transform old = _transform;
            if (transformType.IsInstanceOfType(old))
            {
                return old;
            }
            var replacement = (Transform)CreateComponent(transformType);
            replacement.TakeOver(old);
            _components[0] = replacement;
            _transform = replacement;
            old._destroyed = true;
            return replacement;
        }

        internal void RemoveComponent(Component component) => _components.Remove(component);

        private static Type[] RequiredTypes(Type componentType)
        {
            lock (_requiredTypes)
            {
                if (!_requiredTypes.TryGetValue(componentType, out Type[] types))
                {
                    var list = new List<Type>();
                    foreach (RequireComponent attribute in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                    {
                        foreach (Type t in new[] { attribute.m_Type0, attribute.m_Type1, attribute.m_Type2 })
                        {
                            if (t != null && t != componentType && !list.Contains(t))
                            {
                                list.Add(t);
                            }
                        }
                    }
                    types = list.ToArray();
                    _requiredTypes[componentType] = types;
                }
                return types;
            }
        }

        public T GetComponent<T>()
        {
            foreach (Component c in _components)
            {
                if (c is T found && IsAlive(c))
                {
                    return found;
                }
            }
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in _components)
            {
                if (type.IsInstanceOfType(c) && IsAlive(c))
                {
                    return c;
                }
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var result = new List<T>();
            GetComponents(result);
            return result.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in _components)
            {
                if (c is T found && IsAlive(c))
                {
                    results.Add(found);
                }
            }
        }

        public Component[] GetComponents(Type type)
        {
            return _components.FindAll(c => type.IsInstanceOfType(c) && IsAlive(c)).ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (Component c in InChildren(includeInactive))
            {
                if (c is T found)
                {
                    return found;
                }
            }
            return default;
        }

        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            foreach (Component c in InChildren(includeInactive))
            {
                if (type.IsInstanceOfType(c))
                {
                    return c;
                }
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            GetComponentsInChildren(includeInactive, result);
            return result.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            foreach (Component c in InChildren(includeInactive))
            {
                if (c is T found)
                {
                    results.Add(found);
                }
            }
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var result = new List<Component>();
            foreach (Component c in InChildren(includeInactive))
            {
                if (type.IsInstanceOfType(c))
                {
                    result.Add(c);
                }
            }
            return result.ToArray();
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            foreach (Component c in InParents(includeInactive))
            {
                if (c is T found)
                {
                    return found;
                }
            }
            return default;
        }

        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);

        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            foreach (Component c in InParents(includeInactive))
            {
                if (type.IsInstanceOfType(c))
                {
                    return c;
                }
            }
            return null;
        }

        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var result = new List<T>();
            foreach (Component c in InParents(includeInactive))
            {
                if (c is T found)
                {
                    result.Add(found);
                }
            }
            return result.ToArray();
        }

        public Component[] GetComponentsInParent(Type type, bool includeInactive = false)
        {
            var result = new List<Component>();
            foreach (Component c in InParents(includeInactive))
            {
                if (type.IsInstanceOfType(c))
                {
                    result.Add(c);
                }
            }
            return result.ToArray();
        }

        // Components of this object and its descendants, depth first, self first.
        private IEnumerable<Component> InChildren(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                yield break;
            }
            foreach (Component c in _components.ToArray())
            {
                if (IsAlive(c))
                {
                    yield return c;
                }
            }
            foreach (Transform child in _transform._children.ToArray())
            {
                foreach (Component c in child._gameObject.InChildren(includeInactive))
                {
                    yield return c;
                }
            }
        }

        private IEnumerable<Component> InParents(bool includeInactive)
        {
            for (Transform t = _transform; t != null; t = t._parent)
            {
                GameObject go = t._gameObject;
                if (!includeInactive && !go.activeInHierarchy)
                {
                    continue;
                }
                foreach (Component c in go._components.ToArray())
                {
                    if (IsAlive(c))
                    {
                        yield return c;
                    }
                }
            }
        }

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            string trimmed = name.TrimStart('/');
            int slash = trimmed.IndexOf('/');
            foreach (GameObject go in StubHost.LiveGameObjects())
            {
                if (!go.activeInHierarchy)
                {
                    continue;
                }
                if (slash < 0)
                {
                    if (go.name == trimmed && (!name.StartsWith("/") || go._transform._parent == null))
                    {
                        return go;
                    }
                    continue;
                }
                if (go._transform._parent == null && go.name == trimmed.Substring(0, slash))
                {
                    Transform found = go._transform.Find(trimmed.Substring(slash + 1));
                    if (found != null && found._gameObject.activeInHierarchy)
                    {
                        return found._gameObject;
                    }
                }
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Vector3 half;
            switch (type)
            {
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    half = new Vector3(0.5f, 1f, 0.5f);
                    break;
                case PrimitiveType.Plane:
                    half = new Vector3(5f, 0f, 5f);
                    break;
                case PrimitiveType.Quad:
                    half = new Vector3(0.5f, 0.5f, 0f);
                    break;
                default:
                    half = new Vector3(0.5f, 0.5f, 0.5f);
                    break;
            }
            Mesh mesh = BoxMesh(type.ToString(), half);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            switch (type)
            {
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                default:
                    go.AddComponent<MeshCollider>().sharedMesh = mesh;
                    break;
            }
            return go;
        }

        // The primitive's shape is reduced to its bounding box: eight corners and twelve triangles.
        private static Mesh BoxMesh(string name, Vector3 half)
        {
            var vertices = new Vector3[8];
            for (int i = 0; i < 8; i++)
            {
                vertices[i] = new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z);
            }
            var mesh = new Mesh { name = name };
            mesh.vertices = vertices;
            mesh.triangles = new[]
            {
                0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4,
                2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5
            };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
