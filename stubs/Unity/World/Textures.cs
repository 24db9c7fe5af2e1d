// Stand-in for UnityEngine (Unity engine): Texture, Texture2D (pixels kept), RenderTexture, Sprite, Material, Shader; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Textures, sprites, shaders and materials as stored values. Texture2D keeps a Color32 per
    /// pixel, which the Set and Load calls fill and GetPixels32 copies out. Material keeps its set
    /// properties by name and answers HasProperty from the fixed list its Shader was found with.
    /// </summary>
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    public class Texture2D : Texture
    {
        private Color32[] pixels;
        private static Texture2D white;

        /// <summary>
        /// The format and mip chain are ignored; each texture holds Color32 pixels whatever format
        /// is named.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white != null) return white;
                white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = new Color32(255, 255, 255, 255);
                return white;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data in the texture");
            for (int i = 0; i < colors.Length; i++) pixels[i] = colors[i];
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data in the texture");
            Array.Copy(colors, pixels, colors.Length);
        }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        // rows bottom up, four bytes a pixel
        public void LoadRawTextureData(byte[] data)
        {
            if (data.Length < pixels.Length * 4) throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
        }

        // Uploading to the graphics card: there is none, the pixels are already where they are read.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// Each call makes a new texture, whereas Unity hands back pooled ones.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
            => new RenderTexture(width, height, depthBuffer, format);

        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);

        // Frees the picture on the graphics card: there is none.
        public void Release()
        {
        }
    }

    public sealed class Sprite : Object
    {
        internal Texture2D texture;
        internal Rect rect;
        internal Vector2 pivot;
        internal Vector4 border;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
            SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
            => new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                border = border
            };
    }

    public sealed class Shader : Object
    {
        // the shaders a build of the game carries, with the properties they declare
        private static readonly Dictionary<string, string[]> known = new Dictionary<string, string[]>
        {
            ["Standard"] = new[] { "_Color", "_MainTex", "_Glossiness", "_Metallic", "_EmissionColor", "_EmissionMap", "_BumpMap" },
            ["Legacy Shaders/Diffuse"] = new[] { "_Color", "_MainTex" },
            ["Unlit/Texture"] = new[] { "_MainTex" },
            ["Unlit/Color"] = new[] { "_Color" },
            ["Sprites/Default"] = new[] { "_MainTex", "_Color" },
            ["UI/Default"] = new[] { "_MainTex", "_Color", "_ColorMask", "_StencilComp", "_Stencil" },
            ["Legacy Shaders/Particles/Alpha Blended"] = new[] { "_TintColor", "_MainTex" },
            ["TextMeshPro/Distance Field"] = new[] { "_FaceColor", "_MainTex", "_FaceDilate", "_OutlineColor", "_OutlineWidth", "_OutlineSoftness",
                "_UnderlayColor", "_UnderlayOffsetX", "_UnderlayOffsetY", "_UnderlayDilate", "_UnderlaySoftness", "_GlowColor", "_GlowOffset",
                "_GlowInner", "_GlowOuter", "_GlowPower", "_Sharpness", "_ScaleRatioA", "_ScaleRatioB", "_ScaleRatioC", "_GradientScale" },
        };
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        internal readonly HashSet<string> properties = new HashSet<string>();

        /// <summary>
        /// Always true, whereas Unity reports false for a shader the graphics card cannot run.
        /// </summary>
        public bool isSupported => true;

        private Shader(string name, IEnumerable<string> properties)
        {
            this.name = name;
            this.properties.UnionWith(properties);
        }

        public static Shader Find(string name)
        {
            if (name == null || !known.TryGetValue(name, out string[] props)) return null;
            if (!found.TryGetValue(name, out Shader s) || s == null) found[name] = s = new Shader(name, props);
            return s;
        }
    }

    public class Material : Object
    {
        private Shader m_shader;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader));
            m_shader = shader;
            name = "";
        }

        public Material(Material source)
        {
            m_shader = source.m_shader;
            name = source.name;
            foreach (var kv in source.values) values[kv.Key] = kv.Value;
            keywords.UnionWith(source.keywords);
        }

        public Shader shader { get => m_shader; set { if (value != null) m_shader = value; } }

        public bool HasProperty(string name) => m_shader != null && m_shader.properties.Contains(name);

        public void SetFloat(string name, float value) => values[name] = value;
        /// <summary>
        /// A property that was never set reads 0, whereas Unity gives the shader's default value.
        /// </summary>
        public float GetFloat(string name) => Get(name, 0f);
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetTexture(string name, Texture value) => values[name] = value;
        private T Get<T>(string name, T fallback) => values.TryGetValue(name, out object v) && v is T t ? t : fallback;

        public Color color { get => Get("_Color", Color.white); set => SetColor("_Color", value); }
        public Texture mainTexture { get => Get<Texture>("_MainTex", null); set => SetTexture("_MainTex", value); }

        public Vector2 mainTextureScale
        {
            get => Get("_MainTex_ST", Vector2.one);
            set => values["_MainTex_ST"] = value;
        }

        // Readies the pass for GL drawing: there is no drawing, the pass is always there.
        public bool SetPass(int pass) => pass >= 0;

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }
}
