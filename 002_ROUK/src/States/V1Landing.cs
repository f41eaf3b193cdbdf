/*
 * Holds a body still while its arrival intro plays, entered from the PostSpawn hook or from
 * V1Main. Each fixed tick zeroes movement. The server grants hidden invincibility for the expected
 * length. The authority returns to main when the model swap reports the intro finished or 6.5 s
 * pass, or after a fallback time when no intro started. On exit the state stops the intro, ends
 * the arrival camera and removes the oldest invincibility buff.
 */
using EntityStates;
using EntityStates.FalseSon;
using ROUK.Movement;
using ROUK.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.States {
  // Holds the body still while the arrival intro plays, ending when it finishes or
  // times out.
  public class V1Landing : BaseState {
    V1ModelSwap modelSwap;
    bool playingIntro;
    const float IntroTimeout = 6.5f;

    /// <summary>
    /// Uses PostSpawn.idleDuration capped at 3 s, or 1.5 s when that is 0.5 s or less. For example,
    /// 2 gives 2 and 4 gives 3.
    /// </summary>
    static float FallbackDuration
      => PostSpawn.idleDuration > 0.5f ? Mathf.Min(PostSpawn.idleDuration, 3f) : 1.5f;

    public override void OnEnter() {
      base.OnEnter();

      var fp = GetComponent<V1FirstPerson>();
      if (fp) fp.arriving = false;

      modelSwap = GetComponent<V1ModelSwap>();
      playingIntro = modelSwap && modelSwap.PlayIntro();

      // The extra 0.1 s keeps the buff active past the authority's own exit timer.
      if (NetworkServer.active && characterBody)
        characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility.buffIndex,
          (playingIntro ? IntroTimeout : FallbackDuration) + 0.1f);

      if (isAuthority && fp) fp.SyncIntroCue();
    }

    public override void FixedUpdate() {
      base.FixedUpdate();
      if (characterMotor) characterMotor.moveDirection = Vector3.zero;

      if (!isAuthority) return;

      if (playingIntro ? modelSwap && modelSwap.introFinished || fixedAge >= IntroTimeout
                       : fixedAge >= FallbackDuration) outer.SetNextStateToMain();
    }

    public override void OnExit() {
      if (modelSwap) modelSwap.StopIntro();
      var fp = GetComponent<V1FirstPerson>();
      if (fp) fp.EndArrivalCamera();

      if (NetworkServer.active && characterBody && characterBody.HasBuff(RoR2Content.Buffs.HiddenInvincibility))
        characterBody.RemoveOldestTimedBuff(RoR2Content.Buffs.HiddenInvincibility.buffIndex);

      base.OnExit();
    }

    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;

    internal static void Init() {
      // bodies with the V1 motor run their own landing after the spawn state
      On.EntityStates.FalseSon.PostSpawn.OnEnter += (orig, self) => {
        orig(self);
        // Only the peer with effective authority over a body that has a V1Motor redirects, and
        // only after the original PostSpawn entry has run.
        if (self.outer && Util.HasEffectiveAuthority(self.outer.gameObject) && self.outer.GetComponent<V1Motor>())
          self.outer.SetNextState(new V1Landing());
      };
    }
  }
}
