// Stand-in for Unity's renderers (UnityEngine): Renderer, MeshRenderer, MeshFilter, SkinnedMeshRenderer, LineRenderer, TrailRenderer, SpriteRenderer; settings kept, nothing drawn.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LineAlignment { View, TransformZ }

    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        private bool[] _instanced = new bool[0];
        private MaterialPropertyBlock _block;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public bool forceRenderingOff { get; set; }
        /// <summary>
        /// Unity's isVisible is true only while some camera, including the scene view, sees the
        /// renderer. This stub does no culling: it reports true for any enabled renderer whose
        /// object is active in the hierarchy and not forced off.
        /// </summary>
        public bool isVisible => enabled && !forceRenderingOff && gameObject != null && gameObject.activeInHierarchy;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0)
                {
                    _materials = new Material[1];
                    _instanced = new bool[1];
                }
                _materials[0] = value;
                _instanced[0] = false;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set
            {
                _materials = value == null ? new Material[0] : (Material[])value.Clone();
                _instanced = new bool[_materials.Length];
            }
        }

        // Like Unity: the first read copies the shared material into this renderer's own instance.
        public Material material
        {
            get
            {
                if (_materials.Length == 0)
                {
                    return null;
                }
                Instance(0);
                return _materials[0];
            }
            set
            {
                sharedMaterial = value;
                _instanced[0] = true;
            }
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < _materials.Length; i++)
                {
                    Instance(i);
                }
                return (Material[])_materials.Clone();
            }
            set
            {
                sharedMaterials = value;
                for (int i = 0; i < _instanced.Length; i++)
                {
                    _instanced[i] = true;
                }
            }
        }

        public Bounds bounds
        {
            get
            {
                Bounds local;
                if (LocalBounds(out local))
                {
                    return TransformBounds(transform.localToWorldMatrix, local);
                }
                return new Bounds(transform.position, Vector3.zero);
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                _block = null;
                return;
            }
            _block ??= new MaterialPropertyBlock();
            _block.CopyFrom(properties);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (_block != null)
            {
                dest.CopyFrom(_block);
            }
        }

        // The mesh's own bounds, in this object's local space, where the renderer has one.
        internal virtual bool LocalBounds(out Bounds local)
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh != null)
            {
                local = filter.sharedMesh.bounds;
                return true;
            }
            local = default;
            return false;
        }

        internal static Bounds TransformBounds(Matrix4x4 matrix, Bounds local)
        {
            Vector3 centre = matrix.MultiplyPoint3x4(local.center);
            Vector3 e = local.extents;
            Vector3 x = matrix.MultiplyVector(new Vector3(e.x, 0f, 0f));
            Vector3 y = matrix.MultiplyVector(new Vector3(0f, e.y, 0f));
            Vector3 z = matrix.MultiplyVector(new Vector3(0f, 0f, e.z));
            var extents = new Vector3(
                Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x),
                Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y),
                Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z));
            return new Bounds(centre, extents * 2f);
        }

        private void Instance(int index)
        {
            if (_instanced[index] || _materials[index] == null)
            {
                return;
            }
            Material shared = _materials[index];
            _materials[index] = new Material(shared) { name = shared.name + " (Instance)" };
            _instanced[index] = true;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public sealed class MeshFilter : Component
    {
        private Mesh _mesh;
        private bool _instanced;

        public Mesh sharedMesh
        {
            get => _mesh;
            set
            {
                _mesh = value;
                _instanced = false;
            }
        }

        // Like Unity: the first read copies the shared mesh into this filter's own instance.
        public Mesh mesh
        {
            get
            {
                if (_mesh == null)
                {
                    _mesh = new Mesh();
                    _instanced = true;
                }
                else if (!_instanced)
                {
                    Mesh copy = _mesh.Duplicate();
                    copy.name = _mesh.name + " Instance";
                    _mesh = copy;
                    _instanced = true;
                }
                return _mesh;
            }
            set
            {
                _mesh = value;
                _instanced = true;
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private Bounds _localBounds;
        private bool _hasLocalBounds;

        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }

        // The bounds in the root bone's space; the mesh's own bounds until set.
        public Bounds localBounds
        {
            get => LocalBounds(out Bounds local) ? local : default;
            set
            {
                _localBounds = value;
                _hasLocalBounds = true;
            }
        }

        // Without bone motion the baked mesh is the shared mesh as it stands.
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);

        /// <summary>
        /// Unity bakes the mesh in its current skinned pose, applying bones and blend shapes, and
        /// useScale decides whether scale is kept. Here useScale is ignored and no bone or blend
        /// shape is applied. Only the vertices, normals, first UV channel and each submesh's
        /// triangles are copied from the shared mesh.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            mesh.Clear();
            if (sharedMesh == null)
            {
                return;
            }
            Mesh source = sharedMesh;
            mesh.vertices = source.vertices;
            mesh.normals = source.normals;
            mesh.uv = source.uv;
            mesh.subMeshCount = source.subMeshCount;
            for (int i = 0; i < source.subMeshCount; i++)
            {
                mesh.SetTriangles(source.GetTriangles(i), i);
            }
        }

        internal override bool LocalBounds(out Bounds local)
        {
            if (_hasLocalBounds)
            {
                local = _localBounds;
                return true;
            }
            if (sharedMesh != null)
            {
                local = sharedMesh.bounds;
                return true;
            }
            local = default;
            return false;
        }
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[2];

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve();
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }

        public int positionCount
        {
            get => _positions.Length;
            set => System.Array.Resize(ref _positions, Mathf.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;

        public Vector3 GetPosition(int index) => _positions[index];

        public void SetPositions(Vector3[] positions)
        {
            for (int i = 0; i < positions.Length && i < _positions.Length; i++)
            {
                _positions[i] = positions[i];
            }
        }

        internal override bool LocalBounds(out Bounds local)
        {
            local = default;
            if (_positions.Length == 0)
            {
                return false;
            }
            Matrix4x4 toLocal = useWorldSpace ? transform.worldToLocalMatrix : Matrix4x4.identity;
            Vector3 first = toLocal.MultiplyPoint3x4(_positions[0]);
            local = new Bounds(first, Vector3.zero);
            foreach (Vector3 p in _positions)
            {
                local.Encapsulate(toLocal.MultiplyPoint3x4(p));
            }
            return true;
        }
    }

    public sealed class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;

        internal override bool LocalBounds(out Bounds local)
        {
            if (sprite != null)
            {
                local = sprite.bounds;
                return true;
            }
            local = default;
            return false;
        }
    }
}
