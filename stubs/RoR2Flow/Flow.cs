// Stand-in for the game's run and stage flow (RoR2.Run, Stage, DifficultyCatalog, PreGameController,
// PauseManager, TeleporterInteraction, BossGroup, CombatSquad, IntroCutsceneController,
// SurvivorPodController, IInteractable, ITeleportHandler, InstanceTracker) and the hook class On.RoR2.Run.
// Run.instance is null until a Run object exists; starting it raises onRunStartGlobal and begins the
// first stage, which raises the stage events. A run's object carries its camera manager (Camera.cs).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum DifficultyIndex { Invalid = -1, Easy = 0, Normal = 1, Hard = 2, Count = 3 }

    public partial class DifficultyDef
    {
        public float scalingValue;
        public DifficultyDef(float scalingValue) { this.scalingValue = scalingValue; }
    }

    public static partial class DifficultyCatalog
    {
        private static readonly DifficultyDef[] defs =
        {
            new DifficultyDef(1f),
            new DifficultyDef(2f),
            new DifficultyDef(3f),
        };

        public static DifficultyDef GetDifficultyDef(DifficultyIndex difficultyIndex) =>
            difficultyIndex >= 0 && (int)difficultyIndex < defs.Length ? defs[(int)difficultyIndex] : null;
    }

    public partial class Run : NetworkBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal;
        public static event Action<Run> onRunDestroyGlobal;

        public DifficultyIndex selectedDifficulty = DifficultyIndex.Normal;
        public int stageClearCount;
        public float fixedTime;
        public float difficultyCoefficient { get; private set; } = 1f;

        protected virtual void Awake()
        {
            instance = this;
            gameObject.AddComponent<RunCameraManager>();
        }

        protected virtual void Start()
        {
            RecalculateDifficultyCoefficent();
            onRunStartGlobal?.Invoke(this);
            BeginStage();
        }

        protected virtual void FixedUpdate()
        {
            fixedTime += Time.fixedDeltaTime;
            RecalculateDifficultyCoefficent();
        }

        protected virtual void OnDestroy()
        {
            onRunDestroyGlobal?.Invoke(this);
            if (instance == this) instance = null;
        }

        // The game's scaling: 1 + 0.0506 × difficulty × minutes, times 1.15 per cleared stage.
        public void RecalculateDifficultyCoefficent()
        {
            var def = DifficultyCatalog.GetDifficultyDef(selectedDifficulty);
            float scaling = def != null ? def.scalingValue : 2f;
            float minutes = fixedTime / 60f;
            difficultyCoefficient = (1f + 0.0506f * scaling * minutes) * (float)Math.Pow(1.15, stageClearCount);
        }

        public int GetDifficultyScaledCost(int baseCost, float difficultyCoefficient) =>
            (int)(baseCost * Math.Pow(difficultyCoefficient, 1.25));

        // Starts a stage: a new Stage object whose start raises the stage events.
        public void BeginStage() => global::On.RoR2.Run.Invoke_BeginStage(this);

        internal void BeginStage_Body()
        {
            if (Stage.instance) Destroy(Stage.instance.gameObject);
            var stage = new GameObject("Stage").AddComponent<Stage>();
            stage.gameObject.AddComponent<ClassicStageInfo>();
            stage.entryDifficultyCoefficient = difficultyCoefficient;
        }

        public partial struct FixedTimeStamp
        {
            public readonly float t;
            public FixedTimeStamp(float t) { this.t = t; }
            public static readonly FixedTimeStamp negativeInfinity = new FixedTimeStamp(float.NegativeInfinity);
            public static FixedTimeStamp now => new FixedTimeStamp(instance ? instance.fixedTime : Time.fixedTime);
        }
    }

    public partial class Stage : NetworkBehaviour
    {
        public static Stage instance { get; private set; }
        public static event Action<Stage> onStageStartGlobal;
        public static event Action<Stage> onServerStageBegin;

        public float entryDifficultyCoefficient = 1f;

        // The stage's ground: a plain floor on the world layer under its spawn points (the origin), its top at height 0.
        private void Awake()
        {
            instance = this;
            var floor = new GameObject("Floor") { layer = LayerIndex.world.intVal };
            floor.transform.SetParent(transform, false);
            floor.transform.localPosition = Vector3.down * 0.5f;
            floor.AddComponent<BoxCollider>().size = new Vector3(600f, 1f, 600f);
        }

        private void Start()
        {
            if (NetworkServer.active) onServerStageBegin?.Invoke(this);
            onStageStartGlobal?.Invoke(this);
        }

        private void OnDestroy() { if (instance == this) instance = null; }
    }

    public partial class PreGameController : NetworkBehaviour
    {
        public static PreGameController instance { get; private set; }
        private void Awake() { instance = this; }
        private void OnDestroy() { if (instance == this) instance = null; }
    }

    public static partial class PauseManager
    {
        public static event Action onPauseStartGlobal;
        public static event Action onPauseEndGlobal;
        private static bool paused;

        // Pausing or resuming raises the matching event; the host's pause menu stands behind the setter.
        public static bool isPaused
        {
            get => paused;
            set
            {
                if (paused == value) return;
                paused = value;
                if (value) onPauseStartGlobal?.Invoke(); else onPauseEndGlobal?.Invoke();
            }
        }
    }

    public partial class TeleporterInteraction : NetworkBehaviour
    {
        public static TeleporterInteraction instance { get; private set; }
        public bool isCharging;
        private void Awake() { instance = this; }
        private void OnDestroy() { if (instance == this) instance = null; }
    }

    public partial class CombatSquad : NetworkBehaviour
    {
        private readonly List<CharacterMaster> membersList = new List<CharacterMaster>();
        public int memberCount => membersList.Count;
        public event Action onDefeatedServer;

        public void AddMember(CharacterMaster memberMaster)
        {
            if (memberMaster && !membersList.Contains(memberMaster)) membersList.Add(memberMaster);
        }

        private void OnEnable() { GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeathCallback; }
        private void OnDisable() { GlobalEventManager.onCharacterDeathGlobal -= OnCharacterDeathCallback; }

        // A member whose body died leaves; the squad is defeated when its last member goes.
        private void OnCharacterDeathCallback(DamageReport report)
        {
            if (!report.victimBody || !membersList.Remove(report.victimBody.master)) return;
            if (membersList.Count == 0 && NetworkServer.active) onDefeatedServer?.Invoke();
        }
    }

    public partial class BossGroup : MonoBehaviour
    {
        public static event Action<BossGroup> onBossGroupDefeatedServer;
        public CombatSquad combatSquad;

        private void Awake()
        {
            if (!combatSquad) combatSquad = GetComponent<CombatSquad>();
            if (combatSquad) combatSquad.onDefeatedServer += () => onBossGroupDefeatedServer?.Invoke(this);
        }
    }

    public partial class IntroCutsceneController : MonoBehaviour
    {
        public static bool shouldSkip;
    }

    public partial class SurvivorPodController : NetworkBehaviour
    {
        // Whether the pod has landed and opened so its passenger may leave.
        public bool exitAllowed;
        // The pod comes down and opens this long after it is placed (its descent is not drawn).
        const float OpensAfter = 3f;
        float age;

        void FixedUpdate() { if ((age += Time.fixedDeltaTime) >= OpensAfter) exitAllowed = true; }
    }

    public partial interface IInteractable
    {
    }

    public interface ITeleportHandler
    {
        void OnTeleport(Vector3 oldPosition, Vector3 newPosition);
    }

    // Live instances of a kind of component: the enabled ones in the scene, in creation order.
    public static partial class InstanceTracker
    {
        public static List<T> GetInstancesList<T>() where T : MonoBehaviour => new List<T>(UnityEngine.Object.FindObjectsOfType<T>());
    }
}

namespace On.RoR2
{
    public static partial class Run
    {
        public delegate void orig_BeginStage(global::RoR2.Run self);
        public delegate void hook_BeginStage(orig_BeginStage orig, global::RoR2.Run self);

        private static readonly List<hook_BeginStage> beginStageHooks = new List<hook_BeginStage>();
        public static event hook_BeginStage BeginStage { add => beginStageHooks.Add(value); remove => beginStageHooks.Remove(value); }

        internal static void Invoke_BeginStage(global::RoR2.Run self)
        {
            orig_BeginStage chain = HookChain.Build(beginStageHooks, (orig_BeginStage)(s => s.BeginStage_Body()), (hook, next) => s => hook(next, s));
            chain(self);
        }
    }
}
