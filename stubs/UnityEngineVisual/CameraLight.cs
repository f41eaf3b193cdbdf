// Stand-in for the engine's cameras and lights (UnityEngine.Camera, Light, RenderSettings, QualitySettings,
// SystemInfo): they hold their settings; Camera does the real view/viewport maths; Camera.main is the live,
// enabled camera tagged "MainCamera" (else the first live enabled camera), null when there is none.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }
    public enum LightmapBakeType { Realtime = 4, Baked = 2, Mixed = 1 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }

    public partial class Camera : Behaviour
    {
        static readonly List<Camera> all = new List<Camera>();
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        public static CameraCallback onPreRender;
        public static CameraCallback onPostRender;

        public Camera() { lock (all) all.Add(this); }

        static IEnumerable<Camera> Live()
        {
            lock (all)
            {
                all.RemoveAll(c => !c);
                return all.Where(c => c.enabled && c.gameObject && c.gameObject.activeInHierarchy).ToList();
            }
        }
        public static Camera main
        {
            get
            {
                var live = Live().ToList();
                return live.FirstOrDefault(c => c.gameObject.CompareTag("MainCamera")) ?? live.FirstOrDefault();
            }
        }
        public static Camera current { get; internal set; }
        public static Camera[] allCameras => Live().ToArray();
        public static int allCamerasCount => Live().Count();

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public int eventMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public RenderingPath actualRenderingPath => renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.Forward : renderingPath;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool allowDynamicResolution { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public RenderTexture targetTexture { get; set; }
        public float[] layerCullDistances { get; set; } = new float[32];
        public bool layerCullSpherical { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public int pixelWidth => targetTexture ? targetTexture.width : Math.Max(1, (int)(Screen.width * rect.width));
        public int pixelHeight => targetTexture ? targetTexture.height : Math.Max(1, (int)(Screen.height * rect.height));
        public Rect pixelRect => new Rect(0f, 0f, pixelWidth, pixelHeight);
        float? aspectOverride;
        public float aspect { get => aspectOverride ?? (float)pixelWidth / pixelHeight; set => aspectOverride = value; }
        public void ResetAspect() => aspectOverride = null;

        // View maths: the camera looks down its transform's +z; camera space looks down -z, as the engine's.
        Matrix4x4? viewOverride;
        public Matrix4x4 worldToCameraMatrix
        {
            get => viewOverride ?? Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            set => viewOverride = value;
        }
        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;
        public void ResetWorldToCameraMatrix() => viewOverride = null;

        float HalfHeightAt(float d) => orthographic ? orthographicSize : d * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 v = worldToCameraMatrix.MultiplyPoint(position);
            float d = -v.z, hh = HalfHeightAt(d), hw = hh * aspect;
            if (Mathf.Abs(hh) < 1e-12f) return new Vector3(0.5f, 0.5f, d);
            return new Vector3(v.x / hw * 0.5f + 0.5f, v.y / hh * 0.5f + 0.5f, d);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float d = position.z, hh = HalfHeightAt(d), hw = hh * aspect;
            var v = new Vector3((position.x - 0.5f) * 2f * hw, (position.y - 0.5f) * 2f * hh, -d);
            return cameraToWorldMatrix.MultiplyPoint(v);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }
        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));
        public Vector3 ScreenToViewportPoint(Vector3 position) => new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z);
        public Vector3 ViewportToScreenPoint(Vector3 position) => new Vector3(position.x * pixelWidth, position.y * pixelHeight, position.z);
        public Ray ViewportPointToRay(Vector3 position)
        {
            if (orthographic)
            {
                var o = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
                return new Ray(o, transform.forward);
            }
            var p = ViewportToWorldPoint(new Vector3(position.x, position.y, 1f));
            return new Ray(transform.position, (p - transform.position).normalized);
        }
        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));

        readonly Dictionary<Rendering.CameraEvent, List<Rendering.CommandBuffer>> buffers = new Dictionary<Rendering.CameraEvent, List<Rendering.CommandBuffer>>();
        public void AddCommandBuffer(Rendering.CameraEvent evt, Rendering.CommandBuffer buffer)
        {
            if (!buffers.TryGetValue(evt, out var l)) buffers[evt] = l = new List<Rendering.CommandBuffer>();
            l.Add(buffer);
        }
        public void RemoveCommandBuffer(Rendering.CameraEvent evt, Rendering.CommandBuffer buffer) { if (buffers.TryGetValue(evt, out var l)) l.Remove(buffer); }
        public void RemoveCommandBuffers(Rendering.CameraEvent evt) => buffers.Remove(evt);
        public void RemoveAllCommandBuffers() => buffers.Clear();
        public Rendering.CommandBuffer[] GetCommandBuffers(Rendering.CameraEvent evt) => buffers.TryGetValue(evt, out var l) ? l.ToArray() : new Rendering.CommandBuffer[0];
        public int commandBufferCount => buffers.Values.Sum(l => l.Count);
        public void Render() { }
    }

    public partial class Light : Behaviour
    {
        static readonly List<Light> all = new List<Light>();
        public Light() { lock (all) all.Add(this); }

        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public float intensity { get; set; } = 1f;
        public float bounceIntensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public int cullingMask { get; set; } = -1;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public LightRenderMode renderMode { get; set; }
        public float colorTemperature { get; set; } = 6570f;
        public bool useColorTemperature { get; set; }
        public Texture cookie { get; set; }
        public float cookieSize { get; set; } = 10f;
        public Flare flare { get; set; }
        public int renderingLayerMask { get; set; } = 1;

        // The live lights of a type that light the given layer.
        public static Light[] GetLights(LightType type, int layer)
        {
            lock (all)
            {
                all.RemoveAll(l => !l);
                return all.Where(l => l.type == type && (l.cullingMask & (1 << layer)) != 0).ToArray();
            }
        }
    }

    public partial class Flare : Object { }

    public static partial class RenderSettings
    {
        public static Light sun { get; set; }
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static Color ambientSkyColor { get => ambientLight; set => ambientLight = value; }
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f, 1f);
        public static float ambientIntensity { get; set; } = 1f;
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static Material skybox { get; set; }
        public static float reflectionIntensity { get; set; } = 1f;
    }

    public enum ShadowQuality { Disable = 0, HardOnly = 1, All = 2 }

    public static partial class QualitySettings
    {
        public static float shadowDistance { get; set; } = 150f;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static int pixelLightCount { get; set; } = 4;
        public static int antiAliasing { get; set; }
        public static int vSyncCount { get; set; } = 1;
        public static float lodBias { get; set; } = 1f;
        public static int masterTextureLimit { get; set; }
        public static int GetQualityLevel() => level;
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true) => level = index;
        static int level = 3;
        public static string[] names => new[] { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
    }
}
