/*
 * network messages for v1's weapons. Three client messages carry a magnet's state, a zapper's
 * state and an owner's whole arsenal to everyone. One server message asks the server to equip or
 * move an alternate, and it's answered with ClientBuyResult. Each message finds its objects by
 * network id through NetMessages.Find and skips whatever isn't found. Serialize and Deserialize
 * must keep the same field order, since the reader takes the values back in sequence.
 */
using R2API.Networking.Interfaces;
using RoR2;
using ROUK.Weapons;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Net
{
    //a magnet's state, sent to everyone so its ghost can show it
    internal struct ClientMagnetState : INetMessage
    {
        /// <summary>
        /// id of the magnet projectile. Its ghost shows the state, not the projectile itself.
        /// </summary>
        public NetworkInstanceId magnet;
        public float timer;
        public float load;

        public void Serialize(NetworkWriter w)
        {
            w.Write(magnet);
            w.Write(timer);
            w.Write(load);
        }
        public void Deserialize(NetworkReader r)
        {
            magnet = r.ReadNetworkId();
            timer = r.ReadSingle();
            load = r.ReadSingle();
        }

        public void OnReceived()
        {
            var p = Net.NetMessages.Find(magnet)?.GetComponent<RoR2.Projectile.ProjectileController>();
            // only clients whose projectile has a ghost with MagnetGhostFx react. Everywhere else
            // the message is dropped.
            if (p && p.ghost) p.ghost.GetComponent<Projectiles.MagnetGhostFx>()?.SetState(timer, load);
        }
    }

    internal struct ClientZapperState : INetMessage
    {
        /// <summary>
        /// the states a zapper message carries. Only Attached and Boosted leave the owner attached.
        /// </summary>
        public const byte Attached = 1, Boosted = 2, Zapped = 3, Broke = 4;

        public NetworkInstanceId zapper;
        public NetworkInstanceId owner;
        public byte state;
        public float charge;
        public float breakTimer;
        public Vector3 position;

        public void Serialize(NetworkWriter w)
        {
            w.Write(zapper);
            w.Write(owner);
            w.Write(state);
            w.Write(charge);
            w.Write(breakTimer);
            w.Write(position);
        }
        public void Deserialize(NetworkReader r)
        {
            zapper = r.ReadNetworkId();
            owner = r.ReadNetworkId();
            state = r.ReadByte();
            charge = r.ReadSingle();
            breakTimer = r.ReadSingle();
            position = r.ReadVector3();
        }

        public void OnReceived()
        {
            var a = Net.NetMessages.Find(owner)?.GetComponent<V1WeaponController>();
            // whether it was attached before this message, handed to the end effect.
            bool had = a && a.zapperAttached;
            if (a)
            {
                a.zapperAttached = state == Attached || state == Boosted;
                // Attached takes the sent charge, and Boosted adds 0.5 to the owner's local
                // charge, e.g. 1.2 becomes 1.7. Any other state zeroes it.
                a.zapperCharge = state == Attached ? charge : state == Boosted ? a.zapperCharge + 0.5f : 0f;
                // only the owning side with authority empties its zapper pool when the zap lands.
                if (state == Zapped && a.hasAuthority) a.charges.Empty(WeaponCharges.Pool.Zapper);
            }
            var p = Net.NetMessages.Find(zapper)?.GetComponent<RoR2.Projectile.ProjectileController>();
            var fx = p && p.ghost ? p.ghost.GetComponent<Projectiles.ZapperGhostFx>() : null;
            // end states play a standalone effect at the sent position, so they work even when the
            // ghost is gone. Other states need the ghost.
            if (state == Zapped || state == Broke)
                Projectiles.ZapperGhostFx.PlayEnd(state, position, had);
            else if (fx)
                fx.SetState(state, charge, breakTimer, position);
        }
    }

    //owner's whole arsenal, sent to everyone
    internal struct ClientArsenal : INetMessage
    {
        public NetworkInstanceId master;
        /// <summary>
        /// mask, alternates and orders are passed on unchanged to V1Arsenal.Received.
        /// </summary>
        public ulong mask;
        public int alternates;
        public int orders;

        public void Serialize(NetworkWriter w)
        {
            w.Write(master);
            w.Write(mask);
            w.Write(alternates);
            w.Write(orders);
        }
        public void Deserialize(NetworkReader r)
        {
            master = r.ReadNetworkId();
            mask = r.ReadUInt64();
            alternates = r.ReadInt32();
            orders = r.ReadInt32();
        }

        public void OnReceived()
        {
            V1Arsenal.Received(master, mask, alternates, orders);
        }
    }

    //equips or moves an alternate on the server. variant and value mean what
    //they do to TryEquip and TryMove
    internal struct ServerEquipAlternate : INetMessage
    {
        public NetworkInstanceId buyer;
        public int slot;
        public int variant;
        public int value;
        public bool move;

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
            // acts only on the server. Clients that receive it ignore it.
            if (!NetworkServer.active) return;
            var body = Net.NetMessages.Find(buyer)?.GetComponent<CharacterBody>();
            var master = body ? body.master : null;
            // with move, value is TryMove's argument. Otherwise value 1 asks TryEquip for true. A
            // missing body or master counts as a failure.
            bool ok = master && (move
                ? V1Arsenal.TryMove(master, slot, (WeaponVariant)variant, value)
                : V1Arsenal.TryEquip(master, slot, (WeaponVariant)variant, value == 1));
            // the result goes back as the same ClientBuyResult a weapon purchase uses.
            Net.NetMessages.Send(new ClientBuyResult { buyer = buyer, success = ok }, false);
        }
    }
}
