using System;
using ROUK.Common;
using ROUK.Movement;
using ROUK.Projectiles;
using ROUK.Style;
using ROUK.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using R2API.Networking.Interfaces;

namespace ROUK.Arms
{
    /// <summary>
    /// Per-player punching arm state: a fist cooldown between punches, a punch-stamina pool that
    /// spaces heavy punches out, the equipped arm, and a switch that caps a pending cooldown when
    /// swapping arms. The punch states (FeedbackerPunch / KnucklePunch + blast) are in ArmStates.cs.
    /// </summary>
    public class V1ArmController : MonoBehaviour
    {
        public ArmType arm;
        public float fistCooldown;        // counts down to 0; a punch requires <= 0
        public float punchStamina = 2f;   // each punch spends half its cost

        private EntityStateMachine armMachine;  // cached Arm state machine for reading the punch's ReadyIn

        public event Action<ArmType> onArmChanged;
        public event Action<ArmType> onPunch;
        public event Action onPunchBlast;       // the blast portion of the heavy punch
        public event Action onParry;            // a parry happened
        public event Action onEnemyParry;      // a parry hit an enemy

        public bool CanPunch => fistCooldown <= 0f && punchStamina >= 1f;

        /// <summary>
        /// Seconds until the fist can next swing: the cooldown and stamina recovery and the current
        /// punch's own lockout.
        /// </summary>
        public float NextPunchIn()
        {
            var body = GetComponent<CharacterBody>();
            float atk = Mathf.Max(body ? body.attackSpeed : 1f, 0.01f); // cooldowns ease at the same haste as the punch
            // The slower of the two recoveries wins. Each is divided by the same rate Update
            // applies. For example, fistCooldown 0.5 and punchStamina 0.5 at attack speed 1 give
            // max(0.25, 0.4) = 0.4 seconds.
            float t = Mathf.Max(fistCooldown / (2f * atk), (1f - punchStamina) / (1.25f * atk));
            if (!armMachine) armMachine = EntityStateMachine.FindByCustomName(gameObject, "Arm");
            // The running punch state's own lockout can outlast both recoveries, so it also bounds
            // the wait.
            if (armMachine && armMachine.state is IPunchState p) t = Mathf.Max(t, p.ReadyIn);
            return Mathf.Max(t, 0f);
        }

        public void SpendPunch()
        {
            // A Feedbacker punch sets a 0.5 cooldown and takes 1 stamina; a Knuckleblaster punch
            // sets 0.75 and takes 1.5. From a full 2, two Feedbacker punches leave 0 stamina, and
            // CanPunch stays false until it climbs back to 1 (0.8 s at attack speed 1).
            float cost = arm == ArmType.Knuckleblaster ? 3f : 2f;
            fistCooldown = cost * 0.25f;
            // Stamina can go below 1 and below 0 here; CanPunch, not this method, keeps punches
            // from starting without enough of it.
            punchStamina -= cost / 2f;
        }

        void Update()
        {
            var b = GetComponent<CharacterBody>();
            float atk = Mathf.Max(b ? b.attackSpeed : 1f, 0.01f);  // attack speed speeds up the fist recovery
            // The cooldown only moves toward 0, so it never ends up below 0 from this step.
            if (fistCooldown > -1f) fistCooldown = Mathf.MoveTowards(fistCooldown, 0f, Time.deltaTime * 2f * atk);
            if (punchStamina < 2f) punchStamina = Mathf.MoveTowards(punchStamina, 2f, Time.deltaTime * 1.25f * atk);
        }

        public void Switch()
        {
            arm = arm == ArmType.Feedbacker ? ArmType.Knuckleblaster : ArmType.Feedbacker;
            // Only a longer cooldown is shortened; one already under 0.1 is kept as is.
            if (fistCooldown > 0.1f) fistCooldown = 0.1f;   // a swap caps a pending cooldown
            onArmChanged?.Invoke(arm);
        }

        public void NotifyPunch() => onPunch?.Invoke(arm);
        public void NotifyPunchBlast() => onPunchBlast?.Invoke();

        // Parry feedback: the sword clang and the tink play on every parry; flash adds the HUD flash and a
        // hit-stop; refill restores the dash charges and the sprint meter; enemyParry also raises onEnemyParry.
        public void NotifyParry(bool flash = true, bool refill = true, bool enemyParry = false)
        {
            onParry?.Invoke();
            if (enemyParry) onEnemyParry?.Invoke();
            V1Sound.Play("Play_merc_sword_impact", gameObject, 1f, 1f);
            V1Sound.Play("ROUK_ParryTink", gameObject, 1f, 1f);
            if (flash)
            {
                GetComponent<V1FirstPerson>()?.ParryFlash();
                HitStop.TrueStop(0.25f);
            }
            // A refill also needs a V1Motor on the same object; without one only the sounds, flash
            // and events happen.
            if (!refill) return;
            var motor = GetComponent<V1Motor>();
            if (motor) motor.FullStamina(); // restores dash charges + fills the sprint meter
        }
    }
}
