/*
 * Defines V1's R2API network messages and the helpers they share. Each struct writes its fields in
 * one fixed order and acts in OnReceived. Server-bound messages return early unless NetworkServer
 * is active, and client-bound ones act on whichever peer receives them. NetMessages.Init registers
 * every type. Send either handles a server-bound message in place on a host or puts it on the
 * network, and Find resolves a network id on whichever side is running. Targets are looked up by
 * id when a message arrives, and an object that cannot be found makes most messages do nothing.
 */
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using ROUK.Common;
using ROUK.Style;
using ROUK.Visuals;
using ROUK.Projectiles;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Net
{
    /// <summary>
    /// Only the body id is sent, and the server decides from that body's own inventory whether a
    /// stack is added.
    /// </summary>
    internal struct ServerLuminousCharge : INetMessage
    {
        public NetworkInstanceId body;
        public void Serialize(NetworkWriter w) { w.Write(body); }
        public void Deserialize(NetworkReader r) { body = r.ReadNetworkId(); }

        public void OnReceived()
        {
            if (!NetworkServer.active) return;
            var cb = NetMessages.Find(body)?.GetComponent<CharacterBody>();
            // only with the DLC2 item held: one message = one more stack
            if (cb && cb.inventory && cb.inventory.GetItemCountEffective(DLC2Content.Items.IncreasePrimaryDamage) > 0) cb.AddIncreasePrimaryDamageStack();
        }
    }

    internal static class NetMessages
    {
        public static void Init()
        {
            // ServerReflectProjectiles' hooks are installed before any type is registered. Every
            // struct passed to Send has to appear in this list.
            ServerReflectProjectiles.InitHooks();
            NetworkingAPI.RegisterMessageType<ServerBlast>();
            NetworkingAPI.RegisterMessageType<ClientBlood>();
            NetworkingAPI.RegisterMessageType<ServerDestroyProjectile>();
            NetworkingAPI.RegisterMessageType<ServerShootEnemyProjectile>();
            NetworkingAPI.RegisterMessageType<ServerTimedBuff>();
            NetworkingAPI.RegisterMessageType<ServerHeal>();
            NetworkingAPI.RegisterMessageType<ServerReflectProjectiles>();
            NetworkingAPI.RegisterMessageType<ServerPullBody>();
            NetworkingAPI.RegisterMessageType<ServerSlamLaunch>();
            NetworkingAPI.RegisterMessageType<ClientBurnFx>();
            NetworkingAPI.RegisterMessageType<ClientChainsawCaught>();
            NetworkingAPI.RegisterMessageType<ServerFreezeRockets>();
            NetworkingAPI.RegisterMessageType<SyncWeaponVisual>();
            NetworkingAPI.RegisterMessageType<SyncHookVisual>();
            NetworkingAPI.RegisterMessageType<SyncMoveState>();
            NetworkingAPI.RegisterMessageType<ServerSelfDamage>();
            NetworkingAPI.RegisterMessageType<ServerCoinBounce>();
            NetworkingAPI.RegisterMessageType<ServerHookCannonball>();
            NetworkingAPI.RegisterMessageType<ClientRocketExploded>();
            NetworkingAPI.RegisterMessageType<ClientPlaySound>();
            NetworkingAPI.RegisterMessageType<ClientCoinDead>();
            NetworkingAPI.RegisterMessageType<ServerMeleeParry>();
            NetworkingAPI.RegisterMessageType<ClientParried>();
            NetworkingAPI.RegisterMessageType<ClientMagnetState>();
            NetworkingAPI.RegisterMessageType<ClientZapperState>();
            NetworkingAPI.RegisterMessageType<ClientArsenal>();
            NetworkingAPI.RegisterMessageType<ServerBuyWeapon>();
            NetworkingAPI.RegisterMessageType<ClientBuyResult>();
            NetworkingAPI.RegisterMessageType<ServerEquipAlternate>();
            NetworkingAPI.RegisterMessageType<ServerLoadoutPrefs>();
            NetworkingAPI.RegisterMessageType<ServerLuminousCharge>();
            NetworkingAPI.RegisterMessageType<ClientStyleEvent>();
            NetworkingAPI.RegisterMessageType<ServerStyleRank>();
        }

        // sends to the server (normal in MP) or processes the local server directly
        public static void Send(INetMessage msg, bool toServer = true)
        {
            // On a host, a server-bound message runs OnReceived directly and is never serialized.
            // Otherwise it goes to the server, or to all clients when toServer is false.
            if (toServer && NetworkServer.active) { msg.OnReceived(); return; }
            msg.Send(toServer ? NetworkDestination.Server : NetworkDestination.Clients);
        }

        internal static GameObject Find(NetworkInstanceId id)
        {
            // An Invalid id returns null without any lookup. The server searches its spawned
            // objects, while a client searches ClientScene.
            if (id == NetworkInstanceId.Invalid) return null;
            return NetworkServer.active ? NetworkServer.FindLocalObject(id) : ClientScene.FindLocalObject(id);
        }
    }

    // server authority for explosions: the client proposes, the server
    // fires the blast with the sender as attacker and spawns the effect
    internal struct ServerBlast : INetMessage
    {
        public NetworkInstanceId attacker;
        public Vector3 position;
        public float radius, damage, force, procCoefficient;
        public float effectScale;
        public bool crit, falloff;
        public ulong damageType;
        public byte effect; // BlastEffects.*

        /// <summary>
        /// The write order must match Deserialize exactly, and it is not the declaration order
        /// (crit comes after damage), so a new field must be added at the same spot in both
        /// methods.
        /// </summary>
        public void Serialize(NetworkWriter w)
        {
            w.Write(attacker); w.Write(position); w.Write(radius); w.Write(damage);
            w.Write(crit); w.Write(force); w.Write(procCoefficient);
            w.Write(damageType); w.Write(effect); w.Write(effectScale); w.Write(falloff);
        }
        public void Deserialize(NetworkReader r)
        {
            attacker = r.ReadNetworkId(); position = r.ReadVector3(); radius = r.ReadSingle(); damage = r.ReadSingle();
            crit = r.ReadBoolean(); force = r.ReadSingle(); procCoefficient = r.ReadSingle();
            damageType = r.ReadUInt64(); effect = r.ReadByte(); effectScale = r.ReadSingle(); falloff = r.ReadBoolean();
        }

        /// <summary>
        /// The message ends silently if the attacker object or its CharacterBody cannot be found on
        /// the server.
        /// </summary>
        public void OnReceived()
        {
            if (!NetworkServer.active) return;
            var attackerGo = NetMessages.Find(attacker);
            if (!attackerGo) return;
            var cb = attackerGo.GetComponent<CharacterBody>();
            if (!cb) return;
            // explosion effects get the attacker's item bonus to the radius
            if (effect == BlastEffects.Big || effect == BlastEffects.Huge || effect == BlastEffects.Small
                || effect == BlastEffects.Super || effect == BlastEffects.Medium || effect == BlastEffects.Large)
            {
                // Example: radius 5, effectScale 0 and a bonus of 2 give radius 7. effectScale
                // stays 0, so the effect later takes the radius of 7 as its scale. Punch,
                // Lightning, Slam, Knuckle, Hammer and RocketHarmless get no bonus.
                float bonus = ItemCompat.ExplosionBonus(cb);
                radius += bonus;
                if (effectScale > 0f) effectScale += bonus;
            }
            var blast = new BlastAttack
            {
                attacker = attackerGo, inflictor = attackerGo,
                teamIndex = cb.teamComponent ? cb.teamComponent.teamIndex : TeamIndex.Player,
                position = position, radius = radius, baseDamage = damage, crit = crit, baseForce = force,
                procCoefficient = procCoefficient,
                damageType = new DamageTypeCombo((DamageType)(uint)damageType, DamageTypeExtended.Generic, DamageSource.Primary),
                falloffModel = falloff ? BlastAttack.FalloffModel.SweetSpot : BlastAttack.FalloffModel.None,
                attackerFiltering = AttackerFiltering.NeverHitSelf
            };
            // hitterOverride is shared static state that is read while the blast deals damage. The
            // finally block clears it even if Fire throws, so later hits are not labelled as
            // explosions.
            V1StyleServer.hitterOverride = "explosion";
            try { blast.Fire(); } finally { V1StyleServer.hitterOverride = null; }
            // harmless rocket explosion: ignites oil and knocks enemies back
            if (effect == BlastEffects.RocketHarmless)
            {
                // Example: with effectScale 0 and radius 6, oil ignites within 3 and enemies
                // within 6 are knocked back with force 2500.
                float r = effectScale > 0f ? effectScale : radius;
                V1Oil.IgniteAt(attackerGo, position, r * 0.5f);
                V1Explosions.KnockbackEnemies(attackerGo, position, r, 2500f);
            }
            var fxPrefab = BlastEffects.Get(effect);
            // The effect is sent to clients and uses the same scale fallback to radius. An id with
            // no prefab spawns nothing.
            if (fxPrefab) EffectManager.SpawnEffect(fxPrefab, new EffectData { origin = position, scale = effectScale > 0f ? effectScale : radius }, true);
        }
    }

    // ids of the explosion and impact effects sent over the network; the game's
    // effects are used where loaded, V1's own assets otherwise
    internal static class BlastEffects
    {
        /// <summary>
        /// These values travel as one byte in ServerBlast, so every peer needs the same table.
        /// </summary>
        public const byte None = 0, Small = 1, Big = 2, Huge = 3, Punch = 4, Lightning = 5, Slam = 6, Super = 7,
            Knuckle = 8, Hammer = 9, RocketHarmless = 10, Medium = 11, Large = 12;

        /// <summary>
        /// When the game's effect field is null, the ?? falls back to V1's asset. Super, Medium and
        /// Large all share the Super explosion effect.
        /// </summary>
        public static GameObject Get(byte id)
        {
            switch (id)
            {
                case Small: return UkEffects.explosion ?? V1Assets.explosionSmall;
                case Big: return UkEffects.explosionBig ?? V1Assets.explosionBig;
                case Huge: return UkEffects.explosionMalicious ?? V1Assets.explosionHuge;
                case Super: case Medium: case Large: return UkEffects.explosionSuper ?? V1Assets.explosionHuge;
                case Knuckle: return UkEffects.explosionKnuckle ?? V1Assets.explosionBig;
                case Hammer: return UkEffects.explosionHammer ?? V1Assets.groundSlamEffect;
                case RocketHarmless: return UkEffects.explosionRocketHarmless ?? V1Assets.explosionSmall;
                case Punch: return V1Assets.punchImpact;
                case Lightning: return V1Assets.lightningImpact;
                case Slam: return V1Assets.groundSlamEffect;
                default: return null;
            }
        }
    }

    // destroying a projectile: if it has an owner, the server only accepts
    // the request from that owner
    internal struct ServerDestroyProjectile : INetMessage
    {
        public NetworkInstanceId requester;
        public NetworkInstanceId projectile;


        public void Serialize(NetworkWriter w) { w.Write(requester); w.Write(projectile); }
        public void Deserialize(NetworkReader r) { requester = r.ReadNetworkId(); projectile = r.ReadNetworkId(); }
        public void OnReceived()
        {
            if (!NetworkServer.active) return;
            var go = NetMessages.Find(projectile);
            if (!go) return;
            var pc = go.GetComponent<RoR2.Projectile.ProjectileController>();
            // A projectile with no owner passes for any requester. With an owner, the owner's
            // netId must equal the requester's. An owner without a NetworkIdentity yields null
            // through ?., which never equals the requester id, so the request is dropped.
            if (!pc || (pc.owner && pc.owner.GetComponent<NetworkIdentity>()?.netId != requester)) return;
            UnityEngine.Object.Destroy(go);
        }
    }


    // destroying an enemy projectile: the server checks that its team differs from the requester's
    internal struct ServerShootEnemyProjectile : INetMessage
    {
        public NetworkInstanceId requester;
        public NetworkInstanceId projectile;


        public void Serialize(NetworkWriter w) { w.Write(requester); w.Write(projectile); }
        public void Deserialize(NetworkReader r) { requester = r.ReadNetworkId(); projectile = r.ReadNetworkId(); }
        public void OnReceived()
        {
            if (!NetworkServer.active) return;
            var go = NetMessages.Find(projectile);
            var cb = NetMessages.Find(requester)?.GetComponent<CharacterBody>();
            // A missing projectile, requester body or requester team ends the request.
            if (!go || !cb || !cb.teamComponent) return;
            var tf = go.GetComponent<TeamFilter>();
            // Projectiles without a TeamFilter, or on the requester's own team, are left in place.
            if (!tf || tf.teamIndex == cb.teamComponent.teamIndex) return;
            UnityEngine.Object.Destroy(go);
        }
    }


    // timed buff on a body: the client asks, the server applies it
    internal struct ServerTimedBuff : INetMessage
    {
        public NetworkInstanceId target;
        public int buffIndex;
        public float duration;


        public void Serialize(NetworkWriter w) { w.Write(target); w.Write(buffIndex); w.Write(duration); }
        public void Deserialize(NetworkReader r) { target = r.ReadNetworkId(); buffIndex = r.ReadInt32(); duration = r.ReadSingle(); }
        public void OnReceived()
        {
            if (!NetworkServer.active) return;
            var cb = NetMessages.Find(target)?.GetComponent<CharacterBody>();
            // buffIndex is sent as a plain int and cast back to BuffIndex on the server.
            if (cb) cb.AddTimedBuff((BuffIndex)buffIndex, duration);
        }
    }

    // healing a body by a fraction of its health, applied by the server
    internal struct ServerHeal : INetMessage
    {
        public NetworkInstanceId target;
        public float fraction;


        public void Serialize(NetworkWriter w) { w.Write(target); w.Write(fraction); }
        public void Deserialize(NetworkReader r) { target = r.ReadNetworkId(); fraction = r.ReadSingle(); }
        public void OnReceived()
        {
            if (!NetworkServer.active) return;
            var cb = NetMessages.Find(target)?.GetComponent<CharacterBody>();
            // The fraction is clamped on the server, so 1.5 heals a full bar and negative values
            // become 0. default passes an empty proc chain.
            if (cb && cb.healthComponent) cb.healthComponent.HealFraction(Mathf.Clamp(fraction, 0f, 1f), default);
        }
    }


    // a sound at a position, played on each client
    internal struct ClientPlaySound : INetMessage
    {
        public Vector3 position;
        public string sound;


        /// <summary>
        /// A null sound is written as an empty string, so Deserialize always has a string to read
        /// back.
        /// </summary>
        public void Serialize(NetworkWriter w) { w.Write(position); w.Write(sound ?? ""); }
        public void Deserialize(NetworkReader r) { position = r.ReadVector3(); sound = r.ReadString(); }
        /// <summary>
        /// This runs on every receiving peer, with no server check.
        /// </summary>
        public void OnReceived() { V1Sound.PlayAt(sound, position); }
    }

    // a coin breaking: visual and sound on each client
    internal struct ClientCoinDead : INetMessage
    {
        public NetworkInstanceId coin;
        public Vector3 position;

        public void Serialize(NetworkWriter w) { w.Write(coin); w.Write(position); }
        public void Deserialize(NetworkReader r) { coin = r.ReadNetworkId(); position = r.ReadVector3(); }
        public void OnReceived()
        {
            // Die is called only if the coin still exists on this peer, but the break sound plays
            // at the sent position either way.
            NetMessages.Find(coin)?.GetComponent<V1Coin>()?.Die();
            V1Sound.PlayAt("ROUK_CoinBreak", position);
        }
    }

    // a rocket explosion that hits its owner: applied on the client
    // that has authority over the owner's motor
    internal struct ClientRocketExploded : INetMessage
    {
        public NetworkInstanceId owner;
        public Vector3 position;
        public float radius;
        public bool harmful;

        public void Serialize(NetworkWriter w) { w.Write(owner); w.Write(position); w.Write(radius); w.Write(harmful); }
        public void Deserialize(NetworkReader r) { owner = r.ReadNetworkId(); position = r.ReadVector3(); radius = r.ReadSingle(); harmful = r.ReadBoolean(); }
        public void OnReceived()
        {
            var motor = NetMessages.Find(owner)?.GetComponent<ROUK.Movement.V1Motor>();
            // Only the peer with authority over the owner's motor applies the hit, so a broadcast
            // to all clients affects the owner once. harmful is passed inverted as HitSelf's last
            // argument.
            if (motor && motor.hasAuthority) V1Explosions.HitSelf(motor, position, radius, !harmful);
        }
    }

    // coin relaunched from a position with a new velocity, on the server
    internal struct ServerCoinBounce : INetMessage
    {
        public NetworkInstanceId coin;
        public Vector3 position, velocity;

        public void Serialize(NetworkWriter w) { w.Write(coin); w.Write(position); w.Write(velocity); }
        public void Deserialize(NetworkReader r) { coin = r.ReadNetworkId(); position = r.ReadVector3(); velocity = r.ReadVector3(); }
        public void OnReceived()
        {
            if (!NetworkServer.active) return;
            var go = NetMessages.Find(coin);
            // A coin that no longer exists, or has no V1Ballistic, is ignored.
            var b = go ? go.GetComponent<V1Ballistic>() : null;
            if (b) b.Relaunch(position, velocity);
        }
    }

    // cannonball held or released by the hook: moved on the server
    internal struct ServerHookCannonball : INetMessage
    {
        public NetworkInstanceId ball;
        public bool hold;           // false: release with throw velocity
        public Vector3 position, velocity;

        public void Serialize(NetworkWriter w) { w.Write(ball); w.Write(hold); w.Write(position); w.Write(velocity); }
        public void Deserialize(NetworkReader r) { ball = r.ReadNetworkId(); hold = r.ReadBoolean(); position = r.ReadVector3(); velocity = r.ReadVector3(); }
        public void OnReceived()
        {
            if (!NetworkServer.active) return;
            var go = NetMessages.Find(ball);
            var b = go ? go.GetComponent<V1Ballistic>() : null;
            if (!b) return;
            // The position is used in both cases, while velocity is only read when the ball is
            // released.
            if (hold) b.HoldAt(position);
            else b.Release(position, velocity);
        }
    }

    // damage to a body as a fraction of its full health, without an attacker, applied by the server
    internal struct ServerSelfDamage : INetMessage
    {
        public NetworkInstanceId target;
        public float fraction;
        public Vector3 position;


        public void Serialize(NetworkWriter w) { w.Write(target); w.Write(fraction); w.Write(position); }
        public void Deserialize(NetworkReader r) { target = r.ReadNetworkId(); fraction = r.ReadSingle(); position = r.ReadVector3(); }
        public void OnReceived()
        {
            // Fractions of zero or less end the message before any lookup.
            if (!NetworkServer.active || fraction <= 0f) return;
            var cb = NetMessages.Find(target)?.GetComponent<CharacterBody>();
            var hc = cb ? cb.healthComponent : null;
            if (!hc || !hc.alive) return;
            V1StyleServer.selfDamage = true; // flagged so the style system ignores this hit
            try
            {
                hc.TakeDamage(new DamageInfo
                {
                    damage = hc.fullCombinedHealth * Mathf.Clamp01(fraction),
                    attacker = null,
                    inflictor = null,
                    position = position,
                    force = Vector3.zero,
                    crit = false,
                    procCoefficient = 0f,
                    damageType = DamageType.BypassArmor
                });
            }
            finally { V1StyleServer.selfDamage = false; }
        }
    }
}
