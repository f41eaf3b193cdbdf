// Stand-in for the engine's cameras and lights (UnityEngine.Camera, Light, RenderSettings, QualitySettings):
// they hold their settings; Camera does the real view/viewport maths; Camera.main is the live, enabled
// camera tagged "MainCamera" (else the first live enabled camera), null when there is none.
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

    public partial class Camera : Behaviour
    {
        static readonly List<Camera> all = new List<Camera>();
        public delegate void CameraCallback(Camera cam);
        // Raised only when a camera is rendered (Render, CameraRender.cs); the frame loop renders none.
        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;

        public Camera() { lock (all) all.Add(this); }

        public static Camera main
        {
            get
            {
                List<Camera> live;
                lock (all)
                {
                    all.RemoveAll(c => !c);
                    live = all.Where(c => c.enabled && c.gameObject && c.gameObject.activeInHierarchy).ToList();
                }
                // The fallback to an untagged camera is the stub's own; the engine's Camera.main
                // gives null when no enabled camera is tagged "MainCamera".
                return live.FirstOrDefault(c => c.gameObject.CompareTag("MainCamera")) ?? live.FirstOrDefault();
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public RenderTexture targetTexture { get; set; }
        /// <summary>
        /// The camera's viewport rect is not applied here, so the size is the whole screen or
        /// target texture.
        /// </summary>
        public int pixelWidth => targetTexture ? targetTexture.width : Math.Max(1, Screen.width);
        public int pixelHeight => targetTexture ? targetTexture.height : Math.Max(1, Screen.height);
        float Aspect => (float)pixelWidth / pixelHeight;

        // View maths: the camera looks down its transform's +z; camera space looks down -z, as the engine's.
        Matrix4x4? viewOverride;
        public Matrix4x4 worldToCameraMatrix
        {
            get => viewOverride ?? Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            set => viewOverride = value;
        }
        public void ResetWorldToCameraMatrix() => viewOverride = null;

        float HalfHeightAt(float d) => d * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 v = worldToCameraMatrix.MultiplyPoint(position);
            float d = -v.z, hh = HalfHeightAt(d), hw = hh * Aspect;
            if (Mathf.Abs(hh) < 1e-12f) return new Vector3(0.5f, 0.5f, d);
            return new Vector3(v.x / hw * 0.5f + 0.5f, v.y / hh * 0.5f + 0.5f, d);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float d = position.z, hh = HalfHeightAt(d), hw = hh * Aspect;
            var v = new Vector3((position.x - 0.5f) * 2f * hw, (position.y - 0.5f) * 2f * hh, -d);
            return worldToCameraMatrix.inverse.MultiplyPoint(v);
        }
        internal Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }
        internal Ray ScreenPointToRay(Vector3 position)
        {
            var p = ViewportToWorldPoint(new Vector3(position.x / pixelWidth, position.y / pixelHeight, 1f));
            // The ray starts at the camera's position here, not on the near clip plane as in the
            // engine.
            return new Ray(transform.position, (p - transform.position).normalized);
        }
    }

    public partial class Light : Behaviour
    {
        static readonly List<Light> all = new List<Light>();
        public Light() { lock (all) all.Add(this); }

        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public int cullingMask { get; set; } = -1;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public LightRenderMode renderMode { get; set; }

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

    public static partial class RenderSettings
    {
        public static Light sun { get; set; }
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static float ambientIntensity { get; set; } = 1f;
    }

    public static partial class QualitySettings
    {
        public static float shadowDistance { get; set; } = 150f;
    }
}
