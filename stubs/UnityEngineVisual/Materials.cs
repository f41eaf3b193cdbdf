// Stand-in for the engine's materials and shaders (UnityEngine.Material, Shader, MaterialPropertyBlock):
// they hold the properties, keywords and render queue set on them; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Shader : Object
    {
        static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> idNames = new List<string>();

        /// <summary>
        /// This is always true here; the engine reports whether the shader runs on the current
        /// hardware.
        /// </summary>
        public bool isSupported => true;

        // The engine's built-in shaders are all "there": Find gives one shader object per name.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (byName)
            {
                // Any non-empty name yields a shader here, where the engine's Shader.Find gives
                // null for a name it does not know.
                if (!byName.TryGetValue(name, out var s) || !s) byName[name] = s = new Shader { name = name };
                return s;
            }
        }
        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) { id = idNames.Count + 1; ids[name] = id; idNames.Add(name); }
                return id;
            }
        }
        internal static string NameOf(int id) { lock (ids) return id > 0 && id <= idNames.Count ? idNames[id - 1] : "#" + id; }
    }

    // The property store shared by Material and MaterialPropertyBlock.
    internal sealed class PropertyStore
    {
        public readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        public readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        public readonly Dictionary<string, Vector2> scales = new Dictionary<string, Vector2>();
        public readonly Dictionary<string, Vector2> offsets = new Dictionary<string, Vector2>();

        public PropertyStore Copy()
        {
            var c = new PropertyStore();
            foreach (var kv in floats) c.floats[kv.Key] = kv.Value;
            foreach (var kv in colors) c.colors[kv.Key] = kv.Value;
            foreach (var kv in textures) c.textures[kv.Key] = kv.Value;
            foreach (var kv in scales) c.scales[kv.Key] = kv.Value;
            foreach (var kv in offsets) c.offsets[kv.Key] = kv.Value;
            return c;
        }
        public bool Has(string n) => floats.ContainsKey(n) || colors.ContainsKey(n) || textures.ContainsKey(n);
        public float GetFloat(string n) => floats.TryGetValue(n, out var f) ? f : 0f;
        public Color GetColor(string n) => colors.TryGetValue(n, out var c) ? c : default;
        public Texture GetTexture(string n) => textures.TryGetValue(n, out var t) ? t : null;
    }

    public partial class Material : Object
    {
        internal PropertyStore props = new PropertyStore();
        readonly HashSet<string> keywords = new HashSet<string>();
        int queue = -1;

        public Material(Shader shader) { this.shader = shader; name = ""; }
        public Material(Material source)
        {
            if (source is null) throw new ArgumentNullException(nameof(source));
            shader = source.shader; name = source.name; props = source.props.Copy(); queue = source.queue;
            keywords.UnionWith(source.keywords);
        }

        public Shader shader { get; set; }
        // -1 (unset) means the shader's queue; a shader's own queue is Geometry here.
        public int renderQueue { get => queue >= 0 ? queue : (int)Rendering.RenderQueue.Geometry; set => queue = value; }

        public Color color { get => props.colors.TryGetValue("_Color", out var c) ? c : Color.white; set => props.colors["_Color"] = value; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => props.offsets["_MainTex"] = value; }

        public string[] shaderKeywords => keywords.ToArray();
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);

        // A property exists once it holds a value (the standard colour and texture always do).
        public bool HasProperty(string name) => props.Has(name) || name == "_Color" || name == "_MainTex";

        public void SetFloat(string name, float value) => props.floats[name] = value;
        public float GetFloat(string name) => props.GetFloat(name);
        public void SetColor(string name, Color value) => props.colors[name] = value;
        public Color GetColor(string name) => props.GetColor(name);
        public void SetTexture(string name, Texture value) => props.textures[name] = value;
        public Texture GetTexture(string name) => props.GetTexture(name);
        public void SetTextureScale(string name, Vector2 value) => props.scales[name] = value;
        public Vector2 GetTextureScale(string name) => props.scales.TryGetValue(name, out var v) ? v : Vector2.one;
        public Vector2 GetTextureOffset(string name) => props.offsets.TryGetValue(name, out var v) ? v : Vector2.zero;
    }

    public sealed partial class MaterialPropertyBlock
    {
        internal PropertyStore props = new PropertyStore();
        public void SetFloat(string name, float value) => props.floats[name] = value;
        public float GetFloat(string name) => props.GetFloat(name);
        public void SetColor(string name, Color value) => props.colors[name] = value;
        public Color GetColor(string name) => props.GetColor(name);
        public void SetTexture(string name, Texture value) => props.textures[name] = value;
        internal void CopyFrom(MaterialPropertyBlock other) => props = other == null ? new PropertyStore() : other.props.Copy();
    }
}
