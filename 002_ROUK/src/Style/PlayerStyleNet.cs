/*
 * Network messages that carry style data both ways. ClientStyleEvent takes a style event from the
 * server to the peer controlling that player's body. ServerStyleRank takes a body's rank back to
 * the server, which stores it through V1StyleStats.SetRank. Each struct writes its fields in a
 * fixed order that Deserialize must read back identically.
 */
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Style
{
    // Server-sent style event for one player, applied by the client with authority over that body
    internal struct ClientStyleEvent : INetMessage, ISerializableObject
    {
        /// <summary>
        /// Values for coin. The separate kind field uses its own codes, and kind 3 marks a
        /// conductor event that carries only amount.
        /// </summary>
        public const byte NoCoin = 0;
        public const byte Ricoshot = 1;
        public const byte CoinPunch = 2;

        public NetworkInstanceId owner;
        public byte kind;
        public string hitter;
        public bool boss, weak;
        public byte coin;
        public float amount;

        public void Serialize(NetworkWriter w)
        {
            w.Write(owner);
            w.Write(kind);
            w.Write(hitter);
            w.Write(boss);
            // The wire order is boss, coin, weak, which differs from the declaration order, so
            // Serialize and Deserialize must change together.
            w.Write(coin);
            w.Write(weak);
            w.Write(amount);
        }

        public void Deserialize(NetworkReader r)
        {
            owner = r.ReadNetworkId();
            kind = r.ReadByte();
            hitter = r.ReadString();
            boss = r.ReadBoolean();
            coin = r.ReadByte();
            weak = r.ReadBoolean();
            amount = r.ReadSingle();
        }

        public void OnReceived()
        {
            GameObject body = Net.NetMessages.Find(owner);
            CharacterBody cb = body ? body.GetComponent<CharacterBody>() : null;
            // Only the peer with effective authority over a player-controlled body applies the
            // event, so other receivers drop it.
            if (!cb || !cb.hasEffectiveAuthority || !cb.isPlayerControlled)
                return;

            V1Style style = body.GetComponent<V1Style>();
            if (!style)
                return;

            if (kind == 3)
                style.Conductor(amount);
            else
                style.OnEvent(kind, hitter, boss, coin, weak);
        }
    }

    // A body's style rank, applied on the server to its stat bonus
    internal struct ServerStyleRank : INetMessage, ISerializableObject
    {
        public NetworkInstanceId body;
        public int rank;

        public void Serialize(NetworkWriter w)
        {
            w.Write(body);
            w.Write(rank);
        }

        public void Deserialize(NetworkReader r)
        {
            body = r.ReadNetworkId();
            rank = r.ReadInt32();
        }

        public void OnReceived()
        {
            // Only the server stores ranks, so a client receiving this message does nothing.
            if (!NetworkServer.active)
                return;

            V1StyleStats.SetRank(Net.NetMessages.Find(body), rank);
        }
    }
}
