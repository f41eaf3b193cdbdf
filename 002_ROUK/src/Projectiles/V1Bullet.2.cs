using System.Collections.Generic;
using RoR2;
using RoR2.Projectile;
using ROUK.Movement;
using ROUK.Visuals;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Projectiles
{
    /// <summary>
    /// A nail in flight, flown by hand: bounces off the world, sticks in what it
    /// hits, and is pulled toward its owner's magnets. A sawblade orbits a magnet
    /// and keeps cutting until its edge wears out.
    /// </summary>
    [RequireComponent(typeof(ProjectileController))]
    public class V1Bullet : MonoBehaviour
    {
        /// <summary>Every live nail.</summary>
        public static readonly List<V1Bullet> instances = new List<V1Bullet>();
        /// <summary>
        /// Sweep radius of the sphere cast.
        /// </summary>
        public float radius = 0.25f;

        public int bounces = 3;

        /// <summary>Per target rather than once across the board, so the same
        /// target can be hit again after this long.</summary>
        public float hitInterval = 0.15f;

        public int maxHits = 6;

        /// <summary>Wear a sawblade takes before it breaks.</summary>
        public float hitAmount = 11.700001f;
        public float procCoefficient = 0.35f;
        public float lifetime = 4f;
        public float weight = 0.2f;
        public bool sawblade;

        /// <summary>
        /// Time each target was last hit, used to apply hitInterval per target. Entries live as
        /// long as the nail.
        /// </summary>
        readonly Dictionary<HealthComponent, float> lastHit = new Dictionary<HealthComponent, float>();
        /// <summary>
        /// Reused for every cast so sweeps allocate nothing. Hits past 48 in one sweep are dropped.
        /// </summary>
        readonly RaycastHit[] buffer = new RaycastHit[48];
        float lastBounceEffect = -1f;

        ProjectileController controller;
        ProjectileDamage     damage;
        Rigidbody            rb;
        Vector3              velocity;
        float                age;
        float                totalAge;

        /// <summary>Time a nail lasts, pulled to a magnet or not.</summary>
        public const float MasterLifetime = 60f;
        int    hits;
        int    orbitDirection;
        V1Magnet magnet;
        float  nextOrbitWear;
        bool   spent;
        HurtBox stuckIn;
        Vector3 stuckOffset;
        Quaternion stuckRotation;

        /// <summary>The magnet pulling it, or none while it flies free.</summary>
        public V1Magnet heldBy => magnet;

        void OnEnable()  => instances.Add(this);
        void OnDisable() => instances.Remove(this);

        void Awake()
        {
            controller = GetComponent<ProjectileController>();
            damage     = GetComponent<ProjectileDamage>();
            rb         = GetComponent<Rigidbody>();

            // Decided once rather than per frame, which would jitter.
            orbitDirection = Random.value < 0.5f ? 1 : -1;
        }

        void Start()
        {
            // Velocity handed over by the projectile, plus a floor for a spawn that
            // never got one.
            velocity = rb ? rb.velocity : transform.forward * 100f;
            // A sub-1 speed (squared below 1) counts as no launch at all.
            if (velocity.sqrMagnitude < 1f) velocity = transform.forward * 120f * V1Motor.Scale;

            // Moved by hand from here on, not by the physics engine.
            if (rb)
            {
                rb.isKinematic   = true;
                rb.useGravity    = false;
                rb.interpolation = RigidbodyInterpolation.None;
            }
        }

        void FixedUpdate()
        {
            if (!NetworkServer.active) return;

            float dt = Time.fixedDeltaTime;
            age += dt;
            totalAge += dt;
            // A nail kept alive by a magnet still goes after the master lifetime,
            // unless it is stuck in something.
            if (age > lifetime || (totalAge > MasterLifetime && !stuckIn))
            {
                Destroy(gameObject);
                return;
            }

            // Stuck: a pinned nail doesn't fly, it lives (or dies) with what it's in,
            // and goes where it goes.
            if (stuckIn)
            {
                // Dies with its target, or when its hurtbox's health component is gone.
                if (!stuckIn.healthComponent || !stuckIn.healthComponent.alive) { Destroy(gameObject); return; }
                transform.SetPositionAndRotation(
                    stuckIn.transform.TransformPoint(stuckOffset),
                    stuckIn.transform.rotation * stuckRotation);
                return;
            }

            Steer(dt);

            // A live sawblade doesn't fall; a nail or a spent blade does.
            if (!sawblade || spent) velocity += Vector3.down * 40f * V1Motor.Scale * dt;

            // Sweep the flight for this frame with a sphere cast, so a fast nail
            // can't tunnel through a wall, and carry on after each bounce.
            float step = velocity.magnitude * dt;
            bool firstBounce = true;
            // Up to four bounces within one step; any distance left after the fourth is dropped.
            for (int pass = 0; pass < 4 && step > 0.0001f; pass++)
            {
                float speed = velocity.magnitude;
                var go = velocity / Mathf.Max(speed, 0.001f);

                int mask = (int)LayerIndex.world.mask | (int)LayerIndex.entityPrecise.mask;
                Vector3 from = transform.position;
                float   pad  = radius;
                Vector3 dir  = go;
                var   hits   = buffer;
                float step1  = step;
                int  n = Physics.SphereCastNonAlloc(from, pad, dir, hits, step1, mask, QueryTriggerInteraction.Ignore);
                // NonAlloc results come unordered, and anything past n in the buffer is left over
                // from earlier casts, so only the first n are sorted.
                System.Array.Sort(hits, 0, n, HitComparer.instance);

                bool hitSomething = false;
                for (int i = 0; i < n; i++)
                {
                    var hit = hits[i];
                    if (!hit.collider) continue;

                    var hurtBox = hit.collider.GetComponent<HurtBox>();
                    if (hurtBox)
                    {
                        // A spent nail passes through.
                        if (spent) continue;
                        // A hit that doesn't end the nail (a sawblade still cutting, or a target
                        // refused) lets the sweep carry on through to the next candidate.
                        if (TryHit(hurtBox, hit.distance > 0f ? hit.point : from)) return;
                        continue;
                    }

                    if (hit.collider.isTrigger) continue;
                    // A blade's bounce leaves it flush with the wall, and an overlap at distance
                    // zero would bounce it again on the spot.
                    if (sawblade && hit.distance <= 0f) continue; // sunk into by its own bounce

                    // A zero normal from an overlap at the start is taken as straight back along
                    // the heading.
                    Vector3 n0 = hit.normal.sqrMagnitude > 0f ? hit.normal : -go;

                    // Burning nails light oil where they strike a surface.
                    if (!spent && damage && (damage.damageType.damageType & DamageType.IgniteOnHit) != 0)
                        V1Oil.IgniteAt(controller.owner, hit.distance > 0f ? hit.point : from, 0.5f);

                    if (sawblade)
                    {
                        // A worn-out blade breaks on the next surface it meets instead of
                        // bouncing.
                        if (hitAmount <= 0f) { Break(); return; }

                        velocity = Vector3.Reflect(go, n0) * speed;

                        // On its magnet it wears a little at most every quarter second
                        // and turns its orbit round; off it, every bounce wears it.
                        if (magnet)
                        {
                            if (totalAge >= nextOrbitWear)
                            {
                                hitAmount -= 0.1f;
                                orbitDirection = -orbitDirection;
                                nextOrbitWear = totalAge + 0.25f;
                            }
                        }
                        else
                        {
                            // The first bounce in a frame wears 0.25 and each later one 0.125. A
                            // blade at 11.7 lasts roughly 46 single bounces.
                            hitAmount -= firstBounce ? 0.25f : 0.125f;
                        }
                        firstBounce = false;

                        // Limited on its own so a blade bouncing every frame can't
                        // spawn an effect every frame.
                        if (UkEffects.sawBounce && age - lastBounceEffect > 0.1f)
                        {
                            lastBounceEffect = age;
                            EffectManager.SpawnEffect(UkEffects.sawBounce,
                                new EffectData
                                {
                                    origin   = hit.distance > 0f ? hit.point : from,
                                    rotation = Quaternion.LookRotation(n0)
                                }, true);
                        }
                    }
                    else
                    {
                        // On its magnet it reflects and carries on; otherwise the first
                        // wall spends it, after which it slows hard.
                        if (magnet && !spent)
                        {
                            velocity = Vector3.Reflect(go, n0) * speed * 0.8f;
                        }
                        else
                        {
                            if (!spent)
                            {
                                spent = true;
                                // A spent nail gets one more second to live, counted from now.
                                lifetime = age + 1f;
                                if (UkEffects.nailHitWall)
                                    EffectManager.SpawnEffect(UkEffects.nailHitWall,
                                        new EffectData { origin = hit.distance > 0f ? hit.point : from }, true);
                            }

                            velocity = Vector3.Reflect(go, n0) * speed * 0.35f;
                        }
                    }

                    // Out of the surface, along the new heading.
                    float advanced = Mathf.Max(0f, hit.distance - 0.01f);
                    // Stops 0.01 short of the contact, then lifts 0.02 off the surface, so the
                    // next pass does not start embedded.
                    transform.position = transform.position + go * advanced + n0 * 0.02f;
                    // The distance left is scaled by the change in speed. At 0.35 of the speed, 2
                    // m left becomes 0.7 m.
                    step = Mathf.Max(0f, step - advanced) * (velocity.magnitude / Mathf.Max(speed, 0.001f));
                    hitSomething = true;
                    break;
                }

                if (!hitSomething)
                {
                    transform.position += go * step;
                    step = 0f;
                }
            }

            Apply();
        }

        void Apply()
        {
            if (velocity.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.LookRotation(velocity);
        }

        /// <summary>Reach within which a magnet pulls a nail.</summary>
        public static float MagnetRadius => 25f * V1Motor.Scale;

        void Steer(float dt)
        {
            var owner = controller ? controller.owner : null;
            // Spent nails are never pulled, so a nail that has hit a wall falls instead of being
            // pulled back toward a magnet.
            magnet = owner && !spent ? V1Magnet.Nearest(owner, transform.position, MagnetRadius) : null;
            if (!magnet) return;

            // Holding a nail keeps its own lifetime from running out, but MasterLifetime still
            // applies.
            age = 0f; // held by a magnet, so it doesn't time out

            // A sawblade aims for a point off the magnet's face; a nail for the magnet itself.
            var to = (magnet.transform.position
                      + (sawblade ? magnet.SurfaceNormal * (radius + 2f * V1Motor.Scale) : Vector3.zero))
                     - transform.position;
            float dist = to.magnitude;

            if (sawblade)
            {
                if (dist < 0.01f) return;

                // Yawed about the magnet rather than steered at it, so it goes round
                // at its own speed.
                velocity = Quaternion.Euler(0f, 85f * orbitDirection, 0f) * (to / dist) * velocity.magnitude;
                return;
            }

            // Pulled in, harder the closer it is.
            velocity += to * 600f * (1f - dist / MagnetRadius) * dt;
        }

        /// <summary>Sends the nail off in a new direction, faster and harder-hitting.</summary>
        public void Parry(Vector3 direction)
        {
            // Leaves at one and a half times its speed, with a floor of 1 so a nail at rest still
            // flies off.
            velocity = direction.normalized * Mathf.Max(velocity.magnitude, 1f) * 1.5f;
            transform.position += velocity.normalized * 0.5f;
            if (damage) damage.damage *= 2f;

            bounces = Mathf.Max(bounces, 3);
            age = 0f;
        }

        /// <returns>true if the nail's done with</returns>
        bool TryHit(HurtBox hb, Vector3 point)
        {
            var hc = hb.healthComponent;
            if (!hc || !hc.alive) return false;

            var team = controller.teamFilter ? controller.teamFilter.teamIndex : TeamIndex.Player;
            if (!FriendlyFireManager.ShouldDirectHitProceed(hc, team))
                return false;

            if (controller.owner && hc.gameObject == controller.owner) return false;

            // Time.time is kept per health component, so several hurtboxes of one body share one
            // cooldown.
            if (lastHit.TryGetValue(hc, out float last) && Time.time - last < hitInterval) return false;
            // Stamped before damage lands, so a hit that re-enters this method in the same step is
            // refused.
            lastHit[hc] = Time.time;

            var info = new DamageInfo
            {
                attacker        = controller.owner,
                inflictor       = gameObject,
                damage          = damage ? damage.damage : 1f,
                crit            = damage && damage.crit,
                position        = point,
                force           = velocity.normalized * (damage ? damage.force : 50f),
                procCoefficient = procCoefficient,
                damageType      = damage ? damage.damageType : DamageType.Generic,
                damageColorIndex = DamageColorIndex.Default
            };
            hc.TakeDamage(info);
            GlobalEventManager.instance.OnHitEnemy(info, hc.gameObject);
            GlobalEventManager.instance.OnHitAll(info, hc.gameObject);

            if (sawblade)
            {
                V1Zapper.SawHit(hc);
            }
            else
            {
                // A plain nail ends at its first damaging hit; it never reaches the hit count.
                StickIn(hb, point);
                return true;
            }

            hits++;
            // A sawblade takes 1 wear per cut against bounces' fractions. A nail can't get here,
            // so maxHits is never reached through this path.
            if (sawblade ? (hitAmount -= 1f) <= 0f : hits >= maxHits)
            {
                Break();
                return true;
            }

            return false;
        }

        void Break()
        {
            if (sawblade && UkEffects.sawBreak)
                EffectManager.SpawnEffect(UkEffects.sawBreak, new EffectData { origin = transform.position, rotation = transform.rotation }, true);
            Destroy(gameObject);
        }

        /// <summary>Pins the nail in the body at the point of impact, where it stays
        /// until the body dies.</summary>
        void StickIn(HurtBox hb, Vector3 point)
        {
            stuckIn = hb;
            magnet  = null;

            // On the contact point rather than sunk in past it.
            transform.position = point;
            // Stored in the hurtbox's space and re-applied each step, as with a stuck charge.
            stuckOffset   = hb.transform.InverseTransformPoint(point);
            stuckRotation = Quaternion.Inverse(hb.transform.rotation) * transform.rotation;
            velocity = Vector3.zero;

            // Neither its own nor the projectile's lifetime may expire it now.
            lifetime = float.MaxValue;
            var proj = GetComponent<ProjectileSimple>();
            // ProjectileSimple would otherwise destroy the pinned nail on its own timer.
            if (proj) proj.lifetime = float.MaxValue;

            V1Conductor.NailStuck(hb.healthComponent, gameObject);
        }

        /// <summary>Nearest first, so the nail meets the closest thing in its path.</summary>
        class HitComparer : IComparer<RaycastHit>
        {
            public static readonly HitComparer instance = new HitComparer();
            public int Compare(RaycastHit a, RaycastHit b) => a.distance.CompareTo(b.distance);
        }
    }
}
