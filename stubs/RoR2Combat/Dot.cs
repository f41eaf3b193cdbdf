// Stand-in for the game's damage over time (RoR2.DotController, InflictDotInfo) and DotController's hook class: a
// victim's controller keeps its stacks in a private list and deals each stack's ticks until its time runs out.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public partial struct InflictDotInfo
    {
        public GameObject victimObject;
        public GameObject attackerObject;
        public DotController.DotIndex dotIndex;
        public float duration;
        public float damageMultiplier;
    }

    public partial class DotController : MonoBehaviour
    {
        public enum DotIndex { None = -1, Bleed, Burn, Helfire, PercentBurn, Poison, Blight, SuperBleed, StrongerBurn, Count }

        internal sealed partial class DotStack
        {
            public DotIndex dotIndex;
            public GameObject attackerObject;
            public float timer;
            public float totalDuration;
            public float damage;
            public float tickTimer;
        }

        static float Interval(DotIndex i) => i == DotIndex.Bleed || i == DotIndex.SuperBleed ? 0.25f : i == DotIndex.Poison || i == DotIndex.Blight ? 0.333f : 0.2f;
        static float Coefficient(DotIndex i) => i == DotIndex.SuperBleed ? 1f : i == DotIndex.StrongerBurn ? 0.3f : 0.2f;

        public GameObject victimObject;
        private List<DotStack> dotStackList = new List<DotStack>();

        public static DotController FindDotController(GameObject victimObject)
            => victimObject ? victimObject.GetComponent<DotController>() : null;

        public bool HasDotActive(DotIndex dotIndex)
        {
            foreach (var s in dotStackList) if (s.dotIndex == dotIndex) return true;
            return false;
        }

        public static void InflictDot(GameObject victimObject, GameObject attackerObject, DotIndex dotIndex, float duration = 8f, float damageMultiplier = 1f)
        {
            var info = new InflictDotInfo { victimObject = victimObject, attackerObject = attackerObject, dotIndex = dotIndex, duration = duration, damageMultiplier = damageMultiplier };
            InflictDot(ref info);
        }

        // Runs through On.RoR2.DotController.InflictDot_refInflictDotInfo's hooks, then adds a stack to the victim's controller.
        public static void InflictDot(ref InflictDotInfo inflictDotInfo)
        {
            var chain = On.HookChain.Build(On.RoR2.DotController._InflictDot_refInflictDotInfo,
                (On.RoR2.DotController.orig_InflictDot_refInflictDotInfo)InflictDotBody,
                (h, next) => (ref InflictDotInfo i) => h(next, ref i));
            chain(ref inflictDotInfo);
        }

        static void InflictDotBody(ref InflictDotInfo info)
        {
            if (!info.victimObject || info.dotIndex < 0 || info.dotIndex >= DotIndex.Count) return;
            var hc = info.victimObject.GetComponent<HealthComponent>();
            if (!hc || !hc.alive) return;
            // In this stub the controller is a component added to the victim itself and found
            // again with GetComponent, while the game spawns each DotController as its own
            // networked object and looks it up per victim.
            var dc = FindDotController(info.victimObject) ?? info.victimObject.AddComponent<DotController>();
            dc.victimObject = info.victimObject;
            var attackerBody = info.attackerObject ? info.attackerObject.GetComponent<CharacterBody>() : null;
            float perTick = (attackerBody ? attackerBody.damage : 0f) * Coefficient(info.dotIndex) * (info.damageMultiplier == 0f ? 1f : info.damageMultiplier);
            dc.dotStackList.Add(new DotStack { dotIndex = info.dotIndex, attackerObject = info.attackerObject, timer = info.duration, totalDuration = info.duration, damage = perTick });
        }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            var hc = victimObject ? victimObject.GetComponent<HealthComponent>() : GetComponent<HealthComponent>();
            for (int i = dotStackList.Count - 1; i >= 0; i--)
            {
                if (i >= dotStackList.Count) continue;
                var s = dotStackList[i];
                s.timer -= dt;
                s.tickTimer += dt;
                float interval = Interval(s.dotIndex);
                while (s.tickTimer >= interval && hc && hc.alive)
                {
                    s.tickTimer -= interval;
                    hc.TakeDamage(new DamageInfo
                    {
                        attacker = s.attackerObject, inflictor = s.attackerObject, damage = s.damage, crit = false,
                        position = hc.body ? hc.body.corePosition : hc.transform.position, procCoefficient = 0f,
                        damageType = DamageType.DoT, damageColorIndex = DamageColorIndex.Default, dotIndex = s.dotIndex,
                    });
                }
                if (s.timer <= 0f && i < dotStackList.Count) dotStackList.RemoveAt(i);
            }
        }
    }
}

namespace On.RoR2
{
    public static partial class DotController
    {
        public delegate void orig_InflictDot_refInflictDotInfo(ref global::RoR2.InflictDotInfo inflictDotInfo);
        public delegate void hook_InflictDot_refInflictDotInfo(orig_InflictDot_refInflictDotInfo orig, ref global::RoR2.InflictDotInfo inflictDotInfo);
        internal static readonly System.Collections.Generic.List<hook_InflictDot_refInflictDotInfo> _InflictDot_refInflictDotInfo = new System.Collections.Generic.List<hook_InflictDot_refInflictDotInfo>();
        public static event hook_InflictDot_refInflictDotInfo InflictDot_refInflictDotInfo { add => _InflictDot_refInflictDotInfo.Add(value); remove => _InflictDot_refInflictDotInfo.Remove(value); }
    }
}
