/*
 * Defines the mod's network messages and registers them with R2API's NetworkingAPI. Most messages
 * travel from the owning client to the server, which checks that it is running as server before it
 * deals damage, heals, parries, moves projectiles or applies buffs. The Sync messages use a
 * two-hop relay: a client sends an unrelayed copy to the server, and the server sends it on to
 * every client with relayed set. Each struct writes its fields in Serialize and reads them in
 * Deserialize in exactly the same order. All of them resolve objects through NetMessages.Find.
 */
using System;
using System.Collections.Generic;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using ROUK.Arms;
using ROUK.Common;
using ROUK.Hook;
using ROUK.Movement;
using ROUK.Projectiles;
using ROUK.Visuals;
using ROUK.Weapons;

namespace ROUK.Net
{
  /// <summary>
  /// Shared helpers for the message structs: registration, host-aware sending and id lookup.
  /// </summary>
  internal static class NetMessages
  {
    public static void Init()
    {
      // Every type listed here is registered with NetworkingAPI so that it can be sent and
      // received. A message type left out of this list cannot be sent or handled.
      NetworkingAPI.RegisterMessageType<ServerBlast>();
      NetworkingAPI.RegisterMessageType<ServerDestroyProjectile>();
      NetworkingAPI.RegisterMessageType<ServerTimedBuff>();
      NetworkingAPI.RegisterMessageType<ServerHeal>();
      NetworkingAPI.RegisterMessageType<ServerReflectProjectiles>();
      NetworkingAPI.RegisterMessageType<ServerPullBody>();
      NetworkingAPI.RegisterMessageType<ServerFreezeRockets>();
      NetworkingAPI.RegisterMessageType<SyncWeaponVisual>();
      NetworkingAPI.RegisterMessageType<SyncHookVisual>();
      NetworkingAPI.RegisterMessageType<SyncMoveState>();
      NetworkingAPI.RegisterMessageType<ServerSelfDamage>();
      NetworkingAPI.RegisterMessageType<ServerCoinBounce>();
      NetworkingAPI.RegisterMessageType<ServerHookCannonball>();
      NetworkingAPI.RegisterMessageType<ClientRocketExploded>();
      NetworkingAPI.RegisterMessageType<ServerMeleeParry>();
      NetworkingAPI.RegisterMessageType<ClientParried>();
      NetworkingAPI.RegisterMessageType<ClientMagnetState>();
      NetworkingAPI.RegisterMessageType<ClientZapperState>();
      NetworkingAPI.RegisterMessageType<ClientArsenal>();
      NetworkingAPI.RegisterMessageType<ServerBuyWeapon>();
      NetworkingAPI.RegisterMessageType<ClientBuyResult>();
      NetworkingAPI.RegisterMessageType<ServerEquipAlternate>();
      NetworkingAPI.RegisterMessageType<Style.ClientStyleEvent>();
      NetworkingAPI.RegisterMessageType<Style.ServerStyleRank>();
    }

    // Send to the server; a host needs local handling since it never receives
    // its own message
    public static void Send(INetMessage msg, bool toServer = true)
    {
      // On a host, a message meant for the server runs OnReceived directly. Anything else goes
      // over the network: to the server when toServer is set, otherwise to all clients.
      if (toServer && NetworkServer.active)
        msg.OnReceived();
      else
        msg.Send(toServer ? NetworkDestination.Server : NetworkDestination.Clients);
    }

    internal static GameObject Find(NetworkInstanceId id)
    {
      // Invalid ids return null at once, so callers only need a null check on the result.
      if (id == NetworkInstanceId.Invalid)
        return null;
      // The server looks ids up in its own object table and clients look them up in ClientScene.
      // The same handler body therefore works whichever side runs it.
      return NetworkServer.active ? NetworkServer.FindLocalObject(id) : ClientScene.FindLocalObject(id);
    }
  }

  // -> server: explosion damage + optional vfx
  internal struct ServerBlast : INetMessage, ISerializableObject
  {
    /// <summary>
    /// Net id of the body that owns the blast. It becomes both attacker and inflictor, and its team
    /// decides who gets hit.
    /// </summary>
    public NetworkInstanceId attacker;
    public Vector3 position;
    public float radius;
    public float damage;
    public bool crit;
    public float force;
    public float procCoefficient;
    /// <summary>
    /// Sent as 64 bits, but only the low 32 bits survive the uint cast when the DamageType is
    /// built.
    /// </summary>
    public ulong damageType;
    /// <summary>
    /// Id from BlastEffects that picks the visual. The value BlastEffects.RocketHarmless also adds
    /// ignition and knockback.
    /// </summary>
    public byte effect;
    /// <summary>
    /// Zero or below means fall back to radius, both for the effect scale and for the ignite and
    /// knockback size.
    /// </summary>
    public float effectScale;
    public bool falloff;

    /// <summary>
    /// The write order here must match the read order in Deserialize, or every field after a
    /// mismatch is read wrongly.
    /// </summary>
    public void Serialize(NetworkWriter w)
    {
      w.Write(attacker); w.Write(position); w.Write(radius); w.Write(damage); w.Write(crit);
      w.Write(force); w.Write(procCoefficient); w.Write(damageType); w.Write(effect); w.Write(effectScale);
      w.Write(falloff);
    }

    public void Deserialize(NetworkReader r)
    {
      attacker = r.ReadNetworkId(); position = r.ReadVector3(); radius = r.ReadSingle(); damage = r.ReadSingle();
      crit = r.ReadBoolean(); force = r.ReadSingle(); procCoefficient = r.ReadSingle();
      damageType = r.ReadUInt64(); effect = r.ReadByte(); effectScale = r.ReadSingle(); falloff = r.ReadBoolean();
    }

    public void OnReceived()
    {
      // Only the server applies damage. A client that gets this message drops it.
      if (!NetworkServer.active)
        return;
      GameObject attackerObj = NetMessages.Find(attacker);
      if (!attackerObj)
        return;
      CharacterBody body = attackerObj.GetComponent<CharacterBody>();
      if (!body)
        return;
      // The team comes from the attacker's team component, or Player if it has none. NeverHitSelf
      // keeps the attacker out of its own blast. The falloff flag switches between SweetSpot and
      // None.
      BlastAttack blast = new BlastAttack
      {
        attacker = attackerObj, inflictor = attackerObj,
        teamIndex = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player,
        position = position, radius = radius, baseDamage = damage, crit = crit,
        baseForce = force, procCoefficient = procCoefficient,
        damageType = new DamageTypeCombo((DamageType)(uint)damageType, DamageTypeExtended.Generic, DamageSource.Primary),
        falloffModel = falloff ? BlastAttack.FalloffModel.SweetSpot : BlastAttack.FalloffModel.None,
        attackerFiltering = AttackerFiltering.NeverHitSelf
      };
      // Static field that is set only while Fire runs. The finally block clears it even if Fire
      // throws, so the override never outlives this blast.
      Style.V1StyleServer.hitterOverride = "explosion";
      try
      {
        blast.Fire();
      }
      finally
      {
        Style.V1StyleServer.hitterOverride = null;
      }
      // Ten is BlastEffects.RocketHarmless. Oil is ignited at half the size and enemies are
      // knocked back across the full size with force 2500. For example, effectScale 0 and radius 8
      // give size 8, so the ignite radius is 4 and the knockback reaches 8.
      if (effect == 10)
      {
        float size = effectScale > 0f ? effectScale : radius;
        V1Oil.IgniteAt(attackerObj, position, size * 0.5f);
        V1Explosions.KnockbackEnemies(attackerObj, position, size, 2500f);
      }
      // Ids that Get does not map, including None, return null, and then no effect is spawned.
      GameObject fx = BlastEffects.Get(effect);
      if (fx)
        EffectManager.SpawnEffect(fx, new EffectData
        {
          origin = position,
          scale = effectScale > 0f ? effectScale : radius
        }, true);
    }
  }

  // id -> visual mapping
  internal static class BlastEffects
  {
    /// <summary>
    /// Ids carried in ServerBlast.effect. Both sides must agree on these numbers because only the
    /// byte goes over the network.
    /// </summary>
    public const byte None = 0, Small = 1, Big = 2, Huge = 3, Punch = 4, Lightning = 5, Slam = 6, Super = 7, Knuckle = 8, Hammer = 9, RocketHarmless = 10;
    public const byte Medium = 11, Large = 12;

    /// <summary>
    /// Prefers the UkEffects asset and falls back to the V1Assets one when that reference is null.
    /// Punch, Lightning and Slam always use V1Assets.
    /// </summary>
    public static GameObject Get(byte id)
    {
      switch (id)
      {
        case Small: return UkEffects.explosion ?? V1Assets.explosionSmall;
        case Big: return UkEffects.explosionBig ?? V1Assets.explosionBig;
        case Huge: return UkEffects.explosionMalicious ?? V1Assets.explosionHuge;
        // Super, Medium and Large all share the same visual. Size differences come only from the
        // EffectData scale.
        case Super: case Medium: case Large: return UkEffects.explosionSuper ?? V1Assets.explosionHuge;
        case Knuckle: return UkEffects.explosionKnuckle ?? V1Assets.explosionBig;
        case Hammer: return UkEffects.explosionHammer ?? V1Assets.groundSlamEffect;
        case RocketHarmless: return UkEffects.explosionRocketHarmless ?? V1Assets.explosionSmall;
        case Punch: return V1Assets.punchImpact;
        case Lightning: return V1Assets.lightningImpact;
        case Slam: return V1Assets.groundSlamEffect;
      }
      return null;
    }
  }

  // owner -> server: destroy a projectile you own
  internal struct ServerDestroyProjectile : INetMessage, ISerializableObject
  {
    /// <summary>
    /// Net id of the sender. It is compared with the projectile owner's net id before anything is
    /// destroyed.
    /// </summary>
    public NetworkInstanceId requester;
    public NetworkInstanceId projectile;

    public void Serialize(NetworkWriter w) { w.Write(requester); w.Write(projectile); }
    public void Deserialize(NetworkReader r)
    {
      requester = r.ReadNetworkId();
      projectile = r.ReadNetworkId();
    }

    public void OnReceived()
    {
      if (!NetworkServer.active)
        return;
      GameObject obj = NetMessages.Find(projectile);
      if (!obj)
        return;
      ProjectileController pc = obj.GetComponent<ProjectileController>();
      // The projectile is skipped if it has no ProjectileController. It is also skipped if it has
      // an owner whose NetworkIdentity net id differs from requester, or if that owner has no
      // NetworkIdentity. A projectile without an owner passes this check.
      if (!pc || (pc.owner && pc.owner.GetComponent<NetworkIdentity>()?.netId != requester))
        return;
      UnityEngine.Object.Destroy(obj);
    }
  }

  // server applies a timed buff
  internal struct ServerTimedBuff : INetMessage, ISerializableObject
  {
    public NetworkInstanceId target;
    /// <summary>
    /// Sent as an int and cast back to BuffIndex on the server, so both sides must resolve buffs to
    /// the same indices.
    /// </summary>
    public int buffIndex;
    public float duration;

    public void Serialize(NetworkWriter w) { w.Write(target); w.Write(buffIndex); w.Write(duration); }
    public void Deserialize(NetworkReader r)
    {
      target = r.ReadNetworkId();
      buffIndex = r.ReadInt32();
      duration = r.ReadSingle();
    }

    public void OnReceived()
    {
      if (!NetworkServer.active)
        return;
      GameObject obj = NetMessages.Find(target);
      // A missing object or body silently does nothing.
      CharacterBody body = obj ? obj.GetComponent<CharacterBody>() : null;
      if (body)
        body.AddTimedBuff((BuffIndex)buffIndex, duration);
    }
  }

  // server heals a fraction of max hp
  internal struct ServerHeal : INetMessage, ISerializableObject
  {
    public NetworkInstanceId target;
    public float fraction;

    public void Serialize(NetworkWriter w) { w.Write(target); w.Write(fraction); }
    public void Deserialize(NetworkReader r)
    {
      target = r.ReadNetworkId();
      fraction = r.ReadSingle();
    }

    public void OnReceived()
    {
      if (!NetworkServer.active)
        return;
      GameObject obj = NetMessages.Find(target);
      CharacterBody body = obj ? obj.GetComponent<CharacterBody>() : null;
      // The fraction is clamped to the range 0 to 1, so 1.5 heals fully and a negative value heals
      // nothing.
      if (body && body.healthComponent)
        body.healthComponent.HealFraction(Mathf.Clamp(fraction, 0f, 1f), default);
    }
  }

  // -> owner: the owning client applies the rocket explosion's self-hit
  internal struct ClientRocketExploded : INetMessage, ISerializableObject
  {
    /// <summary>
    /// Unlike the server messages, this runs on every receiver. Only the peer that has authority
    /// over the owner's V1Motor acts on it.
    /// </summary>
    public NetworkInstanceId owner;
    public Vector3 position;
    public float radius;
    public bool harmful;

    public void Serialize(NetworkWriter w) { w.Write(owner); w.Write(position); w.Write(radius); w.Write(harmful); }
    public void Deserialize(NetworkReader r)
    {
      owner = r.ReadNetworkId(); position = r.ReadVector3(); radius = r.ReadSingle(); harmful = r.ReadBoolean();
    }

    public void OnReceived()
    {
      GameObject obj = NetMessages.Find(owner);
      V1Motor motor = obj ? obj.GetComponent<V1Motor>() : null;
      // The flag is inverted, so harmful false asks HitSelf for the harmless version of the
      // self-hit.
      if (motor && motor.hasAuthority)
        V1Explosions.HitSelf(motor, position, radius, !harmful);
    }
  }

  // -> server: relaunch a bounced coin
  internal struct ServerCoinBounce : INetMessage, ISerializableObject
  {
    /// <summary>
    /// Net id of the coin projectile. The server relaunches it from the position and velocity the
    /// client sent.
    /// </summary>
    public NetworkInstanceId coin;
    public Vector3 position;
    public Vector3 velocity;

    public void Serialize(NetworkWriter w) { w.Write(coin); w.Write(position); w.Write(velocity); }
    public void Deserialize(NetworkReader r)
    {
      coin = r.ReadNetworkId(); position = r.ReadVector3(); velocity = r.ReadVector3();
    }

    public void OnReceived()
    {
      if (!NetworkServer.active)
        return;
      GameObject obj = NetMessages.Find(coin);
      V1Ballistic ball = obj ? obj.GetComponent<V1Ballistic>() : null;
      // Objects without a V1Ballistic are ignored, so a stale or wrong id is harmless.
      if (ball)
        ball.Relaunch(position, velocity);
    }
  }

  // owner -> server: hook the held cannonballs back at a (possibly moved) crosshair
  internal struct ServerHookCannonball : INetMessage, ISerializableObject
  {
    /// <summary>
    /// Net id of the cannonball. The velocity is the new launch velocity passed straight to Hook.
    /// </summary>
    public NetworkInstanceId ball;
    public Vector3 velocity;

    public void Serialize(NetworkWriter w) { w.Write(ball); w.Write(velocity); }
    public void Deserialize(NetworkReader r)
    {
      ball = r.ReadNetworkId(); velocity = r.ReadVector3();
    }

    public void OnReceived()
    {
      if (!NetworkServer.active)
        return;
      GameObject obj = NetMessages.Find(ball);
      V1Ballistic cannonball = obj ? obj.GetComponent<V1Ballistic>() : null;
      // Only objects carrying V1Ballistic are hooked. Anything else is ignored.
      if (cannonball)
        cannonball.Hook(velocity);
    }
  }

  // owner -> server: hurt the owner by a fraction of max health
  internal struct ServerSelfDamage : INetMessage, ISerializableObject
  {
    public NetworkInstanceId target;
    public float fraction;
    public Vector3 position;

    public void Serialize(NetworkWriter w) { w.Write(target); w.Write(fraction); w.Write(position); }
    public void Deserialize(NetworkReader r)
    {
      target = r.ReadNetworkId(); fraction = r.ReadSingle(); position = r.ReadVector3();
    }

    public void OnReceived()
    {
      // Zero or negative fractions are rejected before any lookup. Later the fraction is clamped
      // to at most 1.
      if (!NetworkServer.active || fraction <= 0f)
        return;
      GameObject obj = NetMessages.Find(target);
      CharacterBody body = obj ? obj.GetComponent<CharacterBody>() : null;
      HealthComponent hc = body ? body.healthComponent : null;
      // Dead or missing targets are skipped so that a dying body takes no further hits.
      if (!hc || !hc.alive)
        return;
      // Damage is the fraction of fullCombinedHealth, so 0.3 of 200 gives 60. It has no attacker,
      // no force, no crit and zero proc coefficient, and it bypasses armor.
      hc.TakeDamage(new DamageInfo
      {
        damage = hc.fullCombinedHealth * Mathf.Clamp01(fraction),
        attacker = null, inflictor = null,
        position = position,
        force = Vector3.zero,
        crit = false,
        procCoefficient = 0f,
        damageType = DamageType.BypassArmor,
        damageColorIndex = DamageColorIndex.Default
      });
    }
  }

  // server -> owner: parry feedback
  internal struct ClientParried : INetMessage, ISerializableObject
  {
    /// <summary>
    /// Net id of the body that landed the parry. It is matched against the local authority on
    /// arrival.
    /// </summary>
    public NetworkInstanceId owner;

    public void Serialize(NetworkWriter w) { w.Write(owner); }
    public void Deserialize(NetworkReader r) { owner = r.ReadNetworkId(); }

    public void OnReceived()
    {
      GameObject obj = NetMessages.Find(owner);
      V1Motor motor = obj ? obj.GetComponent<V1Motor>() : null;
      // Only the client that controls this body runs its arm feedback. Everyone else ignores the
      // message.
      if (motor && motor.hasAuthority)
        obj.GetComponent<V1ArmController>()?.NotifyParry(true, true, true);
    }
  }

  // owner -> server: parry projectiles in a radius: the owner's own ones and,
  // unless ownOnly, enemy ones
  internal struct ServerReflectProjectiles : INetMessage, ISerializableObject
  {
    public NetworkInstanceId owner;
    public Vector3 origin;
    public Vector3 direction;
    public float radius;
    public bool ownOnly;
    // which arm hit
    public byte hitter;
    /// <summary>
    /// Values for hitter. Feedbacker punches cannonballs and counts chainsaw punches, and
    /// Knuckleblaster turns mines straight into free saws.
    /// </summary>
    public const byte Feedbacker = 0, Knuckleblaster = 1, Jackhammer = 2;

    public void Serialize(NetworkWriter w)
    {
      w.Write(owner); w.Write(origin); w.Write(direction); w.Write(radius); w.Write(ownOnly); w.Write(hitter);
    }

    public void Deserialize(NetworkReader r)
    {
      owner = r.ReadNetworkId(); origin = r.ReadVector3(); direction = r.ReadVector3(); radius = r.ReadSingle(); ownOnly = r.ReadBoolean(); hitter = r.ReadByte();
    }

    public void OnReceived()
    {
      if (!NetworkServer.active)
        return;
      GameObject ownerObj = NetMessages.Find(owner);
      CharacterBody body = ownerObj ? ownerObj.GetComponent<CharacterBody>() : null;
      if (!body)
        return;
      // Counts only reflected enemy projectiles. Handling the owner's own projectiles never adds
      // to it, so it never triggers the heal.
      int parried = 0;
      TeamIndex team = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player;
      // The code loops over a copy because the loop fires and destroys projectiles. Those calls
      // would otherwise change the tracker list while it is being read.
      List<ProjectileController> all = new List<ProjectileController>(InstanceTracker.GetInstancesList<ProjectileController>());
      foreach (ProjectileController pc in all)
      {
        if (!pc)
          continue;
        // Projectiles that belong to someone else, or the owner's own projectiles that are not
        // parryable, take the enemy path. Same-team ones are dropped there.
        if (pc.owner != ownerObj || !V1Projectiles.IsParryable(pc))
        {
          // enemy projectile -> sent back as a crit under the owner's name
          if (ownOnly || !pc.teamFilter || pc.teamFilter.teamIndex == team)
            continue;
          Vector3 offset = pc.transform.position - origin;
          // This compares squared lengths, so a radius of 5 admits offsets up to 25 without a
          // square root.
          if (offset.sqrMagnitude > radius * radius)
            continue;
          ProjectileDamage enemyDamage = pc.GetComponent<ProjectileDamage>();
          // Damage is the larger of twice the enemy's damage and four times the owner's damage.
          // For example, an enemy hit of 12 and a body damage of 15 give max(24, 60) = 60.
          FireProjectileInfo reflected = new FireProjectileInfo
          {
            projectilePrefab = ProjectileCatalog.GetProjectilePrefab(pc.catalogIndex),
            position = pc.transform.position,
            rotation = Util.QuaternionSafeLookRotation(direction),
            owner = ownerObj,
            damage = Mathf.Max(enemyDamage ? enemyDamage.damage * 2f : 0f, body.damage * 4f),
            crit = true,
            force = enemyDamage ? enemyDamage.force : 0f
          };
          // The original is destroyed before the copy is fired. If the catalog has no prefab, the
          // projectile is simply removed.
          UnityEngine.Object.Destroy(pc.gameObject);
          if (reflected.projectilePrefab)
            ProjectileManager.instance.FireProjectile(reflected);
          parried++;
          continue;
        }
        Vector3 d = pc.transform.position - origin;
        if (d.sqrMagnitude > radius * radius)
          continue;
        V1Bullet bullet = pc.GetComponent<V1Bullet>();
        if (bullet)
        {
          bullet.Parry(direction);
          continue;
        }
        V1Ballistic cannonball = pc.GetComponent<V1Ballistic>();
        // Only objects whose catalog prefab is the mod's cannonball count here. Other V1Ballistic
        // projectiles fall through to the chainsaw and refire logic below.
        if (cannonball && RoR2.ProjectileCatalog.GetProjectilePrefab(pc.catalogIndex) == V1Projectiles.cannonball)
        {
          // Other arms leave the cannonball untouched, but the continue below still keeps it from
          // being refired.
          if (hitter == Feedbacker)
          {
            ProjectileDamage cd = pc.GetComponent<ProjectileDamage>();
            // The damage boost applies only before the first punch. With body damage 12, a scale
            // of 1 and a base of 50, it becomes max(50, 120) × 2 = 240.
            if (cd && !cannonball.punched)
              cd.damage = Mathf.Max(cd.damage, body.damage * 10f * V1Config.DamageScale.Value) * 2f;
            cannonball.Punch(direction, 150f * V1Motor.Scale);
          }
          continue;
        }
        // chainsaw mine -> becomes the free saw on a knuckleblaster hit or a
        // repeat feedbacker punch; everything else is refired toward the aim
        ProjectileDamage mineDamage = pc.GetComponent<ProjectileDamage>();
        // The punches count decides the outcome. A mine with 0 punches hit by Feedbacker is
        // refired and marked with 1. A second Feedbacker hit, or any Knuckleblaster hit, turns it
        // into the free saw.
        V1ChainsawState mineState = pc.GetComponent<V1ChainsawState>();
        int mineExtra = mineState ? mineState.punches : 0;
        // The free saw replaces the mine with doubled damage, a fixed force of 200 and a speed
        // override of 105 scaled by V1Motor.Scale.
        if (mineState && (hitter == Knuckleblaster || (hitter == Feedbacker && mineExtra >= 1)))
        {
          ProjectileManager.instance.FireProjectile(new FireProjectileInfo
          {
            projectilePrefab = V1Projectiles.chainsawFree,
            position = pc.transform.position,
            rotation = Util.QuaternionSafeLookRotation(direction),
            owner = ownerObj,
            damage = (mineDamage ? mineDamage.damage : body.damage) * 2f,
            crit = mineDamage && mineDamage.crit,
            force = 200f,
            useSpeedOverride = true,
            speedOverride = 105f * V1Motor.Scale
          });
          UnityEngine.Object.Destroy(pc.gameObject);
          continue;
        }
        // The incremented punch count is recorded against the owner before the refire below.
        if (mineState && hitter == Feedbacker)
          V1ChainsawState.MarkNextPunched(ownerObj, mineExtra + 1);
        // Refired copies keep the prefab, double the damage or fall back to twice body damage, and
        // inherit crit and force. speedOverride is set but useSpeedOverride is not.
        FireProjectileInfo fpi = new FireProjectileInfo
        {
          projectilePrefab = ProjectileCatalog.GetProjectilePrefab(pc.catalogIndex),
          position = pc.transform.position,
          rotation = Util.QuaternionSafeLookRotation(direction),
          owner = ownerObj,
          damage = (mineDamage ? mineDamage.damage : body.damage) * 2f,
          crit = mineDamage && mineDamage.crit,
          force = mineDamage ? mineDamage.force : 0f,
          speedOverride = 120f * V1Motor.Scale
        };
        UnityEngine.Object.Destroy(pc.gameObject);
        if (fpi.projectilePrefab)
          ProjectileManager.instance.FireProjectile(fpi);
      }
      // A successful reflection heals the owner by a quarter of max health. The server then tells
      // clients, so the owner's arm plays its parry feedback.
      if (parried > 0 && body.healthComponent)
      {
        body.healthComponent.HealFraction(0.25f, default);
        NetMessages.Send(new ClientParried { owner = owner }, false);
      }
    }
  }

  // owner -> server: yank a non-player body toward the puller
  internal struct ServerPullBody : INetMessage, ISerializableObject
  {
    /// <summary>
    /// Net id of the body that pulls. Its transform is handed to WhiplashPulled as the pull target.
    /// </summary>
    public NetworkInstanceId puller;
    public NetworkInstanceId target;
    public float speed;

    public void Serialize(NetworkWriter w) { w.Write(puller); w.Write(target); w.Write(speed); }
    public void Deserialize(NetworkReader r)
    {
      puller = r.ReadNetworkId();
      target = r.ReadNetworkId();
      speed = r.ReadSingle();
    }

    public void OnReceived()
    {
      if (!NetworkServer.active)
        return;
      GameObject pullerObj = NetMessages.Find(puller);
      GameObject targetObj = NetMessages.Find(target);
      if (!pullerObj || !targetObj)
        return;
      // An existing WhiplashPulled component is reused, so repeated pulls restart one component
      // instead of stacking several.
      WhiplashPulled pulled = targetObj.GetComponent<WhiplashPulled>() ?? targetObj.AddComponent<WhiplashPulled>();
      pulled.Begin(pullerObj.transform, speed);
    }
  }

  // owner -> server: freeze or release the owner's rockets
  internal struct ServerFreezeRockets : INetMessage, ISerializableObject
  {
    public NetworkInstanceId owner;
    public bool frozen;

    public void Serialize(NetworkWriter w) { w.Write(owner); w.Write(frozen); }
    public void Deserialize(NetworkReader r) { owner = r.ReadNetworkId(); frozen = r.ReadBoolean(); }

    public void OnReceived()
    {
      if (!NetworkServer.active)
        return;
      GameObject ownerObj = NetMessages.Find(owner);
      if (!ownerObj)
        return;
      // Frozen true freezes and false releases. The whole owner object is passed, so all of its
      // rockets are handled by V1Rocket.
      V1Rocket.SetFrozen(ownerObj, frozen);
    }
  }

  // weapon change -> server -> clients: the relayed copy is forwarded to the
  // body's controller
  internal struct SyncWeaponVisual : INetMessage, ISerializableObject
  {
    public NetworkInstanceId body;
    public int weaponIndex;
    /// <summary>
    /// False on the client-to-server hop and true on the server-to-clients hop. It stops the server
    /// from relaying forever.
    /// </summary>
    public bool relayed;

    public void Serialize(NetworkWriter w) { w.Write(body); w.Write(weaponIndex); w.Write(relayed); }
    public void Deserialize(NetworkReader r) { body = r.ReadNetworkId(); weaponIndex = r.ReadInt32(); relayed = r.ReadBoolean(); }

    public void OnReceived()
    {
      if (!relayed)
      {
        // A non-server peer that gets an unrelayed copy drops it. On a host, NetMessages.Send runs
        // this branch locally.
        if (NetworkServer.active)
          new SyncWeaponVisual { body = body, weaponIndex = weaponIndex, relayed = true }.Send(NetworkDestination.Clients);
        return;
      }
      GameObject obj = NetMessages.Find(body);
      V1WeaponController wc = obj ? obj.GetComponent<V1WeaponController>() : null;
      // Unlike the hook and move messages, this has no authority check. Every client with the
      // body's V1WeaponController is updated, the original sender included.
      if (wc)
        wc.OnRemoteWeaponChanged(weaponIndex);
    }
  }

  // hook state -> clients: forwarded to the body's visual
  internal struct SyncHookVisual : INetMessage, ISerializableObject
  {
    public NetworkInstanceId body;
    /// <summary>
    /// Byte state passed as-is to WhiplashVisual.SetRemoteState, together with the hook point.
    /// </summary>
    public byte state;
    public Vector3 point;
    public bool relayed;

    public void Serialize(NetworkWriter w) { w.Write(body); w.Write(state); w.Write(point); w.Write(relayed); }
    public void Deserialize(NetworkReader r) { body = r.ReadNetworkId(); state = r.ReadByte(); point = r.ReadVector3(); relayed = r.ReadBoolean(); }

    public void OnReceived()
    {
      if (!relayed)
      {
        if (NetworkServer.active)
          new SyncHookVisual { body = body, state = state, point = point, relayed = true }.Send(NetworkDestination.Clients);
        return;
      }
      GameObject obj = NetMessages.Find(body);
      WhiplashVisual visual = obj ? obj.GetComponent<WhiplashVisual>() : null;
      // The local authority draws its own hook, so only remote copies take the relayed state.
      if (visual && !visual.isLocalAuthority)
        visual.SetRemoteState(state, point);
    }
  }

  // movement states -> remote clients
  internal struct SyncMoveState : INetMessage, ISerializableObject
  {
    public NetworkInstanceId body;
    /// <summary>
    /// Bit flags cast back to V1Motor.MoveFlags on arrival, so a byte limits this to eight flags.
    /// </summary>
    public byte flags;
    public bool relayed;

    public void Serialize(NetworkWriter w) { w.Write(body); w.Write(flags); w.Write(relayed); }
    public void Deserialize(NetworkReader r) { body = r.ReadNetworkId(); flags = r.ReadByte(); relayed = r.ReadBoolean(); }

    public void OnReceived()
    {
      if (!relayed)
      {
        if (NetworkServer.active)
          new SyncMoveState { body = body, flags = flags, relayed = true }.Send(NetworkDestination.Clients);
        return;
      }
      GameObject obj = NetMessages.Find(body);
      V1Motor motor = obj ? obj.GetComponent<V1Motor>() : null;
      // The owning client keeps its own movement state. Only remote copies of the body have
      // remoteFlags overwritten.
      if (motor && !motor.hasAuthority)
        motor.remoteFlags = (V1Motor.MoveFlags)flags;
    }
  }


  // -> server: confirm a melee parry, then notify the attacker
  internal struct ServerMeleeParry : INetMessage, ISerializableObject
  {
    public NetworkInstanceId attacker;
    public NetworkInstanceId victim;

    public void Serialize(NetworkWriter w)
    {
      w.Write(attacker);
      w.Write(victim);
    }

    public void Deserialize(NetworkReader r)
    {
      attacker = r.ReadNetworkId();
      victim = r.ReadNetworkId();
    }

    public void OnReceived()
    {
      if (!NetworkServer.active)
        return;
      // Missing objects or bodies become null instead of throwing, and TryParry decides what to do
      // with them.
      CharacterBody att = NetMessages.Find(attacker)?.GetComponent<CharacterBody>();
      CharacterBody vic = NetMessages.Find(victim)?.GetComponent<CharacterBody>();
      // Feedback is sent only when MeleeParry.TryParry returns true.
      if (!Arms.MeleeParry.TryParry(att, vic))
        return;
      // The feedback goes to clients and names the attacker, so the attacker's own client shows
      // the parry.
      NetMessages.Send(new ClientParried { owner = attacker }, false);
    }
  }
}
