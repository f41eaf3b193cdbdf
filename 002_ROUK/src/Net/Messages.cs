/*
 * Network messages for a custom survivor: parries, slam launches, pulls, rocket freezing, visual
 * and movement sync, zapper and magnet effects, and loadout data. Each struct writes its fields in
 * one fixed order, and Deserialize must read them back in that same order and with the same types.
 * Client-to-host messages return unless NetworkServer.active, turn network ids into objects
 * through NetMessages.Find, and act on host-side objects. Relay messages reach the host with
 * relayed false, and the host resends them to all clients with relayed true.
 * ServerReflectProjectiles shares a static flag with the ProjectileManager hook that InitHooks
 * installs, so straight flight only works once that hook is in place.
 */
namespace ROUK.Net
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using KinematicCharacterController;
    using ROUK.Arms;
    using ROUK.Common;
    using ROUK.Enemies;
    using ROUK.Hook;
    using ROUK.Movement;
    using ROUK.Projectiles;
    using ROUK.Weapons;
    using R2API.Networking;
    using R2API.Networking.Interfaces;
    using RoR2;
    using RoR2.Projectile;
    using UnityEngine;
    using UnityEngine.Networking;

    /// <summary>
    /// Client→host: a client parried. The host re-fires the sender's own parryable projectiles
    /// near the parry point and deflects enemy projectiles there back as the sender's.
    /// </summary>
    internal struct ServerReflectProjectiles : INetMessage
    {
        /// <summary>
        /// Network id of the parrying body; projectiles whose owner is this object take the
        /// own-projectile branch.
        /// </summary>
        public NetworkInstanceId owner;
        public Vector3 origin;
        public Vector3 direction;
        public float radius;
        public bool ownOnly;
        /// <summary>
        /// Which arm parried, one of the constants below; it picks how cannonballs, chainsaws and
        /// spears react.
        /// </summary>
        public byte hitter;
        public const byte Feedbacker = 0, Knuckleblaster = 1, Jackhammer = 2;
        /// <summary>
        /// True only while FireParried is inside its FireProjectile call, so the
        /// InitializeProjectile hook can tell which spawns should fly straight; it is static and
        /// shared by every message.
        /// </summary>
        static bool firingStraight;

        // Diagnostics — reports each projectile that was fired on the straight path.
        internal static Action<string> debugStraight;

        /// <summary>
        /// Field order here must match Deserialize exactly.
        /// </summary>
        public void Serialize(NetworkWriter w) { w.Write(owner); w.Write(origin); w.Write(direction); w.Write(radius); w.Write(ownOnly); w.Write(hitter); }
        public void Deserialize(NetworkReader r)
        {
            owner = r.ReadNetworkId();
            origin = r.ReadVector3();
            direction = r.ReadVector3();
            radius = r.ReadSingle();
            ownOnly = r.ReadBoolean();
            hitter = r.ReadByte();
        }

        public void OnReceived()
        {
            // Only the host runs projectile changes; a client that gets this message ignores it.
            if (!NetworkServer.active)
                return;
            var ownerObj = NetMessages.Find(owner);
            var body = ownerObj ? ownerObj.GetComponent<CharacterBody>() : null;
            if (!body)
                return;

            // Counts deflected enemy projectiles and deflectable spears only; refiring the
            // sender's own projectiles never adds to it, so those alone give no heal and no
            // ClientParried.
            int parried = 0;
            // A body without a team component is treated as Player team for the enemy test below.
            var mine = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player;
            // The delayed hitstop path is used only for an authoritative Feedbacker parry that may
            // touch enemy projectiles, and only when HitStop.WouldStop is true.
            var hs = Common.HitStop.WouldStop && body.hasEffectiveAuthority && hitter == Feedbacker && !ownOnly;
            // Iterates over a copy, because firing new projectiles inside the loop may add to the
            // tracker's list.
            var instances = new List<ProjectileController>(InstanceTracker.GetInstancesList<ProjectileController>());
            foreach (var p in instances)
            {
                // Every path through this branch ends in continue, so the sender's own projectiles
                // never reach the enemy-deflection code below.
                if (p && p.owner == ownerObj && V1Projectiles.IsParryable(p))
                {
                    // Compares squared distances so no square root is taken; a Knuckleblaster only
                    // affects own projectiles that carry V1ChainsawState.
                    if ((p.transform.position - origin).sqrMagnitude > radius * radius
                        || (hitter == Knuckleblaster && !p.GetComponent<V1ChainsawState>()))
                        continue;
                    var bullet = p.GetComponent<V1Bullet>();
                    if (bullet)
                    {
                        // Bullets handle their own redirection and are never destroyed or refired
                        // here.
                        bullet.Parry(direction);
                        continue;
                    }
                    var ball = p.GetComponent<V1Ballistic>();
                    // Only the cannonball prefab is punched; other V1Ballistic projectiles fall
                    // through to the generic refire.
                    if (ball && RoR2.ProjectileCatalog.GetProjectilePrefab(p.catalogIndex) == V1Projectiles.cannonball)
                    {
                        // A cannonball hit by another arm is left alone, but the continue below
                        // still skips the refire for it.
                        if (hitter == Feedbacker)
                        {
                            var b = p.GetComponent<ProjectileDamage>();
                            if (b && !ball.punched)
                                b.damage = ball.hasBounced ? b.damage * 1.4f : Mathf.Max(b.damage, body.damage * 10f * V1Config.DamageScale.Value) * 2f;
                            // Copied into locals for the closure; both are tested with Unity's
                            // null check later, since either may be destroyed before the hitstop
                            // ends.
                            var landing = ball;
                            var puncher = body;
                            if (hs)
                            {
                                // Punch once the hitstop ends, toward where the puncher aims then.
                                HitStop.TrueStop(0.25f);
                                HitStop.AfterStop(() =>
                                {
                                    if (landing && puncher)
                                        landing.Punch(ParryLookDirection(puncher, landing.transform.position), 150f * V1Motor.Scale);
                                });
                            }
                            else
                            {
                                // Without hitstop the ball is punched right away along the
                                // direction the client sent.
                                ball.Punch(direction, 150f * V1Motor.Scale);
                            }
                        }
                        continue;
                    }
                    var damage = p.GetComponent<ProjectileDamage>();
                    var chainsaw = p.GetComponent<V1ChainsawState>();
                    // Feedbacker and Jackhammer relaunch the existing chainsaw instead of
                    // destroying and refiring it.
                    if (chainsaw && hitter != Knuckleblaster)
                    {
                        // Feedbacker relaunches from just ahead of the aim origin, others from where it is.
                        Vector3 at = hitter == Feedbacker ? body.aimOrigin + direction.normalized * V1Motor.Scale : p.transform.position;
                        // The last argument is true only for Feedbacker.
                        chainsaw.Relaunch(at, direction, hitter == Feedbacker);
                        continue;
                    }
                    // A chainsaw re-launches with the same per-hit multiplier it started
                    // with, else every parry ratchets it beyond the cap.
                    float refire = (damage ? damage.damage : body.damage) * (chainsaw ? 1f : 2f);
                    // Only a Knuckleblaster can get here with a chainsaw, because the relaunch
                    // branch above catches the other arms.
                    if (chainsaw && hitter == Knuckleblaster)
                    {
                        // Knuckleblaster on a chainsaw: send it off free-rolling.
                        ProjectileManager.instance.FireProjectile(new FireProjectileInfo
                        {
                            projectilePrefab = V1Projectiles.chainsawFree,
                            position = p.transform.position,
                            rotation = Util.QuaternionSafeLookRotation(direction),
                            owner = ownerObj,
                            damage = refire,
                            crit = damage && damage.crit,
                            force = 200f,
                            useSpeedOverride = true,
                            speedOverride = 105f * V1Motor.Scale,
                        });
                        // The original is removed after its free-rolling replacement is fired.
                        UnityEngine.Object.Destroy(p.gameObject);
                        continue;
                    }
                    // Any other own parryable projectile is refired as the same catalog prefab
                    // with refire damage, keeping its crit and force.
                    var info = new FireProjectileInfo
                    {
                        projectilePrefab = RoR2.ProjectileCatalog.GetProjectilePrefab(p.catalogIndex),
                        position = p.transform.position,
                        rotation = Util.QuaternionSafeLookRotation(direction),
                        owner = ownerObj,
                        damage = refire,
                        crit = damage && damage.crit,
                        force = damage ? damage.force : 0f,
                        speedOverride = 120f * V1Motor.Scale,
                    };
                    // If the catalog returns no prefab, the projectile is removed and nothing
                    // replaces it.
                    UnityEngine.Object.Destroy(p.gameObject);
                    if (info.projectilePrefab)
                        ProjectileManager.instance.FireProjectile(info);
                    continue;
                }

                // Enemy branch: skipped for own-only parries, destroyed entries, projectiles with
                // no team filter and same-team projectiles.
                if (ownOnly || !p || p.teamFilter == null || p.teamFilter.teamIndex == mine)
                    continue;
                if ((p.transform.position - origin).sqrMagnitude > radius * radius)
                    continue;

                // Spears handle their own punch and are never refired through the catalog.
                var spear = p.GetComponent<UkMassSpear>();
                if (spear)
                {
                    // Only a deflectable spear counts as a parry.
                    bool deflecting = spear.canDeflect;
                    // A spear stuck in a target is still punched, but only a deflectable one
                    // counts toward parried.
                    if (deflecting || spear.stuckInTarget)
                    {
                        spear.SetPuncher(ownerObj);
                        // The flag passed in is true only for a Knuckleblaster.
                        spear.Punched(hitter == Knuckleblaster);
                        if (deflecting)
                            parried++;
                    }
                    continue;
                }

                var damages = p.GetComponent<ProjectileDamage>();
                // Deflected shots always crit and deal max(2 × their damage, 8 × body damage ×
                // scale). Example: enemy shot 30, body 12, scale 1 gives max(60, 96) = 96.
                var firedInfo = new FireProjectileInfo
                {
                    projectilePrefab = RoR2.ProjectileCatalog.GetProjectilePrefab(p.catalogIndex),
                    position = p.transform.position,
                    rotation = Util.QuaternionSafeLookRotation(direction),
                    owner = ownerObj,
                    damage = Mathf.Max(damages ? damages.damage * 2f : 0f, body.damage * 8f * V1Config.DamageScale.Value),
                    crit = true,
                    force = damages ? damages.force : 0f,
                };
                var copyBody = p.GetComponent<Rigidbody>();
                var copySimple = p.GetComponent<ProjectileSimple>();
                // Speed comes from the rigidbody when it is moving faster than 0.1 units per
                // second, else from ProjectileSimple's desired forward speed, else 0; a nonzero
                // speed is doubled. Example: velocity 40 gives a speed override of 80.
                float copySpeed = copyBody && copyBody.velocity.sqrMagnitude > 0.01f ? copyBody.velocity.magnitude
                    : copySimple ? copySimple.desiredForwardSpeed : 0f;
                if (copySpeed > 0f)
                {
                    firedInfo.useSpeedOverride = true;
                    firedInfo.speedOverride = copySpeed * 2f;
                }
                // A prefab name containing this text marks the refire for straight flight through
                // FireParried.
                bool straight = p.name.Contains("Denial");
                // Counted now, so the heal and ClientParried happen even if the delayed fire later
                // finds the original gone.
                parried++;
                // Hitstop: keep the projectile where it is during the stop; destroy it
                // afterwards and fire from where it stands.
                if (hs)
                {
                    HitStop.TrueStop(0.25f);
                    var original = p.gameObject;
                    var parrier = body;
                    // After the stop the shot leaves from wherever the original now stands, aimed
                    // by ParryLookDirection rather than the direction the client sent.
                    HitStop.AfterStop(() =>
                    {
                        if (!original || !parrier)
                            return;
                        // Works on a copy, so each run of the callback starts from the captured
                        // info.
                        var info = firedInfo;
                        info.position = original.transform.position;
                        info.rotation = Util.QuaternionSafeLookRotation(ParryLookDirection(parrier, info.position));
                        UnityEngine.Object.Destroy(original);
                        if (info.projectilePrefab)
                            FireParried(info, straight);
                    });
                }
                else
                {
                    UnityEngine.Object.Destroy(p.gameObject);
                    if (firedInfo.projectilePrefab)
                        FireParried(firedInfo, straight);
                }
            }

            // Heals 30% of max health and notifies the sender once per message, however many
            // projectiles were parried.
            if (parried > 0 && body.healthComponent)
            {
                body.healthComponent.HealFraction(0.30f, default);
                NetMessages.Send(new ClientParried { owner = owner }, false);
            }
        }

        // Fires a parried projectile, flagging it for the straight-flight hook when asked.
        static void FireParried(FireProjectileInfo info, bool straight)
        {
            // The finally block clears the flag even if FireProjectile throws, so a later
            // unrelated spawn is never made straight.
            firingStraight = straight;
            try
            {
                ProjectileManager.instance.FireProjectile(info);
            }
            finally
            {
                firingStraight = false;
            }
        }

        /// <summary>
        /// Each call adds one more handler to ProjectileManager.InitializeProjectile.
        /// </summary>
        internal static void InitHooks()
        {
            On.RoR2.Projectile.ProjectileManager.InitializeProjectile += (orig, controller, info) =>
            {
                // orig runs first, so the projectile is fully initialized before its gravity is
                // removed.
                orig(controller, info);
                // Returns for every projectile except one fired through FireParried with straight
                // set.
                if (!firingStraight || !controller)
                    return;
                var body = controller.GetComponent<Rigidbody>();
                if (body)
                    body.useGravity = false;
                // The true argument also finds anti-gravity components on inactive children.
                foreach (var anti in controller.GetComponentsInChildren<AntiGravityForce>(true))
                    UnityEngine.Object.Destroy(anti);
                debugStraight?.Invoke(controller.name);
            };
        }

        // Direction from a point toward what the body aims at: the nearest enemy hurtbox
        // on its aim ray, else a point far along that ray.
        internal static Vector3 ParryLookDirection(CharacterBody body, Vector3 from)
        {
            // Without an input bank, the body's core position and transform forward stand in for
            // the aim ray.
            var input = body.inputBank;
            var aimOrigin = input ? input.aimOrigin : body.corePosition;
            var forward = input ? input.aimDirection : body.transform.forward;
            // When no enemy is hit, the target is the point 1000 units along the aim ray.
            Vector3 point = aimOrigin + forward * 1000f;
            float best = float.MaxValue;
            var team = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player;
            // RaycastAll returns hits in no set order, so the nearest hit is tracked by hand with
            // best.
            foreach (var hit in Physics.RaycastAll(aimOrigin, forward, 1000f,
                         LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore))
            {
                var hurtBox = hit.collider.GetComponent<HurtBox>();
                // Skips colliders without a live health component, the body's own hurtboxes,
                // same-team hurtboxes and hits no nearer than the current best.
                if (!hurtBox || !hurtBox.healthComponent || hurtBox.healthComponent == body.healthComponent
                    || hurtBox.teamIndex == team || hit.distance >= best)
                    continue;
                best = hit.distance;
                point = hit.point;
            }
            var toTarget = point - from;
            // When from is within 0.01 units of the target, normalizing would be unstable, so the
            // aim direction is returned instead.
            return toTarget.sqrMagnitude > 1e-4f ? toTarget.normalized : forward;
        }
    }

    /// <summary>
    /// Client→host: a slam landed — the host launches the light enemies near the slam point
    /// upward, forcing them off the ground.
    /// </summary>
    internal struct ServerSlamLaunch : INetMessage
    {
        /// <summary>
        /// The slamming body; it and its team are never launched.
        /// </summary>
        public NetworkInstanceId attacker;
        public Vector3 position;
        public float radius;
        public float upSpeed;

        // Diagnostics — reports what happened to each enemy in reach.
        internal static Action<string> debugLaunch;

        /// <summary>
        /// Field order must match Deserialize.
        /// </summary>
        public void Serialize(NetworkWriter w) { w.Write(attacker); w.Write(position); w.Write(radius); w.Write(upSpeed); }
        public void Deserialize(NetworkReader r)
        {
            attacker = r.ReadNetworkId();
            position = r.ReadVector3();
            radius = r.ReadSingle();
            upSpeed = r.ReadSingle();
        }

        public void OnReceived()
        {
            // Only the host moves enemies; clients ignore the message.
            if (!NetworkServer.active)
                return;
            var attackerObj = NetMessages.Find(attacker);
            var attackerBody = attackerObj ? attackerObj.GetComponent<CharacterBody>() : null;
            if (!attackerBody)
                return;
            var mine = attackerBody.teamComponent ? attackerBody.teamComponent.teamIndex : TeamIndex.Player;
            // An enemy with several hurtboxes in reach is handled once, through its
            // HealthComponent.
            var done = new HashSet<HealthComponent>();
            var hits = Physics.OverlapSphere(position, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore);
            foreach (var c in hits)
            {
                var hurtBox = c.GetComponent<HurtBox>();
                var health = hurtBox ? hurtBox.healthComponent : null;
                // done.Add runs before the attacker and team tests, so each health component is
                // recorded the first time it is seen.
                if (!health || !health.alive || !done.Add(health) || health.body == attackerBody || hurtBox.teamIndex == mine)
                    continue;
                var target = health.body;
                if (!WhiplashState.IsLight(target))
                {
                    debugLaunch?.Invoke($"{target.name} stays (heavy)");
                    continue;
                }
                if (target.characterMotor)
                {
                    // Ungrounding for 0.1 s keeps the motor from snapping the target straight back
                    // to the ground.
                    target.characterMotor.Motor.ForceUnground(0.1f);   // no snap back down
                    var vel = target.characterMotor.velocity;
                    // Horizontal speed is cut to a quarter and the vertical speed is replaced.
                    // Example: velocity (8, −2, 4) with upSpeed 20 becomes (2, 20, 1).
                    target.characterMotor.velocity = new Vector3(vel.x * 0.25f, upSpeed, vel.z * 0.25f);
                }
                else if (target.rigidbody && !target.rigidbody.isKinematic)
                {
                    // A rigidbody keeps its horizontal velocity; only the vertical part is
                    // replaced.
                    target.rigidbody.velocity = new Vector3(target.rigidbody.velocity.x, upSpeed, target.rigidbody.velocity.z);
                }
                else
                {
                    // Kinematic targets and targets with neither a motor nor a rigidbody are
                    // reported and left in place.
                    debugLaunch?.Invoke($"{target.name} can't move");
                    continue;
                }
                debugLaunch?.Invoke($"{target.name} launched {upSpeed:F0}");
            }
        }
    }

    /// <summary>Client→host: start pulling the target toward the puller.</summary>
    internal struct ServerPullBody : INetMessage
    {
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

        /// <summary>
        /// Both ids must resolve on the host; otherwise nothing happens.
        /// </summary>
        public void OnReceived()
        {
            if (!NetworkServer.active)
                return;
            var pullerObj = NetMessages.Find(puller);
            var targetObj = NetMessages.Find(target);
            if (!pullerObj || !targetObj)
                return;
            // Reuses the target's WhiplashPulled or adds one, then starts the pull toward the
            // puller's transform at the given speed.
            var pulled = targetObj.GetComponent<WhiplashPulled>() ?? targetObj.AddComponent<WhiplashPulled>();
            pulled.Begin(pullerObj.transform, speed);
        }
    }

    /// <summary>Client→host: a magnetized rocket was grabbed or released — freeze/unfreeze it.</summary>
    internal struct ServerFreezeRockets : INetMessage
    {
        public NetworkInstanceId owner;
        public bool frozen;

        public void Serialize(NetworkWriter w) { w.Write(owner); w.Write(frozen); }
        public void Deserialize(NetworkReader r)
        {
            owner = r.ReadNetworkId();
            frozen = r.ReadBoolean();
        }

        public void OnReceived()
        {
            if (!NetworkServer.active)
                return;
            var bodyObj = NetMessages.Find(owner);
            if (!bodyObj)
                return;
            // The frozen flag is passed through unchanged for every rocket tied to that body.
            V1Rocket.SetFrozen(bodyObj, frozen);
        }
    }

    /// <summary>Client→host, relayed by the host to all clients: weapon visual sync.</summary>
    internal struct SyncWeaponVisual : INetMessage
    {
        public NetworkInstanceId body;
        public int weaponIndex;
        public bool relayed;

        public void Serialize(NetworkWriter w) { w.Write(body); w.Write(weaponIndex); w.Write(relayed); }
        public void Deserialize(NetworkReader r)
        {
            body = r.ReadNetworkId();
            weaponIndex = r.ReadInt32();
            relayed = r.ReadBoolean();
        }

        /// <summary>
        /// Runs twice: first on the host with relayed false, then on each client with relayed true.
        /// </summary>
        public void OnReceived()
        {
            if (!relayed)
            {
                // Client → host.
                if (!NetworkServer.active)
                    return;
                // Resends the same values with relayed set, so clients take the apply path and
                // never resend.
                new SyncWeaponVisual { body = body, weaponIndex = weaponIndex, relayed = true }
                    .Send(NetworkDestination.Clients);
                return;
            }
            // Relay — every client applies the visual.
            var obj = NetMessages.Find(body);
            var controller = obj ? obj.GetComponent<V1WeaponController>() : null;
            if (controller)
                controller.OnRemoteWeaponChanged(weaponIndex);
        }
    }

    /// <summary>Relayed: the hook's state and its point.</summary>
    internal struct SyncHookVisual : INetMessage
    {
        public NetworkInstanceId body;
        public byte state;
        public Vector3 point;
        public bool relayed;

        public void Serialize(NetworkWriter w) { w.Write(body); w.Write(state); w.Write(point); w.Write(relayed); }
        public void Deserialize(NetworkReader r)
        {
            body = r.ReadNetworkId();
            state = r.ReadByte();
            point = r.ReadVector3();
            relayed = r.ReadBoolean();
        }

        public void OnReceived()
        {
            if (!relayed)
            {
                // Client → host.
                if (!NetworkServer.active)
                    return;
                new SyncHookVisual { body = body, state = state, point = point, relayed = true }
                    .Send(NetworkDestination.Clients);
                return;
            }
            // Relay — every client applies it to its model of that body.
            var obj = NetMessages.Find(body);
            var visual = obj ? obj.GetComponent<WhiplashVisual>() : null;
            // The client with local authority draws its own hook and ignores the relay.
            if (visual && !visual.isLocalAuthority)
                visual.SetRemoteState(state, point);
        }
    }

    /// <summary>Relayed: a body's movement state flags, applied on clients without authority over it.</summary>
    internal struct SyncMoveState : INetMessage
    {
        public NetworkInstanceId body;
        public byte flags;
        public bool relayed;

        public void Serialize(NetworkWriter w) { w.Write(body); w.Write(flags); w.Write(relayed); }
        public void Deserialize(NetworkReader r)
        {
            body = r.ReadNetworkId();
            flags = r.ReadByte();
            relayed = r.ReadBoolean();
        }

        public void OnReceived()
        {
            if (!relayed)
            {
                // Client -> host.
                if (!NetworkServer.active)
                    return;
                new SyncMoveState { body = body, flags = flags, relayed = true }.Send(NetworkDestination.Clients);
                return;
            }
            // Relay - every client applies it to its model of that body.
            var obj = NetMessages.Find(body);
            var motor = obj ? obj.GetComponent<V1Motor>() : null;
            // The byte is cast back to MoveFlags; only motors without authority take the remote
            // flags.
            if (motor && !motor.hasAuthority)
                motor.remoteFlags = (V1Motor.MoveFlags)flags;
        }
    }

    /// <summary>
    /// Client → host: a client's melee hit a victim — the host tries the melee parry on it.
    /// </summary>
    internal struct ServerMeleeParry : INetMessage
    {
        public NetworkInstanceId attacker;
        public NetworkInstanceId victim;

        public void Serialize(NetworkWriter w) { w.Write(attacker); w.Write(victim); }
        public void Deserialize(NetworkReader r)
        {
            attacker = r.ReadNetworkId();
            victim = r.ReadNetworkId();
        }

        public void OnReceived()
        {
            if (!NetworkServer.active)
                return;
            var attackerBody = NetMessages.Find(attacker)?.GetComponent<CharacterBody>();
            var victimBody = NetMessages.Find(victim)?.GetComponent<CharacterBody>();
            // On success the host tells the attacker's client so that client can grant its
            // rewards.
            if (MeleeParry.TryParry(attackerBody, victimBody))
            {
                // The parry rewards go to the attacker.
                NetMessages.Send(new ClientParried { owner = attacker }, false);
            }
        }
    }

    /// <summary>Host→client: you parried — parry rewards.</summary>
    internal struct ClientParried : INetMessage
    {
        public NetworkInstanceId owner;
        public void Serialize(NetworkWriter w) { w.Write(owner); }
        public void Deserialize(NetworkReader r) { owner = r.ReadNetworkId(); }
        /// <summary>
        /// Every client receives this, but only the one whose motor has authority over the body
        /// notifies its arm controller.
        /// </summary>
        public void OnReceived()
        {
            var body = NetMessages.Find(owner);
            var motor = body ? body.GetComponent<V1Motor>() : null;
            if (motor && motor.hasAuthority)
                body.GetComponent<V1ArmController>()?.NotifyParry(true, true, true);
        }
    }

    /// <summary>Host→client: the magnet's timer and load, for its ghost effects.</summary>
    internal struct ClientMagnetState : INetMessage
    {
        public NetworkInstanceId magnet;
        public float timer;
        public float load;
        public void Serialize(NetworkWriter w) { w.Write(magnet); w.Write(timer); w.Write(load); }
        public void Deserialize(NetworkReader r) { magnet = r.ReadNetworkId(); timer = r.ReadSingle(); load = r.ReadSingle(); }
        public void OnReceived()
        {
            // Only affects a magnet whose projectile has a ghost carrying MagnetGhostFx.
            var projectile = NetMessages.Find(magnet)?.GetComponent<ProjectileController>();
            var fx = projectile && projectile.ghost ? projectile.ghost.GetComponent<MagnetGhostFx>() : null;
            if (fx)
                fx.SetState(timer, load);
        }
    }

    /// <summary>Host→client: zapper state — attached, boosted, zapped or broke.</summary>
    internal struct ClientZapperState : INetMessage
    {
        public const byte Attached = 1, Boosted = 2, Zapped = 3, Broke = 4;
        public NetworkInstanceId zapper;
        public NetworkInstanceId owner;
        public byte state;
        public float charge;
        public float breakTimer;
        public Vector3 position;
        public void Serialize(NetworkWriter w) { w.Write(zapper); w.Write(owner); w.Write(state); w.Write(charge); w.Write(breakTimer); w.Write(position); }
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
            var body = NetMessages.Find(owner)?.GetComponent<V1WeaponController>();
            // Read before the update below, so the end effect knows whether the zapper was
            // attached.
            bool attached = body && body.zapperAttached;   // what we knew before this message
            if (body)
            {
                body.zapperAttached = state == Attached || state == Boosted;
                // Attached takes the sent charge, Boosted adds 0.5 to the local value and every
                // other state resets it to 0. Example: local 1.0 with Boosted becomes 1.5.
                body.zapperCharge = state == Attached ? charge : state == Boosted ? body.zapperCharge + 0.5f : 0f;
                // Only the authoritative client empties its zapper charge pool.
                if (state == Zapped && body.hasAuthority)
                    body.charges.Empty(WeaponCharges.Pool.Zapper);
            }
            var projectile = NetMessages.Find(zapper)?.GetComponent<ProjectileController>();
            var fx = projectile && projectile.ghost ? projectile.ghost.GetComponent<ZapperGhostFx>() : null;
            // End states play at the sent position whether or not a ghost is present; other states
            // update the ghost only.
            if (state == Zapped || state == Broke)
                ZapperGhostFx.PlayEnd(state, position, attached);
            else if (fx)
                fx.SetState(state, charge, breakTimer, position);
        }
    }

    /// <summary>Host→client: arsenal mask, alternates, orders and the player's loadout prefs.</summary>
    internal struct ClientArsenal : INetMessage
    {
        public NetworkInstanceId master;
        public ulong mask;
        public int alternates;
        public int orders;
        public int unequipped;
        public bool prefs;
        public bool progression;
        /// <summary>
        /// Field order must match Deserialize; the mask is 64 bits wide.
        /// </summary>
        public void Serialize(NetworkWriter w) { w.Write(master); w.Write(mask); w.Write(alternates); w.Write(orders); w.Write(unequipped); w.Write(prefs); w.Write(progression); }
        public void Deserialize(NetworkReader r)
        {
            master = r.ReadNetworkId();
            mask = r.ReadUInt64();
            alternates = r.ReadInt32();
            orders = r.ReadInt32();
            unequipped = r.ReadInt32();
            prefs = r.ReadBoolean();
            progression = r.ReadBoolean();
        }
        public void OnReceived()
        {
            // Every client passes the values straight to V1Arsenal with the master id.
            V1Arsenal.Received(master, mask, alternates, orders, unequipped, prefs, progression);
        }
    }

    /// <summary>Client→host: the player's loadout prefs changed.</summary>
    internal struct ServerLoadoutPrefs : INetMessage
    {
        public NetworkInstanceId body;
        public int alternates;
        public int orders;
        public int unequipped;
        public bool progression;
        public void Serialize(NetworkWriter w) { w.Write(body); w.Write(alternates); w.Write(orders); w.Write(unequipped); w.Write(progression); }
        public void Deserialize(NetworkReader r)
        {
            body = r.ReadNetworkId();
            alternates = r.ReadInt32();
            orders = r.ReadInt32();
            unequipped = r.ReadInt32();
            progression = r.ReadBoolean();
        }
        public void OnReceived()
        {
            // Only the host stores loadout prefs; a client ignores the message.
            if (!NetworkServer.active)
                return;
            var characterBody = NetMessages.Find(body)?.GetComponent<CharacterBody>();
            // Prefs are applied to the body's master, and nothing happens when the id does not
            // resolve to a CharacterBody.
            if (characterBody)
                V1Arsenal.ApplyPrefs(characterBody.master, alternates, orders, unequipped, progression);
        }
    }
}
