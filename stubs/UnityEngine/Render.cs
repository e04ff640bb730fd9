// Stand-in for UnityEngine's rendering, GUI, animation and audio types. Nothing is drawn or played:
// cameras, renderers, materials, textures, lights, the GUI, animators and clips keep what they are
// given, and Camera.main / WorldToScreenPoint / Renderer.bounds compute their real values.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5, RGB24 = 3 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;

        public static Camera main =>
            Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.isActiveAndEnabled && c.tag == "MainCamera");

        public float fieldOfView { get; set; } = 60f;
        public float depth { get; set; }
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        /// <summary>How many times Render was called.</summary>
        public int renderCount { get; private set; }

        public void Render()
        {
            // Only onPreCull is raised here; Unity's Render also raises onPreRender and
            // onPostRender, which this stub does not declare.
            onPreCull?.Invoke(this);
            renderCount++;
        }

        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 v = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float w = targetTexture != null ? targetTexture.width : Screen.width;
            float h = targetTexture != null ? targetTexture.height : Screen.height;
            float tan = Mathf.Sin(fieldOfView * 0.5f * Mathf.Deg2Rad) / Mathf.Cos(fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (Mathf.Abs(v.z) < 1e-6f) return new Vector3(w / 2f, h / 2f, v.z);
            float ny = v.y / (v.z * tan), nx = v.x / (v.z * tan * (w / h));
            return new Vector3((nx + 1f) * 0.5f * w, (ny + 1f) * 0.5f * h, v.z);
        }
    }

    public static class Screen
    {
        /// <summary>
        /// These are settable here and stay at 1920 by 1080 unless set; in Unity, Screen.width and
        /// Screen.height are read-only and report the real window size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        /// <summary>What OnGUI drew this frame: where, which texture, in which colour.</summary>
        public static readonly List<(Rect rect, Texture tex, Color color)> drawn = new List<(Rect, Texture, Color)>();
        internal static void BeginFrame() => drawn.Clear();
        /// <summary>
        /// scaleMode and alphaBlend are ignored, so the given rect is recorded as is; Unity uses
        /// them to fit and blend the image.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => drawn.Add((position, image, color));
    }

    public class MeshFilter : Component { }

    public class Renderer : Component
    {
        Material[] _materials = new Material[1];
        bool _instanced;

        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        /// <summary>
        /// This is a unit cube at the origin unless assigned, while Unity takes it from the mesh.
        /// </summary>
        public Bounds localBounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
        /// <summary>
        /// This checks only enabled and active state; Unity's isVisible is true only when some
        /// camera actually renders the object after culling.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;

        public Bounds bounds
        {
            get
            {
                Bounds lb = localBounds;
                Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), hi = -lo;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = lb.center + Vector3.Scale(lb.size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 w = transform.TransformPoint(corner);
                    lo = Vector3.Min(lo, w);
                    hi = Vector3.Max(hi, w);
                }
                return new Bounds((lo + hi) * 0.5f, hi - lo);
            }
        }

        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set { if (_materials.Length == 0) _materials = new Material[1]; _materials[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set { _materials = (Material[])value.Clone(); _instanced = false; } }

        // Reading material(s) gives this renderer its own copies, as the engine does.
        public Material material
        {
            get { Instance(); return sharedMaterial; }
            set { sharedMaterial = value; }
        }
        public Material[] materials
        {
            get { Instance(); return (Material[])_materials.Clone(); }
            set { _materials = (Material[])value.Clone(); _instanced = true; }
        }

        void Instance()
        {
            if (_instanced) return;
            _instanced = true;
            for (int i = 0; i < _materials.Length; i++)
                if (_materials[i] != null) _materials[i] = new Material(_materials[i]) { name = _materials[i].name + " (Instance)" };
        }
    }

    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public class Shader : Object
    {
        internal readonly HashSet<string> properties;

        /// <summary>Stand-in only: a shader the game ships, with the properties it declares.</summary>
        public Shader(string name, params string[] properties)
        {
            this.name = name;
            this.properties = new HashSet<string>(properties);
        }

        public static Shader Find(string name) => Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s.name == name);
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        readonly HashSet<string> _keywords = new HashSet<string>();
        static Material _default;

        public Material(Shader shader)
        {
            this.shader = shader ?? throw new ArgumentNullException(nameof(shader));
        }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            foreach (var kv in source._props) _props[kv.Key] = kv.Value;
            foreach (var k in source._keywords) _keywords.Add(k);
        }

        internal static Material Default
        {
            get
            {
                if (_default != null) return _default;
                Shader s = Shader.Find("Standard") ?? Shader.Find("Universal Render Pipeline/Lit") ?? new Shader("Hidden/InternalErrorShader");
                return _default = new Material(s) { name = "Default-Material" };
            }
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        /// <summary>
        /// This is also true for any name stored through the setters below, even if the shader
        /// lacks it; Unity's HasProperty asks the shader only.
        /// </summary>
        public bool HasProperty(string n) => shader.properties.Contains(n) || _props.ContainsKey(n);
        public void SetFloat(string n, float v) => _props[n] = v;
        public float GetFloat(string n) => _props.TryGetValue(n, out object v) && v is float f ? f : 0f;
        public void SetColor(string n, Color v) => _props[n] = v;
        public Color GetColor(string n) => _props.TryGetValue(n, out object v) && v is Color c ? c : default;
        public void SetVector(string n, Vector4 v) => _props[n] = v;
        public void SetTexture(string n, Texture v) => _props[n] = v;
        public Texture GetTexture(string n) => _props.TryGetValue(n, out object v) ? v as Texture : null;
        public void EnableKeyword(string k) => _keywords.Add(k);
        public void DisableKeyword(string k) => _keywords.Remove(k);
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        readonly Color[] _pixels;
        public TextureFormat format { get; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        /// <summary>
        /// mipChain and linear are ignored: a single level of Color values is stored, with no
        /// colour-space handling.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            this.format = format;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = c; }
        /// <summary>
        /// Out-of-range coordinates are always clamped, whatever wrapMode holds; Unity repeats them
        /// when wrapMode is Repeat.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        /// <summary>
        /// If the array is the wrong length, this copies what fits and keeps the remaining pixels;
        /// Unity rejects a pixel count that does not match the texture.
        /// </summary>
        public void SetPixels(Color[] colors) => Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length));
        public Color[] GetPixels() => (Color[])_pixels.Clone();
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// depth is ignored here; in Unity it sets the depth buffer's bit count.
        /// </summary>
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }
        public bool useMipMap { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool released { get; private set; }
        public void Release() => released = true;
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public int cullingMask { get; set; } = -1;
        public LightShadows shadows { get; set; }
    }

    public class ReflectionProbe : Behaviour
    {
        public ReflectionProbeMode mode { get; set; }
        public ReflectionProbeRefreshMode refreshMode { get; set; }
        public ReflectionProbeTimeSlicingMode timeSlicingMode { get; set; }
        public ReflectionProbeClearFlags clearFlags { get; set; }
        public int resolution { get; set; } = 128;
        public int cullingMask { get; set; } = -1;
        public Vector3 size { get; set; } = Vector3.one * 10f;
        public bool boxProjection { get; set; }
        public int renderCount { get; private set; }
        public int RenderProbe() => ++renderCount;
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, bool> _bools = new Dictionary<string, bool>();
        public float speed { get; set; } = 1f;
        /// <summary>The state last played and its normalized time.</summary>
        public string currentState { get; private set; } = "";
        public float currentTime { get; private set; }

        public void SetBool(string n, bool v) => _bools[n] = v;
        /// <summary>
        /// layer is ignored, and currentTime never advances with speed; Unity plays the state on
        /// the given layer and moves its time forward as frames pass.
        /// </summary>
        public void Play(string stateName, int layer, float normalizedTime)
        {
            currentState = stateName;
            currentTime = normalizedTime;
        }
    }

    public class AudioClip : Object
    {
        float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum ReflectionProbeMode { Baked, Realtime, Custom }
    public enum ReflectionProbeRefreshMode { OnAwake, EveryFrame, ViaScripting }
    public enum ReflectionProbeTimeSlicingMode { AllFacesAtOnce, IndividualFaces, NoTimeSlicing }
    public enum ReflectionProbeClearFlags { Skybox = 1, SolidColor = 2 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5 }
}
