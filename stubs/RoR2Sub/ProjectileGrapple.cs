// Stand-in for the phases of the game's grapple (RoR2.Projectile.ProjectileGrappleController's FlyState,
// GripState, YankState and ReturnState, run by the grapple's own state machine): it flies until it sticks or
// passes its travel distance; stuck in a light body (one with a motor, not a champion) it yanks that body to
// its owner, stuck in anything else it pulls its owner to it; then it lets go, flies back and is gone at the owner.
using EntityStates;
using UnityEngine;

namespace RoR2.Projectile
{
    public partial class ProjectileGrappleController
    {
        const float pullSpeed = 40f, returnSpeed = 80f, nearDistance = 3f, maxPullTime = 3f;

        CharacterBody Owner()
        {
            var controller = GetComponent<ProjectileController>();
            return controller && controller.owner ? controller.owner.GetComponent<CharacterBody>() : null;
        }

        public abstract class GrappleState : EntityState
        {
            protected ProjectileGrappleController grapple;
            protected CharacterBody owner;

            public override void OnEnter()
            {
                base.OnEnter();
                grapple = GetComponent<ProjectileGrappleController>();
                owner = grapple.Owner();
            }

            public override void FixedUpdate()
            {
                base.FixedUpdate();
                if (!owner) Destroy(gameObject);
                else Step();
            }

            protected abstract void Step();

            protected static void Pull(CharacterBody body, Vector3 to)
            {
                var motor = body.characterMotor;
                if (motor) motor.velocity = (to - body.corePosition).normalized * pullSpeed;
            }
        }

        public class FlyState : GrappleState
        {
            protected override void Step()
            {
                var stick = GetComponent<ProjectileStickOnImpact>();
                if (stick && stick.stuck)
                {
                    var hurt = transform.parent ? transform.parent.GetComponentInParent<HurtBox>() : null;
                    var victim = hurt && hurt.healthComponent ? hurt.healthComponent.body : null;
                    outer.SetNextState(victim && victim.characterMotor && !victim.isChampion ? new YankState { victim = victim } : (EntityState)new GripState());
                }
                else if ((transform.position - owner.corePosition).magnitude > grapple.maxTravelDistance) outer.SetNextState(new ReturnState());
            }
        }

        // The owner is pulled to the hook until it is near or the pull times out.
        public class GripState : GrappleState
        {
            protected override void Step()
            {
                Pull(owner, transform.position);
                if ((transform.position - owner.corePosition).magnitude < nearDistance + owner.radius || fixedAge > maxPullTime)
                    outer.SetNextState(new ReturnState());
            }
        }

        // The body hooked is pulled to the owner until it is near or the pull times out.
        public class YankState : GrappleState
        {
            public CharacterBody victim;

            protected override void Step()
            {
                if (victim) Pull(victim, owner.corePosition);
                if (!victim || (victim.corePosition - owner.corePosition).magnitude < nearDistance + owner.radius || fixedAge > maxPullTime)
                    outer.SetNextState(new ReturnState());
            }
        }

        // The hook lets go, its collider off, and flies back; it is gone when it reaches the owner.
        public class ReturnState : GrappleState
        {
            public override void OnEnter()
            {
                base.OnEnter();
                transform.SetParent(null, true);
                var collider = GetComponent<Collider>();
                if (collider) collider.enabled = false;
                var body = GetComponent<Rigidbody>();
                if (body) { body.velocity = Vector3.zero; body.isKinematic = true; }
            }

            protected override void Step()
            {
                var to = owner.corePosition - transform.position;
                float step = returnSpeed * Time.fixedDeltaTime;
                if (to.magnitude <= step) Destroy(gameObject);
                else transform.position += to.normalized * step;
            }
        }
    }
}
