// Stand-in for UnityEngine's rendering types. There is no renderer: cameras project points, and lights,
// line renderers, materials, textures, render settings and GUI calls only keep the values they are given.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum TextureFormat { ARGB32 = 5, RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f;
        /// <summary>
        /// Computed from the whole screen and read-only here; in Unity aspect can be set and
        /// follows the camera's viewport.
        /// </summary>
        public float aspect => (float)Screen.width / Screen.height;
        /// <summary>Every camera made, oldest first (destroyed ones are dropped).</summary>
        internal static readonly List<Camera> All = new List<Camera>();

        /// <summary>The first enabled camera tagged MainCamera on an active object.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in All)
                    if (c.enabled && !c._destroyed && c.CompareTag("MainCamera") && c.gameObject.activeInHierarchy) return c;
                return null;
            }
        }

        /// <summary>Perspective projection to pixels, origin bottom-left; z is the depth in metres.</summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float half = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = Mathf.Abs(l.z) < 1E-5f ? 1E-5f : l.z;
            float nx = l.x / (z * half * aspect), ny = l.y / (z * half);
            return new Vector3((nx + 1f) * 0.5f * Screen.width, (ny + 1f) * 0.5f * Screen.height, l.z);
        }
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float range = 10f, intensity = 1f, spotAngle = 30f, innerSpotAngle = 21.8f;
        public Color color = Color.white;
        public LightShadows shadows;
    }

    public class Renderer : Component
    {
        private bool _enabled = true;
        public bool enabled { get => _enabled; set => _enabled = value; }
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public Material sharedMaterial;
        /// <summary>
        /// Returns the shared material itself; Unity's Renderer.material copies the material for
        /// this renderer on first access, so changes here also reach every other renderer sharing
        /// it.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        /// <summary>Stand-in only: the mesh's local box (a unit cube by default).</summary>
        public Bounds localBounds = new Bounds(Vector3.zero, Vector3.one);

        /// <summary>World-space box around the local box.</summary>
        public Bounds bounds
        {
            get
            {
                Matrix4x4 m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(localBounds.center), Vector3.zero);
                Vector3 e = localBounds.extents;
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(localBounds.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        private Vector3[] _points = new Vector3[2];
        public bool loop, useWorldSpace = true;
        public int numCapVertices;
        public float startWidth = 1f, endWidth = 1f;
        public Color startColor = Color.white, endColor = Color.white;

        public int positionCount
        {
            get => _points.Length;
            set => System.Array.Resize(ref _points, value);
        }
        public void SetPosition(int i, Vector3 p) => _points[i] = p;
        public Vector3 GetPosition(int i) => _points[i];
    }

    public class Shader : Object
    {
        internal string[] properties;
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();

        /// <summary>Shaders the stand-in ships: Standard (lit, with emission) and the sprite/UI ones.</summary>
        public static Shader Find(string n)
        {
            if (Known.TryGetValue(n, out Shader s)) return s;
            string[] props = n == "Standard" ? new[] { "_Color", "_MainTex", "_EmissionColor" }
                : n == "Sprites/Default" || n == "UI/Default" ? new[] { "_Color", "_MainTex" } : null;
            // Only the names above are known, and any other shader name gives null, including ones
            // a Unity project would find.
            if (props == null) return null;
            s = new Shader { name = n, properties = props, hideFlags = HideFlags.HideAndDontSave };
            return Known[n] = s;
        }
    }

    public class Material : Object
    {
        public Shader shader;
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        /// <summary>
        /// Keywords are not copied, only set values; Unity's copy constructor also copies the
        /// source's keywords.
        /// </summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (KeyValuePair<string, object> kv in source._values) _values[kv.Key] = kv.Value;
        }

        public bool HasProperty(string p) => shader != null && System.Array.IndexOf(shader.properties, p) >= 0;
        public void SetColor(string p, Color c) => _values[p] = c;
        public Color GetColor(string p) => _values.TryGetValue(p, out object v) ? (Color)v : Color.white;
        public void SetTexture(string p, Texture t) => _values[p] = t;
        public void EnableKeyword(string k) => _keywords.Add(k);
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color[] _pixels;
        private static Texture2D _white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white != null) return _white;
                _white = new Texture2D(4, 4) { name = "UnityWhite", hideFlags = HideFlags.HideAndDontSave };
                for (int i = 0; i < 16; i++) _white._pixels[i] = Color.white;
                return _white;
            }
        }

        public void SetPixel(int x, int y, Color c) => _pixels[y * width + x] = c;
        /// <summary>
        /// Out-of-range coordinates are always clamped here; Unity clamps or repeats them according
        /// to wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixels32(Color32[] px) { for (int i = 0; i < px.Length && i < _pixels.Length; i++) _pixels[i] = px[i]; }
        /// <summary>
        /// Does nothing, as there is no GPU copy to upload to; in Unity, pixel changes reach
        /// rendering only after Apply.
        /// </summary>
        public void Apply() { }
        internal void Resize(int w, int h) { width = w; height = h; _pixels = new Color[w * h]; }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, name = texture != null ? texture.name : "" };
    }

    public class Font : Object
    {
        /// <summary>Stand-in only: true for a font the OS renders, which has every character.</summary>
        public bool dynamic { get; private set; }

        public static Font CreateDynamicFontFromOSFont(string[] fontNames, int size) =>
            new Font { name = fontNames.Length > 0 ? fontNames[0] : "OS", dynamic = true };
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static float ambientIntensity { get; set; } = 1f;
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogEndDistance { get; set; } = 300f;
    }

    public static class QualitySettings
    {
        public static float shadowDistance { get; set; } = 150f;
        public static int pixelLightCount { get; set; } = 4;
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8 }

    public class Event
    {
        public EventType type;
        public static Event current { get; internal set; } = new Event { type = EventType.Layout };
    }

    public static class GUI
    {
        public struct Drawing
        {
            public Rect rect;
            public Texture texture;
            public Color color;
        }

        public static Color color { get; set; } = Color.white;

        /// <summary>Stand-in only: what the last repaint drew, in order.</summary>
        public static readonly List<Drawing> Drawn = new List<Drawing>();

        public static void DrawTexture(Rect position, Texture image) =>
            Drawn.Add(new Drawing { rect = position, texture = image, color = color });
    }
}

namespace UnityEngine
{
    /// <summary>Stand-in for UnityEngine.ImageConversion: reads a PNG's size (there is no renderer to decode for).</summary>
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            // Only a PNG is accepted, and only its width and height (big-endian at bytes 16 to 23
            // of the IHDR chunk) are read, leaving every pixel blank; Unity also loads JPG and
            // decodes the pixels.
            if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            tex.Resize((data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19], (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23]);
            return true;
        }
    }
}
