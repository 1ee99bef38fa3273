// Stand-in for Unity's graphics data (SystemInfo, Shader, Material, textures, sprites, renderers,
// lights, gradients): values are stored and read back; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, Vulkan }
    public enum ShadowCastingMode { Off }
    public enum LightProbeUsage { Off }
    public enum ReflectionProbeUsage { Off }
}

namespace UnityEngine
{
    public static class SystemInfo
    {
        /// <summary>Null by default, as there is no device; the host sets another to play a client.</summary>
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Null;
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        internal readonly HashSet<int> Properties;

        internal Shader(string name, params string[] properties)
        {
            this.name = name;
            Properties = new HashSet<int>(properties.Select(PropertyToID));
        }

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<int, Color> m_colors = new Dictionary<int, Color>();
        private readonly Dictionary<int, Texture> m_textures = new Dictionary<int, Texture>();
        private readonly Dictionary<int, Vector2> m_scales = new Dictionary<int, Vector2>();
        private readonly Dictionary<int, Vector2> m_offsets = new Dictionary<int, Vector2>();
        private readonly HashSet<string> m_keywords = new HashSet<string>();

        internal Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            m_colors = new Dictionary<int, Color>(source.m_colors);
            m_textures = new Dictionary<int, Texture>(source.m_textures);
            m_scales = new Dictionary<int, Vector2>(source.m_scales);
            m_offsets = new Dictionary<int, Vector2>(source.m_offsets);
            m_keywords = new HashSet<string>(source.m_keywords);
        }

        public Shader shader { get; }
        public bool HasProperty(int nameID) => shader && shader.Properties.Contains(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public void SetColor(int nameID, Color value) => m_colors[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(string name) => m_colors.TryGetValue(Shader.PropertyToID(name), out Color c) ? c : default;
        public void SetTexture(string name, Texture value) => m_textures[Shader.PropertyToID(name)] = value;
        public Texture GetTexture(string name) => m_textures.TryGetValue(Shader.PropertyToID(name), out Texture t) ? t : null;
        public void SetTextureScale(string name, Vector2 value) => m_scales[Shader.PropertyToID(name)] = value;
        public Vector2 GetTextureScale(string name) => m_scales.TryGetValue(Shader.PropertyToID(name), out Vector2 v) ? v : Vector2.one;
        public void SetTextureOffset(string name, Vector2 value) => m_offsets[Shader.PropertyToID(name)] = value;
        public Vector2 GetTextureOffset(string name) => m_offsets.TryGetValue(Shader.PropertyToID(name), out Vector2 v) ? v : Vector2.zero;
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
    }

    public enum FilterMode { }
    public enum TextureWrapMode { }
    public enum TextureFormat { RGBA32 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapModeW { get; set; }
        public int anisoLevel { get; set; }
        public float mipMapBias { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D s_white;
        private Color[] m_pixels;
        private readonly bool m_mipChain;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_mipChain = mipChain;
            m_pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (!s_white)
                {
                    s_white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    s_white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray());
                }
                return s_white;
            }
        }

        public int mipmapCount => m_mipChain ? (int)Math.Floor(Math.Log(Math.Max(width, height), 2)) + 1 : 1;
        public Color[] GetPixels() => (Color[])m_pixels.Clone();

        /// <summary>
        /// Any length is accepted here and replaces the pixels outright, even when it no longer
        /// matches width times height; Unity needs that many colours and throws on a shorter array.
        /// </summary>
        public void SetPixels(Color[] colors) => m_pixels = (Color[])colors.Clone();

        /// <summary>Uploads to the device, of which there is none: the pixels stay as they are.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit };
    }

    public class Renderer : Component
    {
        /// <summary>
        /// Nothing in this class sets enabled to true, so a renderer begins disabled; in Unity a
        /// newly added renderer is enabled.
        /// </summary>
        [SerializeField] private bool m_Enabled;
        [SerializeField] private Material[] m_Materials = new Material[0];
        [SerializeField] private ShadowCastingMode m_CastShadows;
        [SerializeField] private bool m_ReceiveShadows;
        [SerializeField] private LightProbeUsage m_LightProbeUsage;
        [SerializeField] private ReflectionProbeUsage m_ReflectionProbeUsage;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])value.Clone(); }
        public Material sharedMaterial { get => m_Materials.FirstOrDefault(); set => m_Materials = new[] { value }; }
        public ShadowCastingMode shadowCastingMode { get => m_CastShadows; set => m_CastShadows = value; }
        public bool receiveShadows { get => m_ReceiveShadows; set => m_ReceiveShadows = value; }
        public LightProbeUsage lightProbeUsage { get => m_LightProbeUsage; set => m_LightProbeUsage = value; }
        public ReflectionProbeUsage reflectionProbeUsage { get => m_ReflectionProbeUsage; set => m_ReflectionProbeUsage = value; }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        [SerializeField] private Mesh m_Mesh;
        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
    }

    public sealed class TrailRenderer : Renderer
    {
        [SerializeField] private float m_WidthMultiplier = 1f;
        [SerializeField] private float m_Time = 5f;
        [SerializeField] private float m_MinVertexDistance = 0.1f;
        public float widthMultiplier { get => m_WidthMultiplier; set => m_WidthMultiplier = value; }
        public float time { get => m_Time; set => m_Time = value; }
        public float minVertexDistance { get => m_MinVertexDistance; set => m_MinVertexDistance = value; }
    }

    public enum LineAlignment { View }
    public enum LineTextureMode { Stretch }

    public sealed class LineRenderer : Renderer
    {
        /// <summary>
        /// The positions start null in this stub, so positionCount and GetPosition throw until
        /// positionCount is set; a Unity line renderer starts with two points.
        /// </summary>
        [SerializeField] private Vector3[] m_Positions;

        [field: SerializeField] public bool useWorldSpace { get; set; }
        [field: SerializeField] public bool loop { get; set; }
        [field: SerializeField] public LineAlignment alignment { get; set; }
        [field: SerializeField] public LineTextureMode textureMode { get; set; }
        [field: SerializeField] public int numCapVertices { get; set; }
        [field: SerializeField] public int numCornerVertices { get; set; }
        [field: SerializeField] public Color startColor { get; set; }
        [field: SerializeField] public Color endColor { get; set; }
        [field: SerializeField] public float startWidth { get; set; }
        [field: SerializeField] public float endWidth { get; set; }

        public int positionCount
        {
            get => m_Positions.Length;
            set => Array.Resize(ref m_Positions, value);
        }

        public void SetPositions(Vector3[] positions) => Array.Copy(positions, m_Positions, Math.Min(positions.Length, m_Positions.Length));
        public Vector3 GetPosition(int index) => m_Positions[index];
    }

    public enum LightType { Point }
    public enum LightShadows { None }

    public sealed class Light : Behaviour
    {
        /// <summary>
        /// No field has a start value here, so a light begins black with intensity 0 and range 0; a
        /// light added in Unity starts white with intensity 1 and range 10.
        /// </summary>
        [SerializeField] private LightType m_Type;
        [SerializeField] private Color m_Color;
        [SerializeField] private float m_Intensity;
        [SerializeField] private float m_Range;
        [SerializeField] private LightShadows m_Shadows;
        public LightType type { get => m_Type; set => m_Type = value; }
        public Color color { get => m_Color; set => m_Color = value; }
        public float intensity { get => m_Intensity; set => m_Intensity = value; }
        public float range { get => m_Range; set => m_Range = value; }
        public LightShadows shadows { get => m_Shadows; set => m_Shadows = value; }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        /// <summary>
        /// A new gradient here has no keys, and SetKeys keeps the caller's arrays; Unity's gradient
        /// starts with white, opaque keys at both ends and copies the keys it is given.
        /// </summary>
        public GradientColorKey[] colorKeys = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }
}
