// Stand-in for the modding library's messages (R2API.Networking: NetworkingAPI, NetworkDestination,
// INetMessage, ISerializableObject, the Send extension). A message sent is written to bytes
// (its type's name, then Serialize), read back into a new instance (Deserialize) and received
// (OnReceived): this one process is host and client, so a message to the server or to the clients
// arrives here, once. Unregistered message types are dropped with an error, as on a real receiver.
using System;
using System.Collections.Generic;
using System.Linq;
using R2API.Networking.Interfaces;
using UnityEngine.Networking;

namespace R2API.Networking
{
    [Flags]
    public enum NetworkDestination : byte
    {
        Clients = 1,
        Server = 2,
    }

    public static partial class NetworkingAPI
    {
        static readonly List<Type> messageTypes = new List<Type>();

        /// <summary>Every message type registered so far, in order.</summary>
        public static IReadOnlyList<Type> RegisteredMessageTypes => messageTypes;

        public static bool RegisterMessageType<TMessage>() where TMessage : INetMessage, new()
        {
            if (messageTypes.Contains(typeof(TMessage))) return false;
            messageTypes.Add(typeof(TMessage));
            return true;
        }

        internal static void Deliver(INetMessage message, NetworkDestination destination)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));
            bool toServer = (destination & NetworkDestination.Server) != 0 && NetworkServer.active;
            bool toClient = (destination & NetworkDestination.Clients) != 0 && NetworkClient.active;
            if (!toServer && !toClient) return;

            var writer = new NetworkWriter();
            writer.Write(message.GetType().FullName);
            message.Serialize(writer);
            var bytes = writer.ToArray();

            var reader = new NetworkReader(bytes);
            string typeName = reader.ReadString();
            var type = messageTypes.FirstOrDefault(t => t.FullName == typeName);
            if (type == null)
            {
                BepInEx.Logging.Logger.Write(BepInEx.Logging.LogLevel.Error, "R2API.Networking",
                    "Received a message of unregistered type " + typeName + "; dropped. Register it with NetworkingAPI.RegisterMessageType.");
                return;
            }
            var received = (INetMessage)Activator.CreateInstance(type);
            received.Deserialize(reader);
            if (reader.Position != bytes.Length)
                BepInEx.Logging.Logger.Write(BepInEx.Logging.LogLevel.Warning, "R2API.Networking",
                    typeName + ": Deserialize read " + reader.Position + " of the " + bytes.Length + " bytes Serialize wrote.");
            received.OnReceived();
            Received?.Invoke(received, destination);
        }
    }
}

namespace R2API.Networking.Interfaces
{
    public partial interface ISerializableObject
    {
        void Serialize(NetworkWriter writer);
        void Deserialize(NetworkReader reader);
    }

    public partial interface INetMessage : ISerializableObject
    {
        void OnReceived();
    }

    public static partial class NetMessageExtensions
    {
        public static void Send(this INetMessage message, NetworkDestination destination) => NetworkingAPI.Deliver(message, destination);
    }
}
