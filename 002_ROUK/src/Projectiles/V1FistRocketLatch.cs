using ROUK.Common;
using ROUK.Movement;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Projectiles
{
    /// <summary>
    /// Lets the Spiked Fist catch its owner's own rockets in flight and stick to them.
    ///
    /// The fist's <see cref="RoR2.Projectile.ProjectileStickOnImpact"/> is told to stick to whichever
    /// rocket passes close enough to the path it flew this step.
    /// </summary>
    public class V1FistRocketLatch : MonoBehaviour
    {
        /// <summary>How close a rocket has to pass to the fist's path to be caught.</summary>
        public const float Reach = 1.5f;

        private ProjectileController controller;
        private ProjectileStickOnImpact stick;
        private bool isV1;

        /// <summary>Where the fist was on the last physics step, to step over rockets flown through.</summary>
        private Vector3 lastPosition;

        private EntityStateMachine machine;

        public static void Init()
        {
            GameObject proto = null;
            try
            {
                // This prefab is treated as the Spiked Fist, and the latch is added to the prefab
                // so every fist fired from it carries one.
                proto = V1Assets.Load<GameObject>("RoR2/Base/Loader/LoaderYankHook.prefab");
            }
            catch (System.Exception e)
            {
                // A rename or a failed load means the fist loses its rocket latch, nothing more.
                Plugin.Log.LogWarning("ROUK: Spiked Fist hook didn't load: " + e.Message);
            }
            if (proto && !proto.GetComponent<V1FistRocketLatch>())
                proto.AddComponent<V1FistRocketLatch>();
        }

        private void Start()
        {
            controller = GetComponent<ProjectileController>();
            stick = GetComponent<ProjectileStickOnImpact>();
            // Worked out once, at spawn.
            isV1 = controller && controller.owner && controller.owner.GetComponent<V1Motor>();
            lastPosition = transform.position;
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || !isV1 || !stick || stick.stuck) return;
            if (!V1Config.SpikedFistGrabsRockets.Value) return;

            if (!machine) machine = GetComponent<EntityStateMachine>();
            // Only catches while it's flying out.
            if (machine && machine.state != null && machine.state.GetType().Name != "FlyState")
            {
                lastPosition = transform.position;
                return;
            }

            Vector3 from = lastPosition;
            Vector3 to = transform.position;
            lastPosition = to;

            foreach (V1Rocket rocket in V1Rocket.instances)
            {
                if (!rocket) continue;
                ProjectileController rocketController = rocket.GetComponent<ProjectileController>();
                // Only rockets with the same owner as the fist are caught.
                if (!rocketController || rocketController.owner != controller.owner) continue;

                // Nearest point on the path the fist travelled this step, so a fast fist can't pass a
                // rocket between two steps.
                Vector3 step = to - from;
                // Projects the rocket onto this step's path, clamped to the segment. For a step
                // from (0,0,0) to (4,0,0) and a rocket at (3,1,0), t is 0.75 and the gap is 1,
                // which is inside Reach. A zero-length step tests from its start point.
                float t = step.sqrMagnitude > 0 ? Mathf.Clamp01(Vector3.Dot(rocket.transform.position - from, step) / step.sqrMagnitude) : 0f;
                if ((rocket.transform.position - (from + step * t)).sqrMagnitude > Reach * Reach) continue;

                Collider col = rocket.GetComponentInChildren<Collider>();
                if (!col) continue;

                stick.ignoreProjectiles = false;
                stick.ignoreWorld = false;
                // No ground check - the distance test above is what decides.
                stick.distanceFromGround = -1f;
                // Stops at the first rocket it sticks to.
                if (stick.TrySticking(col, -transform.forward)) return;
            }
        }
    }
}
