// The host's hook of the Unity stand-in (not part of Unity's API): keeps the live objects and runs frames like Unity's engine loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class StubHost
    {
        private static readonly List<GameObject> _gameObjects = new List<GameObject>();
        private static readonly List<WeakReference<Object>> _assets = new List<WeakReference<Object>>();
        private static readonly List<KeyValuePair<Object, float>> _pendingDestroy = new List<KeyValuePair<Object, float>>();
        private static readonly HashSet<Object> _beingDestroyed = new HashSet<Object>();
        private static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        private static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> _messages = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();
        private static readonly Dictionary<Type, int> _executionOrder = new Dictionary<Type, int>();
        private static int _fixedSteps;
        private static int _assetsSincePrune;

        internal static bool InFrame { get; private set; }

        // Raised while a scene loads, after the old scene's objects are gone and before sceneLoaded,
        // so the host can build the new scene's objects (as the scene file would in the game).
        public static event Action<Scene> SceneLoading;

        public static Vector3 MousePosition
        {
            get => Input._mousePosition;
            set => Input._mousePosition = value;
        }

        public static string PersistentDataPath
        {
            get => Application.persistentDataPath;
            set => Application.SetPersistentDataPath(value);
        }

        // Makes Resources.Load(path) answer the given asset.
        public static void RegisterResource(string path, Object asset) => Resources.Register(path, asset);

        public static void PressKey(KeyCode key) => Input.Press(key);

        public static void ReleaseKey(KeyCode key) => Input.Release(key);

        public static void RunFrames(int count, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < count; i++)
            {
                RunFrame(deltaTime);
            }
        }

        // One frame in Unity's order: Start, FixedUpdate steps, Update, coroutines, LateUpdate,
        // end-of-frame coroutines, then the destroys and scene loads asked for during the frame.
        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            if (InFrame)
            {
                throw new InvalidOperationException("RunFrame called from inside a frame.");
            }
            InFrame = true;
            try
            {
                Time.BeginFrame(deltaTime);
                Input.BeginFrame();
                RunStarts();
                while (Time.NextFixedStep())
                {
                    Send(Targets("FixedUpdate"), "FixedUpdate");
                    Physics.SendTriggerStays();
                    _fixedSteps++;
                    ResumeCoroutines(Phase.Fixed);
                }
                Time.EndFixedSteps();
                RunStarts();
                Send(Targets("Update"), "Update");
                ResumeCoroutines(Phase.Update);
                Send(Targets("LateUpdate"), "LateUpdate");
                ResumeCoroutines(Phase.EndOfFrame);
                RunPendingDestroys();
            }
            finally
            {
                InFrame = false;
                Input.EndFrame();
            }
            SceneManager.RunPendingLoad();
        }

        // Destroys every object (DontDestroyOnLoad ones too), stops coroutines and starts time,
        // input and scenes afresh. Assets and event subscriptions stay, as they would in a running game.
        public static void Reset()
        {
            // OnDestroy handlers may make new objects; those go too, within a few rounds.
            for (int round = 0; round < 8 && _gameObjects.Count > 0; round++)
            {
                foreach (GameObject go in _gameObjects.ToArray())
                {
                    if (Object.IsAlive(go) && go.transform._parent == null)
                    {
                        DestroyNow(go);
                    }
                }
            }
            _gameObjects.Clear();
            _pendingDestroy.Clear();
            _coroutines.Clear();
            _fixedSteps = 0;
            Time.Reset();
            Input.Reset();
            SceneManager.Reset();
        }

        internal static void RaiseSceneLoading(Scene scene) => SceneLoading?.Invoke(scene);

        internal static void RegisterGameObject(GameObject go) => _gameObjects.Add(go);

        internal static void RegisterAsset(Object asset)
        {
            _assets.Add(new WeakReference<Object>(asset));
            if (++_assetsSincePrune >= 4096)
            {
                _assetsSincePrune = 0;
                _assets.RemoveAll(w => !w.TryGetTarget(out Object o) || o._destroyed);
            }
        }

        internal static GameObject[] LiveGameObjects() => _gameObjects.FindAll(go => !go._destroyed).ToArray();

        internal static List<Object> LiveAssets()
        {
            var live = new List<Object>();
            _assets.RemoveAll(w => !w.TryGetTarget(out Object o) || o._destroyed);
            foreach (WeakReference<Object> w in _assets)
            {
                if (w.TryGetTarget(out Object o))
                {
                    live.Add(o);
                }
            }
            return live;
        }

        internal static int RootIndex(GameObject go)
        {
            int index = 0;
            foreach (GameObject other in _gameObjects)
            {
                if (other == go)
                {
                    return index;
                }
                if (IsRootIn(other, go._scene))
                {
                    index++;
                }
            }
            return -1;
        }

        internal static void SetRootIndex(GameObject go, int index)
        {
            _gameObjects.Remove(go);
            int seen = 0;
            for (int i = 0; i < _gameObjects.Count; i++)
            {
                if (IsRootIn(_gameObjects[i], go._scene) && seen++ == index)
                {
                    _gameObjects.Insert(i, go);
                    return;
                }
            }
            _gameObjects.Add(go);
        }

        private static bool IsRootIn(GameObject go, int scene) => !go._destroyed && go.transform._parent == null && go._scene == scene;

        // ---- Lifecycle messages ----

        internal static bool IsEnabledFlag(Component c) => !(c is Behaviour b) || b._enabled;

        internal static void Awaken(Component c)
        {
            if (c._awoken || c._destroyed)
            {
                return;
            }
            c._awoken = true;
            Send(c, "Awake");
        }

        internal static void Enable(Component c)
        {
            if (c._onEnableCalled || c._destroyed)
            {
                return;
            }
            c._onEnableCalled = true;
            Send(c, "OnEnable");
        }

        internal static void Disable(Component c)
        {
            if (!c._onEnableCalled)
            {
                return;
            }
            c._onEnableCalled = false;
            Send(c, "OnDisable");
        }

        // The subtree's activeInHierarchy before a change, for ApplyActivation to compare against.
        internal static List<KeyValuePair<GameObject, bool>> SnapshotActivation(GameObject root)
        {
            var list = new List<KeyValuePair<GameObject, bool>>();
            Collect(root.transform, list);
            return list;
        }

        private static void Collect(Transform t, List<KeyValuePair<GameObject, bool>> list)
        {
            list.Add(new KeyValuePair<GameObject, bool>(t._gameObject, t._gameObject.activeInHierarchy));
            foreach (Transform child in t._children)
            {
                Collect(child, list);
            }
        }

        // Sends Awake/OnEnable to what became active and OnDisable to what became inactive.
        internal static void ApplyActivation(List<KeyValuePair<GameObject, bool>> before)
        {
            foreach (KeyValuePair<GameObject, bool> entry in before)
            {
                GameObject go = entry.Key;
                if (go._destroyed || go.activeInHierarchy == entry.Value)
                {
                    continue;
                }
                foreach (Component c in go._components.ToArray())
                {
                    if (c._destroyed)
                    {
                        continue;
                    }
                    if (entry.Value)
                    {
                        Disable(c);
                        if (c is MonoBehaviour mb)
                        {
                            StopCoroutines(mb, _ => true);
                        }
                    }
                    else if (go.activeInHierarchy)
                    {
                        Awaken(c);
                        if (go.activeInHierarchy && IsEnabledFlag(c))
                        {
                            Enable(c);
                        }
                    }
                }
            }
        }

        internal static void Send(Component c, string message) => Invoke(c, FindMessage(c.GetType(), message));

        // A message with its one argument (a physics report) to the object's components that have it.
        internal static void Send(GameObject go, string message, Collider argument)
        {
            foreach (Component c in go._components.ToArray())
            {
                if (!c._destroyed)
                {
                    Invoke(c, FindMessage(c.GetType(), message, typeof(Collider)), argument);
                }
            }
        }

        // Calls the component's message, if it has one, and runs it as a coroutine where it is one.
        private static void Invoke(Component c, MethodInfo method, params object[] arguments)
        {
            if (method == null)
            {
                return;
            }
            try
            {
                object result = method.Invoke(c, arguments.Length == 0 ? null : arguments);
                // Any message that returns an IEnumerator runs as a coroutine in this stub, Update
                // included; Unity runs only some messages, such as Start, as coroutines and
                // reports an Update that returns IEnumerator as a script error.
                if (result is IEnumerator routine && c is MonoBehaviour mb && mb._gameObject.activeInHierarchy)
                {
                    StartCoroutine(mb, routine);
                }
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, c);
            }
        }

        internal static void SendToAsset(Object asset, string message)
        {
            MethodInfo method = FindMessage(asset.GetType(), message);
            if (method == null)
            {
                return;
            }
            try
            {
                method.Invoke(asset, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, asset);
            }
        }

        private static void Send(List<Component> targets, string message)
        {
            foreach (Component c in targets)
            {
                if (!c._destroyed && c._gameObject.activeInHierarchy && IsEnabledFlag(c))
                {
                    Send(c, message);
                }
            }
        }

        // Unity finds messages by name on the script's class or any base class, public or private.
        private static MethodInfo FindMessage(Type type, string message, Type argument = null)
        {
            var key = new KeyValuePair<Type, string>(type, argument == null ? message : message + "(" + argument.Name + ")");
            lock (_messages)
            {
                if (_messages.TryGetValue(key, out MethodInfo cached))
                {
                    return cached;
                }
                MethodInfo found = null;
                for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
                {
                    found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null,
                        argument == null ? Type.EmptyTypes : new[] { argument }, null);
                    if (found != null && !found.ContainsGenericParameters)
                    {
                        break;
                    }
                    found = null;
                }
                _messages[key] = found;
                return found;
            }
        }

        private static int ExecutionOrder(Type type)
        {
            lock (_executionOrder)
            {
                if (!_executionOrder.TryGetValue(type, out int order))
                {
                    var attribute = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
                    order = attribute?.order ?? 0;
                    _executionOrder[type] = order;
                }
                return order;
            }
        }

        // Started components on active objects that have the message, in execution order.
        private static List<Component> Targets(string message)
        {
            var targets = new List<Component>();
            foreach (GameObject go in _gameObjects.ToArray())
            {
                if (go._destroyed || !go.activeInHierarchy)
                {
                    continue;
                }
                foreach (Component c in go._components)
                {
                    if (!c._destroyed && c._started && IsEnabledFlag(c) && FindMessage(c.GetType(), message) != null)
                    {
                        targets.Add(c);
                    }
                }
            }
            return SortByExecutionOrder(targets);
        }

        private static List<Component> SortByExecutionOrder(List<Component> list)
        {
            var indexed = new List<KeyValuePair<int, Component>>();
            for (int i = 0; i < list.Count; i++)
            {
                indexed.Add(new KeyValuePair<int, Component>(i, list[i]));
            }
            indexed.Sort((a, b) =>
            {
                int byOrder = ExecutionOrder(a.Value.GetType()).CompareTo(ExecutionOrder(b.Value.GetType()));
                // Components with equal execution order run in the order of the host's object list
                // and each object's component list; Unity leaves that order undefined, so the game
                // may run them differently.
                return byOrder != 0 ? byOrder : a.Key.CompareTo(b.Key);
            });
            return indexed.ConvertAll(p => p.Value);
        }

        private static void RunStarts()
        {
            var pending = new List<Component>();
            foreach (GameObject go in _gameObjects.ToArray())
            {
                if (go._destroyed || !go.activeInHierarchy)
                {
                    continue;
                }
                foreach (Component c in go._components)
                {
                    if (!c._destroyed && c._awoken && !c._started && IsEnabledFlag(c))
                    {
                        pending.Add(c);
                    }
                }
            }
            foreach (Component c in SortByExecutionOrder(pending))
            {
                if (!c._destroyed && !c._started && c._gameObject.activeInHierarchy && IsEnabledFlag(c))
                {
                    c._started = true;
                    Send(c, "Start");
                }
            }
        }

        // ---- Destroy ----

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            _pendingDestroy.Add(new KeyValuePair<Object, float>(obj, Time.time + Math.Max(0f, delay)));
        }

        private static void RunPendingDestroys()
        {
            var due = new List<Object>();
            for (int i = 0; i < _pendingDestroy.Count; i++)
            {
                if (_pendingDestroy[i].Value <= Time.time)
                {
                    due.Add(_pendingDestroy[i].Key);
                    _pendingDestroy.RemoveAt(i--);
                }
            }
            foreach (Object obj in due)
            {
                if (Object.IsAlive(obj))
                {
                    DestroyNow(obj);
                }
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj._destroyed || !_beingDestroyed.Add(obj))
            {
                return;
            }
            try
            {
                switch (obj)
                {
                    case GameObject go:
                        DestroyGameObject(go);
                        break;
                    case Transform _:
                        Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                        return;
                    case Component c:
                        DestroyComponent(c);
                        break;
                    default:
                        SendToAsset(obj, "OnDisable");
                        SendToAsset(obj, "OnDestroy");
                        obj._destroyed = true;
                        break;
                }
            }
            finally
            {
                _beingDestroyed.Remove(obj);
            }
        }

        private static void DestroyComponent(Component c)
        {
            Disable(c);
            if (c is MonoBehaviour mb)
            {
                StopCoroutines(mb, _ => true);
            }
            if (c._awoken)
            {
                Send(c, "OnDestroy");
            }
            c._gameObject.RemoveComponent(c);
            c._destroyed = true;
        }

        private static void DestroyGameObject(GameObject go)
        {
            var subtree = SnapshotActivation(go);
            foreach (KeyValuePair<GameObject, bool> entry in subtree)
            {
                foreach (Component c in entry.Key._components.ToArray())
                {
                    Disable(c);
                    if (c is MonoBehaviour mb)
                    {
                        StopCoroutines(mb, _ => true);
                    }
                }
            }
            foreach (KeyValuePair<GameObject, bool> entry in subtree)
            {
                foreach (Component c in entry.Key._components.ToArray())
                {
                    if (c._awoken && !c._destroyed)
                    {
                        Send(c, "OnDestroy");
                    }
                }
            }
            Transform t = go.transform;
            if (t._parent != null)
            {
                t._parent._children.Remove(t);
                t._parent = null;
            }
            foreach (KeyValuePair<GameObject, bool> entry in subtree)
            {
                foreach (Component c in entry.Key._components)
                {
                    c._destroyed = true;
                }
                entry.Key._destroyed = true;
                _gameObjects.Remove(entry.Key);
            }
        }

        // ---- Coroutines ----

        private enum Phase
        {
            Fixed,
            Update,
            EndOfFrame
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            _coroutines.Add(coroutine);
            Advance(coroutine);
            return coroutine;
        }

        internal static void StopCoroutines(MonoBehaviour owner, Predicate<Coroutine> match)
        {
            foreach (Coroutine c in _coroutines)
            {
                if (c._owner == (object)owner && match(c))
                {
                    c._done = true;
                }
            }
            _coroutines.RemoveAll(c => c._done);
        }

        // Runs the coroutine until it yields something to wait for, or ends.
        private static void Advance(Coroutine co)
        {
            while (!co._done)
            {
                if (co._stack.Count == 0)
                {
                    co._done = true;
                    return;
                }
                IEnumerator top = co._stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, co._owner);
                    co._done = true;
                    return;
                }
                if (!moved)
                {
                    co._stack.Pop();
                    continue;
                }
                object current = top.Current;
                co._waitFor = current;
                co._waitFrame = Time.frameCount;
                co._waitFixedStep = _fixedSteps;
                switch (current)
                {
                    case WaitForSeconds seconds:
                        co._waitUntil = Time.time + seconds._seconds;
                        return;
                    case CustomYieldInstruction custom:
                        if (custom.keepWaiting)
                        {
                            return;
                        }
                        continue;
                    case IEnumerator nested:
                        co._stack.Push(nested);
                        continue;
                    default:
                        return;
                }
            }
        }

        private static bool IsReady(Coroutine co, Phase phase)
        {
            switch (co._waitFor)
            {
                case WaitForFixedUpdate _:
                    return phase == Phase.Fixed && _fixedSteps > co._waitFixedStep;
                case WaitForEndOfFrame _:
                    return phase == Phase.EndOfFrame && Time.frameCount >= co._waitFrame;
                case Coroutine other:
                    return phase == Phase.Update && other._done;
                case WaitForSeconds _:
                    return phase == Phase.Update && Time.frameCount > co._waitFrame && Time.time >= co._waitUntil;
                case CustomYieldInstruction custom:
                    return phase == Phase.Update && Time.frameCount > co._waitFrame && !custom.keepWaiting;
                default:
                    return phase == Phase.Update && Time.frameCount > co._waitFrame;
            }
        }

        private static void ResumeCoroutines(Phase phase)
        {
            foreach (Coroutine co in _coroutines.ToArray())
            {
                if (co._done)
                {
                    continue;
                }
                MonoBehaviour owner = co._owner;
                if (!Object.IsAlive(owner) || !owner._gameObject.activeInHierarchy)
                {
                    co._done = true;
                    continue;
                }
                if (IsReady(co, phase))
                {
                    Advance(co);
                }
            }
            _coroutines.RemoveAll(c => c._done);
        }
    }
}
