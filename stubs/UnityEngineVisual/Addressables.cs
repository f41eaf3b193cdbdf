// Stand-in for the engine's asset systems (UnityEngine.AssetBundle; UnityEngine.AddressableAssets with
// UnityEngine.ResourceManagement's AsyncOperationHandle): a bundle is read from a stand-in bundle file (the
// plain form of stubs/OtherGameContent/OtherGame.cs) and gives an object of the asked kind for each id it holds;
// an Addressables key gives the host's object for it (stubs/Host), and a key the host doesn't hold fails;
// loads complete at once.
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
        static string KeyOf(object key) => key is AssetReference r ? Convert.ToString(r.RuntimeKey) : Convert.ToString(key);

        // The host's object for the key, if it holds one of the asked kind; else the load fails, as for a key the
        // game doesn't have.
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            string k = KeyOf(key);
            if (Stubs.HostContent.Build(k) is TObject hosted)
                return new AsyncOperationHandle<TObject>(hosted, AsyncOperationStatus.Succeeded, null);
            return new AsyncOperationHandle<TObject>(default, AsyncOperationStatus.Failed, new InvalidOperationException("No " + typeof(TObject).Name + " for key " + k));
        }
    }
}
