/*
 * Moves a charge by hand on the server each fixed step. On its first step it takes its speed from
 * ProjectileSimple or the rigidbody, whichever is faster, and turns off rigidbody physics. Each
 * later step adds gravity, sphere-casts the step's path, and passes the nearest valid hit to
 * OnContact, which acts according to the impact mode. A charge that has stopped after sticking
 * follows the collider it struck. Relaunch, Punch and Hook clear the stopped and stuck state and
 * set a new velocity, and Explode fires its blast once and then destroys the charge.
 */
using RoR2;
using RoR2.Projectile;
using ROUK.Movement;
using ROUK.Net;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Projectiles
{
    /// <summary>
    /// Thrown charge flown by hand: arcs under gravity and, on contact, explodes,
    /// sticks, douses or settles depending on its impact mode.
    /// </summary>
    [RequireComponent(typeof(ProjectileController))]
    public class V1Ballistic : MonoBehaviour
    {
        public enum Impact { Land, Explode, Stick, Douse }

        public bool      gravity            = true;
        public bool      hitCharacters      = true;
        public float     radius             = 0.2f;
        public float     explosionRadius    = 8f;
        public byte      explosionEffect    = 2;
        public Impact    impact;
        /// <summary>
        /// True only after a Stick contact, and until Relaunch, Punch or Hook clears stopped.
        /// </summary>
        public bool      isStuck            => stopped && impact == Impact.Stick;
        public Collider  stuckCollider      { get; private set; }

        // The face struck, in the stuck object's space; follows it while it stays on it.
        // Meaningful only while stuck.
        Vector3 stuckNormalLocal = Vector3.up;
        public Vector3 stuckNormal
        {
            get
            {
                // Before any stick, or once the stuck object is gone, this returns the stored
                // local normal unchanged, which defaults to world up.
                if (!stuckTo) return stuckNormalLocal;
                return stuckTo.TransformDirection(stuckNormalLocal);
            }
        }

        ProjectileController controller;
        ProjectileDamage     damage;
        ProjectileSimple     simple;
        Rigidbody            rb;
        Vector3              velocity;
        /// <summary>
        /// started marks that the first-step setup has run, stopped ends flight and casting, and
        /// exploded keeps Explode to one blast.
        /// </summary>
        bool                 started, stopped, exploded;
        Transform            stuckTo;
        Vector3              stuckOffset;
        Quaternion           stuckRotation;

        void Awake()
        {
            controller = GetComponent<ProjectileController>();
            damage     = GetComponent<ProjectileDamage>();
            simple     = GetComponent<ProjectileSimple>();
            rb         = GetComponent<Rigidbody>();
        }

        void FixedUpdate()
        {
            // Clients skip this entirely, so flight, contact and sticking happen only on the
            // server.
            if (!NetworkServer.active) return;
            if (!started)
            {
                started = true;
                float speed = simple ? simple.desiredForwardSpeed : 0f;
                // The faster of the two speeds wins. For example, desiredForwardSpeed 50 and a
                // rigidbody moving at 60 give a speed of 60.
                if (rb && rb.velocity.sqrMagnitude > speed * speed) speed = rb.velocity.magnitude;
                velocity = transform.forward * speed;
                if (simple) { simple.updateAfterFiring = false; simple.enabled = true; }
                // A kinematic rigidbody without gravity leaves the transform to this script alone.
                if (rb) { rb.isKinematic = true; rb.useGravity = false; }
            }
            if (stopped)
            {
                if (stuckTo)
                {
                    // Re-pins the charge each step using the offset and relative rotation recorded
                    // in OnContact, so it rides along with a moving object.
                    transform.position = stuckTo.TransformPoint(stuckOffset);
                    transform.rotation = stuckTo.rotation * stuckRotation;
                }
                return;
            }

            float dt = Time.fixedDeltaTime;
            // At Scale 1 and a dt of 0.02, this adds 0.8 to the downward speed each step.
            if (gravity) velocity += Vector3.down * 40f * V1Motor.Scale * dt;

            float step = velocity.magnitude * dt;
            if (step > 0f)
            {
                // Characters are only tested when hitCharacters is set.
                int mask = (int)LayerIndex.world.mask | (hitCharacters ? (int)LayerIndex.entityPrecise.mask : 0);
                var hits = Physics.SphereCastAll(transform.position, radius, velocity.normalized, step, mask, QueryTriggerInteraction.Ignore);
                RaycastHit hit = default;
                bool any = false;
                foreach (var candidate in hits)
                {
                    if (!candidate.collider) continue;
                    var hurtBox = candidate.collider.GetComponent<HurtBox>();
                    if (hurtBox)
                    {
                        var hc = hurtBox.healthComponent;
                        // Skips hurtboxes with no health component, the owner's own body, and any
                        // teammate.
                        if (!hc || (controller.owner && hc.gameObject == controller.owner)) continue;
                        if (controller.teamFilter && hurtBox.teamIndex == controller.teamFilter.teamIndex) continue;
                    }
                    else if (candidate.collider.isTrigger)
                    {
                        continue;
                    }
                    // SphereCastAll returns hits in no set order, so the nearest one is kept here.
                    if (!any || candidate.distance < hit.distance) { hit = candidate; any = true; }
                }
                if (any)
                {
                    // A hit with distance 0 means the sphere already overlapped the collider at
                    // the start, and its point is not usable, so the current position is used
                    // instead.
                    var point = hit.distance > 0f ? hit.point : transform.position;
                    OnContact(hit, point);
                    // Returning here skips the normal move, so any position OnContact sets is kept
                    // for this step.
                    return;
                }
            }

            transform.position += velocity * dt;
            // A Land charge keeps its rotation, while the other modes face along their flight.
            if (velocity.sqrMagnitude > 0.01f && impact != Impact.Land)
                transform.rotation = Quaternion.LookRotation(velocity);
        }

        void OnContact(RaycastHit hit, Vector3 point)
        {
            switch (impact)
            {
                case Impact.Explode:
                    // The charge is moved to the contact point first, so the blast is centred on
                    // the impact.
                    transform.position = point;
                    Explode();
                    break;
                case Impact.Douse:
                {
                    // Soaks whoever it lands on, otherwise leaves a puddle.
                    var hurtBox = hit.collider ? hit.collider.GetComponent<HurtBox>() : null;
                    if (hurtBox && hurtBox.healthComponent)
                        V1Gasoline.Soak(hurtBox.healthComponent.body);
                    else if (!hurtBox)
                        V1Oil.Spill(controller.owner, point, hit.normal);
                    // The charge is removed in every Douse case, whether or not it soaked or
                    // spilled anything.
                    Destroy(gameObject);
                    break;
                }
                case Impact.Stick:
                    stopped = true;
                    transform.position = point;
                    stuckTo     = hit.collider.transform;
                    stuckCollider = hit.collider;
                    stuckOffset = stuckTo.InverseTransformPoint(point);
                    // A zero normal, which comes from a start-overlap hit, falls back to up.
                    stuckNormalLocal = stuckTo.InverseTransformDirection(hit.normal.sqrMagnitude > 0f ? hit.normal.normalized : Vector3.up);
                    // Stored relative to the struck object, so that FixedUpdate can rebuild the
                    // world rotation from it.
                    stuckRotation = Quaternion.Inverse(stuckTo.rotation) * transform.rotation;
                    break;
                default:
                {
                    // A normal.y below 0.5 means the surface is tilted more than 60° from flat.
                    // For example, a wall with normal (1,0,0) bounces the charge back at 40%
                    // speed, while a floor with normal (0,1,0), or a zero normal, settles it.
                    if (hit.normal.y < 0.5f && hit.normal.sqrMagnitude > 0f)
                    {
                        velocity = Vector3.Reflect(velocity, hit.normal) * 0.4f;
                        // The charge is pushed out past its radius so the next cast doesn't start
                        // inside the wall.
                        transform.position = point + hit.normal * (radius + 0.05f);
                    }
                    else
                    {
                        stopped = true;
                        transform.position = point + hit.normal * radius;
                        // A settled charge stays put for half a second and is then removed.
                        Destroy(gameObject, 0.5f);
                    }
                    break;
                }
            }
        }

        public void Relaunch(Vector3 position, Vector3 newVelocity)
        {
            stopped = false;
            stuckTo = null;
            // With started set, the first-step setup can't replace the new velocity with the fired
            // speed.
            started = true; // keep the fired velocity
            transform.position = position;
            velocity = newVelocity;
            // Each call adds five seconds to the ProjectileSimple lifetime.
            if (simple) simple.lifetime += 5f;
        }

        /// <summary>Launched hard by a punch: straight along, free of gravity.</summary>
        public bool punched { get; private set; }

        public void Punch(Vector3 direction, float speed)
        {
            punched = true;
            stopped = false;
            stuckTo = null;
            started = true;
            // Gravity stays off after a punch, because nothing in this class turns it back on.
            gravity = false;
            velocity = direction.normalized * speed;
            transform.rotation = Quaternion.LookRotation(direction);
            if (simple) simple.lifetime += 5f;
        }

        /// <summary>Sets the charge flying again with the given velocity.</summary>
        public void Hook(Vector3 newVelocity)
        {
            stopped  = false;
            stuckTo  = null;
            started  = true;
            velocity = newVelocity;
            // LookRotation is skipped for a near-zero velocity, so the rotation is left unchanged.
            if (newVelocity.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.LookRotation(newVelocity);

            if (simple) simple.lifetime += 5f;
        }

        public void Explode()
        {
            // The `!this` check and the exploded flag let a charge already blown up this frame be
            // called safely without firing a second blast.
            if (!NetworkServer.active || !this || exploded) return;
            exploded = true;
            var owner = controller.owner;
            var ownerBody = owner ? owner.GetComponent<CharacterBody>() : null;
            new BlastAttack
            {
                // The owner may be null, in which case the blast has no attacker.
                attacker       = owner,
                inflictor      = gameObject,
                teamIndex      = controller.teamFilter ? controller.teamFilter.teamIndex : TeamIndex.Player,
                position       = transform.position,
                radius         = explosionRadius,
                baseDamage     = damage ? damage.damage : (ownerBody ? ownerBody.damage : 12f),
                crit           = damage && damage.crit,
                baseForce      = damage ? damage.force : 1000f,
                procCoefficient = 1f,
                damageType     = damage ? damage.damageType : DamageType.Generic,
                falloffModel   = BlastAttack.FalloffModel.None,
                attackerFiltering = AttackerFiltering.NeverHitSelf
            }.Fire();
            // 1:1 with the blast so what you see's what hurts.
            var blast = BlastEffects.Get(explosionEffect);
            // The effect is scaled to explosionRadius, and nothing is shown if BlastEffects has no
            // entry for the index.
            if (blast) EffectManager.SpawnEffect(blast, new EffectData { origin = transform.position, scale = explosionRadius }, true);
            Destroy(gameObject);
        }
    }
}
