/*
 * Handles two V1 weapons. V1Drill sits on the owner's body and deals timed ticks of damage to one
 * stuck target. Each tick is a short downward BulletAttack whose filter passes only that target's
 * HealthComponent, and Find lets callers look up an existing drill on a set of enemies. V1Zapper
 * runs only on the server: it flies on a cable, sticks to an enemy, charges and then shocks it,
 * sending each change as a ClientZapperState message. Its static instances list lets SawHit and
 * newly fired zappers reach the live ones. ZapperGhostFx, on the client ghost, receives those
 * states through SetState and PlayEnd and uses them to drive the models, sounds and cable colour.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.Projectile;
using R2API;
using UnityEngine;
using UnityEngine.Networking;
using ROUK.Common;
using ROUK.Movement;
using ROUK.Visuals;
using ROUK.Net;

namespace ROUK.Projectiles {
    /// <summary>Damage over time from a drill stuck in one enemy. Every interval
    /// it fires a short bullet down onto that enemy that can hit only that
    /// enemy, until its ticks run out or the enemy or owner is gone.</summary>
    public class V1Drill : MonoBehaviour {
        /// <summary>
        /// Seconds between ticks; Begin overwrites this default.
        /// </summary>
        float interval = 0.05f;

        CharacterBody owner;
        float damage;
        bool crit;
        float timer;
        /// <summary>
        /// Counts ticks fired so far, used to show a hit spark on every fourth tick.
        /// </summary>
        int ticks;

        public HurtBox target {get; private set;}
        public int ticksLeft {get; private set;}

        /// <summary>
        /// Must be called right after the component is added, because with no owner the first due
        /// tick destroys it. The first tick fires one interval after this call.
        /// </summary>
        public void Begin(CharacterBody owner, HurtBox target, float damagePerTick, int ticks, bool crit, float interval) {
            this.owner = owner;
            this.target = target;
            damage = damagePerTick;
            ticksLeft = ticks;
            this.crit = crit;
            this.interval = interval;
            timer = interval;
        }

        /// <summary>The last live drill on this owner whose target is one of
        /// the given enemies, or null.</summary>
        public static V1Drill Find(GameObject owner, ICollection<HealthComponent> enemies) {
            // A missing owner, a null set or an empty set all return null without a search.
            if (!owner || enemies == null || enemies.Count == 0) return null;
            V1Drill found = null;
            // Each match overwrites found, so the last matching component in the owner's list
            // wins; stopped drills fail the ticksLeft check.
            foreach (var drill in owner.GetComponents<V1Drill>()) {
                if (drill && drill.enabled && drill.target && drill.target.healthComponent
                    && drill.ticksLeft > 0 && enemies.Contains(drill.target.healthComponent))
                    found = drill;
            }
            return found;
        }

        /// <summary>
        /// Zeroing ticksLeft and disabling the component hide it from Find at once, before Destroy
        /// takes effect.
        /// </summary>
        public void Stop() {
            ticksLeft = 0;
            enabled = false;
            Destroy(this);
        }

        void FixedUpdate() {
            timer -= Time.fixedDeltaTime;
            if (timer > 0) return;
            // Adding instead of resetting keeps the remainder. With an interval of 0.05 and steps
            // of 0.02, the timer goes 0.03, 0.01, then -0.01, which fires a tick and leaves 0.04.
            // At most one tick fires per physics step.
            timer += interval;
            // The owner and target are checked when a tick is due, so a dead enemy or a missing
            // owner ends the drill without one more hit.
            if (!owner || !target || !target.healthComponent || !target.healthComponent.alive || ticksLeft <= 0) {
                Destroy(this);
                return;
            }
            ticksLeft--;
            ticks++;

            var pos = target.transform.position;
            HealthComponent hc = target.healthComponent;
            // The bullet starts half a metre above the target's origin and travels 2 m straight
            // down with a 1 m radius. The filter rejects every hurtbox except this target's, and a
            // stopperMask of 0 lets nothing stop it. The spark effect shows on ticks 1, 5, 9 and
            // so on.
            var attack = new BulletAttack {
                owner = owner.gameObject,
                weapon = owner.gameObject,
                origin = pos + Vector3.up * 0.5f,
                aimVector = Vector3.down,
                damage = damage,
                isCrit = crit,
                procCoefficient = 0.5f,
                force = 0,
                maxDistance = 2f,
                radius = 1f,
                hitEffectPrefab = ticks % 4 == 1 ? V1Assets.hitsparkSmall : null,
                falloffModel = BulletAttack.FalloffModel.None,
                smartCollision = false,
                stopperMask = 0,
                filterCallback = (BulletAttack b, ref BulletAttack.BulletHit hit) =>
                    hit.hitHurtBox && hit.hitHurtBox.healthComponent == hc
            };
            // Tags the attack with the Drill modded type so other code can recognise drill damage.
            DamageAPI.AddModdedDamageType(attack, ItemCompat.Drill);
            attack.Fire();
        }
    }

    /// <summary>Zapper projectile, run on the server. It flies forward under
    /// gravity on a cable from its owner, sticks to the first enemy it hits,
    /// charges, and then shocks that enemy. Pulling too far away or losing
    /// line of sight strains the cable until it breaks.</summary>
    public class V1Zapper : MonoBehaviour {
        /// <summary>
        /// This distance and Speed are multiplied by K wherever they are used.
        /// </summary>
        public const float MaxDistance = 20f;
        public const float Speed = 100f;
        public const float ChargeTime = 5f;
        public const float ZapDamage = 15f;
        /// <summary>
        /// Added to the ZapDamage multiplier for each saw hit.
        /// </summary>
        public const float SawBoost = 1.5f;

        /// <summary>
        /// Filled and emptied by OnEnable and OnDisable; SawHit and newly fired zappers search it.
        /// </summary>
        public static readonly List<V1Zapper> instances = new List<V1Zapper>();

        ProjectileController controller;
        ProjectileDamage damage;
        Vector3 velocity;
        bool started;
        /// <summary>
        /// Set by Finish so that Finish runs only once and nothing happens after it.
        /// </summary>
        bool done;
        HealthComponent attachedHealth;
        /// <summary>
        /// Stays true after the hurtbox is gone, so the next step zaps instead of flying again.
        /// </summary>
        bool wasAttached;
        Vector3 attachOffset;
        float charge;
        float breakTimer;
        float bonusDamage;
        float syncTimer;

        public HurtBox attachedTo {get; private set;}

        static float K => V1Motor.Scale;

        /// <summary>
        /// Looked up again on every read from the controller's owner object.
        /// </summary>
        CharacterBody owner => controller && controller.owner ? controller.owner.GetComponent<CharacterBody>() : null;

        void Awake() {
            controller = GetComponent<ProjectileController>();
            damage = GetComponent<ProjectileDamage>();
        }

        void OnEnable() {
            instances.Add(this);
        }

        void OnDisable() {
            instances.Remove(this);
        }

        /// <summary>Where the cable leaves the owner: his aim origin, or his
        /// core position without an input bank.</summary>
        Vector3 CableStart(CharacterBody body) {
            return body.inputBank ? body.inputBank.aimOrigin : body.corePosition;
        }

        void FixedUpdate() {
            // Clients never simulate this; they only draw what Send reports.
            if (!NetworkServer.active || done) return;
            var body = owner;
            if (!body) { Finish(false); return; }
            float dt = Time.fixedDeltaTime;

            // The first server step sets the launch velocity from the facing and ends any other
            // zapper with the same owner, looping over a copy of the list.
            if (!started) {
                started = true;
                velocity = transform.forward * Speed * K;
                // one zapper per owner, so firing a new one ends the old one
                foreach (var other in instances.ToArray())
                    if (other && other != this && other.controller && other.controller.owner == controller.owner)
                        other.Finish(false);
            }

            // Attached zappers charge. One whose hurtbox has vanished but which had attached zaps
            // at once. Otherwise it keeps flying.
            if (attachedTo) { Attached(body, dt); return; }
            if (attachedHealth || wasAttached) { Zap(); return; }
            Fly(body, dt);
        }

        void Fly(CharacterBody body, float dt) {
            // Gravity of 40 × K m/s², applied before the sweep so the cast follows the bent path.
            velocity += Vector3.down * 40f * K * dt;
            float step = velocity.magnitude * dt;
            if (step > 0) {
                var team = controller.teamFilter ? controller.teamFilter.teamIndex : TeamIndex.Player;
                RaycastHit nearest = default;
                bool hittingNow = false;
                // Sweeps a 0.3 m sphere over this step's distance against world and precise
                // hurtbox layers, skipping dead, friendly or owner hurtboxes and bare triggers,
                // then keeps the nearest remaining hit.
                foreach (var hit in Physics.SphereCastAll(transform.position, 0.3f, velocity.normalized,
                         step, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide)) {
                    if (!hit.collider) continue;
                    var hurt = hit.collider.GetComponent<HurtBox>();
                    if (hurt) {
                        // skip the dead, teammates and the owner himself
                        if (!hurt.healthComponent || !hurt.healthComponent.alive || hurt.teamIndex == team
                            || hurt.healthComponent.gameObject == controller.owner) continue;
                    } else if (hit.collider.isTrigger) continue; // regions, not surfaces

                    if (!hittingNow || hit.distance < nearest.distance) {
                        nearest = hit;
                        hittingNow = true;
                    }
                }

                if (hittingNow) {
                    var hurtBox = nearest.collider.GetComponent<HurtBox>();
                    // The nearest hit being world geometry with no hurtbox breaks the zapper
                    // instead of sticking it.
                    if (!hurtBox) { Finish(false); return; }
                    attachedTo = hurtBox;
                    attachedHealth = hurtBox.healthComponent;
                    wasAttached = true;
                    // sit at the centre of the hit collider and keep that spot
                    // relative to the hurtbox so it follows the body
                    transform.position = nearest.collider.bounds.center;
                    // Stored in the hurtbox's local space so Attached can carry the zapper along
                    // as the body moves and turns.
                    attachOffset = hurtBox.transform.InverseTransformPoint(transform.position);
                    Send(ClientZapperState.Attached); // attached
                    return;
                }
            }

            transform.position += velocity * dt;

            // keep it within cable reach and drop any outward speed at the end
            var start = CableStart(body);
            var offset = transform.position - start;
            // The flight leash is 15 × K, shorter than the 20 × K break distance. With K = 1, an
            // offset of 18 is pulled back to 15 and outward speed is removed, so the zapper swings
            // as if on a rope.
            float limit = 15f * K;
            if (offset.magnitude > limit) {
                var dir = offset.normalized;
                transform.position = start + dir * limit;
                float outward = Vector3.Dot(velocity, dir);
                if (outward > 0) velocity -= dir * outward;
            }

            // Facing is kept when nearly still, since LookRotation of a near-zero vector has no
            // useful direction.
            if (velocity.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.LookRotation(velocity);
        }

        void Attached(CharacterBody body, float dt) {
            var target = attachedTo ? attachedTo.healthComponent : null;
            if (!target || !target.alive) { Zap(); return; }

            transform.position = attachedTo.transform.TransformPoint(attachOffset);

            // Charge advances by real step time, so an unboosted zapper zaps 5 seconds after
            // sticking.
            charge = Mathf.MoveTowards(charge, ChargeTime, dt);
            if (charge >= ChargeTime) { Zap(); return; }

            var start = CableStart(body);
            float distance = Vector3.Distance(start, transform.position);
            // Only world geometry blocks the line; bodies between owner and zapper don't count.
            bool blocked = Physics.Linecast(transform.position, start, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            // too far away or behind a wall strains the cable, faster when
            // blocked, until it breaks
            if (distance > MaxDistance * K || blocked) {
                // Straining at distance alone breaks the cable after 1 s, and being blocked breaks
                // it after 0.5 s; getting back in reach and sight resets the timer to 0.
                breakTimer = Mathf.MoveTowards(breakTimer, 1f, dt * (blocked ? 2f : 1f));
                if (breakTimer >= 1f) { Finish(false); return; }
            } else breakTimer = 0;

            // Resends the attached state every 0.2 s so clients can keep their charge and strain
            // in step.
            syncTimer -= dt;
            if (syncTimer <= 0) {
                syncTimer = 0.2f;
                Send(ClientZapperState.Attached); // attached
            }
        }

        /// <summary>A saw hit on an enemy boosts the damage and charge of every
        /// zapper stuck in it.</summary>
        public static void SawHit(HealthComponent hc) {
            // Each saw hit adds 1.5 to the damage multiplier and half a second of charge to every
            // live zapper stuck in that enemy.
            if (!NetworkServer.active || !hc) return;
            foreach (var zapper in instances) {
                if (!zapper || zapper.done || !zapper.attachedTo || zapper.attachedTo.healthComponent != hc) continue;
                zapper.bonusDamage += SawBoost;
                zapper.charge += 0.5f;
                zapper.Send(ClientZapperState.Boosted); // drilled
            }
        }

        void Zap() {
            var body = owner;
            var target = attachedTo ? attachedTo.healthComponent : null;

            if (body && target && target.alive) {
                // Damage is the owner's damage × (15 + bonus) × the config scale. An owner with 12
                // damage after two saw hits deals 12 × 18 = 216 at a scale of 1. The crit roll
                // comes from the ProjectileDamage.
                var info = new DamageInfo {
                    attacker = body.gameObject,
                    inflictor = gameObject,
                    damage = body.damage * (ZapDamage + bonusDamage) * V1Config.DamageScale.Value,
                    crit = damage && damage.crit,
                    position = transform.position,
                    force = Vector3.up * 1000f,
                    procCoefficient = 1f,
                    damageType = new DamageTypeCombo(DamageType.Shock5s, DamageTypeExtended.Generic, DamageSource.Secondary),
                    damageColorIndex = DamageColorIndex.Default
                };
                target.TakeDamage(info);
                // Calling these lets on-hit and on-any-hit effects react to this manually applied
                // damage.
                GlobalEventManager.instance.OnHitEnemy(info, target.gameObject);
                GlobalEventManager.instance.OnHitAll(info, target.gameObject);
            }

            // Sparks use the stored health component, so they still show on a target that has just
            // died.
            ZapSparks(attachedHealth);

            if (body) {
                // with the target gone or dead, the charge is conducted onward
                if (!target || !target.alive)
                    V1Conductor.Conduct(attachedHealth, transform.position, body.gameObject);
            }
            Finish(true);
        }

        void ZapSparks(HealthComponent hc) {
            // Sparks appear on at most 12 hurtboxes of the target, at their collider centres, or
            // once at the zapper if there are none.
            var spots = hc && hc.body && hc.body.hurtBoxGroup ? hc.body.hurtBoxGroup.hurtBoxes : null;
            int count = 0;
            if (spots != null)
                foreach (var spot in spots) {
                    if (!spot || count >= 12) continue;
                    var col = spot.collider;
                    V1Conductor.Sparks(col ? col.bounds.center : spot.transform.position, Quaternion.identity, 0.5f);
                    count++;
                }
            if (count == 0) V1Conductor.Sparks(transform.position, Quaternion.identity, 0.5f);
        }

        /// <summary>
        /// Reports Zapped or Broke to clients and destroys the projectile; later calls return at
        /// once because of done.
        /// </summary>
        void Finish(bool zapped) {
            if (done) return;
            done = true;
            Send(zapped ? ClientZapperState.Zapped : ClientZapperState.Broke);
            Destroy(gameObject);
        }

        /// <summary>
        /// Without network identities on both the zapper and its owner, nothing is sent.
        /// </summary>
        void Send(byte state) {
            var identity = GetComponent<NetworkIdentity>();
            var ownerIdentity = controller && controller.owner ? controller.owner.GetComponent<NetworkIdentity>() : null;
            if (!identity || !ownerIdentity) return;
            NetMessages.Send(new ClientZapperState {
                zapper = identity.netId,
                owner = ownerIdentity.netId,
                state = state,
                charge = charge,
                breakTimer = breakTimer,
                position = transform.position
            }, false);
        }
    }

    /// <summary>Zapper on the client. It draws the cable from the owner's gun
    /// to the zapper, swaps the open and closed models once it sticks, and
    /// plays its hum, warning and boost sounds.</summary>
    public class ZapperGhostFx : MonoBehaviour {
        LineRenderer cable;
        GameObject open;
        GameObject closed;
        ProjectileGhostController ghost;
        CharacterBody owner;
        bool attached;
        float charge;
        float breakTimer;
        AudioSource hum, warning, tighten;

        /// <summary>
        /// Finds the open and closed models by child name, and hides any child named
        /// LightningPulseOrb.
        /// </summary>
        void Awake() {
            ghost = GetComponent<ProjectileGhostController>();
            cable = GetComponentInChildren<LineRenderer>(true);
            foreach (var t in GetComponentsInChildren<Transform>(true)) {
                if (t.name == "Open") open = t.gameObject;
                else if (t.name == "Closed") closed = t.gameObject;
                else if (t.name == "LightningPulseOrb") t.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Resets to the detached look on every enable, with the open model shown and the cable
        /// ready with two points.
        /// </summary>
        void OnEnable() {
            attached = false;
            charge = breakTimer = 0;
            owner = null;
            if (open) open.SetActive(true);
            if (closed) closed.SetActive(false);
            if (cable) {
                cable.enabled = true;
                cable.useWorldSpace = true;
                cable.positionCount = 2;
            }
        }

        /// <summary>
        /// Stops the three loops so none keeps playing after the ghost is disabled.
        /// </summary>
        void OnDisable() {
            V1Sound.StopLoop(ref hum);
            V1Sound.StopLoop(ref warning);
            V1Sound.StopLoop(ref tighten);
        }

        /// <summary>
        /// The first Attached state swaps the models and starts the hum; every Attached state after
        /// that updates charge and strain. Boosted mirrors the server's half second of charge.
        /// Zapped and Broke are left to PlayEnd.
        /// </summary>
        public void SetState(byte state, float newCharge, float newBreak, Vector3 at) {
            switch (state) {
                case ClientZapperState.Attached: // attached
                    if (!attached) {
                        attached = true;
                        if (open) open.SetActive(false);
                        if (closed) closed.SetActive(true);
                        V1Sound.Play("ROUK_ZapperAttach", gameObject, 1, 1);
                        hum = V1Sound.StartLoop("ROUK_ZapperLoop", transform, 1, 1);
                    }
                    charge = newCharge;
                    breakTimer = newBreak;
                    // the warning loops play while the cable is straining
                    bool straining = breakTimer > 0;
                    if (straining && !warning) {
                        warning = V1Sound.StartLoop("ROUK_ZapperWarning", transform, 1, 1);
                        tighten = V1Sound.StartLoop("ROUK_ZapperTighten", transform, 1, 1);
                    } else if (!straining) {
                        V1Sound.StopLoop(ref warning);
                        V1Sound.StopLoop(ref tighten);
                    }
                    break;
                case ClientZapperState.Boosted: // drilled
                    charge += 0.5f;
                    V1Sound.Play("ROUK_ZapperBoost", gameObject, 1, 1);
                    if (FindOwner()) UkElectricLine.SpawnLocal(transform.position, Gun(), 8f, 15f);
                    break;
            }
        }

        /// <summary>
        /// Caches the owner, taking it from the authority transform's ProjectileController, or from
        /// the prediction transform's one if there is none.
        /// </summary>
        bool FindOwner() {
            if (owner) return true;
            var tracker = ghost ? (ghost.authorityTransform ? ghost.authorityTransform : ghost.predictionTransform) : null;
            var shot = tracker ? tracker.GetComponent<ProjectileController>() : null;
            owner = shot && shot.owner ? shot.owner.GetComponent<CharacterBody>() : null;
            return owner;
        }

        /// <summary>
        /// Offset 0.35 down and 0.3 to the right of the aim origin, scaled by V1Motor.Scale. Aiming
        /// straight up or down makes the cross product zero, which drops the side offset.
        /// </summary>
        Vector3 Gun() {
            var inp = owner.inputBank;
            var pos = inp ? inp.aimOrigin : owner.corePosition;
            var side = Vector3.Cross(Vector3.up, inp ? inp.aimDirection : owner.transform.forward).normalized;
            return pos + (Vector3.down * 0.35f + side * 0.3f) * V1Motor.Scale;
        }

        /// <summary>
        /// The snap sound plays only when a stuck zapper ends without zapping; the break sound and
        /// the particles play every time.
        /// </summary>
        public static void PlayEnd(byte state, Vector3 at, bool wasAttached) {
            if (state != ClientZapperState.Zapped && wasAttached) V1Sound.PlayAt("ROUK_ZapperSnap", at, 1);
            V1Sound.PlayAt("ROUK_ZapperBreak", at, 1);
            UkFx.Spawn("BreakParticleMetalSaw", at, Quaternion.identity, 1, 2);
        }

        void LateUpdate() {
            if (attached) {
                // Charge advances locally between server updates; the hum pitch rises from 1 to 2
                // over the five seconds.
                charge = Mathf.MoveTowards(charge, V1Zapper.ChargeTime, Time.deltaTime);
                if (hum) hum.pitch = 1f + charge / V1Zapper.ChargeTime; // a spark rising
            }
            if (!cable) return;
            // Without a known owner the cable has no start point, so it is hidden.
            if (!FindOwner()) { cable.enabled = false; return; }
            cable.enabled = true;
            var start = Gun();
            cable.SetPosition(0, start);
            cable.SetPosition(1, transform.position);
            // Length is divided by the scale so the colour thresholds match unscaled cable
            // distances.
            float length = Vector3.Distance(start, transform.position) / V1Motor.Scale;
            // grey by default, flashing black and white while the cable is
            // straining, and turning red as it is pulled past half its reach
            var color = new Color(0.5f, 0.5f, 0.5f);
            // While straining, the colour flips between black and white every 0.05 s. Otherwise t
            // = (20 − length) / 10 runs from red to grey: length 15 gives t = 0.5, halfway, and 20
            // or more is fully red because Lerp clamps t.
            if (breakTimer > 0)
                color = (breakTimer + Time.time) % 0.1f > 0.05f ? Color.black : Color.white;
            else if (length > 10) color = Color.Lerp(Color.red, color, (20 - length) / 10);
            cable.startColor = cable.endColor = color;
        }
    }
}
