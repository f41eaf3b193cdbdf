/*
 * On the server, lets a grapple hook fired by a V1 owner catch that same owner's rockets in
 * flight. Init attaches the component to Loader's hook prefab. Start caches the hook's controller
 * and stick components and records whether the owner has a V1Motor. FixedUpdate then sweeps the
 * segment travelled since the last physics step and sticks the hook to the first matching rocket
 * within Reach.
 */
using R2API;
using RoR2;
using RoR2.Projectile;
using ROUK.Common;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace ROUK.Projectiles
{
    public class V1FistRocketLatch : MonoBehaviour
    {
        /// <summary>A rocket passing this close to the hook's path is
        /// taken.</summary>
        public const float Reach = 1.5f;

        private ProjectileController controller;
        private ProjectileStickOnImpact stick;
        private bool isV1;
        private Vector3 lastPosition;
        private EntityStateMachine machine;

        /// <summary>Adds the latch to Loader's grapple hook prefab.</summary>
        public static void Init()
        {
            GameObject hook = null;
            // A failed load is logged and skipped instead of thrown, so the rest of startup
            // continues.
            try
            {
                hook = V1Assets.Load<GameObject>("RoR2/Base/Loader/LoaderYankHook.prefab");
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("ROUK: Spiked Fist hook didn't load: " + ex.Message);
            }
            // This check keeps a second Init from adding a duplicate component.
            if (hook && !hook.GetComponent<V1FistRocketLatch>())
            {
                hook.AddComponent<V1FistRocketLatch>();
            }
        }

        private void Start()
        {
            controller = GetComponent<ProjectileController>();
            stick = GetComponent<ProjectileStickOnImpact>();
            // Checked only once, so an owner that is set after Start is not seen.
            isV1 = controller && controller.owner
                   && controller.owner.GetComponent<Movement.V1Motor>();
            lastPosition = transform.position;
        }

        private void FixedUpdate()
        {
            // The latch stops working once the hook is stuck, and whenever the config turns the
            // feature off.
            if (!NetworkServer.active || !isV1 || !stick || stick.stuck || !V1Config.SpikedFistGrabsRockets.Value)
            {
                return;
            }
            // only while the hook is still flying
            if (!machine)
            {
                machine = GetComponent<EntityStateMachine>();
            }
            // The state is compared by type name. Outside FlyState the position is still recorded,
            // so the next sweep starts here instead of from a stale point.
            if (machine && machine.state != null && machine.state.GetType().Name != "FlyState")
            {
                lastPosition = transform.position;
                return;
            }

            // sweeps its own path every physics step, not just where it
            // happens to be now: a rocket is only ever in one place for
            // a fraction of a second, and would slip past between ticks
            Vector3 from = lastPosition;
            Vector3 to = transform.position;
            lastPosition = to;
            Vector3 delta = to - from;

            foreach (V1Rocket rocket in V1Rocket.instances)
            {
                if (!rocket)
                {
                    continue;
                }
                ProjectileController rocketController = rocket.GetComponent<ProjectileController>();
                // Only rockets with the same owner as the hook can be taken.
                if (!rocketController || rocketController.owner != controller.owner)
                {
                    continue;
                }
                Vector3 rocketPosition = rocket.transform.position;
                // Projects the rocket onto the swept segment and clamps the result to the
                // segment's ends. For a step from (0,0,0) to (10,0,0) and a rocket at (4,1,0),
                // along is 0.4 and the closest point is (4,0,0). The squared distance is 1, inside
                // 1.5² = 2.25, so the rocket is taken. A zero-length step measures from the start
                // point.
                float along = delta.sqrMagnitude > 0f
                                  ? Mathf.Clamp01(Vector3.Dot(rocketPosition - from, delta) / delta.sqrMagnitude)
                                  : 0f;
                if ((rocketPosition - (from + delta * along)).sqrMagnitude > Reach * Reach)
                {
                    continue;
                }
                Collider collider = rocket.GetComponentInChildren<Collider>();
                if (!collider)
                {
                    continue;
                }
                // Loosens the stick component so it accepts a projectile's collider; these
                // settings stay changed even if the attempt fails.
                stick.ignoreProjectiles = false;
                stick.ignoreWorld = false;
                stick.distanceFromGround = -1f;

                // backwards along the hook's own travel
                if (stick.TrySticking(collider, -transform.forward))
                {
                    // The sweep stops at the first rocket the hook sticks to.
                    return;
                }
            }
        }
    }
}
