/*
 * Simulates nails and sawblades on the server with their own velocity, in up to four sphere-cast
 * passes per physics step. A nail damages the first enemy it reaches and sticks in it; after its
 * first wall hit it becomes spent, falls and soon expires. A sawblade ricochets at full speed and
 * keeps cutting through enemies, wearing down hitAmount until it breaks. A nearby V1Magnet of the
 * owner pulls nails toward it and makes saws circle its surface. Every enabled bullet is listed in
 * the static instances list.
 */
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Projectiles {
    [RequireComponent(typeof(ProjectileController))]
    public class V1Bullet : MonoBehaviour {
        public bool sawblade;
        public float radius = 0.25f;
        /// <summary>
        /// Parry raises this to at least 3.
        /// </summary>
        public int bounces = 3;
        public float hitInterval = 0.15f;
        public int maxHits = 6;
        /// <summary>
        /// A sawblade's wear budget. Each enemy hit costs 1, the first obstacle in a step 0.25,
        /// later obstacles 0.125, and circling a magnet costs 0.1 every quarter second. Starting
        /// from 11.7, the twelfth enemy hit takes it to -0.3 and breaks the saw.
        /// </summary>
        public float hitAmount = 11.700001f;
        public float procCoefficient = 0.35f;
        public float lifetime = 4f;
        public float weight = 0.2f;
        ProjectileController controller;
        ProjectileDamage damage;
        Rigidbody rb;
        Vector3 velocity;
        /// <summary>
        /// The Time.time of the last damage dealt to each health component; a new hit within
        /// hitInterval of that is skipped.
        /// </summary>
        readonly Dictionary<HealthComponent, float> lastHit = new Dictionary<HealthComponent, float>();
        /// <summary>
        /// Holds every enabled bullet: it is added in OnEnable and removed in OnDisable.
        /// </summary>
        public static readonly List<V1Bullet> instances = new List<V1Bullet>();
        /// <summary>
        /// SphereCastNonAlloc returns at most 48 hits per pass into this buffer.
        /// </summary>
        readonly RaycastHit[] buffer = new RaycastHit[48];
        /// <summary>
        /// Spaces saw bounce effects at least 0.1 seconds of age apart.
        /// </summary>
        float lastBounceEffect = -1f;

        void OnEnable() {
            instances.Add(this);
        }

        void OnDisable() {
            instances.Remove(this);
        }

        /// <summary>
        /// age is reset by magnets and Parry and checked against lifetime; totalAge is never reset
        /// and caps any bullet not stuck in an enemy at MasterLifetime.
        /// </summary>
        float age;
        float totalAge;
        public const float MasterLifetime = 60f;
        int hits;
        int orbitDirection;
        V1Magnet magnet;
        float nextOrbitWear;
        /// <summary>
        /// A spent nail ignores hurtboxes and magnets and falls under gravity.
        /// </summary>
        bool spent;
        HurtBox stuckIn;
        Vector3 stuckOffset;
        Quaternion stuckRotation;
        public V1Magnet heldBy { get { return magnet; } }

        /// <summary>
        /// Each bullet picks a random orbit direction around magnets.
        /// </summary>
        void Awake() {
            controller = GetComponent<ProjectileController>();
            damage = GetComponent<ProjectileDamage>();
            rb = GetComponent<Rigidbody>();
            orbitDirection = UnityEngine.Random.value < 0.5f ? 1 : -1;
        }

        /// <summary>
        /// Uses the Rigidbody velocity, or 100 forward if there is no body. A speed below 1 falls
        /// back to 120 times scale along forward. The body is then made kinematic so physics leaves
        /// it alone.
        /// </summary>
        void Start() {
            velocity = rb ? rb.velocity : transform.forward * 100f;
            if (velocity.sqrMagnitude < 1f) {
                velocity = transform.forward * 120f * Movement.V1Motor.Scale;
            }
            if (rb) {
                rb.isKinematic = true;
                rb.useGravity = false;
                rb.interpolation = RigidbodyInterpolation.None;
            }
        }

        void FixedUpdate() {
            if (!NetworkServer.active) {
                return;
            }
            var dt = Time.fixedDeltaTime;
            age += dt;
            totalAge += dt;
            // A stuck nail has an endless lifetime, so in practice it only ends when its host dies
            // or leaves.
            if (age > lifetime || (totalAge > MasterLifetime && !stuckIn)) {
                Destroy(gameObject);
                return;
            }
            if (stuckIn) {
                if (!stuckIn.healthComponent || !stuckIn.healthComponent.alive) {
                    Destroy(gameObject);
                    return;
                }
                transform.SetPositionAndRotation(stuckIn.transform.TransformPoint(stuckOffset), stuckIn.transform.rotation * stuckRotation);
                return;
            }
            Steer(dt);
            // Nails and spent saws fall; a live sawblade flies straight.
            if (!sawblade || spent) {
                velocity += Vector3.down * 40f * Movement.V1Motor.Scale * dt;
            }
            var remaining = velocity.magnitude * dt;
            var firstObstacle = true;
            // Each pass casts the remaining distance, handles only the nearest relevant collider,
            // then goes on from the contact with the leftover distance. A step is capped at four
            // contacts.
            for (var i = 0; i < 4 && remaining > 0.0001f; i++) {
                var speedBefore = velocity.magnitude;
                var direction = velocity / Mathf.Max(speedBefore, 0.001f);
                var mask = LayerIndex.world.mask | LayerIndex.entityPrecise.mask;
                var count = Physics.SphereCastNonAlloc(transform.position, radius, direction, buffer, remaining, mask, QueryTriggerInteraction.Ignore);
                // Hits are sorted by distance so surfaces are handled in the order the bullet
                // reaches them.
                Array.Sort(buffer, 0, count, HitComparer.instance);
                var hitThisPass = false;
                for (var index = 0; index < count; index++) {
                    var hit = buffer[index];
                    if (!hit.collider) {
                        continue;
                    }
                    var hb = hit.collider.GetComponent<HurtBox>();
                    if (hb) {
                        if (spent) {
                            continue;
                        }
                        // True means the bullet stuck or broke, so the step ends. False lets a saw
                        // pass on to farther hits in the same pass.
                        if (TryHit(hb, hit.distance > 0f ? hit.point : transform.position)) {
                            return;
                        }
                        continue;
                    }
                    // Saws ignore surfaces they start inside, so they can work free instead of
                    // bouncing in place.
                    if (hit.collider.isTrigger || sawblade && hit.distance <= 0f) {
                        continue;
                    }
                    // When the cast gives no normal, bouncing straight back against the travel
                    // direction is used.
                    var normal = hit.normal.sqrMagnitude > 0f ? hit.normal : -direction;
                    if (!spent && damage && (damage.damageType.damageType & DamageType.IgniteOnHit) != 0) {
                        V1Oil.IgniteAt(controller.owner, hit.distance > 0f ? hit.point : transform.position, 0.5f);
                    }
                    // Saws reflect at full speed. While a magnet holds the saw, wear comes from
                    // orbiting instead of obstacles, and the orbit direction flips at most every
                    // quarter second.
                    if (sawblade) {
                        if (hitAmount <= 0f) {
                            Break();
                            return;
                        }
                        velocity = Vector3.Reflect(direction, normal) * speedBefore;
                    if (magnet) {
                        if (totalAge >= nextOrbitWear) {
                            hitAmount -= 0.1f;
                            orbitDirection = -orbitDirection;
                            nextOrbitWear = totalAge + 0.25f;
                        }
                    } else {
                        hitAmount -= firstObstacle ? 0.25f : 0.125f;
                    }
                    firstObstacle = false;
                    if (Visuals.UkEffects.sawBounce && age - lastBounceEffect > 0.1f) {
                        lastBounceEffect = age;
                        EffectManager.SpawnEffect(Visuals.UkEffects.sawBounce, new EffectData { origin = hit.distance > 0f ? hit.point : transform.position, rotation = Quaternion.LookRotation(normal) }, true);
                    }
                } else if (magnet && !spent) {
                        velocity = Vector3.Reflect(direction, normal) * speedBefore * 0.8f;
                    } else {
                        // Any other nail becomes spent on its first wall hit, gets one more second
                        // to live and shows a hit effect once. It keeps ricocheting at 35% speed.
                        if (!spent) {
                            spent = true;
                            // Prevent a surface-adjacent or already-scattering nail from lingering as an indestructible
                            // global pass-through after its remaining travel distance has expired.
                            lifetime = age + 1f;
                        if (Visuals.UkEffects.nailHitWall) {
                            EffectManager.SpawnEffect(Visuals.UkEffects.nailHitWall, new EffectData { origin = hit.distance > 0f ? hit.point : transform.position }, true);
                        }
                        }
                        velocity = Vector3.Reflect(direction, normal) * speedBefore * 0.35f;
                    }
                    // Stops just short of the contact and steps 0.02 off the surface. The leftover
                    // distance is scaled by the speed change: 3 remaining with a hit at 1.01 moves
                    // 1, and at 35% speed leaves 0.7.
                    var traveled = Mathf.Max(0f, hit.distance - 0.01f);
                    transform.position = transform.position + direction * traveled + normal * 0.02f;
                    remaining = Mathf.Max(0f, remaining - traveled) * (velocity.magnitude / Mathf.Max(speedBefore, 0.001f));
                    hitThisPass = true;
                    break;
                }
                if (!hitThisPass) {
                    transform.position += direction * remaining;
                    remaining = 0f;
                }
            }
            Apply();
        }

        void Apply() {
            if (velocity.sqrMagnitude > 0.01f) {
                transform.rotation = Quaternion.LookRotation(velocity);
            }
        }

        /// <summary>
        /// Magnets are searched within 25 units, scaled with the player motor.
        /// </summary>
        public static float MagnetRadius { get { return 25f * Movement.V1Motor.Scale; } }

        /// <summary>
        /// Runs every step. It looks up the owner's nearest magnet in range, unless the bullet is
        /// spent, and resets age so a magnetized bullet doesn't time out.
        /// </summary>
        void Steer(float dt) {
            var owner = controller ? controller.owner : null;
            magnet = owner && !spent ? V1Magnet.Nearest(owner, transform.position, MagnetRadius) : null;
            if (!magnet) {
                return;
            }
            age = 0f;
            // The saw hovers over the attracting surface itself, orbiting it, rather than sticking
            // to or passing through it. Surface reach scales with the saw.
            var target = magnet.transform.position + (sawblade ? magnet.SurfaceNormal * (radius + 2f * Movement.V1Motor.Scale) : Vector3.zero);
            var offset = target - transform.position;
            var distance = offset.magnitude;
            if (sawblade) {
                if (distance < 0.01f) {
                    return;
                }
                // Turns the direction toward the hover point by 85 degrees around the vertical
                // axis and keeps the current speed, giving a near-tangent path that circles the
                // magnet.
                velocity = Quaternion.Euler(0f, 85f * orbitDirection, 0f) * (offset / distance) * velocity.magnitude;
            } else {
                // Pulls nails toward the magnet, fading to zero at the edge of the radius. For
                // example, 5 units away with a radius of 25 adds 2400 times dt, about 48 per step
                // at a 0.02 s step.
                velocity += offset * 600f * (1f - distance / MagnetRadius) * dt;
            }
        }

        /// <summary>
        /// The new speed is 1.5 times the old one, counting at least 1, so even a stopped bullet
        /// leaves at 1.5. It moves half a unit forward, doubles its damage and resets age.
        /// </summary>
        public void Parry(Vector3 direction) {
            velocity = direction.normalized * Mathf.Max(velocity.magnitude, 1f) * 1.5f;
            transform.position += velocity.normalized * 0.5f;
            if (damage) {
                damage.damage *= 2f;
            }
            bounces = Mathf.Max(bounces, 3);
            age = 0f;
        }

        /// <summary>
        /// Skips dead targets, friendly fire, the owner and targets still inside their hit
        /// interval, returning false so the sweep looks further. Returns true when the bullet stuck
        /// or broke.
        /// </summary>
        bool TryHit(HurtBox hb, Vector3 point) {
            var hc = hb.healthComponent;
            if (!hc || !hc.alive) {
                return false;
            }
            var team = controller.teamFilter ? controller.teamFilter.teamIndex : TeamIndex.Player;
            if (!FriendlyFireManager.ShouldDirectHitProceed(hc, team)) {
                return false;
            }
            if (controller.owner && hc.gameObject == controller.owner) {
                return false;
            }
            float last;
            if (lastHit.TryGetValue(hc, out last) && Time.time - last < hitInterval) {
                return false;
            }
            lastHit[hc] = Time.time;

            var info = new DamageInfo {
                attacker = controller.owner,
                inflictor = gameObject,
                damage = damage ? damage.damage : 1f,
                crit = damage && damage.crit,
                position = point,
                force = velocity.normalized * (damage ? damage.force : 50f),
                procCoefficient = procCoefficient,
                damageType = damage ? damage.damageType : DamageTypeCombo.Generic,
                damageColorIndex = DamageColorIndex.Default,
            };
            hc.TakeDamage(info);
            GlobalEventManager.instance.OnHitEnemy(info, hc.gameObject);
            GlobalEventManager.instance.OnHitAll(info, hc.gameObject);
            if ((info.damageType.damageType & DamageType.IgniteOnHit) != 0) {
                V1Gasoline.IgniteBody(controller.owner, hc.body);
            }
            // A nail always sticks into what it damaged and stops; a saw notifies V1Zapper and
            // spends 1 of hitAmount.
            if (sawblade) {
                V1Zapper.SawHit(hc);
            } else {
                StickIn(hb, point);
                return true;
            }
            hits++;
            if ((sawblade ? (hitAmount -= 1f) <= 0f : hits >= maxHits)) {
                Break();
                return true;
            }
            return false;
        }

        void Break() {
            if (sawblade && Visuals.UkEffects.sawBreak) {
                EffectManager.SpawnEffect(Visuals.UkEffects.sawBreak, new EffectData { origin = transform.position, rotation = transform.rotation }, true);
            }
            Destroy(gameObject);
        }

        /// <summary>
        /// Stores the point and rotation relative to the hurtbox so FixedUpdate can carry the nail
        /// along. Both lifetimes become endless, so only the host's death or loss removes it.
        /// </summary>
        void StickIn(HurtBox hb, Vector3 point) {
            stuckIn = hb;
            magnet = null;
            transform.position = point;
            stuckOffset = hb.transform.InverseTransformPoint(point);
            stuckRotation = Quaternion.Inverse(hb.transform.rotation) * transform.rotation;
            velocity = Vector3.zero;
            lifetime = float.MaxValue;
            var projectileSimple = GetComponent<ProjectileSimple>();
            if (projectileSimple) {
                projectileSimple.lifetime = float.MaxValue;
            }
            V1Conductor.NailStuck(hb.healthComponent, gameObject);
        }

        /// <summary>
        /// Orders raycast hits by ascending distance.
        /// </summary>
        private class HitComparer : IComparer<RaycastHit> {
            public static readonly HitComparer instance = new HitComparer();
            public int Compare(RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); }
        }
    }
}
