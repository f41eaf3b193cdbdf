using System.Reflection;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Projectiles
{
    /// <summary>
    /// Keeps a soaked body's burn going for as long as its soaked stacks last, one stack falling off
    /// each tick - see <see cref="V1Gasoline.IgniteBody"/>.
    /// </summary>
    public class V1OilBurn : MonoBehaviour
    {
        public GameObject attacker;

        private CharacterBody body;
        private float timer;

        // Reflected rather than referenced - DotController.dotStackList isn't public.
        private static readonly FieldInfo dotStackList =
            typeof(DotController).GetField("dotStackList", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        /// <summary>
        /// Read from the first stack found and kept for every later call.
        /// </summary>
        private static FieldInfo stackIndex;
        private static FieldInfo stackAttacker;
        private static FieldInfo stackTimer;
        private static FieldInfo stackTotal;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        private void Start()
        {
            Hold();
        }

        /// <summary>
        /// Re-times every soaked stack to the same duration, long enough for the burn to work through
        /// them a tick at a time.
        /// </summary>
        private void Hold()
        {
            if (!body) return;
            int stacks = body.GetBuffCount(V1Gasoline.soaked);
            if (stacks <= 0) return;
            // Timed stacks are cleared and any left over are removed, so all of them can be
            // re-added with one duration.
            body.ClearTimedBuffs(V1Gasoline.soaked);
            while (body.HasBuff(V1Gasoline.soaked))
                body.RemoveBuff(V1Gasoline.soaked);
            // Held a little past the slowest tick, so the last tick always has a stack to read.
            float each = V1Gasoline.BurnPerGlob * stacks + 2f;
            for (int i = 0; i < stacks; i++) body.AddTimedBuff(V1Gasoline.soaked, each);
        }

        /// <summary>Takes one soaked stack off each tick, and goes once none are left.</summary>
        private void FixedUpdate()
        {
            if (!NetworkServer.active) return;

            if (!body || !body.HasBuff(V1Gasoline.soaked))
            {
                Destroy(this);
                return;
            }

            timer += Time.fixedDeltaTime;
            // One tick every 0.2 seconds. Subtracting keeps the remainder for the next tick.
            if (timer < 0.2f) return;
            timer -= 0.2f;

            body.RemoveOldestTimedBuff(V1Gasoline.soaked.buffIndex);
            if (!body.HasBuff(V1Gasoline.soaked))
            {
                Destroy(this);
                return;
            }
        }

        public void Refuel()
        {
            if (!body) return;
            // What's still soaked is what counts.
            Hold();
            // Time already spent toward the next tick is taken off. Four stacks with the timer at
            // 0.1 give 0.75.
            float duration = V1Gasoline.BurnPerGlob * body.GetBuffCount(V1Gasoline.soaked) - timer + 0.05f;
            DotController dots = DotController.FindDotController(gameObject);
            bool found = false;
            if (dots)
            {
                var stacks = dotStackList?.GetValue(dots) as System.Collections.IList;
                if (stacks != null)
                    foreach (object stack in stacks)
                    {
                        if (stack == null) continue;
                        // Resolved against the stack's own runtime type rather than compiled
                        // references - see the comment on these fields above for why.
                        if (stackIndex == null)
                        {
                            System.Type type = stack.GetType();
                            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
                            stackIndex = type.GetField("dotIndex", flags);
                            stackAttacker = type.GetField("attackerObject", flags);
                            stackTimer = type.GetField("timer", flags);
                            stackTotal = type.GetField("totalDuration", flags);
                        }
                        // Without these fields nothing counts as found, and a fresh burn is lit.
                        if (stackIndex == null || stackTimer == null) break;
                        if ((DotController.DotIndex)stackIndex.GetValue(stack) != DotController.DotIndex.Burn) continue;
                        // Only burns from this attacker are touched.
                        if (stackAttacker != null && attacker && ((GameObject)stackAttacker.GetValue(stack)) != attacker) continue;
                        // Burns are only lengthened, never shortened.
                        if ((float)stackTimer.GetValue(stack) < duration)
                            stackTimer.SetValue(stack, duration);
                        if (stackTotal != null && stackTotal.FieldType == typeof(float) && (float)stackTotal.GetValue(stack) < duration)
                            stackTotal.SetValue(stack, duration);
                        found = true;
                    }
            }
            // No burn from this attacker left to extend, so light a fresh one.
            if (!found && attacker)
                DotController.InflictDot(gameObject, attacker, DotController.DotIndex.Burn, duration, V1Gasoline.SoakDuration);
        }
    }
}
