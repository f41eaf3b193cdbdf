/*
 * Replaces the character's stock movement with its own model of walking, air strafing, dashes,
 * slides, slams, wall clings and several jump types, then writes the result into the
 * CharacterMotor it sits beside. Input fields are set from outside, then Simulate runs one tick on
 * the authoritative copy: it updates timers, stamina, wall contact and slam windows, handles jump,
 * slide and dash input, applies ground/air or dash/slide motion, clinging, gravity and the fall
 * clamp, and stores motor.velocity. FixedUpdate runs on every copy; it estimates velocity from
 * position for footsteps and, on the authority, sends a flag byte whenever it changes so other
 * copies answer the synced properties from it. Public launch methods let other code push or
 * redirect the character, and a static map finds this component from its motor. Every speed,
 * distance and gravity value is multiplied by the configured world scale.
 */
using System;
using System.Collections.Generic;
using EntityStates.Loader;
using KinematicCharacterController;
using R2API.Networking.Interfaces;
using ROUK.Common;
using ROUK.Net;
using ROUK.States;
using RoR2;
using RoR2.Audio;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Movement
{
    [RequireComponent(typeof(CharacterMotor))]
    public class V1Motor : MonoBehaviour
    {
        /// <summary>
        /// Every Uk constant is multiplied by this factor (called k in methods) before use, so
        /// changing the config rescales speeds, distances and gravity together.
        /// </summary>
        public static float Scale => V1Config.WorldScale.Value;

        //b.step.constant = 0.008f.
        private const float UkStep = 0.008f;

        //b.walkSpeed = 0.1375f * 120.
        private const float UkWalkSpeed = 16.5f;
        private const float UkSlowWalkSpeed = 7.5f;

        //0.1375f * 360
        private const float UkDashSpeed = 49.5f;
        /// <summary>
        /// Seconds a dash lasts; it is also reused as the jump cooldown and the pre-slide resample
        /// delay.
        /// </summary>
        private const float UkDashDuration = 0.2f;

        /// <summary>
        /// Base slide speed; preSlideSpeed is stored as a multiple of it, so a value of 2 means
        /// twice this speed.
        /// </summary>
        private const float UkSlideSpeed = 24f;
        /// <summary>
        /// Most sideways speed that strafe input can add during a slide.
        /// </summary>
        private const float UkSlideStrafe = 5f;

        private const float UkAirAccel = 60f;

        //b.airSpeedCap = 0.1375f * 120
        private const float UkAirCap = 16.5f;

        private const float UkGravity = 40f;

        //b.fallSpeedCap = -0.25f * 400
        private const float UkMaxFall = 100f;

        private const float UkSlamSpeed = 100f;

        private const float UkJump = 28.08f;

        private const float UkJumpUnit = 10.8f;

        /// <summary>
        /// Wall jumps move along the normalized (wall normal + up) times sqrt(2), so against a
        /// vertical wall both the outward and upward parts equal this value times k and
        /// JumpMultiplier.
        /// </summary>
        private const float UkWallJump = 24f;

        //m.g.staminaGainSpeed = 70f
        public const float StaminaRegen = 70f;
        /// <summary>
        /// With the default 300 maximum this allows three dashes in a row; at regen 70 per second
        /// one dash refills in about 1.43 s.
        /// </summary>
        public const float StaminaPerDash = 100f;
        //have to sustain 4 frames
        private const float SsjWindow = 0.032f;

        /// <summary>
        /// Shared by every instance; filled in Awake and emptied in OnDestroy, so code holding a
        /// CharacterMotor can find its V1Motor. A second component on the same motor overwrites the
        /// entry.
        /// </summary>
        public static readonly Dictionary<CharacterMotor, V1Motor> instances = new Dictionary<CharacterMotor, V1Motor>();

        public CharacterBody body { get; private set; }
        public CharacterMotor motor { get; private set; }
        public InputBankTest inputBank { get; private set; }
        public bool sliding { get; private set; }
        /// <summary>
        /// boost is set by both dashes and slides, so a dash is boost without sliding.
        /// </summary>
        public bool dashing => boost && !sliding;

        /// <summary>
        /// Packed into one byte for SyncMoveState; each bit mirrors one synced property below.
        /// </summary>
        [Flags]
        public enum MoveFlags : byte
        {
            None = 0,
            Sliding = 1 << 0,
            Dashing = 1 << 1,
            Slamming = 1 << 2,
            WallSliding = 1 << 3,
            RidingRocket = 1 << 4
        }

        //player's input per ultrakill tick
        [NonSerialized] public Vector3 inputMove;
        /// <summary>
        /// One-shot inputs are cleared at the end of every Simulate, including ticks spent riding.
        /// </summary>
        [NonSerialized] public bool inputJump;
        [NonSerialized] public bool inputDash;
        [NonSerialized] public bool inputSlidePressed;
        /// <summary>
        /// Unlike the pressed flag this is not cleared; once it goes false, Simulate ends the
        /// slide.
        /// </summary>
        [NonSerialized] public bool inputSlideHeld;
        /// <summary>
        /// Skips HandleInputs and blocks CanDash, but momentum, gravity and slam motion still run.
        /// </summary>
        [NonSerialized] public bool movementLocked;
        private V1RocketRider rider;

        //from client to server
        private bool clinging;

        //from server to client
        [NonSerialized] public MoveFlags remoteFlags;
        /// <summary>
        /// Last byte sent, so unchanged flags are not sent again.
        /// </summary>
        private MoveFlags sentFlags;
        private Vector3 lastPosition;
        /// <summary>
        /// Smoothed velocity estimate from position change; non-authority copies use it for
        /// footsteps.
        /// </summary>
        public Vector3 remoteVelocity { get; private set; }

        public float stamina { get; private set; } = 300f;
        [NonSerialized] public float staminaMax = 300f;
        [NonSerialized] public float staminaRegenMultiplier = 1f;
        /// <summary>
        /// True only during the timed part of a dash.
        /// </summary>
        public bool dashBoosting => dashTimer > 0f;
        public bool slamming => heavyFall;

        //All the fields
        private int framesSinceSlide = 99;
        /// <summary>
        /// Starts high so a slide press at spawn does not count as just after a jump.
        /// </summary>
        private float timeSinceJump = 99f;
        /// <summary>
        /// Starts far in the past so the super-slide-jump and slide wall-jump windows stay closed
        /// until a slide actually ends.
        /// </summary>
        private double slideTimestamp = -10;
        /// <summary>
        /// Chooses Dodge over Move each tick and, unless sliding, suppresses gravity.
        /// </summary>
        private bool boost;
        private float dashTimer;
        private bool dashedFromGround;
        private bool heavyFall;
        /// <summary>
        /// Set by a wall jump during a slam: the slam stays active and keeps growing slamForce, but
        /// its straight-down velocity is no longer forced until landing clears it.
        /// </summary>
        private bool slamStorage;
        /// <summary>
        /// Starts at 1 and grows 5 per second while slamming; it sets super jump height and the
        /// reported landing force.
        /// </summary>
        private float slamForce;
        private float slamCooldown;
        /// <summary>
        /// Rises 5 per second while airborne, so the slam requirement of more than 0.5 means about
        /// 0.1 s in the air.
        /// </summary>
        private float fallTime;
        private bool falling;
        private float fallSpeed;
        private float jumpCooldown;
        /// <summary>
        /// While above zero, Move skips ground walking, grounded gravity suppression is off, and
        /// landing does not reset jump counters, since the motor may still report grounded right
        /// after a jump.
        /// </summary>
        private float jumpingTimer;
        /// <summary>
        /// Reset on landing; HandleInputs permits a wall jump only while this is below 3.
        /// </summary>
        private int currentWallJumps;

        /// <summary>
        /// Sets stamina to its maximum.
        /// </summary>
        public void FullStamina () => stamina = staminaMax;

        /// <summary>
        /// Whether the player can dash.
        /// Is true when at least one dash worth of stamina is available and movement is not locked.
        /// </summary>
        public bool CanDash => stamina >= StaminaPerDash - 0.001f && !movementLocked;
        public bool grounded => motor && motor.isGrounded;
        /// <summary>
        /// Recomputed at the start of each Simulate by UpdateWallState; false whenever grounded.
        /// </summary>
        public bool onWall { get; private set; }

        public int wallJumpsLeft => 3 - currentWallJumps;

        /// <summary>
        /// Horizontal unit direction chosen when a dash or slide starts; slide motion, super slide
        /// jumps, slide wall jumps and velocityAfterSlide all reuse it.
        /// </summary>
        public Vector3 dodgeDirection { get; private set; }
        /// <summary>
        /// Runs 0 to 1 at 8 per second, so the camera moves fully in 0.125 s.
        /// </summary>
        public float cameraSlideOffset { get; private set; }

        //ultrakill physics units refer to the world scale
        public event Action<float> onSlamLanded;
        public float lastSlamForce { get; private set; }

        public event Action onDash;
        /// <summary>
        /// Raised by ground, air and wall jumps and by RocketJumpOff.
        /// </summary>
        public event Action onJump;

        //Walls slide downwards when havent been kicked off or jumped off recently
        private float clingFade;

        //if you just kicked off ground or a wall, we grant short "wind" where
        //forward input becomes very aggressive before eventually slowing down
        //this pool of wind can be regenerated per-jump
        private float windState;
        public float WindState => windState;

        /// <summary>
        /// Zeroed on landing when no jump timer is running; nothing else in this class changes
        /// these counters.
        /// </summary>
        [NonSerialized] public int hammerJumps;
        [NonSerialized] public int rocketJumps;

        /// <summary>
        /// A slide later uses values above 1 as its speed factor, clamped to 3; for example falling
        /// at 48k gives 2, a slide at double speed.
        /// </summary>
        private float preSlideSpeed;
        /// <summary>
        /// Keeps a captured preSlideSpeed for one dash duration before it is resampled from current
        /// speed.
        /// </summary>
        private float preSlideDelay;
        /// <summary>
        /// Starts at 1 and drops 5 per second, so for 0.2 s a slide cannot end from low speed;
        /// afterwards 0.1 s below 10k horizontal speed ends it.
        /// </summary>
        private float slideSafety;
        /// <summary>
        /// Set by StopSlide and read once by Dodge, which keeps vertical speed on that tick and
        /// drops boost if airborne; Move clears it.
        /// </summary>
        private bool slideEnding;

        /// <summary>
        /// 0.1 s window after a slam landing for a super jump; when it expires extraJumpChance
        /// opens a 0.306 s window that also leads to the super jump.
        /// </summary>
        private float superJumpChance;
        private float extraJumpChance;

        /// <summary>
        /// Lets a jump still count as grounded for 0.1 s and a slide for 0.06 s after leaving the
        /// ground.
        /// </summary>
        private float timeSinceGrounded;
        /// <summary>
        /// Captured in StopSlide; TrySSJ builds the launch velocity on top of it.
        /// </summary>
        private Vector3 velocityAfterSlide;
        /// <summary>
        /// Updated every tick except during the timed part of a dash, so it holds the velocity from
        /// before the dash began.
        /// </summary>
        private Vector3 preDashSpeed;

        //normal of the nearest wall, used for wall jumps.
        private Vector3 wallNormal;
        /// <summary>
        /// Previous tick's grounded state, used to call OnLanded only on the landing tick.
        /// </summary>
        private bool wasGrounded;
        /// <summary>
        /// Read once in Start; stays zero without a capsule, which makes SetCrouched do nothing.
        /// </summary>
        private float initialCapsuleHeight;
        private float initialCapsuleRadius;
        private float initialCapsuleY;

        /// <summary>
        /// On copies without authority these read the flags received from the network; on the
        /// authority they return live state.
        /// </summary>
        public bool syncedSliding
        {
            get
            {
                if (!hasAuthority)
                    return remoteFlags.HasFlag(MoveFlags.Sliding);
                return sliding;
            }
        }
        public bool syncedDashing
        {
            get
            {
                if (!hasAuthority)
                    return remoteFlags.HasFlag(MoveFlags.Dashing);
                return dashing;
            }
        }
        public bool syncedSlamming
        {
            get
            {
                if (!hasAuthority)
                    return remoteFlags.HasFlag(MoveFlags.Slamming);
                return slamming;
            }
        }
        /// <summary>
        /// On the authority this also requires a rider component that is mounted.
        /// </summary>
        public bool syncedRidingRocket
        {
            get
            {
                if (!hasAuthority)
                    return remoteFlags.HasFlag(MoveFlags.RidingRocket);
                return rider && rider.riding;
            }
        }
        //server-synced wall sliding state
        public bool wallSliding => clinging && onWall && !grounded && motor && motor.velocity.y < 0f && !sliding;
        public bool syncedWallSliding
        {
            get
            {
                if (!hasAuthority)
                    return remoteFlags.HasFlag(MoveFlags.WallSliding);
                return wallSliding;
            }
        }

        //surface the player is pressed against (used by CameraRig to tilt)
        public Vector3 wallContactNormal => wallNormal;

        /// <summary>
        /// The motor entry is made here, so a component without a CharacterMotor is never
        /// registered.
        /// </summary>
        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            motor = GetComponent<CharacterMotor>();
            inputBank = GetComponent<InputBankTest>();
            if (motor)
                instances[motor] = this;
        }

        private void OnDestroy()
        {
            if (motor)
                instances.Remove(motor);
        }

        /// <summary>
        /// Runs on every copy; only the authority continues past the early return.
        /// </summary>
        private void FixedUpdate()
        {
            //everyone: track the interpolated avatar's speed (drives the animator).
            if (Time.fixedDeltaTime > 0f)
                remoteVelocity = Vector3.Lerp(remoteVelocity, (transform.position - lastPosition) / Time.fixedDeltaTime, 0.5f);
            // Stored after the blend, so the next tick's difference covers exactly one fixed step.
            lastPosition = transform.position;
            Footsteps(Time.fixedDeltaTime);

            //everything below needs the body's NetworkIdentity (wiped on clients at pickup).
            if (!hasAuthority || !body || !body.networkIdentity)
                return;

            //keep mounted
            if (!rider) rider = GetComponent<V1RocketRider>();
            // TryMount is attempted each tick while a rider component exists.
            if (rider) rider.TryMount();

            //mobility flags -> remote clients, so other players' avatars match.
            MoveFlags f = (sliding ? MoveFlags.Sliding : 0) | (dashing ? MoveFlags.Dashing : 0)
                        | (slamming ? MoveFlags.Slamming : 0) | (wallSliding ? MoveFlags.WallSliding : 0)
                        | (rider && rider.riding ? MoveFlags.RidingRocket : 0);
            // Only changed bytes go out, so steady movement sends nothing.
            if (f != sentFlags)
            {
                sentFlags = f;
                NetMessages.Send(new SyncMoveState { body = body.networkIdentity.netId, flags = (byte)f }, true);
            }
        }

        /// <summary>
        /// Saved once so SetCrouched always sizes from the original capsule and repeated slides do
        /// not shrink it further.
        /// </summary>
        private void Start()
        {
            var capsule = GetComponent<CapsuleCollider>();
            if (capsule)
            {
                initialCapsuleHeight = capsule.height;
                initialCapsuleRadius = capsule.radius;
                initialCapsuleY = capsule.center.y;
            }
        }

        public bool hasAuthority => motor && motor.hasEffectiveAuthority;
        
        //footsteps: step rate scales with horizontal speed.
        //Plain grounded ticks only, sliding makes no steps.
        private void Footsteps(float dt)
        {
            if (!motor || !motor.isGrounded || sliding)
                return;
            // Speed is divided by Scale; at 16.5 the timer drains 3 per second (capped at 15/15),
            // giving a step every third of a second, and at 7.5 a step about every 0.67 s.
            float speed = Flat(hasAuthority ? motor.velocity : remoteVelocity).magnitude / Scale;
            if (speed < 0.5f) //standing still makes no tick
                return;
            footstepTimer = Mathf.MoveTowards(footstepTimer, 0f, Mathf.Min(speed, 15f) / 15f * dt * 3f);
            if (footstepTimer > 0f)
                return;
            footstepTimer = 1f;
            V1Sound.Play("ROUK_Footstep", gameObject, 1f, 1f, false);
        }
        /// <summary>
        /// Starts at 1, so the first step plays only after the timer drains from a full cycle.
        /// </summary>
        private float footstepTimer = 1f;

        /// <summary>
        /// True when no state machine named Body exists or its state is V1Main; the lookup is
        /// cached and retried while it is still null.
        /// </summary>
        public bool controlsMovement
        {
            get
            {
                if (!bodyMachine)
                    bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
                return !bodyMachine || bodyMachine.state is V1Main;
            }
        }
        private EntityStateMachine bodyMachine;

        /// <summary>
        /// Does nothing without authority or with a dt of zero or less, so callers may pass any dt.
        /// </summary>
        public void Simulate(float dt)
        {
            if (!hasAuthority || dt <= 0f)
                return;
            if (!rider) rider = GetComponent<V1RocketRider>();
            // While riding, the rider simulates instead and one-shot inputs are dropped so they do
            // not fire on dismount.
            if (rider && rider.riding)
            {
                rider.Simulate(dt);
                inputJump = inputDash = inputSlidePressed = false;
                return;
            }
            float k = Scale;
            Vector3 v = motor.velocity;

            bool ground = motor.isGrounded;

            timeSinceJump += dt;

            if (ground)
                timeSinceGrounded = 0f;
            else
                timeSinceGrounded += dt;

            if (jumpCooldown > 0f) jumpCooldown = Mathf.Max(0f, jumpCooldown - dt);
            if (jumpingTimer > 0f) jumpingTimer = Mathf.Max(0f, jumpingTimer - dt);
            if (slamCooldown > 0f) slamCooldown = Mathf.Max(0f, slamCooldown - dt);

            // Keeps falling below zero; Move reads it, and the boost fades out during the 0.25 s
            // after it crosses zero.
            windState -= dt;

            //regain stamina. Its regened upwards; 100 per standard dash
            if (!sliding)
            {
                // Counts whole dashes available before and after regen; for example 195 to 201
                // moves from 1 to 2 and reports one regained. The tiny offset keeps a value a hair
                // below a multiple from counting one short.
                int oldPips = Mathf.FloorToInt(stamina / StaminaPerDash + 0.0001f);
                stamina = Mathf.MoveTowards(stamina, staminaMax, StaminaRegen * staminaRegenMultiplier * dt);
                int regained = Mathf.FloorToInt(stamina / StaminaPerDash + 0.0001f) - oldPips;
                if (regained > 0)
                    ItemCompat.SkillRecharged(body, 1f / 0.7f, regained); //3-charge skill; 100 stamina = 0.7s
            }

            // Wall contact is refreshed before inputs so a wall jump this tick uses the current
            // normal.
            UpdateWallState(k);

            // Runs before OnLanded, so the 0.1 s super jump window set on landing is not shortened
            // on the same tick.
            UpdateSlamWindows(dt, ground);

            if (ground)
            {
                fallTime = 0f;
                clingFade = 0f;
                if (!wasGrounded)
                    OnLanded(k);

                // Counters reset only once the jump timer has run out.
                if (jumpingTimer <= 0f) //if not jumping, reset jumps
                {
                    currentWallJumps = 0;
                    hammerJumps = 0;
                    rocketJumps = 0;
                    if (rider) rider.OnGrounded();
                }
            }
            else
            {
                if (fallTime < 1f)
                    fallTime += dt * 5f;
                else
                    falling = true;

                float vY = v.y;
                if (vY < -2f * k) //large enough jump
                    fallSpeed = vY;
            }
            wasGrounded = ground;

            // A locked player keeps momentum but cannot start jumps, slides, slams or dashes.
            if (!movementLocked)
                HandleInputs(ref v, ground, k);

            //Inputs cleared at end of tick
            inputJump = inputDash = inputSlidePressed = false;

            // Unless slamStorage is set, each tick forces straight-down max fall speed; slamForce
            // reaches 5.5 after 0.9 s of slamming.
            if (heavyFall)
            {
                if (!slamStorage)
                    v = new Vector3(0, -UkMaxFall * k, 0); //basic slam

                slamForce += dt * 5f;
            }

            // A released slide button ends the slide at once; otherwise slideSafety decides
            // whether low speed ends it.
            if (sliding)
            {
                if (!inputSlideHeld)
                {
                    StopSlide();
                }
                else if (slideSafety <= 0f)
                {
                    Vector3 horizontal = new Vector3(v.x, 0, v.z);

                    // With k = 1, once horizontal speed drops below 10, slideSafety moves from 0
                    // to -0.1 over 0.1 s and the slide stops; regaining speed resets it to 0.
                    if (horizontal.magnitude < 10f * k)
                    {
                        slideSafety = Mathf.MoveTowards(slideSafety, -0.1f, dt);

                        if (slideSafety <= -0.1f)
                            StopSlide();
                    }
                    else
                        slideSafety = 0f;
                }
                else
                    slideSafety -= dt * 5f;
            }

            //Transitioning camera offset, so camera doesn't slide around
            cameraSlideOffset =
                Mathf.MoveTowards(cameraSlideOffset, sliding ? 1f : 0f, dt * 8f);

            // While slamming, preSlideSpeed takes slamForce, so a slide on landing from a long
            // slam starts faster; a faster fall raises the capture; otherwise it is resampled
            // every 0.2 s.
            if (!sliding)
            {
                framesSinceSlide++;

                if (heavyFall) //slamming
                {
                    preSlideDelay = UkDashDuration; //delay
                    preSlideSpeed = slamForce;  //speed
                }
                else if (!boost && falling && v.magnitude / (UkSlideSpeed * k) > preSlideSpeed)
                {
                    preSlideSpeed = v.magnitude / (UkSlideSpeed * k);
                    preSlideDelay = UkDashDuration;
                }
                else
                {
                    preSlideDelay = Mathf.MoveTowards(preSlideDelay, 0f, dt);

                    if (preSlideDelay <= 0f)
                    {
                        preSlideDelay = UkDashDuration;
                        preSlideSpeed = v.magnitude / (UkSlideSpeed * k);
                    }
                }
            }

            //Actual movement handling
            if (boost)
                Dodge(ref v, dt, ground, k);
            else
                Move(ref v, dt, ground, k);

            // Stops updating during the timed dash so StopSlide can still see the speed from
            // before it.
            if (!boost || dashTimer <= 0f)
                preDashSpeed = v;

            // Clinging is only tried in the air and not during a slam.
            if (!ground && !heavyFall) //wall sliding
            {
                Cling(ref v, dt, k);
            }
            else
                clinging = false;

            //gravity.
            bool okGravity = ground && jumpingTimer <= 0f && !boost;

            // Dashes hold their height; slides and normal motion get gravity. On the ground with
            // no jump timer the motor's grounding holds the character instead. Grounded while
            // descending inside the jump timer, downward speed is clipped to zero.
            if (!boost || sliding)
            {
                if (!okGravity)
                {
                    if (!ground || v.y > 0f)
                    {
                        v.y -= UkGravity * k * dt;
                    }
                    else
                        v.y = Mathf.Max(v.y, 0f);
                }
            }

            // A slam is exempt from the fall clamp.
            if (v.y < -UkMaxFall * k && !heavyFall)
                v.y = -UkMaxFall * k;

            // All changes this tick were made to a copy; this single write hands them to the
            // motor.
            motor.velocity = v;
            // Gives the motor the input direction so the character turns to face its movement.
            motor.moveDirection = inputMove; //so the player actually turns to their movement direction
        }

        /// <summary>
        /// Jump is handled before slide and dash; a jump clears boost, so a dash pressed on the
        /// same tick still starts afterwards.
        /// </summary>
        private void HandleInputs(ref Vector3 v, bool ground, float k)
        {
            // Enemy steps are only checked in the air.
            bool hittingEnemy = !ground && TouchingEnemy(k);

            // Jump priority: ground, coyote time, enemy step or slam windows use Jump; failing
            // those a touched wall allows up to 3 wall jumps; otherwise an air jump if the motor's
            // jump count allows it.
            if (inputJump && jumpCooldown <= 0f)
            {
                if ((ground || timeSinceGrounded < 0.1f) || hittingEnemy || superJumpChance > 0f
                    || extraJumpChance > 0f)
                {
                    //This conditional can only proc for jumps that can access it.
                    //There are usually 3 ways to acess this instruction:
                    //In mid-air but recently hit the enemy "Enemy Step" 
                    //Recently transitioned to a slide: usually SSJ.
                    //Instant jump cancel from super jump opportunity (<.306f)
                    if (hittingEnemy && (sliding || Time.fixedTime - slideTimestamp < 0.1f))
                        windState = 0.5f;

                    Jump(ref v, k, hittingEnemy);
                }
                else if (onWall && currentWallJumps < 3)
                {
                    //maximum of 3 wall jumps between landings
                    WallJump(ref v, k);
                }
                else if (motor.jumpCount < body.maxJumpCount)
                    AirJump(ref v, k);
            }

            // Slide when grounded, just left the ground or jumped (0.06 s), or floor lies within
            // 1k below; an airborne press that fails those tries a slam instead, and a grounded
            // press while sliding does nothing.
            if (inputSlidePressed)
            {
                if ((ground || timeSinceGrounded < 0.06f
                    || timeSinceJump < 0.06f || GroundBelow(1f * k)) && !sliding)
                    StartSlide(k);
                else if (!ground)
                    TryStartSlam(ref v, k);
            }

            if (inputDash)
                TryDash(ref v, ground);
        }

        /// <summary>
        /// Needs a full dash of stamina; CanDash reports separately and also checks movementLocked.
        /// </summary>
        private void TryDash(ref Vector3 v, bool ground)
        {
            //check stamina
            if (stamina < StaminaPerDash)
                return;

            dashedFromGround = ground;

            // The slide ends before dodgeDirection is replaced, so velocityAfterSlide keeps the
            // slide's direction.
            if (sliding)
                StopSlide();

            dashTimer = UkDashDuration;

            boost = true;
            dodgeDirection = (inputMove.sqrMagnitude > 0.01f ? Flat(inputMove).normalized : Flat(AimForward()).normalized);
            stamina -= StaminaPerDash;

            //dashing cancels a slam and resets fall speed
            if (heavyFall)
            {
                fallSpeed = 0f;
                heavyFall = false;
            }

            onDash?.Invoke();
        }

        private void TryStartSlam(ref Vector3 v, float k)
        {
            // A slam press during a dash that began on the ground always cancels that dash and
            // grants wind, even if the slam below then fails its checks.
            if (dashedFromGround && boost && !sliding) //Dash Fall Slam Check
            {
                dashedFromGround = false;
                windState = 0.5f;
                boost = false;
            }

            // No slam within 2k of floor, before about 0.1 s airborne, during the cooldown or
            // while already slamming.
            if (GroundBelow(2f * k) ||
                fallTime <= 0.5f || slamCooldown > 0f ||
                heavyFall)
                return;

            if (boost)
            {
                dashTimer = 0f;
                boost = false;
            }

            if (sliding)
                StopSlide();

            falling = true;
            fallSpeed = -UkSlamSpeed * k;
            v = new Vector3(0, -UkSlamSpeed * k, 0);

            heavyFall = true;
            slamForce = 1f;

            // A grapple in FireHook is sent back to its main state so it does not pull against the
            // slam.
            var grapple = EntityStateMachine.FindByCustomName(gameObject, "Hook");
            if (grapple && grapple.state is FireHook)
            {
                grapple.SetNextStateToMain(); //If in this state immediately exit it
            }
        }

        /// <summary>
        /// The normal movement path; it also clears slideEnding, which only Dodge reads.
        /// </summary>
        private void Move(ref Vector3 v, float dt, bool ground, float k)
        {
            slideEnding = false;
            float moveSpeed = UkWalkSpeed * k * SpeedMultiplier;

            // Grounded and not mid-jump: velocity blends toward input times walk speed, turned
            // along the slope so speed is kept on inclines.
            if (ground && jumpingTimer <= 0f)
            {
                Vector3 moveSpeedVector = inputMove * moveSpeed;
                Vector3 groundNormal = motor.Motor.GroundingStatus.GroundNormal;

                // Maintain speed when moving up and down slopes.
                if (moveSpeedVector.sqrMagnitude > 0f && groundNormal.sqrMagnitude > 0f)
                {
                    moveSpeedVector = motor.Motor.GetDirectionTangentToSurface(moveSpeedVector, groundNormal)
                        * moveSpeedVector.magnitude;
                }

                //oil slows us down somewhat
                float traction = Projectiles.V1OilStain.IsOnOil(body.footPosition) ? 0.06f : 1f;
                // Each reference step removes 25% of the gap (1.5% on oil); at dt = 0.016 that is
                // 1 - 0.75^2 = 0.4375 normally and about 0.03 on oil.
                float response = 1f - Mathf.Pow(1f - 0.25f * traction, dt / UkStep);
                v = Vector3.Lerp(v, moveSpeedVector, response);

                // With no input and normal traction, leftover creep below sqrt(0.05)·k is snapped
                // to zero.
                if (moveSpeedVector.sqrMagnitude == 0f && traction >= 1f && v.sqrMagnitude < 0.05f * k * k)
                    v = Vector3.zero;
            }
            else
            {
                //wind boost fades out over 0.25s once it runs out
                float wind = windState > 0f ? 1f
                    : windState > -0.25f ? Mathf.InverseLerp(-0.25f, 0f, windState)
                    : 0f;

                // With no input the air branch leaves velocity untouched.
                if (inputMove.sqrMagnitude <= 0)
                    return;

                Vector3 currentVelocity = Flat(v);

                //ma.airSpeedCap
                float speedCap = UkAirCap * k * SpeedMultiplier;
                // Air acceleration is multiplied by up to 4 with full wind; with k and speed
                // multiplier 1 that is 240 per second.
                float acceleration = UkAirAccel * k * SpeedMultiplier * Mathf.Lerp(1f, 4f, wind) * dt;

                Vector3 strafeMove = Vector3.Project(inputMove, Flat(AimRight()).normalized);
                Vector3 vertMove = Vector3.Project(inputMove, Flat(AimForward()).normalized);

                float vertAccel = acceleration;
                float strafeAccel = acceleration;

                // vertSpeed and vertAccel go with the strafe component, strafeSpeed and
                // strafeAccel with the forward component, paired the same way in wishAccel.
                float vertSpeed = strafeMove.sqrMagnitude > 0f ? Vector3.Dot(currentVelocity, strafeMove.normalized) : 0f;
                float strafeSpeed = vertMove.sqrMagnitude > 0f ? Vector3.Dot(currentVelocity, vertMove.normalized) : 0f;

                // Each axis is only trimmed so its own speed does not pass the cap; for example
                // cap 16.5, speed 16 along it and 1 of accel leaves 0.5.
                if (vertSpeed + vertAccel > speedCap)
                    vertAccel = Mathf.Max(speedCap - vertSpeed, 0f);
                if (strafeSpeed + strafeAccel > speedCap)
                    strafeAccel = Mathf.Max(speedCap - strafeSpeed, 0f);

                Vector3 wishAccel = strafeMove * vertAccel + vertMove * strafeAccel;
                Vector3 currentDirection = currentVelocity.magnitude > 0.001f ? currentVelocity.normalized : inputMove.normalized;
                Vector3 wishPlane = Vector3.ProjectOnPlane(wishAccel, currentDirection);
                Vector3 wishForward = Vector3.Project(wishAccel, currentDirection);

                // Above the cap, forward push along current motion keeps only 0.4 of itself
                // without wind and 0.1 with full wind; sideways push is kept in full.
                bool overSpeed = currentVelocity.magnitude > speedCap;
                float forwardFactor =
                    Vector3.Dot(wishForward, currentDirection) > 0f && overSpeed
                    ? Mathf.Lerp(0.1f, 0.4f, 1f - wind)
                    : 1f;

                Vector3 limitedWish = wishPlane + wishForward * forwardFactor;

                // The more of the acceleration budget the wish uses, the less steering is allowed;
                // using half leaves 0.5^3 = 0.125 of it.
                float capPower =
                    Mathf.Pow(Mathf.Clamp01(1f - limitedWish.magnitude / (acceleration + 0.0001f)), 3f);

                float maxMagChange = UkAirAccel * k * dt
                * Mathf.Lerp(1f, 2f, wind) * capPower;

                // Difference between current velocity and the same speed pointed along input; it
                // is the steering that turns momentum toward input.
                Vector3 resist = inputMove.normalized * currentVelocity.magnitude - currentVelocity;

                Vector3 resistForward = Vector3.Project(resist, currentDirection);
                // The backward part of the steering keeps 0.4 of itself with full wind and all of
                // it without wind.
                resist = Vector3.ProjectOnPlane(resist, currentDirection) + (Vector3.Dot(resistForward, currentVelocity) < 0f
                    ? resistForward * Mathf.Lerp(0.4f, 1f, 1f - wind) : resistForward);


                limitedWish += Vector3.ClampMagnitude(resist, maxMagChange);

                v = v + limitedWish;
            }
        }

        //Dash movement
        private void Dodge(ref Vector3 v, float dt, bool ground, float k)
        {
            // Dash and slide motion; called instead of Move while boost is set.
            float speedMul = SpeedMultiplier;
            if (sliding)
            {
                float factor = 1f;

                // A captured speed above 1 boosts the slide up to 3 times, and on the ground it
                // decays by its own size per second, e.g. 3 to about 2.7 in 0.1 s. Zeroing the
                // delay forces a resample after the slide.
                if (preSlideSpeed > 1f)
                {
                    if (preSlideSpeed > 3f)
                        preSlideSpeed = 3f;

                    factor = preSlideSpeed;

                    if (ground)
                        preSlideSpeed -= dt * preSlideSpeed;

                    preSlideDelay = 0f;
                }

                if (dashTimer > 0f)
                    dashTimer -= dt;

                Vector3 along = dodgeDirection * UkSlideSpeed * k * speedMul * factor;
                // Strafe input is projected onto aim-right and capped at length 1, so it adds at
                // most 5k sideways.
                Vector3 strafe = Vector3.ClampMagnitude(Vector3.Project(inputMove, Flat(AimRight()).normalized), 1f) * UkSlideStrafe * k;
                v = new Vector3(along.x + strafe.x, v.y, along.z + strafe.z);

                // Against a wall while descending, 0.4 of gravity is given back, so the slide
                // falls at 0.6 gravity.
                if (onWall && v.y < 0f)
                    v.y += UkGravity * k * 0.4f * dt;
            }
            else
            {
                // On the tick a slide ends framesSinceSlide reaches 1 and the dash waits; it
                // proceeds the following tick.
                if (framesSinceSlide <= 1)
                    return;

                float carryY = slideEnding ? v.y : 0f;

                if (ground)
                    dashedFromGround = true;

                Vector3 dashVelocity = dodgeDirection * UkWalkSpeed * k * speedMul;

                // A slide ended in the air drops boost without changing velocity; on the ground it
                // falls through to the dash code below.
                if (slideEnding)
                {
                    slideEnding = false;
                    if (!ground)
                    {
                        boost = false;
                        return;
                    }
                }

                if (dashTimer > 0f)
                {
                    // Three times walk speed, 49.5k, with vertical speed zero unless this tick
                    // follows a slide.
                    v = dashVelocity * 3f;
                    v.y = carryY;
                    dashTimer -= dt;
                }
                else
                {
                    // After the timed part, or on the ground after a slide with no dash time left,
                    // speed drops to walk speed along dodgeDirection and boost ends; vertical
                    // speed is zeroed in the air.
                    v = new Vector3(dashVelocity.x, ground ? v.y : 0, dashVelocity.z);
                    boost = false;
                }
            }
        }
        private void Cling(ref Vector3 v, float dt, float k)
        {
            // Clinging needs a wall, no slide, descent faster than 1k, and input pointing at a
            // wall the ray actually hits.
            clinging = false;
            if (!onWall || sliding || v.y >= -1f * k || inputMove.sqrMagnitude < 0.01f)
                return;
            // make sure there's a wall to latch onto in the direction of movement
            Vector3 dir = Flat(inputMove).normalized;
            Vector3 origin = body.corePosition;
            float dist = body.radius + 1f * k;
            if (!Physics.Raycast(origin, dir, dist, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                return;
            clinging = true;
            Vector3 r = Flat(AimRight()).normalized;
            Vector3 f = Flat(AimForward()).normalized;
            // Both flat components are clamped to ±1k; downward speed is 2k times clingFade, which
            // grows 4 per second, so after 0.5 s it is 4k.
            float side = Mathf.Clamp(Vector3.Dot(r, v), -1f * k, 1f * k);
            float frwd = Mathf.Clamp(Vector3.Dot(f, v), -1f * k, 1f * k);
            v = side * r + frwd * f + Vector3.down * 2f * k * clingFade;
            clingFade = Mathf.MoveTowards(clingFade, 50f, dt * 4f);
        }
        private void Jump(ref Vector3 v, float k, bool enemyStep)
        {
            // Horizontal velocity is kept and vertical replaced by the chosen jump power.
            fallTime = 0f;
            timeSinceJump = 0f;

            float jumpPower, ssj;
            float jumpMul = JumpMultiplier;
            v = Flat(v);

            // From a slide the jump uses 0.9 of slide speed, 21.6k.
            if (sliding)
            {
                //Simple Jump
                jumpPower = UkSlideSpeed * k * 0.9f;
                StopSlide();
            }
            else if (boost && Time.fixedTime - slideTimestamp > SsjWindow)
            {
                //slide jump
                if (enemyStep)
                    windState = 0.5f;
                else if (stamina >= StaminaPerDash)
                    stamina -= StaminaPerDash;
                else
                    v = inputMove * UkWalkSpeed * k * SpeedMultiplier;

                jumpPower = 16.2f * k;
            }
            else if (superJumpChance > 0f || extraJumpChance > 0f)
            {
                //Super jump
                jumpPower = UkJumpUnit * k *
                (slamForce < 5.5f ? 3f + (slamForce - 1f) : 12.5f);
            }
            else
            {
                //jump
                jumpPower = UkJump * k;
            }
            // Each jump-boost item adds horizontal speed sqrt(count × acceleration × airControl);
            // if that product is 20, one item adds about 4.5. Enemy steps get none.
            int itemJumpCount = !enemyStep && body.inventory ? body.inventory.GetItemCountEffective(RoR2Content.Items.JumpBoost) : 0;
            float numItemJumpAccelerationBase = body.acceleration * motor.airControl;
            Vector3 itemJumpAccelerationDirection = inputMove.sqrMagnitude > 0.01f ? Flat(inputMove).normalized : Flat(v).normalized;
            if (itemJumpCount > 0 && numItemJumpAccelerationBase > 0f && itemJumpAccelerationDirection != Vector3.zero)
            {
                float additionalSpeed = Mathf.Sqrt(1 * itemJumpCount * numItemJumpAccelerationBase);
                v += itemJumpAccelerationDirection * additionalSpeed;
            }
            v = new Vector3(v.x, jumpPower * jumpMul, v.z);

            ssj = 0.5f;

            // Steps 1, 2 and 3 after a slide give factors 1, 0.5 and 0.25, so step 1 adds 0.5 ×
            // 49.5k = 24.75k along dodgeDirection.
            TrySSJ(ref v, dodgeDirection.normalized, ssj, (f) => 1f / Mathf.Pow(2f, f - 1f), k);

            boost = false;
            dashTimer = 0f;

            superJumpChance = 0f;
            extraJumpChance = 0f;
            heavyFall = false;

            jumpCooldown = UkDashDuration;
            jumpingTimer = 0.25f;
            falling = true;

            // Raising the motor's jump count to at least 1 makes later air jumps count from there.
            motor.jumpCount = Mathf.Max(motor.jumpCount, 1);
            UngroundAndNotify();
        }

        private void AirJump(ref Vector3 v, float k)
        {
            // With input, momentum is redirected to the input direction at the greater of current
            // flat speed or walk speed; without input flat velocity is kept.
            Vector3 horizontal = inputMove.sqrMagnitude > 0f ? inputMove
                * Mathf.Max(Flat(v).magnitude, UkWalkSpeed * k * SpeedMultiplier) : Flat(v);

            v = new Vector3(horizontal.x, UkJump * k * JumpMultiplier, horizontal.z);

            // Air jumps are limited by the body's maxJumpCount through this counter.
            motor.jumpCount++;
            jumpCooldown = UkDashDuration;
            jumpingTimer = 0.25f;
            heavyFall = false;
            boost = false;

            EffectManager.SpawnEffect(V1Assets.featherEffect, new EffectData { origin = body.footPosition },
                transmit: true);
            UngroundAndNotify();
        }

        private void WallJump(ref Vector3 v, float k)
        {
            currentWallJumps++;
            jumpingTimer = 0.25f;

            // heavyFall stays set, so slamForce keeps growing and landing still reports a slam.
            if (heavyFall) //stop the slam
                slamStorage = true;

            Vector3 planarNormal, push;
            planarNormal = Flat(wallNormal);

            push = planarNormal.normalized;

            // slide wall-jump: reflect the slide off the wall
            if (sliding || Time.fixedTime - slideTimestamp < SsjWindow)
            {
                planarNormal = dodgeDirection;
                planarNormal = Flat(Vector3.Reflect(planarNormal.normalized, push));

                Vector3 dir = planarNormal.normalized;

                planarNormal = dir + push * 0.35f;
                dir = planarNormal.normalized;
                dodgeDirection = dir;
                v = dir * v.magnitude;

                // Loss (5 - step) / 4 gives 1, 0.75 and 0.5 for steps 1 to 3, scaled by 0.75 of
                // 49.5k.
                TrySSJ(ref v, dir, 0.75f, (f) => (4 - f + 1) / 4f, k);

                // dir is horizontal, so v.y is zero here and the upward speed comes out as 15k.
                float upward = Mathf.Max(v.y, 15f * k);
                v = Flat(v) + Vector3.up * upward;

                windState = 0.5f; //grant wind
            }
            else
            {
                boost = false;
                planarNormal = push + Vector3.up;
                v = planarNormal.normalized * Mathf.Sqrt(2f) * UkWallJump * k * JumpMultiplier;
            }

            // A short cooldown so chained wall jumps are not blocked by the longer dash-length
            // cooldown.
            jumpCooldown = 0.1f;
            UngroundAndNotify();
        }

        private void TrySSJ(ref Vector3 v, Vector3 dir, float mult,
            Func<int, float> loss, float k)
        {
            // Measured from StopSlide's timestamp in 0.008 s steps; only steps 1 to 3 (0.008 to
            // under 0.032 s) apply.
            double sinceSlideEnd = Time.fixedTime - slideTimestamp;

            if (sinceSlideEnd <= 0 || sliding)
                return;

            var frame = (int)(sinceSlideEnd / UkStep);

            if (frame == 0 || frame >= 4)
                return;

            float momentum = loss(frame) * mult * UkWalkSpeed * k * 3f;
            float upward = v.y;
            // Horizontal speed becomes velocityAfterSlide plus the bonus, capped at 100k, while
            // vertical speed is kept.
            v = velocityAfterSlide + dir * momentum;
            v = Vector3.ClampMagnitude(new Vector3(v.x, 0f, v.z), 100f * k);
            v.y = upward;
        }

        private void UngroundAndNotify()
        {
            // Stops the kinematic motor from snapping back to the ground for 0.1 s.
            motor.Motor.ForceUnground(0.1f);
            body.TriggerJumpEventGlobally();
            onJump?.Invoke();
        }

        private void StartSlide(float k)
        {
            if (sliding)
                return;

            // A slide sets boost as well, so Dodge runs its slide branch.
            sliding = true;
            boost = true;
            slideSafety = 1f;

            dodgeDirection = inputMove.sqrMagnitude > 0.01f ? Flat(inputMove).normalized : Flat(AimForward()).normalized;
            SetCrouched(true);
        }

        public void StopSlide()
        {
            if (!sliding)
                return;

            sliding = false;
            slideEnding = true;
            framesSinceSlide = 0;
            slideTimestamp = Time.fixedTime;

            // Keeps at least slide speed along the slide direction, or the faster speed from
            // before the dash.
            velocityAfterSlide = dodgeDirection.normalized
                * Mathf.Max(UkSlideSpeed * Scale, Flat(preDashSpeed).magnitude);

            SetCrouched(false);
        }
        private void SetCrouched(bool crouched)
        {
            if (!motor || !motor.Motor || initialCapsuleHeight <= 0f)
                return;

            // Crouched height is 0.25/0.7 of the original with the bottom fixed; height 2 with
            // center 1 becomes about 0.714 with center 0.357.
            float height = crouched ? initialCapsuleHeight * (0.25f / 0.7f) : initialCapsuleHeight;
            float bottom = initialCapsuleY - initialCapsuleHeight * 0.5f;

            motor.Motor.SetCapsuleDimensions(initialCapsuleRadius, height, bottom + height * 0.5f);
        }

        private void UpdateSlamWindows(float dt, bool ground)
        {
            // The super jump window counts down first, then the extra window opens and counts
            // down.
            if (superJumpChance > 0f)
            {
                //window after slam landing within which player can jump for super jump
                superJumpChance = Mathf.MoveTowards(superJumpChance, 0f, dt);
                if (superJumpChance == 0f) //superjump window ended, start super enemy-step window
                    extraJumpChance = 0.306f;
            }
            else if (extraJumpChance > 0f)
            {
                extraJumpChance = Mathf.MoveTowards(extraJumpChance, 0f, dt);
            }
        }

        private void OnLanded(float k)
        {
            // Only a slam landing records its force and opens the super jump window.
            if (heavyFall)
            {
                lastSlamForce = slamForce;
                superJumpChance = 0.1f;
                onSlamLanded?.Invoke(slamForce);
            }

            heavyFall = false;
            slamStorage = false;
            falling = false;
            fallSpeed = 0f;
        }

        public void LaunchUltrakill(Vector3 direction, float multiplier = 8f, float wind = 0f)
        {
            if (!hasAuthority)
                return;

            // Direction length is capped at 1000 then scaled by multiplier / 100 and Scale; length
            // 100 with multiplier 8 gives 8 × Scale. The result replaces velocity entirely.
            Vector3 v = Vector3.ClampMagnitude(direction, 1000f) * multiplier / 100f * Scale;

            if (sliding)
                StopSlide();

            boost = false;
            dashTimer = 0f;
            heavyFall = false;

            motor.velocity = v;
            if (v.y > 0f)
                motor.Motor.ForceUnground(0.1f);

            // Keeps ground walking from absorbing the launch for at least 0.5 s.
            jumpingTimer = Mathf.Max(jumpingTimer, 0.5f);
            falling = true;

            // Wind is only ever raised here, never lowered.
            if (wind > windState)
                windState = wind;
        }

        /// <summary>
        /// Unlike the other public entry points this has no authority check.
        /// </summary>
        public void StopSlideIfSliding()
        {
            if (sliding) StopSlide();
            heavyFall = false;
            boost = false;
        }

        /// <summary>
        /// Velocity is left to the pad; these resets keep dash, slam and ground code from
        /// overriding it.
        /// </summary>
        public void OnJumpPad()
        {
            if (!hasAuthority)
                return;

            if (sliding) StopSlide();
            heavyFall = false;
            slamStorage = false;
            boost = false;
            dashTimer = 0f;
            falling = true;
            jumpingTimer = Mathf.Max(jumpingTimer, 0.5f); //JUMP.
        }

        public void RocketJumpOff()
        {
            // Replaces velocity with straight-up jump speed, dropping horizontal motion; no
            // authority check here.
            motor.velocity = Vector3.up * UkJump * Scale * JumpMultiplier;
            motor.Motor.ForceUnground(0.1f);
            jumpingTimer = 0.25f;
            jumpCooldown = UkDashDuration;

            onJump?.Invoke();
        }

        /// <summary>
        /// Starts a slam without TryStartSlam's ground, timing and cooldown checks.
        /// </summary>
        public void SlamOffRocket()
        {
            if (!hasAuthority)
                return;

            if (sliding) StopSlide();
            boost = false;
            dashTimer = 0f;
            falling = true;
            fallTime = 1f;
            fallSpeed = -UkMaxFall * Scale;
            motor.velocity = new Vector3(0f, -UkMaxFall * Scale, 0f);
            motor.Motor.ForceUnground(0.1f);
            heavyFall = true;
            slamForce = 1f;
        }

        public void LaunchFromPoint(Vector3 point, float strength, float maxDistanceUk, float wind = 0f)
        {
            if (!hasAuthority)
                return;

            float k = Scale;
            Vector3 outward = transform.position - point;
            outward = outward.sqrMagnitude > 0.0001f ? outward.normalized : Vector3.up;

            // During a jump the full distance applies; otherwise it falls off with range, e.g. max
            // 10, 4 units away, k 1 leaves 6.
            float distance = jumpingTimer > 0f ? maxDistanceUk
                : Mathf.Max(0f, maxDistanceUk - Vector3.Distance(transform.position, point) / k);

            Vector3 planar = Vector3.ProjectOnPlane(distance * strength * outward, Vector3.up);
            // Current upward speed times 100/8/k undoes LaunchUltrakill's scaling, so faster
            // existing upward motion is kept.
            float upward = Mathf.Max(motor.velocity.y / k * 100f / 8f, 0.5f * distance * strength);
            LaunchUltrakill(planar + Vector3.up * upward, 8f, wind);
        }

        /// <summary>
        /// Adds to velocity instead of replacing it; an upward launch first cancels any downward
        /// speed.
        /// </summary>
        public void Launch(Vector3 velocity)
        {
            if (!hasAuthority)
                return;

            if (sliding)
                StopSlide();

            boost = false;
            dashTimer = 0f;
            heavyFall = false;

            Vector3 current = motor.velocity;
            if (velocity.y > 0f && current.y < 0f)
                current.y = 0f;

            motor.velocity = current + velocity;
            if (velocity.y > 0f)
                motor.Motor.ForceUnground(0.1f);
            falling = true;
        }

        private void UpdateWallState(float k)
        {
            onWall = false;
            if (motor.isGrounded)
                return;

            // Falls back to 0.5 when no capsule was found.
            float radius = initialCapsuleRadius > 0f ? initialCapsuleRadius : 0.5f;
            Vector3 origin = transform.position;
            float nearest = float.MaxValue;

            // Eight rays 45 degrees apart; the nearest near-vertical hit (|normal.y| below 0.5)
            // sets wallNormal. With radius 0.5 and k 1 each ray reaches 1.1.
            for (int dir = 0; dir < 8; dir++)
            {
                Vector3 rayDir = Quaternion.Euler(0, dir * 45f, 0f) * Vector3.forward;
                float rayDistance = radius + 0.4f * k + UkDashDuration;

                if (Physics.Raycast(origin, rayDir, out RaycastHit hit, rayDistance,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore) &&
                    Mathf.Abs(hit.normal.y) < 0.5f && hit.distance < nearest)
                {
                    nearest = hit.distance;
                    wallNormal = hit.normal;
                    onWall = true;
                }
            }
        }

        /// <summary>
        /// Config times the body's current to base move speed ratio, floored at 0.1; base 7 and
        /// current 10.5 give 1.5.
        /// </summary>
        private float SpeedMultiplier =>
            V1Config.MoveSpeed.Value * (body && body.baseMoveSpeed > 0f
            ? Mathf.Max(body.moveSpeed / body.baseMoveSpeed, 0.1f) : 1f);

        private float JumpMultiplier =>
            (body && body.baseJumpPower > 0f) ? Mathf.Max(body.jumpPower / body.baseJumpPower, 0.1f) : 1f;

        private bool GroundBelow(float distance)
        {
            // Starts 0.5 above the feet so a foot already touching the floor still gets a hit.
            Vector3 origin = body.footPosition + Vector3.up * 0.5f, dir = Vector3.down;
            float dis = distance + 0.5f;
            return Physics.Raycast(origin, dir, out RaycastHit hit, dis,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && hit.distance <= distance + 0.5f;
        }

        /// <summary>
        /// Holds at most 8 overlaps; further colliders are not returned.
        /// </summary>
        private readonly Collider[] overlapBuffer = new Collider[8];
        /// <summary>
        /// True for any other living body's hurtbox near the feet, whatever its team.
        /// </summary>
        private bool TouchingEnemy(float k)
        {
            Vector3 p = body.footPosition;
            float r = 0.75f * k + 0.3f;
            Collider[] buf = overlapBuffer;
            int n = Physics.OverlapSphereNonAlloc(p, r, buf, LayerIndex.entityPrecise.mask,
                QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                var hurtBox = buf[i].GetComponent<HurtBox>();
                if (hurtBox && hurtBox.healthComponent && hurtBox.healthComponent.body != body
                    && hurtBox.healthComponent.alive)
                    return true;
            }
            return false;
        }

        private Vector3 AimForward() =>
            inputBank ? inputBank.aimDirection : transform.forward;
        /// <summary>
        /// Cross(up, forward) points right; callers flatten and normalize the result.
        /// </summary>
        private Vector3 AimRight() =>
            Vector3.Cross(Vector3.up, AimForward());
        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);
    }
}
