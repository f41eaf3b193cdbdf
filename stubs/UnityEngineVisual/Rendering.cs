// Stand-in for the engine's rendering namespace (UnityEngine.Rendering: CommandBuffer, RenderTargetIdentifier and
// the rendering enums) and the post-processing package (UnityEngine.Rendering.PostProcessing): a command buffer
// records the commands given to it; a volume's profile holds its effects' settings; nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum BuiltinRenderTextureType
    {
        PropertyName = -4, BufferPtr = -3, RenderTexture = -2, BindableTexture = -1, None = 0, CurrentActive = 1, CameraTarget = 2,
        Depth = 3, DepthNormals = 4, ResolvedDepth = 5, PrepassNormalsSpec = 7, PrepassLight = 8, PrepassLightSpec = 9,
        GBuffer0 = 10, GBuffer1 = 11, GBuffer2 = 12, GBuffer3 = 13, Reflections = 14, MotionVectors = 15
    }

    public partial struct RenderTargetIdentifier
    {
        readonly BuiltinRenderTextureType type;
        readonly Texture texture;
        public RenderTargetIdentifier(BuiltinRenderTextureType type) { this.type = type; texture = null; }
        public RenderTargetIdentifier(Texture tex) { type = tex ? BuiltinRenderTextureType.RenderTexture : BuiltinRenderTextureType.None; texture = tex; }
        public override string ToString() => texture is null ? type.ToString() : "Texture " + texture.name;
    }

    // A list of recorded commands: each is its name and arguments.
    public partial class CommandBuffer
    {
        internal readonly List<(string command, object[] args)> commands = new List<(string, object[])>();
        public string name { get; set; } = "";
        void Add(string c, params object[] args) => commands.Add((c, args));

        public void Clear() => commands.Clear();
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat) => Add(nameof(Blit), source, dest, mat);
        public void SetRenderTarget(RenderTargetIdentifier rt) => Add(nameof(SetRenderTarget), rt);
        public void SetGlobalVector(int nameID, Vector4 value) => Add(nameof(SetGlobalVector), nameID, value);
        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) => Add(nameof(SetGlobalTexture), nameID, value);
    }
}

namespace UnityEngine.Rendering.PostProcessing
{
    public partial class PostProcessEffectSettings : ScriptableObject
    {
        public bool active { get; set; } = true;
        // A copy, as the package's serialised copy is.
        internal PostProcessEffectSettings Copy()
        {
            var c = (PostProcessEffectSettings)ScriptableObject.CreateInstance(GetType());
            // Only the name and active flag are copied here; the package's copy instantiates the
            // whole effect, so its parameters come along there.
            c.name = name; c.active = active;
            return c;
        }
    }

    public partial class DepthOfField : PostProcessEffectSettings { }

    public partial class PostProcessProfile : ScriptableObject
    {
        internal readonly List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();
        public bool TryGetSettings<T>(out T outSetting) where T : PostProcessEffectSettings
        {
            outSetting = settings.OfType<T>().FirstOrDefault();
            return outSetting != null;
        }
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
                    own = ScriptableObject.CreateInstance<PostProcessProfile>();
                    own.name = sharedProfile.name + " (Instance)";
                    foreach (var s in sharedProfile.settings) own.settings.Add(s ? s.Copy() : s);
                }
                // With no shared profile this returns null, while the package creates an empty
                // profile of the volume's own and returns that.
                return own ? own : sharedProfile;
            }
        }
    }
}
