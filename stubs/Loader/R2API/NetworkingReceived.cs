// Stand-in for the modding library's receiving side as the host watches it (R2API.Networking.NetworkingAPI):
// each message that arrived, read back from its bytes, with the destination it was sent to.
using System;
using R2API.Networking.Interfaces;

namespace R2API.Networking
{
    public static partial class NetworkingAPI
    {
        /// <summary>Host member: raised after a message sent to the server or the clients is received here.</summary>
        public static event Action<INetMessage, NetworkDestination> Received;
    }
}
