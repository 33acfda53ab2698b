// Stand-in for the Unity engine's rendering objects (Camera, Light, RenderSettings, Renderer, Material, Shader, Texture2D, Sprite, Font, ParticleSystem): state holders, nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps camera, lighting, fog, material, texture, sprite, font and particle-system values in
    /// plain properties and dictionaries. Shaders and global shader values live in shared static
    /// tables, and Shader.ResetStandIn clears the cached shaders and the global values.
    /// </summary>
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13,
        BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, YUY2 = 21, RGB9e5Float = 22,
        BC4 = 26, BC5 = 27, BC6H = 24, BC7 = 25, DXT1Crunched = 28, DXT5Crunched = 29, R8 = 63, RG16 = 62,
    }

    [DisallowMultipleComponent]
    public sealed class Camera : Behaviour
    {
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        /// <summary>The first enabled camera tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in Object.FindObjectsOfType<Camera>())
                {
                    if (c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                }
                return null;
            }
        }

        /// <summary>
        /// In this stub current is always null, whereas Unity returns the camera that is rendering
        /// while a render callback runs.
        /// </summary>
        public static Camera current { get { return null; } }

        public static Camera[] allCameras
        {
            get
            {
                List<Camera> list = new List<Camera>();
                foreach (Camera c in Object.FindObjectsOfType<Camera>())
                {
                    if (c.isActiveAndEnabled) list.Add(c);
                }
                return list.ToArray();
            }
        }

        /// <summary>
        /// Render does nothing here; in Unity it renders the camera's view on demand.
        /// </summary>
        public void Render() { }
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; }
        public static FogMode fogMode { get; set; }
        public static float fogDensity { get; set; }
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; }
        public static Color ambientLight { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static float ambientIntensity { get; set; }
        public static float reflectionIntensity { get; set; }
        public static float haloStrength { get; set; }
        public static float flareStrength { get; set; }
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static Color subtractiveShadowColor { get; set; }

        static RenderSettings() { ResetStandIn(); }

        internal static void ResetStandIn()
        {
            fog = false;
            fogColor = new Color(0.5f, 0.5f, 0.5f, 1f);
            fogMode = FogMode.ExponentialSquared;
            fogDensity = 0.01f;
            fogStartDistance = 0f;
            fogEndDistance = 300f;
            ambientLight = new Color(0.212f, 0.227f, 0.259f, 1f);
            ambientEquatorColor = new Color(0.114f, 0.125f, 0.133f, 1f);
            ambientGroundColor = new Color(0.047f, 0.043f, 0.035f, 1f);
            ambientIntensity = 1f;
            reflectionIntensity = 1f;
            haloStrength = 0.5f;
            flareStrength = 1f;
            skybox = null;
            sun = null;
            subtractiveShadowColor = new Color(0.42f, 0.478f, 0.627f, 1f);
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    /// <summary>Shader handle by name plus the global shader properties.</summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_ByName = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        private static readonly List<string> s_IdNames = new List<string>();
        private static readonly Dictionary<string, object> s_Globals = new Dictionary<string, object>();

        internal Shader(string name) { m_Name = name ?? ""; }

        /// <summary>Always finds: returns the (cached) shader with that name.</summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            lock (s_ByName)
            {
                Shader s;
                // An unknown name gets a new shader here, whereas Unity's Shader.Find returns null
                // when no shader of that name exists.
                if (!s_ByName.TryGetValue(name, out s) || s == null)
                {
                    s = new Shader(name);
                    s_ByName[name] = s;
                }
                return s;
            }
        }

        /// <summary>
        /// renderQueue is fixed at 2000 for every shader here; Unity reports the queue that the
        /// shader declares.
        /// </summary>
        public int renderQueue { get { return 2000; } }

        internal static string NameOfId(int id)
        {
            lock (s_Ids) { return id >= 1 && id <= s_IdNames.Count ? s_IdNames[id - 1] : "#" + id; }
        }

        private static T GetGlobal<T>(string name, T def)
        {
            lock (s_Globals)
            {
                object v;
                return s_Globals.TryGetValue(name, out v) && v is T t ? t : def;
            }
        }

        private static void SetGlobal(string name, object value) { lock (s_Globals) s_Globals[name] = value; }

        public static void SetGlobalFloat(string name, float value) { SetGlobal(name, value); }
        public static void SetGlobalFloat(int nameID, float value) { SetGlobal(NameOfId(nameID), value); }
        public static float GetGlobalFloat(string name) { return GetGlobal(name, 0f); }
        public static float GetGlobalFloat(int nameID) { return GetGlobal(NameOfId(nameID), 0f); }

        internal static void ResetStandIn()
        {
            lock (s_Globals) s_Globals.Clear();
            lock (s_ByName) s_ByName.Clear();
        }
    }

    /// <summary>Holds a shader and named float/int/colour/vector/texture properties.</summary>
    public class Material : Object
    {
        private Dictionary<string, object> m_Props = new Dictionary<string, object>();

        public Material(Shader shader)
        {
            this.shader = shader;
            m_Name = shader != null ? shader.name : "";
            m_Props["_Color"] = Color.white;
        }

        public Material(Material source)
        {
            if (source is null) throw new ArgumentNullException("source");
            shader = source.shader;
            m_Name = source.name;
            renderQueue = source.renderQueue;
            m_Props = new Dictionary<string, object>(source.m_Props);
        }

        internal override Object StandInCloneAsset()
        {
            Material m = (Material)base.StandInCloneAsset();
            m.m_Props = new Dictionary<string, object>(m_Props);
            return m;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;

        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        private T Get<T>(string name, T def)
        {
            object v;
            return name != null && m_Props.TryGetValue(name, out v) && v is T t ? t : def;
        }

        public void SetFloat(string name, float value) { m_Props[name] = value; }
        public void SetFloat(int nameID, float value) { SetFloat(Shader.NameOfId(nameID), value); }
        public float GetFloat(string name) { return Get(name, 0f); }
        public float GetFloat(int nameID) { return GetFloat(Shader.NameOfId(nameID)); }
        public void SetInt(string name, int value) { m_Props[name] = (float)value; }
        public void SetInt(int nameID, int value) { SetInt(Shader.NameOfId(nameID), value); }
        public int GetInt(string name) { return (int)Get(name, 0f); }
        public int GetInt(int nameID) { return GetInt(Shader.NameOfId(nameID)); }
        public void SetColor(string name, Color value) { m_Props[name] = value; }
        public void SetColor(int nameID, Color value) { SetColor(Shader.NameOfId(nameID), value); }
        public Color GetColor(string name) { return Get(name, new Color(0f, 0f, 0f, 0f)); }
        public Color GetColor(int nameID) { return GetColor(Shader.NameOfId(nameID)); }
        public void SetTexture(string name, Texture value) { m_Props[name] = value; }
        public void SetTexture(int nameID, Texture value) { SetTexture(Shader.NameOfId(nameID), value); }
        public Texture GetTexture(string name) { return Get<Texture>(name, null); }
        public Texture GetTexture(int nameID) { return GetTexture(Shader.NameOfId(nameID)); }

        /// <summary>
        /// Lerp leaves the material unchanged here; Unity blends its colours and floats between
        /// start and end by t.
        /// </summary>
        public void Lerp(Material start, Material end, float t) { }
    }

    /// <summary>Renderer state (enabled, materials); nothing is drawn.</summary>
    public class Renderer : Component
    {
        private bool m_RendererEnabled = true;
        private Material[] m_SharedMaterials = new Material[0];
        private Material[] m_InstanceMaterials;

        public bool enabled { get { return m_RendererEnabled; } set { m_RendererEnabled = value; } }
        /// <summary>
        /// isVisible is always false here, while Unity reports true once any camera sees the
        /// renderer.
        /// </summary>
        public bool isVisible { get { return false; } }
        public int sortingOrder { get; set; }
        /// <summary>
        /// bounds here is a zero-size box at the transform position, not the world-space extent of
        /// the rendered geometry as in Unity.
        /// </summary>
        public Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }

        public Material sharedMaterial
        {
            get { return m_SharedMaterials.Length > 0 ? m_SharedMaterials[0] : null; }
            set { m_SharedMaterials = new[] { value }; m_InstanceMaterials = null; }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])m_SharedMaterials.Clone(); }
            set { m_SharedMaterials = value != null ? (Material[])value.Clone() : new Material[0]; m_InstanceMaterials = null; }
        }

        /// <summary>First access copies the shared materials into per-renderer instances, as the engine does.</summary>
        public Material material
        {
            get
            {
                Material[] m = materials;
                return m.Length > 0 ? m[0] : null;
            }
            set { sharedMaterial = value; m_InstanceMaterials = new[] { value }; }
        }

        public Material[] materials
        {
            get
            {
                if (m_InstanceMaterials == null)
                {
                    if (m_SharedMaterials.Length == 0) m_SharedMaterials = new[] { new Material(Shader.Find("Standard")) };
                    m_InstanceMaterials = new Material[m_SharedMaterials.Length];
                    for (int i = 0; i < m_SharedMaterials.Length; i++)
                    {
                        Material s = m_SharedMaterials[i];
                        if (s is null) continue;
                        Material inst = new Material(s);
                        inst.name = s.name + " (Instance)";
                        m_InstanceMaterials[i] = inst;
                    }
                    m_SharedMaterials = (Material[])m_InstanceMaterials.Clone();
                }
                return (Material[])m_InstanceMaterials.Clone();
            }
            set { sharedMaterials = value; m_InstanceMaterials = value != null ? (Material[])value.Clone() : null; }
        }
    }

    public class MeshRenderer : Renderer { }

    public class Texture : Object
    {
        internal int m_Width;
        internal int m_Height;

        protected Texture() { }

        public virtual int width { get { return m_Width; } set { m_Width = value; } }
        public virtual int height { get { return m_Height; } set { m_Height = value; } }
        public bool isReadable { get; internal set; } = true;
    }

    /// <summary>Size and (optional) pixel storage; LoadImage reads the size from PNG/JPEG headers without decoding.</summary>
    public sealed class Texture2D : Texture
    {
        private Color32[] m_Pixels;
        private static Texture2D s_White;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// mipChain and linear are ignored here; Unity uses them to create mip levels and to choose
        /// linear or sRGB colour handling.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_Width = Math.Max(0, width);
            m_Height = Math.Max(0, height);
            format = textureFormat;
        }
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear) : this(width, height, textureFormat, mipCount != 1, linear) { }

        public TextureFormat format { get; private set; }

        private static Texture2D Solid(ref Texture2D cache, string name, Color c)
        {
            if (cache == null)
            {
                cache = new Texture2D(4, 4) { name = name };
                Color[] px = new Color[16];
                for (int i = 0; i < 16; i++) px[i] = c;
                cache.SetPixels(px);
            }
            return cache;
        }

        public static Texture2D whiteTexture { get { return Solid(ref s_White, "UnityWhite", Color.white); } }

        private void EnsurePixels()
        {
            int n = m_Width * m_Height;
            if (m_Pixels == null || m_Pixels.Length != n)
            {
                m_Pixels = new Color32[n];
                for (int i = 0; i < n; i++) m_Pixels[i] = new Color32(255, 255, 255, 255);
            }
        }

        public void SetPixels(Color[] colors)
        {
            EnsurePixels();
            int n = Math.Min(colors.Length, m_Pixels.Length);
            for (int i = 0; i < n; i++) m_Pixels[i] = colors[i];
        }

        /// <summary>
        /// Apply does nothing here, whereas Unity uploads the changed pixels to the GPU; the
        /// three-argument overload only marks the texture unreadable.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }

        public bool Reinitialize(int width, int height)
        {
            m_Width = Math.Max(0, width);
            m_Height = Math.Max(0, height);
            m_Pixels = null;
            return true;
        }

        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap) { this.format = format; return Reinitialize(width, height); }

        public bool LoadImage(byte[] data) { return ImageConversion.LoadImage(this, data, false); }
        public bool LoadImage(byte[] data, bool markNonReadable) { return ImageConversion.LoadImage(this, data, markNonReadable); }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) { return LoadImage(tex, data, false); }

        /// <summary>True for PNG and JPEG data; the texture takes the size from the header.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex is null || data == null) return false;
            int w, h;
            if (TryPngSize(data, out w, out h) || TryJpegSize(data, out w, out h))
            {
                tex.Reinitialize(w, h);
                if (markNonReadable) tex.isReadable = false;
                return true;
            }
            tex.Reinitialize(8, 8);
            return false;
        }

        private static bool TryPngSize(byte[] d, out int w, out int h)
        {
            w = h = 0;
            byte[] sig = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (d.Length < 24) return false;
            for (int i = 0; i < 8; i++) if (d[i] != sig[i]) return false;
            w = (d[16] << 24) | (d[17] << 16) | (d[18] << 8) | d[19];
            h = (d[20] << 24) | (d[21] << 16) | (d[22] << 8) | d[23];
            return w > 0 && h > 0;
        }

        private static bool TryJpegSize(byte[] d, out int w, out int h)
        {
            w = h = 0;
            if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return false;
            int i = 2;
            while (i + 9 < d.Length)
            {
                if (d[i] != 0xFF) { i++; continue; }
                byte marker = d[i + 1];
                if (marker == 0xFF) { i++; continue; }
                int len = (d[i + 2] << 8) | d[i + 3];
                bool sof = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                if (sof)
                {
                    h = (d[i + 5] << 8) | d[i + 6];
                    w = (d[i + 7] << 8) | d[i + 8];
                    return w > 0 && h > 0;
                }
                i += 2 + len;
            }
            return false;
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        /// <summary>
        /// packed is always false here; Unity reports true when the sprite is packed into an atlas.
        /// </summary>
        public bool packed { get { return false; } }

        public Bounds bounds
        {
            get
            {
                Vector2 size = rect.size / (pixelsPerUnit > 0f ? pixelsPerUnit : 100f);
                Vector2 center = (rect.size * 0.5f - pivot) / (pixelsPerUnit > 0f ? pixelsPerUnit : 100f);
                return new Bounds(center, size);
            }
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { return Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero, false); }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) { return Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero, false); }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) { return Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero, false); }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) { return Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero, false); }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) { return Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, border, false); }

        /// <summary>The pivot is given normalised (0..1) and stored in pixels, as the engine does.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border, bool generateFallbackPhysicsShape)
        {
            // extrude, meshType and generateFallbackPhysicsShape are ignored here, while Unity
            // uses them to build the sprite mesh and its physics outline.
            if (texture is null || texture.m_Destroyed) throw new ArgumentNullException("texture");
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
                border = border,
                m_Name = texture.name,
            };
        }
    }

    public sealed class Font : Object
    {
        public Font() { }

        public int fontSize { get; set; } = 16;
        /// <summary>
        /// lineHeight is always fontSize times 1.2 rounded here (16 gives 19), and dynamic is
        /// always true; Unity takes both from the font asset.
        /// </summary>
        public int lineHeight { get { return (int)Math.Round(fontSize * 1.2f); } }
        public bool dynamic { get { return true; } }
        public Material material { get; set; }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }

    /// <summary>Play/stop state; no particles are simulated. Starts playing when enabled if playOnAwake.</summary>
    [DisallowMultipleComponent]
    public sealed class ParticleSystem : Component
    {
        internal bool m_Playing;
        internal bool m_Paused;
        internal double m_PlayStart;
        internal float m_Duration = 5f;
        internal bool m_Loop = true;
        internal bool m_PlayOnAwake = true;
        internal float m_SimulationSpeed = 1f;
        internal MinMaxCurve m_StartLifetime = 5f;
        [NonSerialized] private bool m_AutoPlayed;

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; this.constant = constant; constantMin = constant; constantMax = constant; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; constant = max; curveMultiplier = 1f; }
            public float Evaluate(float time) { return mode == ParticleSystemCurveMode.TwoConstants ? (constantMin + constantMax) * 0.5f : constant; }
            public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }
        }

        public struct MainModule
        {
            private readonly ParticleSystem m_Ps;
            internal MainModule(ParticleSystem ps) { m_Ps = ps; }
            public float duration { get { return m_Ps.m_Duration; } set { m_Ps.m_Duration = value; } }
            public bool loop { get { return m_Ps.m_Loop; } set { m_Ps.m_Loop = value; } }
            public bool playOnAwake { get { return m_Ps.m_PlayOnAwake; } set { m_Ps.m_PlayOnAwake = value; } }
        }

        public MainModule main { get { return new MainModule(this); } }

        private bool Finished
        {
            get
            {
                if (m_Loop) return false;
                double elapsed = (Time.timeAsDouble - m_PlayStart) * m_SimulationSpeed;
                return elapsed > m_Duration + m_StartLifetime.constantMax;
            }
        }

        public bool isPlaying { get { return m_Playing && !m_Paused && !Finished; } }
        /// <summary>
        /// The time setter ignores its value here, whereas in Unity it moves the playback position.
        /// </summary>
        public float time { get { return m_Playing ? (float)((Time.timeAsDouble - m_PlayStart) % Math.Max(0.0001, m_Duration)) : 0f; } set { } }

        internal override void Internal_OnEnable()
        {
            if (m_PlayOnAwake && !m_AutoPlayed)
            {
                m_AutoPlayed = true;
                Play(false);
            }
        }

        public void Play() { Play(true); }

        public void Play(bool withChildren)
        {
            if (m_Paused) m_Paused = false;
            else if (!isPlaying) m_PlayStart = Time.timeAsDouble;
            m_Playing = true;
            if (withChildren) ForChildren(p => p.Play(false));
        }

        public void Stop() { Stop(true, ParticleSystemStopBehavior.StopEmitting); }
        public void Stop(bool withChildren) { Stop(withChildren, ParticleSystemStopBehavior.StopEmitting); }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            m_Playing = false;
            m_Paused = false;
            if (withChildren) ForChildren(p => p.Stop(false, stopBehavior));
        }

        public void Pause() { Pause(true); }
        public void Pause(bool withChildren) { if (m_Playing) m_Paused = true; if (withChildren) ForChildren(p => p.Pause(false)); }
        /// <summary>
        /// Clear and Emit do nothing here; Unity removes the existing particles and emits count new
        /// ones.
        /// </summary>
        public void Clear() { }
        public void Clear(bool withChildren) { }
        public void Emit(int count) { }

        private void ForChildren(Action<ParticleSystem> a)
        {
            foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>(true))
            {
                if (!ReferenceEquals(p, this)) a(p);
            }
        }
    }
}
