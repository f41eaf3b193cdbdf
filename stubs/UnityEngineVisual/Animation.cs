// Stand-in for the engine's animation types (UnityEngine.Animator, RuntimeAnimatorController, AnimationClip,
// AnimationCurve, Keyframe, Gradient): Animator keeps its parameters, layer weights and the state each layer
// plays (a layer or state exists only if its controller lists it), with state time running on the game clock;
// curves and gradients evaluate for real; nothing moves a bone.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public partial class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public AnimatorControllerParameterType type { get; set; } = AnimatorControllerParameterType.Float;
    }

    // A controller as the host's content describes it: its clips, its parameters and its layers, each with its states.
    public partial class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips => clips.ToArray();
        internal readonly List<AnimationClip> clips = new List<AnimationClip>();
        internal readonly List<AnimatorControllerParameter> parameterList = new List<AnimatorControllerParameter>();
        internal readonly List<(string name, List<string> states)> layers = new List<(string, List<string>)>();
    }

    public partial struct AnimatorStateInfo
    {
        internal int hash;
        internal float time, len;
        public float normalizedTime => time;
        public float length => len;
        /// <summary>
        /// This compares only against the hash given to Play, so a state played by its short name
        /// fails IsName with its "Layer.State" path, unlike the engine, which matches either form.
        /// </summary>
        public bool IsName(string name) => Animator.StringToHash(name) == hash;
    }

    public partial class Animator : Behaviour
    {
        readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();
        readonly HashSet<int> triggers = new HashSet<int>();
        readonly Dictionary<int, float> layerWeights = new Dictionary<int, float>();
        readonly Dictionary<int, AnimatorStateInfo> playing = new Dictionary<int, AnimatorStateInfo>();
        [NonSerialized] float lastTime = float.NaN;

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public bool applyRootMotion { get; set; }
        public float speed { get; set; } = 1f;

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
        public int layerCount => runtimeAnimatorController ? runtimeAnimatorController.layers.Count : 0;
        public int GetLayerIndex(string layerName) => runtimeAnimatorController ? runtimeAnimatorController.layers.FindIndex(l => l.name == layerName) : -1;
        public float GetLayerWeight(int layerIndex) => layerWeights.TryGetValue(layerIndex, out var w) ? w : layerIndex == 0 ? 1f : 0f;
        public void SetLayerWeight(int layerIndex, float weight) => layerWeights[layerIndex] = weight;

        public void SetFloat(string name, float value) => floats[StringToHash(name)] = value;
        public void SetBool(string name, bool value) => bools[StringToHash(name)] = value;
        /// <summary>
        /// No transition ever runs, so a trigger stays set until ResetTrigger; the engine consumes
        /// a trigger when a transition uses it. Names are hashed without checking the controller's
        /// parameters, where the engine warns about a parameter that does not exist.
        /// </summary>
        public void SetTrigger(string name) => triggers.Add(StringToHash(name));
        public void ResetTrigger(string name) => triggers.Remove(StringToHash(name));

        // A state is found by its name or its "Layer.State" path.
        public bool HasState(int layerIndex, int stateID)
        {
            var c = runtimeAnimatorController;
            if (!c || layerIndex < 0 || layerIndex >= c.layers.Count) return false;
            var (layer, states) = c.layers[layerIndex];
            return states.Any(s => StringToHash(s) == stateID || StringToHash(layer + "." + s) == stateID);
        }

        public void Play(string stateName, int layer, float normalizedTime) => Play(StringToHash(stateName), layer, normalizedTime);
        /// <summary>
        /// Any negative layer maps to layer 0 here, and the hash is not checked against the
        /// controller's states. In the engine, layer -1 means the first layer holding the state,
        /// and an unknown state does not play. The state's length is always fixed at 1 here, not
        /// taken from its clip.
        /// </summary>
        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            Advance();
            playing[Math.Max(0, layer)] = new AnimatorStateInfo
            {
                hash = stateNameHash, len = 1f,
                time = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime
            };
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            Advance();
            return playing.TryGetValue(layerIndex, out var s) ? s : new AnimatorStateInfo { len = 1f };
        }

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
                s.time += dt * speed / Math.Max(1e-6f, s.len);
                playing[k] = s;
            }
        }
        public void Update(float deltaTime) { Advance(); Step(deltaTime); }
        /// <summary>
        /// After this no layer plays any state, unlike the engine, which returns each layer to its
        /// default state.
        /// </summary>
        public void Rebind() { playing.Clear(); layerWeights.Clear(); lastTime = Time.time; }
    }

    public partial class AnimationClip : Object
    {
        public AnimationClip() { name = ""; }
        /// <summary>
        /// This is settable here; in the engine a clip's length is read-only and comes from its
        /// curves.
        /// </summary>
        public float length { get; set; }
    }

    public partial struct Keyframe
    {
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
        }
        public float time { get; set; }
        public float value { get; set; }
        internal float inTangent, outTangent;
    }

    [Serializable]
    public partial class AnimationCurve
    {
        List<Keyframe> k = new List<Keyframe>();
        public AnimationCurve(params Keyframe[] keys) { k = keys == null ? new List<Keyframe>() : keys.OrderBy(x => x.time).ToList(); }
        internal int length => k.Count;
        internal AnimationCurve Copy() => new AnimationCurve(k.ToArray());

        // Hermite interpolation between keys by their tangents; clamped outside the keys.
        internal float Evaluate(float time)
        {
            if (k.Count == 0) return 0f;
            if (time <= k[0].time) return k[0].value;
            if (time >= k[k.Count - 1].time) return k[k.Count - 1].value;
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

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value)
            => new AnimationCurve(new Keyframe(timeStart, value, 0f, 0f), new Keyframe(timeEnd, value, 0f, 0f));
    }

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
        GradientColorKey[] ck = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] ak = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            ck = colorKeys == null ? new GradientColorKey[0] : colorKeys.OrderBy(x => x.time).ToArray();
            ak = alphaKeys == null ? new GradientAlphaKey[0] : alphaKeys.OrderBy(x => x.time).ToArray();
        }
        internal Gradient Copy() => new Gradient { ck = (GradientColorKey[])ck.Clone(), ak = (GradientAlphaKey[])ak.Clone() };

        // Linear blend between keys, clamped at the ends.
        static float Blend(float time, float[] times, float[] values)
        {
            if (times.Length == 0) return 1f;
            if (time <= times[0]) return values[0];
            for (int i = 1; i < times.Length; i++)
                if (time <= times[i])
                {
                    float span = times[i] - times[i - 1];
                    float t = span > 0f ? (time - times[i - 1]) / span : 1f;
                    return values[i - 1] + (values[i] - values[i - 1]) * t;
                }
            return values[values.Length - 1];
        }
        internal Color Evaluate(float time)
        {
            float[] ct = ck.Select(x => x.time).ToArray();
            return new Color(Blend(time, ct, ck.Select(x => x.color.r).ToArray()), Blend(time, ct, ck.Select(x => x.color.g).ToArray()),
                Blend(time, ct, ck.Select(x => x.color.b).ToArray()), Blend(time, ak.Select(x => x.time).ToArray(), ak.Select(x => x.alpha).ToArray()));
        }
    }
}
