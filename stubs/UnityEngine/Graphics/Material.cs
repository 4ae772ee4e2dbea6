// Stand-in for Unity's Shader, Material and MaterialPropertyBlock (UnityEngine): properties kept in dictionaries.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> _propertyIds = new Dictionary<string, int>();
        private static readonly List<string> _propertyNames = new List<string>();
        private static readonly Dictionary<string, Shader> _shaders = new Dictionary<string, Shader>();

        /// <summary>
        /// Always true in this stub; in Unity it is false when the shader cannot run on the current
        /// graphics hardware.
        /// </summary>
        public bool isSupported => true;

        // The game ships every shader the plug-in names, so each name answers one shared Shader.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            // A missing or destroyed entry is replaced by a newly made Shader, so a non-empty name
            // never gives null here, whereas Unity returns null when no shader of that name is
            // loaded.
            if (!_shaders.TryGetValue(name, out Shader shader) || shader == null)
            {
                shader = new Shader { name = name };
                _shaders[name] = shader;
            }
            return shader;
        }

        public static int PropertyToID(string name)
        {
            lock (_propertyIds)
            {
                if (!_propertyIds.TryGetValue(name, out int id))
                {
                    id = _propertyNames.Count;
                    _propertyNames.Add(name);
                    _propertyIds[name] = id;
                }
                return id;
            }
        }

        internal static string IdToName(int id)
        {
            lock (_propertyIds)
            {
                return id >= 0 && id < _propertyNames.Count ? _propertyNames[id] : null;
            }
        }
    }

    // The property store shared by Material and MaterialPropertyBlock.
    internal sealed class PropertySheet
    {
        internal readonly Dictionary<int, Color> Colors = new Dictionary<int, Color>();
        internal readonly Dictionary<int, float> Floats = new Dictionary<int, float>();
        internal readonly Dictionary<int, int> Ints = new Dictionary<int, int>();
        internal readonly Dictionary<int, Vector4> Vectors = new Dictionary<int, Vector4>();
        internal readonly Dictionary<int, Texture> Textures = new Dictionary<int, Texture>();
        internal readonly Dictionary<int, Vector2> TextureScales = new Dictionary<int, Vector2>();
        internal readonly Dictionary<int, Vector2> TextureOffsets = new Dictionary<int, Vector2>();

        internal bool Has(int id) => Colors.ContainsKey(id) || Floats.ContainsKey(id) || Ints.ContainsKey(id)
            || Vectors.ContainsKey(id) || Textures.ContainsKey(id);

        internal void CopyFrom(PropertySheet other)
        {
            Copy(other.Colors, Colors);
            Copy(other.Floats, Floats);
            Copy(other.Ints, Ints);
            Copy(other.Vectors, Vectors);
            Copy(other.Textures, Textures);
            Copy(other.TextureScales, TextureScales);
            Copy(other.TextureOffsets, TextureOffsets);
        }

        internal void Clear()
        {
            Colors.Clear();
            Floats.Clear();
            Ints.Clear();
            Vectors.Clear();
            Textures.Clear();
            TextureScales.Clear();
            TextureOffsets.Clear();
        }

        private static void Copy<T>(Dictionary<int, T> from, Dictionary<int, T> to)
        {
            to.Clear();
            foreach (KeyValuePair<int, T> pair in from)
            {
                to[pair.Key] = pair.Value;
            }
        }
    }

    public class Material : Object
    {
        private static readonly int _colorId = Shader.PropertyToID("_Color");
        private static readonly int _mainTexId = Shader.PropertyToID("_MainTex");

        private readonly PropertySheet _sheet = new PropertySheet();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        private readonly Dictionary<string, string> _tags = new Dictionary<string, string>();
        private int _renderQueue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            if (ReferenceEquals(source, null))
            {
                return;
            }
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; set; }

        // Unity answers the shader's queue (2000, geometry) until one is set.
        public int renderQueue
        {
            // The 2000 fallback is fixed here whatever the shader is, while Unity reads the
            // default queue from the shader, so a shader tagged Transparent gives 3000 there.
            get => _renderQueue < 0 ? 2000 : _renderQueue;
            set => _renderQueue = value;
        }

        public Color color
        {
            get => GetColor(_colorId);
            set => SetColor(_colorId, value);
        }

        public Texture mainTexture
        {
            get => GetTexture(_mainTexId);
            set => SetTexture(_mainTexId, value);
        }

        public Vector2 mainTextureOffset
        {
            get => GetTextureOffset(_mainTexId);
            set => SetTextureOffset(_mainTexId, value);
        }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        // Any property is answered as present: the game's shaders declare the ones the plug-in asks for.
        public bool HasProperty(int nameID) => shader != null || _sheet.Has(nameID);

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => _sheet.Colors[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

        public Color GetColor(int nameID)
        {
            if (_sheet.Colors.TryGetValue(nameID, out Color value))
            {
                return value;
            }
            return _sheet.Vectors.TryGetValue(nameID, out Vector4 v) ? new Color(v.x, v.y, v.z, v.w) : Color.white;
        }

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => _sheet.Floats[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));

        public float GetFloat(int nameID)
        {
            if (_sheet.Floats.TryGetValue(nameID, out float value))
            {
                return value;
            }
            return _sheet.Ints.TryGetValue(nameID, out int i) ? i : 0f;
        }

        public void SetInt(string name, int value) => SetInt(Shader.PropertyToID(name), value);
        public void SetInt(int nameID, int value) => _sheet.Ints[nameID] = value;
        public int GetInt(string name) => GetInt(Shader.PropertyToID(name));

        public int GetInt(int nameID)
        {
            if (_sheet.Ints.TryGetValue(nameID, out int value))
            {
                return value;
            }
            return _sheet.Floats.TryGetValue(nameID, out float f) ? (int)f : 0;
        }

        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => _sheet.Vectors[nameID] = value;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => _sheet.Vectors.TryGetValue(nameID, out Vector4 value) ? value : Vector4.zero;

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => _sheet.Textures[nameID] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => _sheet.Textures.TryGetValue(nameID, out Texture value) ? value : null;

        // The texture slots this material holds (the copied or set ones).
        public string[] GetTexturePropertyNames()
        {
            var names = new List<string>();
            foreach (int id in _sheet.Textures.Keys)
            {
                names.Add(Shader.IdToName(id));
            }
            return names.ToArray();
        }

        public void SetTextureScale(string name, Vector2 value) => SetTextureScale(Shader.PropertyToID(name), value);
        public void SetTextureScale(int nameID, Vector2 value) => _sheet.TextureScales[nameID] = value;
        public Vector2 GetTextureScale(string name) => GetTextureScale(Shader.PropertyToID(name));
        public Vector2 GetTextureScale(int nameID) => _sheet.TextureScales.TryGetValue(nameID, out Vector2 value) ? value : Vector2.one;

        public void SetTextureOffset(string name, Vector2 value) => SetTextureOffset(Shader.PropertyToID(name), value);
        public void SetTextureOffset(int nameID, Vector2 value) => _sheet.TextureOffsets[nameID] = value;
        public Vector2 GetTextureOffset(string name) => GetTextureOffset(Shader.PropertyToID(name));
        public Vector2 GetTextureOffset(int nameID) => _sheet.TextureOffsets.TryGetValue(nameID, out Vector2 value) ? value : Vector2.zero;

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);

        public void SetOverrideTag(string tag, string val) => _tags[tag] = val;

        public void CopyPropertiesFromMaterial(Material mat)
        {
            shader = mat.shader;
            _renderQueue = mat._renderQueue;
            _sheet.CopyFrom(mat._sheet);
            _keywords.Clear();
            _keywords.UnionWith(mat._keywords);
            _tags.Clear();
            foreach (KeyValuePair<string, string> pair in mat._tags)
            {
                _tags[pair.Key] = pair.Value;
            }
        }
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly PropertySheet _sheet = new PropertySheet();

        internal PropertySheet Sheet => _sheet;

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => _sheet.Colors[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => _sheet.Colors.TryGetValue(nameID, out Color value) ? value : new Color(0f, 0f, 0f, 0f);

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => _sheet.Floats[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => _sheet.Floats.TryGetValue(nameID, out float value) ? value : 0f;

        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => _sheet.Vectors[nameID] = value;

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => _sheet.Textures[nameID] = value;

        public void Clear() => _sheet.Clear();

        internal void CopyFrom(MaterialPropertyBlock other) => _sheet.CopyFrom(other._sheet);
    }

    // Stand-in for Unity's ShaderVariantCollection (UnityEngine): keeps the variants, warming up does nothing.
    public sealed class ShaderVariantCollection : Object
    {
        private readonly List<ShaderVariant> _variants = new List<ShaderVariant>();

        public bool isWarmedUp { get; private set; }

        public bool Add(ShaderVariant variant)
        {
            if (_variants.Contains(variant))
            {
                return false;
            }
            _variants.Add(variant);
            isWarmedUp = false;
            return true;
        }

        public void WarmUp() => isWarmedUp = true;

        public struct ShaderVariant
        {
            public Shader shader;
            public PassType passType;
            public string[] keywords;

            public ShaderVariant(Shader shader, PassType passType, params string[] keywords)
            {
                this.shader = shader;
                this.passType = passType;
                this.keywords = keywords;
            }
        }
    }
}
