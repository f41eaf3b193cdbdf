/*
 * Replaces the post-spawn state with an arrival sequence for bodies that carry a V1Motor. The hook
 * in Init swaps in V1Landing on the peer with effective authority. On entry the state clears the
 * first-person arriving flag and starts the intro through V1ModelSwap. The server also grants
 * timed hidden invincibility sized to the intro watchdog or to the fallback time. The authority
 * ends the state once the intro reports finished or the time runs out, and OnExit stops the intro,
 * ends the arrival camera and removes the buff.
 */
using ROUK.Visuals;
using EntityStates;
using RoR2;
using RoR2.Networking;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.States
{
    // Arrival state: plays the model's intro (or waits a fallback time) while invincible,
    // then hands control to the main state
    public class V1Landing : BaseState
    {
        private V1ModelSwap modelSwap;
        private bool playingIntro;

        // Used when no intro plays: the post-spawn idle time capped at 3s, or 1.5s when it is too short
        private static float FallbackDuration =>
            EntityStates.FalseSon.PostSpawn.idleDuration > 0.5f
            ? Mathf.Min(EntityStates.FalseSon.PostSpawn.idleDuration, 3f)
            : 1.5f;

        // Watchdog against a stalled intro clip
        private const float IntroTimeout = 6.5f;

        public override void OnEnter()
        {
            base.OnEnter();

            V1FirstPerson fp = GetComponent<V1FirstPerson>();
            if (fp)
                fp.arriving = false;

            modelSwap = GetComponent<V1ModelSwap>();
            // False when there is no V1ModelSwap or PlayIntro returns false, which selects the
            // fallback timing everywhere below. The buff gets 0.1s beyond the chosen limit, so a
            // 1.5s fallback buys 1.6s of invincibility, and OnExit strips it when the state ends
            // sooner.
            playingIntro = modelSwap && modelSwap.PlayIntro();

            // Invincible for the length of the arrival
            if (NetworkServer.active && characterBody)
                characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility.buffIndex,
                    (playingIntro ? IntroTimeout : FallbackDuration) + 0.1f);

            if (isAuthority && fp)
                fp.SyncIntroCue();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Keep the motor from acting on a move direction left over from the previous state
            if (characterMotor)
                characterMotor.moveDirection = Vector3.zero;

            if (!isAuthority)
                return;

            // The IntroTimeout check still ends the state if modelSwap is destroyed mid-intro or
            // introFinished never becomes true.
            bool done = playingIntro
                ? (modelSwap && modelSwap.introFinished) || fixedAge >= IntroTimeout
                : fixedAge >= FallbackDuration;

            if (done)
                outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            if (modelSwap)
                modelSwap.StopIntro();

            V1FirstPerson fp = GetComponent<V1FirstPerson>();
            if (fp)
                fp.EndArrivalCamera();

            // Removes one HiddenInvincibility stack, the oldest, so an arrival that ends early
            // does not leave its timed buff running. HasBuff skips this when the buff has already
            // expired.
            if (NetworkServer.active && characterBody && characterBody.HasBuff(RoR2Content.Buffs.HiddenInvincibility))
                characterBody.RemoveOldestTimedBuff(RoR2Content.Buffs.HiddenInvincibility.buffIndex);

            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => (InterruptPriority)9;

        // Bodies with a V1Motor go from the post-spawn state into the arrival state
        internal static void Init()
        {
            On.EntityStates.FalseSon.PostSpawn.OnEnter += (orig, self) =>
            {
                orig(self);

                // The original PostSpawn OnEnter always runs first. Only the peer with effective
                // authority switches, and only bodies with a V1Motor are redirected.
                if (self.outer && Util.HasEffectiveAuthority(self.outer.gameObject) && self.outer.GetComponent<Movement.V1Motor>())
                    self.outer.SetNextState(new V1Landing());
            };
        }
    }
}
