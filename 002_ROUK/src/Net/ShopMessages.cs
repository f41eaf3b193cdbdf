/*
 * Carries the shop's network messages. Clients send ServerBuyWeapon or ServerEquipAlternate,
 * naming their body by network id. The server applies the request through V1Arsenal and answers
 * with ClientBuyResult, which only the client controlling that body passes on to
 * V1Shop.OnBuyResult. Each message writes and reads its fields in the same order.
 */
using R2API.Networking.Interfaces;
using ROUK.Shop;
using ROUK.Weapons;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Net
{
    /// <summary>
    /// Client → server: equip, unequip or move a weapon variant in an arsenal slot.
    /// </summary>
    struct ServerEquipAlternate : INetMessage
    {
        public NetworkInstanceId buyer;
        public int slot;
        public int variant;
        /// <summary>0 = main, 1 = alt, 2 = empty this slot; passed on as is when moving.</summary>
        public int value;
        public bool move;

        /// <summary>
        /// The field order here must match Deserialize exactly, since the reader has only the byte
        /// stream to go on.
        /// </summary>
        public void Serialize(NetworkWriter w)
        {
            w.Write(buyer);
            w.Write(slot);
            w.Write(variant);
            w.Write(value);
            w.Write(move);
        }

        public void Deserialize(NetworkReader r)
        {
            buyer = r.ReadNetworkId();
            slot = r.ReadInt32();
            variant = r.ReadInt32();
            value = r.ReadInt32();
            move = r.ReadBoolean();
        }

        public void OnReceived()
        {
            // Only the server acts on requests; a client receiving one ignores it.
            if (!NetworkServer.active)
            {
                return;
            }

            CharacterBody body = NetMessages.Find(buyer)?.GetComponent<CharacterBody>();
            CharacterMaster master = body ? body.master : null;
            WeaponVariant form = (WeaponVariant)variant;
            // The action is chosen in order. A move passes value through to TryMove. Otherwise,
            // value 2 unequips. Otherwise, if the slot's standard weapon has an alternate, value 1
            // equips it as alt and any other value as main. A slot without an alternate uses
            // TryEquipStandard and ignores value. A missing body or master gives false without
            // calling V1Arsenal.
            bool ok = master != null &&
                      (move ? V1Arsenal.TryMove(master, slot, form, value)
                            : value == 2 ? V1Arsenal.TryUnequip(master, slot, form)
                            : V1Arsenal.AlternateOf(V1Arsenal.StandardOf(slot)).HasValue
                                ? V1Arsenal.TryEquip(master, slot, form, value == 1)
                                : V1Arsenal.TryEquipStandard(master, slot, form));
            // A reply goes out whether or not the request succeeded, so the client always hears
            // back.
            NetMessages.Send(new ClientBuyResult { buyer = buyer, success = ok }, false);
        }
    }

    /// <summary>Client → server: buy a weapon from the catalog.</summary>
    struct ServerBuyWeapon : INetMessage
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
            if (!NetworkServer.active)
            {
                return;
            }

            CharacterBody body = NetMessages.Find(buyer)?.GetComponent<CharacterBody>();
            WeaponDef def = WeaponCatalog.Get(weapon);
            // The weapon is equipped only after a successful buy; an unknown buyer gives false.
            bool ok = body != null && V1Arsenal.TryBuy(body.master, def);
            if (ok)
            {
                V1Arsenal.EquipBought(body.master, def);
            }

            NetMessages.Send(new ClientBuyResult { buyer = buyer, success = ok }, false);
        }
    }

    /// <summary>Server → client: the purchase went through, or was refused.</summary>
    struct ClientBuyResult : INetMessage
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
            GameObject bodyObject = NetMessages.Find(buyer);
            if (bodyObject)
            {
                CharacterBody body = bodyObject.GetComponent<CharacterBody>();
                // Only a client with effective authority over the buyer's body reacts, so other
                // players' purchases are ignored.
                if (body != null && body.hasEffectiveAuthority)
                {
                    V1Shop.OnBuyResult(success);
                }
            }
        }
    }
}
