/*
 * Runs the game-side parts of V1's coin and chainsaw projectiles. V1Coin keeps a static list of
 * live coins that shots search with FindOnRay; Consume, Die and Rearm move a coin between usable
 * and used, measured from its spawn time. V1ChainsawState flies a thrown saw on the server in
 * FixedUpdate: it steers back to the thrower, is caught near the hand and destroyed after a short
 * hold, can be relaunched by a punch, bounces off terrain, and turns into a free saw after a short
 * run of blocked sight. Its caught flag reaches clients through ClientChainsawCaught, which sets
 * it on their copy for the ghost to read. V1SawRicochet plays a bounce spark on impacts that hit
 * no body, and V1Spin turns its transform each frame.
 */
using System.Collections.Generic;
using ROUK.Common;
using ROUK.Movement;
using ROUK.Visuals;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using R2API.Networking.Interfaces;


namespace ROUK.Projectiles
{
    /// <summary>
    /// Rotates by speed degrees per second on each local axis; the coin ghost disables it on death
    /// and re-enables it on revival.
    /// </summary>
    class V1Spin : MonoBehaviour
    {
        public Vector3 speed;

        void Update()
        {
            transform.Rotate(speed * Time.deltaTime, Space.Self);
        }
    }

    // V1's coin: every live coin sits in one list, so a shot can find the coin its ray passes through.
    public class V1Coin : MonoBehaviour
    {
        /// <summary>
        /// Static registry shared by all coins: added in OnEnable, removed in OnDisable; FindOnRay
        /// still skips null entries.
        /// </summary>
        public static readonly List<V1Coin> instances = new List<V1Coin>();

        /// <summary>
        /// Time.time at enable or at the last Rearm; age and splits both count from it.
        /// </summary>
        float spawnTime;

        /// <summary>
        /// For its first 0.1 s a coin is in the dead state and FindOnRay skips it.
        /// </summary>
        public const float DeadState = 0.1f;

        /// <summary>
        /// consumed is set by Consume and Die and cleared only by Rearm; nothing in this class
        /// clears dead.
        /// </summary>
        public bool consumed { get; private set; }
        public bool dead { get; private set; }

        public int carriedChain;

        ProjectileController controller;

        /// <summary>
        /// True from 0.35 to 0.85 s and from 1 s on (&amp;&amp; binds tighter than ||), so a coin
        /// aged 0.9 s does not split.
        /// </summary>
        public bool splits
        {
            get
            {
                float t = Time.time - spawnTime;
                return t >= 0.35f && t <= 0.85f || t >= 1f;
            }
        }

        /// <summary>
        /// Restarts the age clock and makes the coin usable again; a dead coin stays dead.
        /// </summary>
        public void Rearm()
        {
            spawnTime = Time.time;
            consumed = false;
        }

        /// <summary>
        /// Setting consumed too makes FindOnRay skip the coin and turns later Consume calls into
        /// no-ops.
        /// </summary>
        public void Die()
        {
            dead = true;
            consumed = true;
        }

        public float age => Time.time - spawnTime;
        public bool inDeadState => age < DeadState;

        void OnEnable() { instances.Add(this); spawnTime = Time.time; }
        void OnDisable() { instances.Remove(this); }

        // The projectile's spawner.
        public GameObject owner
        {
            get
            {
                if (!controller) controller = GetComponent<ProjectileController>();
                return controller ? controller.owner : null;
            }
        }

        /// <summary>
        /// With SeparateCoins off, anyone may use any coin; with it on, only the coin's owner,
        /// though a null shooter always passes.
        /// </summary>
        public bool UsableBy(GameObject shooter) =>
            !V1Config.SeparateCoins.Value || !shooter || owner == shooter;

        // The coin whose sphere (scaled with the body) the ray passes through, nearest along the ray.
        public static V1Coin FindOnRay(Ray ray, float maxDistance, out float distance, GameObject shooter = null)
        {
            V1Coin best = null;
            distance = maxDistance;
            // Hit radius grows with body scale: at Scale 1 it is 1.8.
            float radius = V1Motor.Scale * 1.2f + 0.6f;
            foreach (V1Coin c in instances)
            {
                if (!c || c.consumed || c.inDeadState || !c.UsableBy(shooter)) continue;
                Vector3 rel = c.transform.position - ray.origin;
                // Projection of the coin on the ray; distance shrinks to each accepted hit, so
                // later coins must lie nearer and the nearest coin wins.
                float along = Vector3.Dot(rel, ray.direction);
                if (along <= 0f || along >= distance) continue;
                // Perpendicular distance from the coin's centre to the ray.
                if ((rel - ray.direction * along).magnitude <= radius) { best = c; distance = along; }
            }
            return best;
        }

        // Used up by a shot: the server destroys the projectile and a hit spark plays where it was.
        public void Consume(CharacterBody shooter)
        {
            // At most one destroy request and spark per consumption.
            if (consumed) return;
            consumed = true;
            NetworkIdentity net = GetComponent<NetworkIdentity>();
            if (net && shooter && shooter.networkIdentity)
            {
                ProjectileController pc = GetComponent<ProjectileController>();
                // The request names the coin's owner when it has one, otherwise the shooter.
                NetworkIdentity owner = pc && pc.owner ? pc.owner.GetComponent<NetworkIdentity>() : null;
                Net.NetMessages.Send(new Net.ServerDestroyProjectile
                {
                    requester = owner ? owner.netId : shooter.networkIdentity.netId, projectile = net.netId
                }, true);
            }

            // The spark is spawned even when no destroy request could be sent.
            EffectManager.SpawnEffect(V1Assets.hitsparkHeavy, new EffectData
            {
                origin = transform.position, scale = 1f
            }, transmit: true);
        }

        public float power = 2f;
    }

    // Server-side flight of a thrown chainsaw: it homes back toward its thrower, is caught near the hand,
    // can be punched out again, and snaps into a free saw when terrain blocks the way back.
    [DefaultExecutionOrder(1000)]
    public class V1ChainsawState : MonoBehaviour
    {
        /// <summary>
        /// Counts relaunches made with feedbacker set.
        /// </summary>
        public int punches;
        public bool caught;
        /// <summary>
        /// Also the time a blocked saw waits before it snaps, and the extra scaled reach of the
        /// bounce raycast.
        /// </summary>
        public const float CaughtWindow = 0.25f;
        public const float PunchSpeed = 105f;

        /// <summary>
        /// Optional listener given a short text for each catch, punch, snap or removal.
        /// </summary>
        internal static System.Action<string> debugEvent;

        Rigidbody rb;
        ProjectileController controller;
        ProjectileSimple simple;
        ProjectileDamage damage;
        ProjectileOverlapAttack overlap;
        CharacterBody ownerBody;
        /// <summary>
        /// The saw's own velocity, worked out each step and written to the rigidbody.
        /// </summary>
        Vector3 velocity;
        /// <summary>
        /// False until the first server FixedUpdate gives the saw its launch velocity; Relaunch
        /// sets it so that launch is not applied on top of a punch.
        /// </summary>
        bool launched;
        /// <summary>
        /// Seconds since launch or the last punch; a catch is allowed only after 0.66 s.
        /// </summary>
        float age;
        /// <summary>
        /// Seconds in a row that terrain has blocked the line to the thrower.
        /// </summary>
        float blocked;
        float caughtTime;

        void Awake()
        {
            rb = GetComponent<Rigidbody>();
            controller = GetComponent<ProjectileController>();
            simple = GetComponent<ProjectileSimple>();
            damage = GetComponent<ProjectileDamage>();
            overlap = GetComponent<ProjectileOverlapAttack>();
        }

        /// <summary>
        /// Falls back to the owner's transform without a CharacterBody; FixedUpdate checks that an
        /// owner exists before calling this.
        /// </summary>
        Vector3 Anchor() => ownerBody ? ownerBody.aimOrigin : controller.owner.transform.position;

        Vector3 OwnerLook() => ownerBody && ownerBody.inputBank ? ownerBody.inputBank.aimDirection : controller.owner.transform.forward;

        // Caught at the hand: velocity zeroed, overlap off, and the CaughtWindow clock started.
        void Catch()
        {
            caught = true;
            caughtTime = 0f;
            velocity = Vector3.zero;
            rb.velocity = Vector3.zero;
            if (overlap) overlap.enabled = false;
            debugEvent?.Invoke("caught");
            Sync();
        }

        // A punch sends the saw off again at punch speed, out of the catch if it was caught.
        public void Relaunch(Vector3 from, Vector3 direction, bool feedbacker)
        {
            if (!NetworkServer.active) return;
            bool wasCaught = caught;
            if (feedbacker) punches++;
            caught = false;
            caughtTime = 0f;
            // Resetting age keeps the saw from being caught again within 0.66 s of a punch.
            age = 0f;
            blocked = 0f;
            launched = true;
            velocity = direction.normalized * PunchSpeed * V1Motor.Scale;

            transform.SetPositionAndRotation(from, Util.QuaternionSafeLookRotation(direction));
            if (rb)
            {
                rb.position = from;
                rb.velocity = velocity;
            }
            if (overlap)
            {
                overlap.enabled = true;
                overlap.ResetOverlapAttack();
            }
            if (simple) simple.SetLifetime(simple.lifetime);
            debugEvent?.Invoke(wasCaught ? "punched out of the catch" : "punched");
            // Only leaving a catch changes the flag clients see, so only then is it sent.
            if (wasCaught) Sync();
        }

        // Tells the clients whether the saw is caught, so its ghost can fold the model and hide the chain.
        void Sync()
        {
            NetworkIdentity net = GetComponent<NetworkIdentity>();
            if (net) Net.NetMessages.Send(new ClientChainsawCaught { chainsaw = net.netId, caught = caught }, false);
        }

        void FixedUpdate()
        {
            // Server only; a saw without rigidbody, controller or owner is not moved here.
            if (!NetworkServer.active || !rb || !controller || !controller.owner) return;

            float dt = Time.fixedDeltaTime;
            float scale = V1Motor.Scale;
            if (!ownerBody) ownerBody = controller.owner.GetComponent<CharacterBody>();

            if (!launched)
            {
                launched = true;
                // Launch speed is ProjectileSimple's forward speed, or 70 times scale without one.
                velocity = transform.forward * (simple ? simple.desiredForwardSpeed : 70f * scale);
            }

            age += dt;
            Vector3 anchor = Anchor();
            if (caught)
            {
                caughtTime += dt;
                // Held at the hand facing against the aim, then destroyed after CaughtWindow (0.25
                // s).
                transform.SetPositionAndRotation(anchor, Util.QuaternionSafeLookRotation(-OwnerLook()));
                rb.position = anchor;
                rb.velocity = Vector3.zero;
                if (caughtTime >= CaughtWindow)
                {
                    debugEvent?.Invoke("gone after the catch");
                    Destroy(gameObject);
                }
                return;
            }

            Vector3 toAnchor = anchor - transform.position;
            float dist = toAnchor.magnitude;
            // A saw more than 1000 scaled units from its anchor is removed.
            if (dist > 1000f * scale)
            {
                Destroy(gameObject);
                return;
            }

            Vector3 want = dist > 0.0001f ? toAnchor / dist : transform.forward;
            float ceiling = 100f * scale;
            // Fast when heading within 60° of the anchor: speed then ramps toward the ceiling and
            // points straight at the anchor; otherwise the velocity vector turns toward want *
            // ceiling by 10 × dist per second, e.g. dt 0.02 and dist 20 allow 4 units/s of change
            // this step.
            bool fast = velocity.sqrMagnitude > 0.0001f && Vector3.Dot(velocity.normalized, want) >= 0.5f;
            velocity = fast
                ? want * Mathf.Min(ceiling, Mathf.MoveTowards(velocity.magnitude, ceiling, dt * Mathf.Max(10f * scale, dist) * 10f))
                : Vector3.MoveTowards(velocity, want * ceiling, dt * dist * 10f);

            // The catch distance comes from V1Projectiles; the 0.66 s delay keeps a fresh throw
            // from being caught at the hand.
            if (age > 0.66f && dist < V1Projectiles.ChainsawCatchDistance)
            {
                Catch();
                return;
            }

            // Terrain between the saw and its thrower for CaughtWindow snaps it into a free saw.
            blocked = Physics.Raycast(transform.position, want, dist, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? blocked + dt : 0f;
            // Any clear frame resets blocked, so only 0.25 s of unbroken blockage snaps the saw.
            if (blocked >= CaughtWindow)
            {
                debugEvent?.Invoke("snapped: terrain between it and V1");
                // The free saw keeps owner, damage and crit, and leaves along the current velocity
                // at punch speed.
                RoR2.Projectile.ProjectileManager.instance.FireProjectile(new FireProjectileInfo
                {
                    projectilePrefab = V1Projectiles.chainsawFree,
                    position = transform.position,
                    rotation = Util.QuaternionSafeLookRotation(velocity),
                    owner = controller.owner,
                    damage = damage ? damage.damage : 0f,
                    crit = damage && damage.crit,
                    force = 200f,
                    useSpeedOverride = true,
                    speedOverride = PunchSpeed * scale
                });
                Destroy(gameObject);
                return;
            }

            // Bounces off world geometry within the next step.
            float step = velocity.magnitude * dt;
            // Looks one step plus 0.25 scaled units ahead; on a hit the saw moves 0.05 units off
            // the surface, reflects and loses half its speed.
            if (step > 0f && Physics.Raycast(transform.position, velocity / velocity.magnitude, out RaycastHit hit, step + CaughtWindow * scale, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                transform.position = hit.point + hit.normal * 0.05f;
                velocity = Vector3.Reflect(velocity, hit.normal) * 0.5f;
                if (UkEffects.sawBounce)
                    EffectManager.SpawnEffect(UkEffects.sawBounce, new EffectData { origin = hit.point, rotation = Quaternion.LookRotation(hit.normal) }, transmit: true);
            }

            rb.velocity = velocity;
            if (dist > 0.0001f) transform.rotation = Quaternion.LookRotation(-want); // teeth face the shooter
        }
    }

    // The caught state of a chainsaw, sent from the server to the clients.
    internal struct ClientChainsawCaught : INetMessage, ISerializableObject
    {
        public NetworkInstanceId chainsaw;
        public bool caught;

        /// <summary>
        /// Deserialize must read the fields in the order Serialize writes them.
        /// </summary>
        public void Serialize(NetworkWriter w) { w.Write(chainsaw); w.Write(caught); }
        public void Deserialize(NetworkReader r) { chainsaw = r.ReadNetworkId(); caught = r.ReadBoolean(); }

        public void OnReceived()
        {
            // On a host the server already set the flag directly.
            if (NetworkServer.active) return;
            // If the saw isn't found on this client, the message changes nothing.
            GameObject projectile = Net.NetMessages.Find(chainsaw);
            V1ChainsawState c = projectile ? projectile.GetComponent<V1ChainsawState>() : null;
            if (c) c.caught = caught; // ChainsawGhost reads state.caught live and folds the model/sparkle/chain
        }
    }

    // A bounce spark where a chainsaw hits something that is not a body.
    public class V1SawRicochet : MonoBehaviour, IProjectileImpactBehavior
    {
        public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
        {
            // Server only, and only when the bounce effect is loaded.
            if (!NetworkServer.active || !UkEffects.sawBounce) return;
            if (impactInfo.collider)
            {
                // Impacts on a hurtbox or anything under a CharacterBody make no spark.
                if (impactInfo.collider.GetComponent<HurtBox>() || impactInfo.collider.GetComponentInParent<CharacterBody>()) return;
            }
            // When no usable impact normal is given, the spark faces back along the projectile's
            // flight.
            Vector3 normal = impactInfo.estimatedImpactNormal.sqrMagnitude > 0.001f ? impactInfo.estimatedImpactNormal : -transform.forward;

            EffectManager.SpawnEffect(UkEffects.sawBounce, new EffectData
            {
                origin = impactInfo.estimatedPointOfImpact,
                rotation = Quaternion.LookRotation(normal)
            }, transmit: true);
        }
    }
}
