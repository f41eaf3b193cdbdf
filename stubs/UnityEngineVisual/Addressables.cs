// Stand-in for the engine's asset systems (UnityEngine.AssetBundle; UnityEngine.AddressableAssets with
// UnityEngine.ResourceManagement's AsyncOperationHandle): a bundle that cannot be read gives no assets;
// an Addressables key gives what the host registered for it in Addressables.registry, else a plain new
// object of the asked kind (kept, so the same key gives the same object); loads complete at once.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine
{
    public partial class AssetBundle : Object
    {
        static readonly List<AssetBundle> loaded = new List<AssetBundle>();

        // The file's bytes cannot be read as a bundle here: a file that exists gives a bundle with no assets.
        public static AssetBundle LoadFromFile(string path) => LoadFromFile(path, 0, 0);
        public static AssetBundle LoadFromFile(string path, uint crc) => LoadFromFile(path, crc, 0);
        public static AssetBundle LoadFromFile(string path, uint crc, ulong offset)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            var b = new AssetBundle { name = Path.GetFileName(path) };
            lock (loaded) loaded.Add(b);
            return b;
        }
        public static AssetBundle LoadFromMemory(byte[] binary) => LoadFromMemory(binary, 0);
        public static AssetBundle LoadFromMemory(byte[] binary, uint crc)
        {
            if (binary == null || binary.Length == 0) return null;
            var b = new AssetBundle { name = "" };
            lock (loaded) loaded.Add(b);
            return b;
        }
        public static AssetBundle LoadFromStream(Stream stream) => stream == null ? null : LoadFromMemory(new byte[] { 0 });
        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() { lock (loaded) { loaded.RemoveAll(b => !b); return loaded.ToArray(); } }
        public static void UnloadAllAssetBundles(bool unloadAllObjects) { foreach (var b in GetAllLoadedAssetBundles()) b.Unload(unloadAllObjects); }

        public bool isStreamedSceneAssetBundle => false;
        public bool Contains(string name) => false;
        public string[] GetAllAssetNames() => new string[0];
        public string[] GetAllScenePaths() => new string[0];
        public Object LoadAsset(string name) => null;
        public Object LoadAsset(string name, Type type) => null;
        public T LoadAsset<T>(string name) where T : Object => null;
        public Object[] LoadAssetWithSubAssets(string name) => new Object[0];
        public T[] LoadAssetWithSubAssets<T>(string name) where T : Object => new T[0];
        public Object[] LoadAllAssets() => new Object[0];
        public T[] LoadAllAssets<T>() where T : Object => new T[0];
        public void Unload(bool unloadAllLoadedObjects)
        {
            lock (loaded) loaded.Remove(this);
            destroyed = true;
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None = 0, Succeeded = 1, Failed = 2 }

    public partial struct AsyncOperationHandle<TObject>
    {
        readonly TObject result;
        readonly AsyncOperationStatus status;
        readonly Exception error;
        readonly bool valid;
        internal AsyncOperationHandle(TObject result, AsyncOperationStatus status, Exception error)
        {
            this.result = result; this.status = status; this.error = error; valid = true;
        }
        public TObject Result => result;
        public AsyncOperationStatus Status => status;
        public Exception OperationException => error;
        public bool IsDone => valid;
        public float PercentComplete => valid ? 1f : 0f;
        public bool IsValid() => valid;
        public TObject WaitForCompletion() => result;
        public System.Threading.Tasks.Task<TObject> Task => System.Threading.Tasks.Task.FromResult(result);
        public object DebugName => typeof(TObject).Name;
        // The load is already complete: a handler added is called at once, as the engine does for a done operation.
        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add { value?.Invoke(this); }
            remove { }
        }
        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> h) => new AsyncOperationHandle(h.result, h.status, h.error);
    }

    public partial struct AsyncOperationHandle
    {
        readonly object result;
        readonly AsyncOperationStatus status;
        readonly Exception error;
        readonly bool valid;
        internal AsyncOperationHandle(object result, AsyncOperationStatus status, Exception error)
        {
            this.result = result; this.status = status; this.error = error; valid = true;
        }
        public object Result => result;
        public AsyncOperationStatus Status => status;
        public Exception OperationException => error;
        public bool IsDone => valid;
        public bool IsValid() => valid;
        public object WaitForCompletion() => result;
        public AsyncOperationHandle<T> Convert<T>() => new AsyncOperationHandle<T>(result is T t ? t : default, status, error);
        public event Action<AsyncOperationHandle> Completed
        {
            add { value?.Invoke(this); }
            remove { }
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    public partial class AssetReference
    {
        protected string m_AssetGUID = "";
        public AssetReference() { }
        public AssetReference(string guid) { m_AssetGUID = guid ?? ""; }
        public virtual object RuntimeKey => m_AssetGUID;
        public virtual string AssetGUID => m_AssetGUID;
        public string SubObjectName { get; set; }
        // A key is valid when it is a GUID, as the engine's check is.
        public virtual bool RuntimeKeyIsValid() => Guid.TryParse(m_AssetGUID, out _);
        public Object Asset { get; private set; }
        public bool IsValid() => Asset;
        public bool IsDone => Asset;
        public AsyncOperationHandle<TObject> LoadAssetAsync<TObject>()
        {
            var h = Addressables.LoadAssetAsync<TObject>(RuntimeKey);
            Asset = h.Result as Object;
            return h;
        }
        public void ReleaseAsset() => Asset = null;
        public override string ToString() => "[" + m_AssetGUID + "]";
    }

    public partial class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT(string guid) : base(guid) { }
        public AsyncOperationHandle<TObject> LoadAssetAsync() => LoadAssetAsync<TObject>();
        public virtual bool ValidateAsset(Object obj) => obj is TObject;
    }

    public partial class AssetReferenceGameObject : AssetReferenceT<GameObject> { public AssetReferenceGameObject(string guid) : base(guid) { } }
    public partial class AssetReferenceTexture2D : AssetReferenceT<Texture2D> { public AssetReferenceTexture2D(string guid) : base(guid) { } }
    public partial class AssetReferenceSprite : AssetReferenceT<Sprite> { public AssetReferenceSprite(string guid) : base(guid) { } }

    public static partial class Addressables
    {
        // Where loaded keys are looked up first: the host puts its content here (key -> object).
        public static readonly Dictionary<string, object> registry = new Dictionary<string, object>();
        // Plain objects made for keys the host gave nothing for, so one key always gives one object.
        static readonly Dictionary<string, object> made = new Dictionary<string, object>();

        static string KeyOf(object key) => key is AssetReference r ? Convert.ToString(r.RuntimeKey) : Convert.ToString(key);

        static bool Fits<TObject>(object held, out TObject result)
        {
            result = default;
            if (held == null || held is Object o && !o) return false;
            if (held is TObject t) { result = t; return true; }
            if (held is GameObject g && typeof(Component).IsAssignableFrom(typeof(TObject)) && g.GetComponent(typeof(TObject)) is TObject c) { result = c; return true; }
            return false;
        }

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            string k = KeyOf(key);
            if (string.IsNullOrEmpty(k))
                return new AsyncOperationHandle<TObject>(default, AsyncOperationStatus.Failed, new ArgumentException("Invalid key: " + k));
            lock (registry)
            {
                if (registry.TryGetValue(k, out var held) && Fits(held, out TObject hosted))
                    return new AsyncOperationHandle<TObject>(hosted, AsyncOperationStatus.Succeeded, null);
                if (made.TryGetValue(k, out var old) && Fits(old, out TObject known))
                    return new AsyncOperationHandle<TObject>(known, AsyncOperationStatus.Succeeded, null);
                object obj = (object)Stubs.HostContent.Build(k, typeof(TObject)) ?? Make(typeof(TObject), k);
                if (obj == null)
                    return new AsyncOperationHandle<TObject>(default, AsyncOperationStatus.Failed, new InvalidOperationException("No " + typeof(TObject).Name + " for key " + k));
                made[k] = obj;
                return new AsyncOperationHandle<TObject>((TObject)obj, AsyncOperationStatus.Succeeded, null);
            }
        }

        // A plain new object of the asked kind, named after the key's last path part. A made GameObject is an
        // asset, as a loaded prefab is: outside the scene until cloned.
        static object Make(Type type, string key)
        {
            string name = Path.GetFileNameWithoutExtension(key.Replace('\\', '/'));
            if (type == typeof(GameObject) || type == typeof(Object) || type == typeof(object)) return new GameObject(name) { isAsset = true };
            if (typeof(Component).IsAssignableFrom(type))
            {
                if (type.IsAbstract) return null;
                var go = new GameObject(name) { isAsset = true };
                return typeof(Transform).IsAssignableFrom(type) ? go.GetComponent(type) ?? go.AddComponent(type) : go.AddComponent(type);
            }
            if (type == typeof(Shader)) return Shader.Find(name);
            if (type == typeof(Material)) return new Material(Shader.Find("Standard")) { name = name };
            if (type == typeof(Texture2D) || type == typeof(Texture)) return new Texture2D(4, 4) { name = name };
            if (type == typeof(Sprite))
            {
                var s = Sprite.Create(new Texture2D(4, 4) { name = name }, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
                s.name = name;
                return s;
            }
            if (type.IsAbstract || type.IsInterface) return null;
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                var so = ScriptableObject.CreateInstance(type);
                if (so) so.name = name;
                return so;
            }
            if (type.GetConstructor(Type.EmptyTypes) == null) return null;
            var o = Activator.CreateInstance(type);
            if (o is Object uo) uo.name = name;
            return o;
        }

        public static void Release<TObject>(TObject obj) { }
        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) { }
        public static void Release(AsyncOperationHandle handle) { }
        public static bool ReleaseInstance(GameObject instance) { if (!instance) return false; Object.Destroy(instance); return true; }
    }
}
