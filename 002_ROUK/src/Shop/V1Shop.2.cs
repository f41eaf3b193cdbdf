/*
 * Spawns a networked weapon-shop terminal on the server near the first player-controlled body with
 * a V1Motor in each stage, once that body has landed, and builds its model from a dormant
 * template. The template's canvas becomes a menu of main, weapons and per-weapon windows. Each
 * frame, Update checks whether the local player stands in a zone in front of the screen. Entering
 * or leaving that zone flips the shop state, the shop music and a level-music fade. While the
 * player is inside, the screen centre acts as a cursor over the registered clickables, and a
 * skill1 press fires the one under it. Clicks switch panels or send buy, equip and reorder
 * requests through NetMessages, and Refresh redraws the open window from V1Arsenal state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.UI;
using RoR2.Projectile;
using ROUK.Common;
using ROUK.Movement;
using ROUK.Net;
using ROUK.Survivor;
using ROUK.UkAssets;
using ROUK.Visuals;
using ROUK.Weapons;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ROUK.Shop
{
    // The weapon-shop terminal: the Shop level model with its canvas, spawned
    // once per stage, with a working menu for buying, equipping and ordering
    // weapons, and its own music.
    public class V1Shop : MonoBehaviour
    {
        /// <summary>
        /// The network-registered clone made in Init; every spawn path instantiates it and passes
        /// it to NetworkServer.Spawn.
        /// </summary>
        public static GameObject prefab;
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at the destroyed instance;
        /// spawn paths destroy it before placing a new one, and OnBuyResult refreshes it.
        /// </summary>
        private static V1Shop current;
        /// <summary>
        /// Server-side guard reset at each stage start and set by the first qualifying body, so
        /// later bodies in the same stage start no second spawn.
        /// </summary>
        private static bool spawnedThisStage;

        private GameObject visual;
        private Transform screen;

        /// <summary>
        /// Multiplied by V1Scale in InZone, so the zone grows with the body size.
        /// </summary>
        private const float ZoneRadius = 5.8f;
        private bool wasInZone;
        /// <summary>
        /// Starts true so that a button already held on the first frame reads as held rather than
        /// as a fresh press.
        /// </summary>
        private bool clickHeld = true;
        /// <summary>
        /// Counts down in Update; at zero Refresh runs and the timer restarts at 0.25, giving four
        /// redraws a second.
        /// </summary>
        private float refreshTimer;
        private const float MusicVolume = 0.6f;
        private const float JingleVolume = 0.5f;
        // How far into the jingle the looped music starts.
        private const float JingleEndTime = 2.5f;
        /// <summary>
        /// Created on first entry to the zone; its pitch doubles as the fade, 0 being paused and 1
        /// full speed.
        /// </summary>
        private AudioSource music;
        private AudioSource jingle;
        private Coroutine musicRoutine;
        /// <summary>
        /// Makes the jingle play only on the first visit to this terminal instance.
        /// </summary>
        private bool hasEntered;

        // The menu: every clickable element, one window per weapon button.
        private readonly List<Clickable> clickables = new List<Clickable>();
        private readonly List<Window> windows = new List<Window>();
        /// <summary>
        /// The clickable whose image is currently brightened; Hover restores its saved colour when
        /// it changes.
        /// </summary>
        private Clickable hovered;
        private GameObject mainMenu;
        private GameObject tip;
        private GameObject weaponsTab;
        private GameObject moneyDisplay;
        private TMP_Text moneyText;
        /// <summary>
        /// Null while no weapon window is shown, in which case Refresh updates the money text and
        /// stops.
        /// </summary>
        private Window openWindow;
        // Debug spawns skip the drop and stand still.
        private bool noDrop;
        private V1MusicTab musicTab;
        /// <summary>
        /// Static, so it is shared by every terminal; SetInShop compares against it and pushes only
        /// changes to the weapon controller.
        /// </summary>
        private static bool inShop;
        // The level music fades towards this while the player is at the terminal.
        private float levelMusicTarget = 1f;
        /// <summary>
        /// The last fraction sent to V1Jukebox; static, so a new terminal continues from whatever
        /// an old one left.
        /// </summary>
        private static float levelMusic = 1f;

        // ----------------------------------------- spawning and prefab setup

        private static float V1Scale()
        {
            // Ratio of the body prefab's capsule height to 3.5: a height of 7 gives 2, doubling
            // the model, the zone and the spawn clearance. Without a prefab or capsule it falls
            // back to V1Motor.Scale.
            CapsuleCollider capsule = ROUK.Survivor.V1Content.bodyPrefab
                ? ROUK.Survivor.V1Content.bodyPrefab.GetComponent<CapsuleCollider>()
                : null;
            return capsule ? capsule.height / 3.5f : V1Motor.Scale;
        }

        public static void Init()
        {
            // One spawn per stage, and only when a V1 is in the run.
            GameObject holder = new GameObject("V1ShopTerminal");
            // The local holder is a throwaway carrier for the components; it is not the static
            // template holder.
            holder.AddComponent<NetworkIdentity>();
            holder.AddComponent<V1Shop>();
            // The clone is registered for network spawning, and the original is destroyed straight
            // away so only the clone remains.
            prefab = PrefabAPI.InstantiateClone(holder, "V1ShopTerminal", true);
            Object.DestroyImmediate(holder);

            // Loads the template at each run start, ahead of any spawn; Build calls Prewarm again,
            // and that call returns at once when the template already exists.
            Run.onRunStartGlobal += _ => Prewarm();
            Stage.onServerStageBegin += _ => spawnedThisStage = false;
            CharacterBody.onBodyStartGlobal += body =>
            {
                // Only the server spawns. The body must be player-controlled and carry a V1Motor.
                // The flag is set before the coroutine starts, so a second body starting in the
                // same stage is ignored.
                if (!NetworkServer.active || spawnedThisStage || !body || !body.isPlayerControlled
                    || !body.GetComponent<V1Motor>())
                {
                    return;
                }
                spawnedThisStage = true;
                // The coroutine runs on V1Sound's runner because no shop instance exists yet to
                // host it.
                V1Sound.Runner.instance.StartCoroutine(SpawnWhenLanded(body));
            };
        }

        /// <summary>
        /// Polls every 0.25 s while the body rides a vehicle, lacks a motor or is airborne. After
        /// 10 s, that is 40 polls, it spawns wherever the body is. If the body is gone by then,
        /// nothing spawns and the stage stays marked as spawned.
        /// </summary>
        private static IEnumerator SpawnWhenLanded(CharacterBody body)
        {
            float waited = 0f;
            while (waited < 10f && body && (body.currentVehicle || !body.characterMotor || !body.characterMotor.isGrounded))
            {
                yield return new WaitForSeconds(0.25f);
                waited += 0.25f;
            }
            if (body)
            {
                SpawnNear(body.footPosition);
            }
        }

        // The model is loaded once into a dormant template and instantiated
        // on demand.
        private static GameObject template;
        /// <summary>
        /// Kept inactive and persistent across scene loads, so the template under it stays hidden
        /// and survives stage changes.
        /// </summary>
        private static Transform holder;

        private static void Prewarm()
        {
            if (template || !UkAssetLoader.available)
            {
                return;
            }
            try
            {
                // Returns quietly when the asset is missing, leaving the template null, so Build
                // later produces no visual.
                GameObject source = UkAssetLoader.Load<GameObject>("Assets/Prefabs/Levels/Shop.prefab");
                if (!source)
                {
                    return;
                }
                // A dormant home for the template, so it doesn't show up or
                // get torn down between scenes.
                holder = new GameObject("ROUK_ShopTemplate").transform;
                holder.gameObject.SetActive(false);
                Object.DontDestroyOnLoad(holder.gameObject);
                template = Object.Instantiate(source, holder);
                template.name = "ShopVisual";
                UkV1Prefabs.Sanitize(template, 0, false, true, true, false);
                foreach (Collider collider in template.GetComponentsInChildren<Collider>(true))
                {
                    // The colliders join the world layer, so the world-mask raycast and sphere
                    // checks in SpawnNear and InZone's surroundings treat the terminal as level
                    // geometry.
                    collider.gameObject.layer = LayerIndex.world.intVal;
                }
                UkFx.Solidify(template);
                // Every mesh of the terminal casts shadows.
                foreach (MeshRenderer mesh in template.GetComponentsInChildren<MeshRenderer>(true))
                {
                    mesh.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                }
                // Materials at queue 2500 or below, other than the game's own
                // Hopoo shaders, are moved into the transparent pass.
                foreach (MeshRenderer mesh in template.GetComponentsInChildren<MeshRenderer>(true))
                {
                    Material[] materials = mesh.sharedMaterials;
                    for (int i = 0; i < materials.Length; i++)
                    {
                        if (materials[i] && materials[i].renderQueue <= 2500 && materials[i].shader
                            && !materials[i].shader.name.StartsWith("Hopoo"))
                        {
                            // The material is copied before its queue changes, so the loaded
                            // source asset is left untouched; for example, a material at queue
                            // 2000 becomes a copy at 2501.
                            materials[i] = new Material(materials[i]) { renderQueue = 2501 };
                        }
                    }
                    mesh.sharedMaterials = materials;
                }
                // Every weapon's UI icon, loaded here rather than on the first
                // open of the shop (which is mid-battle and already busy)
                foreach (WeaponDef weapon in WeaponCatalog.all)
                {
                    // Icon caches each sprite by name, so the later calls from Refresh are
                    // dictionary hits.
                    Icon(weapon);
                }
            }
            catch (Exception e)
            {
                // Errors are logged rather than thrown. If the failure comes before the template
                // is assigned, Build finds no template and the terminal stays without a visual.
                Plugin.Log.LogError("ROUK shop: couldn't load the terminal: " + e);
            }
        }

        // The terminal shouldn't turn up for a run that never has a V1.
        private static bool AnyV1()
        {
            // Looks at the current body of every player master, so it only sees V1 players who are
            // alive at the moment of the check.
            foreach (PlayerCharacterMasterController controller in PlayerCharacterMasterController.instances)
            {
                CharacterBody body = controller && controller.master ? controller.master.GetBody() : null;
                if (body && body.GetComponent<V1Motor>())
                {
                    return true;
                }
            }
            return false;
        }

        // Places the terminal on open ground a few metres from the given point,
        // facing it.
        private static void SpawnNear(Vector3 center)
        {
            // Runs only on the server and only when some player currently has a V1 body.
            if (!NetworkServer.active || !AnyV1())
            {
                return;
            }
            if (current)
            {
                // One terminal per area: keep the existing one if it's close,
                // otherwise replace it.
                bool sameArea = (current.transform.position - center).sqrMagnitude < 1600f;
                if (sameArea)
                {
                    return;
                }
                NetworkServer.Destroy(current.gameObject);
            }
            // Tries 16 headings 22.5° apart, each jittered by up to 10°. It probes 9 m out and 10
            // m up, casting 30 m down, so it finds floors from 10 m above to 20 m below the
            // centre.
            for (int i = 0; i < 16; i++)
            {
                Vector3 offset = Quaternion.Euler(0f, i * 360f / 16f + UnityEngine.Random.Range(0f, 10f), 0f) * Vector3.forward;
                Vector3 probe = center + offset * 9f + Vector3.up * 10f;
                // A floor raycast, then a clearance check so the terminal isn't
                // embedded in a wall or a ceiling.
                if (!Physics.Raycast(probe, Vector3.down, out RaycastHit hit, 30f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    || hit.normal.y < 0.8f)
                {
                    continue;
                }
                float scale = V1Scale();
                // The sphere sits 3.6 × scale above the floor with radius 2.5 × scale, so at scale
                // 1 the space from 1.1 m to 6.1 m above the hit must be empty of world geometry.
                Vector3 at = hit.point + Vector3.up * 3.6f * scale;
                if (Physics.CheckSphere(at, 2.5f * scale, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                // Faces the terminal back towards the centre. When the centre is straight above
                // the hit, the flat vector is near zero and world forward is used instead.
                Vector3 facing = Vector3.ProjectOnPlane(center - hit.point, Vector3.up);
                GameObject shop = Instantiate(prefab, hit.point,
                    Quaternion.LookRotation(facing.sqrMagnitude > 0.01f ? facing : Vector3.forward));
                NetworkServer.Spawn(shop);
                return;
            }
            // All 16 probes failed; spawnedThisStage stays true, so no further attempt happens
            // this stage.
            Plugin.Log.LogWarning("ROUK shop: no room for the terminal near " + center);
        }

        // --------------------------------------------- debug command controls

        public static V1Shop DebugSpawn(Vector3 at, Vector3 facing)
        {
            // Server only. It replaces any current terminal. noDrop is set before Start runs, so
            // this instance appears at once without the falling entrance.
            if (!NetworkServer.active)
            {
                return null;
            }
            if (current)
            {
                NetworkServer.Destroy(current.gameObject);
            }
            GameObject shop = Instantiate(prefab, at, Quaternion.LookRotation(Vector3.ProjectOnPlane(facing, Vector3.up)));
            shop.GetComponent<V1Shop>().noDrop = true;
            NetworkServer.Spawn(shop);
            return shop.GetComponent<V1Shop>();
        }

        // `roukshop drop` - the terminal spawned with its falling entrance.
        public static V1Shop DebugDrop(Vector3 at, Vector3 facing)
        {
            // Same as DebugSpawn, but noDrop stays false, so Start plays Drop.
            if (!NetworkServer.active)
            {
                return null;
            }
            if (current)
            {
                NetworkServer.Destroy(current.gameObject);
            }
            GameObject shop = Instantiate(prefab, at, Quaternion.LookRotation(Vector3.ProjectOnPlane(facing, Vector3.up)));
            NetworkServer.Spawn(shop);
            return shop.GetComponent<V1Shop>();
        }

        public string DebugDescribe()
        {
            // A one-line status report; the music part reads the clip, volume, pitch and time only
            // when the source exists.
            return "visual=" + (bool)visual + " shown=" + (visual && visual.activeSelf) + " clickables=" + clickables.Count
                + " windows=" + windows.Count + " hovered=" + (hovered != null && hovered.rect ? hovered.rect.name : "none")
                + " inShop=" + inShop
                + " music=" + (music ? music.clip.name + " playing=" + music.isPlaying
                    + " v" + music.volume.ToString("F2") + " p" + music.pitch.ToString("F2")
                    + " t" + music.time.ToString("F2") : "none")
                + " jingle=" + (jingle ? "playing=" + jingle.isPlaying + " t" + jingle.time.ToString("F2") : "none")
                + " levelMusic=" + levelMusic.ToString("F2");
        }

        public void DebugOpenWindow(int i)
        {
            // Resets to the weapons tab first, then opens the window at that index if it is below
            // the count.
            ShowWeapons();
            if (i < windows.Count)
            {
                OpenWindow(windows[i]);
            }
        }

        // Plays a track of a soundtrack folder through the music tab.
        public string DebugMusic(int folder, int song)
        {
            // Returns a message instead of failing when the music tab was never built.
            return musicTab == null ? "no music tab" : musicTab.DebugBrowse(folder, song);
        }

        public void DebugShowSoundtrack(int folder) { musicTab?.DebugShowSoundtrack(folder); }
        public void DebugShowPlaylist() { musicTab?.DebugShowPlaylist(); }

        // ------------------------------------------------------- visual build

        private void Awake()
        {
            // Each new instance takes over as current before its Start runs.
            current = this;
        }

        private void Start()
        {
            // Without the asset loader nothing is built; visual stays null, and Update returns at
            // once, so the terminal is inert.
            if (!UkAssetLoader.available)
            {
                return;
            }
            try
            {
                Build();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("ROUK shop: couldn't build the terminal: " + e);
            }
            // The drop runs only when Build produced a visual, since it hides and reshows it.
            if (visual && !noDrop)
            {
                StartCoroutine(Drop());
            }
        }

        // The entrance borrows the game's vending machine projectile: its
        // ghost falls in, its sounds play on its timings, and the terminal
        // shows up with the impact effect.
        private IEnumerator Drop()
        {
            // If the vending machine projectile or its parts are missing, the coroutine exits
            // before hiding the visual, so the terminal simply stays shown.
            GameObject projectilePrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/VendingMachineProjectile");
            ProjectileController projectileController = projectilePrefab ? projectilePrefab.GetComponent<ProjectileController>() : null;
            ProjectileImpactExplosion impact = projectilePrefab ? projectilePrefab.GetComponent<ProjectileImpactExplosion>() : null;
            if (!projectileController || !impact)
            {
                yield break;
            }
            visual.SetActive(false);
            GameObject ghost = projectileController.ghostPrefab;
            // Falls back to the addressable ghost when the direct reference is empty.
            if (!ghost && projectileController.ghostPrefabAddress != null && projectileController.ghostPrefabAddress.RuntimeKeyIsValid())
            {
                ghost = V1Assets.Load<GameObject>(projectileController.ghostPrefabAddress.RuntimeKey.ToString());
            }
            GameObject landedGhost = null;
            if (ghost)
            {
                landedGhost = Instantiate(ghost, transform.position, transform.rotation);
                ProjectileGhostController ghostController = landedGhost.GetComponent<ProjectileGhostController>();
                if (ghostController)
                {
                    // The ghost follows this object's transform, as it would follow its
                    // projectile.
                    ghostController.authorityTransform = transform;
                }
            }
            if (!string.IsNullOrEmpty(projectileController.startSound))
            {
                Util.PlaySound(projectileController.startSound, gameObject);
            }
            float fall = impact.lifetime;
            // With a lifetime of 3 and a sound offset of 1, the expiry sound plays at 2 s and the
            // impact at 3 s. An offset larger than the lifetime clamps to 0, so the sound plays at
            // the start.
            float incoming = Mathf.Max(0f, fall - impact.offsetForLifetimeExpiredSound);
            yield return new WaitForSeconds(incoming);
            if (impact.lifetimeExpiredSound)
            {
                Util.PlaySound(impact.lifetimeExpiredSound.eventName, gameObject);
            }
            yield return new WaitForSeconds(fall - incoming);
            if (landedGhost)
            {
                Destroy(landedGhost);
            }
            if (impact.impactEffect)
            {
                EffectManager.SpawnEffect(impact.impactEffect, new EffectData { origin = transform.position, rotation = transform.rotation }, false);
            }
            // The visual returns only after the impact, and Update ignores the terminal until
            // then.
            visual.SetActive(true);
        }

        // Leaving the shop state and restoring the level music when the
        // terminal goes away.
        private void OnDestroy()
        {
            // Clears current only if no newer terminal has already replaced it.
            if (current == this)
            {
                current = null;
            }
            musicTab?.Destroy();
            // Clears the shop state and restores the level music to full, whether or not the
            // player was inside the zone.
            SetInShop(false);
            SetLevelMusic(1f);
        }

        private void Build()
        {
            // Loads the template here if the run-start prewarm did not.
            Prewarm();
            if (!template)
            {
                return;
            }
            visual = Instantiate(template, transform);
            visual.name = "ShopVisual";
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = template.transform.localRotation;
            // Scales the template's own scale by the body ratio, so the terminal matches the V1
            // size.
            visual.transform.localScale = template.transform.localScale * V1Scale();
            // The screen faces out along its own -Z; turn the terminal so that
            // points along this object's forward.
            Canvas canvas = visual.GetComponentInChildren<Canvas>(true);
            if (!canvas)
            {
                // Without a canvas there is no screen, so InZone always returns false and the
                // terminal is only scenery.
                return;
            }
            Vector3 facing = Vector3.ProjectOnPlane(-canvas.transform.forward, Vector3.up);
            if (facing.sqrMagnitude > 0.001f)
            {
                // Rotates the model about the vertical by the signed angle from the screen's
                // outward direction to this object's flat forward, so the screen faces the way
                // SpawnNear aimed.
                visual.transform.rotation = Quaternion.AngleAxis(
                    Vector3.SignedAngle(facing, Vector3.ProjectOnPlane(transform.forward, Vector3.up), Vector3.up), Vector3.up)
                    * visual.transform.rotation;
            }
            // Standing on the ground: move the model until its lowest point
            // meets ours.
            MeshRenderer[] meshes = visual.GetComponentsInChildren<MeshRenderer>();
            if (meshes.Length > 0)
            {
                // The bounds start from the first renderer, whether or not it is enabled, and then
                // grow by every enabled one.
                Bounds rest = meshes[0].bounds;
                foreach (MeshRenderer mesh in meshes)
                {
                    if (mesh.enabled)
                    {
                        rest.Encapsulate(mesh.bounds);
                    }
                }
                // If the lowest point sits 0.4 below this object's origin, the model is raised by
                // 0.4.
                visual.transform.position += Vector3.up * (transform.position.y - rest.min.y);
            }
            // The screen is drawn in the world, on the model.
            canvas.renderMode = RenderMode.WorldSpace;
            // InZone measures from this transform.
            screen = canvas.transform;
            BuildScreen(canvas.transform);
        }

        // -------------------------------------------------- the working menu

        private static Transform FindChild(Transform root, string path)
        {
            // Passes null through, so chained lookups on missing parts yield null instead of
            // throwing.
            return root ? root.Find(path) : null;
        }

        /// <summary>
        /// Returns null for a missing transform. A transform that is not a RectTransform still gets
        /// a Clickable back, but it is not registered, so it can never be hovered or clicked. The
        /// image's colour is saved for Hover to restore.
        /// </summary>
        internal Clickable AddClick(Transform t, Action onClick)
        {
            if (!t)
            {
                return null;
            }
            Clickable clickable = new Clickable { rect = t as RectTransform, image = t.GetComponent<Image>(), onClick = onClick };
            if (clickable.image)
            {
                clickable.color = clickable.image.color;
            }
            if (clickable.rect)
            {
                clickables.Add(clickable);
            }
            return clickable;
        }

        // The model's own canvas with click hooks added to its buttons.
        private void BuildScreen(Transform canvas)
        {
            Transform panel = FindChild(canvas, "Background/Main Panel");
            mainMenu = FindChild(panel, "Main Menu")?.gameObject;
            tip = FindChild(panel, "Tip of the Day")?.gameObject;
            weaponsTab = FindChild(panel, "Weapons")?.gameObject;
            moneyDisplay = FindChild(canvas, "Background/Money Display")?.gameObject;
            // Also supplies the font handed to the music tab.
            moneyText = moneyDisplay ? moneyDisplay.GetComponentInChildren<TMP_Text>(true) : null;

            // The main menu's other buttons have nothing to lead to, so
            // they're hidden, and its WeaponsButton routes to the weapons
            // panel.
            foreach (string hidden in new[] { "EnemiesButton", "CyberGrindButton", "ReturnButton", "SandboxButton" })
            {
                FindChild(mainMenu ? mainMenu.transform : null, "Buttons/" + hidden)?.gameObject.SetActive(false);
            }
            AddClick(FindChild(mainMenu ? mainMenu.transform : null, "Buttons/WeaponsButton"), ShowWeapons);

            Transform tab = weaponsTab ? weaponsTab.transform : null;
            Transform tabButtons = FindChild(tab, "Weapons Panel/Buttons");
            // There is no arm window.
            FindChild(tabButtons, "ArmButton")?.gameObject.SetActive(false);
            AddClick(FindChild(tabButtons, "BackButton"), ShowMain);
            // One window is one gun and its alternate, if it has one.
            AddWindow(tab, tabButtons, "RevolverButton", "Revolver Window", WeaponType.Revolver, WeaponType.SlabRevolver);
            AddWindow(tab, tabButtons, "ShotgunButton", "Shotgun Window", WeaponType.Shotgun, WeaponType.Jackhammer);
            AddWindow(tab, tabButtons, "NailgunButton", "Nailgun Window", WeaponType.Nailgun, WeaponType.SawbladeLauncher);
            AddWindow(tab, tabButtons, "RailcannonButton", "Railcannon Window", WeaponType.Railcannon, null);
            AddWindow(tab, tabButtons, "RocketLauncherButton", "Rocket Launcher Window", WeaponType.RocketLauncher, null);
            FindChild(tab, "Arm Window")?.gameObject.SetActive(false);

            // The money display shows the player's money.
            moneyDisplay?.SetActive(true);
            if (tip && panel)
            {
                try
                {
                    // The music tab gets the panel, the tip, the weapons button, the money font,
                    // ShowMain as its way back, and a callback that hides the shop's own panels.
                    // If it throws, musicTab stays null and the debug music calls report that or
                    // do nothing.
                    musicTab = new V1MusicTab(this, panel, tip, FindChild(mainMenu ? mainMenu.transform : null, "Buttons/WeaponsButton"),
                        moneyText ? moneyText.font : null, ShowMain, () =>
                    {
                        mainMenu?.SetActive(false);
                        tip?.SetActive(false);
                        weaponsTab?.SetActive(false);
                        openWindow = null;
                    });
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("ROUK shop: couldn't build the music tab: " + e);
                }
            }
            // The menu always starts on the main page.
            ShowMain();
        }

        private void AddWindow(Transform tab, Transform buttons, string button, string windowName,
                               WeaponType standard, WeaponType? alternate)
        {
            // A missing window root skips the whole window, including its button hook.
            Transform root = FindChild(tab, windowName);
            if (!root)
            {
                return;
            }
            // Window is a reference type, so the lambdas below capture this same instance.
            Window window = new Window { root = root.gameObject, standard = standard, alternate = alternate };
            windows.Add(window);
            AddClick(FindChild(buttons, button), () => OpenWindow(window));

            // The info panels aren't used; only the variation panels are.
            Transform variations = FindChild(FindChild(root, "Variation Screen"), "Variations");
            FindChild(variations, "Info and Color Panel")?.gameObject.SetActive(false);
            FindChild(root, "Info Screen")?.gameObject.SetActive(false);
            // One panel per variant.
            foreach (WeaponVariant variant in new[] { WeaponVariant.Blue, WeaponVariant.Green, WeaponVariant.Red })
            {
                Transform panelRoot = FindChild(variations, "Variation Panel (" + variant + ")");
                if (!panelRoot)
                {
                    continue;
                }
                Panel panel = new Panel
                {
                    variant = variant,
                    name = FindChild(panelRoot, "Variation Name")?.GetComponent<TMP_Text>(),
                    status = FindChild(panelRoot, "Purchase Status")?.GetComponent<TMP_Text>(),
                    icon = FindChild(panelRoot, "Weapon Icon")?.GetComponent<Image>(),
                    equipmentRoot = FindChild(panelRoot, "Equipment")?.gameObject,
                    equipment = FindChild(panelRoot, "Equipment/Equipment Status")?.GetComponentInChildren<TMP_Text>(true),
                    orderRoot = FindChild(panelRoot, "Order")?.gameObject,
                    number = FindChild(panelRoot, "Order/Number Text")?.GetComponent<TMP_Text>()
                };
                window.panels.Add(panel);
                // The whole panel is clickable. Update picks the smallest rect under the cursor,
                // so the inner arrows and order buttons win over the panel's buy click.
                AddClick(panelRoot, () => Buy(window, panel));
                // Both arrows simply toggle, since a window has only two shots.
                AddClick(FindChild(panelRoot, "Equipment/Buttons/Previous Button"), () => FlipAlternate(window, panel));
                AddClick(FindChild(panelRoot, "Equipment/Buttons/Next Button"), () => FlipAlternate(window, panel));
                AddClick(FindChild(panelRoot, "Equipment/Equipment Status"), () => Equip(window, panel));
                // -1 moves the variant earlier in the slot order and 1 moves it later.
                AddClick(FindChild(panelRoot, "Order/Up Button"), () => Move(window, panel, -1));
                AddClick(FindChild(panelRoot, "Order/Down Button"), () => Move(window, panel, 1));
                panel.orderRoot?.SetActive(true);
                ClearOfOrder(panelRoot, panel);
            }
        }

        // Shifts the icon and the name and status texts right, as one, until
        // they clear the order controls.
        private static readonly Vector3[] corners = new Vector3[4];

        private static void ClearOfOrder(Transform panelRoot, Panel panel)
        {
            // Everything is measured in panelRoot's local space. The right edge is the largest
            // right edge among the order box's children, falling back to the box itself when it
            // has none. The push is that edge plus 4 minus the icon's left edge: with a right edge
            // of 30 and the icon's left at 20, the push is 14.
            RectTransform orderBox = FindChild(panelRoot, "Order") as RectTransform;
            RectTransform icon = panel.icon ? panel.icon.rectTransform : null;
            if (!orderBox || !icon)
            {
                return;
            }
            float boxRight = float.MinValue;
            foreach (RectTransform child in orderBox.GetComponentsInChildren<RectTransform>(true))
            {
                if (child != orderBox)
                {
                    boxRight = Mathf.Max(boxRight, RightEdge(panelRoot, child));
                }
            }
            if (boxRight == float.MinValue)
            {
                boxRight = RightEdge(panelRoot, orderBox);
            }
            const float gap = 4f;
            float push = (boxRight + gap) - LeftEdge(panelRoot, icon);
            if (push <= 0f)
            {
                return;
            }
            icon.anchoredPosition += new Vector2(push, 0f);
            foreach (TMP_Text text in new[] { panel.name, panel.status })
            {
                if (text && text.transform is RectTransform rect)
                {
                    // Raising offsetMin moves only the left edges of the texts, so they narrow
                    // rather than slide, while the icon moves whole.
                    rect.offsetMin += new Vector2(push, 0f);
                }
            }
        }

        private static float LeftEdge(Transform space, RectTransform rect)
        {
            // The shared corners buffer comes back bottom-left, top-left, top-right, bottom-right,
            // so index 0 is the left edge and index 2 the right.
            rect.GetWorldCorners(corners);
            return space.InverseTransformPoint(corners[0]).x;
        }

        private static float RightEdge(Transform space, RectTransform rect)
        {
            rect.GetWorldCorners(corners);
            return space.InverseTransformPoint(corners[2]).x;
        }

        private void ShowMain()
        {
            // Hides any music-tab pages before showing the main ones.
            musicTab?.HideAll();
            mainMenu?.SetActive(true);
            tip?.SetActive(true);
            weaponsTab?.SetActive(false);
            openWindow = null;
        }

        private void ShowWeapons()
        {
            musicTab?.HideAll();
            mainMenu?.SetActive(false);
            tip?.SetActive(false);
            weaponsTab?.SetActive(true);
            foreach (Window window in windows)
            {
                // All windows start hidden until a weapon button picks one.
                window.root.SetActive(false);
            }
            openWindow = null;
        }

        private void OpenWindow(Window w)
        {
            foreach (Window other in windows)
            {
                // Exactly the chosen window is shown.
                other.root.SetActive(other == w);
            }
            openWindow = w;
            CharacterBody body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            foreach (Panel panel in w.panels)
            {
                // Each panel starts on the shot V1Arsenal reports as equipped for that variant;
                // windows without an alternate always show the standard shot.
                panel.showingAlternate = w.alternate.HasValue
                    && V1Arsenal.AlternateEquipped(body ? body.master : null, w.slot, panel.variant);
            }
            Refresh();
        }

        // Asks the server to equip a shot (move false) or to move a variant
        // within its slot's order (move true).
        private static void SendSelection(Window w, Panel p, int value, bool move)
        {
            // Nothing is sent without a local body that has a network identity.
            CharacterBody body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            if (!body || !body.networkIdentity)
            {
                return;
            }
            // For an equip, value is 1 for the alternate and 0 for the standard shot; for a move,
            // it is the direction.
            NetMessages.Send(new ServerEquipAlternate
            {
                buyer = body.networkIdentity.netId,
                slot = w.slot,
                variant = (int)p.variant,
                value = value,
                move = move
            }, true);
        }

        private void Equip(Window w, Panel p)
        {
            CharacterBody body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            // Windows without an alternate have no equip choice.
            if (!body || w.alternate == null)
            {
                return;
            }
            WeaponDef shown = Find(w.Shown(p), p.variant);
            // Plays the error sound when the shown shot is already equipped or not owned;
            // otherwise it requests the switch.
            if (V1Arsenal.AlternateEquipped(body.master, w.slot, p.variant) == p.showingAlternate || !V1Arsenal.Owns(body.master, shown))
            {
                V1Sound.Play("ROUK_ShopError", body.gameObject);
                return;
            }
            SendSelection(w, p, p.showingAlternate ? 1 : 0, false);
        }

        private void Move(Window w, Panel p, int direction)
        {
            CharacterBody body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            if (!body)
            {
                return;
            }
            // The order holds the three variants as integers; the variant's index in it is its
            // position.
            int[] order = V1Arsenal.Order(body.master, w.slot);
            int spot = Array.IndexOf(order, (int)p.variant);
            // At position 0 a move of -1 gives -1, and at position 2 a move of 1 gives 3; both are
            // rejected with the error sound.
            if (spot + direction < 0 || spot + direction > 2)
            {
                V1Sound.Play("ROUK_ShopError", body.gameObject);
                return;
            }
            SendSelection(w, p, direction, true);
        }

        /// <summary>
        /// Changes only what the panel shows; nothing goes to the server until Equip.
        /// </summary>
        private void FlipAlternate(Window w, Panel p)
        {
            if (w.alternate == null)
            {
                return;
            }
            p.showingAlternate = !p.showingAlternate;
            Refresh();
        }

        // Tells the local player's weapon controller whether it is at the shop.
        private static void SetInShop(bool value)
        {
            // Repeated calls with the same value do nothing, so entering and leaving each touch
            // the controller once.
            if (inShop == value)
            {
                return;
            }
            inShop = value;
            CharacterBody body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            V1WeaponController weapons = body ? body.GetComponent<V1WeaponController>() : null;
            if (weapons)
            {
                weapons.inShop = value;
            }
        }

        // A cylinder in front of the screen: within ZoneRadius across,
        // within 5 up or down.
        private bool InZone(CharacterBody body)
        {
            // No screen or no body means the player is never in the zone.
            if (!screen || !body)
            {
                return false;
            }
            Vector3 toBody = body.corePosition - screen.position;
            Vector3 flat = Vector3.ProjectOnPlane(toBody, Vector3.up);
            float scale = V1Scale();
            // At scale 1, a player 4 m out across the floor and 2 m above the screen is inside.
            // The dot test admits only the half in front of the terminal's forward, which Build
            // aligned the screen with.
            return flat.magnitude <= ZoneRadius * scale
                && Mathf.Abs(toBody.y) <= 5f * scale
                && Vector3.Dot(flat, transform.forward) > 0f;
        }

        private void Update()
        {
            // While the drop hides the visual, the terminal ignores the player entirely.
            if (!visual || !visual.activeSelf)
            {
                return;
            }
            CharacterBody body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            // Only bodies with a V1WeaponController can enter, so other survivors never switch
            // into the shop state.
            bool inZone = body && body.GetComponent<V1WeaponController>() && InZone(body);
            if (inZone != wasInZone)
            {
                wasInZone = inZone;
                SetInShop(inZone);
                // The config is read only on entry and exit, so changing it while inside takes
                // effect at the next crossing.
                if (V1Config.ShopMusic.Value)
                {
                    if (inZone)
                    {
                        PlayMusic();
                    }
                    else
                    {
                        StopMusic();
                    }
                }
                else if (inZone)
                {
                    // With the shop music off, just the startup sound on entry.
                    V1Sound.Play("ROUK_ShopStartup", body.gameObject);
                }
            }
            // Runs every frame, even outside the zone, so the volume mix and the level-music fade
            // keep updating after the player leaves.
            UpdateMusic();
            refreshTimer -= Time.deltaTime;
            if (refreshTimer <= 0f)
            {
                refreshTimer = 0.25f;
                Refresh();
            }
            if (!inZone)
            {
                Hover(null);
                // The edge detector must keep tracking the button while outside,
                // or ducking in with the button still held registers a press.
                clickHeld = body && body.inputBank && body.inputBank.skill1.down;
                return;
            }

            Camera camera = Camera.main;
            if (!camera)
            {
                return;
            }
            // The screen centre, where the crosshair sits, is the cursor.
            Vector2 point = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            Clickable over = null;
            float smallest = float.MaxValue;
            foreach (Clickable c in clickables)
            {
                if (!c.rect || !c.rect.gameObject.activeInHierarchy
                    || !RectTransformUtility.RectangleContainsScreenPoint(c.rect, point, camera))
                {
                    continue;
                }
                // Deepest button wins when prefab parents overlap
                float area = c.rect.rect.width * c.rect.rect.height;
                if (area < smallest)
                {
                    smallest = area;
                    over = c;
                }
            }
            Hover(over);

            bool down = body.inputBank && body.inputBank.skill1.down;
            // A press is the frame where skill1 goes down after being up.
            bool pressed = down && !clickHeld;
            clickHeld = down;
            if (pressed)
            {
                // Any press in the zone is reported to the weapon controller, even when no button
                // is under the cursor.
                body.GetComponent<V1WeaponController>()?.NotifyShopTap();
            }
            // skill1's primary button, on press
            if (over != null && pressed)
            {
                V1Sound.Play("ROUK_ShopClick", body.gameObject);
                over.onClick?.Invoke();
                // Redraws at once, so the result of the click shows without waiting for the timer.
                Refresh();
            }
        }

        private void PlayMusic()
        {
            // A running fade is stopped, so the new one starts from the current pitch.
            if (musicRoutine != null)
            {
                StopCoroutine(musicRoutine);
            }
            musicRoutine = StartCoroutine(PlayMusicRoutine());
            // UpdateMusic then lowers the level music at one unit per second, taking one second
            // from 1 to 0.
            levelMusicTarget = 0f;
        }

        private void StopMusic()
        {
            if (musicRoutine != null)
            {
                StopCoroutine(musicRoutine);
            }
            musicRoutine = StartCoroutine(StopMusicRoutine());
            levelMusicTarget = 1f;
        }

        // The first visit plays the jingle ahead of the loop; coming back
        // later skips it.
        private IEnumerator PlayMusicRoutine()
        {
            // The sources are made on first entry from the clips on the visual's "Music" and
            // "Jingle Music" children; a missing child gives a null clip.
            if (!music)
            {
                music = V1Sound.MakeMusic(PrefabClip("Music"), transform, true);
                jingle = V1Sound.MakeMusic(PrefabClip("Jingle Music"), transform, false);
                // Started paused, then sped up.
                if (music)
                {
                    music.pitch = 0f;
                }
            }
            if (jingle && !hasEntered)
            {
                hasEntered = true;
                jingle.Play();
                // Waits until the jingle passes JingleEndTime, stops, or is destroyed.
                while (jingle && jingle.isPlaying && jingle.time < JingleEndTime)
                {
                    yield return null;
                }
            }
            // Also set when there is no jingle, so a jingle added later would not play.
            hasEntered = true;
            if (music)
            {
                if (!music.isPlaying)
                {
                    // Play is called only when the source is not already playing; after
                    // StopMusicRoutine it keeps playing at pitch 0, so re-entry resumes the loop
                    // where it paused.
                    music.Play();
                }
                // Pitch rises by deltaTime per frame, so from 0 it takes one second, and from a
                // half-finished fade-out it takes half that. The ramp holds while V1Sound reports
                // the music as stopped.
                while (music.pitch < 1f)
                {
                    // Up to full speed over a second.
                    if (!V1Sound.musicStopped)
                    {
                        music.pitch = Mathf.MoveTowards(music.pitch, 1f, Time.deltaTime);
                    }
                    yield return null;
                }
                music.pitch = 1f;
            }
            // Cleared at the end, so PlayMusic and StopMusic know no fade is running.
            musicRoutine = null;
        }

        private IEnumerator StopMusicRoutine()
        {
            // The jingle is cut at once; the loop slows to pitch 0 over up to a second rather than
            // being stopped.
            jingle?.Stop();
            if (music)
            {
                while (music.pitch > 0f)
                {
                    if (!V1Sound.musicStopped)
                    {
                        music.pitch = Mathf.MoveTowards(music.pitch, 0f, Time.deltaTime);
                    }
                    yield return null;
                }
                music.pitch = 0f;
            }
            musicRoutine = null;
        }

        private AudioClip PrefabClip(string child)
        {
            // Returns null when the visual or the named child or its AudioSource is missing.
            Transform source = visual ? visual.transform.Find(child) : null;
            AudioSource clip = source ? source.GetComponent<AudioSource>() : null;
            return clip ? clip.clip : null;
        }

        // Music volumes scaled by the music mix, and the level music faded
        // towards its target.
        private void UpdateMusic()
        {
            // Volumes are capped at 1: a mix scale of 2 gives 1.2 for the music, which is clamped
            // to 1.
            float scale = V1Sound.MusicScale;
            if (music)
            {
                music.volume = Mathf.Min(1f, MusicVolume * scale);
            }
            if (jingle)
            {
                jingle.volume = Mathf.Min(1f, JingleVolume * scale);
            }
            if (levelMusic != levelMusicTarget)
            {
                // Steps towards the target at one unit per second.
                SetLevelMusic(Mathf.MoveTowards(levelMusic, levelMusicTarget, Time.deltaTime));
            }
        }

        private static void SetLevelMusic(float fraction, bool force = false)
        {
            // Skips repeated values unless forced, so V1Jukebox is told only about changes.
            if (levelMusic == fraction && !force)
            {
                return;
            }
            levelMusic = fraction;
            Music.V1Jukebox.SetShopFraction(fraction);
        }

        // Focus highlight - brighten while the cursor is over one.
        private void Hover(Clickable c)
        {
            // Re-hovering the same clickable does nothing, so the brightening is not applied
            // twice.
            if (hovered == c)
            {
                return;
            }
            if (hovered != null && hovered.image)
            {
                hovered.image.color = hovered.color;
            }
            hovered = c;
            if (hovered != null && hovered.image)
            {
                // Brightens the saved colour 40% towards white, so restoring it is exact.
                hovered.image.color = Color.Lerp(hovered.color, Color.white, 0.4f);
            }
        }

        // --------------------------------------------------------- buying

        private static WeaponDef Find(WeaponType type, WeaponVariant variant)
        {
            // A linear search of the catalogue that returns the first match of type and variant,
            // or null.
            foreach (WeaponDef w in WeaponCatalog.all)
            {
                if (w.type == type && w.variant == variant)
                {
                    return w;
                }
            }
            return null;
        }

        // Loaded icon sprites by name.
        private static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();

        /// <summary>
        /// The variant's integer value indexes three names, so it must lie between 0 and 2. The
        /// default case covers the rocket launcher and any other type.
        /// </summary>
        private static Sprite Icon(WeaponDef w)
        {
            string[] names;
            switch (w.type)
            {
                case WeaponType.Revolver:
                    names = new[] { "SingleRevolver", "RevolverSpecial", "RevolverSharp" }; break;
                case WeaponType.SlabRevolver:
                    names = new[] { "RevolverAltSingle", "RevolverAltSpecial", "RevolverAltSharp" }; break;
                case WeaponType.Shotgun:
                    names = new[] { "Shotgun", "Shotgun1", "ShotgunSaw" }; break;
                case WeaponType.Jackhammer:
                    names = new[] { "Hammer", "HammerPump", "HammerSaw" }; break;
                case WeaponType.Nailgun:
                    names = new[] { "Nailgun2", "NailgunOverheat", "NailgunZapper" }; break;
                case WeaponType.SawbladeLauncher:
                    names = new[] { "SawbladeLauncher", "SawbladeLauncherOverheat", "SawbladeLauncherZapper" }; break;
                case WeaponType.Railcannon:
                    names = new[] { "Railcannon", "railcannonscrew", "railcannonmalicious" }; break;
                default:
                    names = new[] { "rocketlauncher", "rocketlaunchercannon", "rocketlaunchergasoline" }; break;
            }
            string name = names[(int)w.variant];
            // Failed loads are cached as null too, so a missing sprite is not retried, and the
            // weapon's own icon is used instead.
            if (!icons.TryGetValue(name, out Sprite icon))
            {
                icon = UkAssetLoader.LoadByName<Sprite>(name, ".png", "Textures/UI");
                icons[name] = icon;
            }
            return icon ? icon : w.icon;
        }

        private void Refresh()
        {
            CharacterBody body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            CharacterMaster master = body ? body.master : null;
            // With no master, money reads as 0 and every price shows as unaffordable.
            uint money = master ? master.money : 0;
            if (moneyText)
            {
                moneyText.text = "<color=#FFD24A>$</color>" + money;
            }
            if (openWindow == null)
            {
                return;
            }
            int[] order = V1Arsenal.Order(master, openWindow.slot);
            foreach (Panel p in openWindow.panels)
            {
                // Panels whose shown weapon is not in the catalogue keep their old contents.
                WeaponDef w = Find(openWindow.Shown(p), p.variant);
                if (w == null)
                {
                    continue;
                }
                int price = V1Arsenal.PriceOf(w);
                if (p.name)
                {
                    p.name.text = w.name.ToUpperInvariant();
                }
                if (p.icon)
                {
                    Sprite icon = Icon(w);
                    if (icon)
                    {
                        p.icon.sprite = icon;
                    }
                    p.icon.color = w.color;
                }
                if (p.status)
                {
                    // The status goes by priority: owned, then not for sale, then missing
                    // prerequisite, then the price. With 100 money and a price of 150, the price
                    // shows as "$150" in red.
                    WeaponDef need = V1Arsenal.Prerequisite(w);
                    if (V1Arsenal.Owns(master, w))
                    {
                        p.status.text = "Already Owned";
                    }
                    else if (!V1Arsenal.ForSale(w))
                    {
                        p.status.text = "<color=#888888>Beat a boss</color>";
                    }
                    else if (need != null && !V1Arsenal.Owns(master, need))
                    {
                        p.status.text = "<color=#888888>Locked</color>";
                    }
                    else
                    {
                        p.status.text = (money >= price ? "<color=#FFD24A>$" : "<color=#FF4343>$") + price + "</color>";
                    }
                }
                if (p.number)
                {
                    // Shows a 1-based position: the first variant in the order reads "1".
                    p.number.text = (Array.IndexOf(order, (int)p.variant) + 1).ToString();
                }
                // The equipment row only shows for windows with an alternate.
                bool paired = openWindow.alternate.HasValue;
                p.equipmentRoot?.SetActive(paired);
                if (p.equipment && paired)
                {
                    // The shown shot is equipped
                    bool on = V1Arsenal.AlternateEquipped(master, openWindow.slot, p.variant) == p.showingAlternate;
                    string mode = p.showingAlternate ? "Alternate" : "Standard";
                    p.equipment.text = on ? "<color=#40e7ff>" + mode + "\nEquipped</color>"
                        : V1Arsenal.Owns(master, w) ? mode + "\nEquip" : "<color=#888888>" + mode + "</color>";
                }
            }
        }

        private void Buy(Window window, Panel p)
        {
            // Checks the same conditions as Refresh locally and plays the error sound instead of
            // sending a request that would not go through on these checks.
            CharacterBody body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            WeaponDef w = Find(window.Shown(p), p.variant);
            if (!body || w == null || !body.networkIdentity)
            {
                return;
            }
            CharacterMaster master = body.master;
            WeaponDef need = V1Arsenal.Prerequisite(w);
            // With no master, broke stays false, so only the other checks can stop the request.
            bool broke = master && master.money < V1Arsenal.PriceOf(w);
            if (V1Arsenal.Owns(master, w) || !V1Arsenal.ForSale(w) || (need != null && !V1Arsenal.Owns(master, need) || broke))
            {
                V1Sound.Play("ROUK_ShopError", body.gameObject);
                return;
            }
            // Sends the catalogue index; the outcome arrives through OnBuyResult when that is
            // called.
            NetMessages.Send(new ServerBuyWeapon { buyer = body.networkIdentity.netId, weapon = w.index }, true);
        }

        public static void OnBuyResult(bool success)
        {
            // Plays success or error on the local body and redraws the current terminal, if any.
            CharacterBody body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            if (body)
            {
                V1Sound.Play(success ? "ROUK_ShopSuccess" : "ROUK_ShopError", body.gameObject);
            }
            if (current)
            {
                current.Refresh();
            }
        }

        /// <summary>
        /// One hookable element: its rect for hit tests, its image and original colour for the
        /// hover, and its action.
        /// </summary>
        internal class Clickable
        {
            public RectTransform rect;
            public Image image;
            public Color color;
            public Action onClick;
        }

        /// <summary>
        /// UI references for one variant's panel; showingAlternate is local display state, reset
        /// from V1Arsenal whenever the window opens.
        /// </summary>
        private class Panel
        {
            public WeaponVariant variant;
            public TMP_Text name;
            public TMP_Text status;
            public TMP_Text equipment;
            public TMP_Text number;
            public Image icon;
            public GameObject equipmentRoot;
            public GameObject orderRoot;
            public bool showingAlternate;
        }

        /// <summary>
        /// One weapon window: its root, the standard type, an optional alternate, and a panel for
        /// each variant found.
        /// </summary>
        private class Window
        {
            public GameObject root;
            public WeaponType standard;
            public WeaponType? alternate;
            public readonly List<Panel> panels = new List<Panel>();

            /// <summary>
            /// The slot comes from the standard type, so both shots of a window share one slot in
            /// V1Arsenal.
            /// </summary>
            public int slot => WeaponCatalog.SlotOf(standard);

            public WeaponType Shown(Panel p)
            {
                // The alternate is shown only when the panel asks for it and the window has one.
                return p.showingAlternate && alternate.HasValue ? alternate.Value : standard;
            }
        }
    }
}
