// Stand-in for the engine's animation types (UnityEngine.Animator, RuntimeAnimatorController, AnimationClip,
// AnimationCurve, Keyframe, Gradient): Animator keeps its parameters and the state each layer plays (a state
// exists only if its controller lists it); curves and gradients evaluate for real; nothing moves a bone.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, UnscaledTime = 2 }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8, Clamp = 1 }

    public partial class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public AnimatorControllerParameterType type { get; set; } = AnimatorControllerParameterType.Float;
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
        public int nameHash => Animator.StringToHash(name);
    }

    // A controller as the host's content would describe it: its clips, parameters and, per layer, its states.
    public partial class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
        internal List<AnimatorControllerParameter> parameterList = new List<AnimatorControllerParameter>();
        internal List<List<string>> layerStates = new List<List<string>>();
    }

    public partial class AnimatorOverrideController : RuntimeAnimatorController
    {
        readonly Dictionary<AnimationClip, AnimationClip> overrides = new Dictionary<AnimationClip, AnimationClip>();
        public AnimatorOverrideController() { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }
        RuntimeAnimatorController baseController;
        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => baseController;
            set
            {
                baseController = value;
                if (value) { animationClips = value.animationClips; parameterList = value.parameterList; layerStates = value.layerStates; }
            }
        }
        public AnimationClip this[AnimationClip original]
        {
            get => overrides.TryGetValue(original, out var c) ? c : null;
            set => overrides[original] = value;
        }
        public AnimationClip this[string name]
        {
            get => overrides.FirstOrDefault(kv => kv.Key.name == name).Value;
            set { var k = animationClips.FirstOrDefault(c => c && c.name == name); if (k) overrides[k] = value; }
        }
        public int overridesCount => animationClips.Length;
    }

    public partial struct AnimatorStateInfo
    {
        internal int hash, pathHash;
        internal float time, len, spd;
        internal bool looping;
        public int fullPathHash => pathHash;
        public int shortNameHash => hash;
        public int nameHash => pathHash;
        public float normalizedTime => time;
        public float length => len;
        public float speed => spd;
        public float speedMultiplier => 1f;
        public bool loop => looping;
        public int tagHash => 0;
        public bool IsName(string name) => Animator.StringToHash(name) == hash || Animator.StringToHash(name) == pathHash;
        public bool IsTag(string tag) => false;
    }

    public partial class Animator : Behaviour
    {
        readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        readonly Dictionary<int, int> ints = new Dictionary<int, int>();
        readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();
        readonly HashSet<int> triggers = new HashSet<int>();
        readonly Dictionary<int, float> layerWeights = new Dictionary<int, float>();
        readonly Dictionary<int, AnimatorStateInfo> playing = new Dictionary<int, AnimatorStateInfo>();
        float lastTime = float.NaN;

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public bool applyRootMotion { get; set; }
        public float speed { get; set; } = 1f;
        public bool keepAnimatorStateOnDisable { get; set; }
        public bool keepAnimatorControllerStateOnDisable { get => keepAnimatorStateOnDisable; set => keepAnimatorStateOnDisable = value; }
        public bool logWarnings { get; set; } = true;
        public bool fireEvents { get; set; } = true;
        public bool isInitialized => runtimeAnimatorController;
        public bool hasBoundPlayables => false;
        public bool isHuman => avatar && avatar.isHuman;
        public Vector3 deltaPosition => Vector3.zero;
        public Quaternion deltaRotation => Quaternion.identity;
        public Vector3 rootPosition { get; set; }
        public Quaternion rootRotation { get; set; }

        // The engine's name hash: the CRC-32 of the name.
        static uint[] crc;
        public static int StringToHash(string name)
        {
            if (crc == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; t[n] = c; }
                crc = t;
            }
            uint r = 0xFFFFFFFFu;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? "")) r = crc[(r ^ b) & 0xFF] ^ (r >> 8);
            return (int)(r ^ 0xFFFFFFFFu);
        }

        public AnimatorControllerParameter[] parameters => runtimeAnimatorController ? runtimeAnimatorController.parameterList.ToArray() : new AnimatorControllerParameter[0];
        public int parameterCount => parameters.Length;
        public AnimatorControllerParameter GetParameter(int index) => parameters[index];
        public int layerCount => runtimeAnimatorController ? runtimeAnimatorController.layerStates.Count : 0;
        public string GetLayerName(int layerIndex) => layerIndex == 0 ? "Base Layer" : "Layer " + layerIndex;
        public int GetLayerIndex(string layerName) => layerName == "Base Layer" ? 0 : -1;
        public float GetLayerWeight(int layerIndex) => layerWeights.TryGetValue(layerIndex, out var w) ? w : layerIndex == 0 ? 1f : 0f;
        public void SetLayerWeight(int layerIndex, float weight) => layerWeights[layerIndex] = weight;

        public void SetFloat(string name, float value) => floats[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => floats[id] = value;
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => floats.TryGetValue(id, out var v) ? v : 0f;
        public void SetInteger(string name, int value) => ints[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => ints[id] = value;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => ints.TryGetValue(id, out var v) ? v : 0;
        public void SetBool(string name, bool value) => bools[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => bools[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => bools.TryGetValue(id, out var v) && v;
        public void SetTrigger(string name) => triggers.Add(StringToHash(name));
        public void SetTrigger(int id) => triggers.Add(id);
        public void ResetTrigger(string name) => triggers.Remove(StringToHash(name));
        public void ResetTrigger(int id) => triggers.Remove(id);
        internal bool IsTriggerSet(int id) => triggers.Contains(id);

        public bool HasState(int layerIndex, int stateID)
        {
            var c = runtimeAnimatorController;
            if (!c || layerIndex < 0 || layerIndex >= c.layerStates.Count) return false;
            return c.layerStates[layerIndex].Any(s => StringToHash(s) == stateID || StringToHash(GetLayerName(layerIndex) + "." + s) == stateID);
        }
        public bool HasState(string stateName, int layerIndex) => HasState(layerIndex, StringToHash(stateName));

        public void Play(string stateName) => Play(StringToHash(stateName), -1, float.NegativeInfinity);
        public void Play(string stateName, int layer) => Play(StringToHash(stateName), layer, float.NegativeInfinity);
        public void Play(string stateName, int layer, float normalizedTime) => Play(StringToHash(stateName), layer, normalizedTime);
        public void Play(int stateNameHash) => Play(stateNameHash, -1, float.NegativeInfinity);
        public void Play(int stateNameHash, int layer) => Play(stateNameHash, layer, float.NegativeInfinity);
        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            Advance();
            int l = Math.Max(0, layer);
            playing[l] = new AnimatorStateInfo
            {
                hash = stateNameHash, pathHash = stateNameHash, len = 1f, spd = 1f,
                time = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime
            };
        }
        public void PlayInFixedTime(string stateName, int layer = -1, float fixedTime = 0f) => Play(stateName, layer, fixedTime);
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = 0f) => Play(stateName, layer, normalizedTimeOffset);
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = 0f) => Play(stateHashName, layer, normalizedTimeOffset);
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) => Play(stateName, layer, fixedTimeOffset);

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            Advance();
            return playing.TryGetValue(layerIndex, out var s) ? s : new AnimatorStateInfo { len = 1f, spd = 1f };
        }
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public bool IsInTransition(int layerIndex) => false;

        // State time runs with the game clock while the animator is live, and on explicit Update calls.
        void Advance()
        {
            float now = Time.time;
            if (!float.IsNaN(lastTime) && isActiveAndEnabled) Step(now - lastTime);
            lastTime = now;
        }
        void Step(float dt)
        {
            if (dt == 0f) return;
            foreach (var k in playing.Keys.ToList())
            {
                var s = playing[k];
                s.time += dt * speed * s.spd / Math.Max(1e-6f, s.len);
                playing[k] = s;
            }
        }
        public void Update(float deltaTime) { Advance(); Step(deltaTime); }
        public void Rebind() { playing.Clear(); layerWeights.Clear(); lastTime = Time.time; }
        public void WriteDefaultValues() { }
        public void StopPlayback() { }
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;
    }

    public enum HumanBodyBones { Hips = 0, LeftUpperLeg = 1, RightUpperLeg = 2, Spine = 7, Chest = 8, Neck = 9, Head = 10, LeftHand = 17, RightHand = 18, LastBone = 55 }

    public partial class Avatar : Object
    {
        public bool isValid => true;
        public bool isHuman { get; set; }
    }

    public partial class AnimationEvent
    {
        public float time { get; set; }
        public string functionName { get; set; } = "";
        public string stringParameter { get; set; } = "";
        public float floatParameter { get; set; }
        public int intParameter { get; set; }
        public Object objectReferenceParameter { get; set; }
    }

    public partial class AnimationClip : Object
    {
        AnimationEvent[] ev = new AnimationEvent[0];
        public AnimationClip() { name = ""; }
        public float length { get; set; }
        public float frameRate { get; set; } = 60f;
        public WrapMode wrapMode { get; set; }
        public bool legacy { get; set; }
        public bool isLooping { get; set; }
        public bool empty => length <= 0f;
        public Bounds localBounds { get; set; }
        public AnimationEvent[] events { get => (AnimationEvent[])ev.Clone(); set => ev = value == null ? new AnimationEvent[0] : (AnimationEvent[])value.Clone(); }
        public void AddEvent(AnimationEvent e) => ev = ev.Concat(new[] { e }).ToArray();
        public void SampleAnimation(GameObject go, float time) { }
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve) { }
    }

    public partial struct Keyframe
    {
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
            inWeight = outWeight = 1f / 3f; weightedMode = 0;
        }
        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
        public float inWeight { get; set; }
        public float outWeight { get; set; }
        public int weightedMode { get; set; }
    }

    [Serializable]
    public partial class AnimationCurve
    {
        List<Keyframe> k = new List<Keyframe>();
        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public Keyframe[] keys
        {
            get => k.ToArray();
            set { k = value == null ? new List<Keyframe>() : value.OrderBy(x => x.time).ToList(); }
        }
        public int length => k.Count;
        internal AnimationCurve Copy() => new AnimationCurve { k = new List<Keyframe>(k), preWrapMode = preWrapMode, postWrapMode = postWrapMode };
        public Keyframe this[int index] => k[index];
        public WrapMode preWrapMode { get; set; } = WrapMode.ClampForever;
        public WrapMode postWrapMode { get; set; } = WrapMode.ClampForever;

        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));
        public int AddKey(Keyframe key)
        {
            if (k.Any(x => x.time == key.time)) return -1;
            k.Add(key); k = k.OrderBy(x => x.time).ToList();
            return k.IndexOf(key);
        }
        public int MoveKey(int index, Keyframe key) { k.RemoveAt(index); return AddKey(key); }
        public void RemoveKey(int index) => k.RemoveAt(index);
        public void ClearKeys() => k.Clear();

        public float Evaluate(float time)
        {
            if (k.Count == 0) return 0f;
            if (k.Count == 1) return k[0].value;
            float start = k[0].time, end = k[k.Count - 1].time, span = end - start;
            if (span > 0f && (time < start && (preWrapMode == WrapMode.Loop || preWrapMode == WrapMode.PingPong)
                || time > end && (postWrapMode == WrapMode.Loop || postWrapMode == WrapMode.PingPong)))
            {
                var mode = time < start ? preWrapMode : postWrapMode;
                float rel = time - start, cycles = (float)Math.Floor(rel / span);
                float t = rel - cycles * span;
                if (mode == WrapMode.PingPong && ((long)cycles & 1) != 0) t = span - t;
                time = start + t;
            }
            if (time <= start) return k[0].value;
            if (time >= end) return k[k.Count - 1].value;
            int i = 0;
            while (i < k.Count - 2 && time > k[i + 1].time) i++;
            Keyframe a = k[i], b = k[i + 1];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float u = (time - a.time) / dt, u2 = u * u, u3 = u2 * u;
            return (2 * u3 - 3 * u2 + 1) * a.value + (u3 - 2 * u2 + u) * dt * a.outTangent
                 + (-2 * u3 + 3 * u2) * b.value + (u3 - u2) * dt * b.inTangent;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float s = timeEnd == timeStart ? 0f : (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, s), new Keyframe(timeEnd, valueEnd, s, 0f));
        }
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
            => new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value)
            => new AnimationCurve(new Keyframe(timeStart, value, 0f, 0f), new Keyframe(timeEnd, value, 0f, 0f));
    }

    public enum GradientMode { Blend = 0, Fixed = 1 }

    public partial struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public partial struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public partial class Gradient
    {
        GradientColorKey[] ck = { new GradientColorKey(new Color(1f, 1f, 1f, 1f), 0f), new GradientColorKey(new Color(1f, 1f, 1f, 1f), 1f) };
        GradientAlphaKey[] ak = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode { get; set; }
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])ck.Clone(); set => ck = value == null ? new GradientColorKey[0] : value.OrderBy(x => x.time).ToArray(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])ak.Clone(); set => ak = value == null ? new GradientAlphaKey[0] : value.OrderBy(x => x.time).ToArray(); }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
        internal Gradient Copy() => new Gradient { ck = (GradientColorKey[])ck.Clone(), ak = (GradientAlphaKey[])ak.Clone(), mode = mode };

        float Blend(float time, float[] times, float[] values)
        {
            if (times.Length == 0) return 1f;
            if (time <= times[0]) return values[0];
            for (int i = 1; i < times.Length; i++)
                if (time <= times[i])
                {
                    if (mode == GradientMode.Fixed) return values[i];
                    float span = times[i] - times[i - 1];
                    float t = span > 0f ? (time - times[i - 1]) / span : 1f;
                    return values[i - 1] + (values[i] - values[i - 1]) * t;
                }
            return values[values.Length - 1];
        }
        public Color Evaluate(float time)
        {
            float[] ct = ck.Select(x => x.time).ToArray();
            float r = Blend(time, ct, ck.Select(x => x.color.r).ToArray());
            float g = Blend(time, ct, ck.Select(x => x.color.g).ToArray());
            float b = Blend(time, ct, ck.Select(x => x.color.b).ToArray());
            float a = Blend(time, ak.Select(x => x.time).ToArray(), ak.Select(x => x.alpha).ToArray());
            return new Color(r, g, b, a);
        }
    }
}
