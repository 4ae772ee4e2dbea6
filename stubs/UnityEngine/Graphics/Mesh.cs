// Stand-in for Unity's Mesh (UnityEngine): vertex, index and attribute arrays kept, normals/bounds/tangents really computed.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private Vector3[] _normals = new Vector3[0];
        private Vector4[] _tangents = new Vector4[0];
        private Vector2[] _uv = new Vector2[0];
        private Color[] _colors = new Color[0];
        private List<int[]> _subMeshes = new List<int[]> { new int[0] };

        public Mesh() { }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }
        public bool isReadable { get; private set; } = true;
        public int vertexCount => _vertices.Length;

        public int subMeshCount
        {
            get => _subMeshes.Count;
            set
            {
                while (_subMeshes.Count < value)
                {
                    _subMeshes.Add(new int[0]);
                }
                while (_subMeshes.Count > value && _subMeshes.Count > 1)
                {
                    _subMeshes.RemoveAt(_subMeshes.Count - 1);
                }
            }
        }

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set
            {
                _vertices = Copy(value);
                RecalculateBounds();
            }
        }

        public Vector3[] normals
        {
            get => (Vector3[])_normals.Clone();
            set => _normals = Copy(value);
        }

        public Vector4[] tangents
        {
            get => (Vector4[])_tangents.Clone();
            set => _tangents = Copy(value);
        }

        public Vector2[] uv
        {
            get => (Vector2[])_uv.Clone();
            set => _uv = Copy(value);
        }

        public Color[] colors
        {
            get => (Color[])_colors.Clone();
            set => _colors = Copy(value);
        }

        // All submeshes' indices in one array, like Unity.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] indices in _subMeshes)
                {
                    all.AddRange(indices);
                }
                return all.ToArray();
            }
            set
            {
                subMeshCount = 1;
                SetTriangles(value, 0);
            }
        }

        public void Clear() => Clear(true);

        /// <summary>
        /// keepVertexLayout is ignored here and every array is emptied the same way, while Unity
        /// uses it to decide whether the vertex attribute format survives the clear.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            _vertices = new Vector3[0];
            _normals = new Vector3[0];
            _tangents = new Vector4[0];
            _uv = new Vector2[0];
            _colors = new Color[0];
            _subMeshes = new List<int[]> { new int[0] };
            bounds = default;
        }

        /// <summary>
        /// Empty here; in Unity it marks the mesh as frequently updated so its vertex buffers are
        /// set up for repeated changes.
        /// </summary>
        public void MarkDynamic() { }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetNormals(List<Vector3> inNormals) => _normals = inNormals.ToArray();
        public void SetNormals(Vector3[] inNormals) => _normals = Copy(inNormals);
        public void SetColors(List<Color> inColors) => _colors = inColors.ToArray();
        public void SetColors(Color[] inColors) => _colors = Copy(inColors);

        public void SetUVs(int channel, List<Vector2> uvs) => SetUVs(channel, uvs.ToArray());

        public void SetUVs(int channel, Vector2[] uvs)
        {
            // Only channel 0 is stored and any other channel is dropped without error, whereas
            // Unity keeps up to eight uv channels.
            if (channel == 0)
            {
                _uv = Copy(uvs);
            }
        }

        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= _subMeshes.Count)
            {
                throw new IndexOutOfRangeException("Mesh submesh index " + submesh + " is out of bounds.");
            }
            foreach (int index in triangles)
            {
                if (index < 0 || index >= _vertices.Length)
                {
                    throw new ArgumentException("Mesh.SetTriangles: some indices are referencing out of bounds vertices.");
                }
            }
            _subMeshes[submesh] = (int[])triangles.Clone();
            if (calculateBounds)
            {
                RecalculateBounds();
            }
        }

        public int[] GetTriangles(int submesh) => (int[])_subMeshes[submesh].Clone();

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh, true);

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            Vector3 min = _vertices[0];
            Vector3 max = _vertices[0];
            foreach (Vector3 v in _vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Area-weighted face normals summed per vertex, then normalised.
        public void RecalculateNormals()
        {
            var sums = new Vector3[_vertices.Length];
            foreach (int[] tri in TriangleLists())
            {
                for (int i = 0; i + 2 < tri.Length; i += 3)
                {
                    Vector3 face = Vector3.Cross(_vertices[tri[i + 1]] - _vertices[tri[i]], _vertices[tri[i + 2]] - _vertices[tri[i]]);
                    sums[tri[i]] += face;
                    sums[tri[i + 1]] += face;
                    sums[tri[i + 2]] += face;
                }
            }
            for (int i = 0; i < sums.Length; i++)
            {
                sums[i] = sums[i].normalized;
            }
            _normals = sums;
        }

        // Tangents from the uv layout, orthogonalised against the normals.
        public void RecalculateTangents()
        {
            var tan = new Vector3[_vertices.Length];
            var bitan = new Vector3[_vertices.Length];
            bool hasUv = _uv.Length == _vertices.Length;
            foreach (int[] tri in TriangleLists())
            {
                for (int i = 0; hasUv && i + 2 < tri.Length; i += 3)
                {
                    int a = tri[i], b = tri[i + 1], c = tri[i + 2];
                    Vector3 e1 = _vertices[b] - _vertices[a];
                    Vector3 e2 = _vertices[c] - _vertices[a];
                    Vector2 d1 = _uv[b] - _uv[a];
                    Vector2 d2 = _uv[c] - _uv[a];
                    float det = d1.x * d2.y - d2.x * d1.y;
                    float r = Mathf.Abs(det) < 1e-8f ? 0f : 1f / det;
                    Vector3 t = (e1 * d2.y - e2 * d1.y) * r;
                    Vector3 s = (e2 * d1.x - e1 * d2.x) * r;
                    tan[a] += t; tan[b] += t; tan[c] += t;
                    bitan[a] += s; bitan[b] += s; bitan[c] += s;
                }
            }
            var result = new Vector4[_vertices.Length];
            for (int i = 0; i < result.Length; i++)
            {
                Vector3 n = i < _normals.Length ? _normals[i] : Vector3.up;
                Vector3 t = (tan[i] - n * Vector3.Dot(n, tan[i])).normalized;
                float w = Vector3.Dot(Vector3.Cross(n, t), bitan[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(t.x, t.y, t.z, w);
            }
            _tangents = result;
        }

        internal Mesh Duplicate()
        {
            var copy = new Mesh { name = name, indexFormat = indexFormat };
            copy._vertices = (Vector3[])_vertices.Clone();
            copy._normals = (Vector3[])_normals.Clone();
            copy._tangents = (Vector4[])_tangents.Clone();
            copy._uv = (Vector2[])_uv.Clone();
            copy._colors = (Color[])_colors.Clone();
            copy._subMeshes = new List<int[]>();
            foreach (int[] s in _subMeshes)
            {
                copy._subMeshes.Add((int[])s.Clone());
            }
            copy.bounds = bounds;
            return copy;
        }

        private IEnumerable<int[]> TriangleLists() => _subMeshes;

        private static T[] Copy<T>(T[] value) => value == null ? new T[0] : (T[])value.Clone();
    }
}
