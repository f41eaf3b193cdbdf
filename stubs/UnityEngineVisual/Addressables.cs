// Stand-in for the engine's asset systems (UnityEngine.AssetBundle; UnityEngine.AddressableAssets with
// UnityEngine.ResourceManagement's AsyncOperationHandle): a bundle that cannot be read gives no assets;
// an Addressables key gives the host's object for it (stubs/Host), and a key the host doesn't hold fails;
// loads complete at once.
using System;
using System.IO;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine
{
    public partial class AssetBundle : Object
    {
        // The file's bytes cannot be read as a bundle here: a file that exists gives a bundle with no assets.
        public static AssetBundle LoadFromFile(string path)
            => string.IsNullOrEmpty(path) || !File.Exists(path) ? null : new AssetBundle { name = Path.GetFileName(path) };
        public T LoadAsset<T>(string name) where T : Object => null;
        public T[] LoadAssetWithSubAssets<T>(string name) where T : Object => new T[0];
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
            if (Stubs.HostContent.Build(k, typeof(TObject)) is TObject hosted)
                return new AsyncOperationHandle<TObject>(hosted, AsyncOperationStatus.Succeeded, null);
            return new AsyncOperationHandle<TObject>(default, AsyncOperationStatus.Failed, new InvalidOperationException("No " + typeof(TObject).Name + " for key " + k));
        }
    }
}
