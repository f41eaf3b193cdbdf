// Stand-in for the engine's network spawning (UnityEngine.Networking.NetworkServer.Spawn / Destroy,
// with a client's authority, a player added for a connection)
// and for writing game objects into messages by their NetworkIdentity's netId.
namespace UnityEngine.Networking
{
    public static partial class NetworkServer
    {
        /// <summary>Gives the object's NetworkIdentity its netId and starts its network behaviours (OnStartServer, OnStartClient).</summary>
        public static void Spawn(GameObject obj)
        {
            if (!obj) { Debug.LogError("NetworkServer.Spawn: the object is null"); return; }
            var identity = obj.GetComponent<NetworkIdentity>();
            if (!identity) { Debug.LogError("NetworkServer.Spawn: " + obj.name + " has no NetworkIdentity"); return; }
            bool fresh = Lookup(identity.m_NetId) != identity;
            Register(identity);
            if (!fresh) return;
            foreach (var nb in obj.GetComponents<NetworkBehaviour>()) if (nb && active) nb.OnStartServer();
            foreach (var nb in obj.GetComponents<NetworkBehaviour>()) if (nb && NetworkClient.active) { nb.OnStartClient(); if (identity.hasAuthority) nb.OnStartAuthority(); }
        }

        /// <summary>Spawns the object owned by the connection the player object came from; false (and not spawned) when it came from none.</summary>
        public static bool SpawnWithClientAuthority(GameObject obj, GameObject player)
        {
            var identity = obj ? obj.GetComponent<NetworkIdentity>() : null;
            var conn = player && player.GetComponent<NetworkIdentity>() is NetworkIdentity p ? p.connectionToClient : null;
            if (!identity || conn == null) return false;
            identity.clientAuthorityOwner = conn;
            Spawn(obj);
            return true;
        }

        /// <summary>A player object joins from a client's connection (the host's part): it is spawned with that connection.</summary>
        public static bool AddPlayerForConnection(NetworkConnection conn, GameObject player, short playerControllerId)
        {
            var identity = player ? player.GetComponent<NetworkIdentity>() : null;
            if (!identity || conn == null) return false;
            identity.connectionToClient = conn;
            Spawn(player);
            return true;
        }

        /// <summary>Unspawns the object and destroys it.</summary>
        public static void Destroy(GameObject obj)
        {
            if (!obj) return;
            UnSpawn(obj);
            Object.Destroy(obj);
        }

        public static void UnSpawn(GameObject obj)
        {
            if (!obj) return;
            var identity = obj.GetComponent<NetworkIdentity>();
            if (!identity || Lookup(identity.m_NetId) != identity) return;
            foreach (var nb in obj.GetComponents<NetworkBehaviour>()) if (nb) nb.OnNetworkDestroy();
            Unregister(identity);
        }
    }

    public partial class NetworkBehaviour
    {
        NetworkIdentity m_Identity;
        NetworkIdentity Identity => m_Identity && m_Identity.gameObject == gameObject ? m_Identity : (m_Identity = GetComponent<NetworkIdentity>());
        public NetworkInstanceId netId => Identity ? Identity.netId : NetworkInstanceId.Zero;
    }

    public partial class NetworkWriter
    {
        public void Write(NetworkIdentity value) => Write(value ? value.netId : NetworkInstanceId.Zero);
        public void Write(GameObject value) => Write(value ? value.GetComponent<NetworkIdentity>() : null);
        public void Write(Transform value) => Write(value ? value.gameObject : null);
    }

    public partial class NetworkReader
    {
        public NetworkIdentity ReadNetworkIdentity() => NetworkServer.Lookup(ReadNetworkId());
        public GameObject ReadGameObject() => NetworkServer.FindLocalObject(ReadNetworkId());
        public Transform ReadTransform() => ReadGameObject()?.transform;
    }
}
