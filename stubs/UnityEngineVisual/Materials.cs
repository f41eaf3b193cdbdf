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
        static readonly Dictionary<string, object> globals = new Dictionary<string, object>();

        public bool isSupported => true;
        public int renderQueue { get; set; } = 2000;
        public int maximumLOD { get; set; } = -1;
        public static int globalMaximumLOD { get; set; } = int.MaxValue;

        // The engine's built-in shaders are all "there": Find gives one shader object per name.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (byName)
            {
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
        public static void SetGlobalFloat(string name, float value) => globals[name] = value;
        public static void SetGlobalFloat(int id, float value) => globals[NameOf(id)] = value;
        public static void SetGlobalColor(string name, Color value) => globals[name] = value;
        public static void SetGlobalVector(string name, Vector4 value) => globals[name] = value;
        public static void SetGlobalTexture(string name, Texture value) => globals[name] = value;
        public static void SetGlobalTexture(int id, Texture value) => globals[NameOf(id)] = value;
        public static float GetGlobalFloat(string name) => globals.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public static void EnableKeyword(string keyword) => globals["kw:" + keyword] = true;
        public static void DisableKeyword(string keyword) => globals.Remove("kw:" + keyword);
        public static bool IsKeywordEnabled(string keyword) => globals.ContainsKey("kw:" + keyword);
    }

    // The property store shared by Material and MaterialPropertyBlock.
    internal sealed class PropertyStore
    {
        public readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        public readonly Dictionary<string, int> ints = new Dictionary<string, int>();
        public readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public readonly Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
        public readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        public readonly Dictionary<string, Vector2> scales = new Dictionary<string, Vector2>();
        public readonly Dictionary<string, Vector2> offsets = new Dictionary<string, Vector2>();
        public readonly Dictionary<string, float[]> floatArrays = new Dictionary<string, float[]>();
        public readonly Dictionary<string, Vector4[]> vectorArrays = new Dictionary<string, Vector4[]>();
        public readonly Dictionary<string, Matrix4x4> matrices = new Dictionary<string, Matrix4x4>();

        public PropertyStore Copy()
        {
            var c = new PropertyStore();
            foreach (var kv in floats) c.floats[kv.Key] = kv.Value;
            foreach (var kv in ints) c.ints[kv.Key] = kv.Value;
            foreach (var kv in colors) c.colors[kv.Key] = kv.Value;
            foreach (var kv in vectors) c.vectors[kv.Key] = kv.Value;
            foreach (var kv in textures) c.textures[kv.Key] = kv.Value;
            foreach (var kv in scales) c.scales[kv.Key] = kv.Value;
            foreach (var kv in offsets) c.offsets[kv.Key] = kv.Value;
            foreach (var kv in floatArrays) c.floatArrays[kv.Key] = (float[])kv.Value.Clone();
            foreach (var kv in vectorArrays) c.vectorArrays[kv.Key] = (Vector4[])kv.Value.Clone();
            foreach (var kv in matrices) c.matrices[kv.Key] = kv.Value;
            return c;
        }
        public void Clear()
        {
            floats.Clear(); ints.Clear(); colors.Clear(); vectors.Clear(); textures.Clear();
            scales.Clear(); offsets.Clear(); floatArrays.Clear(); vectorArrays.Clear(); matrices.Clear();
        }
        public bool Has(string n) => floats.ContainsKey(n) || ints.ContainsKey(n) || colors.ContainsKey(n) || vectors.ContainsKey(n)
            || textures.ContainsKey(n) || floatArrays.ContainsKey(n) || vectorArrays.ContainsKey(n) || matrices.ContainsKey(n);
        public bool IsEmpty => !floats.Any() && !ints.Any() && !colors.Any() && !vectors.Any() && !textures.Any()
            && !floatArrays.Any() && !vectorArrays.Any() && !matrices.Any();
        public float GetFloat(string n) => floats.TryGetValue(n, out var f) ? f : ints.TryGetValue(n, out var i) ? i : 0f;
        public int GetInt(string n) => ints.TryGetValue(n, out var i) ? i : floats.TryGetValue(n, out var f) ? (int)f : 0;
        public Color GetColor(string n) => colors.TryGetValue(n, out var c) ? c : vectors.TryGetValue(n, out var v) ? new Color(v.x, v.y, v.z, v.w) : default;
        public Vector4 GetVector(string n) => vectors.TryGetValue(n, out var v) ? v : colors.TryGetValue(n, out var c) ? new Vector4(c.r, c.g, c.b, c.a) : default;
        public Texture GetTexture(string n) => textures.TryGetValue(n, out var t) ? t : null;
        public void SetColor(string n, Color c) { colors[n] = c; vectors.Remove(n); }
        public void SetVector(string n, Vector4 v) { vectors[n] = v; colors.Remove(n); }
        public void SetFloat(string n, float f) { floats[n] = f; ints.Remove(n); }
        public void SetInt(string n, int i) { ints[n] = i; floats.Remove(n); }
    }

    public partial class Material : Object
    {
        internal PropertyStore props = new PropertyStore();
        readonly HashSet<string> keywords = new HashSet<string>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        readonly HashSet<string> disabledPasses = new HashSet<string>();
        int queue = -1;

        public Material(Shader shader) { this.shader = shader; name = ""; }
        public Material(Material source)
        {
            if (source is null) throw new ArgumentNullException(nameof(source));
            shader = source.shader; name = source.name; props = source.props.Copy(); queue = source.queue;
            keywords.UnionWith(source.keywords);
            foreach (var kv in source.tags) tags[kv.Key] = kv.Value;
            disabledPasses.UnionWith(source.disabledPasses);
            enableInstancing = source.enableInstancing; globalIlluminationFlags = source.globalIlluminationFlags;
        }
        public Material(string contents) : this(Shader.Find("Hidden/InternalErrorShader")) { }

        public Shader shader { get; set; }
        public int renderQueue { get => queue >= 0 ? queue : (shader ? shader.renderQueue : 2000); set => queue = value; }
        public bool enableInstancing { get; set; }
        public bool doubleSidedGI { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public int passCount => 1;

        public Color color { get => props.colors.TryGetValue("_Color", out var c) ? c : Color.white; set => props.SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }

        public string[] shaderKeywords
        {
            get => keywords.ToArray();
            set { keywords.Clear(); if (value != null) keywords.UnionWith(value); }
        }
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void SetKeyword(string keyword, bool value) { if (value) EnableKeyword(keyword); else DisableKeyword(keyword); }

        public bool HasProperty(string name) => props.Has(name) || name == "_Color" || name == "_MainTex";
        public bool HasProperty(int id) => HasProperty(Shader.NameOf(id));
        public bool HasFloat(string name) => props.floats.ContainsKey(name);
        public bool HasColor(string name) => props.colors.ContainsKey(name);
        public bool HasTexture(string name) => props.textures.ContainsKey(name);

        public void SetFloat(string name, float value) => props.SetFloat(name, value);
        public void SetFloat(int id, float value) => props.SetFloat(Shader.NameOf(id), value);
        public float GetFloat(string name) => props.GetFloat(name);
        public float GetFloat(int id) => props.GetFloat(Shader.NameOf(id));
        public void SetInt(string name, int value) => props.SetInt(name, value);
        public void SetInt(int id, int value) => props.SetInt(Shader.NameOf(id), value);
        public void SetInteger(string name, int value) => props.SetInt(name, value);
        public int GetInt(string name) => props.GetInt(name);
        public int GetInt(int id) => props.GetInt(Shader.NameOf(id));
        public int GetInteger(string name) => props.GetInt(name);
        public void SetColor(string name, Color value) => props.SetColor(name, value);
        public void SetColor(int id, Color value) => props.SetColor(Shader.NameOf(id), value);
        public Color GetColor(string name) => props.GetColor(name);
        public Color GetColor(int id) => props.GetColor(Shader.NameOf(id));
        public void SetVector(string name, Vector4 value) => props.SetVector(name, value);
        public void SetVector(int id, Vector4 value) => props.SetVector(Shader.NameOf(id), value);
        public Vector4 GetVector(string name) => props.GetVector(name);
        public Vector4 GetVector(int id) => props.GetVector(Shader.NameOf(id));
        public void SetTexture(string name, Texture value) => props.textures[name] = value;
        public void SetTexture(int id, Texture value) => props.textures[Shader.NameOf(id)] = value;
        public Texture GetTexture(string name) => props.GetTexture(name);
        public Texture GetTexture(int id) => props.GetTexture(Shader.NameOf(id));
        public void SetTextureScale(string name, Vector2 value) => props.scales[name] = value;
        public Vector2 GetTextureScale(string name) => props.scales.TryGetValue(name, out var v) ? v : Vector2.one;
        public void SetTextureOffset(string name, Vector2 value) => props.offsets[name] = value;
        public Vector2 GetTextureOffset(string name) => props.offsets.TryGetValue(name, out var v) ? v : Vector2.zero;
        public void SetFloatArray(string name, float[] values) => props.floatArrays[name] = (float[])values.Clone();
        public void SetVectorArray(string name, Vector4[] values) => props.vectorArrays[name] = (Vector4[])values.Clone();
        public void SetMatrix(string name, Matrix4x4 value) => props.matrices[name] = value;
        public Matrix4x4 GetMatrix(string name) => props.matrices.TryGetValue(name, out var m) ? m : Matrix4x4.identity;
        public string[] GetTexturePropertyNames() => props.textures.Keys.ToArray();

        public void CopyPropertiesFromMaterial(Material source)
        {
            props = source.props.Copy(); keywords.Clear(); keywords.UnionWith(source.keywords); queue = source.queue;
        }
        public void SetOverrideTag(string tag, string value) { if (string.IsNullOrEmpty(value)) tags.Remove(tag); else tags[tag] = value; }
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") => tags.TryGetValue(tag, out var v) ? v : defaultValue;
        public void SetShaderPassEnabled(string passName, bool enabled) { if (enabled) disabledPasses.Remove(passName); else disabledPasses.Add(passName); }
        public bool GetShaderPassEnabled(string passName) => !disabledPasses.Contains(passName);
        public void Lerp(Material start, Material end, float t)
        {
            foreach (var kv in start.props.floats) props.SetFloat(kv.Key, Mathf.Lerp(kv.Value, end.props.GetFloat(kv.Key), t));
            foreach (var kv in start.props.colors) props.SetColor(kv.Key, Color.Lerp(kv.Value, end.props.GetColor(kv.Key), t));
        }
    }

    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }

    public sealed partial class MaterialPropertyBlock
    {
        internal PropertyStore props = new PropertyStore();
        public bool isEmpty => props.IsEmpty;
        public void Clear() => props.Clear();
        public bool HasProperty(string name) => props.Has(name);
        public void SetFloat(string name, float value) => props.SetFloat(name, value);
        public void SetFloat(int id, float value) => props.SetFloat(Shader.NameOf(id), value);
        public float GetFloat(string name) => props.GetFloat(name);
        public float GetFloat(int id) => props.GetFloat(Shader.NameOf(id));
        public void SetInt(string name, int value) => props.SetInt(name, value);
        public int GetInt(string name) => props.GetInt(name);
        public void SetColor(string name, Color value) => props.SetColor(name, value);
        public void SetColor(int id, Color value) => props.SetColor(Shader.NameOf(id), value);
        public Color GetColor(string name) => props.GetColor(name);
        public Color GetColor(int id) => props.GetColor(Shader.NameOf(id));
        public void SetVector(string name, Vector4 value) => props.SetVector(name, value);
        public void SetVector(int id, Vector4 value) => props.SetVector(Shader.NameOf(id), value);
        public Vector4 GetVector(string name) => props.GetVector(name);
        public Vector4 GetVector(int id) => props.GetVector(Shader.NameOf(id));
        public void SetTexture(string name, Texture value) => props.textures[name] = value;
        public void SetTexture(int id, Texture value) => props.textures[Shader.NameOf(id)] = value;
        public Texture GetTexture(string name) => props.GetTexture(name);
        public Texture GetTexture(int id) => props.GetTexture(Shader.NameOf(id));
        public void SetFloatArray(string name, float[] values) => props.floatArrays[name] = (float[])values.Clone();
        public void SetVectorArray(string name, Vector4[] values) => props.vectorArrays[name] = (Vector4[])values.Clone();
        public void SetMatrix(string name, Matrix4x4 value) => props.matrices[name] = value;
        internal void CopyFrom(MaterialPropertyBlock other) => props = other == null ? new PropertyStore() : other.props.Copy();
    }
}
