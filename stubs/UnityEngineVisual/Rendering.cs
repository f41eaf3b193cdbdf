// Stand-in for the engine's rendering namespace (UnityEngine.Rendering: CommandBuffer, RenderTargetIdentifier and
// the rendering enums) and the post-processing package (UnityEngine.Rendering.PostProcessing): a command buffer
// records the commands given to it; volumes and profiles hold their settings; nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum TextureDimension { Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4, Tex2DArray = 5, CubeArray = 6 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum CameraEvent
    {
        BeforeDepthTexture = 0, AfterDepthTexture = 1, BeforeDepthNormalsTexture = 2, AfterDepthNormalsTexture = 3, BeforeGBuffer = 4,
        AfterGBuffer = 5, BeforeLighting = 6, AfterLighting = 7, BeforeFinalPass = 8, AfterFinalPass = 9, BeforeForwardOpaque = 10,
        AfterForwardOpaque = 11, BeforeImageEffectsOpaque = 12, AfterImageEffectsOpaque = 13, BeforeSkybox = 14, AfterSkybox = 15,
        BeforeForwardAlpha = 16, AfterForwardAlpha = 17, BeforeImageEffects = 18, AfterImageEffects = 19, AfterEverything = 20,
        BeforeReflections = 21, AfterReflections = 22, BeforeHaloAndLensFlares = 23, AfterHaloAndLensFlares = 24
    }
    public enum BuiltinRenderTextureType
    {
        PropertyName = -4, BufferPtr = -3, RenderTexture = -2, BindableTexture = -1, None = 0, CurrentActive = 1, CameraTarget = 2,
        Depth = 3, DepthNormals = 4, ResolvedDepth = 5, PrepassNormalsSpec = 7, PrepassLight = 8, PrepassLightSpec = 9,
        GBuffer0 = 10, GBuffer1 = 11, GBuffer2 = 12, GBuffer3 = 13, Reflections = 14, MotionVectors = 15
    }

    public partial struct RenderTargetIdentifier : IEquatable<RenderTargetIdentifier>
    {
        readonly BuiltinRenderTextureType type;
        readonly int nameID;
        readonly Texture texture;
        public RenderTargetIdentifier(BuiltinRenderTextureType type) { this.type = type; nameID = -1; texture = null; }
        public RenderTargetIdentifier(int nameID) { type = BuiltinRenderTextureType.PropertyName; this.nameID = nameID; texture = null; }
        public RenderTargetIdentifier(string name) : this(Shader.PropertyToID(name)) { }
        public RenderTargetIdentifier(Texture tex) { type = tex ? BuiltinRenderTextureType.RenderTexture : BuiltinRenderTextureType.None; nameID = -1; texture = tex; }
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(nameID);
        public static implicit operator RenderTargetIdentifier(string name) => new RenderTargetIdentifier(name);
        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);
        public bool Equals(RenderTargetIdentifier o) => type == o.type && nameID == o.nameID && ReferenceEquals(texture, o.texture);
        public override bool Equals(object o) => o is RenderTargetIdentifier r && Equals(r);
        public override int GetHashCode() => ((int)type * 397) ^ nameID ^ (texture is null ? 0 : texture.GetHashCode());
        public static bool operator ==(RenderTargetIdentifier a, RenderTargetIdentifier b) => a.Equals(b);
        public static bool operator !=(RenderTargetIdentifier a, RenderTargetIdentifier b) => !a.Equals(b);
        public override string ToString() => texture is null ? (nameID >= 0 ? $"Name {nameID}" : type.ToString()) : $"Texture {texture.name}";
    }

    // A list of recorded commands: each is its name and arguments.
    public partial class CommandBuffer : IDisposable
    {
        internal readonly List<(string command, object[] args)> commands = new List<(string, object[])>();
        public CommandBuffer() { }
        public string name { get; set; } = "";
        public int sizeInBytes => commands.Count;
        internal IReadOnlyList<(string command, object[] args)> Commands => commands;
        void Add(string c, params object[] args) => commands.Add((c, args));

        public void Clear() => commands.Clear();
        public void Release() => commands.Clear();
        public void Dispose() => Release();

        public void Blit(Texture source, RenderTargetIdentifier dest) => Add(nameof(Blit), source, dest);
        public void Blit(Texture source, RenderTargetIdentifier dest, Material mat) => Add(nameof(Blit), source, dest, mat);
        public void Blit(Texture source, RenderTargetIdentifier dest, Material mat, int pass) => Add(nameof(Blit), source, dest, mat, pass);
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) => Add(nameof(Blit), source, dest);
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat) => Add(nameof(Blit), source, dest, mat);
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass) => Add(nameof(Blit), source, dest, mat, pass);
        public void SetRenderTarget(RenderTargetIdentifier rt) => Add(nameof(SetRenderTarget), rt);
        public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth) => Add(nameof(SetRenderTarget), color, depth);
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f) => Add(nameof(ClearRenderTarget), clearDepth, clearColor, backgroundColor, depth);
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer = 0, FilterMode filter = FilterMode.Point,
            RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
            => Add(nameof(GetTemporaryRT), nameID, width, height, depthBuffer, filter, format, readWrite);
        public void ReleaseTemporaryRT(int nameID) => Add(nameof(ReleaseTemporaryRT), nameID);
        public void SetGlobalFloat(int nameID, float value) => Add(nameof(SetGlobalFloat), nameID, value);
        public void SetGlobalFloat(string name, float value) => Add(nameof(SetGlobalFloat), Shader.PropertyToID(name), value);
        public void SetGlobalVector(int nameID, Vector4 value) => Add(nameof(SetGlobalVector), nameID, value);
        public void SetGlobalVector(string name, Vector4 value) => Add(nameof(SetGlobalVector), Shader.PropertyToID(name), value);
        public void SetGlobalColor(int nameID, Color value) => Add(nameof(SetGlobalColor), nameID, value);
        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) => Add(nameof(SetGlobalTexture), nameID, value);
        public void SetGlobalTexture(string name, RenderTargetIdentifier value) => Add(nameof(SetGlobalTexture), Shader.PropertyToID(name), value);
        public void SetGlobalMatrix(int nameID, Matrix4x4 value) => Add(nameof(SetGlobalMatrix), nameID, value);
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1, MaterialPropertyBlock properties = null)
            => Add(nameof(DrawMesh), mesh, matrix, material, submeshIndex, shaderPass, properties);
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex = 0, int shaderPass = -1) => Add(nameof(DrawRenderer), renderer, material, submeshIndex, shaderPass);
        public void EnableShaderKeyword(string keyword) => Add(nameof(EnableShaderKeyword), keyword);
        public void DisableShaderKeyword(string keyword) => Add(nameof(DisableShaderKeyword), keyword);
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) => Add(nameof(SetViewProjectionMatrices), view, proj);
    }
}

namespace UnityEngine.Rendering.PostProcessing
{
    public abstract partial class ParameterOverride
    {
        internal ParameterOverride Clone() => (ParameterOverride)MemberwiseClone();
    }
    public partial class ParameterOverride<T> : ParameterOverride
    {
        public bool overrideState { get; set; }
        public T value { get; set; }
        public ParameterOverride() { }
        public ParameterOverride(T value) { this.value = value; }
        public void Override(T x) { overrideState = true; value = x; }
        public static implicit operator T(ParameterOverride<T> p) => p.value;
    }
    public partial class BoolParameter : ParameterOverride<bool> { }
    public partial class FloatParameter : ParameterOverride<float> { }
    public partial class IntParameter : ParameterOverride<int> { }
    public partial class ColorParameter : ParameterOverride<Color> { }

    public partial class PostProcessEffectSettings : ScriptableObject
    {
        public bool active { get; set; } = true;
        public BoolParameter enabled = new BoolParameter { value = false };
        public virtual bool IsEnabledAndSupported(PostProcessRenderContext context) => enabled.value;
        public void SetAllOverridesTo(bool state, bool excludeEnabled = true) { enabled.overrideState = excludeEnabled ? enabled.overrideState : state; }
        // A copy with its own parameters, as the package's serialised copy has.
        internal PostProcessEffectSettings Copy()
        {
            var c = (PostProcessEffectSettings)Activator.CreateInstance(GetType());
            c.name = name; c.active = active;
            foreach (var f in GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                var v = f.GetValue(this);
                f.SetValue(c, v is ParameterOverride p ? p.Clone() : v);
            }
            return c;
        }
    }
    public partial class PostProcessRenderContext { public Camera camera { get; set; } }

    public partial class DepthOfField : PostProcessEffectSettings
    {
        public FloatParameter focusDistance = new FloatParameter { value = 10f };
        public FloatParameter aperture = new FloatParameter { value = 5.6f };
        public FloatParameter focalLength = new FloatParameter { value = 50f };
    }

    public partial class PostProcessProfile : ScriptableObject
    {
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();
        public bool isDirty { get; set; } = true;
        public bool TryGetSettings<T>(out T outSetting) where T : PostProcessEffectSettings
        {
            outSetting = settings.OfType<T>().FirstOrDefault();
            return outSetting != null;
        }
        public bool HasSettings<T>() where T : PostProcessEffectSettings => settings.OfType<T>().Any();
        public bool HasSettings(Type type) => settings.Any(s => s && s.GetType() == type);
        public T GetSetting<T>() where T : PostProcessEffectSettings => settings.OfType<T>().FirstOrDefault();
        public T AddSettings<T>() where T : PostProcessEffectSettings
        {
            var s = (T)Activator.CreateInstance(typeof(T));
            s.name = typeof(T).Name;
            settings.Add(s);
            isDirty = true;
            return s;
        }
        public PostProcessEffectSettings AddSettings(PostProcessEffectSettings effect) { settings.Add(effect); isDirty = true; return effect; }
        public void RemoveSettings<T>() where T : PostProcessEffectSettings { settings.RemoveAll(s => s is T); isDirty = true; }
    }

    public partial class PostProcessVolume : MonoBehaviour
    {
        PostProcessProfile own;
        public PostProcessProfile sharedProfile { get; set; }
        // Reading .profile gives this volume its own copy of the shared profile, as the package does.
        public PostProcessProfile profile
        {
            get
            {
                if (!own && sharedProfile)
                {
                    own = (PostProcessProfile)Activator.CreateInstance(typeof(PostProcessProfile));
                    own.name = sharedProfile.name + " (Instance)";
                    foreach (var s in sharedProfile.settings) own.settings.Add(s ? s.Copy() : s);
                }
                return own ? own : sharedProfile;
            }
            set => own = value;
        }
        public bool HasInstantiatedProfile() => own;
        public bool isGlobal { get; set; }
        public float blendDistance { get; set; }
        public float weight { get; set; } = 1f;
        public float priority { get; set; }
    }

    public partial class PostProcessLayer : MonoBehaviour
    {
        public LayerMask volumeLayer { get; set; }
        public Transform volumeTrigger { get; set; }
    }
}
