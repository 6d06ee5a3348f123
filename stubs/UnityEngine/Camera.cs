// Stand-in for Unity's cameras, lights, line/trail renderers, render textures and the screen (UnityEngine.CoreModule) and
// the render pipeline's camera callbacks (UnityEngine.Rendering): cameras project points, nothing is rendered.
using System;
using System.Linq;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        /// <summary>
        /// Nothing in this stub ever invokes these, unlike Unity, which calls them around each
        /// camera's render in the built-in pipeline.
        /// </summary>
        public static CameraCallback onPreRender, onPostRender;
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));

        Matrix4x4? customView;
        public float fieldOfView { get; set; } = 60;
        /// <summary>Normalised viewport (0..1 of the screen).</summary>
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public Rect pixelRect => new Rect(rect.x * Screen.width, rect.y * Screen.height, rect.width * Screen.width, rect.height * Screen.height);
        // Camera space looks down -z: the transform's inverse with z flipped, unless a matrix was set.
        public Matrix4x4 worldToCameraMatrix
        {
            get => customView ?? Matrix4x4.Scale(new Vector3(1, 1, -1)) * transform.worldToLocalMatrix;
            set => customView = value;
        }
        public void ResetWorldToCameraMatrix() => customView = null;
        /// <summary>Perspective projection to pixels; z is the distance in front of the camera (negative behind).</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = worldToCameraMatrix.MultiplyPoint3x4(position);
            float depth = -v.z, half = Mathf.Tan(fieldOfView * .5f * Mathf.Deg2Rad) * (Mathf.Abs(depth) < 1e-6f ? 1e-6f : depth);
            var view = pixelRect; float aspect = view.height > 0 ? view.width / view.height : 1;
            return new Vector3(view.x + (v.x / (half * aspect) + 1) * .5f * view.width, view.y + (v.y / half + 1) * .5f * view.height, depth);
        }
    }

    public enum LightType { Point = 2 }
    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1;
        public float range { get; set; } = 10;
    }

    public sealed class LineRenderer : Renderer
    {
        [SerializeField] Vector3[] points = new Vector3[2];
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCornerVertices { get; set; }
        public float startWidth { get; set; } = 1;
        public float endWidth { get; set; } = 1;
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
    }
    public sealed class TrailRenderer : Renderer { }

    public enum RenderTextureFormat { ARGB32 = 0 }
    public class RenderTexture : Texture
    {
        internal Color[] pixels;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; this.format = format; pixels = new Color[width * height]; }
        public RenderTextureFormat format { get; }
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Each call makes a new texture here, while Unity hands back a pooled one of matching size
        /// and format when it has one.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) { if (active == temp) active = null; Object.Destroy(temp); }
    }
    public static class Graphics
    {
        /// <summary>Copies the source's pixels, scaled to the destination's size.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // A null destination does nothing in this stub, whereas Unity's Blit with a null
            // target draws to the screen.
            if (!dest) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = Sample(source, x * source.width / dest.width, y * source.height / dest.height);
        }
        static Color Sample(Texture source, int x, int y) => source is Texture2D t ? t.GetPixel(x, y) : source is RenderTexture r ? r.pixels[y * r.width + x] : Color.clear;
    }

    /// <summary>The display: a fixed 1920x1080 screen.</summary>
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }
}

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext { }
    public static class RenderPipelineManager
    {
        /// <summary>
        /// Handlers are stored but never raised in this stub, while the render pipeline raises
        /// these events around each camera it renders.
        /// </summary>
        static Action<ScriptableRenderContext, Camera> begin, end;
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering { add => begin += value; remove => begin -= value; }
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering { add => end += value; remove => end -= value; }
    }
}
