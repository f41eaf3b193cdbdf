// Stand-in for the game's movement pieces (KinematicCharacterController.KinematicCharacterMotor, RoR2.CharacterMotor,
// CharacterDirection, InputBankTest): the motor keeps its capsule in private fields, moves its transform by the
// character motor's velocity each fixed step, stopping at world-layer colliders (a floor grounds it, a wall stops it;
// in the empty world nothing does), and input is plain values.
using UnityEngine;

namespace KinematicCharacterController
{
    public partial struct CharacterGroundingReport
    {
        public bool IsStableOnGround;
        public Vector3 GroundNormal;
    }

    public partial class KinematicCharacterMotor : MonoBehaviour
    {
        [SerializeField] private float CapsuleRadius = 0.5f;
        [SerializeField] private float CapsuleHeight = 2f;
        [SerializeField] private float CapsuleYOffset = 1f;
        public CharacterGroundingReport GroundingStatus = new CharacterGroundingReport { GroundNormal = Vector3.up };
        internal float mustUngroundTime;

        public void SetPosition(Vector3 position, bool bypassInterpolation = true) => transform.position = position;

        public void ForceUnground(float time = 0.1f)
        {
            GroundingStatus.IsStableOnGround = false;
            mustUngroundTime = time;
        }

        public void SetCapsuleDimensions(float radius, float height, float yOffset)
        {
            CapsuleRadius = radius;
            CapsuleHeight = height;
            CapsuleYOffset = yOffset;
            var capsule = GetComponent<CapsuleCollider>();
            if (capsule) { capsule.radius = radius; capsule.height = height; capsule.center = new Vector3(0f, yOffset, 0f); }
        }

        // The capsule, from its collider where it has one (the fields above otherwise).
        void Capsule(out float radius, out float bottom, out float middle)
        {
            var c = GetComponent<CapsuleCollider>();
            radius = c ? c.radius : CapsuleRadius;
            float height = c ? c.height : CapsuleHeight, center = c ? c.center.y : CapsuleYOffset;
            bottom = center - Mathf.Max(height, radius * 2f) * 0.5f;
            middle = center;
        }

        const float Skin = 0.01f;

        // One step of the sweep against the world layer's colliders: the capsule's middle sphere stops at a wall and
        // the velocity into it is removed; its foot sphere stops on a floor below (normal up within 45 degrees), which
        // grounds the body, unless ForceUnground holds or it rises. Nothing on the world layer: it moves freely.
        internal void Move(ref Vector3 velocity, float dt)
        {
            Capsule(out float r, out float bottom, out float middle);
            int mask = global::RoR2.LayerIndex.world.mask;
            var pos = transform.position;
            var flat = new Vector3(velocity.x, 0f, velocity.z) * dt;
            float length = flat.magnitude;
            if (length > 0f && Physics.SphereCast(pos + Vector3.up * middle, r, flat, out RaycastHit wall, length + Skin, mask, QueryTriggerInteraction.Ignore)
                && Mathf.Abs(wall.normal.y) < 0.5f)
            {
                var n = new Vector3(wall.normal.x, 0f, wall.normal.z).normalized;
                float reach = Mathf.Max(0f, wall.distance - Skin);
                var rest = flat - flat.normalized * reach;
                flat = flat.normalized * reach + (rest - n * Vector3.Dot(rest, n));
                float into = Vector3.Dot(velocity, n);
                if (into < 0f) velocity -= n * into;
            }
            pos += flat;

            // The foot sphere is cast from half its radius higher, so a foot that sank into the floor (a capsule made
            // shorter than its width) is lifted back onto it.
            float dy = velocity.y * dt, lift = r * 0.5f;
            GroundingStatus.IsStableOnGround = false;
            // (A rise under a millimetre a second is a walk along the floor, not a leap.)
            if (mustUngroundTime <= 0f && velocity.y <= 1e-3f
                && Physics.SphereCast(pos + Vector3.up * (bottom + r + lift), r, Vector3.down, out RaycastHit ground, lift + Mathf.Max(0f, -dy) + Skin * 2f, mask, QueryTriggerInteraction.Ignore)
                && ground.normal.y >= 0.7f)
            {
                dy = lift + Skin - ground.distance;
                velocity.y = 0f;
                GroundingStatus.IsStableOnGround = true;
                GroundingStatus.GroundNormal = ground.normal;
            }
            transform.position = pos + Vector3.up * dy;
        }

        public Vector3 GetDirectionTangentToSurface(Vector3 direction, Vector3 surfaceNormal)
        {
            var right = Vector3.Cross(direction, transform.up);
            return Vector3.Cross(surfaceNormal, right).normalized;
        }
    }
}

namespace RoR2
{
    public partial class CharacterMotor : MonoBehaviour
    {
        public KinematicCharacterController.KinematicCharacterMotor Motor;
        public Vector3 velocity;
        public Vector3 moveDirection;
        public float mass = 100f;
        public float airControl = 0.25f;
        public float gravityScale = 1f;
        public bool useGravity = true;
        public bool isFlying;
        public int jumpCount;
        CharacterBody _body;
        public CharacterBody body => _body ? _body : (_body = GetComponent<CharacterBody>());
        public bool hasEffectiveAuthority => global::RoR2.Util.HasEffectiveAuthority(gameObject);
        public bool isGrounded => Motor && Motor.GroundingStatus.IsStableOnGround;

        void Awake()
        {
            if (!Motor) Motor = GetComponent<KinematicCharacterController.KinematicCharacterMotor>();
        }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            PreMove(dt);
            if (Motor && Motor.mustUngroundTime > 0f) Motor.mustUngroundTime -= dt;
            bool wasGrounded = isGrounded;
            if (Motor) Motor.Move(ref velocity, dt);
            else transform.position += velocity * dt;
            // Landing gives the jumps back.
            if (isGrounded && !wasGrounded) jumpCount = 0;
        }

        // Runs through On.RoR2.CharacterMotor.PreMove's hooks, then steers the velocity toward the wanted move and applies gravity.
        public void PreMove(float deltaTime)
            => On.HookChain.Build(On.RoR2.CharacterMotor._PreMove, (On.RoR2.CharacterMotor.orig_PreMove)((s, dt) => s.PreMoveBody(dt)),
                (h, next) => (s, dt) => h(next, s, dt))(this, deltaTime);

        void PreMoveBody(float deltaTime)
        {
            float speed = body ? body.moveSpeed : 7f;
            float accel = (body ? body.acceleration : 80f) * (isGrounded || isFlying ? 1f : airControl);
            var target = moveDirection * speed;
            if (!isFlying) target.y = velocity.y;
            velocity = Vector3.MoveTowards(velocity, target, accel * deltaTime);
            if (useGravity && !isFlying && !isGrounded) velocity.y += Physics.gravity.y * gravityScale * deltaTime;
        }
    }

    public partial class CharacterDirection : MonoBehaviour
    {
        public Vector3 moveVector;
        public Transform targetTransform;
        public Animator modelAnimator;
        const float turnSpeed = 360f;
        Vector3 _forward = Vector3.forward;
        public Vector3 forward
        {
            get => _forward;
            set { value.y = 0f; if (value.sqrMagnitude > 1e-6f) { _forward = value.normalized; if (targetTransform) targetTransform.forward = _forward; } }
        }
        void Update()
        {
            var flat = new Vector3(moveVector.x, 0f, moveVector.z);
            if (flat.sqrMagnitude > 1e-6f) forward = Vector3.RotateTowards(_forward, flat.normalized, turnSpeed * Mathf.Deg2Rad * Time.deltaTime, 0f);
        }
    }

    public partial class InputBankTest : MonoBehaviour
    {
        public partial struct ButtonState
        {
            public bool down;
            public bool wasDown;
            public bool justPressed => down && !wasDown;
            public void PushState(bool newState) { wasDown = down; down = newState; }
        }

        public Vector3 moveVector;
        Vector3 _aimDirection = Vector3.forward;
        public Vector3 aimDirection { get => _aimDirection; set => _aimDirection = value.sqrMagnitude > 0f ? value.normalized : value; }
        public ButtonState skill1, skill2, skill3, skill4, interact, jump, sprint;
        CharacterBody _body;
        CharacterBody body => _body ? _body : (_body = GetComponent<CharacterBody>());

        public Vector3 aimOrigin => body ? body.aimOrigin : transform.position;
        public Ray GetAimRay() => new Ray(aimOrigin, _aimDirection);

    }
}

namespace On.RoR2
{
    public static partial class CharacterMotor
    {
        public delegate void orig_PreMove(global::RoR2.CharacterMotor self, float deltaTime);
        public delegate void hook_PreMove(orig_PreMove orig, global::RoR2.CharacterMotor self, float deltaTime);
        internal static readonly System.Collections.Generic.List<hook_PreMove> _PreMove = new System.Collections.Generic.List<hook_PreMove>();
        public static event hook_PreMove PreMove { add => _PreMove.Add(value); remove => _PreMove.Remove(value); }
    }
}
