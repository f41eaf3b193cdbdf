// Stand-in for the game's jump pad (RoR2.JumpVolume) and its hook class On.RoR2.JumpVolume: a body's
// motor inside it is launched with the pad's velocity.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public partial class JumpVolume : MonoBehaviour
    {
        public Vector3 jumpVelocity;

        private void OnTriggerStay(Collider other) => global::On.RoR2.JumpVolume.Invoke_OnTriggerStay(this, other);

        internal void OnTriggerStay_Body(Collider other)
        {
            // Unlike the game's pad, this stub skips the authority check, the ungrounding and the
            // jump sound, and sets the velocity of any motor it touches.
            var motor = other ? other.GetComponent<CharacterMotor>() : null;
            if (!motor) return;
            motor.velocity = jumpVelocity;
        }
    }
}

namespace On.RoR2
{
    public static partial class JumpVolume
    {
        public delegate void orig_OnTriggerStay(global::RoR2.JumpVolume self, Collider other);
        public delegate void hook_OnTriggerStay(orig_OnTriggerStay orig, global::RoR2.JumpVolume self, Collider other);

        private static readonly List<hook_OnTriggerStay> hooks = new List<hook_OnTriggerStay>();
        public static event hook_OnTriggerStay OnTriggerStay { add => hooks.Add(value); remove => hooks.Remove(value); }

        internal static void Invoke_OnTriggerStay(global::RoR2.JumpVolume self, Collider other)
        {
            orig_OnTriggerStay chain = HookChain.Build(hooks, (orig_OnTriggerStay)((s, o) => s.OnTriggerStay_Body(o)), (hook, next) => (s, o) => hook(next, s, o));
            chain(self, other);
        }
    }
}
