// Stand-in for the engine's object model (UnityEngine.Object, GameObject, Component, Behaviour,
// MonoBehaviour, ScriptableObject): a hierarchy of game objects carrying components, with the engine's
// null rule (a destroyed object compares equal to null and is false), the component messages
// (Awake, OnEnable, OnDisable, OnDestroy; Start/Update/... come from the frame loop, Engine.cs),
// Instantiate (clones a hierarchy with its components' serialized field values) and Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public partial class Object
    {
        internal bool destroyed;
        string m_Name = "";
        static int s_NextId;
        int m_InstanceId = System.Threading.Interlocked.Increment(ref s_NextId);

        // Every object made, weakly held, for Resources.FindObjectsOfTypeAll.
        static readonly List<WeakReference<Object>> s_All = new List<WeakReference<Object>>();
        static int s_PruneAt = 1024;

        public Object()
        {
            lock (s_All)
            {
                s_All.Add(new WeakReference<Object>(this));
                if (s_All.Count > s_PruneAt)
                {
                    s_All.RemoveAll(w => !w.TryGetTarget(out var o) || o.destroyed);
                    s_PruneAt = Math.Max(1024, s_All.Count * 2);
                }
            }
        }

        internal static List<Object> AllLoaded()
        {
            var list = new List<Object>();
            lock (s_All) foreach (var w in s_All) if (w.TryGetTarget(out var o) && !o.destroyed) list.Add(o);
            return list;
        }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_Name;
        internal virtual void SetName(string value) => m_Name = value ?? "";

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = !a, bn = !b;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => m_InstanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // ---- Destroy ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        /// <summary>
        /// Outside a frame this stub destroys the object at once, while Unity always waits until
        /// after the current Update loop before the object actually goes.
        /// </summary>
        public static void Destroy(Object obj, float t)
        {
            if (!obj) return;
            if (t > 0f) Engine.DestroyLater(obj, t);
            else if (Engine.InFrame) Engine.DestroyAtEndOfFrame(obj);
            else DestroyNow(obj);
        }
        public static void DestroyImmediate(Object obj) => DestroyNow(obj);
        /// <summary>
        /// The flag is ignored, so both overloads destroy any object, including host assets,
        /// whereas Unity reports an error for an asset unless allowDestroyingAssets is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyNow(obj);

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go) go.DestroyGameObject();
            else if (obj is Component c) c.DestroyComponent();
            else
            {
                if (obj is ScriptableObject so) { Messages.Call(so, "OnDisable"); Messages.Call(so, "OnDestroy"); }
                obj.destroyed = true;
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (!go) return;
            // A child, or a component on a child, marks its whole root here, while Unity accepts
            // only root objects or components on them and warns otherwise.
            go.transform.root.gameObject.dontDestroyOnLoad = true;
        }

        // ---- Find ----
        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T), false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)FindObjectOfType(typeof(T), includeInactive);
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Find(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object FindObjectOfType(Type type) => FindObjectOfType(type, false);
        public static Object FindObjectOfType(Type type, bool includeInactive) => Find(type, includeInactive).FirstOrDefault();
        public static Object[] FindObjectsOfType(Type type) => Find(type, false).ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => Find(type, includeInactive).ToArray();

        static IEnumerable<Object> Find(Type type, bool includeInactive)
        {
            if (typeof(GameObject).IsAssignableFrom(type) || typeof(Component).IsAssignableFrom(type) || type.IsInterface)
            {
                foreach (var go in GameObject.SceneObjects())
                {
                    if (!includeInactive && !go.activeInHierarchy) continue;
                    if (type.IsInstanceOfType(go)) { yield return go; continue; }
                    foreach (var c in go.components.ToArray())
                        if (c && type.IsInstanceOfType(c)) yield return c;
                }
                yield break;
            }
            foreach (var o in AllLoaded()) if (type.IsInstanceOfType(o)) yield return o;
        }

        // ---- Instantiate ----
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object => (T)Clone(original, parent, instantiateInWorldSpace, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, true, position, rotation);
        public static Object Instantiate(Object original) => Clone(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Clone(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Clone(original, parent, true, position, rotation);

        static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null) return CloneAsset(original);

            var map = new Dictionary<Object, Object>();
            GameObject root = Cloner.CloneHierarchy(srcGo, map);
            root.name = srcGo.name + "(Clone)";
            Transform rt = root.transform, st = srcGo.transform;
            if (parent != null)
            {
                rt.SetParentQuiet(parent);
                if (worldSpace && !position.HasValue) { rt.position = st.position; rt.rotation = st.rotation; }
            }
            else if (!position.HasValue) { rt.position = st.position; rt.rotation = st.rotation; }
            if (position.HasValue) rt.position = position.Value;
            if (rotation.HasValue) rt.rotation = rotation.Value;
            if (root.IsRunning) GameObject.Activate(root);
            return map[original];
        }

        // A plain (non-scene) object: a member-wise copy with its own collections.
        static Object CloneAsset(Object original)
        {
            // Every field is copied, private and non-serialized ones included, whereas Unity's
            // Instantiate of a non-scene object carries over only its serialized data.
            var copy = (Object)original.MemberwiseClone();
            lock (s_All) s_All.Add(new WeakReference<Object>(copy));
            copy.m_InstanceId = System.Threading.Interlocked.Increment(ref s_NextId);
            Cloner.OwnCollections(copy);
            copy.m_Name = original.GetName() + "(Clone)";
            if (copy is ScriptableObject) { Messages.Call(copy, "Awake"); Messages.Call(copy, "OnEnable"); }
            return copy;
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Transform m_Transform;
        bool m_ActiveSelf = true;
        internal bool dontDestroyOnLoad;
        /// <summary>Host content (a prefab asset): not in any scene, gets no messages; its clones do.
        /// Set it right after creating the root, before adding components.</summary>
        internal bool isAsset;

        // Live game objects, in creation order.
        static readonly List<GameObject> s_Live = new List<GameObject>();
        internal static IEnumerable<GameObject> SceneObjects()
        {
            GameObject[] snap;
            lock (s_Live) snap = s_Live.ToArray();
            foreach (var go in snap) if (go && go.inScene) yield return go;
        }
        internal static GameObject[] AllLive() { lock (s_Live) return s_Live.ToArray(); }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_Transform = new Transform();
            m_Transform.gameObject = this;
            this.components.Add(m_Transform);
            lock (s_Live) s_Live.Add(this);
            if (components != null) foreach (var t in components) AddComponent(t);
        }

        public GameObject gameObject => this;
        public Transform transform => m_Transform;
        /// <summary>
        /// Any int is kept here, while Unity accepts only layers 0 to 31 and logs an error for
        /// others.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag and CompareTag only compares strings, while Unity
        /// reports an error for a tag that is not defined in its tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;

        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (var t = m_Transform; t != null; t = t.parentInternal)
                    if (!t.gameObject.m_ActiveSelf) return false;
                return true;
            }
        }
        internal GameObject rootObject { get { var t = m_Transform; while (t.parentInternal != null) t = t.parentInternal; return t.gameObject; } }
        internal bool inScene => !rootObject.isAsset;
        /// <summary>Whether its components get messages: alive, active in the hierarchy and in a scene.</summary>
        internal bool IsRunning => !destroyed && activeInHierarchy && inScene;

        public SceneManagement.Scene scene => inScene && !destroyed
            ? (rootObject.dontDestroyOnLoad ? SceneManagement.SceneManager.DontDestroyScene : SceneManagement.SceneManager.ActiveScene)
            : default;

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || destroyed) return;
            bool was = IsRunning;
            m_ActiveSelf = value;
            bool now = IsRunning;
            if (!was && now) Activate(this);
            else if (was && !now) Deactivate(this);
        }

        internal void SetActiveQuiet(bool value) => m_ActiveSelf = value;
        internal void ReplaceTransformQuiet(Type type)
        {
            var replacement = (Transform)Cloner.Create(type);
            replacement.gameObject = this;
            m_Transform.MoveInto(replacement);
            components[components.IndexOf(m_Transform)] = replacement;
            m_Transform.destroyed = true;
            m_Transform = replacement;
        }

        // Awake (once) and OnEnable for every component under `go` that runs now.
        internal static void Activate(GameObject go)
        {
            if (!go.IsRunning) return;
            foreach (var c in go.components.ToArray())
            {
                if (!c || c.gameObject != go) continue;
                if (!go.IsRunning) return;
                c.RunAwake();
                if (c is Behaviour b && b.enabled && !b.enabledCalled) b.RunOnEnable();
            }
            foreach (var child in go.m_Transform.children.ToArray())
                if (child && child.gameObject.m_ActiveSelf) Activate(child.gameObject);
        }

        // OnDisable for every enabled component under `go`; its coroutines stop.
        internal static void Deactivate(GameObject go)
        {
            foreach (var c in go.components.ToArray())
            {
                if (!c) continue;
                if (c is Behaviour b && b.enabledCalled) b.RunOnDisable();
                if (c is MonoBehaviour mb) mb.StopAllCoroutines();
            }
            foreach (var child in go.m_Transform.children.ToArray())
                if (child && child.gameObject.m_ActiveSelf) Deactivate(child.gameObject);
        }

        internal void DestroyGameObject()
        {
            if (destroyed) return;
            if (IsRunning) Deactivate(this);
            foreach (var child in m_Transform.children.ToArray()) if (child) child.gameObject.DestroyGameObject();
            // Every component hears OnDestroy while its siblings are still there, then all go.
            foreach (var c in components.ToArray()) if (!(c is Transform) && c) c.CallOnDestroy();
            foreach (var c in components.ToArray())
            {
                if (c is Transform || !c) continue;
                c.FinishDestroy();
            }
            var parent = m_Transform.parentInternal;
            if (parent != null) parent.children.Remove(m_Transform);
            m_Transform.parentInternal = null;
            m_Transform.destroyed = true;
            destroyed = true;
            lock (s_Live) s_Live.Remove(this);
        }

        // ---- Components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (destroyed || componentType == null) return null;
            if (componentType.IsAbstract || componentType.IsInterface || !typeof(Component).IsAssignableFrom(componentType))
            {
                Debug.LogError("AddComponent: cannot add " + componentType + " to " + name);
                return null;
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                // Only the first type named by RequireComponent is read, while Unity's attribute
                // can name up to three types and adds each one that is missing.
                var rt = req.m_Type0;
                if (rt != null && GetComponent(rt) == null && !rt.IsAbstract && rt != componentType) AddComponent(rt);
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(m_Transform)) return m_Transform;
                ReplaceTransformQuiet(componentType);
                return m_Transform;
            }
            var c = (Component)Cloner.Create(componentType);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb) MonoBehaviour.Register(mb);
            if (IsRunning)
            {
                c.RunAwake();
                if (c is Behaviour b && b.enabled && IsRunning && !c.destroyed && !b.enabledCalled) b.RunOnEnable();
            }
            return c;
        }

        public T GetComponent<T>() { foreach (var c in components) if (c is T t && c) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in components) if (c && type.IsInstanceOfType(c)) return c; return null; }
        public Component GetComponent(string type) { foreach (var c in components) if (c && (c.GetType().Name == type || c.GetType().FullName == type)) return c; return null; }
        public T[] GetComponents<T>() => components.Where(c => c).OfType<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public Component[] GetComponents(Type type) => components.Where(c => c && type.IsInstanceOfType(c)).ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) { foreach (var t in Descend<T>(this, includeInactive)) return t; return default; }
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive) { foreach (var c in Descend<Component>(this, includeInactive)) if (type.IsInstanceOfType(c)) return c; return null; }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Descend<T>(this, includeInactive).ToArray();
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(Descend<T>(this, includeInactive)); }
        public Component[] GetComponentsInChildren(Type type) => GetComponentsInChildren(type, false);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => Descend<Component>(this, includeInactive).Where(type.IsInstanceOfType).ToArray();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) { foreach (var t in Ascend<T>(this, includeInactive)) return t; return default; }
        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive) { foreach (var c in Ascend<Component>(this, includeInactive)) if (type.IsInstanceOfType(c)) return c; return null; }

        static IEnumerable<T> Descend<T>(GameObject go, bool includeInactive)
        {
            if (!go || (!includeInactive && !go.activeInHierarchy)) yield break;
            var stack = new Stack<GameObject>();
            stack.Push(go);
            while (stack.Count > 0)
            {
                var g = stack.Pop();
                foreach (var c in g.components.ToArray()) if (c is T t && c) yield return t;
                var kids = g.m_Transform.children;
                for (int i = kids.Count - 1; i >= 0; i--)
                {
                    var k = kids[i].gameObject;
                    if (k && (includeInactive || k.m_ActiveSelf)) stack.Push(k);
                }
            }
        }
        static IEnumerable<T> Ascend<T>(GameObject go, bool includeInactive)
        {
            for (var t = go ? go.m_Transform : null; t != null; t = t.parentInternal)
            {
                var g = t.gameObject;
                if (!includeInactive && !g.activeInHierarchy) continue;
                foreach (var c in g.components.ToArray()) if (c is T x && c) yield return x;
            }
        }


        // ---- Static makers ----
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var asm = typeof(GameObject).Assembly;
            // The filter and renderer are added only if types of these names exist in this
            // assembly, and nothing here gives the filter a mesh, whereas Unity always adds both
            // and fills the filter with the primitive's built-in mesh.
            var filter = asm.GetType("UnityEngine.MeshFilter");
            var renderer = asm.GetType("UnityEngine.MeshRenderer");
            if (filter != null) go.AddComponent(filter);
            if (renderer != null) go.AddComponent(renderer);
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                // A Cylinder lands here with a MeshCollider, like Plane and Quad, while Unity
                // gives a created cylinder a CapsuleCollider.
                default: go.AddComponent<MeshCollider>(); break;
            }
            return go;
        }
    }

    public partial class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        internal bool awakeCalled;

        public Transform transform => gameObject != null ? gameObject.m_Transform : null;
        internal override string GetName() => gameObject != null ? gameObject.name : base.GetName();
        internal override void SetName(string value) { if (gameObject != null) gameObject.name = value; else base.SetName(value); }

        internal void RunAwake()
        {
            if (awakeCalled) return;
            awakeCalled = true;
            if (this is MonoBehaviour) Messages.Call(this, "Awake");
        }

        internal void DestroyComponent()
        {
            // Destroying a Transform returns without any message here, while Unity logs an error
            // that the Transform cannot be destroyed apart from its game object.
            if (destroyed || this is Transform) return;
            if (this is Behaviour b && b.enabledCalled) b.RunOnDisable();
            if (this is MonoBehaviour mb) mb.StopAllCoroutines();
            FinishDestroy();
        }
        bool destroyCalled;
        internal void CallOnDestroy()
        {
            if (destroyed || destroyCalled) return;
            destroyCalled = true;
            if (this is MonoBehaviour mb)
            {
                mb.StopAllCoroutines();
                mb.CancelInvoke();
                if (awakeCalled) Messages.Call(this, "OnDestroy");
            }
        }
        internal void FinishDestroy()
        {
            if (destroyed) return;
            CallOnDestroy();
            destroyed = true;
            gameObject?.components.Remove(this);
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public Component GetComponent(string type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => gameObject.GetComponents(results);
        public Component[] GetComponents(Type type) => gameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type) => gameObject.GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive) => gameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => gameObject.GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type) => gameObject.GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive) => gameObject.GetComponentInParent(type, includeInactive);

    }

    public partial class Behaviour : Component
    {
        bool m_Enabled = true;
        internal bool enabledCalled;   // OnEnable ran and OnDisable has not yet

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (destroyed || gameObject == null || !gameObject.IsRunning || !awakeCalled) return;
                if (value && !enabledCalled) RunOnEnable();
                else if (!value && enabledCalled) RunOnDisable();
            }
        }
        public bool isActiveAndEnabled => this && m_Enabled && gameObject != null && gameObject.activeInHierarchy;

        internal void SetEnabledQuiet(bool value) => m_Enabled = value;
        internal void RunOnEnable() { enabledCalled = true; if (this is MonoBehaviour) Messages.Call(this, "OnEnable"); }
        internal void RunOnDisable() { enabledCalled = false; if (this is MonoBehaviour) Messages.Call(this, "OnDisable"); }
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Cloner.Create(type);
            so.name = "";
            Messages.Call(so, "Awake");
            Messages.Call(so, "OnEnable");
            return so;
        }
        public static ScriptableObject CreateInstance(string className)
        {
            var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(className)).FirstOrDefault(t => t != null)
                ?? AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch { return new Type[0]; } })
                    .FirstOrDefault(t => t.Name == className && typeof(ScriptableObject).IsAssignableFrom(t));
            return type == null ? null : CreateInstance(type);
        }
    }

    // Finds and calls the engine's named messages (Awake, Start, Update, OnDestroy, ...) by reflection,
    // at any access level, the most derived declaration first. An exception is logged, as the engine does.
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> s_Cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name, params Type[] args)
        {
            lock (s_Cache)
            {
                if (s_Cache.TryGetValue((type, name), out var m)) return m;
                m = null;
                for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Object); t = t.BaseType)
                {
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, args, null);
                    if (m != null) break;
                }
                s_Cache[(type, name)] = m;
                return m;
            }
        }

        internal static object Call(Object target, string name)
        {
            var m = Find(target.GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { Engine.Report(e.InnerException ?? e, target); }
            catch (Exception e) { Engine.Report(e, target); }
            return null;
        }

    }

    // Creating components and cloning hierarchies.
    internal static class Cloner
    {
        internal static object Create(Type type)
        {
            try { return Activator.CreateInstance(type, true); }
            catch (MissingMethodException) { return System.Runtime.Serialization.FormatterServices.GetUninitializedObject(type); }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
        }

        internal static GameObject CloneHierarchy(GameObject src, Dictionary<Object, Object> map)
        {
            // Game objects and empty components first, so references can be remapped.
            var pairs = new List<(Component src, Component dst)>();
            GameObject Make(GameObject s, Transform parent)
            {
                var d = new GameObject(s.name);
                d.layer = s.layer; d.tag = s.tag;
                if (!s.activeSelf) d.SetActiveQuiet(false);
                map[s] = d;
                Transform st = s.transform;
                if (st.GetType() != typeof(Transform)) d.ReplaceTransformQuiet(st.GetType());
                map[st] = d.transform;
                pairs.Add((st, d.transform));
                if (parent != null) d.transform.SetParentQuiet(parent);
                d.transform.localPosition = st.localPosition; d.transform.localRotation = st.localRotation; d.transform.localScale = st.localScale;
                foreach (var c in s.components.ToArray())
                {
                    if (c is Transform || !c) continue;
                    var dc = (Component)Create(c.GetType());
                    dc.gameObject = d;
                    d.components.Add(dc);
                    if (dc is MonoBehaviour mb) MonoBehaviour.Register(mb);
                    map[c] = dc;
                    pairs.Add((c, dc));
                }
                foreach (var child in st.children.ToArray()) if (child) Make(child.gameObject, d.transform);
                return d;
            }
            var root = Make(src, null);
            foreach (var (s, d) in pairs) CopyFields(s, d, map);
            return root;
        }

        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        // The fields a clone takes over, by the engine's serialization rule: of a serializable kind
        // (no delegates, dictionaries, interfaces, plain runtime classes), not [NonSerialized], not
        // readonly, and public or [SerializeField]. Engine/game stand-ins (this assembly) also give
        // their private fields of such kinds, since the host keeps its data there.
        static FieldInfo[] FieldsOf(Type type)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(type, out var fs)) return fs;
                var list = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(Transform) && t != typeof(Object); t = t.BaseType)
                {
                    bool host = t.Assembly == typeof(Object).Assembly;
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsNotSerialized || f.IsInitOnly || !Serializable(f.FieldType)) continue;
                        if (!host && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                        list.Add(f);
                    }
                }
                fs = list.ToArray();
                s_Fields[type] = fs;
                return fs;
            }
        }

        static bool SystemType(Type t) { var n = t.Assembly.GetName().Name; return n.StartsWith("System") || n == "mscorlib" || n == "netstandard"; }
        static bool Serializable(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 && !t.GetElementType().IsArray && Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsInterface || t.IsAbstract || t.IsPointer || typeof(Delegate).IsAssignableFrom(t) || SystemType(t)) return false;
            return t.IsValueType || t.IsSerializable;
        }

        static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            if (src is Behaviour sb && dst is Behaviour db) db.SetEnabledQuiet(sb.enabled);
            foreach (var f in FieldsOf(src.GetType()))
                f.SetValue(dst, Remap(f.GetValue(src), map));
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case Array a when a.Rank == 1:
                    var copy = (Array)a.Clone();
                    if (!a.GetType().GetElementType().IsValueType)
                        for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                    return copy;
                case IList l when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var nl = (IList)Activator.CreateInstance(value.GetType(), l.Count);
                    foreach (var item in l) nl.Add(Remap(item, map));
                    return nl;
                // Any other reference, such as an instance of a [Serializable] class, is shared
                // between original and clone, while Unity's serialization gives the clone its own
                // copy.
                default: return value;
            }
        }

        // Gives a member-wise copy its own arrays, lists, dictionaries and sets.
        internal static void OwnCollections(object obj)
        {
            for (var t = obj.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(obj);
                    if (v is Array a) f.SetValue(obj, a.Clone());
                    else if (v != null && v.GetType().IsGenericType && v is IEnumerable && !(v is string))
                    {
                        var vt = v.GetType();
                        var ctor = vt.GetConstructors().FirstOrDefault(c => c.GetParameters().Length == 1 && c.GetParameters()[0].ParameterType.IsAssignableFrom(vt)
                            && c.GetParameters()[0].ParameterType != typeof(int));
                        if (ctor != null) { try { f.SetValue(obj, ctor.Invoke(new[] { v })); } catch { } }
                    }
                }
        }
    }
}
