// Stand-in for the engine's asset systems (UnityEngine.AssetBundle; UnityEngine.AddressableAssets with
// UnityEngine.ResourceManagement's AsyncOperationHandle): a bundle is read from a stand-in bundle file (the
// plain form of stubs/OtherGameContent/OtherGame.cs) and gives an object of the asked kind for each id it holds;
// an Addressables key gives what the host registered for it in Addressables.registry, else a plain new
// object of the asked kind (kept, so the same key gives the same object); loads complete at once.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine
{
    public partial class AssetBundle : Object
    {
        Dictionary<string, Stubs.OtherGame.Asset> held;
        // One object per id and kind, as the engine gives the same loaded asset again.
        readonly Dictionary<(string, Type), Object> loaded = new Dictionary<(string, Type), Object>();

        public static AssetBundle LoadFromFile(string path)
            => string.IsNullOrEmpty(path) || !File.Exists(path) ? null : new AssetBundle { name = Path.GetFileName(path), held = Stubs.OtherGame.Read(path) };

        public T LoadAsset<T>(string name) where T : Object
        {
            if (name == null || !held.TryGetValue(name, out var asset)) return null;
            if (!loaded.TryGetValue((name, typeof(T)), out var o) || !o) loaded[(name, typeof(T))] = o = Stubs.OtherGame.Make(asset, typeof(T));
            return (T)o;
        }

        // An asset's sub-assets of the kind: the asset itself where it is of that kind.
        public T[] LoadAssetWithSubAssets<T>(string name) where T : Object => LoadAsset<T>(name) is T t ? new[] { t } : new T[0];
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None = 0, Succeeded = 1, Failed = 2 }

    public partial struct AsyncOperationHandle<TObject>
    {
        readonly TObject result;
        readonly AsyncOperationStatus status;
        internal readonly Exception error;
        internal AsyncOperationHandle(TObject result, AsyncOperationStatus status, Exception error)
        {
            this.result = result; this.status = status; this.error = error;
        }
        public TObject Result => result;
        public AsyncOperationStatus Status => status;
        public TObject WaitForCompletion() => result;
        // The load is already complete: a handler added is called at once, as the engine does for a done operation.
        public event Action<AsyncOperationHandle<TObject>> Completed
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
        public AssetReference(string guid) { m_AssetGUID = guid ?? ""; }
        public virtual object RuntimeKey => m_AssetGUID;
        // A key is valid when it is a GUID, as the engine's check is.
        public virtual bool RuntimeKeyIsValid() => Guid.TryParse(m_AssetGUID, out _);
    }

    public partial class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT(string guid) : base(guid) { }
    }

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
        internal static object Make(Type type, string key)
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
            if (type == typeof(Texture2D) || type == typeof(Texture)) return new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            if (type == typeof(Sprite))
            {
                var s = Sprite.Create(new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name }, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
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
    }
}
