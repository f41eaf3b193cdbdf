/*
 * Main state for V1 bodies. On the authority it copies inputs into the motor each tick and handles
 * the weapon slot, cycle and variation keys, the camera toggle, punches through the Arm state
 * machine and arm switching. Jumping is left to the motor. It subscribes to the motor's dash, jump
 * and slam-landing events, which play sounds and send server requests for brief invincibility, a
 * slam blast and an upward launch. An arriving body goes to V1Landing first when the landing cue
 * is enabled.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using ROUK.Arms;
using ROUK.Common;
using ROUK.Debugging;
using ROUK.Movement;
using ROUK.Net;
using ROUK.Visuals;
using ROUK.Weapons;
using UnityEngine;

namespace ROUK.States {
  public class V1Main : GenericCharacterMain {
    V1Motor v1;
    V1ArmController arms;
    V1WeaponController weapons;
    EntityStateMachine armMachine;
    bool subscribed;
    /// <summary>
    /// Binds still held from a weapon switch made during stop. It is set for one GatherInputs pass
    /// so that their presses are ignored, then cleared.
    /// </summary>
    HashSet<Rebindables.ModKeybind> ignoreSwitch;

    public override void OnEnter() {
      base.OnEnter();
      v1 = GetComponent<V1Motor>();
      arms = GetComponent<V1ArmController>();
      weapons = GetComponent<V1WeaponController>();
      armMachine = EntityStateMachine.FindByCustomName(gameObject, "Arm");

      // an arriving body plays its landing intro (when enabled) before the controls return
      var fp = GetComponent<V1FirstPerson>();
      // Not taken while riding a vehicle. Clearing arriving first means a later entry to this
      // state will not redirect again.
      if (isAuthority && fp && fp.arriving && !characterBody.currentVehicle) {
        fp.arriving = false;
        if (V1Config.LandingIntroCue.Value) outer.SetNextState(new V1Landing());
        else fp.EndArrivalCamera();
      }

      // The handlers are attached only on the authority. OnExit removes them only if this instance
      // attached them.
      if (isAuthority && v1 && !subscribed) {
        subscribed = true;
        v1.onDash += OnDash;
        v1.onJump += OnJump;
        v1.onSlamLanded += OnSlamLanded;
      }
    }

    public override void OnExit() {
      if (subscribed && v1) {
        v1.onDash -= OnDash;
        v1.onJump -= OnJump;
        v1.onSlamLanded -= OnSlamLanded;
      }
      base.OnExit();
    }

    protected override void GatherInputs() {
      base.GatherInputs();
      if (!isAuthority || !v1 || !inputBank || DebugTools.driving) return;

      v1.inputMove = inputBank.moveVector;

      // The press is passed to the motor as a one-shot flag and then cleared. ProcessJump is
      // empty, so the motor is the only thing that acts on it.
      if (jumpInputReceived) v1.inputJump = true;
      jumpInputReceived = false;

      var slide = V1Keybinds.Get(inputBank, V1Keybinds.Slide);
      if (slide.justPressed) v1.inputSlidePressed = true;

      if (weapons) {
        // releasing the switch re-arms it for the next tap
        if (weapons.switchedDuringStop.Count > 0) {
          // Drops the binds that have been released. Binds still down stay ignored, so holding a
          // key does not switch weapons again.
          weapons.switchedDuringStop.RemoveWhere(b => !V1Keybinds.Get(inputBank, b).down);
          if (weapons.switchedDuringStop.Count > 0) ignoreSwitch = weapons.switchedDuringStop;
        }

        // Weapons[i] selects slot i. Every key pressed this frame selects in turn, so the highest
        // index wins.
        for (int i = 0; i < V1Keybinds.Weapons.Length; i++) {
          if (!V1Keybinds.Get(inputBank, V1Keybinds.Weapons[i]).justPressed || Ignored(V1Keybinds.Weapons[i])) continue;
          weapons.SelectSlot(i);
          V1Sound.Play("Play_railgunner_R_gun_swap", gameObject);
        }
      }

      bool Pressed(Rebindables.ModKeybind bind) => V1Keybinds.Get(inputBank, bind).justPressed && !Ignored(bind);
      // Only the first match in this chain acts each frame. Cycle always counts as a change, while
      // the other calls report whether anything changed, and the swap sound plays only then.
      if (weapons && !weapons.inShop) {
        bool changed = false;
        if (Pressed(V1Keybinds.NextWeapon)) { weapons.Cycle(1); changed = true; }
        else if (Pressed(V1Keybinds.PreviousWeapon)) { weapons.Cycle(-1); changed = true; }
        else if (Pressed(V1Keybinds.LastWeapon)) changed = weapons.LastWeapon();
        else if (Pressed(V1Keybinds.NextVariation)) changed = weapons.CycleVariant(1);
        else if (Pressed(V1Keybinds.PreviousVariation)) changed = weapons.CycleVariant(-1);
        else for (int i = 0; i < V1Keybinds.Variations.Length; i++) if (Pressed(V1Keybinds.Variations[i])) { changed = weapons.SelectVariant(i); break; }
        if (changed) V1Sound.Play("Play_railgunner_R_gun_swap", gameObject);
      }

      ignoreSwitch = null;

      if (V1Keybinds.Get(inputBank, V1Keybinds.ToggleCamera).justPressed) {
        var fp = GetComponent<V1FirstPerson>();
        if (fp) fp.ToggleThirdPerson();
      }

      v1.inputSlideHeld = slide.down;

      // Punches and arm switches are blocked in the shop.
      bool inShop = weapons && weapons.inShop;

      // the dedicated keys punch with a specific arm, switching to it first
      var punch = V1Keybinds.Get(inputBank, V1Keybinds.Punch);
      // If both dedicated keys are pressed together, Feedbacker wins.
      var punchOverride = V1Keybinds.Get(inputBank, V1Keybinds.PunchFeedbacker).justPressed
          ? (ArmType?)ArmType.Feedbacker
          : V1Keybinds.Get(inputBank, V1Keybinds.PunchKnuckleblaster).justPressed
            ? (ArmType?)ArmType.Knuckleblaster : null;

      // A punch needs a punch to be available and the Arm machine to be in its main state. It then
      // interrupts that machine with the state for the current arm at PrioritySkill.
      if ((punch.justPressed || punchOverride != null) && !inShop
          && armMachine && arms && arms.CanPunch && armMachine.IsInMainState()) {
        // Switches only when the current arm differs from the requested one, and does so before
        // the punch is spent.
        if (punchOverride != null && arms.arm != punchOverride) arms.Switch();
        arms.SpendPunch();
        armMachine.SetInterruptState(ArmStates.For(arms.arm), InterruptPriority.PrioritySkill);
      }

      if (V1Keybinds.Get(inputBank, V1Keybinds.SwitchArm).justPressed && !inShop && arms) {
        arms.Switch();
        V1Sound.Play("Play_railgunner_R_gun_swap", gameObject);
      }
    }

    bool Ignored(Rebindables.ModKeybind bind) => ignoreSwitch != null && ignoreSwitch.Contains(bind);

    // logic for moving and rotating the character
    public override void HandleMovements() {
      if (hasCharacterMotor) {
        // root motion owns the position while it is in use
        characterMotor.moveDirection = useRootMotion ? Vector3.zero : moveVector;
      }

      if (isAuthority) ProcessJump();

      if (isAuthority && hasCharacterBody) {
        var vel = characterMotor ? characterMotor.velocity : Vector3.zero;
        // Sprint is on when horizontal speed is above 1 or any move input is held. For example, a
        // velocity of (0.8, 5, 0.5) gives a squared speed of 0.89, so input alone decides.
        bool sprinting = new Vector2(vel.x, vel.z).sqrMagnitude > 1f ||
                         (inputBank && inputBank.moveVector.sqrMagnitude > 0.01f);
        if (characterBody.isSprinting != sprinting) characterBody.isSprinting = sprinting;
      }

      if (hasCharacterDirection) {
        // face the aim direction
        characterDirection.moveVector = aimDirection;
      }
    }

    // the motor handles jumping
    public override void ProcessJump() { }

    void OnJump() => V1Sound.Play("ROUK_Jump", gameObject, 0.6f);

    // dash: sound, brief invincibility and the feather effect
    void OnDash() {
      V1Sound.Play("Play_huntress_shift_mini_blink", gameObject);
      // This handler runs only on the authority, so the invincibility is requested from the server
      // by network id rather than applied here.
      NetMessages.Send(new ServerTimedBuff { target = characterBody.networkIdentity.netId, buffIndex = (int)RoR2Content.Buffs.HiddenInvincibility.buffIndex, duration = 0.25f }, true);
      EffectManager.SpawnEffect(V1Assets.featherEffect, new EffectData { origin = characterBody.footPosition, rotation = Util.QuaternionSafeLookRotation(v1.dodgeDirection) }, true);
    }

    void OnSlamLanded(float force) {
      V1Sound.Play("Play_loader_R_variant_slam#SlamLand", gameObject);

      // the slam blast: radius, damage and effect grow with the landing force
      float strength = Mathf.Clamp(force, 1f, 5f);

      // Force is clamped to 1..5. For example, force 3 at Scale 1 gives radius 8, damage 4.5 ×
      // damageStat × DamageScale and effect scale 6. The launch that follows uses the same radius
      // and an upward speed of (20 + 4 × strength) × sqrt(Scale / 0.6), which is 40 at Scale 0.6
      // and strength 5.
      NetMessages.Send(new ServerBlast {
        attacker = characterBody.networkIdentity.netId, position = characterBody.footPosition,
        radius = (4f + strength) * V1Motor.Scale + 1f, damage = damageStat * 1.5f * strength * V1Config.DamageScale.Value,
        crit = RollCrit(), force = 1500f, procCoefficient = 0.5f, damageType = (ulong)DamageType.Stun1s,
        effect = 6, effectScale = 3f + strength,
      }, true);

      // launch the blast's victims upward
      NetMessages.Send(new ServerSlamLaunch {
        attacker = characterBody.networkIdentity.netId, position = characterBody.footPosition,
        radius = (4f + strength) * V1Motor.Scale + 1f,
        upSpeed = (20f + 4f * strength) * Mathf.Sqrt(V1Motor.Scale / 0.6f),
      }, true);
    }
  }
}
