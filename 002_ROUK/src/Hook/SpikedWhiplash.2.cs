/*
 * Attaches a component to the Loader's yank-hook prefab and hooks two game methods so that, when a
 * body with a V1Motor fires that hook, the projectile starts from a computed hand position aimed
 * at whatever the original aim ray hits, and the stock fire sound is muted. At runtime each hook
 * instance checks its owner once in LateUpdate. For V1Motor owners it hides the stock rope lines,
 * maps the hook's entity state to a small state code, plays the matching throw, pull and return
 * sounds, and drives the owner's WhiplashVisual line. Disabling or destroying an instance plays a
 * catch sound and moves the visual to state 5.
 */
using System;
using UnityEngine;
using RoR2;
using EntityStates;
using RoR2.Projectile;
using ROUK.Common;
using ROUK.Visuals;

namespace ROUK.Hook
{
    public class SpikedWhiplash : MonoBehaviour
    {
        private static GameObject hookPrefab;
        /// <summary>
        /// Holds the owner's aim ray only while FireHook.OnEnter runs for a V1Motor body with
        /// effective authority, and is null otherwise, so the FireProjectile hook rewrites only
        /// hooks launched from inside that call.
        /// </summary>
        private static Ray? firingAim;

        private ProjectileController controller;
        private ProjectileGrappleController grapple;
        private ProjectileStickOnImpact stick;
        private EntityStateMachine machine;
        private CharacterBody owner;
        private WhiplashVisual visual;
        private V1FirstPerson firstPerson;
        private Collider hookCollider;

        /// <summary>
        /// checkedOwner makes the owner lookup in Begin run once per enable cycle; tracking records
        /// that the owner has a V1Motor, and CatchBack clears both.
        /// </summary>
        private bool tracking, checkedOwner;

        /// <summary>
        /// Last state code that sounds were played for: 1 after Begin, then 3 or 4 as PlaySounds
        /// sees changes.
        /// </summary>
        private byte soundState;
        private AudioSource throwLoop, pullLoop, woosh;

        public static void Init()
        {
            try
            {
                hookPrefab = V1Assets.Load<GameObject>("RoR2/Base/Loader/LoaderYankHook.prefab");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("ROUK: Spiked Fist hook didn't load: " + e.Message);
            }
            // Putting the component on the prefab means every spawned hook carries it, including
            // the Loader's own, so Begin has to sort owners at runtime.
            if (hookPrefab && !hookPrefab.GetComponent<SpikedWhiplash>())
            {
                hookPrefab.AddComponent<SpikedWhiplash>();
            }
            On.EntityStates.Loader.FireHook.OnEnter += delegate(On.EntityStates.Loader.FireHook.orig_OnEnter orig, EntityStates.Loader.FireHook self)
            {
                CharacterBody owner = self.outer ? self.outer.commonComponents.characterBody : null;
                bool ukFiring = owner && owner.GetComponent<Movement.V1Motor>();
                if (ukFiring && owner.inputBank && owner.hasEffectiveAuthority)
                {
                    firingAim = owner.inputBank.GetAimRay();
                }
                // The static sound string is saved, blanked for V1Motor owners, and restored in
                // finally so later Loader casts keep their sound even if orig throws.
                string fireSound = EntityStates.Loader.FireHook.fireSoundString;
                if (ukFiring)
                {
                    EntityStates.Loader.FireHook.fireSoundString = "";
                }
                try
                {
                    orig(self);
                }
                finally
                {
                    firingAim = null;
                    EntityStates.Loader.FireHook.fireSoundString = fireSound;
                }
            };
            On.RoR2.Projectile.ProjectileManager.FireProjectile_FireProjectileInfo += delegate(On.RoR2.Projectile.ProjectileManager.orig_FireProjectile_FireProjectileInfo orig, ProjectileManager self, FireProjectileInfo info)
            {
                if (firingAim.HasValue && hookPrefab && info.projectilePrefab == hookPrefab)
                {
                    Ray aim = new Ray(info.position, info.rotation * Vector3.forward);
                    float range = hookPrefab.GetComponent<ProjectileGrappleController>()?.maxTravelDistance ?? 100f;
                    // The aim point is the first bullet-mask hit along the projectile's original
                    // direction within maxTravelDistance (100 if the prefab has no grapple
                    // controller), or the far end of that range on a miss.
                    Vector3 aimPoint = Physics.Raycast(aim, out RaycastHit aimHit, range, LayerIndex.CommonMasks.bullet, QueryTriggerInteraction.Ignore) ? aimHit.point : aim.GetPoint(range);
                    Vector3 hand = WhiplashState.HandPosition(firingAim.Value);
                    // The hand start is used only when no world geometry lies between the original
                    // muzzle and the hand, and when the hand is more than 0.1 units from the aim
                    // point, so LookRotation never gets a near-zero vector; a hand 0.05 units away
                    // gives 0.0025, and the launch is left unchanged.
                    bool clear = !Physics.Linecast(aim.origin, hand, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
                    if (clear && (aimPoint - hand).sqrMagnitude > 0.01f)
                    {
                        info.position = hand;
                        info.rotation = Quaternion.LookRotation(aimPoint - hand);
                    }
                }
                orig(self, info);
            };
        }

        private void Awake()
        {
            controller = GetComponent<ProjectileController>();
            grapple = GetComponent<ProjectileGrappleController>();
            stick = GetComponent<ProjectileStickOnImpact>();
            machine = GetComponent<EntityStateMachine>();
            hookCollider = GetComponent<Collider>();
        }

        /// <summary>
        /// Returns whether this instance drives the ROUK visuals. While controller.owner is still
        /// unset it returns false without caching, so the check repeats on the next frame; after
        /// that, the first answer is reused.
        /// </summary>
        private bool Begin()
        {
            if (checkedOwner)
            {
                return tracking;
            }
            if (!controller || !controller.owner)
            {
                return false;
            }
            checkedOwner = true;
            owner = controller.owner.GetComponent<CharacterBody>();
            bool ours = owner && owner.GetComponent<Movement.V1Motor>();
            // Owners without a V1Motor get the stock grapple and stick sounds back; V1Motor owners
            // get them blanked.
            LoaderSounds(!ours);
            if (!ours)
            {
                return false;
            }
            visual = owner.GetComponent<WhiplashVisual>();
            firstPerson = owner.GetComponent<V1FirstPerson>();
            tracking = true;
            if (Local)
            {
                visual.SetLocalState(1, transform.position);
            }
            soundState = 1;
            _ = V1Sound.Play("Play_bandit2_m2_alt_throw#WhipThrow", owner.gameObject, 1f, 1f, false);
            throwLoop = V1Sound.StartLoop("ROUK_WhipThrowLoop", owner.transform, UnityEngine.Random.Range(0.9f, 1.1f), 1f, false);
            return true;
        }

        // the projectile's own grapple audio rides the projectile object, sounding over the UK version: swap it off (back on for the loader's own cast), stop what's already playing when it changes hands
        private void LoaderSounds(bool on)
        {
            // The prefab's components are the source of the stock sound strings when they are
            // restored on this instance.
            ProjectileGrappleController hookGrapple = hookPrefab ? hookPrefab.GetComponent<ProjectileGrappleController>() : null;
            ProjectileStickOnImpact hookStick = hookPrefab ? hookPrefab.GetComponent<ProjectileStickOnImpact>() : null;
            if (grapple && hookGrapple)
            {
                grapple.exitSoundString = on ? hookGrapple.exitSoundString : "";
            }
            if (stick && hookStick)
            {
                stick.stickSoundString = on ? hookStick.stickSoundString : "";
            }
            if (!on && grapple && grapple.ropeEndTransform)
            {
                AkSoundEngine.StopAll(grapple.ropeEndTransform.gameObject);
            }
        }

        /// <summary>
        /// Acts only on a change of state. Entering 3 stops the throw loop, plays impact, pull and
        /// woosh, and restarts the pull loop. Entering 4 stops everything, then plays pull-done
        /// after reeling, or pull plus a new pull loop when the hook goes straight from flight to
        /// returning. A change back to 1 plays nothing.
        /// </summary>
        private void PlaySounds(byte state)
        {
            if (state == soundState)
            {
                return;
            }
            byte was = soundState;
            soundState = state;
            if (state == 3)
            {
                V1Sound.StopLoop(ref throwLoop);
                _ = V1Sound.Play("Play_captain_m2_tazer_impact", owner.gameObject, 1f, 1f, false);
                _ = V1Sound.Play("ROUK_WhipPull", owner.gameObject, 1f, 1f, false);
                V1Sound.StopLoop(ref pullLoop);
                pullLoop = V1Sound.StartLoop("ROUK_WhipPullLoop", owner.transform, UnityEngine.Random.Range(0.9f, 1.1f), 1f, false);
                woosh = V1Sound.Play("ROUK_WhipWoosh", owner.gameObject, 1f, 1f, false);
            }
            else if (state == 4)
            {
                StopSounds();
                if (was == 3)
                {
                    _ = V1Sound.Play("ROUK_WhipPullDone", owner.gameObject, 1f, 1f, false);
                }
                else
                {
                    _ = V1Sound.Play("ROUK_WhipPull", owner.gameObject, 1f, 1f, false);
                    pullLoop = V1Sound.StartLoop("ROUK_WhipPullLoop", owner.transform, UnityEngine.Random.Range(0.9f, 1.1f), 1f, false);
                }
            }
        }

        private void StopSounds()
        {
            V1Sound.StopLoop(ref throwLoop);
            V1Sound.StopLoop(ref pullLoop);
            V1Sound.StopLoop(ref woosh);
        }

        private bool Local => visual && visual.isLocalAuthority;

        // 1 flying, 3 reeling, 4 returning — read off the vanilla state machine; a stuck hook counts as reeling
        private byte State()
        {
            // Compares state class names as strings, and uses an empty name when there is no
            // machine. If no known name matches, a stuck hook reads as 3, a disabled collider as
            // 4, and anything else as 1.
            string name = machine && machine.state != null ? machine.state.GetType().Name : "";
            if (name == "ReturnState")
            {
                return 4;
            }
            if (name == "GripState" || name == "YankState")
            {
                return 3;
            }
            if (name == "FlyState")
            {
                return 1;
            }
            if (stick && stick.stuck)
            {
                return 3;
            }
            return hookCollider && !hookCollider.enabled ? (byte)4 : (byte)1;
        }

        private void LateUpdate()
        {
            if (!Begin())
            {
                return;
            }
            // The stock line renderers on the projectile, the rope end and the ghost are switched
            // off every frame that this instance is tracking.
            HideRopes(gameObject);
            if (grapple && grapple.ropeEndTransform)
            {
                HideRopes(grapple.ropeEndTransform.gameObject);
            }
            ProjectileGhostController ghost = controller ? controller.ghost : null;
            if (ghost)
            {
                HideRopes(ghost.gameObject);
            }
            byte state = State();
            PlaySounds(state);
            // Everything below touches the owner's visual, so it runs only for the local
            // authority.
            if (!Local)
            {
                return;
            }
            // The visual gets a new state only when it differs, with the hook's current position.
            if (state != visual.localState)
            {
                visual.SetLocalState(state, transform.position);
            }
            // Without an input bank, the aim falls back to a ray from the body core along the
            // body's forward axis.
            Ray aimRay = owner.inputBank ? owner.inputBank.GetAimRay() : new Ray(owner.corePosition, owner.transform.forward);
            visual.UpdateLine(WhiplashState.VisibleHand(owner.gameObject, aimRay), transform.position);
            // The ghost's renderers are hidden whenever the first-person view model reports a hook
            // hand, so the hook is not drawn twice.
            bool handShown = firstPerson && firstPerson.viewModel && firstPerson.viewModel.TryHookHand(out _);
            if (ghost)
            {
                foreach (Renderer ghostRenderer in ghost.GetComponentsInChildren<Renderer>())
                {
                    ghostRenderer.enabled = !handShown;
                }
            }
        }

        private static void HideRopes(GameObject go)
        {
            foreach (LineRenderer lr in go.GetComponentsInChildren<LineRenderer>())
            {
                lr.enabled = false;
            }
        }

        private void OnDisable()
        {
            CatchBack();
        }

        private void OnDestroy()
        {
            CatchBack();
        }

        /// <summary>
        /// checkedOwner is cleared first so a re-enabled instance checks its owner again. Because
        /// tracking is reset, the second call from OnDisable and OnDestroy returns early, and the
        /// catch sound plays once. The visual moves to 5 unless it already sits at 0 or 5.
        /// </summary>
        private void CatchBack()
        {
            checkedOwner = false;
            if (!tracking)
            {
                return;
            }
            tracking = false;
            StopSounds();
            if (owner)
            {
                _ = V1Sound.Play("ROUK_WhipCatch", owner.gameObject, 1f, 1f, false);
            }
            if (Local && visual.localState != 0 && visual.localState != 5)
            {
                visual.SetLocalState(5, transform.position);
            }
        }
    }
}
