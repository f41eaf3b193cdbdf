/*
 * Lets a V1Motor character mount one of its own rockets and ride it, steering a stored rocket
 * position and rotation with move input and placing the character on or beside the rocket.
 * TryMount and CatchHookedRocket start a ride, Simulate advances it by dt, and OnGrounded resets
 * the count that makes repeated rides fall sooner. Jumping or sliding dismounts, and a jump
 * re-fires a real rocket from the ride position; a sweep hit sends a ServerBlast to the server.
 * Every way of ending a ride goes through EndRide, which stops the loop sound and destroys the
 * rocket model that is placed in the camera pre-cull.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using EntityStates;
using RoR2.Projectile;
using RoR2.Networking;
using ROUK.Common;
using ROUK.Net;
using ROUK.Projectiles;
using ROUK.Weapons;
using ROUK.Visuals;

namespace ROUK.Movement
{
    public class V1RocketRider : MonoBehaviour, ITeleportHandler
    {
        /// <summary>
        /// RocketSpeed is scaled by K wherever it is used; TurnRate is degrees per second at full
        /// stick.
        /// </summary>
        private const float RocketSpeed = 100f, TurnRate = 165f;
        private V1Motor v1;
        private CharacterBody body;
        private V1WeaponController weapons;
        private Vector3 position, visualOffset;
        private Quaternion rotation;
        /// <summary>
        /// downpull is the Lerp weight from forward flight toward a straight dive. frozenTime
        /// counts the seconds spent halted during the current ride.
        /// </summary>
        private float downpull, frozenTime;
        private bool levelled;
        /// <summary>
        /// Mounts since the last OnGrounded; from the fourth onward, each one raises the starting
        /// downpull.
        /// </summary>
        private int rides;
        private GameObject visual;
        private AudioSource loop;
        public bool riding { get; private set; }
        private static float K => V1Motor.Scale;
         
        private void Awake()
        {
            v1 = GetComponent<V1Motor>();
            body = GetComponent<CharacterBody>();
            weapons = GetComponent<V1WeaponController>();
        }
        
        public void TryMount()
        {
            try
            {
                TryMountInner();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("rocket ride mount: " + e);
            }
        }

        private void TryMountInner()
        {
            // A mount needs authority, being airborne and not rising, and rockets that the weapon
            // controller reports as frozen.
            if (riding || !v1 || !v1.hasAuthority || v1.grounded || v1.motor.velocity.y > 0f)
            {
                return;
            }
            if (!weapons || !weapons.rocketsFrozen)
            {
                return;
            }
            foreach (V1Rocket rocket in V1Rocket.instances)
            {
                if (!rocket)
                {
                    continue;
                }
                ProjectileController pc = rocket.GetComponent<ProjectileController>();
                if (!pc || pc.owner != gameObject)
                {
                    continue;
                }
                // The tip is one K ahead of the rocket's centre. With K = 1, feet 2 units from the
                // tip are within 2.25 and mount the first owned rocket found.
                Vector3 tip = rocket.transform.position + rocket.transform.forward * K;
                if (Vector3.Distance(body.footPosition, tip) < 2.25f * K)
                {
                    Mount(rocket.transform.position, rocket.transform.rotation, rocket.gameObject);
                    break;
                }
            }
        }
        
        public void Mount(Vector3 at, Quaternion facing, GameObject projectile)
        {
            if (riding)
            {
                return;
            }
            riding = true;
            position = at;
            rotation = facing;
            // Starting at -0.5 keeps flight fully forward until downpull climbs past 0. The fourth
            // ride starts at -0.25, and the fifth starts at 0, so it begins diving at once.
            downpull = -0.5f;
            rides++;
            if (rides > 3)
            {
                downpull += 0.25f * (rides - 3);
            }
            // The server is asked to destroy the ridden projectile through a packet, which is sent
            // only when both the projectile and the body have network identities.
            if (projectile)
            {
                NetworkIdentity pni = projectile.GetComponent<NetworkIdentity>();
                if (pni && body.networkIdentity)
                {
                    ServerDestroyProjectile packet = new ServerDestroyProjectile();
                    packet.requester = body.networkIdentity.netId;
                    packet.projectile = pni.netId;
                    NetMessages.Send(packet, true);
                }
            }
            // Levelled-up status carries over from the ridden rocket's ghost; a null projectile
            // starts unlevelled.
            RocketGhostFx ghost = projectile ? projectile.GetComponent<ProjectileController>()?.ghost?.GetComponent<RocketGhostFx>() : null;
            levelled = ghost && ghost.levelledUp;
            frozenTime = 0f;
            visual = UkFx.Spawn("Assets/Prefabs/Attacks and Projectiles/Rocket.prefab", position, rotation, 1f, 0f, null, false);
            UkFx.Solidify(visual);
            if (visual && levelled)
            {
                RocketGhostFx.ShowLevelledUp(visual, false);
            }
            _ = V1Sound.Play("ROUK_RocketRide", gameObject, 1f, 1f, false);
            loop = V1Sound.StartLoop("ROUK_RocketLoop", transform, 1f, 1f, false);
            v1.StopSlideIfSliding();
        }
        
        public void Simulate(float dt)
        {
            try
            {
                SimulateInner(dt);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("rocket ride: " + e);
                EndRide();
            }
        }
        
        private void OnEnable()
        {
            Camera.onPreCull += PlaceVisual;
        }

        private void OnDisable()
        {
            Camera.onPreCull -= PlaceVisual;
        }

        // place the visual in the main camera's pre-cull so it follows the camera's current position
        internal static bool debugFixedVisual;
        private V1FirstPerson firstPerson;

        /// <summary>
        /// In first person, the target is the body position shifted by the camera's offset from its
        /// pivot, so the model keeps up with the camera. visualOffset then puts the rocket back
        /// under the character.
        /// </summary>
        private void PlaceVisual(Camera cam)
        {
            if (!riding || !visual || !v1 || !v1.hasAuthority || debugFixedVisual || cam != Camera.main)
            {
                return;
            }
            Vector3 target = transform.position;
            if (!firstPerson)
            {
                firstPerson = GetComponent<V1FirstPerson>();
            }
            Transform pivotTransform = body.GetComponent<CameraTargetParams>()?.cameraPivotTransform;
            if (firstPerson && !firstPerson.thirdPerson && pivotTransform)
            {
                target = cam.transform.position - (pivotTransform.position - transform.position);
            }
            visual.transform.SetPositionAndRotation(target + visualOffset, rotation);
        }
        
        private void SimulateInner(float dt)
        {
            // While halted, steering still rotates the rocket but velocity stays zero.
            bool halted = weapons && weapons.rocketsFrozen;
            Vector3 input = v1.inputMove, aim = body.inputBank ? body.inputBank.aimDirection : transform.forward;
            // "up" is the aim direction flattened onto the ground, so forward/back input pitches
            // the rocket and sideways input yaws it, both in its local frame. At full right input
            // with dt 0.02, the rocket yaws 3.3 degrees.
            Vector3 right = Vector3.Cross(Vector3.up, aim).normalized, up = Vector3.ProjectOnPlane(aim, Vector3.up).normalized;
            float turnLR = Vector3.Dot(input, right), turnUD = Vector3.Dot(input, up);
            rotation *= Quaternion.Euler(turnUD * TurnRate * dt, turnLR * TurnRate * dt, 0f);
            Vector3 forward = rotation * Vector3.forward;
            if (halted)
            {
                frozenTime += dt;
                // After one second spent frozen in a single ride, the rocket levels up once.
                if (!levelled && frozenTime >= 1f)
                {
                    levelled = true;
                    if (visual)
                    {
                        RocketGhostFx.ShowLevelledUp(visual, true);
                    }
                }
            }
            Vector3 velocity = Vector3.zero;
            if (!halted)
            {
                // The velocity blends from 65 K forward to 100 K straight down, and Lerp clamps
                // the weight to 1. downpull grows by 1 per 4.5 seconds, scaled by 1 + the upward
                // component of the direction, so a vertical climb doubles the rate and descents
                // stay at the base rate.
                velocity = Vector3.Lerp(forward * RocketSpeed * 0.65f * K, Vector3.down * RocketSpeed * K, Mathf.Max(0f, downpull));
                downpull += dt / 4.5f * Mathf.Max(1f, 1f + velocity.normalized.y);
            }
            float step = velocity.magnitude * dt;
            // A 0.4 K sphere is swept over this step's travel. Hitting one of the rider's own
            // hurtboxes is ignored; any other hit explodes, and counts as an enemy hit only when
            // the hurtbox has a health component.
            if (step > 0f && Physics.SphereCast(position, 0.4f * K, velocity / velocity.magnitude, out RaycastHit hit, step, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore))
            {
                HurtBox hb = hit.collider.GetComponent<HurtBox>();
                if (hb == null || !hb.healthComponent || hb.healthComponent.body != body)
                {
                    Explode(hit.point, hb && hb.healthComponent);
                    return;
                }
            }
            position += velocity * dt;
            Vector3 rocketUp = rotation * Vector3.up, pivot = position + forward * K;
            // The character sits 2 K above the rocket when a 4 K upward cast from one K ahead is
            // clear; otherwise it sits at that forward point. visualOffset keeps the rocket
            // position relative to the character for PlaceVisual.
            Vector3 target = Physics.Raycast(pivot, rocketUp, 4f * K, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? position + forward * K : position + rocketUp * 2f * K + forward * K;
            v1.motor.Motor.SetPosition(target);
            v1.motor.velocity = velocity;
            visualOffset = position - target;
            if (visual && debugFixedVisual)
            {
                visual.transform.SetPositionAndRotation(position, rotation);
            }

            // Jump takes priority over slide when both are pressed on the same step.
            if (v1.inputJump)
            {
                Dismount();
                v1.RocketJumpOff();
            }
            else if (v1.inputSlidePressed)
            {
                Dismount();
                v1.SlamOffRocket();
            }
        }
        
        /// <summary>
        /// The ride ends first, so the loop and model are gone before the replacement rocket is
        /// fired at the ride's speed of 100 K, carrying the levelled flag on to the next rocket.
        /// </summary>
        private void Dismount()
        {
            EndRide();
            if (levelled)
            {
                V1Rocket.MarkNextLevelled(gameObject);
            }
            _ = ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = V1Projectiles.rocket,
                position = position,
                rotation = rotation,
                owner = gameObject,
                damage = body.damage * 4f * V1Config.DamageScale.Value,
                crit = body.RollCrit(),
                force = 2500f,
                useSpeedOverride = true,
                speedOverride = RocketSpeed * K
            });
        }
        
        /// <summary>
        /// at is always set to the last ride position, even when the method returns false.
        /// </summary>
        public bool TakeRocket(out Vector3 at)
        {
            at = position;
            if (!riding)
            {
                return false;
            }
            EndRide();
            return true;
        }
        
        private void Explode(Vector3 at, bool enemy)
        {
            EndRide();
            // An enemy hit deals a 6-radius blast at 4x body damage times the configured scale;
            // any other hit sends a 0.01 radius with no damage or force. The rider is hit with
            // radius 6 either way.
            float radius = enemy ? 6f : 0.01f, damage = enemy ? body.damage * 4f * V1Config.DamageScale.Value : 0f, force = enemy ? 2500f : 0f;
            ServerBlast packet = new ServerBlast();
            packet.attacker = body.networkIdentity.netId;
            packet.position = at;
            packet.radius = radius;
            packet.damage = damage;
            packet.crit = body.RollCrit();
            packet.force = force;
            packet.procCoefficient = 1f;
            packet.damageType = 0UL;
            packet.effect = enemy ? (byte)7 : (byte)10;
            packet.effectScale = 6f;
            packet.falloff = false;
            NetMessages.Send(packet, true);
            V1Explosions.HitSelf(v1, at, 6f, !enemy);
        }

        /// <summary>
        /// The rider mounts at its feet when the rocket point is within 45 degrees of straight down
        /// or jump is held; a null projectile means nothing is destroyed and the ride starts
        /// unlevelled. Otherwise a full blast fires at the body, which is launched up with 60 * 100
        /// / 8 = 750, and the configured self-damage fraction is sent when it is above 0.
        /// </summary>
        public void CatchHookedRocket(Vector3 rocketPoint, Quaternion rocketRotation, bool jumpHeld)
        {
            if (!v1 || !v1.hasAuthority)
            {
                return;
            }
            Vector3 footCenter = body.footPosition;
            bool adjacent = Vector3.Angle(Vector3.down, rocketPoint - transform.position) < 45f;
            if (!riding && (adjacent || jumpHeld))
            {
                Mount(footCenter, rocketRotation, null);
                return;
            }
            ServerBlast packet = new ServerBlast();
            packet.attacker = body.networkIdentity.netId;
            packet.position = transform.position;
            packet.radius = 6f;
            packet.damage = body.damage * 4f * V1Config.DamageScale.Value;
            packet.crit = body.RollCrit();
            packet.force = 2500f;
            packet.procCoefficient = 1f;
            packet.damageType = 0UL;
            packet.effect = v1.grounded ? (byte)1 : (byte)7;
            packet.effectScale = 6f;
            packet.falloff = false;
            NetMessages.Send(packet, true);
            v1.LaunchUltrakill(Vector3.up * 60f * RocketSpeed / 8f, 8f, 0f);
            float selfDamage = V1Config.ExplosionSelfDamage.Value;
            if (selfDamage > 0f && body.networkIdentity)
            {
                ServerSelfDamage hurt = new ServerSelfDamage();
                hurt.target = body.networkIdentity.netId;
                hurt.fraction = selfDamage;
                hurt.position = transform.position;
                NetMessages.Send(hurt, true);
            }
        }

        public void OnGrounded()
        {
            rides = 0;
        }

        /// <summary>
        /// Safe to call repeatedly, since it returns at once when no ride is active.
        /// </summary>
        public void EndRide()
        {
            if (!riding)
            {
                return;
            }
            riding = false;
            V1Sound.StopLoop(ref loop);
            if (visual)
            {
                Destroy(visual);
            }
        }

        /// <summary>
        /// A teleport ends the ride, so the next Simulate does not snap the character back to the
        /// old rocket position.
        /// </summary>
        public void OnTeleport(Vector3 oldPosition, Vector3 newPosition)
        {
            EndRide();
        }

        private void OnDestroy()
        {
            EndRide();
        }

    }
}
