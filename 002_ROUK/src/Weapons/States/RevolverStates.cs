/*
 * Fires the revolver's hitscan beams and runs what follows them: wall bounces, redirection through
 * thrown coins, and the shots that end a coin chain. FireBeam first lets CoreShots.OnBeam take the
 * beam, then TryCoin, and otherwise fires a straight bullet; a wall hit with bounces left starts a
 * Ricochet coroutine that calls FireBeam again 0.1s later. A coin hit runs the Chain coroutine,
 * which visits coins 0.1s apart and raises a chain count that scales the damage of the final shots
 * through CoinBonusPerChain. If the chain reaches a coin in its dead state, the count is stored on
 * that coin instead of being fired. The nested states Fire, ChargePierce, ThrowCoin and
 * ChargeSharp pick the damage, pierce, tracer and BeamKind for each attack. They share
 * V1WeaponController.instaClickPending with the chain: SLAB coin hits set it and InstaClick
 * consumes it.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using ROUK.Common;
using ROUK.Movement;
using ROUK.Projectiles;

namespace ROUK.Weapons.States
{
    // Revolver states.
    public static class RevolverStates
    {
        /// <summary>
        /// Damage coefficients, not flat damage: MakeBullet turns each one into damage through
        /// state.Coef.
        /// </summary>
        public const float Damage = 2.5f;
        public const float PierceDamage = 8f;
        public const float SharpDamage = 2.5f;
        public const float SharpDamageMax = 4f;
        public const float SlabDamage = 3.5f;
        public const float SlabSharpDamage = 6f;
        public const float SlabPierceDamage = 8f;

        // Per chained coin, per shot off a fired coin, on hold and charge.
        public const float CoinBonusPerChain = 0.25f;

        /// <summary>
        /// Optional debug sink that receives one text line per coin hit, deadcoin and coin shot;
        /// when null, the ?.Invoke calls do nothing.
        /// </summary>
        internal static System.Action<string> debugCoinHit;

        /// <summary>
        /// The kind decides how Chain treats coins: Normal, Piercer and Sharp split; Slab,
        /// SlabPiercer and Rail hit twice; Rail also damages enemies in front of the coin;
        /// Malicious is passed on to detonations.
        /// </summary>
        public enum BeamKind { Normal, Piercer, Sharp, Slab, SlabPiercer, Rail, Malicious }

        /// <summary>One hitscan: stop at the first enemy, else the world, and a coin on the way.</summary>
        internal static void FireBeam(V1WeaponState state, Ray ray, float coefficient, int pierce,
            GameObject tracer, int wallRicochets = 0, BeamKind kind = BeamKind.Normal)
        {
            // worldStop is the wall distance, capped at the 1000 range that bullets use; a value
            // under 1000 below means a wall was actually hit.
            CharacterBody body = state.Body;
            float worldStop = Physics.Raycast(ray, out RaycastHit worldHit, 1000f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                ? worldHit.distance : 1000f;

            // OnBeam gets the first say. For piercing beams (pierce above 1) the stop is the wall;
            // otherwise it is FirstStop's enemy distance, which may be float.MaxValue. A true
            // result ends the beam here.
            if (CoreShots.OnBeam(state, ray, worldStop, pierce > 1, pierce > 1 ? worldStop : FirstStop(ray, body), tracer, ray.origin, false,
                kind == BeamKind.Piercer || kind == BeamKind.SlabPiercer || kind == BeamKind.Sharp)) return;

            // A coin up to the wall takes the whole shot, so no straight bullet is fired and the
            // bounce count goes on with the coin chain instead.
            if (TryCoin(state, ray, worldStop, coefficient, pierce, tracer, kind, wallRicochets: wallRicochets)) return;

            FireStraight(state, ray, coefficient, pierce, tracer, false, null);

            // A coinless world hit can bounce too.
            if (wallRicochets > 0 && worldStop < 1000f
                && (pierce > 1 || FirstStop(ray, body) >= worldStop))
            {
                // A bounce needs a wall within range and either a piercing beam or no enemy in
                // front of the wall. The start point is nudged 0.1 along the normal so the next
                // cast does not begin inside the surface.
                Vector3 from = worldHit.point + worldHit.normal * 0.1f;
                Vector3 next = RicochetAim(from, Vector3.Reflect(ray.direction, worldHit.normal), body);
                // Static code cannot run coroutines, so the plugin instance hosts them. Passing
                // wallRicochets - 1 makes the bounces end: Sharp with 3 gives at most 3 bounces,
                // 0.1s apart.
                Plugin.Instance.StartCoroutine(Ricochet(state, new Ray(from, next), coefficient, pierce, tracer, wallRicochets - 1, kind));
            }
        }

        /// <summary>
        /// After the delay, it drops the bounce if the shooter is gone. Otherwise it re-enters
        /// FireBeam, so a bounce can again be taken by OnBeam, a coin or a further wall.
        /// </summary>
        private static IEnumerator Ricochet(V1WeaponState state, Ray ray, float coefficient, int pierce, GameObject tracer, int wallRicochets, BeamKind kind)
        {
            yield return new WaitForSeconds(0.1f);
            if (!state.Body || !state.Go) yield break;
            V1Sound.PlayAt("ROUK_BeamRicochet", ray.origin);
            FireBeam(state, ray, coefficient, pierce, tracer, wallRicochets, kind);
        }

        /// <summary>Distance to the first living enemy along the ray, or a huge number.</summary>
        private static float FirstStop(Ray ray, CharacterBody self)
        {
            // float.MaxValue stands for "no enemy", so callers' checks of the form ">= wall
            // distance" pass when nothing is in the way.
            float first = float.MaxValue;
            // The 0.35 radius matches MakeBullet's bullet radius. Collide keeps trigger hurtboxes,
            // and because the hits come unsorted, the loop takes the minimum distance among living
            // hurtboxes that belong to other teams.
            var hits = Physics.SphereCastAll(ray, 0.35f, 1000f, LayerIndex.entityPrecise.mask,
                QueryTriggerInteraction.Collide);
            foreach (RaycastHit hit in hits)
            {
                var hurtBox = hit.collider.GetComponent<HurtBox>();
                if (hurtBox && hurtBox.healthComponent && hurtBox.healthComponent.alive
                    && hurtBox.healthComponent.body != self
                    && hurtBox.teamIndex != self.teamComponent.teamIndex && hit.distance < first)
                    first = hit.distance;
            }
            return first;
        }

        /// <summary>Aims the first ricochet: at a coin in the path if one is near the line,
        /// else at the nearest enemy, else on along the reflected line.</summary>
        private static Vector3 RicochetAim(Vector3 from, Vector3 dir, CharacterBody self)
        {
            // Sight is checked against world geometry only, so bodies never block it.
            bool Visible(Vector3 to) => !Physics.Linecast(from, to, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);

            // A coin near the incoming line.
            float near = 5f * V1Motor.Scale;
            // near, the sideways tolerance, is reused for the enemy sphere cast below. The closest
            // qualifying coin is measured along the line, not by straight distance.
            V1Coin coin = null;
            float coinAlong = float.MaxValue;
            foreach (V1Coin c in V1Coin.instances)
            {
                // Coins that are destroyed, already consumed, in their dead state or not usable by
                // this body are never aimed at.
                if (!c || c.consumed || c.inDeadState || !c.UsableBy(self.gameObject)) continue;
                Vector3 to = c.transform.position - from;
                // along is the coin's projection onto the bounce direction; a value of zero or
                // less means the coin is behind the wall.
                float along = Vector3.Dot(to, dir);
                if (along <= 0) continue;
                // Perpendicular offset from the line: a coin 10 ahead and 3 to the side has along
                // 10 and offset 3, and is kept while near is at least 3.
                if ((to - dir * along).magnitude > near) continue;
                // The negated comparison keeps the coin with the smallest along among those in
                // clear sight.
                if (!(along < coinAlong) || !Visible(c.transform.position)) continue;
                coin = c;
                coinAlong = along;
            }
            if (coin) return (coin.transform.position - from).normalized;

            // The nearest visible enemy along the line.
            HurtBox enemy = null;
            Vector3 toEnemy = default;
            float enemyDist = float.MaxValue;
            // A sphere of radius near swept along the bounce line finds enemies; the nearest one
            // in sight wins.
            foreach (RaycastHit hit in Physics.SphereCastAll(from, near, dir, 1000f, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                var hurtBox = hit.collider.GetComponent<HurtBox>();
                if (!hurtBox || !hurtBox.healthComponent || !hurtBox.healthComponent.alive
                    || hurtBox.healthComponent.body == self || hurtBox.teamIndex == self.teamComponent.teamIndex
                    || !(hit.distance < enemyDist)) continue;
                // A sphere cast that starts overlapping a collider reports distance 0 and no
                // usable point, so the hurtbox position is used instead.
                Vector3 point = hit.distance > 0 ? hit.point : hurtBox.transform.position;
                if (Visible(point)) { enemy = hurtBox; toEnemy = point; enemyDist = hit.distance; }
            }
            // With no coin and no enemy, the plain reflection is kept.
            if (!enemy) return dir;

            // And the bounce prefers a visible core.
            HurtBoxGroup group = enemy.hurtBoxGroup;
            // A visible hurtbox flagged isSniperTarget on the same enemy wins over the hit point.
            // The first one in group order is taken, not the nearest.
            if (group)
                foreach (HurtBox b in group.hurtBoxes)
                    if (b && b.isSniperTarget && Visible(b.transform.position))
                        return (b.transform.position - from).normalized;
            return (toEnemy - from).normalized;
        }

        /// <summary>Sends the shot at a coin on the beam's path instead: plink, split, fire.</summary>
        internal static bool TryCoin(V1WeaponState state, Ray ray, float maxDistance, float coefficient,
            int pierce, GameObject tracer, BeamKind kind, DamageType? damageType = null, float proc = 1f,
            System.Action<Vector3> onShotEnd = null, int wallRicochets = 0)
        {
            // The coin search is limited to maxDistance, which is the wall distance when called
            // from FireBeam. distance is the distance to the coin along the ray.
            V1Coin coin = V1Coin.FindOnRay(ray, maxDistance, out float distance, state.Go);
            if (!coin) return false;

            bool rail = kind == BeamKind.Rail;
            // For every kind except Rail, an enemy in front of the coin makes this return false,
            // so the caller's straight shot hits that enemy.
            if (EnemyBefore(ray, distance, state.Body))
            {
                if (!rail) return false;
                // The Railgunner's beam hits the enemies on the way to the coin.
                var first = MakeBullet(state, ray, coefficient, null, V1Assets.hitsparkHeavy, proc);
                // The Rail pre-shot ends at the coin and is stopped only by the world, so its wide
                // 1.2 radius damages every enemy on the way.
                first.maxDistance = distance;
                first.stopperMask = LayerIndex.world.mask;
                first.radius = 1.2f;
                if (damageType.HasValue) first.damageType = new DamageTypeCombo(damageType.Value, DamageTypeExtended.Generic, DamageSource.Primary);
                first.Fire();
            }
            // A tracer is drawn to the coin before the chain starts. Returning true tells FireBeam
            // to skip its own bullet and bounce.
            SpawnTracer(tracer, state.Go, ray.origin, coin.transform.position);
            RicochetFromCoin(state, coin, coefficient, pierce, tracer, kind, damageType, proc, onShotEnd, wallRicochets);
            return true;
        }

        /// <summary>A plain hitscan: fires and returns where it ended.</summary>
        internal static Vector3 FireStraight(V1WeaponState state, Ray ray, float coefficient, int pierce, GameObject tracer,
            bool crit, DamageType? damageType, bool coinShot = false, float proc = 1f, bool coinPunch = false)
        {
            // Above 1 means piercing: pierce 1 stops at the first hit, while the Fire state's SLAB
            // pierce of 2 already takes the piercing path.
            int pierced = pierce;
            var bullet = MakeBullet(state, ray, coefficient, tracer, pierced > 1 ? V1Assets.hitsparkHeavy
                : V1Assets.hitsparkSmall, proc);
            // stopped captures the first hit point and is only set by the non-piercing callback.
            Vector3? stopped = null;
            // crit can only force a crit; false keeps the roll from state.Crit() in MakeBullet.
            if (crit) bullet.isCrit = true;
            if (coinShot) bullet.AddModdedDamageType(ItemCompat.CoinShot);
            if (coinPunch) bullet.AddModdedDamageType(ItemCompat.CoinPunch);
            // An explicit damage type replaces DT.Primary and is always tagged with
            // DamageSource.Primary.
            if (damageType.HasValue) bullet.damageType = new DamageTypeCombo(damageType.Value, DamageTypeExtended.Generic, DamageSource.Primary);
            if (pierced > 1) // The world stops the bullet; it passes up to the pierce count of enemies.
            {
                // The world stops piercing bullets but bodies do not, and the radius widens to
                // 0.6.
                bullet.stopperMask = LayerIndex.world.mask;
                bullet.radius = 0.6f;
                int hits = 0;
                bullet.hitCallback = delegate (BulletAttack b, ref BulletAttack.BulletHit hit)
                {
                    // The counter rises only on hurtbox hits. With pierce 3, the fourth and later
                    // hurtbox hits skip defaultHitCallback and deal no damage.
                    if (hit.hitHurtBox && ++hits > pierced) return false;
                    return BulletAttack.defaultHitCallback(b, ref hit);
                };
            }
            else bullet.hitCallback = delegate (BulletAttack b, ref BulletAttack.BulletHit hit)
            {
                // Only the first hit the callback sees is recorded as the end point.
                if (!stopped.HasValue) stopped = hit.point;
                return BulletAttack.defaultHitCallback(b, ref hit);
            };
            bullet.Fire();
            // If no hit point was recorded (always the case when piercing), the end is the wall
            // point, or the 1000 range point when no wall is hit. Coin shots use this end for
            // onShotEnd.
            return stopped ?? (Physics.Raycast(ray, out RaycastHit world, 1000f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                ? world.point : ray.GetPoint(1000f));
        }

        /// <summary>
        /// Shared bullet template: damage comes from state.Coef, crit from state.Crit, with no
        /// falloff, 1000 range, a 0.35 radius and smartCollision. The right muzzle anchors the
        /// tracer.
        /// </summary>
        private static BulletAttack MakeBullet(V1WeaponState state, Ray ray, float coefficient, GameObject tracer,
            GameObject hit, float proc = 1f) => new BulletAttack
        {
            owner = state.Go, weapon = state.Go,
            origin = ray.origin, aimVector = ray.direction,
            damage = state.Coef(coefficient), isCrit = state.Crit(), force = 400f, procCoefficient = proc,
            damageType = DT.Primary, falloffModel = BulletAttack.FalloffModel.None,
            tracerEffectPrefab = tracer, hitEffectPrefab = hit,
            muzzleName = "MuzzleRight", maxDistance = 1000f, radius = 0.35f, smartCollision = true
        };

        /// <summary>Whether an enemy sits in front of the distance: an enemy stops the shot.</summary>
        private static bool EnemyBefore(Ray ray, float distance, CharacterBody self)
        {
            // This scans a 0.3 sphere up to the coin distance and counts any other-team hurtbox
            // with a health component that is not this body's.
            foreach (RaycastHit hit in Physics.SphereCastAll(ray, 0.3f, distance, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                var hurtBox = hit.collider.GetComponent<HurtBox>();
                if (hurtBox && hurtBox.healthComponent && hurtBox.healthComponent.body != self
                    && hurtBox.teamIndex != self.teamComponent.teamIndex) return true;
            }
            return false;
        }

        /// <summary>Enemy hurtboxes near a point, nearest first, sight required.</summary>
        internal static List<HurtBox> FindTargets(Vector3 from, CharacterBody self, float range, int count)
        {
            // Enemy teams only, in line of sight of this body, sorted by distance, and one hurtbox
            // per entity.
            var search = new BullseyeSearch
            {
                searchOrigin = from,
                maxDistanceFilter = range,
                teamMaskFilter = TeamMask.GetEnemyTeams(self.teamComponent.teamIndex),
                filterByLoS = true,
                sortMode = BullseyeSearch.SortMode.Distance,
                filterByDistinctEntity = true,
                viewer = self
            };
            search.RefreshCandidates();
            // The filter is applied after RefreshCandidates, which builds the candidate list it
            // removes this body from.
            search.FilterOutGameObject(self.gameObject);
            // Keeps at most count results, nearest first; the list may be empty.
            return new List<HurtBox>(search.GetResults().Take(count));
        }

        /// <summary>
        /// The same search as FindTargets but returns only the nearest hurtbox, or null when there
        /// is none.
        /// </summary>
        internal static HurtBox FindTarget(Vector3 from, CharacterBody self, float range)
        {
            var search = new BullseyeSearch
            {
                searchOrigin = from,
                maxDistanceFilter = range,
                teamMaskFilter = TeamMask.GetEnemyTeams(self.teamComponent.teamIndex),
                filterByLoS = true,
                sortMode = BullseyeSearch.SortMode.Distance,
                filterByDistinctEntity = true,
                viewer = self
            };
            search.RefreshCandidates();
            search.FilterOutGameObject(self.gameObject);
            return search.GetResults().FirstOrDefault();
        }

        private static void RicochetFromCoin(V1WeaponState state, V1Coin first, float coefficient, int pierce,
            GameObject tracer, BeamKind kind, DamageType? damageType, float proc = 1f, System.Action<Vector3> onShotEnd = null, int wallRicochets = 0)
        {
            // The chain is hosted on the plugin so it can wait between coins.
            Plugin.Instance.StartCoroutine(Chain(state, first, coefficient, pierce, tracer, kind, damageType, proc, onShotEnd, wallRicochets));
        }

        private static IEnumerator Chain(V1WeaponState state, V1Coin first, float coefficient, int pierce,
            GameObject tracer, BeamKind kind, DamageType? damageType, float proc, System.Action<Vector3> onShotEnd, int wallRicochets)
        {
            // Coins already struck in this chain, so NextCoin never returns to them.
            var used = new HashSet<V1Coin>();
            V1Coin at = first;
            // The count starts from the coin's carriedChain, which Deadcoin raises, so a primed
            // coin adds its stored count.
            int chain = first.carriedChain;
            bool splits = kind == BeamKind.Piercer || kind == BeamKind.Normal || kind == BeamKind.Sharp;
            bool hitsTwice = kind == BeamKind.Slab || kind == BeamKind.SlabPiercer || kind == BeamKind.Rail;
            // Only Normal beams switch to the dedicated coin tracer, and only when it is loaded.
            GameObject coinBeam = kind == BeamKind.Normal && V1Assets.tracerCoin ? V1Assets.tracerCoin : tracer;
            // Slab splits stay on the beam's line as extra hits of the last shot.
            bool oneLine = kind == BeamKind.Slab || kind == BeamKind.SlabPiercer;
            // Counts the SLAB splits that become repeat hits on the final shot.
            int extraHits = 0;
            // Shared by every shot of this chain so the shots can agree on or spread over their
            // targets.
            var targeted = new HashSet<HealthComponent>();    // Slab: both shots meet at a different enemy each time.
            // Spots of split coins; each one fires its own shot when the chain ends.
            var splitsFrom = new List<Vector3>();             // Other splits fire shots of their own at the end.

            while (true)
            {
                // The count rises before use: a coin with carriedChain 0 gives chain 1.
                used.Add(at);
                chain++;
                debugCoinHit?.Invoke($"{kind} on coin age {at.age:F2} splits {at.splits} consumed {at.consumed} carried {at.carriedChain}");
                // A SLAB hit on a split coin arms the instant reload that InstaClick later
                // consumes.
                if ((kind == BeamKind.Slab || kind == BeamKind.SlabPiercer) && at.splits && state.Go.GetComponent<V1WeaponController>() is var wc && wc)
                    wc.instaClickPending = true; // SLAB on a split chamber click still reloads instantly.
                // Only splitting or twice-hitting kinds gain anything from a split coin.
                bool extra = (splits || hitsTwice) && at.splits;
                if (oneLine && extra) { extra = false; extraHits++; } // The line carries the extra hit.
                // The position is read before Consume, after which the coin may be gone.
                Vector3 spot = at.transform.position;
                at.Consume(state.Body);

                // A chained hit rings brighter and higher with every coin already struck.
                float rank = 1f + chain;
                // rank is 1 + chain, and pitch rises only above rank 2: chain 1 keeps pitch 1,
                // while chain 3 gives rank 4 and pitch 1.4.
                bool brighter = rank > 2f;
                V1Sound.Play("Play_railgunner_m2_headshot", at.gameObject, 1f,
                    brighter ? 1f + (rank - 2f) / 5f : 1f, brighter);
                V1Sound.Play("ROUK_CoinHitRing", at.gameObject, 1f, brighter ? 1f + (rank - 2f) / 5f : 1f, brighter);

                yield return new WaitForSeconds(0.1f);
                // If the shooter is destroyed during the wait, the chain stops with no further
                // shots.
                if (!state.Body || !state.Go) yield break;

                if (extra) splitsFrom.Add(spot);

                // The next coin must be unused, unconsumed, usable and within 80 units.
                V1Coin next = NextCoin(state, spot, used);
                if (!next)
                {
                    // At the end, every split fires, then the last coin fires with the SLAB extra
                    // hits.
                    foreach (Vector3 from in splitsFrom)
                        FireCoinShot(state, from, chain, coefficient, pierce, coinBeam, kind, damageType, proc, onShotEnd, targeted, hitsTwice, wallRicochets);
                    FireCoinShot(state, spot, chain, coefficient, pierce, coinBeam, kind, damageType, proc, onShotEnd, targeted, hitsTwice, wallRicochets, extraHits);
                    yield break;
                }
                SpawnTracer(coinBeam, state.Go, spot, next.transform.position);
                // A coin in its dead state receives the chain count instead of a final shot;
                // earlier splits still fire.
                if (next.inDeadState)
                {
                    foreach (Vector3 from in splitsFrom)
                        FireCoinShot(state, from, chain, coefficient, pierce, coinBeam, kind, damageType, proc, onShotEnd, targeted, hitsTwice, wallRicochets);
                    Deadcoin(next, chain);
                    yield break;
                }
                at = next;
            }
        }

        private static V1Coin NextCoin(V1WeaponState state, Vector3 from, HashSet<V1Coin> used)
        {
            // After sorting by squared distance, the predicate keeps the nearest coin only if it
            // is under 6400, that is within 80 units; otherwise it returns null.
            return V1Coin.instances.Where(c => c && !used.Contains(c) && !c.consumed && c.UsableBy(state.Go))
                .OrderBy(c => (c.transform.position - from).sqrMagnitude)
                .FirstOrDefault(c => (c.transform.position - from).sqrMagnitude < 6400f);
        }

        private static void Deadcoin(V1Coin coin, int chain)
        {
            // Stored values only grow: chain 3 leaves carriedChain at least 3 and power at least
            // 5.
            coin.carriedChain = Mathf.Max(coin.carriedChain, chain);
            coin.power = Mathf.Max(coin.power, 2f + chain);
            debugCoinHit?.Invoke($"deadcoin carried {coin.carriedChain} power {coin.power}");
        }

        /// <summary>A shot off a fired coin: a nearby explosive first, else the nearest target, else a random direction.</summary>
        private static void FireCoinShot(V1WeaponState state, Vector3 from, int chain, float coefficient, int pierce,
            GameObject tracer, BeamKind kind, DamageType? damageType, float proc, System.Action<Vector3> onShotEnd,
            HashSet<HealthComponent> targeted, bool hitsTwice, int wallRicochets = 0, int extraHits = 0)
        {
            bool malicious = kind == BeamKind.Malicious;
            // An explosive near the spot takes the shot: it is detonated, its position is
            // reported, and the shot fires no bullet and no bounce.
            var rocket = CoreShots.ExplosiveFor(state, from);
            if (rocket)
            {
                SpawnTracer(tracer, state.Go, from, rocket.transform.position);
                if (rocket is V1Rocket rocketShot) CoreShots.DetonateRocket(state, rocketShot, malicious);
                else CoreShots.Detonate(state, (ProjectileController)rocket, malicious);
                onShotEnd?.Invoke(rocket.transform.position);
                return;
            }
            // Up to 8 visible enemies within 150, nearest first.
            var targets = FindTargets(from, state.Body, 150f, 8);
            HurtBox target = null;
            // Twice-hitting kinds send their shot at an enemy already targeted by this chain. With
            // targets [A, B] and A targeted, they pick A, while other kinds pick B, or A if every
            // target is taken.
            if (hitsTwice) target = targets.FirstOrDefault(t => targeted.Contains(t.healthComponent));
            if (!target) target = targets.FirstOrDefault(t => !targeted.Contains(t.healthComponent)) ?? targets.FirstOrDefault();
            if (target) targeted.Add(target.healthComponent);
            debugCoinHit?.Invoke($"shot off a coin: {kind}, beam {(tracer ? tracer.name : "none")}, extra hits {extraHits}, at {(target ? target.healthComponent.name : "nothing")}");
            // With no target, the shot flies in a random direction.
            Vector3 aim = target ? (target.transform.position - from).normalized : Random.onUnitSphere;
            // For example, coefficient 2.5 at chain 3 gives 2.5 × 1.75 = 4.375.
            float damage = coefficient * (1f + CoinBonusPerChain * chain);
            Ray shot = new Ray(from, aim);
            Vector3 stop = FireStraight(state, shot, damage, pierce, tracer, false, damageType, coinShot: true, proc: proc);
            // SLAB extra hits repeat the same ray without a tracer.
            for (int i = 0; i < extraHits; i++)
                FireStraight(state, shot, damage, pierce, null, false, damageType, coinShot: true, proc: proc);
            onShotEnd?.Invoke(stop);
            // The bounce works as in FireBeam and keeps the chain-scaled damage.
            if (wallRicochets > 0 && Physics.Raycast(shot, out RaycastHit wall, 1000f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                && (pierce > 1 || FirstStop(shot, state.Body) >= wall.distance))
            {
                Vector3 from2 = wall.point + wall.normal * 0.1f;
                Vector3 next = RicochetAim(from2, Vector3.Reflect(aim, wall.normal), state.Body);
                Plugin.Instance.StartCoroutine(Ricochet(state, new Ray(from2, next), damage, pierce, tracer, wallRicochets - 1, kind));
            }
        }

        internal static void SpawnTracer(GameObject tracer, GameObject owner, Vector3 start, Vector3 end)
        {
            // A null tracer draws nothing. The effect runs from start to end and is sent over the
            // network.
            if (!tracer) return;
            EffectManager.SpawnEffect(tracer, new EffectData { origin = end, start = start }, true);
        }

        /// <summary>The weapon chamber's click on return: an instant reload. Returns
        /// the faster hold duration or -1 when no instaclick is pending.</summary>
        internal static float InstaClick(V1WeaponState state, V1WeaponController weapons, float attackSpeed)
        {
            // Returns -1 unless a click is pending, and clears the flag so that one pending click
            // gives one instant reload.
            if (!weapons || !weapons.instaClickPending) return -1f;
            weapons.instaClickPending = false;
            // The 0.01 floor keeps the division finite: attack speed 2 gives a 0.2335s hold.
            float duration = 0.467f / Mathf.Max(attackSpeed, 0.01f);
            weapons.readyAt = Time.time + duration;
            V1Sound.Play("ROUK_QuickTwirl", state.Go);
            V1Sound.PlayDelayed("ROUK_RevolverClick", state.Go, WeaponTiming.SlabTwirlClick / Mathf.Max(attackSpeed, 0.01f));
            weapons.NotifyInstaClick();
            return duration;
        }

        // Shoots over the shoulder then spins the chamber back. 0.514s for the revolver;
        // 1.189s for SLAB, with a chamber click.
        public class Fire : V1FireState
        {
            public bool slab;
            /// <summary>
            /// The state's duration comes from the SLAB or revolver shot timing.
            /// </summary>
            protected override float BaseDuration => slab ? WeaponTiming.SlabShot : WeaponTiming.RevolverShot;
            private bool instaClicked;
            public override void OnEnter()
            {
                if (weapons) weapons.instaClickPending = false;
                base.OnEnter();
                if (isAuthority && slab)
                {
                    // On the authority, a pending instant reload shortens this state; otherwise
                    // the normal chamber click is scheduled.
                    float hold = RevolverStates.InstaClick(this, weapons, attackSpeedStat);
                    if (hold >= 0f) { duration = hold; this.instaClicked = true; }
                    else V1Sound.PlayDelayed("ROUK_RevolverClick", gameObject, WeaponTiming.SlabClick / attackSpeedStat); // The chamber rotates.
                }
            }
            protected override void OnFireEffects()
            {
                var wv = weapons ? weapons.active : null;
                // SLAB has its own shot sound; a green active variant uses the marksman sound;
                // everything else uses the plain rifle sound.
                V1Sound.Play(slab ? "Play_bandit2_m1_rifle#SlabShot" : wv != null && wv.variant == WeaponVariant.Green ? "ROUK_RevolverMarksman" : "Play_bandit2_m1_rifle", gameObject);
                // Non-authority peers schedule the click here, because the OnEnter path that
                // schedules it runs only on the authority.
                if (slab && !isAuthority) V1Sound.PlayDelayed("ROUK_RevolverClick", gameObject, WeaponTiming.SlabClick / attackSpeedStat);
                Muzzleflash(V1Assets.muzzleSmall, "beam");
                Recoil(slab ? 2f : 1f);
            }
            /// <summary>
            /// The SLAB shot has pierce 2, so it takes FireStraight's piercing path.
            /// </summary>
            protected override void OnFire() => RevolverStates.FireBeam(this, GetAimRay(),
                slab ? SlabDamage : Damage, slab ? 2 : 1, slab ? V1Assets.tracerSlab : V1Assets.tracerRevolver, kind: slab ? BeamKind.Slab : BeamKind.Normal);
            internal bool DebugInstaClicked => instaClicked;
        }

        // Charged piercing shot. SLAB: more pierce and a longer delay.
        public class ChargePierce : V1WeaponState
        {
            public bool slab;
            private float charge;
            private bool fired;
            private AudioSource loop;
            public override void OnEnter() { base.OnEnter(); loop = V1Sound.StartLoop("Play_captain_m1_chargeStart", transform, 0f, 1f, true); }
            public override void OnExit() { V1Sound.StopLoop(ref loop); base.OnExit(); }
            public override void FixedUpdate()
            {
                base.FixedUpdate();
                // Charge fills at 1.75 per second times attack speed: about 0.57s at attack speed
                // 1.
                charge = Mathf.Min(1f, charge + Time.fixedDeltaTime * 1.75f * attackSpeedStat);
                // Volume rises from 0.25 to 0.75 and pitch from 0 to 0.5 as the charge fills.
                if (loop) { loop.volume = CoinBonusPerChain + charge * 0.5f; loop.pitch = charge * 0.5f; }
                if (weapons) weapons.altCharge = charge;
                // Other peers only update sound and the displayed charge.
                if (!isAuthority) return;

                // A full charge fires when secondary is released or primary is pressed, and fired
                // allows one shot. Releasing before a full charge returns to main without firing
                // or spending a charge.
                if (charge >= 1f && (!SecondaryDown || PrimaryDown) && !fired)
                {
                    fired = true;
                    weapons.charges.ConsumeUnit(WeaponCharges.Pool.Piercer);
                    V1Sound.Play(slab ? "ROUK_SlabSuper" : "Play_railgunner_m2_fire", gameObject);
                    Muzzleflash(V1Assets.muzzleBig, "beam");
                    Recoil(3f);
                    weapons.instaClickPending = false;
                    // SLAB pierces 6 enemies and the revolver 3.
                    RevolverStates.FireBeam(this, GetAimRay(), slab ? SlabPierceDamage : PierceDamage, slab ? 6 : 3,
                        slab ? V1Assets.tracerSlabSuper : V1Assets.tracerRevolverSuper, kind: slab ? BeamKind.SlabPiercer : BeamKind.Piercer);
                    weapons.NotifyAltFired(); weapons.Delay((slab ? WeaponTiming.SlabShot : WeaponTiming.RevolverShot) / attackSpeedStat);
                    // Without a pending instant reload, the SLAB plays its normal chamber click.
                    if (slab && RevolverStates.InstaClick(this, weapons, attackSpeedStat) < 0f)
                        V1Sound.PlayDelayed("ROUK_RevolverClick", gameObject, WeaponTiming.SlabClick / attackSpeedStat);
                    outer.SetNextStateToMain();
                }
                else if (charge < 1f && !SecondaryDown) outer.SetNextStateToMain();
            }
        }

        // Alt throws the coin, then a cooldown. SLAB throws harder.
        public class ThrowCoin : V1WeaponState
        {
            public bool slab;
            public override void OnEnter()
            {
                base.OnEnter();
                V1Sound.Play("Play_bandit2_m2_alt_throw", gameObject);
                weapons?.NotifyAltFired();
                // The sound and notification run on every peer; the spending and spawning run only
                // on the authority.
                if (!isAuthority) return;
                weapons.charges.Consume(WeaponCharges.Pool.Coins, 100f);
                Ray ray = GetAimRay();
                float k = K;
                // With k 1, no SLAB, a level aim and no movement, this is 20 forward plus 15 up, a
                // speed of 25; the shooter's own velocity is added.
                Vector3 vel = ray.direction * 20f * k * (slab ? 1.5f : 1f) + Vector3.up * 15f * k + (characterMotor ? characterMotor.velocity : Vector3.zero);
                ProjectileManager.instance.FireProjectile(new FireProjectileInfo
                {
                    projectilePrefab = V1Projectiles.coin,
                    position = ray.origin + Util.QuaternionSafeLookRotation(ray.direction) * Vector3.down * 0.5f * k,
                    rotation = Util.QuaternionSafeLookRotation(vel), owner = gameObject, damage = 0f, crit = false,
                    useSpeedOverride = true, speedOverride = vel.magnitude
                });
                // A fixed 0.21s cooldown follows every throw.
                outer.SetNextState(new Cooldown { duration = 0.21f });
            }
        }

        // Alt: twirl the chamber; the charge raises damage and each rotation adds a ricochet. SLAB: faster.
        public class ChargeSharp : V1WeaponState
        {
            public bool slab;
            private float charge;
            private AudioSource loop;
            public override void OnEnter() { base.OnEnter(); loop = V1Sound.StartLoop("ROUK_TwirlLoop", transform, 1f, 1f, true); }
            public override void OnExit() { V1Sound.StopLoop(ref loop); base.OnExit(); }
            public override void FixedUpdate()
            {
                base.FixedUpdate();
                // Charge fills at 0.75 per second (about 1.33s to full), or 7.5 for SLAB (about
                // 0.13s), times attack speed.
                charge = Mathf.Min(1f, charge + Time.fixedDeltaTime * (slab ? 7.5f : 0.75f) * attackSpeedStat);
                // Rotations run from 1 to 4: a charge of 0.6 gives floor(2.4) + 1 = 3 and a loop
                // pitch of 2.
                float rotations = Mathf.Min(3f, Mathf.Floor(charge * 4f)) + 1f; // Each quarter of the charge adds a rotation.
                if (loop) { loop.pitch = 0.5f + rotations / 2f; loop.volume = CoinBonusPerChain + charge * 0.5f; } // The held twirl swells with the charge.
                if (weapons) weapons.altCharge = charge;
                if (!isAuthority) return;
                // It fires on release, or on a primary press once the charge reaches 0.25.
                if (!SecondaryDown || (PrimaryDown && charge >= CoinBonusPerChain))
                {
                    // Releasing below 0.25 cancels without spending a charge.
                    if (charge < CoinBonusPerChain) { outer.SetNextStateToMain(); return; }
                    // Charge 0.25 gives 1 ricochet; a full charge gives 4, capped to 3.
                    int ricochets = Mathf.Min(3, Mathf.FloorToInt(charge * 4f)); // More rotations, more ricochets.
                    weapons.charges.ConsumeUnit(slab ? WeaponCharges.Pool.SlabSharpshooter : WeaponCharges.Pool.Sharpshooter);
                    V1Sound.Play("Play_railgunner_m2_alt_fire", gameObject);
                    Muzzleflash(V1Assets.muzzleBig, "beam");
                    Recoil(2f);
                    weapons.instaClickPending = false;
                    // SLAB uses a flat 6. Otherwise damage goes from 2.5 to 4 over the charge
                    // range 0.25 to 1, so 0.625 gives 3.25.
                    float damage = slab ? SlabSharpDamage : Mathf.Lerp(SharpDamage, SharpDamageMax, (charge - CoinBonusPerChain) / 0.75f);
                    // Pierce 6 or 3 takes the piercing path; SLAB uses the Slab kind here, not
                    // SlabPiercer.
                    RevolverStates.FireBeam(this, GetAimRay(), damage, slab ? 6 : 3, V1Assets.tracerSharp, ricochets, slab ? BeamKind.Slab : BeamKind.Sharp);
                    weapons.NotifyAltFired(); weapons.Delay(WeaponTiming.SharpshooterShot / attackSpeedStat);
                    // Without a pending instant reload, the SLAB plays the click at twirl timing.
                    if (slab && RevolverStates.InstaClick(this, weapons, attackSpeedStat) < 0f)
                        V1Sound.PlayDelayed("ROUK_RevolverClick", gameObject, WeaponTiming.SlabTwirlClick / attackSpeedStat);
                    outer.SetNextStateToMain();
                }
            }
        }
    }
}
