// Stand-in for the game's projectiles (RoR2.Projectile: ProjectileController, ProjectileManager,
// FireProjectileInfo, ProjectileDamage, ProjectileSimple, ProjectileImpactExplosion, ProjectileExplosion,
// ProjectileStickOnImpact, ProjectileGhostController, ProjectileOverlapAttack, ProjectileDotZone,
// ProjectileGrappleController, BoomerangProjectile, ProjectileSingleTargetImpact, IProjectileImpactBehavior,
// ProjectileImpactInfo), RoR2.ProjectileCatalog, RoR2.AntiGravityForce and the oil puddle's
// RoR2.OilController/OilGhostController: firing clones the prefab with its owner, place, damage
// and speed set; a projectile flies straight at its speed until its lifetime ends, and its ghost follows it.
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace RoR2
{
    // Projectile prefabs by index; a prefab gets its index the first time it is asked for or fired.
    public static partial class ProjectileCatalog
    {
        static readonly List<GameObject> prefabs = new List<GameObject>();

        public static GameObject GetProjectilePrefab(int projectileIndex)
            => projectileIndex >= 0 && projectileIndex < prefabs.Count ? prefabs[projectileIndex] : null;

        public static int GetProjectileIndex(GameObject projectileObject)
        {
            if (!projectileObject) return -1;
            int i = prefabs.IndexOf(projectileObject);
            if (i >= 0) return i;
            // An unknown prefab is appended on first sight, so indices depend on the order of
            // calls. The game's catalog is filled once at startup, and a prefab outside it is not
            // registered.
            prefabs.Add(projectileObject);
            return prefabs.Count - 1;
        }
    }
}

namespace RoR2
{
    // Pushes its rigidbody against gravity by a share of it (1 cancels gravity).
    public partial class AntiGravityForce : MonoBehaviour
    {
        public Rigidbody rb;
        public float antiGravityCoefficient;

        void FixedUpdate()
        {
            if (!rb) rb = GetComponent<Rigidbody>();
            if (rb && rb.useGravity) rb.velocity -= Physics.gravity * (antiGravityCoefficient * Time.fixedDeltaTime);
        }
    }

    // An oil puddle projectile that can be set alight.
    public partial class OilController : MonoBehaviour
    {
        private float oilControllerStopWatch;
        public bool isIgnited { get; private set; }

        void FixedUpdate() => oilControllerStopWatch += Time.fixedDeltaTime;

        public void IgniteOil(bool boosted) => isIgnited = true;
    }

    // The puddle's look: plain and burning materials and fire effects.
    public partial class OilGhostController : MonoBehaviour
    {
        public Material oilMat;
        public Material oilFireMat;
        public Material oilFireMatBoosted;
        public GameObject oilFireVFX;
        public GameObject oilFireBoostedVFX;
        public MonoBehaviour decalController;
        public bool isIgnited { get; private set; }

        // Lit when the puddle it shows is lit.
        void Update()
        {
            var ghost = GetComponentInParent<RoR2.Projectile.ProjectileGhostController>();
            var oil = ghost && ghost.authorityTransform ? ghost.authorityTransform.GetComponent<OilController>() : null;
            if (oil) isIgnited = oil.isIgnited;
        }
    }
}

namespace RoR2.Projectile
{
    public partial struct FireProjectileInfo
    {
        public GameObject projectilePrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject owner;
        public bool useSpeedOverride;
        private float _speedOverride;
        public float damage;
        public float force;
        public bool crit;
        public DamageTypeCombo? damageTypeOverride;

        // Setting a speed also turns the override on.
        public float speedOverride
        {
            get => _speedOverride;
            set { _speedOverride = value; useSpeedOverride = value >= 0f; }
        }
    }

    public partial struct ProjectileImpactInfo
    {
        public Collider collider;
        public Vector3 estimatedPointOfImpact;
        public Vector3 estimatedImpactNormal;
    }

    public partial interface IProjectileImpactBehavior
    {
        void OnProjectileImpact(ProjectileImpactInfo impactInfo);
    }

    public partial class ProjectileManager : MonoBehaviour
    {
        static ProjectileManager _instance;

        // The one manager; made on first use.
        public static ProjectileManager instance
        {
            get
            {
                if (!_instance) _instance = new GameObject("ProjectileManager").AddComponent<ProjectileManager>();
                return _instance;
            }
        }

        /// <summary>
        /// Every call goes through the local server path here, whether or not this is the server.
        /// In the game a client sends the request to the server instead.
        /// </summary>
        public void FireProjectile(FireProjectileInfo fireProjectileInfo)
            => global::On.RoR2.Projectile.ProjectileManager.Run_FireProjectile_FireProjectileInfo(this, fireProjectileInfo,
                (self, info) => self.FireProjectileServer(info));

        // The prefab's clone at the given place, set up from the info and spawned.
        void FireProjectileServer(FireProjectileInfo info)
        {
            if (!info.projectilePrefab) return;
            var clone = UnityEngine.Object.Instantiate(info.projectilePrefab, info.position, info.rotation);
            var controller = clone.GetComponent<ProjectileController>();
            if (controller) InitializeProjectile(controller, info);
            if (clone.GetComponent<NetworkIdentity>()) NetworkServer.Spawn(clone);
        }

        public static void InitializeProjectile(ProjectileController projectileController, FireProjectileInfo fireProjectileInfo)
            => global::On.RoR2.Projectile.ProjectileManager.Run_InitializeProjectile(projectileController, fireProjectileInfo, InitializeProjectileBody);

        static void InitializeProjectileBody(ProjectileController controller, FireProjectileInfo info)
        {
            if (!controller) return;
            controller.catalogIndex = ProjectileCatalog.GetProjectileIndex(info.projectilePrefab);
            controller.owner = info.owner;
            var ownerTeam = info.owner ? info.owner.GetComponent<TeamComponent>() : null;
            if (ownerTeam && controller.teamFilter) controller.teamFilter.teamIndex = ownerTeam.teamIndex;
            var damage = controller.GetComponent<ProjectileDamage>();
            if (damage)
            {
                damage.damage = info.damage;
                damage.force = info.force;
                damage.crit = info.crit;
                if (info.damageTypeOverride.HasValue) damage.damageType = info.damageTypeOverride.Value;
            }
            if (info.useSpeedOverride)
            {
                var simple = controller.GetComponent<ProjectileSimple>();
                if (simple) simple.desiredForwardSpeed = info.speedOverride;
            }
        }
    }

    public partial class ProjectileController : MonoBehaviour
    {
        public int catalogIndex = -1;
        public GameObject ghostPrefab;
        public AssetReferenceT<GameObject> ghostPrefabAddress;
        public string startSound;
        public bool allowPrediction = true;
        public float procCoefficient = 1f;
        public TeamFilter teamFilter;
        [field: NonSerialized] public ProjectileGhostController ghost { get; private set; }

        public GameObject owner;

        void Awake()
        {
            if (!teamFilter) teamFilter = GetComponent<TeamFilter>();
            if (!ghostPrefab && ghostPrefabAddress != null && ghostPrefabAddress.RuntimeKeyIsValid())
                ghostPrefab = Addressables.LoadAssetAsync<GameObject>(ghostPrefabAddress.RuntimeKey).WaitForCompletion();
        }

        void Start() => global::On.RoR2.Projectile.ProjectileController.Run_Start(this, self => self.StartBody());

        // The ghost is made to follow this projectile.
        void StartBody()
        {
            if (!ghostPrefab || ghost) return;
            var go = UnityEngine.Object.Instantiate(ghostPrefab, transform.position, transform.rotation);
            ghost = go.GetComponent<ProjectileGhostController>();
            if (ghost) ghost.authorityTransform = transform;
        }

        void OnDestroy()
        {
            if (ghost) UnityEngine.Object.Destroy(ghost.gameObject);
        }

        // Tells the projectile's impact behaviours what it hit.
        internal void Impact(ProjectileImpactInfo impactInfo)
        {
            // Impacts reach the behaviours only when this is called. The game's controller raises
            // them itself from its collision callbacks.
            foreach (var behaviour in GetComponents<IProjectileImpactBehavior>()) behaviour.OnProjectileImpact(impactInfo);
        }
    }

    // The visible part of a projectile: it follows the projectile's transform.
    public partial class ProjectileGhostController : MonoBehaviour
    {
        public Transform authorityTransform;
        public Transform predictionTransform;

        void Update()
        {
            var target = authorityTransform ? authorityTransform : predictionTransform;
            if (target) transform.SetPositionAndRotation(target.position, target.rotation);
        }
    }

    public partial class ProjectileDamage : MonoBehaviour
    {
        public float damage;
        public bool crit;
        public float force;
        public DamageTypeCombo damageType;
        public bool useDotMaxStacksFromAttacker;
        public uint dotMaxStacksFromAttacker;
    }

    // Flies forward at its speed and is destroyed when its lifetime ends.
    public partial class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed;
        public float lifetime = 5f;
        public bool updateAfterFiring;
        private float stopwatch;
        private Rigidbody body;

        void Start()
        {
            body = GetComponent<Rigidbody>();
            SetForwardSpeed(desiredForwardSpeed);
        }

        void FixedUpdate()
        {
            if (updateAfterFiring) SetForwardSpeed(desiredForwardSpeed);
            stopwatch += Time.fixedDeltaTime;
            if (stopwatch > lifetime) UnityEngine.Object.Destroy(gameObject);
        }

        public void SetLifetime(float newLifetime) { lifetime = newLifetime; stopwatch = 0f; }

        void SetForwardSpeed(float speed)
        {
            if (body) body.velocity = transform.forward * speed;
        }
    }

    public partial class ProjectileExplosion : MonoBehaviour
    {
        public float blastRadius;
        public float blastDamageCoefficient = 1f;
        public float blastProcCoefficient = 1f;
        public BlastAttack.FalloffModel falloffModel = BlastAttack.FalloffModel.Linear;
        public GameObject explosionEffect;
    }

    public partial class ProjectileImpactExplosion : ProjectileExplosion, IProjectileImpactBehavior
    {
        public GameObject impactEffect;
        public float lifetime;
        public bool destroyOnEnemy = true;
        public bool destroyOnWorld;
        public NetworkSoundEventDef lifetimeExpiredSound;
        public float offsetForLifetimeExpiredSound;

        public void OnProjectileImpact(ProjectileImpactInfo impactInfo) => Impacted(impactInfo);
    }

    public partial class ProjectileSingleTargetImpact : MonoBehaviour, IProjectileImpactBehavior
    {
        /// <summary>
        /// Does nothing in this stub. The game's version damages the one target it hit and then
        /// destroys the projectile.
        /// </summary>
        public void OnProjectileImpact(ProjectileImpactInfo impactInfo) { }
    }

    public partial class ProjectileStickOnImpact : MonoBehaviour, IProjectileImpactBehavior
    {
        public string stickSoundString;
        public bool ignoreWorld;
        public bool ignoreProjectiles = true;
        public float distanceFromGround = -1f;
        [NonSerialized] private GameObject victim;
        public bool stuck => victim;

        public void OnProjectileImpact(ProjectileImpactInfo impactInfo) => TrySticking(impactInfo.collider, impactInfo.estimatedImpactNormal);

        // Sticks to what the collider belongs to, unless that kind of thing is ignored.
        public bool TrySticking(Collider hitCollider, Vector3 impactNormal)
        {
            if (victim || !hitCollider) return false;
            bool isProjectile = hitCollider.GetComponentInParent<ProjectileController>();
            bool isCharacter = hitCollider.GetComponentInParent<HurtBox>() || hitCollider.GetComponentInParent<CharacterBody>();
            if (isProjectile ? ignoreProjectiles : !isCharacter && ignoreWorld) return false;
            victim = hitCollider.gameObject;
            transform.SetParent(hitCollider.transform, true);
            var body = GetComponent<Rigidbody>();
            if (body) { body.velocity = Vector3.zero; body.isKinematic = true; }
            return true;
        }
    }

    // Each fixed step on the server it damages what the projectile's hit boxes overlap: the projectile's damage times
    // damageCoefficient, each victim once until resetInterval (if not negative) passes or ResetOverlapAttack is called.
    public partial class ProjectileOverlapAttack : MonoBehaviour
    {
        public float damageCoefficient = 1f;
        public float overlapProcCoefficient = 1f;
        public float resetInterval = -1f;
        private OverlapAttack attack;
        private float resetTimer;

        void Start() => ResetOverlapAttack();

        public void ResetOverlapAttack()
        {
            var controller = GetComponent<ProjectileController>();
            var damage = GetComponent<ProjectileDamage>();
            attack = new OverlapAttack
            {
                attacker = controller ? controller.owner : null,
                inflictor = gameObject,
                teamIndex = controller && controller.teamFilter ? controller.teamFilter.teamIndex : TeamIndex.None,
                damage = damage ? damage.damage * damageCoefficient : 0f,
                isCrit = damage && damage.crit,
                damageType = damage ? damage.damageType : default,
                procCoefficient = overlapProcCoefficient * (controller ? controller.procCoefficient : 1f),
                hitBoxGroup = GetComponent<HitBoxGroup>(),
            };
            resetTimer = resetInterval;
        }

        void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            if (resetInterval >= 0f && (resetTimer -= Time.fixedDeltaTime) <= 0f) ResetOverlapAttack();
            // Fires on every server fixed step in this stub. The game's overlap attack fires at
            // its own set frequency and also plays impact effects.
            attack.Fire();
        }
    }

    public partial class ProjectileDotZone : MonoBehaviour
    {
        public float lifetime;
        private float totalStopwatch;

        /// <summary>
        /// Only the lifetime is counted here. The game's zone also damages and applies its effect
        /// to what it overlaps at a fixed interval.
        /// </summary>
        void FixedUpdate()
        {
            totalStopwatch += Time.fixedDeltaTime;
            if (lifetime > 0f && totalStopwatch > lifetime) UnityEngine.Object.Destroy(gameObject);
        }

        public void ResetTotalStopWatchTime() => totalStopwatch = 0f;
    }

    // A grapple: it tells its owner's hook-firing state that it is out; its phases are in ProjectileGrapple.cs.
    public partial class ProjectileGrappleController : MonoBehaviour
    {
        public float maxTravelDistance = 100f;
        public string exitSoundString;
        public Transform ropeEndTransform;

        void Start()
        {
            var controller = GetComponent<ProjectileController>();
            if (!controller || !controller.owner) return;
            foreach (var machine in controller.owner.GetComponents<EntityStateMachine>())
                if (machine && machine.state is global::EntityStates.Loader.FireHook fireHook) fireHook.SetHookReference(gameObject);
        }
    }

    public partial class BoomerangProjectile : MonoBehaviour
    {
        public float travelSpeed = 40f;
        public bool canHitWorld;

        // Whether the boomerang turns back now.
        public bool Reel() => global::On.RoR2.Projectile.BoomerangProjectile.Run_Reel(this, self => self.ReelBody());
        /// <summary>
        /// Always true in this stub, so the boomerang counts as reeling at once. The game's version
        /// reports whether the boomerang has come back near its owner.
        /// </summary>
        bool ReelBody() => true;
    }
}

namespace On.RoR2.Projectile
{
    using Host = global::RoR2.Projectile;

    public static partial class ProjectileManager
    {
        public delegate void orig_FireProjectile_FireProjectileInfo(Host.ProjectileManager self, Host.FireProjectileInfo fireProjectileInfo);
        public delegate void hook_FireProjectile_FireProjectileInfo(orig_FireProjectile_FireProjectileInfo orig, Host.ProjectileManager self, Host.FireProjectileInfo fireProjectileInfo);
        static hook_FireProjectile_FireProjectileInfo _FireProjectile_FireProjectileInfo;
        public static event hook_FireProjectile_FireProjectileInfo FireProjectile_FireProjectileInfo
        { add => _FireProjectile_FireProjectileInfo += value; remove => _FireProjectile_FireProjectileInfo -= value; }

        internal static void Run_FireProjectile_FireProjectileInfo(Host.ProjectileManager self, Host.FireProjectileInfo info, orig_FireProjectile_FireProjectileInfo body)
        {
            HookChain.Build(_FireProjectile_FireProjectileInfo, body, (h, next) => (s, a) => h(next, s, a))(self, info);
        }

        public delegate void orig_InitializeProjectile(Host.ProjectileController projectileController, Host.FireProjectileInfo fireProjectileInfo);
        public delegate void hook_InitializeProjectile(orig_InitializeProjectile orig, Host.ProjectileController projectileController, Host.FireProjectileInfo fireProjectileInfo);
        static hook_InitializeProjectile _InitializeProjectile;
        public static event hook_InitializeProjectile InitializeProjectile
        { add => _InitializeProjectile += value; remove => _InitializeProjectile -= value; }

        internal static void Run_InitializeProjectile(Host.ProjectileController controller, Host.FireProjectileInfo info, orig_InitializeProjectile body)
        {
            HookChain.Build(_InitializeProjectile, body, (h, next) => (c, a) => h(next, c, a))(controller, info);
        }
    }

    public static partial class ProjectileController
    {
        public delegate void orig_Start(Host.ProjectileController self);
        public delegate void hook_Start(orig_Start orig, Host.ProjectileController self);
        static hook_Start _Start;
        public static event hook_Start Start { add => _Start += value; remove => _Start -= value; }

        internal static void Run_Start(Host.ProjectileController self, orig_Start body)
        {
            HookChain.Build(_Start, body, (h, next) => s => h(next, s))(self);
        }
    }

    public static partial class BoomerangProjectile
    {
        public delegate bool orig_Reel(Host.BoomerangProjectile self);
        public delegate bool hook_Reel(orig_Reel orig, Host.BoomerangProjectile self);
        static hook_Reel _Reel;
        public static event hook_Reel Reel { add => _Reel += value; remove => _Reel -= value; }

        internal static bool Run_Reel(Host.BoomerangProjectile self, orig_Reel body)
        {
            return HookChain.Build(_Reel, body, (h, next) => s => h(next, s))(self);
        }
    }
}
