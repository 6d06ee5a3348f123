// Stand-in for UnityEngine's rendering, physics-body and animation components (UnityEngine.CoreModule,
// PhysicsModule, AnimationModule, ParticleSystemModule): plain data holders, nothing is drawn or simulated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Debug
    {
        /// <summary>
        /// Messages go to standard output with a severity prefix; Unity writes them to its own
        /// console and log with a stack trace.
        /// </summary>
        public static void Log(object message) => Console.WriteLine("[Unity] " + message);
        public static void LogWarning(object message) => Console.WriteLine("[Unity:Warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Unity:Error] " + message);
        public static void LogException(Exception exception) => Console.WriteLine("[Unity:Exception] " + exception);
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any non-empty name yields a new shader here; Unity returns null for a shader it cannot
        /// find.
        /// </summary>
        public static Shader Find(string name) => string.IsNullOrEmpty(name) ? null : new Shader { name = name };
        public static int PropertyToID(string name) => name.GetHashCode();
        // A stand-in shader declares no properties.
        readonly (string name, Rendering.ShaderPropertyType type)[] properties = { };
        public int GetPropertyCount() => properties.Length;
        public string GetPropertyName(int propertyIndex) => properties[propertyIndex].name;
        public Rendering.ShaderPropertyType GetPropertyType(int propertyIndex) => properties[propertyIndex].type;
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; foreach (var v in source.values) values[v.Key] = v.Value; renderQueue = source.renderQueue; }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// Always true here, whatever the shader declares; Unity checks the shader for that
        /// property.
        /// </summary>
        public bool HasProperty(string name) => true;
        public void SetColor(string name, Color value) => values[name] = value;
        public Color GetColor(string name) => values.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
        public void SetFloat(string name, float value) => values[name] = value;
        public float GetFloat(string name) => values.TryGetValue(name, out var v) && v is float f ? f : 0;
        public void SetInt(string name, int value) => values[name] = (float)value;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public Texture GetTexture(string name) => values.TryGetValue(name, out var v) ? v as Texture : null;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { Resize(width, height); this.format = format; }
        public TextureFormat format { get; }
        public static Texture2D whiteTexture { get { var t = new Texture2D(4, 4); t.SetPixels(Fill(16, Color.white)); return t; } }
        static Color[] Fill(int n, Color c) { var a = new Color[n]; for (int i = 0; i < n; i++) a[i] = c; return a; }
        internal void Resize(int w, int h) { width = Math.Max(1, w); height = Math.Max(1, h); pixels = new Color[width * height]; }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
        /// <summary>
        /// Coordinates outside the texture always clamp to the edge here, whatever wrapMode says;
        /// Unity clamps or repeats them according to the wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixels(Color[] colors) { if (colors.Length != pixels.Length) throw new ArgumentException("Array size must be at least width*height"); Array.Copy(colors, pixels, pixels.Length); }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < pixels.Length && i < colors.Length; i++) pixels[i] = colors[i]; }
        public Color32[] GetPixels32() { var a = new Color32[pixels.Length]; for (int i = 0; i < a.Length; i++) a[i] = pixels[i]; return a; }
        /// <summary>Copies a block of the active render texture into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            if (!from) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y;
                    if (sx >= 0 && sy >= 0 && sx < from.width && sy < from.height) SetPixel(destX + x, destY + y, from.pixels[sy * from.width + sx]);
                }
        }
        /// <summary>
        /// Nothing is uploaded; pixels set earlier are already what GetPixel returns, with or
        /// without a call here.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public enum SpriteMeshType { FullRect, Tight }
    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100);
        /// <summary>
        /// The pivot and pixelsPerUnit are dropped here, as are the extrude, mesh type and border
        /// passed to the longer overloads; Unity keeps them on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture, rect = rect, name = texture ? texture.name : "" };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) => Create(texture, rect, pivot, pixelsPerUnit);
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        public int[] triangles { get; set; } = Array.Empty<int>();
        public Vector3[] normals { get; set; } = Array.Empty<Vector3>();
        public Vector2[] uv { get; set; } = Array.Empty<Vector2>();
        public Color[] colors { get; set; } = Array.Empty<Color>();
        public Bounds bounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
        /// <summary>A stand-in mesh always keeps its data in memory.</summary>
        public bool isReadable => true;
        /// <summary>
        /// Normals, uv and colors survive Clear here; Unity clears all vertex data.
        /// </summary>
        public void Clear() { vertices = Array.Empty<Vector3>(); triangles = Array.Empty<int>(); }
        /// <summary>
        /// Leaves normals as they are; Unity computes them from the triangles.
        /// </summary>
        public void RecalculateNormals() { }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) return;
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        [SerializeField] Material[] materials_ = { null };
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => materials_.Length > 0 ? materials_[0] : null; set => materials_ = new[] { value }; }
        /// <summary>
        /// Returns the shared material itself; Unity clones it for this renderer on first access.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get => (Material[])materials_.Clone(); set => materials_ = (Material[])value.Clone(); }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        /// <summary>
        /// Built from the transform's position and world scale, not from any mesh, unlike Unity's
        /// world-space mesh bounds.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, transform.lossyScale);
        /// <summary>
        /// Only enabled and active state count here; Unity reports whether any camera sees the
        /// renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
    }
    public class MeshRenderer : Renderer { }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Bounds bounds => new Bounds(transform.position, transform.lossyScale);
        public Vector3 ClosestPoint(Vector3 position) => Physics.ClosestPoint(this, position);
    }
    public class BoxCollider : Collider { public Vector3 center { get; set; } public Vector3 size { get; set; } = Vector3.one; }
    public class SphereCollider : Collider { public Vector3 center { get; set; } public float radius { get; set; } = .5f; }
    public class CapsuleCollider : Collider { public Vector3 center { get; set; } public float radius { get; set; } = .5f; public float height { get; set; } = 2; public int direction { get; set; } = 1; }
    public class MeshCollider : Collider { public Mesh sharedMesh { get; set; } public bool convex { get; set; } }

    public class Rigidbody : Component
    {
        Vector3 bodyPosition; bool moved;
        /// <summary>
        /// Setting the position moves the transform at once; Unity updates the transform only after
        /// the next physics step.
        /// </summary>
        public Vector3 position { get => moved ? bodyPosition : transform.position; set { bodyPosition = value; moved = true; transform.position = value; } }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public RigidbodyInterpolation interpolation { get; set; }
        public float mass { get; set; } = 1;
        public float drag { get; set; }
        public float angularDrag { get; set; } = .05f;
        /// <summary>
        /// Moves the body and transform at once; Unity moves the body during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 value) => position = value;
        public void MoveRotation(Quaternion value) => rotation = value;
        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            // Velocity changes immediately here; Unity accumulates forces and applies them in the
            // next physics step. Example: a Force of (10, 0, 0) on mass 2 with fixedDeltaTime 0.02
            // adds (0.1, 0, 0) to velocity.
            velocity += mode switch
            {
                ForceMode.Force => force * Time.fixedDeltaTime / mass,
                ForceMode.Impulse => force / mass,
                ForceMode.Acceleration => force * Time.fixedDeltaTime,
                _ => force
            };
        }
    }
    public enum RigidbodyInterpolation { None, Interpolate }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }

    public class Animator : Behaviour { }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear }
    // Modules are views onto their system, so a copy of one still changes the system; no particle is simulated.
    public class ParticleSystem : Component
    {
        [SerializeField] bool loop = true;
        [SerializeField] ParticleSystemSimulationSpace space;
        [SerializeField] MinMaxGradient color = new MinMaxGradient(Color.white);
        [SerializeField] MinMaxCurve rate = 10;
        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public void Play() { }
        public void Play(bool withChildren) { }
        public void Stop() { }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { }
        public struct MainModule
        {
            readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            public bool loop { get => system.loop; set => system.loop = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => system.space; set => system.space = value; }
            public MinMaxGradient startColor { get => system.color; set => system.color = value; }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem system;
            internal EmissionModule(ParticleSystem system) { this.system = system; }
            public MinMaxCurve rateOverTime { get => system.rate; set => system.rate = value; }
        }
        public struct MinMaxGradient { public MinMaxGradient(Color color) { this.color = color; } public Color color { get; set; } }
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) { this.constant = constant; }
            public float constant { get; set; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
    }
    public class ParticleSystemRenderer : Renderer { }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum CullMode { Off = 0, Back = 2 }
    public enum ShaderPropertyType { Color }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public bool IsValid() => name != null;
        public bool isLoaded => IsValid();
    }
    /// <summary>
    /// Always reports the same named, valid and loaded scene; Unity reports whichever scene is
    /// actually active.
    /// </summary>
    public static class SceneManager { public static Scene GetActiveScene() => new Scene { name = "Race" }; }
}

namespace UnityEngine
{
    // Stand-in for UnityEngine.ImageConversion (ImageConversionModule): PNG/JPG decoding handed to StbImageSharp.
    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D texture, byte[] data) => LoadImage(texture, data, false);
        /// <summary>
        /// markNonReadable is ignored; Unity frees the CPU-side pixel copy when it is true.
        /// </summary>
        public static bool LoadImage(Texture2D texture, byte[] data, bool markNonReadable)
        {
            StbImageSharp.ImageResult image;
            try { image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            texture.Resize(image.Width, image.Height);
            var pixels = new Color32[image.Width * image.Height];
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    int i = ((image.Height - 1 - y) * image.Width + x) * 4;
                    pixels[y * image.Width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            texture.SetPixels32(pixels);
            return true;
        }
    }
}
