/*
 * Runs one throw of a whip hook on the authoritative client as a four-phase machine. Throwing
 * moves a hook point along the fixed aim direction each tick and tests, in priority order, the
 * player's own rockets, the player's own cannonballs, interactables, enemies and terrain, bouncing
 * any coins it passes. Caught holds the hook until the key is released. Pulling then either asks
 * the server to drag a light enemy in or flies the player toward the hook. Returning reels the
 * hook back to the hand and ends the state. Server effects go out as network messages, and the
 * rope is mirrored through WhiplashVisual state codes 0 to 5. BeginReturn is the common exit that
 * stops loops and enemy pulls and unlocks movement.
 */
using System.Collections.Generic;
using EntityStates;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Projectile;
using ROUK.Common;
using ROUK.Debugging;
using ROUK.Movement;
using ROUK.Net;
using ROUK.Projectiles;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Hook;

public class WhiplashState : BaseSkillState
{
    /// <summary>
    /// Hook speed in units per second before scaling; at a 0.02 s tick with K of 1 the hook
    /// advances 5 units per tick.
    /// </summary>
    private const float ThrowSpeed = 250f;

    /// <summary>
    /// Longest rope before the throw gives up, measured from the body's position to the hook and
    /// multiplied by K.
    /// </summary>
    private const float MaxLength = 300f;

    private const float PullSpeed = 60f;

    /// <summary>
    /// Earliest state age at which releasing the key retracts a throw. HandPosition also reuses
    /// this value as the sideways hand offset.
    /// </summary>
    private const float MinThrowTime = 0.4f;

    private Phase phase;

    private Vector3 hookPoint;

    private Vector3 throwDir;

    private HurtBox caught;

    private Vector3 caughtOffset;

    private bool lightTarget;

    private bool terrainGrab;

    /// <summary>
    /// Starts true so the first tick can never look like a fresh press.
    /// </summary>
    private bool heldLastTick = true;

    private float returnTimer;

    /// <summary>
    /// Hook-to-hand distance in unscaled units at the moment the return began, floored at 25; it
    /// sets the reel speed.
    /// </summary>
    private float returnDistance;

    private GameObject caughtRocketVisual;

    private Quaternion caughtRocketRotation;

    /// <summary>
    /// Time spent in Pulling; both pull branches give up after 20 seconds.
    /// </summary>
    private float pullTimer;

    private WhiplashVisual visual;

    private AudioSource throwLoop;

    private AudioSource pullLoop;

    private AudioSource woosh;

    /// <summary>
    /// Stops the same coin from being bounced more than once during a single throw.
    /// </summary>
    private readonly HashSet<V1Coin> bouncedCoins = new HashSet<V1Coin>();

    /// <summary>
    /// Net id of the enemy a pull was requested for. Invalid means no pull is active, so
    /// StopEnemyPull sends its stop message only once.
    /// </summary>
    private NetworkInstanceId pulledEnemy = NetworkInstanceId.Invalid;

    private V1Motor v1;

    /// <summary>
    /// Shared character scale; every distance and speed below is multiplied by it.
    /// </summary>
    private static float K => V1Motor.Scale;

    /// <summary>
    /// Phases run in this order, but any phase can jump straight to Returning through BeginReturn.
    /// </summary>
    private enum Phase
    {
        Throwing,
        Caught,
        Pulling,
        Returning
    }

    /// <summary>
    /// The throw starts at the hand, and its direction is taken from the aim ray once here and then
    /// kept for the whole flight.
    /// </summary>
    public override void OnEnter()
    {
        base.OnEnter();
        v1 = GetComponent<V1Motor>();
        visual = GetComponent<WhiplashVisual>();
        global::ROUK.Common.V1Sound.Play("Play_bandit2_m2_alt_throw#WhipThrow", base.gameObject);
        throwLoop = global::ROUK.Common.V1Sound.StartLoop("ROUK_WhipThrowLoop", base.transform, Random.Range(0.9f, 1.1f));
        Ray aimRay = GetAimRay();
        hookPoint = HandPosition();
        throwDir = aimRay.direction;
        phase = Phase.Throwing;
        if (base.isAuthority && visual)
        {
            visual.SetLocalState(1, hookPoint);
        }
    }

    private Vector3 HandPosition()
    {
        return HandPosition(GetAimRay());
    }

    /// <summary>
    /// Places the hand 0.3·K below the aim origin and 0.4·K to the left of the aim. When aiming
    /// straight up the cross product is zero, so there is no sideways offset.
    /// </summary>
    public static Vector3 HandPosition(Ray aim)
    {
        return aim.origin + Vector3.down * 0.3f * K - Vector3.Cross(Vector3.up, aim.direction).normalized * MinThrowTime * K;
    }

    /// <summary>
    /// The rope is redrawn every frame on the authority, while the hook itself only moves in
    /// FixedUpdate.
    /// </summary>
    public override void Update()
    {
        base.Update();
        if ((bool)visual && base.isAuthority)
        {
            visual.UpdateLine(VisibleHand(), hookPoint);
        }
    }

    private Vector3 VisibleHand()
    {
        return VisibleHand(base.gameObject, GetAimRay());
    }

    /// <summary>The hand the rope is drawn from: the first-person viewmodel's hook hand when the
    /// body shows one, otherwise the fixed hand position derived from the aim ray.</summary>
    public static Vector3 VisibleHand(GameObject body, Ray aim)
    {
        // Prefers the viewmodel's hook hand so the first-person rope meets the drawn arm.
        Visuals.V1FirstPerson fp = body.GetComponent<Visuals.V1FirstPerson>();
        if ((bool)fp && (bool)fp.viewModel && fp.viewModel.TryHookHand(out var hand))
        {
            return hand;
        }
        return HandPosition(aim);
    }

    /// <summary>
    /// Only the authority simulates the hook; other clients only see the rope through the synced
    /// visual state.
    /// </summary>
    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (!base.isAuthority)
        {
            return;
        }
        float dt = Time.fixedDeltaTime;
        bool held = IsKeyDownAuthority() || DebugTools.holdHook;
        // Previous tick's held value, read by Pulling to detect a new press.
        bool wasHeld = heldLastTick;
        heldLastTick = held;
        switch (phase)
        {
            case Phase.Throwing:
            {
                // Releasing before 0.4 s does not retract, so a quick tap still sends the hook out
                // for a minimum time.
                if (!held && fixedAge >= MinThrowTime)
                {
                    BeginReturn();
                    return;
                }
                float step = ThrowSpeed * K * dt;
                // Hit radius grows with distance from the body. For example, at 30 units it is
                // min(2,5)·K+0.5; beyond 75 units it stays at 5·K+0.5.
                float radius = Mathf.Min(Vector3.Distance(base.transform.position, hookPoint) / 15f, 5f) * K + 0.5f;
                RaycastHit[] sphereCastAll = Physics.SphereCastAll(hookPoint, radius, throwDir, step, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
                HurtBox hurtBox = null;
                float enemyDist = float.MaxValue;
                RaycastHit[] array = sphereCastAll;
                for (int i = 0; i < array.Length; i++)
                {
                    RaycastHit hit = array[i];
                    HurtBox hb = hit.collider.GetComponent<HurtBox>();
                    // Keeps the nearest hurtbox that is alive, is not on the player's own body,
                    // and belongs to another team.
                    if ((bool)hb && (bool)hb.healthComponent && hb.healthComponent.alive && !(hb.healthComponent.body == base.characterBody) && hb.teamIndex != base.teamComponent.teamIndex && hit.distance < enemyDist)
                    {
                        hurtBox = hb;
                        enemyDist = hit.distance;
                    }
                }
                // Terrain uses a thin ray rather than the sphere, so the hook only stops on walls
                // directly on its line.
                bool hitTerrain = Physics.Raycast(hookPoint, throwDir, out var hitInfo, step, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
                // Coins are bounced but do not stop the hook; it keeps flying in the same tick.
                BounceCoins(radius, step);
                // A rocket or cannonball catch ends this tick at once through BeginReturn; only
                // when neither matches are interactables, enemies and terrain checked.
                if (!TryCatchRocket(radius, step) && !TryCatchCannonball(radius, step))
                {
                    // An interactable wins unless an enemy is strictly closer or terrain is more
                    // than 0.5 units nearer.
                    if (V1Config.WhiplashGrabsInteractables.Value && FindInteractable(step, out var grab) && !(hurtBox && grab.distance > enemyDist) && (!hitTerrain || !(grab.distance > hitInfo.distance + 0.5f)))
                    {
                        hookPoint = grab.point;
                        terrainGrab = true;
                        phase = Phase.Caught;
                        global::ROUK.Common.V1Sound.StopLoop(ref throwLoop);
                        global::ROUK.Common.V1Sound.Play("Play_captain_m2_tazer_impact", base.gameObject);
                        visual?.SetLocalState(2, hookPoint);
                    }
                    else if ((bool)hurtBox && (!hitTerrain || !(enemyDist > hitInfo.distance)))
                    {
                        Catch(hurtBox);
                    }
                    else if (hitTerrain)
                    {
                        hookPoint = hitInfo.point;
                        if (V1Config.WhiplashGrabsTerrain.Value)
                        {
                            terrainGrab = true;
                            phase = Phase.Caught;
                            global::ROUK.Common.V1Sound.Play("Play_captain_m2_tazer_impact", base.gameObject);
                            visual?.SetLocalState(2, hookPoint);
                        }
                        else
                        {
                            // With terrain grabbing off, hitting a wall just clinks and reels back
                            // in.
                            global::ROUK.Common.V1Sound.Play("ROUK_WhipClink", base.gameObject);
                            BeginReturn();
                        }
                    }
                    else
                    {
                        // Nothing was hit, so the hook advances a full step.
                        hookPoint += throwDir * step;
                        // Retracts once the hook is more than 300·K from the body.
                        if (!(Vector3.Distance(base.transform.position, hookPoint) <= MaxLength * K))
                        {
                            BeginReturn();
                        }
                    }
                }
                break;
            }
            case Phase.Caught:
                // A terrain or interactable hook stays where it is; an enemy hook follows the
                // hurtbox and retracts if the target dies.
                if (!terrainGrab)
                {
                    if (!caught || !caught.healthComponent || !caught.healthComponent.alive)
                    {
                        BeginReturn();
                        return;
                    }
                    hookPoint = caught.transform.TransformPoint(caughtOffset);
                }
                // The control is hold to throw, keep holding while caught, and release to pull.
                if (!held)
                {
                    StartPull();
                }
                break;
            case Phase.Pulling:
                // Pressing again during a pull cancels it and reels the hook back.
                if (held && !wasHeld)
                {
                    BeginReturn();
                    return;
                }
                Pull(dt);
                break;
            case Phase.Returning:
            {
                returnTimer += dt;
                // Reel speed is (100 + returnDistance/2)·K per second. At the minimum distance of
                // 25 this is 112.5·K; a hook 60 units out returns at 130·K.
                hookPoint = Vector3.MoveTowards(hookPoint, HandPosition(), (100f + returnDistance / 2f) * K * dt);
                if ((bool)caughtRocketVisual)
                {
                    caughtRocketVisual.transform.position = hookPoint;
                }
                // Ends on reaching the hand or after 4 seconds, whichever comes first.
                if (Vector3.Distance(hookPoint, HandPosition()) < 0.3f || returnTimer > 4f)
                {
                    if ((bool)caughtRocketVisual)
                    {
                        Destroy(caughtRocketVisual);
                        // Whether jump is held at the moment of the catch is passed to the rocket
                        // rider.
                        bool jump = base.inputBank && base.inputBank.jump.down;
                        GetComponent<V1RocketRider>()?.CatchHookedRocket(hookPoint, caughtRocketRotation, jump);
                    }
                    global::ROUK.Common.V1Sound.StopLoop(ref pullLoop);
                    global::ROUK.Common.V1Sound.Play("ROUK_WhipCatch", base.gameObject);
                    // State 5 hides the rope; WhiplashVisual clears it to 0 on its own after a
                    // short delay.
                    visual?.SetLocalState(5, hookPoint);
                    outer.SetNextStateToMain();
                }
                break;
            }
        }
    }

    /// <summary>
    /// Returns the nearest interactable hit along this tick's path. A hit counts when the
    /// collider's entity, or the collider or one of its parents, has an IInteractable.
    /// </summary>
    private bool FindInteractable(float step, out RaycastHit grab)
    {
        grab = default(RaycastHit);
        bool hit = false;
        RaycastHit[] sphereCastAll = Physics.SphereCastAll(hookPoint, 0.5f * K, throwDir, step, LayerIndex.CommonMasks.interactable, QueryTriggerInteraction.Collide);
        for (int i = 0; i < sphereCastAll.Length; i++)
        {
            RaycastHit candidate = sphereCastAll[i];
            if (!candidate.collider)
            {
                continue;
            }
            EntityLocator locator = candidate.collider.GetComponent<EntityLocator>();
            GameObject owner = (((bool)locator && (bool)locator.entity) ? locator.entity : candidate.collider.gameObject);
            if ((owner.GetComponent<IInteractable>() == null && candidate.collider.GetComponentInParent<IInteractable>() == null) || (hit && !(candidate.distance < grab.distance)))
            {
                continue;
            }
            grab = candidate;
            // SphereCastAll reports a zero point for colliders already inside the sphere at its
            // start, so the collider's bounds centre is used instead.
            if (grab.point == Vector3.zero)
            {
                grab.point = candidate.collider.bounds.center;
            }
            hit = true;
        }
        return hit;
    }

    /// <summary>
    /// Catches only rockets owned by this body. A rocket counts when its projection onto the throw
    /// line lies within [-radius, step+radius] and it is no more than radius+0.5·K from that line,
    /// which makes the test a capsule around this tick's travel.
    /// </summary>
    private bool TryCatchRocket(float radius, float step)
    {
        foreach (V1Rocket rocket in V1Rocket.instances)
        {
            if (!rocket)
            {
                continue;
            }
            ProjectileController controller = rocket.GetComponent<ProjectileController>();
            if ((bool)controller && !(controller.owner != base.gameObject))
            {
                Vector3 to = rocket.transform.position - hookPoint;
                float along = Vector3.Dot(to, throwDir);
                if (!(along < 0f - radius) && !(along > step + radius) && !((to - throwDir * along).magnitude > radius + 0.5f * K))
                {
                    caughtRocketRotation = rocket.transform.rotation;
                    hookPoint = rocket.transform.position;
                    NetworkIdentity identity = rocket.GetComponent<NetworkIdentity>();
                    if ((bool)identity)
                    {
                        NetMessages.Send(new ServerDestroyProjectile
                        {
                            requester = base.characterBody.networkIdentity.netId,
                            projectile = identity.netId
                        });
                    }
                    caughtRocketVisual = Visuals.UkFx.Spawn("Assets/Prefabs/Attacks and Projectiles/Rocket.prefab", hookPoint, caughtRocketRotation);
                    global::ROUK.Common.V1Sound.Play("Play_captain_m2_tazer_impact", base.gameObject);
                    BeginReturn();
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Loops over a copy of the coin list and bounces each unconsumed coin inside the same capsule
    /// used for rockets.
    /// </summary>
    private void BounceCoins(float radius, float step)
    {
        V1Coin[] array = V1Coin.instances.ToArray();
        foreach (V1Coin coin in array)
        {
            if (!coin || coin.consumed || bouncedCoins.Contains(coin))
            {
                continue;
            }
            Vector3 to = coin.transform.position - hookPoint;
            float along = Vector3.Dot(to, throwDir);
            if (!(along < 0f - radius) && !(along > step + radius) && !((to - throwDir * along).magnitude > radius + 0.5f * K))
            {
                bouncedCoins.Add(coin);
                // Bounce position is the coin's nearest point on the throw line, clamped so it is
                // never behind the hook.
                Vector3 position = hookPoint + throwDir * Mathf.Max(0f, along);
                coin.Rearm();
                global::ROUK.Common.V1Sound.Play("Play_bandit2_m2_alt_throw", coin.gameObject);
                NetworkIdentity identity = coin.GetComponent<NetworkIdentity>();
                if ((bool)identity)
                {
                    // The server is asked to bounce the coin straight up at 25·K.
                    NetMessages.Send(new ServerCoinBounce
                    {
                        coin = identity.netId,
                        position = position,
                        velocity = Vector3.up * 25f * K
                    });
                }
            }
        }
    }

    /// <summary>
    /// Catches only this body's own cannonball projectiles, using the same capsule test, and sends
    /// them back toward the hand instead of pulling the player.
    /// </summary>
    private bool TryCatchCannonball(float radius, float step)
    {
        foreach (ProjectileController controller in InstanceTracker.GetInstancesList<ProjectileController>())
        {
            if ((bool)controller && !(controller.owner != base.gameObject) && !(ProjectileCatalog.GetProjectilePrefab(controller.catalogIndex) != V1Projectiles.cannonball))
            {
                Vector3 to = controller.transform.position - hookPoint;
                float along = Vector3.Dot(to, throwDir);
                if (!(along < 0f - radius) && !(along > step + radius) && !((to - throwDir * along).magnitude > radius + 0.5f * K))
                {
                    hookPoint = controller.transform.position;
                    float baseDist = Vector3.Distance(hookPoint, HandPosition());
                    // Uses the same speed rule as reeling, in unscaled units. A ball 40·K away is
                    // sent at (100+20)·K toward the hand.
                    Vector3 velocity = (HandPosition() - hookPoint).normalized * (100f + baseDist / K / 2f) * K;
                    NetworkIdentity identity = controller.GetComponent<NetworkIdentity>();
                    if ((bool)identity)
                    {
                        NetMessages.Send(new ServerHookCannonball
                        {
                            ball = identity.netId,
                            velocity = velocity
                        });
                    }
                    global::ROUK.Common.V1Sound.Play("Play_captain_m2_tazer_impact", base.gameObject);
                    BeginReturn();
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Because the hook is placed at the hurtbox's own position, the stored local offset is the
    /// origin, so later TransformPoint calls track the hurtbox's position.
    /// </summary>
    private void Catch(HurtBox hb)
    {
        caught = hb;
        hookPoint = hb.transform.position;
        caughtOffset = hb.transform.InverseTransformPoint(hookPoint);
        CharacterBody body = hb.healthComponent.body;
        lightTarget = IsLight(body);
        phase = Phase.Caught;
        global::ROUK.Common.V1Sound.StopLoop(ref throwLoop);
        global::ROUK.Common.V1Sound.Play("Play_captain_m2_tazer_impact", base.gameObject);
        visual?.SetLocalState(2, hookPoint);
        // A short hit from one unit before the hook along the throw, filtered so it can only hit
        // the caught target. It deals half the damage stat, scaled by config, and applies no
        // force.
        new BulletAttack
        {
            owner = base.gameObject,
            weapon = base.gameObject,
            origin = hookPoint - throwDir,
            aimVector = throwDir,
            damage = damageStat * 0.5f * V1Config.DamageScale.Value,
            maxDistance = 3f,
            radius = 0.5f,
            procCoefficient = 0.2f,
            force = 0f,
            hitEffectPrefab = V1Assets.hitsparkSmall,
            isCrit = base.RollCrit(),
            falloffModel = BulletAttack.FalloffModel.None,
            filterCallback = ((BulletAttack b, ref BulletAttack.BulletHit hit) => (bool)hit.hitHurtBox && hit.hitHurtBox.healthComponent == hb.healthComponent)
        }.Fire();
    }

    /// <summary>
    /// A target counts as light only if it is not a champion or boss, does not ignore knockup, has
    /// the human hull, and weighs at most 200. A body with neither motor nor rigidbody is treated
    /// as 1000 and never counts.
    /// </summary>
    public static bool IsLight(CharacterBody body)
    {
        if (!body)
        {
            return false;
        }
        if (body.isChampion || body.isBoss)
        {
            return false;
        }
        if ((body.bodyFlags & CharacterBody.BodyFlags.IgnoreKnockup) != 0)
        {
            return false;
        }
        if (body.hullClassification != HullClassification.Human)
        {
            return false;
        }
        return ((bool)body.characterMotor ? body.characterMotor.mass : ((bool)body.rigidbody ? body.rigidbody.mass : 1000f)) <= 200f;
    }

    /// <summary>
    /// A light enemy is dragged in by the server, and only that case switches the visual to state
    /// 3. Any other catch leaves the player to be flown toward the hook by Pull.
    /// </summary>
    private void StartPull()
    {
        phase = Phase.Pulling;
        pullTimer = 0f;
        global::ROUK.Common.V1Sound.StopLoop(ref throwLoop);
        global::ROUK.Common.V1Sound.Play("ROUK_WhipPull", base.gameObject);
        pullLoop = global::ROUK.Common.V1Sound.StartLoop("ROUK_WhipPullLoop", base.transform, Random.Range(0.9f, 1.1f));
        woosh = global::ROUK.Common.V1Sound.Play("ROUK_WhipWoosh", base.gameObject);
        if (lightTarget && (bool)caught)
        {
            NetworkIdentity identity = caught.healthComponent.GetComponent<NetworkIdentity>();
            if ((bool)identity)
            {
                pulledEnemy = identity.netId;
                NetMessages.Send(new ServerPullBody
                {
                    puller = base.characterBody.networkIdentity.netId,
                    target = identity.netId,
                    speed = 60f * K
                });
            }
            visual?.SetLocalState(3, hookPoint);
        }
        // Sliding is stopped before a pull so the two movement modes don't overlap.
        if ((bool)v1 && v1.sliding)
        {
            v1.StopSlide();
        }
    }

    /// <summary>
    /// Runs once per tick in Pulling. Every ending goes through BeginReturn, which also stops any
    /// server-side enemy pull.
    /// </summary>
    private void Pull(float dt)
    {
        pullTimer += dt;
        if (lightTarget)
        {
            if (!caught || !caught.healthComponent || !caught.healthComponent.alive || pullTimer > 20f)
            {
                BeginReturn();
                return;
            }
            hookPoint = caught.transform.TransformPoint(caughtOffset);
            // The enemy has arrived once the hook is within 3·K+1 of the player's core.
            if (Vector3.Distance(hookPoint, base.characterBody.corePosition) < 3f * K + 1f)
            {
                BeginReturn();
            }
            return;
        }
        if (!terrainGrab)
        {
            if (!caught || !caught.healthComponent || !caught.healthComponent.alive)
            {
                BeginReturn();
                return;
            }
            hookPoint = caught.transform.TransformPoint(caughtOffset);
        }
        if (!base.characterMotor)
        {
            BeginReturn();
            return;
        }
        Vector3 toTarget = hookPoint - base.characterBody.corePosition;
        // Arrival distance is 1.5·K for terrain or 2·K for an enemy, plus the body radius, so
        // larger bodies stop sooner.
        float limit = (terrainGrab ? 1.5f : 2f) * K + base.characterBody.radius;
        if ((bool)base.inputBank && base.inputBank.jump.justPressed)
        {
            // Jumping mid-pull keeps momentum capped at 30·K and adds 15·K upward before letting
            // go.
            Vector3 keep = Vector3.ClampMagnitude(base.characterMotor.velocity, 30f * K);
            keep.y += 15f * K;
            base.characterMotor.velocity = keep;
            BeginReturn();
        }
        else if (toTarget.magnitude <= limit || pullTimer > 20f)
        {
            // The pop on arrival clears the ledge. With the hook 4 units above the core and K of
            // 1, the upward speed is 15+4 = 19.
            float rise = Mathf.Max(0f, hookPoint.y - base.characterBody.corePosition.y);
            base.characterMotor.velocity = Vector3.up * (15f * K + rise);
            base.characterMotor.Motor.ForceUnground();
            BeginReturn();
        }
        else
        {
            // Constant speed toward the hook. Movement stays locked until BeginReturn, Cancel or
            // OnExit clears it.
            base.characterMotor.velocity = toTarget.normalized * 60f * K;
            base.characterMotor.Motor.ForceUnground();
            if ((bool)v1)
            {
                v1.movementLocked = true;
            }
        }
    }

    /// <summary>
    /// Aborts the whole move immediately with no reel animation, but only on the authority.
    /// </summary>
    public void Cancel()
    {
        if (!base.isAuthority)
        {
            return;
        }
        StopEnemyPull();
        global::ROUK.Common.V1Sound.StopLoop(ref throwLoop);
        global::ROUK.Common.V1Sound.StopLoop(ref pullLoop);
        global::ROUK.Common.V1Sound.StopLoop(ref woosh);
        caught = null;
        if ((bool)v1)
        {
            v1.movementLocked = false;
        }
        visual?.SetLocalState(0, Vector3.zero);
        outer.SetNextStateToMain();
    }

    private void StopEnemyPull()
    {
        if (!(pulledEnemy == NetworkInstanceId.Invalid))
        {
            NetMessages.Send(new ServerPullBody
            {
                puller = base.characterBody.networkIdentity.netId,
                target = pulledEnemy,
                speed = 0f
            });
            pulledEnemy = NetworkInstanceId.Invalid;
        }
    }

    /// <summary>
    /// Safe to call again; later calls do nothing. It stops any enemy pull and loop sounds, drops
    /// the caught target and unlocks movement.
    /// </summary>
    private void BeginReturn()
    {
        if (phase == Phase.Returning)
        {
            return;
        }
        bool wasPulling = phase == Phase.Pulling;
        StopEnemyPull();
        phase = Phase.Returning;
        global::ROUK.Common.V1Sound.StopLoop(ref throwLoop);
        global::ROUK.Common.V1Sound.StopLoop(ref pullLoop);
        global::ROUK.Common.V1Sound.StopLoop(ref woosh);
        // Coming from a pull plays a closing sound; any other path starts the reel loop that
        // Returning later stops.
        if (wasPulling)
        {
            global::ROUK.Common.V1Sound.Play("ROUK_WhipPullDone", base.gameObject);
        }
        else
        {
            global::ROUK.Common.V1Sound.Play("ROUK_WhipPull", base.gameObject);
            pullLoop = global::ROUK.Common.V1Sound.StartLoop("ROUK_WhipPullLoop", base.transform, Random.Range(0.9f, 1.1f));
        }
        returnTimer = 0f;
        // Example: a hook 10·K away gives 10, which is raised to 25. A hook 80·K away gives 80.
        returnDistance = Mathf.Max(Vector3.Distance(HandPosition(), hookPoint) / K, 25f);
        caught = null;
        if ((bool)v1)
        {
            v1.movementLocked = false;
        }
        visual?.SetLocalState(4, hookPoint);
    }

    /// <summary>
    /// Cleans up for every way of leaving the state. State 5 is left alone so the visual can clear
    /// itself after its delay.
    /// </summary>
    public override void OnExit()
    {
        if ((bool)caughtRocketVisual)
        {
            Destroy(caughtRocketVisual);
        }
        global::ROUK.Common.V1Sound.StopLoop(ref throwLoop);
        global::ROUK.Common.V1Sound.StopLoop(ref pullLoop);
        global::ROUK.Common.V1Sound.StopLoop(ref woosh);
        if ((bool)v1)
        {
            v1.movementLocked = false;
        }
        if (base.isAuthority && (bool)visual && visual.localState != 5)
        {
            visual.SetLocalState(0, Vector3.zero);
        }
        base.OnExit();
    }

    /// <summary>
    /// Only Death-priority states can interrupt the hook.
    /// </summary>
    public override InterruptPriority GetMinimumInterruptPriority()
    {
        return InterruptPriority.Death;
    }
}
