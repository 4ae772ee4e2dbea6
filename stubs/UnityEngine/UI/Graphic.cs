// Stand-in for Unity UI's Graphic, MaskableGraphic, VertexHelper and UIVertex (UnityEngine.UI): colour, material and the built vertices kept; nothing drawn.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0;

        public static UIVertex simpleVert = new UIVertex
        {
            position = Vector3.zero,
            normal = Vector3.back,
            tangent = new Vector4(1f, 0f, 0f, -1f),
            color = new Color32(255, 255, 255, 255)
        };
    }
}

namespace UnityEngine.UI
{
    public enum CanvasUpdate { Prelayout, Layout, PostLayout, PreRender, LatePreRender }

    public sealed class VertexHelper : System.IDisposable
    {
        private readonly List<UIVertex> _vertices = new List<UIVertex>();
        private readonly List<int> _indices = new List<int>();

        public VertexHelper() { }

        public int currentVertCount => _vertices.Count;

        public void Clear()
        {
            _vertices.Clear();
            _indices.Clear();
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            UIVertex v = UIVertex.simpleVert;
            v.position = position;
            v.color = color;
            v.uv0 = uv0;
            _vertices.Add(v);
        }

        public void AddVert(UIVertex v) => _vertices.Add(v);

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            _indices.Add(idx0);
            _indices.Add(idx1);
            _indices.Add(idx2);
        }

        public void AddUIVertexQuad(UIVertex[] verts)
        {
            int start = _vertices.Count;
            for (int i = 0; i < 4; i++)
            {
                _vertices.Add(verts[i]);
            }
            AddTriangle(start, start + 1, start + 2);
            AddTriangle(start + 2, start + 3, start);
        }

        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = _vertices[i];

        public void SetUIVertex(UIVertex vertex, int i) => _vertices[i] = vertex;

        /// <summary>
        /// Dispose only empties the lists, so the helper stays usable, unlike Unity's, which
        /// returns its lists to a pool so that later use fails.
        /// </summary>
        public void Dispose() => Clear();

        internal List<UIVertex> Vertices => _vertices;
        internal List<int> Indices => _indices;
    }

    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        private static Material _defaultMaterial;

        protected Material m_Material;
        private Color _color = Color.white;
        private bool _verticesDirty = true;

        public static Material defaultGraphicMaterial => _defaultMaterial != null ? _defaultMaterial : _defaultMaterial = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };

        public virtual Color color
        {
            get => _color;
            set
            {
                if (_color != value)
                {
                    _color = value;
                    SetVerticesDirty();
                }
            }
        }

        public virtual bool raycastTarget { get; set; } = true;

        public virtual Material defaultMaterial => defaultGraphicMaterial;

        public virtual Material material
        {
            get => m_Material != null ? m_Material : defaultMaterial;
            set
            {
                m_Material = value;
                SetMaterialDirty();
            }
        }

        public virtual Texture mainTexture => Texture2D.whiteTexture;

        public RectTransform rectTransform => transform as RectTransform;

        public Canvas canvas
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Canvas found = t.GetComponent<Canvas>();
                    if (found != null && found.isActiveAndEnabled)
                    {
                        return found;
                    }
                }
                return null;
            }
        }

        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>();

        public virtual void SetAllDirty()
        {
            SetLayoutDirty();
            SetVerticesDirty();
            SetMaterialDirty();
        }

        /// <summary>
        /// Both marking methods do nothing in this stub, while Unity registers the graphic for a
        /// layout or material rebuild.
        /// </summary>
        public virtual void SetLayoutDirty() { }

        public virtual void SetVerticesDirty() => _verticesDirty = true;

        public virtual void SetMaterialDirty() { }

        public virtual void Rebuild(CanvasUpdate update)
        {
            // Only the geometry is regenerated at PreRender, unlike Unity, which also updates a
            // dirty material at that stage.
            if (update == CanvasUpdate.PreRender)
            {
                UpdateGeometry();
            }
        }

        // The fade happens at once: the end alpha is applied to the canvas renderer.
        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) => canvasRenderer.SetAlpha(alpha);

        protected virtual void UpdateGeometry()
        {
            // Unity also passes the helper to the object's IMeshModifier components before filling
            // the mesh, but none are called here.
            var vh = new VertexHelper();
            OnPopulateMesh(vh);
            canvasRenderer.SetMesh(vh.Vertices, vh.Indices);
            _verticesDirty = false;
        }

        // The default mesh is one quad over the rect in the graphic's colour.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = rectTransform != null ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        protected override void OnEnable() => SetAllDirty();

        internal void RebuildIfDirty()
        {
            if (_verticesDirty)
            {
                Rebuild(CanvasUpdate.PreRender);
            }
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
        public bool isMaskingGraphic { get; set; }

        /// <summary>
        /// Both are empty in this stub, while Unity recomputes rect-mask clipping and stencil
        /// masking.
        /// </summary>
        public virtual void RecalculateClipping() { }

        public virtual void RecalculateMasking() { }
    }
}
