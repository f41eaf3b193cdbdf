// Stand-in for the game's own named states that the project derives from, hooks or looks for
// (EntityStates.Loader.FireHook/FireYankHook, FalseSon.Spawn/PostSpawn, GolemMonster.FireLaser/ClapState,
// VagrantMonster.ChargeMegaNova, JellyfishMonster.JellyNova, ParentMonster.GroundSlam, ClayGrenadier.FaceSlam,
// ImpBossMonster.GroundPound, BrotherMonster.WeaponSlam/FistSlam, ClayBruiser.Weapon.MinigunState) and their
// On.EntityStates.* hook classes: the hook fires a grapple and waits for it, the laser blasts where it is aimed,
// the charge and spawn states wait out their time and return to the main state.
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace EntityStates.Loader
{
    // Fires the grapple projectile along the aim and lasts until the grapple is gone.
    public partial class FireHook : BaseSkillState
    {
        public static string fireSoundString = "Play_loader_m2_launch";
        public GameObject projectilePrefab;
        private const float damageCoefficient = 3.2f;
        protected virtual string projectileAddress => "RoR2/Base/Loader/LoaderHook.prefab";
        private GameObject hookInstance;
        private bool hookSeen;

        public override void OnEnter() => global::On.EntityStates.Loader.FireHook.Run_OnEnter(this, self => self.OnEnterBody());

        void OnEnterBody()
        {
            base.OnEnter();
            if (!projectilePrefab)
                projectilePrefab = Addressables.LoadAssetAsync<GameObject>(projectileAddress).WaitForCompletion();
            Util.PlaySound(fireSoundString, gameObject);
            if (!isAuthority || !projectilePrefab) return;
            var aim = GetAimRay();
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = projectilePrefab,
                position = aim.origin,
                rotation = Util.QuaternionSafeLookRotation(aim.direction),
                owner = gameObject,
                damage = damageStat * damageCoefficient,
                crit = RollCrit(),
            });
        }

        // The grapple tells the state it belongs to.
        public void SetHookReference(GameObject hook) { hookInstance = hook; hookSeen = hook; }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && ((hookSeen && !hookInstance) || (!hookSeen && fixedAge > 0.5f))) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            if (hookInstance) Object.Destroy(hookInstance);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    public partial class FireYankHook : FireHook
    {
        protected override string projectileAddress => "RoR2/Base/Loader/LoaderYankHook.prefab";
    }
}

namespace EntityStates.FalseSon
{
    public partial class Spawn : BaseState { }

    // The arrival: the body waits, then takes control.
    public partial class PostSpawn : BaseState
    {
        public static float idleDuration = 1f;

        public override void OnEnter() => global::On.EntityStates.FalseSon.PostSpawn.Run_OnEnter(this, self => self.OnEnterBody());
        void OnEnterBody() => base.OnEnter();

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= idleDuration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}

namespace EntityStates.GolemMonster
{
    // The laser: a blast where the aim ray meets the world (or at its full length).
    public partial class FireLaser : BaseState
    {
        public static float damageCoefficient = 3.5f;
        private const float force = 500f, blastRadius = 3f, maxDistance = 1000f, baseDuration = 0.25f;
        public Vector3 laserDirection;
        private float duration;

        public override void OnEnter() => global::On.EntityStates.GolemMonster.FireLaser.Run_OnEnter(this, self => self.OnEnterBody());

        void OnEnterBody()
        {
            base.OnEnter();
            duration = baseDuration / Mathf.Max(attackSpeedStat, 0.01f);
            var aim = GetAimRay();
            laserDirection = aim.direction;
            if (!isAuthority) return;
            Vector3 end = Physics.Raycast(aim, out var hit, maxDistance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                ? hit.point : aim.GetPoint(maxDistance);
            // Only the blast is made in this stub; the game's laser also spawns its tracer and hit
            // effects.
            new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                baseDamage = damageStat * damageCoefficient,
                baseForce = force,
                position = end,
                radius = blastRadius,
                crit = RollCrit(),
            }.Fire();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }
    }

    public partial class ClapState : BaseState { }
}

namespace EntityStates.VagrantMonster
{
    // The charge before the nova: it counts up to its duration.
    public partial class ChargeMegaNova : BaseState
    {
        private const float baseDuration = 3f;
        private float duration;
        private float stopwatch;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / Mathf.Max(attackSpeedStat, 0.01f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            stopwatch += Time.fixedDeltaTime;
            // This stub goes back to the main state when the charge ends. In the game the charge
            // is followed by the state that fires the nova, so code that waits for that next state
            // never sees it here.
            if (isAuthority && stopwatch >= duration) outer.SetNextStateToMain();
        }
    }
}

namespace EntityStates.JellyfishMonster
{
    public partial class JellyNova : BaseState { }
}

namespace EntityStates.ParentMonster
{
    public partial class GroundSlam : BaseState { }
}

namespace EntityStates.ClayGrenadier
{
    public partial class FaceSlam : BaseState { }
}

namespace EntityStates.ImpBossMonster
{
    public partial class GroundPound : BaseState { }
}

namespace EntityStates.BrotherMonster
{
    public partial class WeaponSlam : BaseState { }
    public partial class FistSlam : BaseState { }
}

namespace EntityStates.ClayBruiser.Weapon
{
    public partial class MinigunState : BaseState { }
}

namespace On.EntityStates.Loader
{
    using Host = global::EntityStates.Loader;

    public static partial class FireHook
    {
        public delegate void orig_OnEnter(Host.FireHook self);
        public delegate void hook_OnEnter(orig_OnEnter orig, Host.FireHook self);
        static hook_OnEnter _OnEnter;
        public static event hook_OnEnter OnEnter { add => _OnEnter += value; remove => _OnEnter -= value; }

        internal static void Run_OnEnter(Host.FireHook self, orig_OnEnter body)
        {
            HookChain.Build(_OnEnter, body, (h, next) => s => h(next, s))(self);
        }
    }
}

namespace On.EntityStates.FalseSon
{
    using Host = global::EntityStates.FalseSon;

    public static partial class PostSpawn
    {
        public delegate void orig_OnEnter(Host.PostSpawn self);
        public delegate void hook_OnEnter(orig_OnEnter orig, Host.PostSpawn self);
        static hook_OnEnter _OnEnter;
        public static event hook_OnEnter OnEnter { add => _OnEnter += value; remove => _OnEnter -= value; }

        internal static void Run_OnEnter(Host.PostSpawn self, orig_OnEnter body)
        {
            HookChain.Build(_OnEnter, body, (h, next) => s => h(next, s))(self);
        }
    }
}

namespace On.EntityStates.GolemMonster
{
    using Host = global::EntityStates.GolemMonster;

    public static partial class FireLaser
    {
        public delegate void orig_OnEnter(Host.FireLaser self);
        public delegate void hook_OnEnter(orig_OnEnter orig, Host.FireLaser self);
        static hook_OnEnter _OnEnter;
        public static event hook_OnEnter OnEnter { add => _OnEnter += value; remove => _OnEnter -= value; }

        internal static void Run_OnEnter(Host.FireLaser self, orig_OnEnter body)
        {
            HookChain.Build(_OnEnter, body, (h, next) => s => h(next, s))(self);
        }
    }
}

namespace On.EntityStates
{
    public static partial class BaseSkillState
    {
        public delegate bool orig_IsKeyDownAuthority(global::EntityStates.BaseSkillState self);
        public delegate bool hook_IsKeyDownAuthority(orig_IsKeyDownAuthority orig, global::EntityStates.BaseSkillState self);
        static hook_IsKeyDownAuthority _IsKeyDownAuthority;
        public static event hook_IsKeyDownAuthority IsKeyDownAuthority { add => _IsKeyDownAuthority += value; remove => _IsKeyDownAuthority -= value; }

        internal static bool Run_IsKeyDownAuthority(global::EntityStates.BaseSkillState self, orig_IsKeyDownAuthority body)
            => HookChain.Build(_IsKeyDownAuthority, body, (h, next) => s => h(next, s))(self);
    }
}
