// Stand-in for Unity's scene management (UnityEngine.SceneManagement): scenes by handle, LoadScene clearing what is not kept.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public struct Scene : IEquatable<Scene>
    {
        private readonly int _handle;

        internal Scene(int handle)
        {
            _handle = handle;
        }

        public string name => SceneManager.Data(_handle)?.Name;

        public int buildIndex => SceneManager.Data(_handle)?.BuildIndex ?? -1;

        public bool IsValid() => SceneManager.Data(_handle) != null;

        public GameObject[] GetRootGameObjects()
        {
            var roots = new List<GameObject>();
            foreach (GameObject go in StubHost.LiveGameObjects())
            {
                if (go.transform._parent == null && go._scene == _handle)
                {
                    roots.Add(go);
                }
            }
            return roots.ToArray();
        }

        public bool Equals(Scene other) => _handle == other._handle;

        public override bool Equals(object other) => other is Scene s && Equals(s);

        public override int GetHashCode() => _handle;

        public static bool operator ==(Scene lhs, Scene rhs) => lhs._handle == rhs._handle;

        public static bool operator !=(Scene lhs, Scene rhs) => lhs._handle != rhs._handle;
    }

    public static class SceneManager
    {
        internal sealed class SceneData
        {
            internal string Name;
            internal int BuildIndex;
            internal bool Loaded;
        }

        /// <summary>
        /// The first scene is always named Main with build index 0 in this stub; in Unity the first
        /// scene is whichever scene is first in Build Settings.
        /// </summary>
        private const string FirstSceneName = "Main";
        private static readonly Dictionary<int, SceneData> _scenes = new Dictionary<int, SceneData>();
        private static readonly List<string> _buildNames = new List<string> { FirstSceneName };
        private static int _nextHandle;
        private static string _pendingName;
        private static LoadSceneMode _pendingMode;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        static SceneManager()
        {
            Reset();
        }

        internal static int ActiveHandle { get; private set; }

        internal static int DontDestroyOnLoadHandle { get; private set; }

        internal static SceneData Data(int handle) => _scenes.TryGetValue(handle, out SceneData data) ? data : null;

        public static Scene GetActiveScene() => new Scene(ActiveHandle);

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);

        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode)
        {
            // An out-of-range index still loads a scene here, named from the index; Unity logs an
            // error and loads nothing.
            LoadScene(sceneBuildIndex >= 0 && sceneBuildIndex < _buildNames.Count ? _buildNames[sceneBuildIndex] : "Scene " + sceneBuildIndex, mode);
        }

        // Unity loads on the next frame; here a load asked for during a frame happens when that frame ends,
        // and one asked for between frames happens at once.
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (StubHost.InFrame)
            {
                _pendingName = sceneName;
                _pendingMode = mode;
                return;
            }
            Load(sceneName, mode);
        }

        internal static void RunPendingLoad()
        {
            if (_pendingName == null)
            {
                return;
            }
            string name = _pendingName;
            _pendingName = null;
            Load(name, _pendingMode);
        }

        private static void Load(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (KeyValuePair<int, SceneData> scene in _scenes)
                {
                    if (scene.Key == DontDestroyOnLoadHandle || !scene.Value.Loaded)
                    {
                        continue;
                    }
                    foreach (GameObject root in new Scene(scene.Key).GetRootGameObjects())
                    {
                        Object.DestroyImmediate(root);
                    }
                    scene.Value.Loaded = false;
                }
            }
            int handle = Add(sceneName);
            var loaded = new Scene(handle);
            if (mode == LoadSceneMode.Single)
            {
                // Unity also raises activeSceneChanged when the active scene changes; this stub
                // has no such event.
                ActiveHandle = handle;
            }
            StubHost.RaiseSceneLoading(loaded);
            sceneLoaded?.Invoke(loaded, mode);
        }

        private static int Add(string sceneName)
        {
            // Any name is added to the build list and loads in this stub; Unity refuses a scene
            // missing from Build Settings and logs an error.
            if (!_buildNames.Contains(sceneName))
            {
                _buildNames.Add(sceneName);
            }
            int handle = ++_nextHandle;
            _scenes[handle] = new SceneData { Name = sceneName, BuildIndex = _buildNames.IndexOf(sceneName), Loaded = true };
            return handle;
        }

        // A fresh first scene and DontDestroyOnLoad scene; handles keep counting so old Scene values stay different.
        internal static void Reset()
        {
            _scenes.Clear();
            _pendingName = null;
            ActiveHandle = Add(FirstSceneName);
            DontDestroyOnLoadHandle = ++_nextHandle;
            _scenes[DontDestroyOnLoadHandle] = new SceneData { Name = "DontDestroyOnLoad", BuildIndex = -1, Loaded = true };
        }
    }
}
