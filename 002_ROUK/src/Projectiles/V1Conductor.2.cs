/*
 * Tracks the nails and magnets stuck in bodies and, on the server, turns an electric hit from a V1
 * attacker on such a body into a delayed discharge. The OnHitEnemy hook, or Conduct, marks the
 * body in beingZapped and starts Aftershock. Aftershock sums the charge from nails and magnets,
 * bursts the nails, then calls Zap. Zap damages in-range grounded enemies and hands the charge to
 * nearby magnets, coins and rockets through Relay, which re-enters Zap a quarter second later at
 * half. One alreadyHit list is shared by the whole chain, and every table here is emptied when a
 * server stage begins.
 */
using System.Collections;
using System.Collections.Generic;
using R2API;
using ROUK.Common;
using ROUK.Style;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Projectiles
{
    /// <summary>
    /// An electric hit from V1 on something holding nails or magnets sets
    /// off an aftershock half a second later: the nails burst, the magnets
    /// wear down, and the charge walks outward to hostile bodies within
    /// range and relays on through magnets, coins and rockets, at half
    /// each step.</summary>
    internal static class V1Conductor
    {
        /// <summary>
        /// Reserved in Init. Damage tags zaps on bystanders with it, and IsElectric treats it like
        /// Shock5s, so a zapped bystander holding nails or magnets starts its own aftershock.
        /// </summary>
        public static DamageAPI.ModdedDamageType Electric;
        /// <summary>
        /// Used both for the reach of a zap and for the reach of a relay; it scales with
        /// V1Motor.Scale, so 30 is the radius at a scale of 1.
        /// </summary>
        private static float Range => Movement.V1Motor.Scale * 30f;

        /// <summary>
        /// Nail count per body. It keeps growing past the ten nail objects kept in nailObjects, and
        /// only this count feeds the aftershock's charge. Entries go when the charge is released,
        /// on Prune, or at stage start.
        /// </summary>
        private static readonly Dictionary<HealthComponent, int> nails = new Dictionary<HealthComponent, int>();
        /// <summary>The nails themselves, so the charge can burst them
        /// when it's released.</summary>
        private static readonly Dictionary<HealthComponent, List<GameObject>> nailObjects = new Dictionary<HealthComponent, List<GameObject>>();
        /// <summary>
        /// Time.time at which ZapMember last hit each body. A hit within five seconds of the last
        /// one lowers that body's minimum zap from 2 to 0.5.
        /// </summary>
        private static readonly Dictionary<HealthComponent, float> lastZapped = new Dictionary<HealthComponent, float>();
        /// <summary>
        /// Bodies whose aftershock is pending. OnHit and Conduct skip them, so each body has at
        /// most one aftershock running, and Aftershock removes the body when it is done.
        /// </summary>
        private static readonly HashSet<HealthComponent> beingZapped = new HashSet<HealthComponent>();

        public static void Init()
        {
            // Must run before any hit arrives, since IsElectric and Damage both read Electric.
            Electric = DamageAPI.ReserveDamageType();

            On.RoR2.GlobalEventManager.OnHitEnemy += (orig, self, damageInfo, victim) =>
            {
                // The original handler runs first, so normal on-hit effects land before the check,
                // and the aftershock logic runs only on the server.
                orig(self, damageInfo, victim);
                if (NetworkServer.active && damageInfo != null && victim)
                {
                    OnHit(damageInfo, victim);
                }
            };
            // Health components from the previous stage are gone, so every table is reset here
            // rather than left to Prune.
            Stage.onServerStageBegin += _ =>
            {
                nails.Clear();
                nailObjects.Clear();
                lastZapped.Clear();
                beingZapped.Clear();
                relayCooldown.Clear();
            };
        }

        /// <summary>A nail went home.</summary>
        public static void NailStuck(HealthComponent hc, GameObject nail)
        {
            if (!hc)
            {
                return;
            }
            // A missing key yields 0, so the first nail stores 1.
            nails.TryGetValue(hc, out int count);
            nails[hc] = count + 1;

            if (!nailObjects.TryGetValue(hc, out List<GameObject> list))
            {
                nailObjects[hc] = list = new List<GameObject>();
            }
            // Drops nails that were already destroyed, so the cap below counts only live ones.
            list.RemoveAll(x => !x);
            list.Add(nail);
            // At most ten nail objects stay on a body, and the oldest go first: an eleventh nail
            // destroys the one at index 0. The count in nails is not lowered.
            while (list.Count > 10)
            {
                Object.Destroy(list[0]);
                list.RemoveAt(0);
            }

            // Pruning runs only once more than 64 bodies are tracked, which keeps the cost off
            // ordinary sticks.
            if (nails.Count > 64)
            {
                Prune();
            }
        }

        /// <summary>Everything currently holding a nail.</summary>
        public static List<HealthComponent> Nailed()
        {
            // Returns a copy, so callers can loop over it while nails changes.
            return new List<HealthComponent>(nails.Keys);
        }

        public static int NailCount(HealthComponent hc)
        {
            return hc && nails.TryGetValue(hc, out int count) ? count : 0;
        }

        private static void Prune()
        {
            foreach (HealthComponent hc in new List<HealthComponent>(nails.Keys))
            {
                // Unity's destroyed-object check makes !hc true for a destroyed component, so both
                // dead and destroyed bodies are dropped. beingZapped and relayCooldown are not
                // touched here.
                if (!hc || !hc.alive)
                {
                    nails.Remove(hc);
                    nailObjects.Remove(hc);
                    lastZapped.Remove(hc);
                }
            }
        }

        // --------------------------------------------------------------
        // The trigger
        // --------------------------------------------------------------

        private static bool IsElectric(DamageInfo info)
        {
            // A hit counts only if its attacker carries a V1Motor, and then only if it has the
            // Shock5s flag or the Electric modded type.
            return info.attacker
                   && info.attacker.GetComponent<Movement.V1Motor>()
                   && ((info.damageType.damageType & DamageType.Shock5s) != 0
                       || DamageAPI.HasModdedDamageType(info, Electric));
        }

        private static void OnHit(DamageInfo info, GameObject victim)
        {
            if (!IsElectric(info))
            {
                return;
            }
            HealthComponent hc = victim.GetComponent<HealthComponent>();
            // A body already waiting on its aftershock is ignored, which also stops the
            // aftershock's own hits from arming it again.
            if (!hc || beingZapped.Contains(hc))
            {
                return;
            }
            nails.TryGetValue(hc, out int count);
            int magnets = MagnetsIn(hc);
            // With neither nails nor magnets there is nothing to conduct through.
            if (count <= 0 && magnets <= 0)
            {
                return;
            }
            beingZapped.Add(hc);
            // This is only a fallback position, because Aftershock reads corePosition again after
            // its delay.
            Vector3 at = hc.body ? hc.body.corePosition : victim.transform.position;
            // The V1Sound.Runner instance hosts the coroutine, because this class is static and
            // has no MonoBehaviour of its own.
            V1Sound.Runner.instance.StartCoroutine(Aftershock(hc, at, info.attacker));
        }

        /// <summary>Sets the target off from somewhere other than an
        /// electric hit.</summary>
        public static void Conduct(HealthComponent hc, Vector3 at, GameObject attacker)
        {
            // Makes the same checks as OnHit without the electric test. The server check is
            // repeated here because callers need not come through the server-only hook.
            if (!NetworkServer.active || !hc || !attacker
                || beingZapped.Contains(hc))
            {
                return;
            }
            nails.TryGetValue(hc, out int count);
            if (count <= 0 && MagnetsIn(hc) <= 0)
            {
                return;
            }
            beingZapped.Add(hc);
            V1Sound.Runner.instance.StartCoroutine(Aftershock(hc, at, attacker));
        }

        /// <summary>
        /// Scans every V1Magnet instance and counts those whose onEnemy is this body.
        /// </summary>
        private static int MagnetsIn(HealthComponent hc)
        {
            int count = 0;
            foreach (Projectiles.V1Magnet magnet in Projectiles.V1Magnet.instances)
            {
                if (magnet && magnet.onEnemy == hc)
                {
                    count++;
                }
            }
            return count;
        }

        private static IEnumerator Aftershock(HealthComponent hc, Vector3 at, GameObject attacker)
        {
            // a beat for the hit to land, then the shock
            yield return new WaitForSeconds(0.5f);
            // The body may have moved or died during the wait; a destroyed hc keeps the earlier
            // position.
            if (hc && hc.body)
            {
                at = hc.body.corePosition;
            }
            nails.TryGetValue(hc, out int count);
            // Nails give one unit per 15, capped at 6. For example, 30 nails give 2, 90 or more
            // give 6, and 7 give about 0.47.
            float damage = Mathf.Min(6f, count / 15f);

            // every magnet stuck in it adds to the charge and wears down
            foreach (Projectiles.V1Magnet magnet in Projectiles.V1Magnet.instances.ToArray())
            {
                if (magnet && magnet.onEnemy == hc)
                {
                    // Each magnet on the body adds a flat unit, so 30 nails and two magnets give 2
                    // + 2 = 4.
                    damage += 1f;
                    magnet.Damage(1f);
                }
            }

            // the nails burn away as the charge is released
            nails.Remove(hc);
            // Every live nail gets a small impact effect before it is destroyed, and the body's
            // list entry is removed afterwards.
            if (nailObjects.TryGetValue(hc, out List<GameObject> spent))
            {
                foreach (GameObject nail in spent)
                {
                    if (nail)
                    {
                        if (V1Assets.lightningImpact)
                        {
                            EffectManager.SpawnEffect(V1Assets.lightningImpact, new EffectData
                            {
                                origin = nail.transform.position,
                                scale = 0.5f
                            }, true);
                        }
                        Object.Destroy(nail);
                    }
                }
                nailObjects.Remove(hc);
            }

            // The source body starts the shared list, so Zap skips both it and the magnets sitting
            // on it. The same list object is handed to every relay in the chain.
            List<Object> alreadyHit = new List<Object>{ hc };
            Zap(at, damage, alreadyHit, attacker);
            V1StyleServer.Conducted(attacker, damage);

            // and the target itself takes the charge, if it's still standing
            if (hc && hc.alive && damage > 0f)
            {
                // Uses electric false, so this hit carries no Electric tag. The body is also still
                // in beingZapped until the next line.
                Damage(hc, attacker, damage, false);
            }
            // Removal comes last, so nothing can set the body off again while its own charge is
            // landing.
            beingZapped.Remove(hc);
        }

        // --------------------------------------------------------------
        // One step of the chain
        // --------------------------------------------------------------

        /// <summary>Reaches out to everything within range of where this
        /// happened: bodies on the other teams, with line of sight; and
        /// the projectiles, which relay the energy on a beat later at
        /// half.</summary>
        public static void Zap(Vector3 position, float damage, List<Object> alreadyHit, GameObject attacker)
        {
            if (!NetworkServer.active || !attacker)
            {
                return;
            }
            // The attacker's team decides who counts as hostile; an attacker without a
            // TeamComponent counts as Player.
            TeamIndex team = attacker.GetComponent<TeamComponent>()?.teamIndex ?? TeamIndex.Player;
            float range = Range;

            List<TeamComponent> members = new List<TeamComponent>();
            // Collects the members of every team except the attacker's into one list before any
            // damage is dealt, so the loop below runs over that list.
            for (TeamIndex index = TeamIndex.Neutral; index <= TeamIndex.Count; index++)
            {
                if (index != team)
                {
                    members.AddRange(TeamComponent.GetTeamMembers(index));
                }
            }
            foreach (TeamComponent member in members)
            {
                // ZapMember never adds bodies to alreadyHit, so a later relay step in the same
                // chain can hit the same body again, at the lowered minimum if it falls within
                // five seconds.
                ZapMember(member, position, damage, alreadyHit, attacker, team, range);
            }

            // the projectiles pass on at least a little; a magnet whose
            // target was already hit is skipped, and one that relays
            // wears down
            float passed = Mathf.Max(0.5f, damage);
            foreach (Projectiles.V1Magnet magnet in Projectiles.V1Magnet.instances.ToArray())
            {
                // A magnet is skipped if it already relayed in this chain, or if it sits on a body
                // in alreadyHit, such as the source body whose aftershock already counted and wore
                // it down.
                if (magnet && Reaches(position, magnet.transform.position, range) && !alreadyHit.Contains(magnet)
                    && (!magnet.onEnemy || !alreadyHit.Contains(magnet.onEnemy)))
                {
                    // The magnet wears down only after it relays, through the callback that
                    // RelayLater invokes.
                    Relay(magnet, magnet.transform.position, passed, alreadyHit, attacker,
                          () => { if (magnet) { magnet.Damage(1f); } });
                }
            }
            // Coins and rockets relay the same way as magnets but do not wear down.
            foreach (Projectiles.V1Coin coin in Projectiles.V1Coin.instances.ToArray())
            {
                if (coin && Reaches(position, coin.transform.position, range) && !alreadyHit.Contains(coin))
                {
                    Relay(coin, coin.transform.position, passed, alreadyHit, attacker, null);
                }
            }
            foreach (Projectiles.V1Rocket rocket in Projectiles.V1Rocket.instances.ToArray())
            {
                if (rocket && Reaches(position, rocket.transform.position, range) && !alreadyHit.Contains(rocket))
                {
                    Relay(rocket, rocket.transform.position, passed, alreadyHit, attacker, null);
                }
            }
        }

        private static void ZapMember(TeamComponent member, Vector3 position, float damage,
                                      List<Object> alreadyHit, GameObject attacker, TeamIndex team, float range)
        {
            if (!member || member.teamIndex == team)
            {
                return;
            }
            CharacterBody body = member.body;
            if (!body || !body.healthComponent || !body.healthComponent.alive)
            {
                return;
            }
            // nothing is conducted through flyers
            if (body.isFlying)
            {
                return;
            }
            HealthComponent hc = body.healthComponent;
            // The source body, and anything else placed in alreadyHit, is never zapped by the
            // chain.
            if (alreadyHit.Contains(hc))
            {
                return;
            }
            Vector3 at = body.corePosition;
            if (!Reaches(position, at, range))
            {
                return;
            }
            // The check reads the previous time before it is overwritten, so it compares against
            // the prior zap.
            bool recently = lastZapped.TryGetValue(hc, out float then) && Time.time - then < 5f;
            lastZapped[hc] = Time.time;

            Line(position, at);
            // Floors the charge at 2, or at 0.5 if this body was zapped less than five seconds
            // ago. A 0.4 charge deals 2 the first time and 0.5 on a repeat, while a charge of 3
            // deals 3 either way. The Electric tag lets a nailed bystander start its own
            // aftershock.
            Damage(hc, attacker, Mathf.Max(recently ? 0.5f : 2f, damage), true);
        }

        private static bool Reaches(Vector3 from, Vector3 to, float range)
        {
            // Comparing squared distances avoids a square root. A point exactly at range counts as
            // out of reach.
            if ((to - from).sqrMagnitude >= range * range)
            {
                return false;
            }
            // Only world geometry blocks the zap; entities and triggers in between do not.
            return !Physics.Linecast(from, to, (int)LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>Each object caught in the charge relays it at most
        /// once every 1.25 seconds.</summary>
        private static readonly Dictionary<Object, float> relayCooldown = new Dictionary<Object, float>();

        private static void Relay(Object relayObject, Vector3 at, float damage,
                                  List<Object> alreadyHit, GameObject attacker, System.Action onZapped)
        {
            // The dictionary stores an expiry time, not the time of the last relay, and relays are
            // refused until that time passes.
            if (relayCooldown.TryGetValue(relayObject, out float last) && Time.time < last)
            {
                return;
            }
            relayCooldown[relayObject] = Time.time + 1.25f;

            // counted before anything else's turn, so what the relay
            // hits back this way can't reach this object again
            alreadyHit.Add(relayObject);
            // Here from equals to, so Line spawns only the impact flash at the relay object and no
            // tracer.
            Line(at, at);
            // The coroutine keeps a reference to the shared alreadyHit list, so a step that runs
            // later still sees everything added before it runs.
            V1Sound.Runner.instance.StartCoroutine(RelayLater(relayObject, at, damage, alreadyHit, attacker, onZapped));
        }

        private static IEnumerator RelayLater(Object relayObject, Vector3 at, float damage,
                                              List<Object> alreadyHit, GameObject attacker, System.Action onZapped)
        {
            // Each hop waits a quarter second before it zaps.
            yield return new WaitForSeconds(0.25f);
            // something that's moved since the charge reached it relays
            // from where it is now
            if (relayObject is Component component && component)
            {
                at = component.transform.position;
            }
            // The halving happens here, so each hop carries half of what Zap passed on. Zap then
            // applies its own 0.5 floor to anything it relays next.
            Zap(at, damage / 2f, alreadyHit, attacker);
            onZapped?.Invoke();
        }

        private static void Damage(HealthComponent hc, GameObject attacker, float ukDamage, bool electric)
        {
            CharacterBody body = attacker
                                     ? attacker.GetComponent<CharacterBody>()
                                     : null;
            // Without a living attacker body there is no damage stat to scale from, so nothing is
            // dealt.
            if (!body || !hc || !hc.alive)
            {
                return;
            }
            // ukDamage is counted in units worth 3 times the attacker's damage stat, then
            // multiplied by the config scale. For example, a damage stat of 12, 2 units and a
            // scale of 1 deal 72.
            DamageInfo info = new DamageInfo
            {
                attacker = attacker,
                inflictor = attacker,
                damage = body.damage * ukDamage * 3f * V1Config.DamageScale.Value,
                crit = body.RollCrit(),
                position = hc.body ? hc.body.corePosition : hc.transform.position,
                procCoefficient = 0.5f,
                damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic,
                                                 DamageSource.Secondary),
                damageColorIndex = DamageColorIndex.Default,
            };
            if (electric)
            {
                DamageAPI.AddModdedDamageType(info, Electric);
            }
            // On-hit events are raised by hand after TakeDamage. OnHitEnemy also passes through
            // this class's hook, which is how electric zaps start further aftershocks.
            hc.TakeDamage(info);
            GlobalEventManager.instance.OnHitEnemy(info, hc.gameObject);
            GlobalEventManager.instance.OnHitAll(info, hc.gameObject);
        }

        private static void Line(Vector3 from, Vector3 to)
        {
            // A zero-length line gets no tracer, but the impact flash at the end point still
            // spawns whenever the asset exists.
            if (V1Assets.tracerRail && from != to)
            {
                EffectManager.SpawnEffect(V1Assets.tracerRail, new EffectData
                {
                    origin = to,
                    start = from
                }, true);
            }
            if (V1Assets.lightningImpact)
            {
                EffectManager.SpawnEffect(V1Assets.lightningImpact, new EffectData
                {
                    origin = to,
                    scale = 1f
                }, true);
            }
        }
    }
}
