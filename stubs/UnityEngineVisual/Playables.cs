// Stand-in for the engine's playables (UnityEngine.Playables: PlayableGraph, Playable and its extensions) and
// animation playables (UnityEngine.Animations: AnimationClipPlayable, AnimationPlayableUtilities): a graph
// holds its playables; a playing graph's playables keep time with the game clock at their speed, up to their
// duration; no pose is applied.
using System;
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    // What a playable is: its graph, clock and what it plays.
    internal sealed class PlayableNode
    {
        /// <summary>
        /// Each handle points at a shared PlayableNode whose time is advanced lazily: every read or
        /// change of time, duration or speed first adds the game-clock seconds elapsed since the
        /// previous one, times speed, capped at duration.
        /// </summary>
        public GraphNode graph;
        public double time, duration = double.MaxValue, speed = 1.0;
        public float lastClock = float.NaN;
        public bool valid = true;
        public Object content;

        public void Advance()
        {
            float now = Time.time;
            if (!float.IsNaN(lastClock) && graph != null && graph.playing) time = Math.Min(time + (now - lastClock) * speed, duration);
            lastClock = now;
        }
    }
    internal sealed class GraphNode
    {
        public bool valid = true, playing;
        public readonly List<PlayableNode> playables = new List<PlayableNode>();
        public readonly List<PlayableNode> roots = new List<PlayableNode>();
    }

    public interface IPlayable { PlayableHandle GetHandle(); }

    public partial struct PlayableHandle
    {
        internal PlayableNode node;
        internal PlayableHandle(PlayableNode n) { node = n; }
        internal bool IsValid() => node != null && node.valid && node.graph != null && node.graph.valid;
    }

    public partial struct Playable : IPlayable
    {
        readonly PlayableHandle handle;
        internal Playable(PlayableHandle h) { handle = h; }
        public PlayableHandle GetHandle() => handle;
    }

    public static partial class PlayableExtensions
    {
        static PlayableNode N<U>(U p) where U : struct, IPlayable => p.GetHandle().node;
        public static bool IsValid<U>(this U playable) where U : struct, IPlayable => playable.GetHandle().IsValid();
        public static double GetTime<U>(this U playable) where U : struct, IPlayable { var n = N(playable); if (n == null) return 0; n.Advance(); return n.time; }
        public static void SetDuration<U>(this U playable, double value) where U : struct, IPlayable { var n = N(playable); if (n == null) return; n.Advance(); n.duration = value; }
        public static void SetSpeed<U>(this U playable, double value) where U : struct, IPlayable { var n = N(playable); if (n == null) return; n.Advance(); n.speed = value; }
    }

    public partial struct PlayableGraph
    {
        readonly GraphNode g;
        internal PlayableGraph(GraphNode g) { this.g = g; }
        internal static PlayableGraph Create() => new PlayableGraph(new GraphNode());
        internal PlayableNode NewRoot(Object content)
        {
            var n = new PlayableNode { graph = g, content = content, lastClock = Time.time };
            g.playables.Add(n); g.roots.Add(n);
            return n;
        }
        internal void Play()
        {
            foreach (var p in g.playables) p.Advance();
            g.playing = true;
        }

        public bool IsValid() => g != null && g.valid;
        public void Destroy()
        {
            if (g == null) return;
            g.valid = false; g.playing = false;
            foreach (var p in g.playables) p.valid = false;
        }
        public int GetRootPlayableCount() => g?.roots.FindAll(p => p.valid).Count ?? 0;
        public Playable GetRootPlayable(int index)
        {
            var roots = g?.roots.FindAll(p => p.valid);
            return roots != null && index >= 0 && index < roots.Count ? new Playable(new PlayableHandle(roots[index])) : default;
        }
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public partial struct AnimationClipPlayable : IPlayable
    {
        readonly PlayableHandle handle;
        internal AnimationClipPlayable(PlayableHandle h) { handle = h; }
        public PlayableHandle GetHandle() => handle;
    }

    public static partial class AnimationPlayableUtilities
    {
        // Plays the clip on the animator: a graph whose one root playable is the clip, playing on the game clock.
        public static AnimationClipPlayable PlayClip(Animator animator, AnimationClip clip, out PlayableGraph graph)
        {
            // The animator argument is ignored: no output is connected to it, unlike Unity's
            // PlayClip, which drives that animator with the clip.
            graph = PlayableGraph.Create();
            var playable = new AnimationClipPlayable(new PlayableHandle(graph.NewRoot(clip)));
            graph.Play();
            return playable;
        }
    }
}
