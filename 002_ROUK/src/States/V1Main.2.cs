/*
 * Main character state for bodies with a V1Motor. It passes raw move, jump and slide input to the
 * motor and turns key presses into weapon, arm, punch and camera actions. On entry it caches the
 * motor, the arm and weapon controllers and the state machine named "Arm". On the authority it
 * also subscribes to the motor's dash, jump and slam-landed events, and unsubscribes on exit. The
 * handlers play sounds and send network messages: a brief invincibility buff on dash and a
 * stunning blast on slam landing. Movement marks the body sprinting whenever it moves or has move
 * input, and always faces the aim direction.
 */
using UnityEngine;
using RoR2;
using EntityStates;
using ROUK.Visuals;

namespace ROUK.States
{
    public class V1Main : GenericCharacterMain
    {
        private Movement.V1Motor v1;
        private Arms.V1ArmController arms;
        private Weapons.V1WeaponController weapons;
        private EntityStateMachine armMachine;
        /// <summary>
        /// Records whether this instance hooked the motor events, so OnEnter never adds them twice
        /// and OnExit removes only handlers it added.
        /// </summary>
        private bool subscribed;

        public override void OnEnter()
        {
            base.OnEnter();

            v1 = GetComponent<Movement.V1Motor>();
            arms = GetComponent<Arms.V1ArmController>();
            weapons = GetComponent<Weapons.V1WeaponController>();
            armMachine = EntityStateMachine.FindByCustomName(gameObject, "Arm");

            // A body still arriving outside a vehicle goes through the landing state first
            V1FirstPerson fp = GetComponent<V1FirstPerson>();
            if (isAuthority && fp && fp.arriving && !characterBody.currentVehicle)
            {
                fp.arriving = false;
                // Clearing the flag first stops the landing state's later return to main from
                // redirecting back here in a loop.
                outer.SetNextState(new V1Landing());
            }

            if (isAuthority && v1 && !subscribed)
            {
                subscribed = true;
                v1.onDash += OnDash;
                v1.onJump += OnJump;
                v1.onSlamLanded += OnSlamLanded;
            }
        }

        public override void OnExit()
        {
            if (subscribed && v1)
            {
                v1.onDash -= OnDash;
                v1.onJump -= OnJump;
                v1.onSlamLanded -= OnSlamLanded;
            }

            base.OnExit();
        }

        protected override void GatherInputs()
        {
            base.GatherInputs();

            // When any of these checks fails, the motor receives no new input this tick, including
            // the slide-held state below.
            if (!isAuthority || !v1 || !inputBank || Debugging.DebugTools.driving)
                return;

            v1.inputMove = inputBank.moveVector;
            // The jump gathered by the base state becomes a one-shot motor flag and is consumed
            // here, so it reaches the motor once per press.
            if (jumpInputReceived)
                v1.inputJump = true;
            jumpInputReceived = false;

            InputBankTest.ButtonState slide = V1Keybinds.Get(inputBank, V1Keybinds.Slide);
            // A slide press is a one-shot flag, while inputSlideHeld further down mirrors the
            // button on every tick.
            if (slide.justPressed)
                v1.inputSlidePressed = true;

            // Every numbered weapon key pressed this tick calls SelectSlot with its index, in
            // index order, and each one plays the swap sound.
            if (weapons)
                for (int i = 0; i < V1Keybinds.Weapons.Length; i++)
                    if (V1Keybinds.Get(inputBank, V1Keybinds.Weapons[i]).justPressed)
                    {
                        weapons.SelectSlot(i);
                        Common.V1Sound.Play("Play_railgunner_R_gun_swap", gameObject);
                    }

            // The else-if chain handles at most one cycling key per tick, in priority order: next,
            // previous, last, next variant, previous variant, then numbered variants, where the
            // lowest pressed index wins.
            if (weapons && !weapons.inShop)
            {
                bool changed = false;

                if (V1Keybinds.Get(inputBank, V1Keybinds.NextWeapon).justPressed)
                {
                    weapons.Cycle(1);
                    changed = true;
                }
                else if (V1Keybinds.Get(inputBank, V1Keybinds.PreviousWeapon).justPressed)
                {
                    weapons.Cycle(-1);
                    changed = true;
                }
                else if (V1Keybinds.Get(inputBank, V1Keybinds.LastWeapon).justPressed)
                {
                    changed = weapons.LastWeapon();
                }
                else if (V1Keybinds.Get(inputBank, V1Keybinds.NextVariation).justPressed)
                {
                    changed = weapons.CycleVariant(1);
                }
                else if (V1Keybinds.Get(inputBank, V1Keybinds.PreviousVariation).justPressed)
                {
                    changed = weapons.CycleVariant(-1);
                }
                else
                {
                    for (int i = 0; i < V1Keybinds.Variations.Length; i++)
                        if (V1Keybinds.Get(inputBank, V1Keybinds.Variations[i]).justPressed)
                        {
                            changed = weapons.SelectVariant(i);
                            break;
                        }
                }

                // Cycle always counts as a change, while LastWeapon and the variant calls report
                // through their return value, so a refused change plays no sound.
                if (changed)
                    Common.V1Sound.Play("Play_railgunner_R_gun_swap", gameObject);
            }

            if (V1Keybinds.Get(inputBank, V1Keybinds.ToggleCamera).justPressed)
            {
                V1FirstPerson fp = GetComponent<V1FirstPerson>();
                if (fp)
                    fp.ToggleThirdPerson();
            }

            v1.inputSlideHeld = slide.down;

            // Punching and arm switching are blocked while the shop is open
            bool inShop = weapons && weapons.inShop;

            InputBankTest.ButtonState punch = V1Keybinds.Get(inputBank, V1Keybinds.Punch);
            Arms.ArmType? punchArm = null;
            if (V1Keybinds.Get(inputBank, V1Keybinds.PunchFeedbacker).justPressed)
                punchArm = Arms.ArmType.Feedbacker;
            else if (V1Keybinds.Get(inputBank, V1Keybinds.PunchKnuckleblaster).justPressed)
                punchArm = Arms.ArmType.Knuckleblaster;

            // Either the generic punch key or an arm-specific key triggers a punch. The press is
            // dropped unless the shop is closed, the arm machine sits in its main state and the
            // controller allows a punch.
            if (punch.justPressed || punchArm.HasValue)
            {
                if (!inShop && armMachine && arms && arms.CanPunch && armMachine.IsInMainState())
                {
                    // A direct arm key switches to that arm first, without the switch sound
                    if (punchArm.HasValue && arms.arm != punchArm.Value)
                        arms.Switch();

                    // The punch is spent before the arm state starts, and ArmStates.For picks that
                    // state from the arm active after any switch above.
                    arms.SpendPunch();
                    armMachine.SetInterruptState(Arms.ArmStates.For(arms.arm), InterruptPriority.PrioritySkill);
                }
            }

            // Checked after the punch, so pressing punch and SwitchArm in the same tick punches
            // with the current arm and then switches.
            if (V1Keybinds.Get(inputBank, V1Keybinds.SwitchArm).justPressed && !inShop && arms)
            {
                arms.Switch();
                Common.V1Sound.Play("Play_railgunner_R_gun_swap", gameObject);
            }
        }

        public override void HandleMovements()
        {
            base.HandleMovements();

            if (hasCharacterBody && isAuthority)
            {
                Vector3 vel = characterMotor ? characterMotor.velocity : Vector3.zero;
                // Sprinting holds above 1 unit/s of horizontal speed, or with move input longer
                // than 0.1. For example, velocity (0.8, 5, 0.5) has horizontal sqrMagnitude 0.89,
                // so with no input the body is not sprinting.
                bool sprinting = new Vector2(vel.x, vel.z).sqrMagnitude > 1f
                    || (inputBank && inputBank.moveVector.sqrMagnitude > 0.01f);
                if (characterBody.isSprinting != sprinting)
                    characterBody.isSprinting = sprinting;
            }

            if (hasCharacterDirection)
                characterDirection.moveVector = aimDirection;
        }

        // Jumping is handled by V1Motor
        public override void ProcessJump() { }

        private void OnJump()
        {
            Common.V1Sound.Play("ROUK_Jump", gameObject, 0.6f);
        }

        private void OnDash()
        {
            Common.V1Sound.Play("Play_huntress_shift_mini_blink", gameObject);

            CharacterBody body = characterBody;
            // The handler runs on the authority, which may be a client, so the 0.25s invincibility
            // is requested by message instead of being added directly.
            ROUK.Net.NetMessages.Send(new ROUK.Net.ServerTimedBuff
            {
                target = body.networkIdentity.netId,
                buffIndex = (int)RoR2Content.Buffs.HiddenInvincibility.buffIndex,
                duration = 0.25f
            }, true);

            // The feather effect spawns at the feet, oriented along the motor's dodge direction.
            EffectManager.SpawnEffect(Common.V1Assets.featherEffect,
                new EffectData
                {
                    origin = body.footPosition,
                    rotation = Util.QuaternionSafeLookRotation(v1.dodgeDirection)
                }, true);
        }

        // Slam landing: a server-side blast whose radius and damage scale with the landing force
        private void OnSlamLanded(float force)
        {
            Common.V1Sound.Play("Play_loader_R_variant_slam#SlamLand", gameObject);

            // Force is clamped to 1..5, so any force below 1 acts as 1. For example, force 3 with
            // a V1Motor.Scale of 1 gives radius 8, damage 4.5 × damageStat × DamageScale and
            // effect scale 6.
            float strength = Mathf.Clamp(force, 1f, 5f);

            ROUK.Net.NetMessages.Send(new ROUK.Net.ServerBlast
            {
                attacker = characterBody.networkIdentity.netId,
                position = characterBody.footPosition,
                radius = (4f + strength) * Movement.V1Motor.Scale + 1f,
                damage = damageStat * 1.5f * strength * V1Config.DamageScale.Value,
                crit = RollCrit(),
                force = 1500f,
                procCoefficient = 0.5f,
                damageType = (ulong)DamageType.Stun1s,
                effect = 6,
                effectScale = 3f + strength
            }, true);
        }
    }
}
