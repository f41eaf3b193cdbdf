using System.Collections.Generic;
using ROUK.Common;
using ROUK.Movement;
using RoR2;
using UnityEngine;

namespace ROUK.Visuals
{
    // Flies the harpoon visual from the caster to the point it struck and then leaves it stuck
    // there. A harpoon that struck a target drills into it for a while before it breaks off.
    public class UkHarpoonEffect : MonoBehaviour
    {
        public const string Prefab = "Assets/Prefabs/Attacks and Projectiles/Harpoon Malicious.prefab";

        // Played where the harpoon breaks off once it is done drilling.
        private const string Break = "Assets/Particles/Breaks/BreakParticleMetalSaw.prefab";

        // Units per second of a normal shot.
        private const float Speed = 250f;

        // Units per second of a punched harpoon.
        private const float PunchedSpeed = 150f;

        // Downward acceleration of a normal shot.
        private const float Gravity = 40f;

        // Degrees per second the harpoon turns about its own z while drilling.
        private const float Spin = 14400f;

        // How long a harpoon that drills into nothing stays before it goes.
        private const float MissLifetime = 5f;

        /// <summary>
        /// Every live harpoon, so that a punched one can find a stuck one near its start. Entries
        /// leave in OnDestroy, whichever way the harpoon ends.
        /// </summary>
        private static readonly List<UkHarpoonEffect> instances = new List<UkHarpoonEffect>();

        private float speed = Speed;

        private Transform visual;
        private TrailRenderer trail;
        private Vector3 start, end;
        // What the harpoon struck, the visual is parented under it while drilling.
        private Transform target;
        private float travel, length;
        // How long the harpoon drills once it lands, 0 if it drills nothing.
        private float drillTime;
        // What is left of that drilling time.
        private float drillLeft;
        // How long the flight has been running.
        private float age;
        // How long the flight takes to reach its end point.
        private float flight;
        // Starting velocity, worked back so the path ends at the end point after the flight time.
        private Vector3 launch;
        private Vector3 gravity;
        private bool stuck;
        private AudioSource drillSound;

        void Start()
        {
            EffectComponent ec = GetComponent<EffectComponent>();
            EffectData ed = ec ? ec.effectData : null;
            start = ed != null ? ed.start : transform.position;
            // With no effect data the harpoon flies 50 units straight ahead of this object.
            end = ed != null ? ed.origin : transform.position + transform.forward * 50f;
            // A negative drill time counts as no drilling.
            drillTime = ed != null ? Mathf.Max(0f, ed.genericFloat) : 0f;
            GameObject struck = ed != null ? ed.ResolveHurtBoxReference() : null;
            target = struck ? struck.transform : null;

            length = Vector3.Distance(start, end);

            // A punched harpoon pulls out the nearest one still drilling close to where it starts.
            bool punched = ed != null && (ed.genericUInt & 1u) != 0;

            if (punched)
            {
                speed = PunchedSpeed;

                UkHarpoonEffect wound = null;
                // Only a drilling harpoon closer than 12 scaled units to this one's start can be
                // pulled out, and only the closest of those.
                float nearest = 12f * V1Motor.Scale;
                foreach (UkHarpoonEffect other in instances)
                {
                    // Skips destroyed entries, this harpoon, ones still flying, ones that drill
                    // nothing or have finished, and ones whose visual is gone.
                    if (!other || other == this || !other.stuck || other.drillLeft <= 0f || !other.visual)
                        continue;

                    float distance = Vector3.Distance(other.visual.position, start);
                    if (distance < nearest)
                    {
                        nearest = distance;
                        wound = other;
                    }
                }

                if (wound)
                    wound.PullOut();
            }

            instances.Add(this);

            // The flight time comes from the effect's scale when it is given.
            flight = ed != null && ed.scale > 0.01f ? ed.scale : length / (speed * V1Motor.Scale);

            // Starting velocity from the constant-acceleration path, so the harpoon reaches the end
            // point after exactly the flight time. A punched one flies in a straight line.
            gravity = punched ? Vector3.zero : Vector3.down * Gravity * V1Motor.Scale;
            // Solves end = start + launch·T + ½·g·T² for launch. With end 100 units ahead on level
            // ground, T 0.4 and gravity 40, launch is 250 forward and 8 up. Max stops a division
            // by zero when start equals end and no scale is given.
            launch = (end - start - 0.5f * gravity * flight * flight) / Mathf.Max(flight, 0.01f);

            GameObject prefab = UkFx.Spawn(Prefab, start, Util.QuaternionSafeLookRotation(launch),
                V1Motor.Scale, 0f, null, true);
            if (!prefab)
            {
                // Without a visual there is nothing to fly or stick.
                Destroy(gameObject);
                return;
            }
            visual = prefab.transform;

            trail = prefab.GetComponent<TrailRenderer>();
            if (trail)
            {
                Material look = UkFx.UkLookMaterial(trail.sharedMaterial);
                if (look)
                    trail.sharedMaterial = look;
                trail.widthMultiplier *= V1Motor.Scale;
                trail.Clear();
                // Cleared and held off so no streak trails back to the spawn point. It turns on
                // once the harpoon is 4 scaled units out.
                trail.emitting = false;
            }
        }

        void Update()
        {
            // The visual can go without this object, for instance when the target it is parented
            // under is destroyed.
            if (!visual)
            {
                Destroy(gameObject);
                return;
            }

            float frame = Time.deltaTime;
            age += frame;

            if (!stuck)
            {
                // Position along the path at the time flown so far, facing along the velocity.
                float fromStart = Mathf.Min(age, flight);
                // The same path the launch velocity was solved for. Capping the time at the flight
                // time keeps the last frame from overshooting the end.
                visual.position = start + launch * fromStart + 0.5f * gravity * fromStart * fromStart;
                visual.rotation = Util.QuaternionSafeLookRotation(launch + gravity * fromStart);
                // Speed times time, not the length of the arc. It only delays the trail.
                travel = speed * V1Motor.Scale * fromStart;

                if (trail && !trail.emitting && travel >= 4f * V1Motor.Scale)
                    trail.emitting = true;

                if (age < flight)
                    return;

                // Snapped to the exact end point so that small errors along the path don't carry
                // over.
                visual.position = end;
                stuck = true;

                if (trail)
                    trail.emitting = false;

                // Drills only if it struck something and a drill time was given. It is parented
                // with its world pose kept, so it stays where it landed and follows the target.
                if (target && drillTime > 0f)
                {
                    // Stuck in the target: follow it and drill for the drill time.
                    visual.SetParent(target, true);
                    V1Sound.PlayAt("ROUK_HarpoonPierce", visual.position, 1f);

                    drillLeft = drillTime;
                    drillSound = V1Sound.StartLoop("ROUK_DrillLoop", visual, 1f, 1f, false);
                }
                else
                {
                    V1Sound.PlayAt("ROUK_HarpoonStop", visual.position, 1f);
                    drillLeft = 0f;
                }

                // From the next frame on, a drilling harpoon whose target is gone breaks off at
                // once. One that drilled nothing breaks off once age reaches MissLifetime, and age
                // counts from the start of the flight.
                return;
            }

            // Drilling into the target until the drill time runs out.
            if (drillTime > 0f && target)
            {
                // Checked before the decrement, so the break comes one frame after the time runs
                // out.
                if (drillLeft <= 0f)
                {
                    Finish();
                    return;
                }

                drillLeft -= frame;

                // 14400 degrees is 40 turns a second. The drill pitch goes from 1 when drilling
                // starts to 1.5 when it ends.
                visual.Rotate(Vector3.forward, Spin * frame, Space.Self);

                // The drill sound rises in pitch as the drilling runs out.
                if (drillSound)
                    drillSound.pitch = 1.5f - Mathf.Clamp01(drillLeft / drillTime) / 2f;
            }
            // The target is gone, or nothing was hit and the harpoon has stayed long enough.
            else if (drillTime > 0f || age >= MissLifetime)
                Finish();
        }

        // Breaks the harpoon off where it is and removes it.
        private void Finish()
        {
            if (visual)
            {
                UkFx.Spawn(Break, visual.position, visual.rotation, V1Motor.Scale, 3f, null, true);
                Destroy(visual.gameObject);
            }
            V1Sound.StopLoop(ref drillSound);
            Destroy(gameObject);
        }

        // Removes the harpoon at once, without the break effect.
        private void PullOut()
        {
            if (visual)
                Destroy(visual.gameObject);
            V1Sound.StopLoop(ref drillSound);
            Destroy(gameObject);
        }

        void OnDestroy()
        {
            // Removed on every path, including destruction from outside.
            instances.Remove(this);

            V1Sound.StopLoop(ref drillSound);

            // A visual parented under what it hit, gone before its own timers were.
            if (visual)
                Destroy(visual.gameObject);
        }
    }
}
