/*
 * Turns one player's per-tick input into a velocity for the game's CharacterMotor. It covers
 * walking, air strafing, dashes, slides, slams, wall clings and several kinds of jump. A
 * controlling state writes the public input fields, and each call to Simulate reads them once.
 * Simulate ticks the timers and stamina, probes for walls, handles the landing edge and consumes
 * the one-tick button edges. It then runs either Dodge or Move, applies Cling and gravity, and
 * writes the result back to the motor. FixedUpdate runs on every machine: it estimates
 * remoteVelocity from displacement and plays footsteps. On the machine with authority it also
 * sends a MoveFlags byte whenever that byte changes, and non-authoritative copies read it through
 * the synced properties. The public launch, jump-pad and rocket methods inject velocity and clear
 * the dash, slide and slam state that would otherwise overwrite it.
 */
using System.Collections.Generic;
using EntityStates;
using EntityStates.Loader;
using KinematicCharacterController;
using R2API.Networking.Interfaces;
using ROUK.Common;
using ROUK.Net;
using ROUK.Projectiles;
using ROUK.States;
using RoR2;
using UnityEngine;

namespace ROUK.Movement
{
    // ULTRAKILL V1's own movement, recreated on top of RoR2's KinematicCharacterController, in Unity
    // units — one UK metre is Scale (V1Config.WorldScale); everything below is authored in UK metres
    // and scaled by k = Scale at the point of use.
    //
    // KCC still owns the physical sweep — capsule depenetration, step climbing, slope snapping —
    // while Simulate decides the velocity once per physics tick.
    [RequireComponent(typeof(CharacterMotor))]
    public class V1Motor : MonoBehaviour
    {
        // The source's own step — every per-step decay factor below is tuned to it.
        const float UkStep = 0.008f;

        /// <summary>
        /// Speeds are in UK metres per second and accelerations in UK metres per second squared.
        /// Each use multiplies by k, so at a Scale of 2 the walk speed becomes 33 Unity units per
        /// second.
        /// </summary>
        const float UkWalkSpeed = 16.5f;
        const float UkSlowWalkSpeed = 7.5f;
        const float UkDashSpeed = 49.5f;
        /// <summary>
        /// Besides timing a dash, this value is reused as the jump cooldown, as the slide-speed
        /// resample period, and as extra ray length in UpdateWallState.
        /// </summary>
        const float UkDashDuration = 0.2f;
        const float UkSlideSpeed = 24f;
        const float UkSlideStrafe = 5f;
        const float UkAirAccel = 60f;
        const float UkAirCap = 16.5f;
        const float UkGravity = 40f;
        const float UkMaxFall = 100f;
        const float UkSlamSpeed = 100f;
        /// <summary>
        /// The jump heights are multiples of UkJumpUnit: 2.6 × 10.8 = 28.08. The slide jump's 21.6
        /// and the dash jump's 16.2 in Jump are 2 and 1.5 units.
        /// </summary>
        const float UkJump = 28.08f;       // 2.6 m
        const float UkJumpUnit = 10.8f;    // 1 m
        const float UkWallJump = 24f;
        /// <summary>
        /// With a regen of 70 per second and a cost of 100 per dash, one dash refills in about 1.43
        /// s. The default maximum of 300 holds three dashes.
        /// </summary>
        public const float StaminaRegen = 70f;  // per UK second
        public const float StaminaPerDash = 100f;
        /// <summary>
        /// This is four steps, or 0.032 s. TrySSJ grants its boost only on steps one to three after
        /// a slide ends.
        /// </summary>
        const float SsjWindow = UkStep * 4f;

        // ---- input surface: the only things a State ever writes in ------------------------
        [System.NonSerialized] public Vector3 inputMove;        // UK units, y = 0
        /// <summary>
        /// These three are edges: Simulate clears them at the end of every tick, even when movement
        /// is locked or the rocket rider handles the tick.
        /// </summary>
        [System.NonSerialized] public bool inputJump, inputDash, inputSlidePressed;
        /// <summary>
        /// This is a level rather than an edge. Each tick it is read to keep a slide alive, and
        /// releasing it ends the slide.
        /// </summary>
        [System.NonSerialized] public bool inputSlideHeld;
        /// <summary>
        /// While this is set, HandleInputs is skipped but Move, Dodge, Cling and gravity still run,
        /// so existing momentum keeps being simulated.
        /// </summary>
        [System.NonSerialized] public bool movementLocked;      // set by the state while it owns the body

        V1RocketRider rider;
        bool clinging;
        /// <summary>
        /// When this machine lacks authority, the synced properties read these bits instead of
        /// local state.
        /// </summary>
        [System.NonSerialized] public MoveFlags remoteFlags;
        /// <summary>
        /// This holds the last bits sent, so a message goes out only on a change.
        /// </summary>
        MoveFlags sentFlags;
        Vector3 lastPosition;

        /// <summary>
        /// Set for both dashes and slides; the dashing property excludes sliding.
        /// </summary>
        bool boost;
        /// <summary>
        /// Counts down from UkDashDuration. While it is positive, a dash moves at three times walk
        /// speed.
        /// </summary>
        float dashTimer;
        bool dashedFromGround;
        bool heavyFall;
        /// <summary>
        /// Jump-pad flight. Move is skipped unless padAirControl is set, and gravity uses Unity's
        /// global gravity magnitude instead of the scaled UK value.
        /// </summary>
        bool padFlight;
        bool padAirControl;
        internal static System.Action<string> debugPad;
        /// <summary>
        /// Set by a wall jump made during a slam, so the slam continues without its velocity being
        /// pinned straight down each tick.
        /// </summary>
        bool slamStorage;
        /// <summary>
        /// Starts at 1 when a slam begins and grows by 5 per second of slam. It sets the slam-jump
        /// height and the slide burst.
        /// </summary>
        float slamForce;
        float slamCooldown;
        /// <summary>
        /// Rises by 5 per second in the air, reaching 1 after 0.2 s, after which falling is set. A
        /// slam needs more than 0.5, which is 0.1 s airborne.
        /// </summary>
        float fallTime;
        bool falling;
        float fallSpeed;
        float jumpCooldown;
        /// <summary>
        /// Set to 0.25 s or more by jumps and launches. While it is positive, the body is treated
        /// as airborne for Move and gravity, and wall-jump and hook counters are not reset.
        /// </summary>
        float jumpingTimer;
        int currentWallJumps;
        /// <summary>
        /// Grows toward 50 at 4 per second while clinging. The slide-down speed is 2k times this,
        /// and it resets only on the ground.
        /// </summary>
        float clingFade;
        /// <summary>
        /// Drained by dt each tick. Above 0 it gives full whiplash in Move, and from −0.25 to 0 the
        /// whiplash ramps down linearly.
        /// </summary>
        float windState;
        /// <summary>
        /// The ratio of a sampled speed to the slide speed. During a slide it becomes the burst
        /// multiplier, capped at 3.
        /// </summary>
        float preSlideSpeed;
        bool onOil;
        float preSlideDelay;
        /// <summary>
        /// A slide starts with 1 here and drains at 5 per second, giving a 0.2 s grace period.
        /// After that, 0.1 s spent under 10 UK m/s ends the slide.
        /// </summary>
        float slideSafety;
        /// <summary>
        /// Set by StopSlide. On the next Dodge it keeps the vertical velocity and lets an airborne
        /// or oil exit drop boost without forcing a dash velocity. Move clears it.
        /// </summary>
        bool slideEnding;
        /// <summary>
        /// The slam-landing jump windows: superJumpChance opens for 0.1 s, then extraJumpChance for
        /// 0.306 s.
        /// </summary>
        float superJumpChance;
        float extraJumpChance;
        float timeSinceGrounded;
        /// <summary>
        /// The flat velocity captured when a slide ends, used by TrySSJ as the base for a super
        /// jump.
        /// </summary>
        Vector3 velocityAfterSlide;
        /// <summary>
        /// Tracks the velocity every tick except while a dash timer runs. This keeps the pre-dash
        /// speed available to StopSlide.
        /// </summary>
        Vector3 preDashSpeed;
        Vector3 wallNormal;
        bool wasGrounded;
        /// <summary>
        /// Captured once in Start. SetCrouched needs a positive height, so without a capsule
        /// crouching is skipped.
        /// </summary>
        float initialCapsuleHeight;
        float initialCapsuleRadius;
        float initialCapsuleY;
        EntityStateMachine bodyMachine;
        /// <summary>
        /// Starts high so the first dash is not held back. Dodge skips its dash branch while this
        /// is 1 or less, which is the tick on which a slide ends.
        /// </summary>
        int framesSinceSlide = 99;
        /// <summary>
        /// The start values keep the coyote window, the SSJ window and the enemy-bounce wind window
        /// closed on the first ticks.
        /// </summary>
        float timeSinceJump = 99f;
        double slideTimestamp = -10d;
        float footstepTimer = 1f;

        /// <summary>
        /// Read on every access, so a change to the config value takes effect on the next use.
        /// </summary>
        public static float Scale => V1Config.WorldScale.Value;

        public bool dashing => boost && !sliding;
        public bool dashBoosting => dashTimer > 0f;
        public bool slamming => heavyFall;
        public CharacterBody body { get; private set; }
        public CharacterMotor motor { get; private set; }
        public InputBankTest inputBank { get; private set; }
        public bool sliding { get; private set; }

        public float stamina { get; private set; } = 300f;
        public void FullStamina() => stamina = staminaMax;       // on respawn
        public void AddStamina(float amount) => stamina = Mathf.Min(staminaMax, stamina + amount);
        [System.NonSerialized] public float staminaMax = 300f;
        [System.NonSerialized] public float staminaRegenMultiplier = 1f;
        /// <summary>
        /// The 0.001 tolerance lets a refill that lands a hair under 100 count as a full charge.
        /// TryDash itself checks only the stamina amount.
        /// </summary>
        public bool CanDash => stamina >= StaminaPerDash - 0.001f && !movementLocked && (!body || !body.HasBuff(RoR2.RoR2Content.Buffs.Slow80));

        public bool grounded => motor && motor.isGrounded;
        public bool onWall { get; private set; }
        /// <summary>
        /// Ranges from 3 down to 0. The count is reset on the ground once jumpingTimer has expired.
        /// </summary>
        public int wallJumpsLeft => 3 - currentWallJumps;   // source: maxWallJumps - currentWallJumps, maxWallJumps=3
        public Vector3 dodgeDirection { get; private set; }
        public float cameraSlideOffset { get; private set; }

        public float lastSlamForce { get; private set; }
        [System.NonSerialized] public int hammerJumps, rocketJumps;  // hook jump chain; cleared on landing
        /// <summary>
        /// On the authoritative machine these report live state. Elsewhere they report the last
        /// MoveFlags received.
        /// </summary>
        public bool syncedSliding => hasAuthority ? sliding : remoteFlags.HasFlag(MoveFlags.Sliding);
        public bool syncedDashing => hasAuthority ? dashing : remoteFlags.HasFlag(MoveFlags.Dashing);
        public bool syncedSlamming => hasAuthority ? slamming : remoteFlags.HasFlag(MoveFlags.Slamming);
        public bool syncedRidingRocket => hasAuthority ? rider && rider.riding : remoteFlags.HasFlag(MoveFlags.RidingRocket);
        /// <summary>
        /// True only while clinging to a wall in the air and moving downward, and not sliding.
        /// </summary>
        public bool wallSliding => clinging && onWall && !grounded && motor && motor.velocity.y < 0f && !sliding;
        public bool syncedWallSliding => hasAuthority ? wallSliding : remoteFlags.HasFlag(MoveFlags.WallSliding);
        public Vector3 wallContactNormal => wallNormal;
        public Vector3 remoteVelocity { get; private set; }     // averaged displacement per fixed tick, for bodies this machine doesn't drive

        public event System.Action<float> onSlamLanded;         // fires with the slam force at landing

        public event System.Action onDash;
        public event System.Action onJump;

        public float WindState => windState;

        /// <summary>
        /// The config factor times the body's moveSpeed relative to its base, with a floor of 0.1.
        /// For example, config 1 with moveSpeed 9.1 over base 7 gives 1.3.
        /// </summary>
        float SpeedMultiplier => V1Config.MoveSpeed.Value * (body && body.baseMoveSpeed > 0f ? Mathf.Max(body.moveSpeed / body.baseMoveSpeed, 0.1f) : 1f);

        float JumpMultiplier
        {
            get
            {
                // The negated comparison also catches NaN, so a missing or invalid base power
                // gives a plain multiplier of 1.
                if (!body || !(body.baseJumpPower > 0f)) return 1f;
                // A jump-power ratio of 1.5 raises every jump's upward speed by half, and any
                // ratio is floored at 0.1.
                return Mathf.Max(body.jumpPower / body.baseJumpPower, 0.1f);
            }
        }

        /// <summary>
        /// Registers this component in the static instances map under its motor, so other code can
        /// find it from a CharacterMotor.
        /// </summary>
        void Awake()
        {
            body      = GetComponent<CharacterBody>();
            motor     = GetComponent<CharacterMotor>();
            inputBank = GetComponent<InputBankTest>();
            if (motor) instances[motor] = this;
        }

        void OnDestroy()
        {
            // Removes the map entry so a destroyed body does not stay reachable.
            if (motor) instances.Remove(motor);
        }

        void FixedUpdate()
        {
            // An exponential average of this tick's displacement. For example, moving 0.2 units in
            // 0.02 s samples 10 units per second, and half of that difference is blended in each
            // tick.
            if (Time.fixedDeltaTime > 0f) remoteVelocity = Vector3.Lerp(remoteVelocity, (transform.position - lastPosition) / Time.fixedDeltaTime, 0.5f);
            lastPosition = transform.position;

            Footsteps(Time.fixedDeltaTime);

            // Only the authoritative machine mounts rockets and broadcasts flags; every machine
            // still tracks velocity and footsteps above.
            if (!hasAuthority || !body || !body.networkIdentity) return;
            if (!rider) rider = GetComponent<V1RocketRider>();
            if (rider) rider.TryMount();        // retry until the server's equip message has landed
            MoveFlags flags = (sliding ? MoveFlags.Sliding : MoveFlags.None)
                            | (dashing ? MoveFlags.Dashing : MoveFlags.None)
                            | (slamming ? MoveFlags.Slamming : MoveFlags.None)
                            | (wallSliding ? MoveFlags.WallSliding : MoveFlags.None)
                            | (rider && rider.riding ? MoveFlags.RidingRocket : MoveFlags.None);
            // Sends a message only when a bit changes, not every tick.
            if (flags != sentFlags)
            {
                sentFlags = flags;
                NetMessages.Send(new SyncMoveState { body = body.networkIdentity.netId, flags = (byte)flags }, true);
            }
        }

        void Start()
        {
            // Records the standing capsule so SetCrouched can shrink it from a fixed reference.
            var capsule = GetComponent<CapsuleCollider>();
            if (capsule)
            {
                initialCapsuleHeight = capsule.height;
                initialCapsuleRadius = capsule.radius;
                initialCapsuleY      = capsule.center.y;
            }
        }

        public bool hasAuthority => motor && motor.hasEffectiveAuthority;

        /// <summary>
        /// Uses remoteVelocity on non-authoritative machines, so remote bodies also produce
        /// footsteps.
        /// </summary>
        void Footsteps(float dt)
        {
            if (!motor || !motor.isGrounded || sliding) return;

            float speed = FlatVector(hasAuthority ? motor.velocity : remoteVelocity).magnitude / Scale;
            if (speed < 0.5f) return;
            // The timer drains at speed ÷ 15 × 3 per second, with speed capped at 15. At 15 UK m/s
            // a step plays every third of a second, and at 7.5 every two thirds.
            footstepTimer = Mathf.MoveTowards(footstepTimer, 0f, Mathf.Min(speed, 15f) / 15f * dt * 3f);
            if (footstepTimer > 0f) return;
            footstepTimer = 1f;
            V1Sound.Play("ROUK_Footstep", gameObject, 1f, 1f, false);
        }

        public bool controlsMovement
        {
            get
            {
                // Looks up the Body state machine once and caches it. With no such machine,
                // movement counts as controlled.
                if (!bodyMachine)
                    bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
                return !bodyMachine || bodyMachine.state is V1Main;
            }
        }

        public void Simulate(float dt)
        {
            // Runs only on the machine with authority. It reads and writes motor.velocity once per
            // call, so calling it more than once per tick would advance every timer twice.
            if (!hasAuthority || dt <= 0) return;
            // On a rocket the rider owns the body outright and none of this player logic applies.
            if (!rider) rider = GetComponent<V1RocketRider>();
            // The rider simulates instead, and the button edges are still cleared so none of them
            // fires after dismounting.
            if (rider && rider.riding) { rider.Simulate(dt); inputJump = inputDash = inputSlidePressed = false; return; }
            float k = Scale;    // k — one source unit, in Unity metres, reloaded each physics tick so a live WorldScale change takes hold.
            Vector3 v = motor.velocity;
            bool ground = motor.isGrounded;
            if (ground) timeSinceGrounded = 0f; else timeSinceGrounded += dt;
            timeSinceJump += dt;
            jumpCooldown = Mathf.Max(0f, jumpCooldown - dt);
            jumpingTimer = Mathf.Max(0f, jumpingTimer - dt);
            slamCooldown = Mathf.Max(0f, slamCooldown - dt);
            windState   -= dt;
            // Stamina regenerates only while not sliding. Comparing whole-dash tiers before and
            // after regen reports each newly filled charge; for example 190 to 201 crosses one
            // tier.
            if (!sliding)
            {
                // The 0.0001 keeps a value like 299.9999 from flooring one tier low.
                int filled = Mathf.FloorToInt(stamina / StaminaPerDash + 0.0001f);
                stamina = Mathf.MoveTowards(stamina, staminaMax, StaminaRegen * staminaRegenMultiplier * dt);
                int delta = Mathf.FloorToInt(stamina / StaminaPerDash + 0.0001f) - filled;
                if (delta > 0) ItemCompat.SkillRecharged(body, StaminaPerDash / StaminaRegen, delta); // seconds per stamina tier
            }

            // The slam windows tick before OnLanded, so a super-jump window opened by this tick's
            // landing keeps its full 0.1 s.
            UpdateWallState(k);
            UpdateSlamWindows(dt, ground);

            if (ground)
            {
                fallTime = 0f;
                clingFade = 0f;
                // Runs only on the first grounded tick after being airborne.
                if (!wasGrounded) OnLanded(k);
                // Waits for jumpingTimer so that the grounded tick right after a jump does not
                // refill wall jumps or clear hook chains.
                if (jumpingTimer <= 0f) { currentWallJumps = 0; hammerJumps = 0; rocketJumps = 0; if (rider) rider.OnGrounded(); }
            }
            else
            {
                if (fallTime < 1f) fallTime += dt * 5f;
                else falling = true;

                float speed = v.y;
                // Records a fall speed only once descending faster than 2 UK m/s.
                if (speed < -2f * k) fallSpeed = speed;
            }
            wasGrounded = ground;

            if (!movementLocked) HandleInputs(ref v, ground, k);
            // Edges don't survive past the tick.
            inputJump = inputDash = inputSlidePressed = false;

            // Unless slamStorage is set, a slam resets velocity to straight down at slam speed
            // before Move adds any air steering. For example, 0.2 s of slam brings slamForce from
            // 1 to 2.
            if (heavyFall)
            {
                if (!slamStorage) v = new Vector3(0f, -UkSlamSpeed * k, 0f);
                slamForce += dt * 5f;
            }
            // A slide ends when the button is released, or after the grace period once speed stays
            // under 10 UK m/s for 0.1 s. Getting back over that speed resets the countdown.
            if (sliding)
            {
                if (!inputSlideHeld) StopSlide();
                else if (slideSafety <= 0f)
                {
                    var flat = new Vector3(v.x, 0f, v.z);
                    if (flat.magnitude < 10f * k)
                    {
                        slideSafety = Mathf.MoveTowards(slideSafety, -0.1f, dt);
                        if (slideSafety <= -0.1f) StopSlide();
                    }
                    else slideSafety = 0f;
                }
                else slideSafety -= dt * 5f;
            }

            // Moves the camera offset between 0 and 1 in 0.125 s.
            cameraSlideOffset = Mathf.MoveTowards(cameraSlideOffset, sliding ? 1f : 0f, dt * 8f);

            if (!sliding)
            {
                // While a slam is running, its slamForce becomes the next slide burst. Otherwise
                // the highest speed reached during a fall is kept, and failing that the speed is
                // resampled every UkDashDuration.
                framesSinceSlide++;
                // Slide speed source. A slam defines it outright; otherwise the fastest speed over
                // the fall wins, else it is resampled between slides.
                if (heavyFall) { preSlideDelay = UkDashDuration; preSlideSpeed = slamForce; }
                else if (!boost && falling && v.magnitude / (UkSlideSpeed * k) > preSlideSpeed)
                { preSlideSpeed = v.magnitude / (UkSlideSpeed * k); preSlideDelay = UkDashDuration; }
                else
                {
                    preSlideDelay = Mathf.MoveTowards(preSlideDelay, 0f, dt);
                    // For example, a fall at 48 UK m/s samples 48 ÷ 24 = 2, so a slide started on
                    // landing begins at twice slide speed.
                    if (preSlideDelay <= 0f) { preSlideDelay = UkDashDuration; preSlideSpeed = v.magnitude / (UkSlideSpeed * k); }
                }
            }

            if (padFlight) // jump pad flight
            {
                // Pad flight ends on landing after the jump timer runs out, or on a slam, a cling
                // or a dash or slide.
                if ((ground && jumpingTimer <= 0f) || heavyFall || clinging || boost)
                {
                    padFlight = false;
                    debugPad?.Invoke("pad flight over");
                }
            }

            // Oil only counts while grounded. Move and Dodge then keep existing momentum instead
            // of steering toward a goal.
            onOil = ground && V1OilStain.IsOnOil(body.footPosition);

            // Dodge replaces Move while boosting. During pad flight without air control, neither
            // runs and the flight keeps its velocity.
            if (boost) Dodge(ref v, dt, ground, k);
            else if (!padFlight || padAirControl) Move(ref v, dt, ground, k);

            if (!boost || dashTimer <= 0f) preDashSpeed = v;

            // Clinging is recomputed each airborne tick and cleared on the ground or during a
            // slam.
            if (!ground && !heavyFall) Cling(ref v, dt, k);
            else clinging = false;

            // No gravity is applied while grounded outside a jump, or during a dash that is not a
            // slide, which keeps dashes flat.
            bool gravityOff = ground && jumpingTimer <= 0f && !boost;
            if (!boost || sliding)
            {
                if (!gravityOff)
                {
                    // On the ground a downward speed is clamped to zero, so the body does not
                    // press into the floor.
                    if (!ground || v.y > 0f) v.y -= (padFlight ? -Physics.gravity.y : UkGravity * k) * dt;
                    else v.y = Mathf.Max(v.y, 0f);
                }
            }

            // Caps the fall speed at 100 UK m/s; a slam may go faster.
            if (v.y < -UkMaxFall * k && !heavyFall) v.y = -UkMaxFall * k;

            motor.velocity = v;
            // The motor receives inputMove unscaled, with y = 0.
            motor.moveDirection = inputMove;
        }

        // Ground movement lerps toward the wish velocity along the ground plane; in the air the
        // wish is added per camera axis, capped, with extra lateral steering.
        void Move(ref Vector3 v, float dt, bool ground, float k)
        {
            // Clearing slideEnding here means a slide exit is only honoured by a Dodge that
            // directly follows it.
            slideEnding = false;
            float cap = UkWalkSpeed * k * SpeedMultiplier;
            // Grounded outside a jump and off oil, velocity eases toward the input times the
            // capped walk speed. Grounded on oil uses the air code below instead.
            if (ground && jumpingTimer <= 0f && !onOil)
            {
                Vector3 goal = inputMove * cap;
                Vector3 normal = motor.Motor.GroundingStatus.GroundNormal;
                if (goal.sqrMagnitude > 0f && normal.sqrMagnitude > 0f)
                    goal = motor.Motor.GetDirectionTangentToSurface(goal, normal) * goal.magnitude;

                // This is a step-rate-independent version of keeping 75% of the old velocity per 8
                // ms step. At dt = 0.02, 2.5 steps give t ≈ 0.51.
                float t = 1f - Mathf.Pow(0.75f, dt / UkStep);
                v = Vector3.Lerp(v, goal, t);
                // With no input, a speed under about 0.22k snaps to zero so the body does not
                // drift.
                if (goal.sqrMagnitude == 0f && v.sqrMagnitude < 0.05f * k * k) v = Vector3.zero;
                return;
            }

            float whiplash = windState > 0f ? 1f : windState > -0.25f ? Mathf.InverseLerp(-0.25f, 0f, windState) : 0f;
            // With no input, the air branch leaves velocity untouched, so momentum is preserved.
            if (inputMove.sqrMagnitude <= 0f) return;

            var current = FlatVector(v);
            // The per-tick air acceleration. Whiplash raises it up to four times.
            float accel = UkAirAccel * k * SpeedMultiplier * Mathf.Lerp(1f, 4f, whiplash) * dt;
            var right = FlatVector(AimRight()).normalized;
            var forward = FlatVector(AimForward()).normalized;
            var wishRight = Vector3.Project(inputMove, right);
            var wishForward = Vector3.Project(inputMove, forward);
            float strafeAccel = accel, wishAccel = accel;
            float rightSpeed = wishRight.sqrMagnitude > 0f ? Vector3.Dot(current, wishRight.normalized) : 0f;
            float wishSpeed = wishForward.sqrMagnitude > 0f ? Vector3.Dot(current, wishForward.normalized) : 0f;
            // Each axis may only accelerate up to the cap. Speed already above the cap is never
            // removed, only not added to.
            if (rightSpeed + strafeAccel > cap) strafeAccel = Mathf.Max(cap - rightSpeed, 0f);
            if (wishSpeed + wishAccel > cap) wishAccel = Mathf.Max(cap - wishSpeed, 0f);

            var available = wishRight * strafeAccel + wishForward * wishAccel;
            var movementNormal = current.magnitude > 0.001f ? current.normalized : inputMove.normalized;

            var sideFeed = Vector3.ProjectOnPlane(available, movementNormal);
            var alongFeed = Vector3.Project(available, movementNormal);

            bool currentOverCap = current.magnitude > cap;
            // When already over the cap, any push along the current motion keeps only 10% to 40%
            // of its amount, and less as whiplash grows.
            float wishKeep = Vector3.Dot(alongFeed, movementNormal) > 0f & currentOverCap ? Mathf.Lerp(0.1f, 0.4f, 1f - whiplash) : 1f;
            var desiredFeed = sideFeed + alongFeed * wishKeep;

            // Steering authority is 1 when no capped acceleration is being used, and falls to 0 as
            // the full acceleration is spent.
            float alignment = Mathf.Pow(Mathf.Clamp01(1f - desiredFeed.magnitude / (accel + 0.0001f)), 3f);
            float lateralCap = UkAirAccel * k * dt * Mathf.Lerp(1f, 2f, whiplash) * alignment;

            // This turns the current flat speed toward the input direction without changing its
            // size. The result is clamped by lateralCap before being added.
            var lateral =
                inputMove.normalized * current.magnitude - current;
            var blend = Vector3.Project(lateral, movementNormal);
            lateral = Vector3.ProjectOnPlane(lateral, movementNormal);
            // The part of the turn that slows the body along its motion is scaled by between 0.4
            // and 1, and by 0.4 at full whiplash.
            lateral += Vector3.Dot(blend, current) < 0f ? blend * Mathf.Lerp(0.4f, 1f, 1f - whiplash) : blend;
            desiredFeed += Vector3.ClampMagnitude(lateral, lateralCap);

            v += desiredFeed;
        }

        /// <summary>
        /// Handles boost ticks. A slide sets horizontal velocity each tick from dodgeDirection. A
        /// dash runs at three times walk speed while dashTimer lasts, then settles to walk speed
        /// and clears boost.
        /// </summary>
        void Dodge(ref Vector3 v, float dt, bool ground, float k)
        {
            float speed = SpeedMultiplier;

            if (sliding)
            {
                // Sliding momentum burst: faster the higher the fall was.
                float burst = 1f;
                if (preSlideSpeed > 1f)
                {
                    // The burst is capped at 3 and decays at a rate equal to its own value while
                    // grounded off oil. Zeroing preSlideDelay forces a fresh sample once the slide
                    // ends.
                    if (preSlideSpeed > 3f) preSlideSpeed = 3f;
                    burst = preSlideSpeed;
                    if (ground && !onOil) preSlideSpeed -= dt * preSlideSpeed;
                    preSlideDelay = 0f;
                }
                if (dashTimer > 0f) dashTimer -= dt;

                // A grounded slide on oil keeps whatever velocity it already has.
                if (ground && onOil) return;

                Vector3 along = dodgeDirection * UkSlideSpeed * k * speed * burst;
                // Strafing uses only the input's component along the aim's right axis, limited to
                // 5 UK m/s.
                Vector3 strafe = Vector3.ClampMagnitude(Vector3.Project(inputMove, FlatVector(AimRight()).normalized), 1f) * (UkSlideStrafe * k);
                v = new Vector3(along.x + strafe.x, v.y, along.z + strafe.z);

                // Sliding down a wall cancels 40% of gravity.
                if (onWall && v.y < 0f) v.y += UkGravity * k * 0.4f * dt;
                return;
            }

            if (framesSinceSlide <= 1) return;

            // A dash is flat. The vertical speed is kept only on the tick that follows a slide.
            float oldY = slideEnding ? v.y : 0f;
            if (ground) dashedFromGround = true;
            Vector3 boosted = dodgeDirection * UkWalkSpeed * k * speed;

            if (slideEnding)
            {
                slideEnding = false;
                // A slide that ends in the air or on oil drops boost and keeps its momentum
                // instead of becoming a dash.
                if (!ground || onOil) { boost = false; return; }
            }

            if (dashTimer > 0f)
            {
                // Three times walk speed, which is 49.5 UK m/s before SpeedMultiplier.
                v = boosted * 3f;
                v.y = oldY;
                dashTimer -= dt;
                return;
            }

            // When the dash ends, velocity drops to walk speed in the dodge direction and, in the
            // air, vertical speed is zeroed. On oil the velocity is left as it is.
            if (!onOil) v = new Vector3(boosted.x, ground ? v.y : 0f, boosted.z);
            boost = false;
        }

        // Wall cling: while falling and pushing into a wall, horizontal speed is clamped and the
        // slide down speeds up over time.
        void Cling(ref Vector3 v, float dt, float k)
        {
            // Needs a nearby wall, a fall faster than 1 UK m/s, some input, and a world hit within
            // the body's radius plus 1 UK m in the input direction.
            clinging = false;
            if (!onWall || sliding || v.y >= -1f * k || inputMove.sqrMagnitude < 0.01f) return;
            Vector3 toward = FlatVector(inputMove).normalized;
            if (!Physics.Raycast(body.corePosition, toward,
                                 body.radius + 1f * k, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                return;

            clinging = true;
            Vector3 right = FlatVector(AimRight()).normalized, forward = FlatVector(AimForward()).normalized;
            // Each horizontal axis is clamped to ±1 UK m/s. The downward speed is 2k × clingFade,
            // so after one second of clinging it is 8 UK m/s before gravity.
            float side = Mathf.Clamp(Vector3.Dot(right, v), -1f * k, 1f * k);
            float frwd = Mathf.Clamp(Vector3.Dot(forward, v), -1f * k, 1f * k);
            v = right * side + forward * frwd + Vector3.down * 2f * k * clingFade;
            clingFade = Mathf.MoveTowards(clingFade, 50f, dt * 4f);
        }

        void HandleInputs(ref Vector3 v, bool ground, float k)
        {
            // The overlap test runs on every airborne tick, whether or not jump was pressed.
            bool enemyStep = !ground && TouchingEnemy(k);
            if (inputJump && jumpCooldown <= 0f)
            {
                // Ground, coyote time, enemy bounce and slam windows first; walls only when none of those offered a jump.
                if (ground || timeSinceGrounded < 0.1f || enemyStep || superJumpChance > 0f || extraJumpChance > 0f)
                {
                    if (enemyStep)
                    {
                        // An enemy bounce made while sliding, or within 0.1 s after a slide, also
                        // sets the wind state that boosts air control.
                        if (sliding || Time.fixedTime - slideTimestamp < 0.1) windState = 0.5f;
                    }
                    Jump(ref v, k, enemyStep);
                }
                else if (onWall && currentWallJumps < 3) WallJump(ref v, k);
                else if (motor.jumpCount < body.maxJumpCount) AirJump(ref v, k);
            }
            if (inputSlidePressed)
            {
                // A slide can start on the ground, within 0.06 s of leaving it or of jumping, or
                // with ground within 1 UK m below. In any other airborne case the press attempts a
                // slam.
                if ((ground || timeSinceGrounded < 0.06f || timeSinceJump < 0.06f
                     || GroundBelow(1f * k)) && !sliding) StartSlide(k);
                else if (!ground) TryStartSlam(ref v, k);
            }
            if (inputDash) TryDash(ref v, ground);
        }

        void TryDash(ref Vector3 v, bool ground)
        {
            // Checks only stamina, without the 0.001 tolerance used by CanDash.
            if (stamina < StaminaPerDash) return;
            dashedFromGround = ground;
            if (sliding) StopSlide();   // dash cancels the slide
            dashTimer = UkDashDuration;
            boost = true;
            // The dash goes along the input, or along the flattened aim when there is no input.
            dodgeDirection = inputMove.sqrMagnitude > 0.01f
                ? FlatVector(inputMove).normalized : FlatVector(AimForward()).normalized;
            stamina -= StaminaPerDash;
            // A dash cancels a slam in progress.
            if (heavyFall) { fallSpeed = 0f; heavyFall = false; }
            onDash?.Invoke();
        }

        // Slam: while falling the slide button drives the body straight down; it resolves on landing.
        void TryStartSlam(ref Vector3 v, float k)
        {
            // A slide press during a dash that started on the ground cancels the dash and sets the
            // wind state, even when the slam conditions below fail.
            if (dashedFromGround && boost && !sliding)
            {
                dashedFromGround = false;
                windState = 0.5f;
                boost = false;
            }
            // A slam needs no ground within 2 UK m, at least 0.1 s airborne, no cooldown and no
            // slam already running.
            if (!GroundBelow(2f * k) && fallTime > 0.5f && slamCooldown <= 0f && !heavyFall)
            {
                if (boost) { dashTimer = 0f; boost = false; }
                if (sliding) StopSlide();
                falling = true;
                fallSpeed = -UkSlamSpeed * k;
                v = new Vector3(0f, -UkSlamSpeed * k, 0f);
                heavyFall = true;
                slamForce = 1f;
                // the slam dismounts a hook
                var hook = EntityStateMachine.FindByCustomName(gameObject, "Hook");
                if (hook && hook.state is FireHook) hook.SetNextStateToMain();
            }
        }

        /// <summary>
        /// Jumps keep the flat velocity and then choose a height. A slide jump ends the slide. A
        /// dash jump outside the SSJ window costs a stamina charge or falls back to walk velocity.
        /// The slam windows give a higher jump, and everything else gives the standard jump.
        /// </summary>
        void Jump(ref Vector3 v, float k, bool enemyStep)
        {
            fallTime = 0f;
            timeSinceJump = 0f;
            float rise;
            float jumpMultiplier = JumpMultiplier;
            v = FlatVector(v);
            if (sliding)
            {
                rise = 21.6f * k;
                StopSlide();
            }
            else if (boost && Time.fixedTime - slideTimestamp > SsjWindow)
            {
                if (enemyStep) windState = 0.5f;
                else if (stamina >= StaminaPerDash) stamina -= StaminaPerDash;
                else v = inputMove * UkWalkSpeed * k * SpeedMultiplier;
                rise = 16.2f * k;
            }
            else if (superJumpChance > 0f || extraJumpChance > 0f)
                rise = UkJumpUnit * k * (slamForce < 5.5f ? 3f + (slamForce - 1f) : 12.5f);
            else
                rise = UkJump * k;

            int quailCount = !enemyStep && body.inventory ? body.inventory.GetItemCountEffective(RoR2Content.Items.JumpBoost) : 0;
            float airAccel = body.acceleration * motor.airControl;
            Vector3 heading = inputMove.sqrMagnitude > 0.01f ? FlatVector(inputMove).normalized : FlatVector(v).normalized;
            // Each JumpBoost item adds horizontal speed of √(count × airAccel) along the heading.
            // Enemy bounces get none.
            if (quailCount > 0 && airAccel > 0f && heading != Vector3.zero) v += heading * Mathf.Sqrt(1f * quailCount * airAccel);

            v.y = rise * jumpMultiplier;
            // A jump straight out of a slide has just set slideTimestamp in StopSlide, so TrySSJ
            // sees zero elapsed time and adds nothing. When it does apply, the boost halves per
            // step: 1, 0.5 and 0.25 for steps 1 to 3.
            TrySSJ(ref v, dodgeDirection.normalized, 0.5f, frame => 1f / Mathf.Pow(2f, frame - 1), k);
            boost = false;
            dashTimer = 0f;
            superJumpChance = extraJumpChance = 0f;
            heavyFall = false;
            jumpCooldown = UkDashDuration;
            jumpingTimer = 0.25f;
            falling = true;
            // Counts the ground jump as the first jump, so air jumps are counted on top of it.
            motor.jumpCount = Mathf.Max(motor.jumpCount, 1);
            UngroundAndNotify();
        }

        void AirJump(ref Vector3 v, float k)
        {
            // Horizontal speed is the larger of the current flat speed and walk speed, pointed
            // along the input. It is scaled by the input's length, which may be under 1.
            Vector3 flat = inputMove.sqrMagnitude > 0f
                ? inputMove * Mathf.Max(FlatVector(v).magnitude, UkWalkSpeed * k * SpeedMultiplier)
                : FlatVector(v);
            v = new Vector3(flat.x, UkJump * k * JumpMultiplier, flat.z);
            motor.jumpCount++;
            jumpCooldown = UkDashDuration;
            jumpingTimer = 0.25f;
            heavyFall = false;
            boost = false;
            EffectManager.SpawnEffect(V1Assets.featherEffect, new EffectData { origin = body.footPosition }, true);
            UngroundAndNotify();
        }

        void WallJump(ref Vector3 v, float k)
        {
            // The jump is counted before it is applied. Three wall jumps exhaust the supply until
            // a grounded reset.
            currentWallJumps++;
            jumpingTimer = 0.25f;
            // A wall jump during a slam keeps the slam running but stops its velocity from being
            // pinned straight down.
            if (heavyFall) slamStorage = true;
            Vector3 away = FlatVector(wallNormal).normalized;
            if (sliding || Time.fixedTime - slideTimestamp < SsjWindow)
            {
                // During a slide, or just after one, the dodge direction is mirrored off the wall
                // and biased away from it. The current speed is kept, the linear SSJ boost (1,
                // 0.75, 0.5) is applied, and at least 15 UK m/s is added upward.
                Vector3 dir = FlatVector(Vector3.Reflect(dodgeDirection.normalized, away)).normalized;
                dir = (dir + away * 0.35f).normalized;
                dodgeDirection = dir;
                v = dir * v.magnitude;
                TrySSJ(ref v, dir, 0.75f, frame => (4f - frame + 1f) / 4f, k);
                float rise = Mathf.Max(v.y, 15f * k);
                v = FlatVector(v) + Vector3.up * rise;
                windState = 0.5f;
            }
            else
            {
                boost = false;
                // A plain wall jump leaves at 45°, away from the wall and up. The √2 factor makes
                // each component 24 UK m/s before JumpMultiplier.
                v = (away + Vector3.up).normalized * Mathf.Sqrt(2f) * UkWallJump * k * JumpMultiplier;
            }
            jumpCooldown = 0.1f;
            UngroundAndNotify();
        }

        // Jumping within a few steps of leaving a slide carries the slide's speed plus a boost that shrinks per step.
        void TrySSJ(ref Vector3 v, Vector3 dir, float mult, System.Func<int, float> loss, float k)
        {
            // Counts whole 8 ms steps since the slide ended and applies only on steps 1 to 3. For
            // example, one tick of 0.02 s gives step 2, and a second tick gives step 5, which is
            // past the window.
            double sinceSlide = Time.fixedTime - slideTimestamp;
            if (sinceSlide <= 0d || sliding) return;
            int frame = (int)(sinceSlide / UkStep);
            if (frame == 0 || frame >= 4) return;
            float boostSpeed = loss(frame) * mult * UkWalkSpeed * k * 3f;
            float y = v.y;
            // Replaces the flat velocity with the slide exit velocity plus the boost, clamped to
            // 100 UK m/s, and keeps the vertical speed.
            v = velocityAfterSlide + dir * boostSpeed;
            v = Vector3.ClampMagnitude(new Vector3(v.x, 0f, v.z), UkMaxFall * k);
            v.y = y;
        }

        void UngroundAndNotify()
        {
            padFlight = false;
            // Forced ungrounding keeps the character controller from snapping back to the ground
            // during the first 0.1 s of a jump.
            motor.Motor.ForceUnground(0.1f);
            body.TriggerJumpEventGlobally();
            onJump?.Invoke();
        }

        void StartSlide(float k)
        {
            if (sliding) return;
            // A slide also sets boost, so Dodge drives it. slideSafety starts the 0.2 s grace
            // period.
            sliding = true;
            boost = true;
            slideSafety = 1f;
            dodgeDirection = inputMove.sqrMagnitude > 0.01f
                ? FlatVector(inputMove).normalized
                : FlatVector(AimForward()).normalized;
            SetCrouched(true);
        }

        public void StopSlide()
        {
            if (!sliding) return;
            sliding = false;
            slideEnding = true;
            framesSinceSlide = 0;
            slideTimestamp = Time.fixedTime;
            // The exit velocity points along the slide and is at least slide speed, or the
            // pre-dash speed when that is faster.
            velocityAfterSlide = dodgeDirection.normalized * Mathf.Max(UkSlideSpeed * Scale, FlatVector(preDashSpeed).magnitude);
            SetCrouched(false);
        }

        void SetCrouched(bool crouched)
        {
            if (!motor || !motor.Motor || initialCapsuleHeight <= 0f) return;
            // The crouched height is 5/14 of standing height. Its bottom stays where it was: a
            // 1.4-high capsule centred at 0.7 becomes 0.5 high, centred at 0.25.
            float height = crouched ? initialCapsuleHeight * (5f / 14f)
                                    : initialCapsuleHeight;
            float bottom = initialCapsuleY - initialCapsuleHeight * 0.5f;
            motor.Motor.SetCapsuleDimensions(initialCapsuleRadius, height, bottom + height * 0.5f);
        }

        private void UpdateSlamWindows(float dt, bool ground)
        {   // super jump window after a slam landing, then a longer extra jump window
            // The extra window opens only on the tick the super window reaches zero. The early
            // return keeps the two from draining together.
            if (superJumpChance > 0f)
            {
                superJumpChance = Mathf.MoveTowards(superJumpChance, 0f, dt);
                if (superJumpChance == 0f) extraJumpChance = 0.306f;
                return;
            }
            if (extraJumpChance > 0f) extraJumpChance = Mathf.MoveTowards(extraJumpChance, 0f, dt);
        }

        void OnLanded(float k)
        {
            if (heavyFall)
            {
                // Only a slam landing records its force, opens the super-jump window and raises
                // onSlamLanded.
                lastSlamForce = slamForce;
                superJumpChance = 0.1f;
                onSlamLanded?.Invoke(slamForce);
            }
            heavyFall = false;
            slamStorage = false;
            falling = false;
            fallSpeed = 0f;
        }

        // ---- Launch channels ---------------------------------------------------------

        public void LaunchUltrakill(Vector3 direction, float multiplier = UkLaunchMultiplier, float wind = 0f)
        {
            // Replaces velocity outright. The direction is clamped to 1000, then scaled by
            // multiplier ÷ 100 and Scale; for example, a direction of length 100 with the default
            // 8 gives 8 UK m/s.
            if (!hasAuthority) return;
            Vector3 velocity = Vector3.ClampMagnitude(direction, UkMaxSpeed) * multiplier / 100f * Scale;
            padFlight = false;      // launch boost breaks jump pad flight

            if (sliding) StopSlide();
            boost = false; dashTimer = 0f; heavyFall = false;

            motor.velocity = velocity;
            if (velocity.y > 0f) motor.Motor.ForceUnground(0.1f);

            // The jump timer of at least 0.5 s keeps ground friction and ground resets off while
            // the launch clears the floor.
            jumpingTimer = Mathf.Max(jumpingTimer, 0.5f);
            falling = true;
            // The wind state only rises here and never drops.
            if (wind > windState) windState = wind;
        }

        /// <summary>
        /// Unlike StopSlide, this also clears the slam and the boost.
        /// </summary>
        public void StopSlideIfSliding() { if (sliding) StopSlide(); heavyFall = false; boost = false; }

        public void OnJumpPad(bool airControl = false)
        {
            if (!hasAuthority) return;
            // A jump timer of at least 0.5 s keeps pad flight from ending on the ground in the
            // same tick.
            padFlight = true;
            padAirControl = airControl;
            if (sliding) StopSlide();
            heavyFall = false; slamStorage = false;
            boost = false; dashTimer = 0f;
            falling = true;
            jumpingTimer = Mathf.Max(jumpingTimer, 0.5f);
        }

        /// <summary>
        /// Filled in Awake and emptied in OnDestroy, keyed by each body's CharacterMotor.
        /// </summary>
        public static readonly Dictionary<CharacterMotor, V1Motor> instances = new();  // per player
        const float UkLaunchMultiplier = 8f;
        const float UkMaxSpeed = 1000f;

        // The rocket ride's jump, applied at the dismount instant.
        public void RocketJumpOff()
        {
            // Replaces velocity with a straight-up standard jump. Unlike the other launch methods,
            // it does not check authority.
            padFlight = false;
            motor.velocity = Vector3.up * UkJump * Scale * JumpMultiplier;
            motor.Motor.ForceUnground(0.1f);
            jumpingTimer = 0.25f;
            jumpCooldown = UkDashDuration;
            onJump?.Invoke();
        }
        
        public void SlamOffRocket()
        {
            if (!hasAuthority) return;
            if (sliding) StopSlide();
            boost = false; dashTimer = 0f;
            // Setting fallTime to 1 and falling marks the body as already airborne, so the state
            // matches a slam started from input.
            falling = true; fallTime = 1f; fallSpeed = -UkSlamSpeed * Scale;
            motor.velocity = new Vector3(0f, -UkSlamSpeed * Scale, 0f);
            motor.Motor.ForceUnground(0.1f);
            heavyFall = true; slamForce = 1f;
        }

        public void LaunchFromPoint(Vector3 point, float strength, float maxDistanceUk, float wind = 0f)
        {
            // Pushes away from a point with horizontal strength falling off with distance. While
            // jumping the full range is used, so a blast never shortens the jump.
            if (!hasAuthority) return;
            float k = Scale;
            var away = transform.position - point;
            away = away.sqrMagnitude > 0.0001f ? away.normalized : Vector3.up;
            // The rising speed in launch units (LaunchUltrakill scales by 8 / 100), so a blast
            // never cuts a jump short.
            float keepY = motor.velocity.y / k * 100f / UkLaunchMultiplier;

            // For example, with a 10 UK m range and a blast 4 UK m away, distance is 6; with
            // strength 5, the horizontal push is 30 launch units and the upward push at least 15.
            float distance = jumpingTimer > 0 ? maxDistanceUk : Mathf.Max(0f, maxDistanceUk - Vector3.Distance(transform.position, point) / k);

            var added = Vector3.ProjectOnPlane(distance * strength * away, Vector3.up);
            float y = Mathf.Max(keepY, 0.5f * distance * strength);
            LaunchUltrakill(added + Vector3.up * y, UkLaunchMultiplier, wind);
        }

        public void Launch(Vector3 velocity)
        {
            if (!hasAuthority) return;
            if (sliding) StopSlide();
            boost = false; dashTimer = 0f; heavyFall = false;

            var vel = motor.velocity;
            // Adds to the current velocity rather than replacing it. An upward launch first zeroes
            // any downward speed.
            if (velocity.y > 0f && vel.y < 0f) vel.y = 0f;      // an upward launch cancels the fall

            motor.velocity = vel + velocity;
            if (velocity.y > 0f) motor.Motor.ForceUnground(0.1f);

            falling = true;
        }

        void UpdateWallState(float k)
        {
            // Resets every tick. It stays false on the ground and is re-detected in the air.
            onWall = false;
            if (motor.isGrounded) return;

            // Cheap wall proximity: sample horizontal directions around the capsule.
            float radius = initialCapsuleRadius > 0 ? initialCapsuleRadius : 0.5f;
            Vector3 origin = transform.position;
            float best = float.MaxValue;

            // Eight rays spaced 45° apart, each reaching the capsule radius plus 0.4k plus
            // UkDashDuration. Hits whose normal has |y| under 0.5 count as wall, and the closest
            // one sets wallNormal.
            for (int i = 0; i < 8; i++)
            {
                Vector3 dir = Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward;
                if (Physics.Raycast(origin, dir, out RaycastHit hit,radius + 0.4f * k + UkDashDuration, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    && Mathf.Abs(hit.normal.y) < 0.5f && hit.distance < best)
                {
                    best = hit.distance;
                    wallNormal = hit.normal;
                    onWall = true;
                }
            }
        }

        bool GroundBelow(float distance)
        {
            // The ray starts 0.5 above the feet and its length includes that 0.5, so it reaches
            // distance below the feet even on uneven ground.
            Vector3 feet = body.footPosition + Vector3.up * 0.5f;
            return Physics.Raycast(feet, Vector3.down, out RaycastHit hit, distance + 0.5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && hit.distance <= distance + 0.5f;
        }

        /// <summary>
        /// At most eight overlaps are examined per test; any beyond that are not seen.
        /// </summary>
        readonly Collider[] overlapBuffer = new Collider[8];
        /// <summary>
        /// Trigger hurtboxes are included. The body's own hurtboxes and dead bodies do not count.
        /// </summary>
        bool TouchingEnemy(float k) // any living hurtbox of another body around the feet
        {
            Vector3 origin = body.footPosition;
            float radius = 0.75f * k + 0.3f;
            var hits = overlapBuffer;
            int count = Physics.OverlapSphereNonAlloc(origin, radius, hits, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < count; i++)
            {
                var hb = hits[i].GetComponent<HurtBox>();
                if (hb && hb.healthComponent && hb.healthComponent.body != body && hb.healthComponent.alive)
                    return true;
            }
            return false;
        }

        // Stand-ins when there is no input bank on the body.
        Vector3 AimForward()     => inputBank ? inputBank.aimDirection : transform.forward;
        /// <summary>
        /// The right axis is horizontal, computed from the aim via a cross product with world up.
        /// </summary>
        Vector3 AimRight()       => Vector3.Cross(Vector3.up, AimForward());
        static Vector3 FlatVector(Vector3 v) => new(v.x, 0f, v.z);

        /// <summary>
        /// Each flag is one bit, so every combination fits in the single byte sent by FixedUpdate.
        /// </summary>
        [System.Flags]
        public enum MoveFlags : byte
        {
            None = 0,
            Sliding = 1,
            Dashing = 2,
            Slamming = 4,
            WallSliding = 8,
            RidingRocket = 16,
        }
    }
}
