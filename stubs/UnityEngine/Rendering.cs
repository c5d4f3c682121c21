// Stand-in for the Unity engine (UnityEngine.CoreModule): rendering data only (renderers, materials,
// built-in shader table, textures, meshes, sprites, animator); nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
}

namespace UnityEngine
{
    public class Shader : Object
    {
        internal readonly Dictionary<string, object> m_Defaults = new Dictionary<string, object>();
        public int renderQueue { get; private set; }
        Shader(string name, int queue, params (string, object)[] props)
        {
            SetName(name);
            renderQueue = queue;
            foreach (var (k, v) in props) m_Defaults[k] = v;
        }
        static readonly Texture NoTex = null;
        static Dictionary<string, Shader> s_Table;
        static Shader Make(string name)
        {
            var white = Color.white;
            var tint = new Color(0.5f, 0.5f, 0.5f, 0.5f);
            switch (name)
            {
                case "Standard":
                    return new Shader(name, 2000, ("_Color", white), ("_MainTex", NoTex), ("_Cutoff", 0.5f), ("_Glossiness", 0.5f), ("_Metallic", 0f),
                        ("_BumpMap", NoTex), ("_EmissionColor", Color.black), ("_EmissionMap", NoTex), ("_Mode", 0f), ("_SrcBlend", 1f), ("_DstBlend", 0f), ("_ZWrite", 1f));
                case "Legacy Shaders/Particles/Additive":
                case "Legacy Shaders/Particles/Alpha Blended":
                    return new Shader(name, 3000, ("_TintColor", tint), ("_MainTex", NoTex), ("_InvFade", 1f));
                case "Particles/Standard Unlit":
                    return new Shader(name, 2000, ("_Color", white), ("_MainTex", NoTex), ("_EmissionColor", Color.black), ("_EmissionMap", NoTex),
                        ("_Mode", 0f), ("_ColorMode", 0f), ("_SrcBlend", 1f), ("_DstBlend", 0f), ("_ZWrite", 1f), ("_Cull", 2f), ("_Cutoff", 0.5f));
                case "Unlit/Transparent":
                    return new Shader(name, 3000, ("_MainTex", NoTex));
                case "Unlit/Color":
                    return new Shader(name, 2000, ("_Color", white));
                case "Sprites/Default":
                    return new Shader(name, 3000, ("_MainTex", NoTex), ("_Color", white), ("_RendererColor", white));
                case "Legacy Shaders/Transparent/Diffuse":
                    return new Shader(name, 3000, ("_Color", white), ("_MainTex", NoTex));
                // Any name outside this fixed list gives null in this stub, whereas Unity's
                // Shader.Find also returns the other built-in and included shaders.
                default: return null;
            }
        }
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (s_Table == null) s_Table = new Dictionary<string, Shader>();
            if (s_Table.TryGetValue(name, out var s) && s) return s;
            s = Make(name);
            if (s != null) s_Table[name] = s;
            return s;
        }
        internal bool Declares(string prop) => m_Defaults.ContainsKey(prop);
    }

    public class Material : Object
    {
        Shader m_Shader;
        Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();
        Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        Dictionary<string, Texture> m_Textures = new Dictionary<string, Texture>();
        Dictionary<string, Vector2> m_Scales = new Dictionary<string, Vector2>();
        Dictionary<string, Vector2> m_Offsets = new Dictionary<string, Vector2>();
        HashSet<string> m_Keywords = new HashSet<string>();
        Dictionary<string, string> m_Tags = new Dictionary<string, string>();
        int m_RenderQueue = -1;

        public Material(Shader shader)
        {
            if (ReferenceEquals(shader, null)) throw new ArgumentNullException(nameof(shader));
            m_Shader = shader;
            SetName("");
        }
        public Material(Material source)
        {
            if (ReferenceEquals(source, null)) throw new ArgumentNullException(nameof(source));
            m_Shader = source.m_Shader;
            CopyFrom(source);
            SetName(source.GetName());
        }
        void CopyFrom(Material s)
        {
            m_Colors = new Dictionary<string, Color>(s.m_Colors);
            m_Floats = new Dictionary<string, float>(s.m_Floats);
            m_Textures = new Dictionary<string, Texture>(s.m_Textures);
            m_Scales = new Dictionary<string, Vector2>(s.m_Scales);
            m_Offsets = new Dictionary<string, Vector2>(s.m_Offsets);
            m_Keywords = new HashSet<string>(s.m_Keywords);
            m_Tags = new Dictionary<string, string>(s.m_Tags);
            m_RenderQueue = s.m_RenderQueue;
        }
        internal override void OnCloned(Object original, Dictionary<Object, Object> map) => CopyFrom((Material)original);

        public Shader shader { get => m_Shader; set { if (!ReferenceEquals(value, null)) m_Shader = value; } }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public int renderQueue
        {
            get => m_RenderQueue >= 0 ? m_RenderQueue : m_Shader != null ? m_Shader.renderQueue : 2000;
            set => m_RenderQueue = value;
        }

        public bool HasProperty(string name) =>
            name != null && (m_Shader != null && m_Shader.Declares(name) || m_Colors.ContainsKey(name) || m_Floats.ContainsKey(name) || m_Textures.ContainsKey(name));
        T Default<T>(string name) => m_Shader != null && m_Shader.m_Defaults.TryGetValue(name, out var v) && v is T t ? t : default;

        public Color GetColor(string name) => m_Colors.TryGetValue(name, out var c) ? c : Default<Color>(name);
        public void SetColor(string name, Color value) => m_Colors[name] = value;
        public void SetFloat(string name, float value) => m_Floats[name] = value;
        public void SetInt(string name, int value) => m_Floats[name] = value;
        public Texture GetTexture(string name) => m_Textures.TryGetValue(name, out var t) ? t : null;
        public void SetTexture(string name, Texture value) => m_Textures[name] = value;
        public void SetTextureScale(string name, Vector2 value) { EnsureTexture(name); m_Scales[name] = value; }
        public void SetTextureOffset(string name, Vector2 value) { EnsureTexture(name); m_Offsets[name] = value; }
        void EnsureTexture(string name) { if (!m_Textures.ContainsKey(name)) m_Textures[name] = null; }
        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public void SetOverrideTag(string tag, string val)
        {
            if (string.IsNullOrEmpty(val)) m_Tags.Remove(tag); else m_Tags[tag] = val;
        }
    }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        Color[] m_Pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// textureFormat and mipChain are ignored, and width times height only sizes the pixel
        /// array, whereas Unity allocates the texture in that format, with or without mip levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture dimensions must be non-negative.");
            m_Pixels = new Color[width * height];
        }
        internal override void OnCloned(Object original, Dictionary<Object, Object> map) { m_Pixels = (Color[])m_Pixels.Clone(); }
        public void SetPixels(Color[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length != m_Pixels.Length) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data available in the source array.");
            Array.Copy(colors, m_Pixels, colors.Length);
        }
        /// <summary>
        /// Empty in this stub, because pixels written by SetPixels already sit in the array, while
        /// Unity's Apply uploads them to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public class Sprite : Object { }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public class MeshFilter : Component
    {
        Mesh m_Mesh;
        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
    }

    public class Renderer : Component
    {
        Material[] m_Materials = new Material[0];
        bool m_Instanced;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new[] { value };
                else { m_Materials = (Material[])m_Materials.Clone(); m_Materials[0] = value; }
                m_Instanced = false;
            }
        }
        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set { m_Materials = (Material[])(value ?? new Material[0]).Clone(); m_Instanced = false; }
        }
        // First read of material(s) swaps the shared materials for per-renderer copies.
        void Instance()
        {
            if (m_Instanced) return;
            var copies = new Material[m_Materials.Length];
            for (int i = 0; i < copies.Length; i++)
                if (m_Materials[i])
                {
                    copies[i] = new Material(m_Materials[i]);
                    copies[i].SetName(m_Materials[i].GetName() + " (Instance)");
                }
            m_Materials = copies;
            m_Instanced = true;
        }
        public Material material
        {
            get { Instance(); return m_Materials.Length > 0 ? m_Materials[0] : null; }
            set { sharedMaterial = value; m_Instanced = true; }
        }
        public Material[] materials
        {
            get { Instance(); return (Material[])m_Materials.Clone(); }
            set { sharedMaterials = value; m_Instanced = true; }
        }
        internal override void OnCloned(Object original, Dictionary<Object, Object> map) { m_Materials = (Material[])m_Materials.Clone(); }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer { }

    public class ParticleSystemRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        Vector3[] m_Positions = new Vector3[2];
        public int positionCount
        {
            get => m_Positions.Length;
            set { var a = new Vector3[Math.Max(0, value)]; Array.Copy(m_Positions, a, Math.Min(a.Length, m_Positions.Length)); m_Positions = a; }
        }
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_Positions.Length) { Debug.LogError("LineRenderer.SetPosition index out of bounds!"); return; }
            m_Positions[index] = position;
        }
        public Vector3 GetPosition(int index) => index >= 0 && index < m_Positions.Length ? m_Positions[index] : Vector3.zero;
        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        /// <summary>
        /// Unlike Unity, this stub keeps no separate multiplier. The getter returns startWidth, and
        /// the setter rescales both ends while keeping their ratio: widths 2 and 1 set to 4 become
        /// 4 and 2, and a zero startWidth uses ratio 1. Unity stores an independent multiplier that
        /// defaults to 1.
        /// </summary>
        public float widthMultiplier
        {
            get => startWidth;
            set { float s = startWidth != 0f ? endWidth / startWidth : 1f; startWidth = value; endWidth = value * s; }
        }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        internal override void OnCloned(Object original, Dictionary<Object, Object> map) { base.OnCloned(original, map); m_Positions = (Vector3[])m_Positions.Clone(); }
    }

    public class Animator : Behaviour
    {
        Dictionary<string, bool> m_Bools = new Dictionary<string, bool>();
        HashSet<string> m_Triggers = new HashSet<string>();
        public float speed { get; set; } = 1f;
        /// <summary>
        /// Parameters and triggers are only recorded and never read here, so no state change
        /// follows and a trigger stays set; in Unity they drive the controller, and a consumed
        /// trigger resets.
        /// </summary>
        public void SetBool(string name, bool value) => m_Bools[name] = value;
        public void SetTrigger(string name) => m_Triggers.Add(name);
        internal override void OnCloned(Object original, Dictionary<Object, Object> map)
        {
            m_Bools = new Dictionary<string, bool>(m_Bools);
            m_Triggers = new HashSet<string>(m_Triggers);
        }
    }
}
