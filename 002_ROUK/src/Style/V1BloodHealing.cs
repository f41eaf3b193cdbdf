namespace ROUK.Style {
    using System.Collections.Generic;
    using RoR2;
    using UnityEngine;
    using UnityEngine.Networking;
    using ROUK.UkAssets;
    using ROUK.Weapons;
    using ROUK.Movement;

    //   V1. Blood Healing: hits on enemies leave splatters, and V1 heals when
    // he is close enough to one. The hammer heals the most, punches and most
    // other hits a little, shotguns and nails less.
    public class V1BloodHealing : MonoBehaviour {
        // Heal per hit, in percent of V1's max health, by what dealt it.
        public const float HammerHeal = 10f;
        /// <summary>
        /// For example, 1% of 300 max health is 3 health before the rank multiplier.
        /// </summary>
        public const float BodyHeal = 1f;
        public const float ShotgunHeal = 0.5f;
        public const float NailHeal = 0.25f;

        // How long a splatter waits for V1 to reach it.
        public const float SplatterSeconds = 0.25f;
        /// <summary>
        /// Health healed in the current drill run, held under 30% of max health.
        /// </summary>
        float drillHealed;
        private CharacterBody body;
        private Collider capsule;

        internal static System.Action<float, float> debugHeal;
        internal static System.Action<string> debugSplatter;

        // the reach of a splatter comes from the blood prefab's collider, or
        // 2.5 without it, scaled with V1
        public static float Radius {
            get {
                // -1 means the radius has not been looked up yet. The cached value is unscaled, so
                // a later change of V1Motor.Scale still applies.
                if (radiusUk >= 0f) {
                    return radiusUk * V1Motor.Scale;
                }
                GameObject prefab = UkAssetLoader.available ? UkAssetLoader.Load<GameObject>("Assets/Particles/Blood/BS Head.prefab") : null;
                SphereCollider collider = prefab ? prefab.GetComponent<SphereCollider>() : null;
                // lossyScale is floored at 0.01 so a zero-scaled prefab cannot give zero reach. A
                // radius of 0.5 at scale 4 gives 2. If the assets were unavailable at the first
                // read, 2.5 stays cached.
                radiusUk = collider
                    ? collider.radius * Mathf.Max(collider.transform.lossyScale.x, 0.01f)
                    : 2.5f;
                return radiusUk * V1Motor.Scale;
            }
        }

        private static float radiusUk = -1f;

        /// <summary>
        /// Starting at -10 makes the first drill hit always begin a new run.
        /// </summary>
        private float lastDrillHit = -10f;

        void Awake() {
            body = GetComponent<CharacterBody>();
            capsule = GetComponent<CapsuleCollider>();
        }

        // a plain weapon hit counts as the kind of weapon V1 is holding
        internal static string WeaponHitter(CharacterBody attacker, string hitter) {
            // Only the generic "weapon" hitter is remapped. Other hitters, and a null attacker,
            // pass through as given.
            if (hitter != "weapon" || !attacker) {
                return hitter;
            }
            // Weapon types not listed keep "weapon", which HealFor pays at BodyHeal.
            WeaponDef def = attacker.GetComponent<V1WeaponController>()?.visibleWeapon;
            if (def != null) {
                switch (def.type) {
                    case WeaponType.Shotgun: return "shotgun";
                    case WeaponType.Jackhammer: return "hammer";
                    case WeaponType.Nailgun:
                    case WeaponType.SawbladeLauncher: return "nail";
                }
            }
            return hitter;
        }

        // Hits without a hitter and fire heal nothing; anything not listed is
        // worth BodyHeal.
        private static float HealFor(CharacterBody attacker, string hitter, bool weak) {
            if (string.IsNullOrEmpty(hitter) || hitter == "fire") {
                return 0f;
            }
            switch (WeaponHitter(attacker, hitter)) {
                case "shotgun":
                case "shotgunzone":
                case "explosion":
                    return ShotgunHeal;
                case "nail":
                case "sawblade":
                    return NailHeal;
                case "hammer":
                    return HammerHeal;
                // the drill hits many times a second, so each hit is worth little
                case "drill":
                    return 0.12931035f;
            }
            return BodyHeal;
        }

        // healing grows with the style rank
        public float RankMultiplier {
            get {
                V1StyleStats stats = GetComponent<V1StyleStats>();
                // Fraction 0.5 heals 1.5 times as much; a fraction of 1 doubles it.
                return 1f + (stats ? stats.Fraction : 0f);
            }
        }

        public static void OnHit(CharacterBody attacker, DamageReport report, string hitter, bool weak) {
            // Server only, since the healing itself happens in the server's FixedUpdate.
            if (!NetworkServer.active || !attacker || report?.damageInfo == null) {
                return;
            }
            if (!V1BloodPassives.HasBloodHealing(attacker.gameObject)) {
                debugSplatter?.Invoke($"{hitter} (no blood healing)");
                return;
            }
            float heal = HealFor(attacker, hitter, weak);
            debugSplatter?.Invoke($"{hitter} heal {heal} at {report.damageInfo.position} victim {(report.victimBody ? report.victimBody.corePosition.ToString() : "-")} v1 {attacker.corePosition}");
            if (heal <= 0f) {
                return;
            }
            // Only bodies carrying this component collect splatters.
            V1BloodHealing area = attacker.GetComponent<V1BloodHealing>();
            if (!area) {
                return;
            }
            bool drill = hitter == "drill";
            if (drill) {
                // a run of drill hits heals at most 30% of V1's max health; a
                // pause of more than a second starts a new run
                if (Time.time - area.lastDrillHit > 1f) {
                    // The run is reset when the hit arrives, before its splatter is queued.
                    area.drillHealed = 0f;
                }
                area.lastDrillHit = Time.time;
            }
            Vector3 pos = report.damageInfo.position;
            // A zero position is taken as unset and replaced by the victim's centre.
            if (pos == Vector3.zero && report.victimBody) {
                pos = report.victimBody.corePosition;
            }
            // Drill splatters reach twice as far as others.
            area.splatters.Add(new Splatter {
                at = pos,
                heal = heal,
                until = Time.time + SplatterSeconds,
                radius = Radius * (drill ? 2f : 1f),
                drill = drill,
            });
        }

        //    The healing waits for a few frames instead of healing on the spot:
        // V1 comes to the splatter rather than the other way around, and only
        // once he has got there.
        private void FixedUpdate() {
            if (!NetworkServer.active || splatters.Count == 0) {
                return;
            }
            HealthComponent health = body ? body.healthComponent : null;
            // Pending splatters are dropped while V1 is dead or has no health, so none pays out
            // later.
            if (!health || !health.alive) {
                splatters.Clear();
                return;
            }
            float now = Time.time;
            // The loop runs backwards so RemoveAt does not skip the next entry.
            for (int i = splatters.Count - 1; i >= 0; i--) {
                Splatter splat = splatters[i];
                if (now > splat.until) {
                    splatters.RemoveAt(i);
                    continue;
                }
                // Distance is measured to the capsule's surface, not V1's centre. Without the
                // capsule it falls back to the core position.
                Vector3 nearest = capsule ? capsule.ClosestPoint(splat.at) : body.corePosition;
                if ((nearest - splat.at).sqrMagnitude > splat.radius * splat.radius) {
                    continue;
                }
                // With 1000 max health, a hammer's 10% and a rank multiplier of 1.5, this heals
                // 150.
                float amount = health.fullHealth * splat.heal / 100f * RankMultiplier;
                if (splat.drill) {
                    // a run of drill hits stops at 30% of max health
                    amount = Mathf.Min(amount, health.fullHealth * 0.3f - drillHealed);
                    drillHealed += Mathf.Max(amount, 0f);
                }
                if (amount > 0f) {
                    health.Heal(amount, default(ProcChainMask));
                }
                debugHeal?.Invoke(amount, splat.heal);
                // Each splatter heals at most once, then it is gone.
                splatters.RemoveAt(i);
            }
        }

        /// <summary>
        /// A value type, so the entries read from the list are copies.
        /// </summary>
        struct Splatter {
            public Vector3 at;
            public float heal;
            public float until;
            public float radius;
            public bool drill;
        }
        readonly List<Splatter> splatters = new List<Splatter>();
    }
}
