// Stand-in for the engine's networking core (UnityEngine.Networking.NetworkServer, NetworkClient,
// ClientScene, NetworkIdentity, NetworkBehaviour, NetworkConnection and the networking attributes).
// This one process is both host and client: NetworkServer.active and NetworkClient.active are true
// by default (the host may set them). NetworkServer.Spawn gives an object's NetworkIdentity a netId
// and FindLocalObject finds it again. An object spawned for a client's connection is that client's.
using System;
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    public static partial class NetworkServer
    {
        /// <summary>Whether this process runs the server. Host setter; true by default.</summary>
        public static bool active { get; set; } = true;

        static uint nextId = 1;
        static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();

        /// <summary>Gives the identity a fresh netId (unless it already holds its own) and registers it.</summary>
        internal static NetworkInstanceId Register(NetworkIdentity identity)
        {
            var id = identity.m_NetId;
            if (id.Value != 0 && id != NetworkInstanceId.Invalid && spawned.TryGetValue(id.Value, out var held) && ReferenceEquals(held, identity))
                return id;
            id = new NetworkInstanceId(nextId++);
            identity.m_NetId = id;
            spawned[id.Value] = identity;
            return id;
        }

        internal static void Unregister(NetworkIdentity identity)
        {
            if (spawned.TryGetValue(identity.m_NetId.Value, out var held) && ReferenceEquals(held, identity))
                spawned.Remove(identity.m_NetId.Value);
        }

        internal static NetworkIdentity Lookup(NetworkInstanceId id)
        {
            if (id.Value == 0 || id == NetworkInstanceId.Invalid) return null;
            if (!spawned.TryGetValue(id.Value, out var identity)) return null;
            if (!identity || !identity.gameObject) { spawned.Remove(id.Value); return null; }
            return identity;
        }

        public static GameObject FindLocalObject(NetworkInstanceId netId) => Lookup(netId)?.gameObject;

        /// <summary>Every live spawned identity, by netId.</summary>
        public static Dictionary<NetworkInstanceId, NetworkIdentity> objects
        {
            get
            {
                var d = new Dictionary<NetworkInstanceId, NetworkIdentity>();
                foreach (var kv in spawned) if (kv.Value && kv.Value.gameObject) d[new NetworkInstanceId(kv.Key)] = kv.Value;
                return d;
            }
        }
    }

    public partial class NetworkClient
    {
        /// <summary>Whether this process runs a client. Host setter; true by default.</summary>
        public static bool active { get; set; } = true;
    }

    public static partial class ClientScene
    {
        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkServer.Lookup(netId)?.gameObject;
        public static Dictionary<NetworkInstanceId, NetworkIdentity> objects => NetworkServer.objects;
        public static bool ready => NetworkClient.active;
    }

    public partial class NetworkConnection
    {
        public int connectionId { get; set; }
        public string address { get; set; } = "localhost";
        public bool isReady { get; set; } = true;
        public bool isConnected { get; set; } = true;
        public override string ToString() => "connection " + connectionId + " (" + address + ")";
    }

    public sealed partial class NetworkIdentity : MonoBehaviour
    {
        internal NetworkInstanceId m_NetId;

        /// <summary>The object's network id: given on NetworkServer.Spawn (or on first use, for an object the host never spawned).</summary>
        public NetworkInstanceId netId => this ? NetworkServer.Register(this) : m_NetId;

        public NetworkHash128 assetId { get; set; }
        public bool serverOnly { get; set; }
        public bool localPlayerAuthority { get; set; }
        public bool isServer => NetworkServer.active;
        public bool isClient => NetworkClient.active;
        /// <summary>One process is host and the local player: it has authority over every object but those a client's connection owns.</summary>
        public bool hasAuthority => clientAuthorityOwner == null;
        public bool isLocalPlayer { get; set; }
        /// <summary>The client connection the object was spawned for (NetworkServer.SpawnWithClientAuthority); null for the host's own.</summary>
        public NetworkConnection clientAuthorityOwner { get; internal set; }
        /// <summary>The client connection a player object came from (NetworkServer.AddPlayerForConnection); null for the local player's.</summary>
        public NetworkConnection connectionToClient { get; internal set; }
        public NetworkConnection connectionToServer => null;
    }

    // As the engine's, a network behaviour brings its object's NetworkIdentity with it.
    [RequireComponent(typeof(NetworkIdentity))]
    public partial class NetworkBehaviour : MonoBehaviour
    {
        public bool isServer => NetworkServer.active;
        public bool isClient => NetworkClient.active;
        public bool hasAuthority => true;
        public bool localPlayerAuthority { get; set; }
        public bool isLocalPlayer { get; set; }
        public NetworkConnection connectionToClient => null;
        public NetworkConnection connectionToServer => null;
        public short playerControllerId => 0;

        public uint syncVarDirtyBits { get; private set; }
        public void SetDirtyBit(uint dirtyBit) { syncVarDirtyBits |= dirtyBit; }
        public void ClearAllDirtyBits() { syncVarDirtyBits = 0; }

        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;
        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }
        public virtual void OnStartServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStartAuthority() { }
        public virtual void OnStopAuthority() { }
        public virtual void OnStartLocalPlayer() { }
        public virtual void OnNetworkDestroy() { }
        public virtual void PreStartClient() { }
        public virtual int GetNetworkChannel() => 0;
        public virtual float GetNetworkSendInterval() => 0.1f;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SyncVarAttribute : Attribute { public string hook; }
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandAttribute : Attribute { public int channel; }
    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute { public int channel; }
    [AttributeUsage(AttributeTargets.Method)]
    public class TargetRpcAttribute : Attribute { public int channel; }
    [AttributeUsage(AttributeTargets.Event)]
    public class SyncEventAttribute : Attribute { public int channel; }
    [AttributeUsage(AttributeTargets.Method)]
    public class ServerAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)]
    public class ServerCallbackAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)]
    public class ClientAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)]
    public class ClientCallbackAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkSettingsAttribute : Attribute { public int channel; public float sendInterval = 0.1f; }
}
