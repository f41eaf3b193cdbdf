// Stand-in for the engine's player loop (no single engine type; UnityEngine.Time, MonoBehaviour,
// Coroutine and the yield instructions): the host (the example or a test) calls Engine.Step to run one
// frame: pending Start, FixedUpdate and the trigger messages (at the fixed rate), Update, coroutines and Invoke timers,
// LateUpdate, end-of-frame coroutines, then the destroys queued during the frame. Time advances.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>The frame loop the host drives (not part of the engine's API).</summary>
    public static partial class Engine
    {
        internal static bool InFrame;
        internal static long FixedStepCount;

        /// <summary>Exceptions thrown by messages and coroutines; the loop logs them and goes on, as the engine does.</summary>
        public static readonly List<Exception> Exceptions = new List<Exception>();

        internal static void Report(Exception e, Object context)
        {
            lock (Exceptions) Exceptions.Add(e);
            Debug.LogException(e, context);
        }

        /// <summary>Runs frames of <paramref name="dt"/> seconds (unscaled) until <paramref name="seconds"/> have passed.</summary>
        public static void Run(float seconds, float dt = 1f / 60f)
        {
            if (dt <= 0f) dt = 1f / 60f;
            int n = Math.Max(1, (int)Math.Ceiling(seconds / dt - 1e-4));
            for (int i = 0; i < n; i++) Step(dt);
        }

        /// <summary>Runs one frame of <paramref name="dt"/> seconds (unscaled).</summary>
        public static void Step(float dt = 1f / 60f)
        {
            if (InFrame) throw new InvalidOperationException("Engine.Step called from inside a frame");
            if (dt < 0f) dt = 0f;
            InFrame = true;
            try
            {
                Time.BeginFrame(dt);
                RunStarts();

                int guard = 0;
                while (Time.s_FixedTime + Time.fixedDeltaTime <= Time.s_Time + 1e-6 && Time.fixedDeltaTime > 0f && guard++ < 1000)
                {
                    Time.s_FixedTime += Time.fixedDeltaTime;
                    Time.s_FixedUnscaled += Time.fixedDeltaTime;
                    Time.s_InFixed = true;
                    try
                    {
                        CallAll(MonoBehaviour.Msg.FixedUpdate);
                        Physics.Simulate(Time.fixedDeltaTime);
                        Physics.SendTriggers();
                        FixedStepCount++;
                        foreach (var c in Coroutines()) if (c.wait == Coroutine.Wait.Fixed && FixedStepCount > c.fixedIndex) c.Advance();
                    }
                    finally { Time.s_InFixed = false; }
                    RunStarts();
                }

                RunStarts();
                CallAll(MonoBehaviour.Msg.Update);
                RunTimers();
                foreach (var c in Coroutines()) if (c.ReadyAfterUpdate()) c.Advance();
                CallAll(MonoBehaviour.Msg.LateUpdate);
                foreach (var c in Coroutines()) if (c.wait == Coroutine.Wait.EndOfFrame && Time.frameCount >= c.resumeFrame) c.Advance();
                FlushDestroys();
            }
            finally { InFrame = false; }
        }

        static void RunStarts()
        {
            foreach (var mb in MonoBehaviour.Snapshot())
            {
                if (mb.started || !mb.awakeCalled || !mb.enabled || !mb || !mb.gameObject.IsRunning) continue;
                mb.started = true;
                if (Messages.Call(mb, "Start") is IEnumerator e && mb && mb.gameObject.IsRunning) mb.StartCoroutine(e);
            }
        }

        static void CallAll(MonoBehaviour.Msg msg)
        {
            foreach (var mb in MonoBehaviour.Snapshot())
            {
                if (!mb.started || !mb.enabled || !mb || !mb.gameObject.IsRunning) continue;
                var a = mb.Handler(msg);
                if (a == null) continue;
                try { a(); }
                catch (TargetInvocationException e) { Report(e.InnerException ?? e, mb); }
                catch (Exception e) { Report(e, mb); }
            }
        }

        // ---- Coroutines ----
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        internal static void Add(Coroutine c) { lock (s_Coroutines) s_Coroutines.Add(c); }
        static Coroutine[] Coroutines()
        {
            lock (s_Coroutines)
            {
                s_Coroutines.RemoveAll(c => c.done);
                return s_Coroutines.ToArray();
            }
        }
        internal static IEnumerable<Coroutine> CoroutinesOf(MonoBehaviour mb)
        {
            lock (s_Coroutines) return s_Coroutines.Where(c => c.owner == mb && !c.done).ToArray();
        }

        // ---- Timers: Invoke, InvokeRepeating, Destroy(obj, t) ----
        sealed class Timer { public MonoBehaviour owner; public string method; public Object target; public double at; public bool cancelled; }
        static readonly List<Timer> s_Timers = new List<Timer>();

        internal static void AddInvoke(MonoBehaviour owner, string method, float delay)
        {
            lock (s_Timers) s_Timers.Add(new Timer { owner = owner, method = method, at = Time.s_Time + Math.Max(0f, delay) });
        }
        internal static void CancelInvoke(MonoBehaviour owner, string method)
        {
            lock (s_Timers) foreach (var t in s_Timers) if (t.owner == (object)owner && (method == null || t.method == method)) t.cancelled = true;
        }
        internal static void DestroyLater(Object obj, float delay)
        {
            lock (s_Timers) s_Timers.Add(new Timer { target = obj, at = Time.s_Time + delay });
        }

        static void RunTimers()
        {
            Timer[] due;
            lock (s_Timers)
            {
                s_Timers.RemoveAll(t => t.cancelled || (t.owner is object && !t.owner) || (t.target is object && !t.target));
                due = s_Timers.Where(t => t.owner is object && t.at <= Time.s_Time + 1e-6).OrderBy(t => t.at).ToArray();
            }
            foreach (var t in due)
            {
                if (t.cancelled || !t.owner) continue;
                t.cancelled = true;
                if (!t.owner.gameObject.IsRunning) continue;
                var m = Messages.Find(t.owner.GetType(), t.method);
                if (m == null) { Debug.LogError("Trying to Invoke method: " + t.owner.GetType().Name + "." + t.method + " couldn't be called."); continue; }
                try { m.Invoke(t.owner, null); }
                catch (TargetInvocationException e) { Report(e.InnerException ?? e, t.owner); }
            }
        }

        // ---- Destroys at the end of the frame ----
        static readonly List<Object> s_PendingDestroy = new List<Object>();
        internal static void DestroyAtEndOfFrame(Object obj) { lock (s_PendingDestroy) s_PendingDestroy.Add(obj); }

        static void FlushDestroys()
        {
            Timer[] due;
            lock (s_Timers)
            {
                due = s_Timers.Where(t => t.target is object && !t.cancelled && t.at <= Time.s_Time + 1e-6).ToArray();
                foreach (var t in due) t.cancelled = true;
            }
            foreach (var t in due) Object.DestroyNow(t.target);
            for (int round = 0; round < 100; round++)
            {
                Object[] now;
                lock (s_PendingDestroy) { now = s_PendingDestroy.ToArray(); s_PendingDestroy.Clear(); }
                if (now.Length == 0) break;
                foreach (var o in now) Object.DestroyNow(o);
            }
        }
    }

    public static partial class Time
    {
        internal static double s_Time, s_FixedTime, s_Unscaled, s_FixedUnscaled, s_Realtime;
        internal static float s_Delta, s_UnscaledDelta;
        internal static bool s_InFixed;
        static float s_TimeScale = 1f;

        internal static void BeginFrame(float dt)
        {
            frameCount++;
            float clamped = Math.Min(dt, maximumDeltaTime);
            s_UnscaledDelta = dt;
            s_Unscaled += dt;
            s_Realtime += dt;
            s_Delta = clamped * s_TimeScale;
            s_Time += s_Delta;
        }

        public static float time => (float)(s_InFixed ? s_FixedTime : s_Time);
        public static float deltaTime => s_InFixed ? fixedDeltaTime : s_Delta;
        public static float unscaledTime => (float)(s_InFixed ? s_FixedUnscaled : s_Unscaled);
        public static float unscaledDeltaTime => s_InFixed ? fixedDeltaTime : s_UnscaledDelta;
        public static float fixedTime => (float)s_FixedTime;
        public static float fixedDeltaTime { get; set; } = 1f / 60f;
        /// <summary>
        /// This stub fixes the value at a third of a second and keeps it internal. In Unity,
        /// maximumDeltaTime is public and settable.
        /// </summary>
        internal const float maximumDeltaTime = 1f / 3f;
        /// <summary>
        /// This stub returns the raw deltaTime, while Unity smooths it over recent frames.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        public static float timeScale { get => s_TimeScale; set => s_TimeScale = Math.Max(0f, value); }
        public static int frameCount { get; private set; }
        /// <summary>
        /// This advances only by each frame's dt, so it and WaitForSecondsRealtime follow stepped
        /// time. Unity's realtimeSinceStartup follows the wall clock.
        /// </summary>
        public static float realtimeSinceStartup => (float)s_Realtime;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal int executionOrder;
        internal enum Msg { Update, FixedUpdate, LateUpdate }
        Action[] m_Handlers;


        // Live behaviours in execution order ([DefaultExecutionOrder], then creation).
        static readonly List<MonoBehaviour> s_All = new List<MonoBehaviour>();
        static int s_DeadCount;
        internal static void Register(MonoBehaviour mb)
        {
            var attr = (DefaultExecutionOrder)Attribute.GetCustomAttribute(mb.GetType(), typeof(DefaultExecutionOrder), true);
            mb.executionOrder = attr?.order ?? 0;
            lock (s_All)
            {
                int i = s_All.Count;
                while (i > 0 && s_All[i - 1].executionOrder > mb.executionOrder) i--;
                s_All.Insert(i, mb);
            }
        }
        internal static MonoBehaviour[] Snapshot()
        {
            lock (s_All)
            {
                if (++s_DeadCount > 64) { s_DeadCount = 0; s_All.RemoveAll(m => m.destroyed); }
                return s_All.ToArray();
            }
        }

        internal Action Handler(Msg msg)
        {
            if (m_Handlers == null)
            {
                m_Handlers = new Action[3];
                foreach (Msg m in new[] { Msg.Update, Msg.FixedUpdate, Msg.LateUpdate })
                {
                    var mi = Messages.Find(GetType(), m.ToString());
                    if (mi == null) continue;
                    if (mi.ReturnType == typeof(void)) m_Handlers[(int)m] = (Action)Delegate.CreateDelegate(typeof(Action), this, mi);
                    else m_Handlers[(int)m] = () => mi.Invoke(this, null);
                }
            }
            return m_Handlers[(int)msg];
        }

        // ---- Coroutines ----
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!this || !gameObject.IsRunning)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            Engine.Add(c);
            c.Advance();
            return c;
        }
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value)
        {
            var t = GetType();
            for (; t != null; t = t.BaseType)
            {
                var m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == methodName && x.GetParameters().Length == (value == null ? 0 : 1));
                if (m != null) return StartCoroutine((IEnumerator)m.Invoke(this, value == null ? null : new[] { value }));
            }
            Debug.LogError("Coroutine '" + methodName + "' couldn't be started!");
            return null;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null && routine.owner == this) routine.Stop(); }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in Engine.CoroutinesOf(this)) if (c.root == routine) c.Stop(); }
        public void StopCoroutine(string methodName) { foreach (var c in Engine.CoroutinesOf(this)) if (c.methodName == methodName) c.Stop(); }
        /// <summary>
        /// This is internal here, while in Unity StopAllCoroutines is public on MonoBehaviour.
        /// </summary>
        internal void StopAllCoroutines() { foreach (var c in Engine.CoroutinesOf(this)) c.Stop(); }

        // ---- Invoke ----
        public void Invoke(string methodName, float time) => Engine.AddInvoke(this, methodName, time);
        public void CancelInvoke() => Engine.CancelInvoke(this, null);
        public void CancelInvoke(string methodName) => Engine.CancelInvoke(this, methodName);
    }

    public partial class YieldInstruction { }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal enum Wait { None, Frame, Seconds, Fixed, EndOfFrame, Coroutine, Async }
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        internal string methodName;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal Wait wait;
        internal int resumeFrame;
        internal double resumeTime;
        internal long fixedIndex;
        Coroutine waitFor;
        AsyncOperation op;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner; root = routine; stack.Push(routine);
            methodName = routine.GetType().Name;
            int lt = methodName.IndexOf('<'), gt = methodName.IndexOf('>');
            if (lt == 0 && gt > 1) methodName = methodName.Substring(1, gt - 1);
        }

        internal void Stop() { done = true; stack.Clear(); }

        internal bool ReadyAfterUpdate()
        {
            if (done) return false;
            if (!owner || !owner.gameObject.IsRunning) { Stop(); return false; }
            if (Time.frameCount < resumeFrame) return false;
            switch (wait)
            {
                case Wait.Frame: return true;
                case Wait.Seconds: return Time.s_Time + 1e-6 >= resumeTime;
                case Wait.Coroutine: return waitFor == null || waitFor.done;
                case Wait.Async: return op == null || op.isDone;
                default: return false;
            }
        }

        internal void Advance()
        {
            while (true)
            {
                if (done) return;
                if (!owner || !owner.gameObject.IsRunning) { Stop(); return; }
                if (stack.Count == 0) { done = true; return; }
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Engine.Report(e, owner); Stop(); return; }
                if (done) return;
                if (!more) { stack.Pop(); continue; }
                object y = top.Current;
                int next = Time.frameCount + 1;
                switch (y)
                {
                    case null: wait = Wait.Frame; resumeFrame = next; return;
                    case WaitForSeconds w: wait = Wait.Seconds; resumeTime = Time.s_Time + w.m_Seconds; resumeFrame = next; return;
                    case WaitForFixedUpdate _: wait = Wait.Fixed; fixedIndex = Engine.FixedStepCount; return;
                    case WaitForEndOfFrame _: wait = Wait.EndOfFrame; resumeFrame = Engine.InFrame ? Time.frameCount : next; return;
                    case Coroutine c: wait = Wait.Coroutine; waitFor = c; resumeFrame = Engine.InFrame ? Time.frameCount : next; if (c.done) resumeFrame = next; return;
                    case AsyncOperation a: wait = Wait.Async; op = a; resumeFrame = next; return;
                    case IEnumerator e: stack.Push(e); continue;
                    default: wait = Wait.Frame; resumeFrame = next; return;
                }
            }
        }
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
    public sealed partial class WaitForFixedUpdate : YieldInstruction { }
    public sealed partial class WaitForEndOfFrame : YieldInstruction { }

    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double m_Until = -1;
        readonly float waitTime;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_Until < 0) m_Until = Time.s_Realtime + waitTime;
                bool wait = Time.s_Realtime < m_Until - 1e-6;
                if (!wait) m_Until = -1;
                return wait;
            }
        }
        public override void Reset() => m_Until = -1;
    }
    public sealed partial class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }
    public sealed partial class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => m_Predicate();
    }

    // An operation the host finishes at once (the stand-ins load nothing in the background).
    public partial class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// This is internal, settable and true from the start, so yielding an operation resumes on
        /// the next frame. In Unity isDone is public and read-only, and it becomes true only when
        /// the operation finishes.
        /// </summary>
        internal bool isDone { get; set; } = true;
    }
}
