// Stand-in for the engine's playables (UnityEngine.Playables: PlayableGraph, Playable and its extensions) and
// animation playables (UnityEngine.Animations: AnimationClipPlayable, AnimationPlayableOutput,
// AnimationPlayableUtilities): a graph holds its playables; a playing graph's playables keep time with the
// game clock at their speed, up to their duration; no pose is applied.
using System;
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    public enum PlayState { Paused = 0, Playing = 1, Delayed = 2 }
    public enum DirectorUpdateMode { DSPClock = 0, GameTime = 1, UnscaledGameTime = 2, Manual = 3 }

    // What a playable is: its graph, clock and inputs.
    internal sealed class PlayableNode
    {
        public GraphNode graph;
        public double time, duration = double.MaxValue, speed = 1.0;
        public float lastClock = float.NaN;
        public bool valid = true;
        public PlayState state = PlayState.Playing;
        public Object content;
        public readonly List<PlayableNode> inputs = new List<PlayableNode>();
        public readonly List<float> weights = new List<float>();

        public void Advance()
        {
            float now = graph != null && graph.updateMode == DirectorUpdateMode.UnscaledGameTime ? Time.unscaledTime : Time.time;
            if (!float.IsNaN(lastClock) && graph != null && graph.playing && state == PlayState.Playing && graph.updateMode != DirectorUpdateMode.Manual)
                time = Math.Min(time + (now - lastClock) * speed, duration);
            lastClock = now;
        }
    }
    internal sealed class GraphNode
    {
        public string name;
        public bool valid = true, playing;
        public DirectorUpdateMode updateMode = DirectorUpdateMode.GameTime;
        public readonly List<PlayableNode> playables = new List<PlayableNode>();
        public readonly List<PlayableNode> roots = new List<PlayableNode>();
        public readonly List<PlayableOutput> outputs = new List<PlayableOutput>();
    }

    public interface IPlayable { PlayableHandle GetHandle(); }
    public interface IPlayableOutput { PlayableOutputHandle GetHandle(); }

    public partial struct PlayableHandle : IEquatable<PlayableHandle>
    {
        internal PlayableNode node;
        internal PlayableHandle(PlayableNode n) { node = n; }
        public static PlayableHandle Null => default;
        public bool IsValid() => node != null && node.valid && node.graph != null && node.graph.valid;
        public bool Equals(PlayableHandle other) => ReferenceEquals(node, other.node);
        public override bool Equals(object o) => o is PlayableHandle h && Equals(h);
        public override int GetHashCode() => node?.GetHashCode() ?? 0;
    }

    public partial struct PlayableOutputHandle
    {
        internal PlayableOutput output;
    }

    public partial struct Playable : IPlayable, IEquatable<Playable>
    {
        readonly PlayableHandle handle;
        internal Playable(PlayableHandle h) { handle = h; }
        public static Playable Null => default;
        public PlayableHandle GetHandle() => handle;
        public bool Equals(Playable other) => handle.Equals(other.handle);
        public static Playable Create(PlayableGraph graph, int inputCount = 0)
        {
            var p = graph.NewNode(null);
            for (int i = 0; i < inputCount; i++) { p.inputs.Add(null); p.weights.Add(0f); }
            return new Playable(new PlayableHandle(p));
        }
        public Type GetPlayableType() => handle.node?.content is AnimationClip ? typeof(Animations.AnimationClipPlayable) : typeof(Playable);
    }

    public static partial class PlayableExtensions
    {
        static PlayableNode N<U>(U p) where U : struct, IPlayable => p.GetHandle().node;
        public static bool IsValid<U>(this U playable) where U : struct, IPlayable => playable.GetHandle().IsValid();
        public static bool IsNull<U>(this U playable) where U : struct, IPlayable => !playable.GetHandle().IsValid();
        public static void Destroy<U>(this U playable) where U : struct, IPlayable { var n = N(playable); if (n != null) n.valid = false; }
        public static PlayableGraph GetGraph<U>(this U playable) where U : struct, IPlayable => new PlayableGraph(N(playable)?.graph);
        public static double GetTime<U>(this U playable) where U : struct, IPlayable { var n = N(playable); if (n == null) return 0; n.Advance(); return n.time; }
        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable { var n = N(playable); if (n == null) return; n.Advance(); n.time = value; }
        public static double GetDuration<U>(this U playable) where U : struct, IPlayable => N(playable)?.duration ?? 0;
        public static void SetDuration<U>(this U playable, double value) where U : struct, IPlayable { var n = N(playable); if (n == null) return; n.Advance(); n.duration = value; }
        public static double GetSpeed<U>(this U playable) where U : struct, IPlayable => N(playable)?.speed ?? 0;
        public static void SetSpeed<U>(this U playable, double value) where U : struct, IPlayable { var n = N(playable); if (n == null) return; n.Advance(); n.speed = value; }
        public static bool IsDone<U>(this U playable) where U : struct, IPlayable { var n = N(playable); if (n == null) return true; n.Advance(); return n.time >= n.duration; }
        public static void SetDone<U>(this U playable, bool value) where U : struct, IPlayable { var n = N(playable); if (n != null && value) n.time = n.duration; }
        public static PlayState GetPlayState<U>(this U playable) where U : struct, IPlayable => N(playable)?.state ?? PlayState.Paused;
        public static void Play<U>(this U playable) where U : struct, IPlayable { var n = N(playable); if (n == null) return; n.Advance(); n.state = PlayState.Playing; }
        public static void Pause<U>(this U playable) where U : struct, IPlayable { var n = N(playable); if (n == null) return; n.Advance(); n.state = PlayState.Paused; }
        public static int GetInputCount<U>(this U playable) where U : struct, IPlayable => N(playable)?.inputs.Count ?? 0;
        public static void SetInputCount<U>(this U playable, int value) where U : struct, IPlayable
        {
            var n = N(playable); if (n == null) return;
            while (n.inputs.Count < value) { n.inputs.Add(null); n.weights.Add(0f); }
            while (n.inputs.Count > value) { n.inputs.RemoveAt(n.inputs.Count - 1); n.weights.RemoveAt(n.weights.Count - 1); }
        }
        public static Playable GetInput<U>(this U playable, int inputPort) where U : struct, IPlayable
        {
            var n = N(playable); return n != null && inputPort >= 0 && inputPort < n.inputs.Count && n.inputs[inputPort] != null ? new Playable(new PlayableHandle(n.inputs[inputPort])) : Playable.Null;
        }
        public static float GetInputWeight<U>(this U playable, int inputIndex) where U : struct, IPlayable
        {
            var n = N(playable); return n != null && inputIndex >= 0 && inputIndex < n.weights.Count ? n.weights[inputIndex] : 0f;
        }
        public static void SetInputWeight<U>(this U playable, int inputIndex, float weight) where U : struct, IPlayable
        {
            var n = N(playable); if (n != null && inputIndex >= 0 && inputIndex < n.weights.Count) n.weights[inputIndex] = weight;
        }
        public static int AddInput<U, V>(this U playable, V sourcePlayable, int sourceOutputIndex, float weight = 0f) where U : struct, IPlayable where V : struct, IPlayable
        {
            var n = N(playable); if (n == null) return -1;
            n.inputs.Add(sourcePlayable.GetHandle().node); n.weights.Add(weight);
            return n.inputs.Count - 1;
        }
    }

    public partial struct PlayableOutput : IPlayableOutput
    {
        internal sealed class Data { public string name; public PlayableNode source; public Object target; public float weight = 1f; }
        internal Data data;
        public static PlayableOutput Null => default;
        public PlayableOutputHandle GetHandle() => new PlayableOutputHandle { output = this };
        public bool IsOutputValid() => data != null;
    }

    public partial struct PlayableGraph
    {
        readonly GraphNode g;
        internal PlayableGraph(GraphNode g) { this.g = g; }
        internal PlayableNode NewNode(Object content)
        {
            var n = new PlayableNode { graph = g, content = content, lastClock = g != null && g.updateMode == DirectorUpdateMode.UnscaledGameTime ? Time.unscaledTime : Time.time };
            g?.playables.Add(n);
            return n;
        }
        internal void AddRoot(PlayableNode n) { if (g != null && !g.roots.Contains(n)) g.roots.Add(n); }

        public static PlayableGraph Create() => Create(null);
        public static PlayableGraph Create(string name) => new PlayableGraph(new GraphNode { name = name });
        public bool IsValid() => g != null && g.valid;
        public bool IsPlaying() => IsValid() && g.playing;
        public bool IsDone()
        {
            if (!IsValid()) return true;
            foreach (var r in g.roots) { r.Advance(); if (r.time < r.duration) return false; }
            return true;
        }
        public void Play()
        {
            if (!IsValid()) return;
            foreach (var p in g.playables) p.Advance();
            g.playing = true;
        }
        public void Stop()
        {
            if (!IsValid()) return;
            foreach (var p in g.playables) p.Advance();
            g.playing = false;
        }
        public void Evaluate() { }
        public void Evaluate(float deltaTime)
        {
            if (!IsValid()) return;
            foreach (var p in g.playables) { p.Advance(); if (p.state == PlayState.Playing) p.time = Math.Min(p.time + deltaTime * p.speed, p.duration); }
        }
        public void Destroy()
        {
            if (g == null) return;
            g.valid = false; g.playing = false;
            foreach (var p in g.playables) p.valid = false;
        }
        public string GetEditorName() => g?.name ?? "";
        public DirectorUpdateMode GetTimeUpdateMode() => g?.updateMode ?? DirectorUpdateMode.GameTime;
        public void SetTimeUpdateMode(DirectorUpdateMode value) { if (g == null) return; foreach (var p in g.playables) p.Advance(); g.updateMode = value; }
        public int GetPlayableCount() => g?.playables.FindAll(p => p.valid).Count ?? 0;
        public int GetRootPlayableCount() => g?.roots.FindAll(p => p.valid).Count ?? 0;
        public Playable GetRootPlayable(int index)
        {
            var roots = g?.roots.FindAll(p => p.valid);
            return roots != null && index >= 0 && index < roots.Count ? new Playable(new PlayableHandle(roots[index])) : Playable.Null;
        }
        public int GetOutputCount() => g?.outputs.Count ?? 0;
        public PlayableOutput GetOutput(int index) => g != null && index >= 0 && index < g.outputs.Count ? g.outputs[index] : PlayableOutput.Null;
        internal void AddOutput(PlayableOutput o) => g?.outputs.Add(o);
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public partial struct AnimationClipPlayable : IPlayable, IEquatable<AnimationClipPlayable>
    {
        readonly PlayableHandle handle;
        internal AnimationClipPlayable(PlayableHandle h) { handle = h; }
        public PlayableHandle GetHandle() => handle;
        public bool Equals(AnimationClipPlayable other) => handle.Equals(other.handle);
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
        {
            var n = graph.NewNode(clip);
            return new AnimationClipPlayable(new PlayableHandle(n));
        }
        public AnimationClip GetAnimationClip() => handle.node?.content as AnimationClip;
        public bool GetApplyFootIK() => true;
        public void SetApplyFootIK(bool value) { }
        public bool GetApplyPlayableIK() => false;
        public void SetApplyPlayableIK(bool value) { }
        public static implicit operator Playable(AnimationClipPlayable p) => new Playable(p.handle);
        public static explicit operator AnimationClipPlayable(Playable p) => new AnimationClipPlayable(p.GetHandle());
    }

    public partial struct AnimationPlayableOutput : IPlayableOutput
    {
        readonly PlayableOutput output;
        internal AnimationPlayableOutput(PlayableOutput o) { output = o; }
        public PlayableOutputHandle GetHandle() => output.GetHandle();
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            var o = new PlayableOutput { data = new PlayableOutput.Data { name = name, target = target } };
            graph.AddOutput(o);
            return new AnimationPlayableOutput(o);
        }
        public Animator GetTarget() => output.data?.target as Animator;
        public void SetTarget(Animator value) { if (output.data != null) output.data.target = value; }
        public void SetSourcePlayable<V>(V value) where V : struct, IPlayable
        {
            if (output.data == null) return;
            output.data.source = value.GetHandle().node;
            if (output.data.source != null) new PlayableGraph(output.data.source.graph).AddRoot(output.data.source);
        }
        public void SetWeight(float value) { if (output.data != null) output.data.weight = value; }
        public float GetWeight() => output.data?.weight ?? 0f;
        public static implicit operator PlayableOutput(AnimationPlayableOutput o) => o.output;
    }

    public static partial class AnimationPlayableUtilities
    {
        // Plays the clip on the animator: a graph with one clip playable feeding the animator's output, playing.
        public static AnimationClipPlayable PlayClip(Animator animator, AnimationClip clip, out PlayableGraph graph)
        {
            graph = PlayableGraph.Create();
            var output = AnimationPlayableOutput.Create(graph, "AnimationClip", animator);
            var playable = AnimationClipPlayable.Create(graph, clip);
            output.SetSourcePlayable(playable);
            graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
            graph.Play();
            return playable;
        }
        public static void Play(Animator animator, Playable playable, PlayableGraph graph)
        {
            var output = AnimationPlayableOutput.Create(graph, "AnimationClip", animator);
            output.SetSourcePlayable(playable);
            graph.SyncUpdateAndTimeMode(animator);
            graph.Play();
        }
        static void SyncUpdateAndTimeMode(this PlayableGraph graph, Animator animator)
            => graph.SetTimeUpdateMode(animator && animator.updateMode == AnimatorUpdateMode.UnscaledTime ? DirectorUpdateMode.UnscaledGameTime : DirectorUpdateMode.GameTime);
    }
}
