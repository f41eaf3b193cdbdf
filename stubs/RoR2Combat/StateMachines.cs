// Stand-in for the game's state machines (RoR2.EntityStateMachine, NetworkStateMachine): a named machine enters its
// initial state on Start, then each fixed step swaps in any pending state (exiting the old one, entering the new) and
// runs the current state's FixedUpdate; Update runs the state's Update.
using System;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;

namespace RoR2
{
    public partial class EntityStateMachine : MonoBehaviour
    {
        public partial struct CommonComponentCache
        {
            public Transform transform;
            public CharacterBody characterBody;
            public CharacterMotor characterMotor;
            public CharacterDirection characterDirection;
            public Rigidbody rigidbody;
            public ModelLocator modelLocator;
            public InputBankTest inputBank;
            public TeamComponent teamComponent;
            public HealthComponent healthComponent;
            public SkillLocator skillLocator;

            public CommonComponentCache(GameObject gameObject)
            {
                this = default;
                transform = gameObject.transform;
                characterBody = gameObject.GetComponent<CharacterBody>();
                characterMotor = gameObject.GetComponent<CharacterMotor>();
                characterDirection = gameObject.GetComponent<CharacterDirection>();
                rigidbody = gameObject.GetComponent<Rigidbody>();
                modelLocator = gameObject.GetComponent<ModelLocator>();
                inputBank = gameObject.GetComponent<InputBankTest>();
                teamComponent = gameObject.GetComponent<TeamComponent>();
                healthComponent = gameObject.GetComponent<HealthComponent>();
                skillLocator = gameObject.GetComponent<SkillLocator>();
                Fill(gameObject);
            }
            partial void Fill(GameObject gameObject);
        }

        public string customName;
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;
        public CommonComponentCache commonComponents;
        public NetworkIdentity networkIdentity { get; private set; }
        public EntityState state { get; private set; }
        EntityState nextState;

        void Awake()
        {
            commonComponents = new CommonComponentCache(gameObject);
            networkIdentity = GetComponent<NetworkIdentity>();
        }

        void Start()
        {
            if (mainStateType.stateType == null) mainStateType = initialStateType;
            if (nextState != null) { var n = nextState; nextState = null; SetState(n); }
            else if (state == null) SetState(initialStateType.Instantiate() ?? new Idle());
        }

        void FixedUpdate()
        {
            if (nextState != null) { var n = nextState; nextState = null; SetState(n); }
            state?.FixedUpdate();
        }

        void Update() => state?.Update();

        void OnDestroy()
        {
            var s = state;
            state = null;
            s?.OnExit();
        }

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            if (!gameObject) return null;
            foreach (var m in gameObject.GetComponents<EntityStateMachine>())
                if (m.customName == customName) return m;
            return null;
        }

        public void SetState(EntityState newState)
        {
            if (newState == null) return;
            nextState = null;
            newState.outer = this;
            var old = state;
            state = newState;
            old?.OnExit();
            if (state == newState) newState.OnEnter();
        }

        public void SetNextState(EntityState newNextState)
        {
            if (newNextState == null) return;
            newNextState.outer = this;
            nextState = newNextState;
        }

        public void SetNextStateToMain() => SetNextState(mainStateType.Instantiate() ?? new Idle());

        public bool CanInterruptState(InterruptPriority interruptPriority)
        {
            var s = nextState ?? state;
            return s == null || s.GetMinimumInterruptPriority() <= interruptPriority;
        }

        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState);
            return true;
        }

        public bool HasPendingState() => nextState != null;
        public bool IsInMainState() => state != null && state.GetType() == mainStateType.stateType;
    }

    public partial class NetworkStateMachine : NetworkBehaviour
    {
        /// <summary>
        /// Only holds its machines here. The game's NetworkStateMachine also sends their state
        /// changes over the network.
        /// </summary>
        [SerializeField] private EntityStateMachine[] stateMachines = Array.Empty<EntityStateMachine>();
    }
}
