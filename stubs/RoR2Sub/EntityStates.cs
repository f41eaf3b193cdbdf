// Stand-in for the game's entity states (EntityStates.EntityState, BaseState, BaseSkillState, ISkillState,
// Idle, GenericCharacterMain, GenericCharacterDeath, BasicMeleeAttack, InterruptPriority,
// SerializableEntityStateType): states an EntityStateMachine enters, steps and exits, reading the
// components of the machine's object; the main state turns input into movement and skills.
using System;
using RoR2;
using UnityEngine;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }

    // A state type kept by name so it can be stored in content and instantiated later.
    [Serializable]
    public partial struct SerializableEntityStateType
    {
        [SerializeField] private string _typeName;

        public SerializableEntityStateType(Type stateType) : this() { this.stateType = stateType; }
        public SerializableEntityStateType(string typeName) : this() { _typeName = typeName; }

        public string typeName => _typeName ?? "";

        public Type stateType
        {
            get
            {
                if (string.IsNullOrEmpty(_typeName)) return null;
                var type = Type.GetType(_typeName);
                if (type == null)
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                        if ((type = asm.GetType(_typeName)) != null) break;
                return type != null && typeof(EntityState).IsAssignableFrom(type) ? type : null;
            }
            set { _typeName = value != null && typeof(EntityState).IsAssignableFrom(value) ? value.AssemblyQualifiedName : ""; }
        }

        // A new state of the kept type, or null when there is none.
        internal EntityState Instantiate() { var t = stateType; return t != null ? (EntityState)Activator.CreateInstance(t) : null; }
    }

    public partial class EntityState
    {
        public EntityStateMachine outer;

        protected float fixedAge { get; set; }

        protected GameObject gameObject => outer ? outer.gameObject : null;
        protected Transform transform => outer ? outer.transform : null;
        protected T GetComponent<T>() => outer ? outer.GetComponent<T>() : default;

        protected CharacterBody characterBody => GetComponent<CharacterBody>();
        protected HealthComponent healthComponent => GetComponent<HealthComponent>();
        protected InputBankTest inputBank => GetComponent<InputBankTest>();
        protected SkillLocator skillLocator => GetComponent<SkillLocator>();
        protected CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        protected CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        protected TeamComponent teamComponent => GetComponent<TeamComponent>();
        private ModelLocator modelLocator => GetComponent<ModelLocator>();
        protected Rigidbody rigidbody => GetComponent<Rigidbody>();

        protected bool isAuthority => outer && Util.HasEffectiveAuthority(outer.gameObject);

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual void Update() { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;

        protected Transform GetModelTransform()
        {
            var locator = modelLocator;
            return locator ? locator.modelTransform : null;
        }

        protected ChildLocator GetModelChildLocator()
        {
            var model = GetModelTransform();
            return model ? model.GetComponent<ChildLocator>() : null;
        }

        protected static void Destroy(UnityEngine.Object obj) => UnityEngine.Object.Destroy(obj);
        protected static void DestroyImmediate(UnityEngine.Object obj) => UnityEngine.Object.DestroyImmediate(obj);
    }

    public partial class BaseState : EntityState
    {
        protected float damageStat, attackSpeedStat = 1f, critStat, moveSpeedStat;

        // The body's stats as they are when the state starts.
        public override void OnEnter()
        {
            base.OnEnter();
            var body = characterBody;
            if (!body) return;
            damageStat = body.damage;
            attackSpeedStat = body.attackSpeed;
            critStat = body.crit;
            moveSpeedStat = body.moveSpeed;
        }


        protected Ray GetAimRay()
        {
            var bank = inputBank;
            if (bank) return new Ray(bank.aimOrigin, bank.aimDirection);
            var t = transform;
            return t ? new Ray(t.position, t.forward) : new Ray(Vector3.zero, Vector3.forward);
        }

        protected bool RollCrit() { var body = characterBody; return body && body.RollCrit(); }

        protected TeamIndex GetTeam() { var team = teamComponent; return team ? team.teamIndex : TeamIndex.None; }

        protected bool HasBuff(BuffDef buffDef) { var body = characterBody; return body && body.HasBuff(buffDef); }

        // Recoil kicks the camera; no camera is drawn, so there is nothing to kick.
        protected void AddRecoil(float verticalMin, float verticalMax, float horizontalMin, float horizontalMax) { }
    }

    public partial interface ISkillState
    {
        GenericSkill activatorSkillSlot { get; set; }
    }

    public partial class BaseSkillState : BaseState, ISkillState
    {
        public GenericSkill activatorSkillSlot { get; set; }

        // Whether the button of the skill slot that started this state is held; through its hooks.
        protected bool IsKeyDownAuthority() => global::On.EntityStates.BaseSkillState.Run_IsKeyDownAuthority(this, self => self.IsKeyDownAuthorityBody());

        bool IsKeyDownAuthorityBody()
        {
            var slot = activatorSkillSlot;
            var locator = skillLocator;
            var bank = inputBank;
            if (!slot || !locator || !bank) return false;
            if (slot == locator.primary) return bank.skill1.down;
            if (slot == locator.secondary) return bank.skill2.down;
            if (slot == locator.utility) return bank.skill3.down;
            if (slot == locator.special) return bank.skill4.down;
            return false;
        }
    }

    public partial class Idle : EntityState
    {
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }

    // A body's first state: it hands on to the machine's main state at the first step.
    public partial class GenericCharacterSpawnState : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The game's spawn state waits out a duration while its spawn animation plays before
            // it hands over. Here the hand-over comes at the first fixed step with authority, so a
            // body spends a single step in this state.
            if (isAuthority) outer.SetNextStateToMain();
        }
    }

    // The body's default state: reads input, moves the body and starts skills.
    public partial class GenericCharacterMain : BaseState
    {
        protected Vector3 moveVector;
        protected Vector3 aimDirection;
        protected bool jumpInputReceived;
        protected bool useRootMotion;

        protected bool hasCharacterMotor => characterMotor;
        protected bool hasCharacterBody => characterBody;
        protected bool hasCharacterDirection => characterDirection;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            GatherInputs();
            HandleMovements();
            PerformInputs();
        }

        protected virtual void GatherInputs()
        {
            var bank = inputBank;
            if (!bank) return;
            moveVector = bank.moveVector;
            aimDirection = bank.aimDirection;
            jumpInputReceived = bank.jump.justPressed;
        }

        public virtual void HandleMovements()
        {
            if (hasCharacterMotor) characterMotor.moveDirection = useRootMotion ? Vector3.zero : moveVector;
            if (hasCharacterDirection) characterDirection.moveVector = moveVector;
            if (isAuthority) ProcessJump();
        }

        // A jump from the ground: the body's jump power straight up.
        public virtual void ProcessJump()
        {
            if (!jumpInputReceived || !hasCharacterBody || !hasCharacterMotor) return;
            jumpInputReceived = false;
            // A press made in the air is used up and does nothing here, since the flag was cleared
            // just above. The game's main state instead allows further jumps while the motor's
            // jump count is below the body's maxJumpCount.
            if (!characterMotor.isGrounded) return;
            var v = characterMotor.velocity;
            v.y = characterBody.jumpPower;
            characterMotor.velocity = v;
        }

        // Held skill buttons start their skills (a skill that must be pressed starts on the press only).
        protected virtual void PerformInputs()
        {
            if (!isAuthority) return;
            var bank = inputBank;
            var locator = skillLocator;
            if (!bank || !locator) return;
            Perform(locator.primary, bank.skill1);
            Perform(locator.secondary, bank.skill2);
            Perform(locator.utility, bank.skill3);
            Perform(locator.special, bank.skill4);
        }

        static void Perform(GenericSkill slot, InputBankTest.ButtonState button)
        {
            if (!slot || !button.down) return;
            if (slot.skillDef && slot.skillDef.mustKeyPress && !button.justPressed) return;
            slot.ExecuteIfReady();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }

    // The death state: the body dies, and the server removes it after a short while.
    public partial class GenericCharacterDeath : BaseState
    {
        protected virtual bool shouldAutoDestroy => true;
        private const float bodyPreservationDuration = 1f;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the timed removal on the server is kept here. Entering the game's death state
            // also plays the death animation and sound and deals with the body's model.
            if (shouldAutoDestroy && UnityEngine.Networking.NetworkServer.active && fixedAge >= bodyPreservationDuration)
                DestroyBodyAsapServer();
        }

        protected void DestroyBodyAsapServer()
        {
            var go = gameObject;
            if (go) UnityEngine.Object.Destroy(go);
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    // A timed melee swing.
    public partial class BasicMeleeAttack : BaseState
    {
    }
}
