/*
 * Moves a projectile on the server with its own velocity each physics step. On the first step it
 * takes over from ProjectileSimple and the Rigidbody. After that it adds optional gravity and
 * horizontal homing, sweeps a sphere along the step and passes the nearest valid contact to
 * OnContact. OnContact explodes, soaks or spills, sticks to the collider, or lands or ricochets,
 * depending on the impact mode. A cannonball sends enemy contacts to HitEnemy instead, which deals
 * speed-based damage and then bounces or breaks. Relaunch, Punch, HoldAt and Hook let other code
 * take over its motion; HoldAt freezes the simulation until Release.
 */
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Projectiles {
    [RequireComponent(typeof(ProjectileController))]
    public class V1Ballistic : MonoBehaviour {
        /// <summary>
        /// Chooses the branch in OnContact; Land is handled by the default branch, which ricochets
        /// off steep surfaces and comes to rest on floors.
        /// </summary>
        public enum Impact { Land, Explode, Stick, Douse }

        public Impact impact;
        public bool gravity = true;
        public bool hitCharacters = true;
        public float radius = 0.2f;
        public float explosionRadius = 8f;
        public byte explosionEffect = Net.BlastEffects.Big;
        public bool cannonball;
        /// <summary>
        /// Counts the kills a cannonball can take: the first kill drops it to 1 and bounces, the
        /// second breaks it. Bounce raises it to 99, so kills after a bounce never break it through
        /// this counter.
        /// </summary>
        private int durability = 2;
        private int bounces;
        /// <summary>
        /// Once one bounce has happened, the next call to Bounce breaks the cannonball instead.
        /// </summary>
        private const int MaxBounces = 1;
        /// <summary>
        /// The cannonball sweep skips enemies in this set, so an enemy it has just hit can't stop
        /// it again on the next step; Release empties it.
        /// </summary>
        private readonly HashSet<HealthComponent> hitEnemies = new HashSet<HealthComponent>();
        public bool hasBounced { get { return bounces > 0; } }
        public bool homesHorizontally;

        /// <summary>
        /// Only steers the x and z velocity toward the target; the vertical part is left to
        /// gravity. Each target component is the clamped position offset, so the pull weakens near
        /// the target. For example, at scale 1 a target 40 units away on x gives offX = 25, and
        /// velocity.x moves toward 25 by at most 15 per second of step time.
        /// </summary>
        void HomeAcross(float dt) {
            // Homing only runs for projectiles that have a team filter and are not on the player
            // team.
            if (!controller.teamFilter || controller.teamFilter.teamIndex == TeamIndex.Player) {
                return;
            }
            var body = Enemies.UkHeavy.Target(controller.owner ? controller.owner.GetComponent<CharacterBody>() : null);
            if (!body) {
                return;
            }
            var scale = Movement.V1Motor.Scale;
            var reach = 25f * scale;
            var offX = Mathf.Clamp(body.corePosition.x - transform.position.x, -reach, reach);
            var offZ = Mathf.Clamp(body.corePosition.z - transform.position.z, -reach, reach);
            velocity.x = Mathf.MoveTowards(velocity.x, offX, 15f * scale * dt);
            velocity.z = Mathf.MoveTowards(velocity.z, offZ, 15f * scale * dt);
        }

        ProjectileController controller;
        ProjectileDamage damage;
        ProjectileSimple simple;
        Rigidbody rb;
        Vector3 velocity;
        bool started;
        bool stopped;
        Transform stuckTo;
        Vector3 stuckOffset;
        /// <summary>
        /// Kept in the stuck transform's local space, so stuckNormal turns with the object it is
        /// stuck to; it defaults to up.
        /// </summary>
        Vector3 stuckNormalLocal = Vector3.up;
        Quaternion stuckRotation;
        public bool isStuck { get { return stopped && impact == Impact.Stick; } }
        public Collider stuckCollider { get; private set; }
        public Vector3 stuckNormal {
            get {
                return stuckTo ? stuckTo.TransformDirection(stuckNormalLocal) : stuckNormalLocal;
            }
        }

        /// <summary>
        /// Any of these may be missing except the controller, which RequireComponent guarantees;
        /// the code checks the others before each use.
        /// </summary>
        void Awake() {
            controller = GetComponent<ProjectileController>();
            damage = GetComponent<ProjectileDamage>();
            simple = GetComponent<ProjectileSimple>();
            rb = GetComponent<Rigidbody>();
        }

        /// <summary>
        /// Only the server simulates the projectile; clients just see the transform it sets.
        /// </summary>
        void FixedUpdate() {
            if (!NetworkServer.active) {
                return;
            }
            var dt = Time.fixedDeltaTime;
            // Runs once. The starting speed is ProjectileSimple's desired speed unless the
            // Rigidbody already moves faster: a desired speed of 60 with a body speed of 80 gives
            // 80. The direction is always transform.forward.
            if (!started) {
                started = true;
                var speed = simple ? simple.desiredForwardSpeed : 0f;
                if (rb && rb.velocity.sqrMagnitude > speed * speed) {
                    speed = rb.velocity.magnitude;
                }
                velocity = transform.forward * speed;
                // ProjectileSimple stays enabled but stops driving velocity, so it still counts
                // down the lifetime that other methods extend.
                if (simple) {
                    simple.updateAfterFiring = false;
                    simple.enabled = true;
                }
                // A kinematic body without gravity keeps Unity physics from moving the projectile
                // along with this script.
                if (rb) {
                    rb.isKinematic = true;
                    rb.useGravity = false;
                }
            }

            // A held projectile doesn't move at all; HoldAt sets its position directly.
            if (held) {
                return;
            }
            // Stuck projectiles follow their collider through the stored local offset and
            // rotation; a landed projectile has no stuckTo and just stays put.
            if (stopped) {
                if (stuckTo) {
                    transform.position = stuckTo.TransformPoint(stuckOffset);
                    transform.rotation = stuckTo.rotation * stuckRotation;
                }
                return;
            }

            if (homesHorizontally) {
                HomeAcross(dt);
            }
            if (gravity) {
                velocity += Vector3.down * 40f * Movement.V1Motor.Scale * dt;
            }
            var dist = velocity.magnitude * dt;
            if (dist > 0f) {
                // Characters are only swept when hitCharacters is set; otherwise the projectile
                // only reacts to world geometry.
                var mask = LayerIndex.world.mask | (hitCharacters ? (int)LayerIndex.entityPrecise.mask : 0);
                var hits = Physics.SphereCastAll(transform.position, radius, velocity.normalized, dist, mask, QueryTriggerInteraction.Ignore);
                var nearest = new RaycastHit();
                var found = false;
                // Keeps the closest acceptable hit. Hurtboxes are skipped when they have no health
                // component, belong to the owner or the owner's team, or, for a cannonball, were
                // already hit.
                foreach (var hit in hits) {
                    if (!hit.collider) {
                        continue;
                    }
                    var hb = hit.collider.GetComponent<HurtBox>();
                    if (hb) {
                        if (!hb.healthComponent || (controller.owner && hb.healthComponent.gameObject == controller.owner) ||
                            (controller.teamFilter && hb.teamIndex == controller.teamFilter.teamIndex) || (cannonball && hitEnemies.Contains(hb.healthComponent))) {
                            continue;
                        }
                    } else if (hit.collider.isTrigger) {
                        continue;
                    }
                    if (!found || hit.distance < nearest.distance) {
                        nearest = hit;
                        found = true;
                    }
                }
                if (found) {
                    // Unity reports distance 0 and no usable point for colliders already
                    // overlapping the sphere at the start, so the current position is used then.
                    var point = nearest.distance > 0f ? nearest.point : transform.position;
                    OnContact(nearest, point);
                    // The projectile doesn't advance by velocity on a contact step; OnContact
                    // places it itself.
                    return;
                }
            }
            transform.position += velocity * dt;
            // Land projectiles keep their rotation while flying; other modes face along their
            // velocity.
            if (velocity.sqrMagnitude > 0.01f && impact != Impact.Land) {
                transform.rotation = Quaternion.LookRotation(velocity);
            }
        }

        /// <summary>
        /// Optional hook that receives text about cannonball contacts and breaks; nothing is
        /// reported when it is null.
        /// </summary>
        internal static Action<string> debugCannonball;

        void OnContact(RaycastHit hit, Vector3 point) {
            var hb = hit.collider ? hit.collider.GetComponent<HurtBox>() : null;
            // A cannonball hitting anything with health goes to HitEnemy, and the impact mode is
            // ignored.
            if (cannonball && hb && hb.healthComponent) {
                HitEnemy(hb.healthComponent, point);
                return;
            }
            if (cannonball) {
                debugCannonball?.Invoke($"contact {(hit.collider ? hit.collider.name : "none")} normal {hit.normal} angle {Vector3.Angle(hit.normal, Vector3.up):F0}");
            }
            // A cannonball striking world geometry tilted less than 45 degrees from flat spawns a
            // ground shockwave, then still goes on to the impact switch below.
            if (cannonball && !hb && NetworkServer.active) {
                if (hit.normal.sqrMagnitude > 0f && Vector3.Angle(hit.normal, Vector3.up) < 45f && Visuals.UkEffects.groundShockwave) {
                    EffectManager.SpawnEffect(Visuals.UkEffects.groundShockwave, new EffectData { origin = point + hit.normal * 0.1f, rotation = Quaternion.FromToRotation(Vector3.up, hit.normal) }, true);
                }
            }
            switch (impact) {
                case Impact.Explode:
                    transform.position = point;
                    Explode();
                    break;
                case Impact.Douse:
                    // A body with health gets soaked and world geometry gets an oil spill. A
                    // hurtbox without health gets neither, and the projectile is destroyed in
                    // every case.
                    var douse = hit.collider ? hit.collider.GetComponent<HurtBox>() : null;
                    if (douse && douse.healthComponent) {
                        V1Gasoline.Soak(douse.healthComponent.body);
                    } else if (!douse) {
                        V1Oil.Spill(controller.owner, point, hit.normal);
                    }
                    Destroy(gameObject);
                    break;
                // Stores the point, normal and rotation relative to the hit collider, so
                // FixedUpdate can keep the projectile attached while that collider moves.
                case Impact.Stick:
                    stopped = true;
                    transform.position = point;
                    stuckTo = hit.collider.transform;
                    stuckCollider = hit.collider;
                    stuckOffset = stuckTo.InverseTransformPoint(point);
                    stuckNormalLocal = stuckTo.InverseTransformDirection(hit.normal.sqrMagnitude > 0f ? hit.normal.normalized : Vector3.up);
                    stuckRotation = Quaternion.Inverse(stuckTo.rotation) * transform.rotation;
                    break;
                default:
                    // A live coin dies on first contact, clients are told where, and the object
                    // stays for five more seconds.
                    var coin = GetComponent<V1Coin>();
                    if (coin && !coin.dead) {
                        coin.Die();
                        var coinIdentity = GetComponent<NetworkIdentity>();
                        Net.NetMessages.Send(new Net.ClientCoinDead { coin = coinIdentity ? coinIdentity.netId : NetworkInstanceId.Invalid, position = point }, false);
                        if (simple) {
                            simple.SetLifetime(5f);
                        } else {
                            Destroy(gameObject, 5f);
                        }
                    }
                    // A normal with y below 0.5 means a wall or ceiling steeper than 60 degrees
                    // from flat. The projectile reflects there at 40% speed: (10,0,0) hitting a
                    // wall with normal (-1,0,0) leaves at (-4,0,0). On flatter ground it stops,
                    // resting one radius above the surface.
                    if (hit.normal.y < 0.5f && hit.normal.sqrMagnitude > 0f) {
                        velocity = Vector3.Reflect(velocity, hit.normal) * 0.4f;
                        transform.position = point + hit.normal * (radius + 0.05f);
                    } else {
                        stopped = true;
                        transform.position = point + hit.normal * radius;
                    }
                    break;
            }
        }

        /// <summary>
        /// Damage uses the speed divided by scale. Punched cannonballs always deal full damage;
        /// otherwise damage starts above speed 10 and reaches full at about 33.3. For example,
        /// speed 20 gives 0.6 of the base damage.
        /// </summary>
        void HitEnemy(HealthComponent hc, Vector3 point) {
            hitEnemies.Add(hc);
            var scale = Movement.V1Motor.Scale;
            var speed = velocity.magnitude / scale;
            var baseDamage = damage ? damage.damage : 0f;
            var dealt = punched ? baseDamage : speed > 10f ? baseDamage * Mathf.Min(1f, speed * 0.15f / 5f) : 0f;
            if (dealt > 0f) {
                var info = new DamageInfo {
                    attacker = controller.owner,
                    inflictor = gameObject,
                    damage = dealt,
                    crit = damage && damage.crit,
                    position = point,
                    force = velocity.normalized * (damage ? damage.force : 5000f),
                    procCoefficient = 1f,
                    damageType = damage ? damage.damageType : DamageTypeCombo.Generic,
                };
                hc.TakeDamage(info);
                GlobalEventManager.instance.OnHitEnemy(info, hc.gameObject);
                GlobalEventManager.instance.OnHitAll(info, hc.gameObject);
            }
            transform.position = point;
            // After a kill the durability decides between breaking and bouncing. A surviving enemy
            // breaks a cannonball slower than 15 and bounces a faster one.
            if (!hc.alive) {
                if (--durability <= 0) {
                    Break();
                } else if (!punched) {
                    Bounce();
                }
            } else if (speed < 15f) {
                Break();
            } else {
                Bounce();
            }
        }

        /// <summary>
        /// Pops the cannonball up and back: 15% of its speed goes upward, plus 5 times scale
        /// opposite its old direction. For example, speed 30 along +x at scale 1 becomes (-5, 4.5,
        /// 0). Gravity comes back on and punched is cleared.
        /// </summary>
        void Bounce() {
            if (bounces >= MaxBounces) {
                Break();
                return;
            }
            bounces++;
            durability = 99;
            punched = false;
            gravity = true;
            var speed = velocity.magnitude;
            velocity = Vector3.up * speed * 0.15f + velocity.normalized * -5f * Movement.V1Motor.Scale;
            if (simple) {
                simple.lifetime += 5f;
            }
            Net.NetMessages.Send(new Net.ClientPlaySound { position = transform.position, sound = "ROUK_CannonballHit" }, false);
        }

        /// <summary>
        /// A V1SelfLaunch on the same object is disarmed before the object is destroyed.
        /// </summary>
        void Break() {
            if (cannonball) {
                debugCannonball?.Invoke("break");
            }
            if (Visuals.UkEffects.cannonballBreak) {
                EffectManager.SpawnEffect(Visuals.UkEffects.cannonballBreak, new EffectData { origin = transform.position, rotation = transform.rotation }, true);
            }
            var launch = GetComponent<V1SelfLaunch>();
            if (launch) {
                launch.disarmed = true;
            }
            Destroy(gameObject);
        }

        /// <summary>
        /// Leaves gravity, punched and held as they were; it only clears the stopped and stuck
        /// state and sets the new motion.
        /// </summary>
        public void Relaunch(Vector3 position, Vector3 newVelocity) {
            stopped = false;
            stuckTo = null;
            started = true;
            transform.position = position;
            velocity = newVelocity;
            if (simple) {
                simple.lifetime += 5f;
            }
        }

        /// <summary>
        /// A punched cannonball deals full damage regardless of speed and doesn't bounce after a
        /// kill that leaves it durability.
        /// </summary>
        public bool punched { get; private set; }

        /// <summary>
        /// Gravity is switched off, so the punch flies straight until Bounce or Release turns
        /// gravity back on.
        /// </summary>
        public void Punch(Vector3 direction, float speed) {
            punched = true;
            stopped = false;
            stuckTo = null;
            started = true;
            gravity = false;
            velocity = direction.normalized * speed;
            transform.rotation = Quaternion.LookRotation(direction);
            if (simple) {
                simple.lifetime += 5f;
            }
        }

        bool held;

        /// <summary>
        /// Each call adds one fixed step to the ProjectileSimple lifetime, which offsets one step
        /// of aging while the projectile is held.
        /// </summary>
        public void HoldAt(Vector3 position) {
            held = true;
            stopped = false;
            stuckTo = null;
            started = true;
            punched = false;
            velocity = Vector3.zero;
            transform.position = position;
            if (simple) {
                simple.lifetime += Time.fixedDeltaTime;
            }
        }

        /// <summary>
        /// Clears the hit set so a released cannonball can hit enemies it already struck.
        /// </summary>
        public void Release(Vector3 position, Vector3 newVelocity) {
            held = false;
            gravity = true;
            hitEnemies.Clear();
            transform.position = position;
            velocity = newVelocity;
        }

        /// <summary>
        /// Only turns the projectile to face the new velocity when it is large enough for
        /// LookRotation to be meaningful.
        /// </summary>
        public void Hook(Vector3 newVelocity) {
            stopped = false;
            stuckTo = null;
            started = true;
            velocity = newVelocity;
            if (newVelocity.sqrMagnitude > 0.01f) {
                transform.rotation = Quaternion.LookRotation(newVelocity);
            }
            if (simple) {
                simple.lifetime += 5f;
            }
        }

        /// <summary>
        /// Returns early on clients or when this object is already destroyed. A cannonball breaks
        /// instead of exploding.
        /// </summary>
        public void Explode() {
            if (!NetworkServer.active || !this) {
                return;
            }
            if (cannonball) {
                Break();
                return;
            }
            var owner = controller.owner;
            var body = owner ? owner.GetComponent<CharacterBody>() : null;
            // The blast radius adds an item bonus based on the owner's body. Base damage comes
            // from ProjectileDamage if present, else the owner's body damage, else 12.
            var radius = explosionRadius + Common.ItemCompat.ExplosionBonus(body);
            new BlastAttack {
                attacker = owner,
                inflictor = gameObject,
                teamIndex = controller.teamFilter ? controller.teamFilter.teamIndex : TeamIndex.Player,
                position = transform.position,
                radius = radius,
                baseDamage = damage ? damage.damage : body ? body.damage : 12f,
                crit = damage && damage.crit,
                baseForce = damage ? damage.force : 1000f,
                procCoefficient = 1f,
                damageType = damage ? damage.damageType : DamageTypeCombo.Generic,
                falloffModel = BlastAttack.FalloffModel.None,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
            }.Fire();
            // The explosion effect is picked by the byte id and scaled to the final blast radius.
            var fx = Net.BlastEffects.Get(explosionEffect);
            if (fx) {
                EffectManager.SpawnEffect(fx, new EffectData { origin = transform.position, scale = radius }, true);
            }
            Destroy(gameObject);
        }
    }
}
