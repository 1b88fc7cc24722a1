// Stand-in for the engine's rendering types (UnityEngine, UnityEngine.Rendering): Shader, Material,
// Texture, Texture2D, Mesh, MeshFilter, Renderer, MeshRenderer, MaterialPropertyBlock, Camera and
// BlendMode. Nothing is drawn: materials keep their properties by name and renderers keep their
// materials, so a run or a test can read them back.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum BlendMode
    {
        Zero = 0,
        One = 1,
        DstColor = 2,
        SrcColor = 3,
        OneMinusDstColor = 4,
        SrcAlpha = 5,
        OneMinusSrcColor = 6,
        DstAlpha = 7,
        OneMinusDstAlpha = 8,
        SrcAlphaSaturate = 9,
        OneMinusSrcAlpha = 10,
    }
}

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly HashSet<string> _properties;

        /// <summary>Host side: a shader of that name declaring these material properties.</summary>
        public Shader(string name, params string[] propertyNames)
        {
            this.name = name;
            _properties = new HashSet<string>(propertyNames ?? new string[0], StringComparer.Ordinal);
        }

        public IEnumerable<string> PropertyNames => _properties;

        /// <summary>The queue a material on this shader starts with (2000 = geometry). Host-settable.</summary>
        public int renderQueue { get; set; } = 2000;

        internal bool Declares(string propertyName) => propertyName != null && _properties.Contains(propertyName);

        /// <summary>A live shader of that name, or null.</summary>
        public static Shader Find(string name)
        {
            foreach (Shader s in Resources.FindObjectsOfTypeAll<Shader>())
            {
                if (s != null && s.name == name)
                    return s;
            }
            return null;
        }

        /// <summary>A stable id per property name, as the engine hands out.</summary>
        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name ?? string.Empty, out int id))
                {
                    id = Ids.Count + 1;
                    Ids[name ?? string.Empty] = id;
                }
                return id;
            }
        }

        internal static string IdToName(int id)
        {
            lock (Ids)
            {
                foreach (KeyValuePair<string, int> kv in Ids)
                {
                    if (kv.Value == id)
                        return kv.Key;
                }
            }
            return "#" + id;
        }
    }

    public class Material : Object
    {
        private Shader _shader;
        private Dictionary<string, float> _floats = new Dictionary<string, float>();
        private Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        private Dictionary<string, Vector2> _scales = new Dictionary<string, Vector2>();
        private Dictionary<string, Vector2> _offsets = new Dictionary<string, Vector2>();
        private Dictionary<string, string> _tags = new Dictionary<string, string>();
        private List<string> _keywords = new List<string>();
        private int _renderQueue;

        public Material(Shader shader)
        {
            _shader = shader;
            name = string.Empty;
            _renderQueue = shader != null ? shader.renderQueue : 2000;
        }

        /// <summary>A copy of source: its shader, name, properties, keywords, tags and queue.</summary>
        public Material(Material source)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            name = source.name;
            CopyFrom(source);
        }

        private void CopyFrom(Material source)
        {
            _shader = source._shader;
            _floats = new Dictionary<string, float>(source._floats);
            _colors = new Dictionary<string, Color>(source._colors);
            _textures = new Dictionary<string, Texture>(source._textures);
            _scales = new Dictionary<string, Vector2>(source._scales);
            _offsets = new Dictionary<string, Vector2>(source._offsets);
            _tags = new Dictionary<string, string>(source._tags);
            _keywords = new List<string>(source._keywords);
            _renderQueue = source._renderQueue;
        }

        // Instantiate(material) must not share the property tables with the original.
        protected override Object CloneForInstantiate()
        {
            var copy = (Material)base.CloneForInstantiate();
            copy.CopyFrom(this);
            return copy;
        }

        public Shader shader
        {
            get => _shader;
            set
            {
                _shader = value;
            }
        }

        /// <summary>True only for properties the material's shader declares.</summary>
        public bool HasProperty(string propertyName) => _shader != null && _shader.Declares(propertyName);

        public bool HasProperty(int nameID) => HasProperty(Shader.IdToName(nameID));

        public void SetFloat(string propertyName, float value) => _floats[propertyName] = value;
        public float GetFloat(string propertyName) => _floats.TryGetValue(propertyName, out float f) ? f : 0f;
        // The engine keeps integer properties as floats.
        public void SetInt(string propertyName, int value) => _floats[propertyName] = value;
        public int GetInt(string propertyName) => (int)GetFloat(propertyName);
        public void SetColor(string propertyName, Color value) => _colors[propertyName] = value;
        public Color GetColor(string propertyName) => _colors.TryGetValue(propertyName, out Color c) ? c : default(Color);
        public void SetTexture(string propertyName, Texture value) => _textures[propertyName] = value;
        public Texture GetTexture(string propertyName) => _textures.TryGetValue(propertyName, out Texture t) ? t : null;
        public void SetTextureScale(string propertyName, Vector2 value) => _scales[propertyName] = value;
        public Vector2 GetTextureScale(string propertyName) => _scales.TryGetValue(propertyName, out Vector2 v) ? v : Vector2.one;
        public void SetTextureOffset(string propertyName, Vector2 value) => _offsets[propertyName] = value;
        public Vector2 GetTextureOffset(string propertyName) => _offsets.TryGetValue(propertyName, out Vector2 v) ? v : Vector2.zero;

        public void SetFloat(int nameID, float value) => SetFloat(Shader.IdToName(nameID), value);
        public float GetFloat(int nameID) => GetFloat(Shader.IdToName(nameID));

        // The main-property shortcuts need the shader's "_Color" / "_MainTex".
        private string Main(string propertyName)
        {
            if (!HasProperty(propertyName))
                throw new InvalidOperationException("Material '" + name + "' with shader '"
                    + (_shader != null ? _shader.name : "null") + "' doesn't have a property '" + propertyName + "'");
            return propertyName;
        }

        public Color color
        {
            get => GetColor(Main("_Color"));
            set => SetColor(Main("_Color"), value);
        }

        public Texture mainTexture
        {
            get => GetTexture(Main("_MainTex"));
            set => SetTexture(Main("_MainTex"), value);
        }

        public Vector2 mainTextureScale
        {
            get => GetTextureScale(Main("_MainTex"));
            set => SetTextureScale(Main("_MainTex"), value);
        }

        public Vector2 mainTextureOffset
        {
            get => GetTextureOffset(Main("_MainTex"));
            set => SetTextureOffset(Main("_MainTex"), value);
        }

        public void EnableKeyword(string keyword)
        {
            if (!_keywords.Contains(keyword))
                _keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);

        public void SetOverrideTag(string tag, string val)
        {
            if (string.IsNullOrEmpty(val))
                _tags.Remove(tag);
            else
                _tags[tag] = val;
        }

        public string GetTag(string tag, bool searchFallbacks) => GetTag(tag, searchFallbacks, string.Empty);

        /// <summary>
        /// searchFallbacks is ignored, and only tags set through SetOverrideTag are found. Unity's
        /// GetTag also reads the tags the shader itself declares and, when searchFallbacks is true,
        /// those of its fallback shaders.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue)
        {
            return _tags.TryGetValue(tag, out string v) ? v : defaultValue;
        }

        public int renderQueue
        {
            get => _renderQueue;
            set => _renderQueue = value;
        }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
    }

    public class Texture2D : Texture
    {
        private Color[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>
        /// mipChain is ignored: only one full-size pixel array is kept and no mip levels are made,
        /// whereas Unity builds a mip chain when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            name = string.Empty;
            _pixels = new Color[Math.Max(0, width) * Math.Max(0, height)];
        }

        public TextureFormat format { get; private set; }

        /// <summary>How many times Apply was called (the upload to the GPU, here only counted).</summary>
        public int AppliedCount { get; private set; }

        /// <summary>
        /// A coordinate outside the texture is dropped here. Unity instead clamps or repeats it
        /// according to the texture's wrap mode.
        /// </summary>
        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height)
                _pixels[y * width + x] = color;
        }

        public void Apply()
        {
            AppliedCount++;
        }

        protected override Object CloneForInstantiate()
        {
            var copy = (Texture2D)base.CloneForInstantiate();
            copy._pixels = (Color[])_pixels.Clone();
            return copy;
        }
    }

    public class Mesh : Object
    {
        public Mesh()
        {
            name = string.Empty;
        }

        /// <summary>Local-space bounds of the vertices (set by whoever builds the mesh).</summary>
        public Bounds bounds { get; set; }
    }

    public class MeshFilter : Component
    {
        [SerializeField] internal Mesh m_Mesh;

        public Mesh sharedMesh
        {
            get => m_Mesh;
            set => m_Mesh = value;
        }
    }

    /// <summary>
    /// Keeps only float and color values, and isEmpty looks at those alone. Unity's block also
    /// holds textures, vectors and matrices.
    /// </summary>
    public class MaterialPropertyBlock
    {
        private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();

        public bool isEmpty => _floats.Count == 0 && _colors.Count == 0;

        public void SetFloat(int nameID, float value) => _floats[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => _floats.TryGetValue(nameID, out float f) ? f : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetColor(int nameID, Color value) => _colors[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => _colors.TryGetValue(nameID, out Color c) ? c : default(Color);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

        public void Clear()
        {
            _floats.Clear();
            _colors.Clear();
        }

        internal void CopyTo(MaterialPropertyBlock target)
        {
            target.Clear();
            foreach (KeyValuePair<int, float> kv in _floats)
                target._floats[kv.Key] = kv.Value;
            foreach (KeyValuePair<int, Color> kv in _colors)
                target._colors[kv.Key] = kv.Value;
        }
    }

    public class Renderer : Component
    {
        // Serialized so Instantiate copies them; the materials stay shared with the original.
        [SerializeField] internal bool m_Enabled = true;
        [SerializeField] internal Material[] m_Materials = new Material[0];
        // The per-renderer instances made by 'materials' (slot by slot); a copy starts with none.
        private Material[] _instances = new Material[0];
        private MaterialPropertyBlock _block;

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                Material[] next = m_Materials.Length > 0 ? (Material[])m_Materials.Clone() : new Material[1];
                next[0] = value;
                m_Materials = next;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value != null ? (Material[])value.Clone() : new Material[0];
        }

        /// <summary>
        /// This renderer's own materials: a shared material not yet owned is cloned (name +
        /// " (Instance)") and the clone replaces it, so later reads return the same clones.
        /// </summary>
        public Material[] materials
        {
            get
            {
                Material[] next = (Material[])m_Materials.Clone();
                var owned = new Material[next.Length];
                for (int i = 0; i < next.Length; i++)
                {
                    Material m = next[i];
                    if (m == null)
                        continue;
                    if (i < _instances.Length && ReferenceEquals(_instances[i], m))
                    {
                        owned[i] = m;
                        continue;
                    }
                    owned[i] = new Material(m) { name = m.name + " (Instance)" };
                    next[i] = owned[i];
                }
                m_Materials = next;
                _instances = owned;
                return (Material[])next.Clone();
            }
            set => sharedMaterials = value;
        }

        public Material material
        {
            get
            {
                Material[] mats = materials;
                return mats.Length > 0 ? mats[0] : null;
            }
            set => sharedMaterial = value;
        }

        /// <summary>World axis-aligned box of the mesh bounds through the transform; an empty box
        /// at the origin while the object is inactive.</summary>
        public Bounds bounds
        {
            get
            {
                if (!gameObject.activeInHierarchy)
                    return new Bounds(Vector3.zero, Vector3.zero);
                MeshFilter filter = GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null)
                    return new Bounds(transform.position, Vector3.zero);
                return BoundsMath.World(transform, filter.sharedMesh.bounds);
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                _block = null;
                return;
            }
            _block = new MaterialPropertyBlock();
            properties.CopyTo(_block);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (dest == null)
                return;
            if (_block == null)
                dest.Clear();
            else
                _block.CopyTo(dest);
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    // Draws nothing; src only switches cameras on and off (Behaviour.enabled, SetActive).
    public class Camera : Behaviour
    {
    }
}
