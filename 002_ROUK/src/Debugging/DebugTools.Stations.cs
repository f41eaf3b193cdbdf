/*
 * Small helper objects that the debug test stations fill while a scenario runs, and that log what
 * they saw. Handlers that take an `orig` delegate follow the On.* hook pattern: they record the
 * call and then pass it on, so the game still applies the damage, blast, bullet or suicide. The
 * Hold coroutines pin bodies in place once per fixed update for as long as their flag stays true,
 * so the caller must clear the flag to end them. The Fire and Run coroutines force a weapon state,
 * wait a set time, and then log what the hooks gathered. Some of them set static switches that
 * other code reads: `DebugTools.holdSecondary` and `V1StyleStats.debugRank`.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Projectile;
using ROUK.Arms;
using ROUK.Common;
using ROUK.Enemies;
using ROUK.Hook;
using ROUK.Movement;
using ROUK.Style;
using ROUK.Weapons;
using UnityEngine;

namespace ROUK.Debugging
{
    internal partial class DebugTools : MonoBehaviour
    {
        /// <summary>
        /// Priority that `RankStation.Fire`, `CooldownStation.Run` and `LineStation.Fire` pass to
        /// `SetInterruptState` when they force a weapon state.
        /// </summary>
        const InterruptPriority StationInterruptPriority = (InterruptPriority)9;

        /// <summary>Whether the code queued behind a stop ran, and how long after the stop began.</summary>
        private sealed class AfterStopCheck
        {
            /// <summary>
            /// Set by `OnAfterStop`; the caller reads it to learn whether the queued code ran at
            /// all.
            /// </summary>
            public bool ran;
            /// <summary>
            /// Real time when the stop began, set by the caller before the stop starts.
            /// </summary>
            public float stopAt;

            internal void OnAfterStop()
            {
                ran = true;
                // Uses unscaled real time, so the delay it reports is right even while the stop
                // has changed `Time.timeScale`.
                DebugTools.Log(string.Format("R after-stop ran {0:F2}s after the stop began, timeScale {1}", Time.realtimeSinceStartup - stopAt, Time.timeScale));
            }
        }

        /// <summary>The direction of each strike, against the look direction.</summary>
        private sealed class StrikeWatch
        {
            public List<string> strikes;
            public float t0;
            public Ray ray;
            public DebugTools.PointRecorder scene;

            internal void OnStrike(Vector3 from, Vector3 to)
            {
                // Projects the strike onto the horizontal plane and measures its signed angle
                // about the up axis from the rig's look direction, so a strike along the look logs
                // 0deg whatever its pitch.
                strikes.Add(string.Format("{0:F2}s dir {1:F0}deg", Time.realtimeSinceStartup - t0, Vector3.SignedAngle(scene.rig.look, Vector3.ProjectOnPlane(to - from, Vector3.up), Vector3.up)));
            }

            internal bool IsOwnShotAtMuzzle(ProjectileController pc)
            {
                // Own shot near the muzzle: owned by the rig's body and within 2 units of the
                // point 2.75 along the ray; a projectile spawned 3 along the ray is 0.25 off and
                // passes, one at 5 fails.
                return pc && pc.owner == scene.rig.body.gameObject && Vector3.Distance(pc.transform.position, ray.GetPoint(2.75f)) < 2f;
            }
        }

        private sealed class LemFilter
        {
            public GameObject lemPrefab;
            public DebugTools.PointRecorder scene;
            public Func<ProjectileController, bool> foreignFilter;

            /// <summary>
            /// Resolves the prefab through the catalog index rather than the instance, so every
            /// spawned copy of `lemPrefab` matches; the owner test splits foreign copies from the
            /// rig's own.
            /// </summary>
            internal bool IsForeignLem(ProjectileController pc)
            {
                return pc && ProjectileCatalog.GetProjectilePrefab(pc.catalogIndex) == lemPrefab && pc.owner != scene.rig.body.gameObject;
            }

            internal bool IsOwnLem(ProjectileController pc)
            {
                return pc && ProjectileCatalog.GetProjectilePrefab(pc.catalogIndex) == lemPrefab && pc.owner == scene.rig.body.gameObject;
            }
        }

        /// <summary>The money gained in each phase, with what it was gained for.</summary>
        private sealed class MoneyTally
        {
            public List<string> gains;
            public string phase;
            public uint start;
            public CharacterMaster master;
            public Func<string, bool> phaseMatch;
            public Func<string, bool> phaseMatchAlso;

            internal void AddGain(string g)
            {
                // Tags each gain with the current phase, which `LogPhase` and the match helpers
                // later filter on.
                gains.Add(phase + ": " + g);
            }

            internal void BeginPhase(string name)
            {
                phase = name;
                // Snapshot of the money at the phase start; `LogPhase` reports the difference from
                // it.
                start = master.money;
            }

            internal void LogPhase()
            {
                // Keeps only gains prefixed "phase:" and strips the phase name plus ": " (length +
                // 2), so "kill: coin" in phase "kill" logs as "coin".
                DebugTools.Log(string.Format("B {0}: money +{1} [{2}]", phase, master.money - start, string.Join("; ", gains.Where(g => g.StartsWith(phase + ":")).Select(g => g.Substring(phase.Length + 2)))));
            }

            internal bool MatchesPhase(string g)
            {
                // Plain prefix test with no colon, so in phase "a" a gain tagged "ab: x" also
                // matches.
                return g.StartsWith(phase);
            }

            internal bool MatchesPhaseAlso(string g)
            {
                return g.StartsWith(phase);
            }
        }

        /// <summary>A target held in place, with the heals, splatters and drill hits counted against it.</summary>
        private sealed class DrillTarget
        {
            public float healed;
            public int healCount;
            public int splatLogs;
            public CharacterBody target;
            public int drillHits;
            public int punchHits;
            public Vector3 targetAt;
            public bool hold;
            public DebugTools.PointRecorder scene;

            /// <summary>
            /// Adds up the amount and the number of heals; the second argument is not used.
            /// </summary>
            internal void OnHeal(float amount, float uk)
            {
                healed += amount;
                healCount++;
            }

            internal void OnSplatter(string text)
            {
                // The post-increment counts every splatter, but only the first four are logged
                // (counts 0 to 3); the fifth and later ones are silent.
                if (splatLogs++ < 4)
                {
                    DebugTools.Log("R splatter: " + text);
                }
            }

            /// <summary>
            /// Damage hook that counts only hits on the target's own health component. A hit
            /// carrying both modded types counts as a drill hit and as a punch hit.
            /// </summary>
            internal void CountDrillHits(On.RoR2.HealthComponent.orig_TakeDamageProcess orig, HealthComponent hc, DamageInfo info)
            {
                if (target && hc == target.healthComponent)
                {
                    if (DamageAPI.HasModdedDamageType(info, ItemCompat.Drill))
                    {
                        drillHits++;
                    }
                    if (DamageAPI.HasModdedDamageType(info, ItemCompat.DrillPunch))
                    {
                        punchHits++;
                        // Logs the punch damage as a percentage of the rig body's damage, so 30
                        // damage at body damage 12 logs 250%.
                        DebugTools.Log(string.Format("R screwpunch hit: {0:F0}%", info.damage / scene.rig.body.damage * 100f));
                    }
                }
                // Always passed on, so the target still takes the damage being counted.
                orig(hc, info);
            }

            /// <summary>
            /// Ends when `hold` is cleared or the target is destroyed; until then the target is put
            /// back on `targetAt` with its velocity zeroed every physics step.
            /// </summary>
            internal IEnumerator HoldTarget()
            {
                while (hold && target)
                {
                    target.characterMotor.Motor.SetPosition(targetAt, true);
                    target.characterMotor.velocity = Vector3.zero;
                    yield return new WaitForFixedUpdate();
                }
            }
        }

        private sealed class ChainFilter
        {
            public int chainIdx;

            internal bool IsChain(ProjectileController p)
            {
                return p && p.catalogIndex == chainIdx;
            }
        }

        /// <summary>A beetle held on the aim ray while a weapon fires at it with the style rank forced, logging hits and healing.</summary>
        private sealed class RankStation
        {
            public List<float> hitsSeen;
            public List<string> heals;
            public CharacterBody beetle;
            public Vector3 beetleAt;
            public bool holdBeetle;
            public V1StyleStats stats;
            public DebugTools.TestRig station;

            internal void CountHits(On.RoR2.HealthComponent.orig_TakeDamageProcess orig, HealthComponent hc, DamageInfo info)
            {
                // Records every hit that does not land on the test V1, not only the beetle's, as a
                // multiple of V1's damage.
                if (hc != station.owner.testV1.healthComponent)
                {
                    hitsSeen.Add(info.damage / station.owner.testV1.damage);
                }
                orig(hc, info);
            }

            /// <summary>
            /// Logs amount and second argument as "+amount(arg)", e.g. "+12(3)".
            /// </summary>
            internal void OnHeal(float amount, float uk)
            {
                heals.Add(string.Format("+{0:F0}({1})", amount, uk));
            }

            internal IEnumerator HoldBeetle()
            {
                while (holdBeetle)
                {
                    if (beetle)
                    {
                        // Shifts by the core-to-root offset so the beetle's core, not its feet,
                        // sits on `beetleAt`; with the core 1 unit above the root, the root goes 1
                        // unit below the point.
                        beetle.characterMotor.Motor.SetPosition(beetleAt - (beetle.corePosition - beetle.transform.position), true);
                        beetle.characterMotor.velocity = Vector3.zero;
                        // Refills health every step, so the beetle outlasts any number of shots
                        // while hits are still counted.
                        beetle.healthComponent.health = beetle.healthComponent.fullHealth;
                    }
                    yield return new WaitForFixedUpdate();
                }
            }

            internal IEnumerator Fire(string label, string gun, EntityState state, float distance, int rank)
            {
                // Picks the weapon and refills its charges, then waits for the swap before
                // returning the rig home.
                station.w.debugWeapon = DebugTools.FindWeapon(gun);
                station.w.charges.RefillAll();
                yield return new WaitForSeconds(0.8f);
                yield return station.owner.Home(station.home, station.look);
                // The beetle spot is taken from the aim ray only after homing, so it lies
                // `distance` along the restored aim.
                beetleAt = station.body.inputBank.GetAimRay().GetPoint(distance);
                // A dead beetle is dropped so the next step summons a fresh one.
                if (beetle && !beetle.healthComponent.alive)
                {
                    beetle = null;
                }
                if (!beetle)
                {
                    beetle = station.owner.Summon("BeetleMaster", beetleAt, true);
                    beetle.healthComponent.godMode = false;
                    // One million base health with no per-level gain, then a recalc and a full
                    // refill, so shots cannot kill it while godmode is off.
                    beetle.baseMaxHealth = 1e6f;
                    beetle.levelMaxHealth = 0f;
                    beetle.RecalculateStats();
                    beetle.healthComponent.health = beetle.healthComponent.fullHealth;
                }
                // Sets both the instance rank and the static debug rank, then marks stats dirty so
                // the new rank feeds into the recalculated stats before firing.
                stats.rank = rank;
                V1StyleStats.debugRank = rank;
                station.owner.testV1.MarkAllStatsDirty();
                yield return new WaitForSeconds(0.6f);
                // V1 is set to half health so any healing from the shot has room to show in the
                // before and after figures.
                station.owner.testV1.healthComponent.health = station.owner.testV1.healthComponent.fullHealth * 0.5f;
                float healthBefore = station.owner.testV1.healthComponent.health;
                // Cleared right before the state is forced, so the log reflects this shot only.
                hitsSeen.Clear();
                heals.Clear();
                station.weaponMachine.SetInterruptState(state, StationInterruptPriority);
                yield return new WaitForSeconds(0.5f);
                // Also logs how many `V1StyleStats` the body has, so a duplicate component shows
                // up in the line.
                DebugTools.Log(string.Format("T {0} ({1}m, rank {2}): stats rank now {3}, fraction {4:F2}, components {5}, heal x{6:F2}; hits {7}; healed {8}; health {9:F0} -> {10:F0} of {11:F0}",
                    label, distance, rank, stats.rank, stats.Fraction, station.body.GetComponents<V1StyleStats>().Length, station.body.GetComponent<V1BloodHealing>().RankMultiplier,
                    string.Join(" ", hitsSeen.Select(h => h.ToString("F2") + "x")), string.Join(" ", heals),
                    healthBefore, station.owner.testV1.healthComponent.health, station.owner.testV1.healthComponent.fullHealth));
            }
        }

        /// <summary>A godmoded beetle held on the aim ray, with the hits and blasts each attack lands and the cooldowns items and buffs give.</summary>
        private sealed class CooldownStation
        {
            public List<string> hitsSeen;
            public List<string> blastsSeen;
            public CharacterBody beetle;
            public Vector3 beetleAt;
            public bool holdBeetle;
            public WeaponCharges.Pool[] pools;
            public WeaponCharges charges;
            public V1Motor motor;
            public Inventory inv;
            public DebugTools.TestRig station;

            internal void CountHits(On.RoR2.HealthComponent.orig_TakeDamageProcess orig, HealthComponent hc, DamageInfo info)
            {
                if (hc != station.owner.testV1.healthComponent)
                {
                    // Logs each non-V1 hit as its multiple of V1's damage with its proc
                    // coefficient, e.g. "1.50x/proc1.0".
                    hitsSeen.Add(string.Format("{0:F2}x/proc{1:F1}", info.damage / station.owner.testV1.damage, info.procCoefficient));
                }
                orig(hc, info);
            }

            internal BlastAttack.Result CountBlasts(On.RoR2.BlastAttack.orig_Fire orig, BlastAttack self)
            {
                // Counts only blasts whose attacker is the station body, logged by base damage
                // over V1's damage.
                if (self.attacker == station.body.gameObject)
                {
                    blastsSeen.Add(string.Format("blast {0:F2}x/proc{1:F1}", self.baseDamage / station.owner.testV1.damage, self.procCoefficient));
                }
                return orig(self);
            }

            internal IEnumerator HoldBeetle()
            {
                while (holdBeetle)
                {
                    if (beetle)
                    {
                        beetle.characterMotor.Motor.SetPosition(beetleAt - (beetle.corePosition - beetle.transform.position), true);
                        beetle.characterMotor.velocity = Vector3.zero;
                        // Godmode is forced back on every step, so anything that clears it lasts
                        // at most one physics step.
                        beetle.healthComponent.godMode = true;
                    }
                    yield return new WaitForFixedUpdate();
                }
            }

            internal IEnumerator Run(string label, EntityStateMachine machine, EntityState state, float wait)
            {
                hitsSeen.Clear();
                blastsSeen.Clear();
                machine.SetInterruptState(state, StationInterruptPriority);
                yield return new WaitForSeconds(wait);
                // Logs the first 12 hits and, when there are more, the total; the beetle state
                // reads "gone" when the object was destroyed.
                DebugTools.Log(string.Format("T {0} (beetle {1}, god {2}): {3}{4} {5}",
                    label, beetle ? (beetle.healthComponent.alive ? "alive" : "DEAD") : "gone", beetle && beetle.healthComponent.godMode,
                    string.Join(" ", hitsSeen.Take(12)), hitsSeen.Count > 12 ? string.Format(" ... ({0} hits)", hitsSeen.Count) : "", string.Join(" ", blastsSeen)));
            }

            internal void WatchSuicide(On.RoR2.HealthComponent.orig_Suicide orig, HealthComponent hc, GameObject killer, GameObject inflictor, DamageTypeCombo damageType)
            {
                if (beetle && hc == beetle.healthComponent)
                {
                    // Stack trace flattened to one line and cut to 600 characters, so the log
                    // shows which code killed the godmoded beetle.
                    string trace = new StackTrace().ToString().Replace("\n", " | ");
                    DebugTools.Log("T beetle Suicide() called: " + trace.Substring(0, Math.Min(600, trace.Length)));
                }
                orig(hc, killer, inflictor, damageType);
            }

            internal string Cooldowns()
            {
                // For each pool, base versus current seconds per unit, then the dash regen
                // multiplier, utility max stock and the secondary bonus stock.
                return string.Join(", ", pools.Select(p => string.Format("{0} {1:F2}s->{2:F2}s", p, charges.BaseSecondsPerUnit(p), charges.SecondsPerUnit(p))))
                    + string.Format(", dash x{0:F2} stocks {1}, secondary stocks +{2}", motor.staminaRegenMultiplier, station.sl.utility.maxStock, station.sl.secondary.bonusStockFromBody);
            }

            /// <summary>
            /// Gives the item and/or buff (None skips each), logs the cooldowns, and times a
            /// railcannon refill from empty over one second. It then takes both away and refills,
            /// so runs do not stack.
            /// </summary>
            internal IEnumerator MeasureCooldowns(string label, ItemIndex item, BuffIndex buff = BuffIndex.None)
            {
                if (item != ItemIndex.None)
                {
                    inv.GiveItemPermanent(item, 1);
                }
                if (buff != BuffIndex.None)
                {
                    station.body.AddBuff(buff);
                }
                yield return new WaitForSeconds(0.3f);
                DebugTools.Log("T cooldowns, " + label + ": " + Cooldowns());
                charges.Empty(WeaponCharges.Pool.Railcannon);
                yield return new WaitForSeconds(1f);
                float refilled = charges.Value(WeaponCharges.Pool.Railcannon);
                // A refill of 0.25 in one second logs 4.0s per charge; no refill logs 0 instead of
                // dividing by zero.
                DebugTools.Log(string.Format("T cooldowns, {0}: railcannon refilled {1:F4} in 1s, so {2:F1}s for a charge", label, refilled, refilled > 0f ? 1f / refilled : 0f));
                if (item != ItemIndex.None)
                {
                    inv.RemoveItemPermanent(item, 1);
                }
                if (buff != BuffIndex.None)
                {
                    station.body.RemoveBuff(buff);
                }
                charges.RefillAll();
                yield return new WaitForSeconds(0.3f);
            }

            /// <summary>
            /// Homes the rig, puts the beetle spot `distance` along the aim and summons a beetle if
            /// the old one is dead or gone, then waits 0.6s before returning.
            /// </summary>
            internal IEnumerator Place(float distance)
            {
                yield return station.owner.Home(station.home, station.look);
                beetleAt = station.body.inputBank.GetAimRay().GetPoint(distance);
                if (beetle && !beetle.healthComponent.alive)
                {
                    DebugTools.Log("T (the beetle had died: a new one)");
                    beetle = null;
                }
                if (!beetle)
                {
                    beetle = station.owner.Summon("BeetleMaster", beetleAt, true);
                }
                yield return new WaitForSeconds(0.6f);
            }
        }

        /// <summary>Beetles held in a line along the aim ray, with the hits each takes and the origin of every bullet fired.</summary>
        private sealed class LineStation
        {
            public Dictionary<HealthComponent, int> hitCounts;
            public float lastRatio;
            public List<Vector3> bulletOrigins;
            public List<(CharacterBody, Vector3)> held;
            public bool holding;
            public Ray aimRay;
            public List<CharacterBody> line;
            public DebugTools.TestRig station;
            public Func<HurtBox, float> hitDistance;

            internal void CountHits(On.RoR2.HealthComponent.orig_TakeDamageProcess orig, HealthComponent hc, DamageInfo info)
            {
                if (hc != station.owner.testV1.healthComponent)
                {
                    int n;
                    // TryGetValue leaves `n` at 0 for a health component not yet seen, so its
                    // first hit stores 1.
                    hitCounts.TryGetValue(hc, out n);
                    hitCounts[hc] = n + 1;
                    // Overwritten by each hit, so the log shows only the last hit's multiple.
                    lastRatio = info.damage / station.owner.testV1.damage;
                }
                orig(hc, info);
            }

            internal void WatchBullets(On.RoR2.BulletAttack.orig_Fire orig, BulletAttack self)
            {
                // Records the origin of every bullet fired while the hook is on, whatever its
                // owner.
                bulletOrigins.Add(self.origin);
                orig(self);
            }

            internal IEnumerator HoldLine()
            {
                while (holding)
                {
                    foreach ((CharacterBody b, Vector3 core) in held)
                    {
                        if (b)
                        {
                            // Same core offset as the single-beetle holds, applied to each held
                            // body at its own point; destroyed bodies are skipped.
                            b.characterMotor.Motor.SetPosition(core - (b.corePosition - b.transform.position), true);
                            b.characterMotor.velocity = Vector3.zero;
                        }
                    }
                    yield return new WaitForFixedUpdate();
                }
            }

            internal CharacterBody Summon(Vector3 core)
            {
                CharacterBody b = station.owner.Summon("BeetleMaster", core, true);
                if (b)
                {
                    // Only non-null bodies join `held`, so a failed summon is returned but never
                    // pinned.
                    held.Add((b, core));
                }
                return b;
            }

            internal void KillHeld()
            {
                foreach ((CharacterBody b, Vector3 _) in held)
                {
                    if (b)
                    {
                        // Godmode is cleared first so the suicide can take effect, then the list
                        // is emptied for the next layout.
                        b.healthComponent.godMode = false;
                        b.healthComponent.Suicide(null, null, default);
                    }
                }
                held.Clear();
            }

            internal CharacterBody At(float d) => Summon(aimRay.GetPoint(d));

            /// <summary>
            /// One count per beetle in `line` order, with 0 for a destroyed or unhit beetle, e.g.
            /// "2,1,0,0".
            /// </summary>
            internal string Reading() => string.Join(",", line.Select(b => b && hitCounts.TryGetValue(b.healthComponent, out int n) ? n : 0));

            /// <summary>
            /// Distance from the ray origin to the nearest point on the hurtbox's collider.
            /// </summary>
            internal float HitDistance(HurtBox hb) => Vector3.Distance(hb.collider.ClosestPoint(aimRay.origin), aimRay.origin);

            internal IEnumerator Fire(string label, string gun, EntityState state, float holdFor)
            {
                station.w.debugWeapon = DebugTools.FindWeapon(gun);
                station.w.charges.RefillAll();
                yield return new WaitForSeconds(1f);
                yield return station.owner.Home(station.home, station.look);
                hitCounts.Clear();
                bulletOrigins.Clear();
                // While the static `holdSecondary` is true the secondary counts as held; it is set
                // for `holdFor` seconds and then cleared, or never set when `holdFor` is zero.
                DebugTools.holdSecondary = holdFor > 0f;
                station.weaponMachine.SetInterruptState(state, StationInterruptPriority);
                if (holdFor > 0f)
                {
                    yield return new WaitForSeconds(holdFor);
                    DebugTools.holdSecondary = false;
                }
                yield return new WaitForSeconds(0.6f);
                // Reports per-beetle counts, the last hit's multiple and the number of bullets
                // since the counters were cleared.
                DebugTools.Log(string.Format("T {0}: hits per beetle (8/12/16/20m) {1}, last damage x{2:F2}, bullets {3}", label, Reading(), lastRatio, bulletOrigins.Count));
            }
        }

        private sealed class StyleTally
        {
            public List<string> styled;

            internal void OnStyle(int pts, string id)
            {
                // Records each style gain as "id+points", e.g. "slam+50".
                styled.Add(id + "+" + pts);
            }
        }

        /// <summary>What hits the test body, by inflictor.</summary>
        private sealed class ShockwaveWatch
        {
            public string lastShockwaveHit;
            public CharacterBody enemy;
            public DebugTools.TestRig station;
            public Func<RaycastHit, bool> hitsTargetFilter;

            internal void LogHits(On.RoR2.HealthComponent.orig_TakeDamageProcess orig, HealthComponent hc, DamageInfo info)
            {
                if (hc.body == station.owner.testV1)
                {
                    // Keeps the inflictor's name, or "?" when there is none, for each hit on the
                    // test V1.
                    lastShockwaveHit = info.inflictor ? info.inflictor.name : "?";
                    DebugTools.Log(string.Format("T V1 hit: {0:F1} by {1}", info.damage, lastShockwaveHit));
                }
                orig(hc, info);
            }

            internal bool HitsTarget(RaycastHit h)
            {
                // True only when the collider carries a hurtbox of enemy's health component; a
                // collider with no hurtbox gives null and fails the compare.
                return h.collider.GetComponent<HurtBox>()?.healthComponent == enemy.healthComponent;
            }
        }

        private sealed class ImpactWatch
        {
            public Vector3 impact;
            public Collider impactOn;
            public bool went;

            /// <summary>
            /// Stores the last impact point and collider; `went` tells the caller an impact
            /// happened at all.
            /// </summary>
            internal void OnImpact(Vector3 pos, Collider col)
            {
                impact = pos;
                impactOn = col;
                went = true;
            }
        }

        private sealed class ShotSound
        {
            public UkEnemyProjectileSounds shot;

            internal bool IsPlayingNearShot(AudioSource a)
            {
                if (a.isPlaying && a.clip)
                {
                    // Counts only a source that is playing a clip within 5 units of the shot
                    // (squared distance under 25).
                    return (a.transform.position - shot.transform.position).sqrMagnitude < 25f;
                }
                return false;
            }
        }

        /// <summary>The hook's phase, the hits on the test body and the viewmodel's punches and parries, timed from the start.</summary>
        private sealed class HookWatch
        {
            public EntityStateMachine hookM;
            public FieldInfo phaseField;
            public float tStart;
            public DebugTools.TestRig station;

            internal string Phase()
            {
                // Reads the phase through reflection from the current `WhiplashState` and gives
                // "none" when the hook machine is in any other state.
                WhiplashState whiplash = hookM.state as WhiplashState;
                if (whiplash == null)
                {
                    return "none";
                }
                return phaseField.GetValue(whiplash).ToString();
            }

            internal void LogHits(On.RoR2.HealthComponent.orig_TakeDamageProcess orig, HealthComponent hc, DamageInfo info)
            {
                if (hc.body == station.owner.testV1)
                {
                    // Times hits with scaled `Time.time` from `tStart`, so a slowed time scale
                    // stretches these stamps.
                    DebugTools.Log(string.Format("T+{0:F1}  V1 hit: {1:F1} by {2} force={3:F0}", Time.time - tStart, info.damage, info.inflictor ? info.inflictor.name : "?", info.force.magnitude));
                }
                orig(hc, info);
            }

            internal void OnPunch(ArmType a)
            {
                DebugTools.Log(string.Format("T+{0:F1} viewmodel: a punch ({1})", Time.time - tStart, a));
            }

            internal void OnParry()
            {
                DebugTools.Log(string.Format("T+{0:F1} viewmodel: a parry", Time.time - tStart));
            }
        }

        private sealed class CoinLog
        {
            public List<string> coinLog;

            internal void Add(string t)
            {
                coinLog.Add(t);
            }
        }

        private sealed partial class ProfileCapture
        {
            public LocalUser user;
            public UserProfile profile;
        }
    }
}
