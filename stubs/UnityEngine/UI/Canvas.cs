// Stand-in for Unity's Canvas and CanvasRenderer (UnityEngine): sorting and mode kept; a root screen-space canvas sits over the Screen; graphics rebuild their meshes on ForceUpdateCanvases.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        private RenderMode _renderMode;
        private float _scaleFactor = 1f;

        public RenderMode renderMode
        {
            get => _renderMode;
            set
            {
                _renderMode = value;
                PlaceOnScreen();
            }
        }

        public float scaleFactor
        {
            get => _scaleFactor;
            set
            {
                _scaleFactor = value;
                PlaceOnScreen();
            }
        }

        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public Camera worldCamera { get; set; }
        public bool pixelPerfect { get; set; }

        public bool isRootCanvas
        {
            get
            {
                for (Transform t = transform != null ? transform.parent : null; t != null; t = t.parent)
                {
                    Canvas above = t.GetComponent<Canvas>();
                    if (above != null && above.enabled)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform != null ? transform.parent : null; t != null; t = t.parent)
                {
                    Canvas above = t.GetComponent<Canvas>();
                    if (above != null && above.enabled)
                    {
                        root = above;
                    }
                }
                return root;
            }
        }

        // Rebuilds the mesh of every graphic marked dirty (Unity does this before each frame is drawn).
        public static void ForceUpdateCanvases()
        {
            // No layout pass runs here, unlike Unity, whose ForceUpdateCanvases also runs the
            // layout and other canvas update stages.
            foreach (UI.Graphic graphic in FindObjectsOfType<UI.Graphic>())
            {
                if (graphic != null && graphic.isActiveAndEnabled)
                {
                    graphic.RebuildIfDirty();
                }
            }
        }

        private void Awake() => PlaceOnScreen();

        private void OnEnable() => PlaceOnScreen();

        // A root screen-space canvas covers the Screen: centred on it, one canvas unit per scaled pixel.
        internal void PlaceOnScreen()
        {
            // A ScreenSpaceCamera canvas is placed in screen pixels like an overlay in this stub,
            // unlike Unity, which puts it in front of worldCamera at its plane distance.
            if (transform is RectTransform rt && isRootCanvas && _renderMode != RenderMode.WorldSpace)
            {
                float scale = _scaleFactor > 0f ? _scaleFactor : 1f;
                rt.localRotation = Quaternion.identity;
                rt.localScale = new Vector3(scale, scale, scale);
                rt.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
                rt.Layout();
            }
        }
    }

    public sealed class CanvasRenderer : Component
    {
        private float _alpha = 1f;
        private Color _color = Color.white;
        private List<UIVertex> _vertices = new List<UIVertex>();
        private List<int> _indices = new List<int>();

        public int vertexCount => _vertices.Count;

        public void SetAlpha(float alpha) => _alpha = alpha;
        public float GetAlpha() => _alpha;
        public void SetColor(Color color) => _color = color;
        public Color GetColor() => _color;

        public void Clear()
        {
            _vertices = new List<UIVertex>();
            _indices = new List<int>();
        }

        internal void SetMesh(List<UIVertex> vertices, List<int> indices)
        {
            _vertices = new List<UIVertex>(vertices);
            _indices = new List<int>(indices);
        }

        internal List<UIVertex> Vertices => _vertices;
        internal List<int> Indices => _indices;
    }
}
