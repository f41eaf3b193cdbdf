using System.Collections;
using System.Collections.Generic;
using ROUK.Common;
using ROUK.Movement;
using ROUK.Style;
using ROUK.Visuals;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Projectiles
{
    /// <summary>
    /// Nails stuck in an enemy make it a conductor. When something electric of the player's hurts
    /// it, the nails discharge after a beat as arcs at the enemies around it. Zaps are electric too,
    /// so they can set off the next nailed enemy in turn.
    /// </summary>
    internal static class V1Conductor
    {
        /// <summary>
        /// Marks the zaps' own damage, so a zap that lands on another nailed enemy sets that one
        /// off in turn.
        /// </summary>
        public static DamageAPI.ModdedDamageType Electric;

        /// <summary>How far an arc carries. It needs a clear line through the level.</summary>
        private static float Range => 30f * V1Motor.Scale;

        public static void Init()
        {
            Electric = DamageAPI.ReserveDamageType();

            // The original handler runs first, and discharges are only started on the server.
            On.RoR2.GlobalEventManager.OnHitEnemy += (orig, self, info, victim) =>
            {
                orig(self, info, victim);
                if (NetworkServer.active && info != null && victim) OnHit(info, victim);
            };

            // Clears every table when a stage starts, since no enemy from the previous stage
            // carries over.
            Stage.onServerStageBegin += _ =>
            {
                nails.Clear();
                nailObjects.Clear();
                lastZapped.Clear();
                beingZapped.Clear();
                relayCooldown.Clear();
            };
        }

        /// <summary>
        /// Nails stuck in each enemy since its last discharge. This count is not capped at ten the
        /// way the spike objects are, so twelve nails leave a count of 12 but only ten spikes.
        /// </summary>
        private static readonly Dictionary<HealthComponent, int> nails =
            new Dictionary<HealthComponent, int>();

        /// <summary>The spike objects stuck in each enemy, at most ten apiece.</summary>
        private static readonly Dictionary<HealthComponent, List<GameObject>> nailObjects =
            new Dictionary<HealthComponent, List<GameObject>>();

        /// <summary>When each enemy was last zapped, so zaps coming again within a few seconds hit for less.</summary>
        private static readonly Dictionary<HealthComponent, float> lastZapped =
            new Dictionary<HealthComponent, float>();

        /// <summary>Enemies mid-zap, so the zap's own damage can't trigger another zap.</summary>
        private static readonly HashSet<HealthComponent> beingZapped = new HashSet<HealthComponent>();

        /// <summary>When each magnet, coin or rocket may pass an arc on again.</summary>
        private static readonly Dictionary<Object, float> relayCooldown = new Dictionary<Object, float>();

        public static void NailStuck(HealthComponent hc, GameObject nail)
        {
            if (!hc) return;
            nails.TryGetValue(hc, out int count);
            nails[hc] = count + 1;
            if (!nailObjects.TryGetValue(hc, out List<GameObject> spikes))
                nailObjects[hc] = spikes = new List<GameObject>();
            // Destroyed spikes are dropped first, so they don't count toward the cap of ten.
            spikes.RemoveAll(x => !x);
            spikes.Add(nail);
            // The oldest spikes go first. Their nails still count toward the discharge.
            while (spikes.Count > 10)
            {
                Object.Destroy(spikes[0]);
                spikes.RemoveAt(0);
            }
            // Pruning runs only once more than 64 enemies are tracked. It leaves relayCooldown and
            // beingZapped alone.
            if (nails.Count > 64) Prune();
        }

        /// <summary>Every enemy with nails in it.</summary>
        public static List<HealthComponent> Nailed() => new List<HealthComponent>(nails.Keys);

        /// <summary>How many spikes are in an enemy right now.</summary>
        public static int NailCount(HealthComponent hc)
        {
            return hc && nails.TryGetValue(hc, out int count) ? count : 0;
        }

        /// <summary>How many spike objects are still in them.</summary>
        internal static int NailObjects(HealthComponent hc)
        {
            return hc && nailObjects.TryGetValue(hc, out List<GameObject> spikes) ? spikes.FindAll(x => x).Count : 0;
        }

        /// <summary>Drops entries for enemies that have gone, so the table doesn't grow for the whole run.</summary>
        private static void Prune()
        {
            // The keys are copied so entries can be removed while the loop runs.
            foreach (HealthComponent hc in new List<HealthComponent>(nails.Keys))
            {
                if (hc && hc.alive) continue;
                nails.Remove(hc);
                nailObjects.Remove(hc);
                lastZapped.Remove(hc);
            }
        }

        /// <summary>
        /// Electric damage from the player is what sets the nails off: shocks, and this plugin's own
        /// zaps.
        /// </summary>
        private static bool IsElectric(DamageInfo info)
        {
            // Only hits from an attacker with a V1Motor count. Either the Shock5s flag or the
            // Electric modded type is enough.
            return info.attacker
                && info.attacker.GetComponent<V1Motor>()
                && ((info.damageType.damageType & DamageType.Shock5s) != 0
                    || DamageAPI.HasModdedDamageType(info, Electric));
        }

        private static void OnHit(DamageInfo info, GameObject victim)
        {
            if (!IsElectric(info)) return;

            HealthComponent hc = victim.GetComponent<HealthComponent>();
            // An enemy already waiting to discharge can't queue a second discharge.
            if (!hc || beingZapped.Contains(hc)) return;
            nails.TryGetValue(hc, out int nailed);
            // A magnet counts on its own even with no spikes - without this they only matter when
            // something else happens to be nailed to the same enemy.
            int magnets = MagnetsIn(hc);
            if (nailed <= 0 && magnets <= 0) return;

            // Added before the delay and removed only at the end of Aftershock, so during that
            // half second every electric hit on this enemy is ignored.
            beingZapped.Add(hc);
            Vector3 at = hc.body ? hc.body.corePosition : victim.transform.position;
            V1Sound.Runner.instance.StartCoroutine(Aftershock(hc, at, info.attacker));
        }

        /// <summary>Sets off an enemy's nails from elsewhere, resolved on the server.</summary>
        public static void Conduct(HealthComponent hc, UnityEngine.Vector3 at, GameObject attacker)
        {
            if (!NetworkServer.active || !hc || !attacker || beingZapped.Contains(hc)) return;
            nails.TryGetValue(hc, out int nailed);
            if (nailed <= 0 && MagnetsIn(hc) <= 0) return;
            beingZapped.Add(hc);
            V1Sound.Runner.instance.StartCoroutine(Aftershock(hc, at, attacker));
        }

        /// <summary>Magnets hold their own table of who they're stuck to.</summary>
        private static int MagnetsIn(HealthComponent hc)
        {
            int n = 0;
            foreach (V1Magnet magnet in V1Magnet.instances)
            {
                if (magnet && magnet.onEnemy == hc) n++;
            }
            return n;
        }

        /// <summary>
        /// Held back half a second rather than the instant the metal hits, so the arcs come out of
        /// the enemy after a beat instead of in the same frame.
        /// </summary>
        private static IEnumerator Aftershock(HealthComponent hc, UnityEngine.Vector3 at, GameObject attacker)
        {
            yield return new WaitForSeconds(0.5f);

            // Where the enemy is now, not where it was when this started.
            if (hc && hc.body) at = hc.body.corePosition;

            // With 45 nails sparks start at 3, and from 90 nails on at 6. Division is in floats,
            // so 7 nails still give about 0.47. Two magnets on top of 30 nails give 4.
            nails.TryGetValue(hc, out int nailed);
            // A point per fifteen nails, capped, plus one per magnet stuck to this enemy.
            float sparks = Mathf.Min(6f, nailed / 15f);
            // Loops over a copy, so the loop is unaffected if the instance list changes while it
            // runs.
            foreach (V1Magnet magnet in V1Magnet.instances.ToArray())
            {
                if (!magnet || magnet.onEnemy != hc) continue;
                sparks += 1f;
                magnet.Damage(1f);
            }
            debugAftershock?.Invoke(nailed, NailObjects(hc));
            // The count is cleared here, so the next discharge needs fresh nails or a magnet.
            nails.Remove(hc);
            if (nailObjects.TryGetValue(hc, out List<GameObject> spikes))
            {
                // Every spike sparks where it's stuck, then goes.
                foreach (GameObject nail in spikes)
                {
                    if (!nail) continue;
                    Sparks(nail.transform.position, nail.transform.rotation, 1f);
                    Object.Destroy(nail);
                }
                nailObjects.Remove(hc);
            }
            // The source enemy starts out as already hit, so no arc goes back into it.
            List<Object> done = new List<Object> { hc };
            Zap(at, sparks, done, attacker);

            V1StyleServer.Conducted(attacker, sparks);

            // The enemy that held the nails takes the discharge itself, not as electric damage, so it
            // can't set its own nails off again.
            if (hc && hc.alive && sparks > 0) Damage(hc, attacker, sparks, electric: false);

            // From here on, electric hits can set this enemy off again.
            beingZapped.Remove(hc);
        }

        /// <summary>
        /// Arcs from a point to every enemy in reach, and on through magnets, coins and rockets in
        /// reach, each of which passes a weaker arc on a moment later.
        /// </summary>
        public static void Zap(Vector3 position, float damage, List<Object> alreadyHit, GameObject attacker)
        {
            if (!NetworkServer.active || !attacker) return;

            TeamComponent teamComponent = attacker.GetComponent<TeamComponent>();
            TeamIndex team = teamComponent != null ? teamComponent.teamIndex : TeamIndex.Player;
            float range = Range;

            List<TeamComponent> members = new List<TeamComponent>();
            // Gathers every team index below six except the attacker's own.
            for (TeamIndex other = TeamIndex.Neutral; (int)other < 6; other++)
            {
                if (other != team) members.AddRange(TeamComponent.GetTeamMembers(other));
            }
            foreach (TeamComponent member in members)
                ZapMember(member, position, damage, alreadyHit, attacker, team, range);

            // Relays pass on at least 0.5 however weak the arc that reached them.
            float relayed = Mathf.Max(0.5f, damage);
            foreach (V1Magnet magnet in V1Magnet.instances.ToArray())
            {
                if (!magnet || !Reaches(position, magnet.transform.position, range) || alreadyHit.Contains(magnet)) continue;
                // Not back into the enemy it's stuck to if that one's already had its arc.
                if (magnet.onEnemy && alreadyHit.Contains(magnet.onEnemy)) continue;
                Relay(magnet, position, magnet.transform.position, relayed, alreadyHit, attacker, () =>
                {
                    if (magnet) magnet.Damage(1f);
                });
            }
            foreach (V1Coin coin in V1Coin.instances.ToArray())
            {
                if (!coin || !Reaches(position, coin.transform.position, range) || alreadyHit.Contains(coin)) continue;
                Relay(coin, position, coin.transform.position, relayed, alreadyHit, attacker, null);
            }
            foreach (V1Rocket rocket in V1Rocket.instances.ToArray())
            {
                if (!rocket || !Reaches(position, rocket.transform.position, range) || alreadyHit.Contains(rocket)) continue;
                Relay(rocket, position, rocket.transform.position, relayed, alreadyHit, attacker, null);
            }
        }

        private static void ZapMember(TeamComponent member, Vector3 position, float damage, List<Object> alreadyHit,
            GameObject attacker, TeamIndex team, float range)
        {
            if (!member || member.teamIndex == team) return;
            CharacterBody body = member.body;
            if (!body || !body.healthComponent || !body.healthComponent.alive) return;
            // Only what's on the ground takes the arc.
            if (body.isFlying) return;
            HealthComponent hc = body.healthComponent;
            if (alreadyHit.Contains(hc)) return;
            Vector3 target = body.corePosition;
            if (!Reaches(position, target, range)) return;

            // Within five seconds of the last zap, the floor drops from 2 to 0.5. Damage above the
            // floor passes through, so 1 gives 2 on a fresh enemy and 0.5 on a recent one. Every
            // zap renews the timestamp.
            bool recent = lastZapped.TryGetValue(hc, out float last) && Time.time - last < 5f;
            lastZapped[hc] = Time.time;
            Line(position, target);
            Damage(hc, attacker, Mathf.Max(recent ? 0.5f : 2f, damage), electric: true);
        }

        /// <summary>In range, with no level geometry in between.</summary>
        private static bool Reaches(Vector3 from, Vector3 to, float range)
        {
            // Squared distances, so no square root is needed. A target exactly at range is out.
            if ((to - from).sqrMagnitude >= range * range) return false;
            // Only world geometry blocks an arc, and triggers are ignored, so other bodies don't
            // shield.
            return !Physics.Linecast(from, to, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }

        private static void Relay(Object relayObject, Vector3 from, Vector3 at, float damage, List<Object> alreadyHit,
            GameObject attacker, System.Action onZapped)
        {
            // A relay passes an arc at most once every 1.25 seconds, whichever chain reaches it.
            if (relayCooldown.TryGetValue(relayObject, out float until) && Time.time < until) return;
            relayCooldown[relayObject] = Time.time + 1.25f;
            // alreadyHit is shared by every branch of the chain, delayed ones included. Each relay
            // joins it, so a chain can't visit the same relay twice and has to end.
            alreadyHit.Add(relayObject);
            Arc(from, at);
            V1Sound.Runner.instance.StartCoroutine(RelayLater(relayObject, at, damage, alreadyHit, attacker, onZapped));
        }

        private static IEnumerator RelayLater(Object relayObject, Vector3 at, float damage, List<Object> alreadyHit,
            GameObject attacker, System.Action onZapped)
        {
            yield return new WaitForSeconds(0.25f);
            // From wherever it has moved to in the meantime.
            Component component = relayObject as Component;
            if (component) at = component.transform.position;
            // Damage halves each hop. Starting from 4, the zaps go 2, 1, 0.25, because each relay
            // passes on at least 0.5 and that is halved again.
            Zap(at, damage / 2f, alreadyHit, attacker);
            // Runs after the relay's own zap. Magnets take a point of damage for passing the arc.
            onZapped?.Invoke();
        }

        private static void Damage(HealthComponent hc, GameObject attacker, float ukDamage, bool electric)
        {
            CharacterBody attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            if (!attackerBody || !hc || !hc.alive) return;

            // With attacker damage 12, an arc of 2 and a scale of 1, this comes to 12 × 2 × 3 =
            // 72.
            DamageInfo info = new DamageInfo
            {
                attacker = attacker,
                inflictor = attacker,
                damage = attackerBody.damage * ukDamage * 3f * V1Config.DamageScale.Value,
                crit = attackerBody.RollCrit(),
                position = hc.body ? hc.body.corePosition : hc.transform.position,
                procCoefficient = 0.5f,
                damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Secondary),
                damageColorIndex = DamageColorIndex.Default,
            };
            if (electric) DamageAPI.AddModdedDamageType(info, Electric);

            hc.TakeDamage(info);
            // Calling OnHitEnemy runs the hook in Init, which is how an electric zap sets off the
            // nails in the enemy it hits.
            GlobalEventManager.instance.OnHitEnemy(info, hc.gameObject);
            GlobalEventManager.instance.OnHitAll(info, hc.gameObject);
        }

        private static void Line(Vector3 from, Vector3 to)
        {
            Arc(from, to);
            Sparks(to, Quaternion.identity, 1f);
        }

        /// <summary>Draws a lightning line between two points, on every client.</summary>
        internal static void Arc(UnityEngine.Vector3 from, UnityEngine.Vector3 to)
        {
            // Zero-length lines are skipped.
            if (!UkEffects.electricLine || (to - from).sqrMagnitude <= 0.0001f) return;
            EffectManager.SpawnEffect(UkEffects.electricLine, new EffectData { start = from, origin = to }, true);
        }

        /// <summary>Everywhere a zap has landed, so verification can check the effect got used at all.</summary>
        internal static System.Action<UnityEngine.Vector3, UnityEngine.Quaternion> debugSparks;

        /// <summary>
        /// How many nails an enemy held when it discharged, and how many of those spike objects were
        /// still there.
        /// </summary>
        internal static System.Action<int, int> debugAftershock;

        internal static void Sparks(UnityEngine.Vector3 at, UnityEngine.Quaternion rotation, float scale)
        {
            // Invoked before the effect check, so it still reports when the spark effect is
            // missing.
            debugSparks?.Invoke(at, rotation);
            if (!UkEffects.zapSparks) return;
            EffectManager.SpawnEffect(UkEffects.zapSparks,
                new EffectData { origin = at, rotation = rotation, scale = scale }, true);
        }
    }
}
