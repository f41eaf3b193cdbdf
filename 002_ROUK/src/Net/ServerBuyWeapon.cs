/*
 * a client asks the server to buy a weapon by catalogue index. The server answers each buy or
 * equip request with ClientBuyResult, which only the buyer's own authoritative body hands to the
 * shop.
 */
using R2API.Networking.Interfaces;
using RoR2;
using ROUK.Weapons;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Net
{
    internal struct ServerBuyWeapon : INetMessage
    {
        public NetworkInstanceId buyer;
        public int weapon;

        public void Serialize(NetworkWriter w)
        {
            w.Write(buyer);
            w.Write(weapon);
        }
        public void Deserialize(NetworkReader r)
        {
            buyer = r.ReadNetworkId();
            weapon = r.ReadInt32();
        }

        public void OnReceived()
        {
            // acts only on the server. Clients that receive it ignore it.
            if (!NetworkServer.active) return;
            var body = Net.NetMessages.Find(buyer)?.GetComponent<CharacterBody>();
            // a missing body fails the buy without calling TryBuy.
            bool ok = body && V1Arsenal.TryBuy(body.master, WeaponCatalog.Get(weapon));
            Net.NetMessages.Send(new ClientBuyResult { buyer = buyer, success = ok }, false);
        }
    }

    internal struct ClientBuyResult : INetMessage
    {
        public NetworkInstanceId buyer;
        public bool success;

        public void Serialize(NetworkWriter w)
        {
            w.Write(buyer);
            w.Write(success);
        }
        public void Deserialize(NetworkReader r)
        {
            buyer = r.ReadNetworkId();
            success = r.ReadBoolean();
        }

        public void OnReceived()
        {
            var body = Net.NetMessages.Find(buyer)?.GetComponent<CharacterBody>();
            // every client receives the result, but only the buyer's body with effective authority
            // tells the shop.
            if (body && body.hasEffectiveAuthority) Shop.V1Shop.OnBuyResult(success);
        }
    }
}
