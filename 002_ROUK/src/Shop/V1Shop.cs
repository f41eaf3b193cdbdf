/*
 * Puts a weapon shop terminal in each stage for players whose body has a V1Motor, and runs its
 * screen on each client. On the server, Init hooks body start so that the first such player body
 * in a stage waits to land, then SpawnNear looks for flat, clear ground within sight and
 * network-spawns the prefab. Each instance clones a shared template loaded once per process, plays
 * a falling-crate entrance, and then each frame checks whether the local player stands in front of
 * the screen. While they do, the crosshair picks the smallest button under the screen centre and a
 * fresh press of skill1 clicks it. Purchases, equips and reordering go to the server as messages.
 * Shop music and the level music fraction cross-fade as the player enters and leaves. Shared
 * static state (current instance, inShop, levelMusic) is restored in OnDestroy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using R2API;
using ROUK.Common;
using ROUK.Net;
using ROUK.Movement;
using ROUK.Music;
using ROUK.Survivor;
using ROUK.UkAssets;
using ROUK.Visuals;
using ROUK.Weapons;
using RoR2;
using RoR2.Navigation;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace ROUK.Shop
{
    public class V1Shop : MonoBehaviour
    {
        /// <summary>
        /// Networked prefab built in Init; SpawnNear, DebugSpawn and DebugDrop instantiate and
        /// spawn it.
        /// </summary>
        public static GameObject prefab;

        /// <summary>
        /// Newest instance, set in Awake and cleared in OnDestroy only if it still points at that
        /// instance; SpawnNear uses it to keep or replace the terminal, and OnBuyResult uses it to
        /// refresh the screen.
        /// </summary>
        private static V1Shop current;
        /// <summary>
        /// Server-side flag so that only one body per stage triggers a spawn;
        /// Stage.onServerStageBegin clears it.
        /// </summary>
        private static bool spawnedThisStage;

        /// <summary>
        /// Loaded shop model, cloned by Build. It sits under an inactive holder so it stays
        /// inactive in the hierarchy, while clones parented under a live terminal become active.
        /// </summary>
        private static GameObject template;
        private static Transform holder;
        /// <summary>
        /// Cached half-extents of the template in its own space; Vector3.zero means it has not been
        /// computed yet.
        /// </summary>
        private static Vector3 footprint;

        private GameObject visual;
        private Transform screen;
        /// <summary>
        /// Every screen element that can be hovered and clicked, including those the music tab
        /// registers through AddClick.
        /// </summary>
        private readonly List<Clickable> clickables = [];
        private Clickable hovered;

        private GameObject mainMenu, tip, weaponsTab, moneyDisplay;
        private TMPro.TMP_Text moneyText;
        private readonly List<Window> windows = [];
        private Window openWindow;
        /// <summary>
        /// Set by DebugSpawn before Start runs, to skip the drop animation.
        /// </summary>
        private bool noDrop;

        private V1MusicTab musicTab;
        private static bool inShop;
        private float refreshTimer;
        /// <summary>
        /// clickHeld starts true, so a button already held when the terminal appears does not count
        /// as a click until it is released.
        /// </summary>
        private bool wasInZone, clickHeld = true;

        private const float ZoneRadius = 5.8f;

        private const float MusicVolume = 0.6f, JingleVolume = 0.5f, JingleEndTime = 2.5f;
        private AudioSource music, jingle;
        private Coroutine musicRoutine;
        private bool hasEntered;
        private float levelMusicTarget = 1f;
        /// <summary>
        /// Static, so every instance shares one fraction for the level music; levelMusicTarget is
        /// what this instance fades it toward.
        /// </summary>
        private static float levelMusic = 1f;

        /// <summary>
        /// Scratch buffer for GetWorldCorners, shared by LeftEdge and RightEdge; it is only valid
        /// until the next call.
        /// </summary>
        private static readonly Vector3[] corners = new Vector3[4];
        /// <summary>
        /// Icon cache keyed by sprite name. Failed loads are stored as null too, so they are not
        /// retried.
        /// </summary>
        private static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();

        /// <summary>
        /// Scale of the V1 body relative to the terminal: the body capsule height divided by 3.5,
        /// so a height of 7 gives 2. Falls back to V1Motor.Scale when there is no body prefab or
        /// capsule.
        /// </summary>
        private static float V1Scale() {
            var capsule = V1Content.bodyPrefab ? V1Content.bodyPrefab.GetComponent<CapsuleCollider>() : null;
            if (!capsule) return V1Motor.Scale;
            return capsule.height / 3.5f;
        }

        /// <summary>
        /// Must run once before any run starts. It builds the networked prefab from a throwaway
        /// object that holds only a NetworkIdentity and this component, then destroys that object.
        /// It hooks run start to preload assets, stage begin to reset the spawn flag, and body
        /// start to trigger the spawn.
        /// </summary>
        public static void Init() {
            var authoring = new GameObject("V1ShopTerminal");
            authoring.AddComponent<NetworkIdentity>();
            authoring.AddComponent<V1Shop>();
            prefab = PrefabAPI.InstantiateClone(authoring, "V1ShopTerminal", true);
            UnityEngine.Object.DestroyImmediate(authoring);

            Run.onRunStartGlobal += _ => Prewarm();
            Stage.onServerStageBegin += _ => spawnedThisStage = false;
            CharacterBody.onBodyStartGlobal += body => {
                // Only the server spawns, once per stage, and only for a player-controlled body
                // that carries a V1Motor.
                if (!NetworkServer.active || spawnedThisStage || !body || !body.isPlayerControlled
                    || !body.GetComponent<V1Motor>()) return;
                spawnedThisStage = true;
                // The coroutine runs on V1Sound.Runner because this is static code with no
                // MonoBehaviour of its own.
                V1Sound.Runner.instance.StartCoroutine(SpawnWhenLanded(body));
            };
        }

        /// <summary>
        /// Polls every 0.25 s, up to 40 times (10 s), until the body is out of any vehicle and
        /// grounded. It spawns at the feet even if the wait times out, but not if the body is gone.
        /// </summary>
        private static IEnumerator SpawnWhenLanded(CharacterBody body) {
            for (float t = 0f; t < 10f && body; t += 0.25f) {
                if (!body.currentVehicle && body.characterMotor && body.characterMotor.isGrounded) break;
                yield return new WaitForSeconds(0.25f);
            }
            if (body) SpawnNear(body.footPosition);
        }

        /// <summary>
        /// Loads the shop prefab once into the hidden template and preloads weapon icons. It
        /// returns early if the template exists or assets are unavailable, and any failure is
        /// logged, leaving template null so Build does nothing.
        /// </summary>
        private static void Prewarm() {
            if (template || !UkAssetLoader.available) return;
            try {
                var source = UkAssetLoader.Load<GameObject>("Assets/Prefabs/Levels/Shop.prefab");
                if (!source) return;
                holder = new GameObject("ROUK_ShopTemplate").transform;
                holder.gameObject.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder.gameObject);
                template = UnityEngine.Object.Instantiate(source, holder);
                template.name = "ShopVisual";
                // Collider layers are set after sanitizing, so every collider in the template ends
                // up on the world layer.
                UkV1Prefabs.Sanitize(template, 0, false, true, true, false);
                foreach (var c in template.GetComponentsInChildren<Collider>(true))
                    c.gameObject.layer = LayerIndex.world.intVal;
                UkFx.Solidify(template);
                foreach (var r in template.GetComponentsInChildren<MeshRenderer>(true))
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                // Copies each material that has a shader, does not start with "Hopoo", and sits at
                // render queue 2500 or lower, moving the copy to queue 2501. Other materials are
                // kept as they are.
                foreach (var r in template.GetComponentsInChildren<MeshRenderer>(true)) {
                    var materials = r.sharedMaterials;
                    for (int i = 0; i < materials.Length; i++)
                        if (materials[i] && materials[i].renderQueue <= 2500 && materials[i].shader
                            && !materials[i].shader.name.StartsWith("Hopoo"))
                            materials[i] = new Material(materials[i]) { renderQueue = 2501 };
                    r.sharedMaterials = materials;
                }
                foreach (var d in WeaponCatalog.all) Icon(d);
            } catch (Exception e) { Plugin.Log.LogError("ROUK shop: couldn't load the terminal: " + e); }
        }

        /// <summary>
        /// True when any player's current body has a V1Motor; players with no master or no body are
        /// skipped.
        /// </summary>
        private static bool AnyV1() {
            foreach (var controller in PlayerCharacterMasterController.instances) {
                var body = controller && controller.master ? controller.master.GetBody() : null;
                if (body && body.GetComponent<V1Motor>()) return true;
            }
            return false;
        }

        /// <summary>
        /// Server only. An existing terminal within 40 units of center is kept, and a farther one
        /// is destroyed before a new spot is searched.
        /// </summary>
        private static void SpawnNear(Vector3 center) {
            if (!NetworkServer.active || !AnyV1()) return;
            if (current) {
                if ((current.transform.position - center).sqrMagnitude < 40f * 40f) return;
                NetworkServer.Destroy(current.gameObject);
            }
            // First pass: radii 9, 7, 12, 5, 15 in that order, 16 bearings each at 22.5° steps
            // plus up to 10° of random jitter. For example, step 3 at radius 9 casts down from 10
            // units above a point about 9 units out at 67.5–77.5°.
            foreach (float radius in new[] { 9f, 7f, 12f, 5f, 15f }) {
                for (int step = 0; step < 16; step++) {
                    float angle = step * 360f / 16f + Random.Range(0f, 10f);
                    var direction = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
                    // A downward ray of 30 units from 10 above, so ground up to 10 above or 20
                    // below the sample counts. A normal y of at least 0.8 limits slopes to about
                    // 37°.
                    if (Physics.Raycast(center + direction * radius + Vector3.up * 10f, Vector3.down, out var hit, 30f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                        && hit.normal.y >= 0.8f && CanStand(hit.point, center, true, out var facing)) {
                        NetworkServer.Spawn(UnityEngine.Object.Instantiate(prefab, hit.point, facing));
                        return;
                    }
                }
            }
            // Fallback: ground nodes 3 to 60 units away that fit a Golem hull, nearest first. Here
            // CanStand does not need a line of sight.
            var nodes = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
            if (nodes) {
                var inRange = nodes.FindNodesInRange(center, 3f, 60f, HullMask.Golem).OrderBy(n => {
                    nodes.GetNodePosition(n, out var position);
                    return (position - center).sqrMagnitude;
                });
                foreach (var node in inRange) {
                    if (!nodes.GetNodePosition(node, out var position)) continue;
                    if (Physics.Raycast(position + Vector3.up * 2f, Vector3.down, out var hit, 6f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                        && hit.normal.y >= 0.8f && CanStand(hit.point, center, false, out var facing)) {
                        NetworkServer.Spawn(UnityEngine.Object.Instantiate(prefab, hit.point, facing));
                        return;
                    }
                }
            }
            // Reached only when both passes fail; nothing is spawned.
            Plugin.Log.LogWarning("ROUK shop: no room for the terminal near " + center.ToString());
        }

        /// <summary>
        /// Half-size of the template in its own local space, built from the eight corners of each
        /// mesh's bounds. It is computed once and cached, and falls back to 2.5 × 3.6 × 2.5 when
        /// there is no template or mesh.
        /// </summary>
        private static Vector3 Footprint() {
            if (footprint != Vector3.zero) return footprint;
            var bounds = default(Bounds);
            bool any = false;
            if (template) {
                var toLocal = template.transform.worldToLocalMatrix;
                foreach (var filter in template.GetComponentsInChildren<MeshFilter>(true)) {
                    if (!filter.sharedMesh) continue;
                    var matrix = toLocal * filter.transform.localToWorldMatrix;
                    var meshBounds = filter.sharedMesh.bounds;
                    for (int i = 0; i < 8; i++) {
                        // Bits 0, 1 and 2 of i pick −1 or +1 for x, y and z, so the loop visits
                        // all eight corners; i = 5 gives (1, −1, 1).
                        var corner = matrix.MultiplyPoint3x4(meshBounds.center + Vector3.Scale(meshBounds.extents,
                            new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1)));
                        if (any) bounds.Encapsulate(corner);
                        else {
                            bounds = new Bounds(corner, Vector3.zero);
                            any = true;
                        }
                    }
                }
            }
            footprint = any ? bounds.extents : new Vector3(2.5f, 3.6f, 2.5f);
            return footprint;
        }

        /// <summary>
        /// Checks whether a terminal scaled by V1Scale fits at point, facing the flattened
        /// direction toward from (or world forward if they nearly coincide). It needs an empty box
        /// above the point, ground under all four corners and, if needSight is set, clear lines
        /// from 1.5 above from to the centre and corners.
        /// </summary>
        private static bool CanStand(Vector3 point, Vector3 from, bool needSight, out Quaternion facing) {
            var size = Footprint() * V1Scale();
            var offset = Vector3.ProjectOnPlane(from - point, Vector3.up);
            facing = Quaternion.LookRotation(offset.sqrMagnitude > 0.01f ? offset : Vector3.forward);
            int mask = LayerIndex.world.mask;
            // A square half-width of the larger horizontal extent plus 0.3, so any facing fits;
            // for extents 2.5 × 3.6 × 2.5 at scale 1 that is 2.8.
            float half = Mathf.Max(size.x, size.z) + 0.3f;
            // The box is centred size.y + 0.3 above the point with half-height size.y, so it
            // starts 0.3 above the ground and a sloped floor does not trip it.
            if (Physics.CheckBox(point + Vector3.up * (size.y + 0.3f), new Vector3(half, size.y, half), facing, mask, QueryTriggerInteraction.Ignore))
                return false;
            var eye = from + Vector3.up * 1.5f;
            if (needSight && Physics.Linecast(eye, point + Vector3.up * 1.5f, mask, QueryTriggerInteraction.Ignore))
                return false;
            for (int x = -1; x <= 1; x += 2)
                for (int z = -1; z <= 1; z += 2) {
                    var corner = point + facing * new Vector3(x * half, 0f, z * half);
                    // Each corner needs world geometry within 2.5 units below a point 1 unit above
                    // it, which rejects ledges where a corner would hang over a drop.
                    if (!Physics.Raycast(corner + Vector3.up, Vector3.down, 2.5f, mask, QueryTriggerInteraction.Ignore))
                        return false;
                    if (needSight && Physics.Linecast(eye, corner + Vector3.up * 1.5f, mask, QueryTriggerInteraction.Ignore))
                        return false;
                }
            return true;
        }

        /// <summary>
        /// Server-only test spawn at an exact spot without the drop. noDrop is set after
        /// Instantiate, which has already run Awake, and before Start, which reads it.
        /// </summary>
        public static V1Shop DebugSpawn(Vector3 at, Vector3 facing) {
            if (!NetworkServer.active) return null;
            if (current) NetworkServer.Destroy(current.gameObject);
            var instance = UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(Vector3.ProjectOnPlane(facing, Vector3.up)));
            instance.GetComponent<V1Shop>().noDrop = true;
            NetworkServer.Spawn(instance);
            return instance.GetComponent<V1Shop>();
        }

        /// <summary>
        /// As DebugSpawn, but Start plays the falling entrance.
        /// </summary>
        public static V1Shop DebugDrop(Vector3 at, Vector3 facing) {
            if (!NetworkServer.active) return null;
            if (current) NetworkServer.Destroy(current.gameObject);
            var instance = UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(Vector3.ProjectOnPlane(facing, Vector3.up)));
            NetworkServer.Spawn(instance);
            return instance.GetComponent<V1Shop>();
        }

        /// <summary>
        /// One-line dump of the instance's visual, screen and audio state.
        /// </summary>
        public string DebugDescribe() {
            return string.Format("visual={0} shown={1} clickables={2} windows={3} hovered={4} inShop={5} music={6} jingle={7} levelMusic={8:F2}",
                (bool)visual, visual && visual.activeSelf, clickables.Count, windows.Count,
                hovered != null && hovered.rect ? hovered.rect.name : "none", inShop,
                music ? string.Format("{0} playing={1} v{2:F2} p{3:F2} t{4:F2}", music.clip.name, music.isPlaying, music.volume, music.pitch, music.time) : "none",
                jingle ? string.Format("playing={0} t{1:F2}", jingle.isPlaying, jingle.time) : "none",
                levelMusic);
        }

        /// <summary>
        /// Switches to the weapons tab, then opens window i if it exists.
        /// </summary>
        public void DebugOpenWindow(int i) {
            ShowWeapons();
            if (i < windows.Count) OpenWindow(windows[i]);
        }

        public string DebugMusic(int folder, int song) {
            if (musicTab == null) return "no music tab";
            return musicTab.DebugBrowse(folder, song);
        }

        public void DebugShowSoundtrack(int folder) => musicTab?.DebugShowSoundtrack(folder);

        public void DebugShowPlaylist() => musicTab?.DebugShowPlaylist();

        /// <summary>
        /// Registers this instance as current as soon as it is created, so the newest terminal
        /// wins.
        /// </summary>
        private void Awake() {
            current = this;
        }

        /// <summary>
        /// Builds on every peer, server or client, when assets are available. A failed build is
        /// logged and leaves visual null, which keeps Update idle.
        /// </summary>
        private void Start() {
            if (!UkAssetLoader.available) return;
            try {
                Build();
            } catch (Exception e) { Plugin.Log.LogError("ROUK shop: couldn't build the terminal: " + e); }
            if (visual && !noDrop) StartCoroutine(Drop());
        }

        /// <summary>
        /// Hides the terminal and replays the vending machine projectile's fall, sounds and impact
        /// effect on this spot, then shows the terminal. It stops early, leaving the visual shown,
        /// if that projectile or its parts cannot be loaded.
        /// </summary>
        private IEnumerator Drop() {
            var projectile = LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/VendingMachineProjectile");
            var controller = projectile ? projectile.GetComponent<ProjectileController>() : null;
            var impact = projectile ? projectile.GetComponent<ProjectileImpactExplosion>() : null;
            if (!controller || !impact) yield break;
            visual.SetActive(false);
            var ghostPrefab = controller.ghostPrefab;
            // The ghost prefab may be given only as an addressable key, in which case it is loaded
            // by that key.
            if (!ghostPrefab && controller.ghostPrefabAddress != null && controller.ghostPrefabAddress.RuntimeKeyIsValid())
                ghostPrefab = V1Assets.Load<GameObject>(controller.ghostPrefabAddress.RuntimeKey.ToString());
            GameObject ghost = null;
            if (ghostPrefab) {
                ghost = UnityEngine.Object.Instantiate(ghostPrefab, transform.position, transform.rotation);
                var ghostController = ghost.GetComponent<ProjectileGhostController>();
                // The ghost is pointed at this object's transform rather than at a projectile.
                if (ghostController) ghostController.authorityTransform = transform;
            }
            if (!string.IsNullOrEmpty(controller.startSound)) Util.PlaySound(controller.startSound, gameObject);
            // Splits the projectile lifetime around its expiry sound: with lifetime 2 and offset
            // 0.5 it waits 1.5 s, plays the sound, then waits 0.5 s. An offset above the lifetime
            // clamps the first wait to 0.
            float fall = impact.lifetime;
            float incoming = Mathf.Max(0f, fall - impact.offsetForLifetimeExpiredSound);
            yield return new WaitForSeconds(incoming);
            if (impact.lifetimeExpiredSound) Util.PlaySound(impact.lifetimeExpiredSound.eventName, gameObject);
            yield return new WaitForSeconds(fall - incoming);
            if (ghost) UnityEngine.Object.Destroy(ghost);
            if (impact.impactEffect)
                EffectManager.SpawnEffect(impact.impactEffect, new EffectData { origin = transform.position, rotation = transform.rotation }, false);
            visual.SetActive(true);
        }

        /// <summary>
        /// Undoes shared state: the current pointer (only if it is this instance), the weapon
        /// controller's in-shop flag, and the level music fraction back to 1.
        /// </summary>
        private void OnDestroy() {
            if (current == this) current = null;
            musicTab?.Destroy();
            SetInShop(false);
            SetLevelMusic(1f, false);
        }

        /// <summary>
        /// Clones the template under this object, scaled by V1Scale, turns it so the screen faces
        /// this object's forward, and stands its base on this object's height. It then wires the
        /// world-space canvas.
        /// </summary>
        private void Build() {
            Prewarm();
            if (!template) return;
            visual = UnityEngine.Object.Instantiate(template, transform);
            visual.name = "ShopVisual";
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = template.transform.localRotation;
            visual.transform.localScale = template.transform.localScale * V1Scale();
            var canvas = visual.GetComponentInChildren<Canvas>(true);
            if (!canvas) return;
            // The screen's front is taken as the canvas's flattened −forward, and the model is
            // spun about the vertical so that front lines up with transform.forward. A
            // near-vertical canvas skips the turn.
            var front = Vector3.ProjectOnPlane(-canvas.transform.forward, Vector3.up);
            if (front.sqrMagnitude > 0.001f)
                visual.transform.rotation = Quaternion.AngleAxis(
                    Vector3.SignedAngle(front, Vector3.ProjectOnPlane(transform.forward, Vector3.up), Vector3.up), Vector3.up) * visual.transform.rotation;
            var renderers = visual.GetComponentsInChildren<MeshRenderer>();
            if (renderers.Length != 0) {
                var bounds = renderers[0].bounds;
                foreach (var r in renderers)
                    if (r.enabled) bounds.Encapsulate(r.bounds);
                // Raises or lowers the model by the gap between the lowest enabled renderer bound
                // and this object's y, so a model whose pivot is off its base still sits on the
                // ground.
                visual.transform.position += Vector3.up * (transform.position.y - bounds.min.y);
            }
            canvas.renderMode = RenderMode.WorldSpace;
            screen = canvas.transform;
            BuildScreen(canvas.transform);
        }

        private static Transform FindChild(Transform root, string path) {
            if (!root) return null;
            return root.Find(path);
        }

        /// <summary>
        /// Registers t as a button only if it is a RectTransform, keeping its image's colour for
        /// Hover to restore. It still returns the record when t is not a RectTransform, but then it
        /// never receives hover or clicks.
        /// </summary>
        internal Clickable AddClick(Transform t, Action onClick) {
            if (!t) return null;
            var clickable = new Clickable { rect = t as RectTransform, image = t.GetComponent<Image>(), onClick = onClick };
            if (clickable.image) clickable.color = clickable.image.color;
            if (clickable.rect) clickables.Add(clickable);
            return clickable;
        }

        /// <summary>
        /// Finds the screen parts by fixed child paths under the canvas; any missing path just
        /// leaves that part null or unwired. It hides the menu buttons that are not used, hooks the
        /// weapons and back buttons and five weapon windows, and adds the music tab. It ends on the
        /// main page.
        /// </summary>
        private void BuildScreen(Transform canvas) {
            var mainPanel = FindChild(canvas, "Background/Main Panel");
            mainMenu = FindChild(mainPanel, "Main Menu")?.gameObject;
            tip = FindChild(mainPanel, "Tip of the Day")?.gameObject;
            weaponsTab = FindChild(mainPanel, "Weapons")?.gameObject;
            moneyDisplay = FindChild(canvas, "Background/Money Display")?.gameObject;
            moneyText = moneyDisplay ? moneyDisplay.GetComponentInChildren<TMPro.TMP_Text>(true) : null;
            foreach (var name in new[] { "EnemiesButton", "CyberGrindButton", "ReturnButton", "SandboxButton" })
                FindChild(mainMenu ? mainMenu.transform : null, "Buttons/" + name)?.gameObject.SetActive(false);
            AddClick(FindChild(mainMenu ? mainMenu.transform : null, "Buttons/WeaponsButton"), ShowWeapons);
            var tab = weaponsTab ? weaponsTab.transform : null;
            var buttons = FindChild(tab, "Weapons Panel/Buttons");
            FindChild(buttons, "ArmButton")?.gameObject.SetActive(false);
            AddClick(FindChild(buttons, "BackButton"), ShowMain);
            // Windows with a null alternate (railcannon, rocket launcher) get no flip buttons in
            // Refresh, and FlipAlternate ignores them.
            AddWindow(tab, buttons, "RevolverButton", "Revolver Window", WeaponType.Revolver, WeaponType.SlabRevolver);
            AddWindow(tab, buttons, "ShotgunButton", "Shotgun Window", WeaponType.Shotgun, WeaponType.Jackhammer);
            AddWindow(tab, buttons, "NailgunButton", "Nailgun Window", WeaponType.Nailgun, WeaponType.SawbladeLauncher);
            AddWindow(tab, buttons, "RailcannonButton", "Railcannon Window", WeaponType.Railcannon, null);
            AddWindow(tab, buttons, "RocketLauncherButton", "Rocket Launcher Window", WeaponType.RocketLauncher, null);
            FindChild(tab, "Arm Window")?.gameObject.SetActive(false);
            if (moneyDisplay) moneyDisplay.SetActive(true);
            if (tip && mainPanel) {
                try {
                    // The last callback hides the main menu, tip and weapons tab and clears
                    // openWindow, so Refresh stops touching weapon panels while the music tab owns
                    // the screen. A failure here is logged and the shop works without music
                    // browsing.
                    musicTab = new V1MusicTab(this, mainPanel, tip,
                        FindChild(mainMenu ? mainMenu.transform : null, "Buttons/WeaponsButton"),
                        moneyText ? moneyText.font : null, ShowMain, () => {
                            if (mainMenu) mainMenu.SetActive(false);
                            if (tip) tip.SetActive(false);
                            if (weaponsTab) weaponsTab.SetActive(false);
                            openWindow = null;
                        });
                } catch (Exception e) { Plugin.Log.LogError("ROUK shop: couldn't build the music tab: " + e); }
            }
            ShowMain();
        }

        /// <summary>
        /// Adds a window only if its root exists. For each Blue, Green and Red variation panel
        /// found, it collects the panel's text, icon and control parts and wires five buttons.
        /// </summary>
        private void AddWindow(Transform tab, Transform buttons, string button, string windowName, WeaponType standard, WeaponType? alternate) {
            var root = FindChild(tab, windowName);
            if (!root) return;
            var w = new Window { root = root.gameObject, standard = standard, alternate = alternate };
            windows.Add(w);
            AddClick(FindChild(buttons, button), () => OpenWindow(w));
            var variations = FindChild(root, "Variation Screen");
            FindChild(variations, "Variations/Info and Color Panel")?.gameObject.SetActive(false);
            FindChild(root, "Info Screen")?.gameObject.SetActive(false);
            foreach (var variant in new[] { WeaponVariant.Blue, WeaponVariant.Green, WeaponVariant.Red }) {
                var panelRoot = FindChild(variations, string.Format("Variations/Variation Panel ({0})", variant));
                if (!panelRoot) continue;
                var panel = new Panel {
                    variant = variant,
                    name = FindChild(panelRoot, "Variation Name")?.GetComponent<TMPro.TMP_Text>(),
                    status = FindChild(panelRoot, "Purchase Status")?.GetComponent<TMPro.TMP_Text>(),
                    icon = FindChild(panelRoot, "Weapon Icon")?.GetComponent<Image>(),
                    equipmentRoot = FindChild(panelRoot, "Equipment")?.gameObject,
                    equipment = FindChild(panelRoot, "Equipment/Equipment Status")?.GetComponentInChildren<TMPro.TMP_Text>(true),
                    orderRoot = FindChild(panelRoot, "Order")?.gameObject,
                    number = FindChild(panelRoot, "Order/Number Text")?.GetComponent<TMPro.TMP_Text>()
                };
                w.panels.Add(panel);
                // With only two states, the previous and next buttons both just flip between
                // standard and alternate.
                AddClick(FindChild(panelRoot, "Equipment/Buttons/Previous Button"), () => FlipAlternate(w, panel));
                AddClick(FindChild(panelRoot, "Equipment/Buttons/Next Button"), () => FlipAlternate(w, panel));
                AddClick(FindChild(panelRoot, "Equipment/Equipment Status"), () => Equip(w, panel));
                // Up moves the variant one step earlier in the order (−1), and Down one step later
                // (+1).
                AddClick(FindChild(panelRoot, "Order/Up Button"), () => Move(w, panel, -1));
                AddClick(FindChild(panelRoot, "Order/Down Button"), () => Move(w, panel, 1));
                if (panel.orderRoot) panel.orderRoot.SetActive(true);
                ClearOfOrder(panelRoot, panel);
            }
        }

        /// <summary>
        /// Moves the icon, and the left edge of the name and status texts, right until they clear
        /// the order controls by 4 units, all measured in panelRoot space. For example, an order
        /// right edge of 30 and an icon left edge of 20 give a shift of 14, while an icon already
        /// past 34 stays put.
        /// </summary>
        private static void ClearOfOrder(Transform panelRoot, Panel panel) {
            var order = FindChild(panelRoot, "Order") as RectTransform;
            var icon = panel.icon ? panel.icon.rectTransform : null;
            if (!order || !icon) return;
            float right = float.MinValue;
            foreach (var child in order.GetComponentsInChildren<RectTransform>(true))
                if (child != order) right = Mathf.Max(right, RightEdge(panelRoot, child));
            // With no children under Order, its own rectangle gives the edge.
            if (right == float.MinValue) right = RightEdge(panelRoot, order);
            float shift = right + 4f - LeftEdge(panelRoot, icon);
            if (shift <= 0f) return;
            icon.anchoredPosition += new Vector2(shift, 0f);
            foreach (Component text in new Component[] { panel.name, panel.status }) {
                if (!text) continue;
                if (text.transform is RectTransform rect) rect.offsetMin += new Vector2(shift, 0f);
            }
        }

        /// <summary>
        /// Left x of r in space's local coordinates; GetWorldCorners lists corners clockwise from
        /// bottom-left, so corners[0] is bottom-left.
        /// </summary>
        private static float LeftEdge(Transform space, RectTransform r) {
            r.GetWorldCorners(corners);
            return space.InverseTransformPoint(corners[0]).x;
        }

        /// <summary>
        /// Right x of r; corners[2] is the top-right corner.
        /// </summary>
        private static float RightEdge(Transform space, RectTransform r) {
            r.GetWorldCorners(corners);
            return space.InverseTransformPoint(corners[2]).x;
        }

        /// <summary>
        /// Clearing openWindow makes Refresh update only the money display.
        /// </summary>
        private void ShowMain() {
            musicTab?.HideAll();
            if (mainMenu) mainMenu.SetActive(true);
            if (tip) tip.SetActive(true);
            if (weaponsTab) weaponsTab.SetActive(false);
            openWindow = null;
        }

        private void ShowWeapons() {
            musicTab?.HideAll();
            if (mainMenu) mainMenu.SetActive(false);
            if (tip) tip.SetActive(false);
            if (weaponsTab) weaponsTab.SetActive(true);
            foreach (var w in windows) w.root.SetActive(false);
            openWindow = null;
        }

        /// <summary>
        /// Shows only w and starts each panel on the side the local player currently has equipped
        /// for that variant; windows without an alternate always show standard.
        /// </summary>
        private void OpenWindow(Window w) {
            foreach (var other in windows) other.root.SetActive(other == w);
            openWindow = w;
            var body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            foreach (var panel in w.panels)
                panel.showingAlternate = w.alternate.HasValue && V1Arsenal.AlternateEquipped(body ? body.master : null, w.slot, panel.variant);
            Refresh();
        }

        /// <summary>
        /// Asks the server to change the local player's equipment for this window's slot and panel
        /// variant. A move message carries a direction of ±1, and an equip message carries 0, 1 or
        /// 2 as chosen in Equip. Nothing is sent without a local body that has a network identity.
        /// </summary>
        private void Send(Window w, Panel p, int value, bool move) {
            var body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            if (!body || !body.networkIdentity) return;
            NetMessages.Send(new ServerEquipAlternate {
                buyer = body.networkIdentity.netId, slot = w.slot, variant = (int)p.variant, value = value, move = move
            }, true);
        }

        /// <summary>
        /// A click on the equipment button buys a weapon the player does not own. On the shown
        /// weapon when it is already equipped it sends 2, and otherwise it sends 1 for the
        /// alternate side or 0 for standard.
        /// </summary>
        private void Equip(Window w, Panel p) {
            var body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            if (!body) return;
            var def = Find(w.Shown(p), p.variant);
            if (!V1Arsenal.Owns(body.master, def)) {
                Buy(w, p);
                return;
            }
            if (ShownEquipped(body.master, w, p)) {
                Send(w, p, 2, false);
                return;
            }
            Send(w, p, p.showingAlternate ? 1 : 0, false);
        }

        /// <summary>
        /// The shown side counts as equipped when it is owned, the variant is not unequipped in the
        /// slot, and, for windows with an alternate, the equipped side matches the side shown.
        /// </summary>
        private static bool ShownEquipped(CharacterMaster master, Window w, Panel p) {
            return V1Arsenal.Owns(master, Find(w.Shown(p), p.variant))
                && !V1Arsenal.Unequipped(master, w.slot, p.variant)
                && (!w.alternate.HasValue || V1Arsenal.AlternateEquipped(master, w.slot, p.variant) == p.showingAlternate);
        }

        /// <summary>
        /// Looks up the variant's position in the slot order and rejects a move that would leave
        /// positions 0 to 2 with the error sound; for example, Up on the first entry gives −1.
        /// Valid moves go to the server.
        /// </summary>
        private void Move(Window w, Panel p, int direction) {
            var body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            if (!body) return;
            int index = Array.IndexOf(V1Arsenal.Order(body.master, w.slot), (int)p.variant);
            if (index + direction < 0 || index + direction > 2) {
                V1Sound.Play("ROUK_ShopError", body.gameObject, 1f, 1f, false);
                return;
            }
            Send(w, p, direction, true);
        }

        /// <summary>
        /// Only changes which side this panel displays; nothing is sent until Equip.
        /// </summary>
        private void FlipAlternate(Window w, Panel p) {
            if (!w.alternate.HasValue) return;
            p.showingAlternate = !p.showingAlternate;
            Refresh();
        }

        /// <summary>
        /// Static and edge-triggered: it only touches the local body's weapon controller when the
        /// value changes.
        /// </summary>
        private static void SetInShop(bool value) {
            if (inShop == value) return;
            inShop = value;
            var body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            var controller = body ? body.GetComponent<V1WeaponController>() : null;
            if (controller) controller.inShop = value;
        }

        /// <summary>
        /// The body's core must be within ZoneRadius × scale horizontally and 5 × scale vertically
        /// of the screen, and in front of the terminal. At scale 1, a body 4 units in front and 2
        /// above is inside, while one 4 units behind is not.
        /// </summary>
        private bool InZone(CharacterBody body) {
            if (!screen || !body) return false;
            var offset = body.corePosition - screen.position;
            var flat = Vector3.ProjectOnPlane(offset, Vector3.up);
            float scale = V1Scale();
            return flat.magnitude <= ZoneRadius * scale && Mathf.Abs(offset.y) <= 5f * scale
                && Vector3.Dot(flat, transform.forward) > 0f;
        }

        /// <summary>
        /// Runs only while the terminal is shown. On entering or leaving the zone it sets the shop
        /// flag and starts or stops the music, or plays a startup sound when shop music is off. The
        /// money and panels refresh every 0.25 s, and clicks are handled only inside the zone.
        /// </summary>
        private void Update() {
            if (!visual || !visual.activeSelf) return;
            var body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            bool inZone = body && body.GetComponent<V1WeaponController>() && InZone(body);
            if (inZone != wasInZone) {
                wasInZone = inZone;
                SetInShop(inZone);
                if (V1Config.ShopMusic.Value) {
                    if (inZone) PlayMusic();
                    else StopMusic();
                } else if (inZone) V1Sound.Play("ROUK_ShopStartup", body.gameObject, 1f, 1f, false);
            }
            UpdateMusic();
            refreshTimer -= Time.deltaTime;
            if (refreshTimer <= 0f) {
                refreshTimer = 0.25f;
                Refresh();
            }
            if (!inZone) {
                Hover(null);
                // Outside the zone the held state is still tracked, so firing while walking in
                // does not click a button on entry.
                clickHeld = body && body.inputBank && body.inputBank.skill1.down;
                return;
            }
            var camera = Camera.main;
            if (!camera) return;
            var center = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            Clickable target = null;
            float smallest = float.MaxValue;
            // Among visible buttons under the screen centre, the smallest one wins, so a button
            // inside a larger clickable panel takes the hover.
            foreach (var c in clickables) {
                if (!c.rect || !c.rect.gameObject.activeInHierarchy
                    || !RectTransformUtility.RectangleContainsScreenPoint(c.rect, center, camera)) continue;
                float area = c.rect.rect.width * c.rect.rect.height;
                if (area < smallest) {
                    smallest = area;
                    target = c;
                }
            }
            Hover(target);
            bool down = body.inputBank && body.inputBank.skill1.down;
            // A click is the frame skill1 goes down after being up; holding it does not repeat.
            bool pressed = down && !clickHeld;
            clickHeld = down;
            // Every fresh press inside the zone is reported to the weapon controller, whether or
            // not a button is under the crosshair.
            if (pressed) body.GetComponent<V1WeaponController>()?.NotifyShopTap();
            if (target != null && pressed) {
                V1Sound.Play("ROUK_ShopClick", body.gameObject, 1f, 1f, false);
                target.onClick?.Invoke();
                Refresh();
            }
        }

        /// <summary>
        /// Replaces any running fade with the start routine and sets the level music fraction to
        /// fade toward 0.
        /// </summary>
        private void PlayMusic() {
            if (musicRoutine != null) StopCoroutine(musicRoutine);
            musicRoutine = StartCoroutine(PlayMusicRoutine());
            levelMusicTarget = 0f;
        }

        /// <summary>
        /// Replaces any running fade with the stop routine and sets the level music fraction to
        /// fade back toward 1.
        /// </summary>
        private void StopMusic() {
            if (musicRoutine != null) StopCoroutine(musicRoutine);
            musicRoutine = StartCoroutine(StopMusicRoutine());
            levelMusicTarget = 1f;
        }

        /// <summary>
        /// Creates both audio sources on first use, with the music at pitch 0. The jingle plays
        /// only on the first entry, and the routine waits until it ends or passes JingleEndTime. It
        /// then starts the music if it is not playing and raises the pitch to 1 at 1 per second,
        /// holding while V1Sound.musicStopped is set.
        /// </summary>
        private IEnumerator PlayMusicRoutine() {
            if (!music) {
                music = V1Sound.MakeMusic(PrefabClip("Music"), transform, true);
                jingle = V1Sound.MakeMusic(PrefabClip("Jingle Music"), transform, false);
                if (music) music.pitch = 0f;
            }
            if (jingle && !hasEntered) {
                hasEntered = true;
                jingle.Play();
                while (jingle && jingle.isPlaying && jingle.time < JingleEndTime) yield return null;
            }
            hasEntered = true;
            if (music) {
                if (!music.isPlaying) music.Play();
                while (music.pitch < 1f) {
                    if (!V1Sound.musicStopped) music.pitch = Mathf.MoveTowards(music.pitch, 1f, Time.deltaTime);
                    yield return null;
                }
                music.pitch = 1f;
            }
            musicRoutine = null;
        }

        /// <summary>
        /// Stops the jingle and lowers the music pitch to 0 at 1 per second. The music source
        /// itself is never stopped here, so PlayMusicRoutine resumes it by raising the pitch
        /// instead of calling Play again.
        /// </summary>
        private IEnumerator StopMusicRoutine() {
            if (jingle) jingle.Stop();
            if (music) {
                while (music.pitch > 0f) {
                    if (!V1Sound.musicStopped) music.pitch = Mathf.MoveTowards(music.pitch, 0f, Time.deltaTime);
                    yield return null;
                }
                music.pitch = 0f;
            }
            musicRoutine = null;
        }

        /// <summary>
        /// Clip from the AudioSource on the named direct child of the visual, or null if either is
        /// missing; MakeMusic then receives that null.
        /// </summary>
        private AudioClip PrefabClip(string child) {
            var t = visual ? visual.transform.Find(child) : null;
            var source = t ? t.GetComponent<AudioSource>() : null;
            if (!source) return null;
            return source.clip;
        }

        /// <summary>
        /// Applies the global music scale each frame, capped at 1; with a scale of 2 the music gets
        /// min(1, 1.2) = 1 and the jingle gets 1. It also moves the shared level music fraction
        /// toward this instance's target by up to Time.deltaTime per frame, so a full fade takes 1
        /// s.
        /// </summary>
        private void UpdateMusic() {
            float scale = V1Sound.MusicScale;
            if (music) music.volume = Mathf.Min(1f, MusicVolume * scale);
            if (jingle) jingle.volume = Mathf.Min(1f, JingleVolume * scale);
            if (levelMusic != levelMusicTarget)
                SetLevelMusic(Mathf.MoveTowards(levelMusic, levelMusicTarget, Time.deltaTime), false);
        }

        /// <summary>
        /// Passes the fraction to V1Jukebox only when it changes, unless force is set.
        /// </summary>
        private static void SetLevelMusic(float fraction, bool force = false) {
            if (levelMusic == fraction && !force) return;
            levelMusic = fraction;
            V1Jukebox.SetShopFraction(fraction);
        }

        /// <summary>
        /// Restores the previous button's stored colour, then tints the new one 40% toward white;
        /// passing null just clears the highlight.
        /// </summary>
        private void Hover(Clickable c) {
            if (hovered == c) return;
            if (hovered != null && hovered.image) hovered.image.color = hovered.color;
            hovered = c;
            if (hovered != null && hovered.image) hovered.image.color = Color.Lerp(hovered.color, Color.white, 0.4f);
        }

        /// <summary>
        /// Linear scan of the catalog for the given type and variant; null when there is no match.
        /// </summary>
        private static WeaponDef Find(WeaponType type, WeaponVariant variant) {
            foreach (var def in WeaponCatalog.all)
                if (def.type == type && def.variant == variant) return def;
            return null;
        }

        /// <summary>
        /// Picks a sprite name by weapon type, indexed by the variant's integer value, so that
        /// value must be 0 to 2. It loads the sprite once into the cache and falls back to the
        /// weapon's own icon when loading fails. Types not listed use the last name set.
        /// </summary>
        private static Sprite Icon(WeaponDef w) {
            string[] names;
            switch (w.type) {
                case WeaponType.Revolver:
                    names = new[] { "SingleRevolver", "RevolverSpecial", "RevolverSharp" };
                    break;
                case WeaponType.SlabRevolver:
                    names = new[] { "RevolverAltSingle", "RevolverAltSpecial", "RevolverAltSharp" };
                    break;
                case WeaponType.Shotgun:
                    names = new[] { "Shotgun", "Shotgun1", "ShotgunSaw" };
                    break;
                case WeaponType.Jackhammer:
                    names = new[] { "Hammer", "HammerPump", "HammerSaw" };
                    break;
                case WeaponType.Nailgun:
                    names = new[] { "Nailgun2", "NailgunOverheat", "NailgunZapper" };
                    break;
                case WeaponType.SawbladeLauncher:
                    names = new[] { "SawbladeLauncher", "SawbladeLauncherOverheat", "SawbladeLauncherZapper" };
                    break;
                case WeaponType.Railcannon:
                    names = new[] { "Railcannon", "railcannonscrew", "railcannonmalicious" };
                    break;
                default:
                    names = new[] { "rocketlauncher", "rocketlaunchercannon", "rocketlaunchergasoline" };
                    break;
            }
            string name = names[(int)w.variant];
            if (!icons.TryGetValue(name, out var sprite)) {
                sprite = UkAssetLoader.LoadByName<Sprite>(name, ".png", "Textures/UI");
                icons[name] = sprite;
            }
            if (!sprite) return w.icon;
            return sprite;
        }

        /// <summary>
        /// Updates the money text, then, when a window is open, each panel's name, icon, price or
        /// status, order number and equipment button for the local player. With no local master,
        /// money is 0 and ownership is checked against null.
        /// </summary>
        private void Refresh() {
            var body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            var master = body ? body.master : null;
            uint money = master ? master.money : 0u;
            if (moneyText) moneyText.text = "<color=#FFD24A>$</color>" + money.ToString();
            if (openWindow == null) return;
            int[] order = V1Arsenal.Order(master, openWindow.slot);
            foreach (var panel in openWindow.panels) {
                var def = Find(openWindow.Shown(panel), panel.variant);
                if (def == null) continue;
                int price = V1Arsenal.PriceOf(def);
                if (panel.name) panel.name.text = def.name.ToUpperInvariant();
                if (panel.icon) {
                    var sprite = Icon(def);
                    if (sprite) panel.icon.sprite = sprite;
                    panel.icon.color = def.color;
                }
                if (panel.status) {
                    var prerequisite = V1Arsenal.Prerequisite(def);
                    // Status priority: owned, then not for sale, then locked behind a prerequisite
                    // that is not owned, then the price in one colour when affordable and another
                    // when not.
                    if (V1Arsenal.Owns(master, def)) panel.status.text = "Already Owned";
                    else if (!V1Arsenal.ForSale(def)) panel.status.text = "<color=#888888>Beat a boss</color>";
                    else if (prerequisite != null && !V1Arsenal.Owns(master, prerequisite)) panel.status.text = "<color=#888888>Locked</color>";
                    else panel.status.text = (money >= price ? "<color=#FFD24A>$" : "<color=#FF4343>$") + price.ToString() + "</color>";
                }
                // Shows the 1-based position of the variant in the slot order; a variant missing
                // from the order shows 0.
                if (panel.number) panel.number.text = (Array.IndexOf(order, (int)panel.variant) + 1).ToString();
                bool hasAlternate = openWindow.alternate.HasValue;
                bool owned = V1Arsenal.Owns(master, def);
                bool unequipped = V1Arsenal.Unequipped(master, openWindow.slot, panel.variant);
                var required = V1Arsenal.Prerequisite(def);
                bool canBuy = !owned && V1Arsenal.ForSale(def) && (required == null || V1Arsenal.Owns(master, required));
                if (panel.equipmentRoot) panel.equipmentRoot.SetActive(true);
                var flipButtons = FindChild(panel.equipmentRoot ? panel.equipmentRoot.transform : null, "Buttons");
                if (flipButtons) flipButtons.gameObject.SetActive(hasAlternate);
                // The up and down controls are hidden for a variant that is unequipped.
                if (panel.orderRoot) panel.orderRoot.SetActive(!unequipped);
                if (panel.equipment) {
                    bool equipped = ShownEquipped(master, openWindow, panel);
                    string label = hasAlternate ? (panel.showingAlternate ? "Alternate" : "Standard") + "\n" : "";
                    // Button priority: Buy (coloured by affordability), then Locked when it is not
                    // owned and cannot be bought, then Equipped, Unequipped or Equip. For example,
                    // a weapon costing 100 that is not owned but for sale, with 80 money, shows
                    // Buy in the not-affordable colour, prefixed by Standard or Alternate when the
                    // window has both.
                    panel.equipment.text = canBuy
                        ? (money >= price ? "<color=#FFD24A>" + label + "Buy</color>" : "<color=#FF4343>" + label + "Buy</color>")
                        : !owned ? "<color=#888888>" + label + "Locked</color>"
                        : equipped ? "<color=#40e7ff>" + label + "Equipped</color>"
                        : unequipped ? "<color=#888888>" + label + "Unequipped</color>"
                        : label + "Equip";
                }
            }
        }

        /// <summary>
        /// Checks ownership, sale state, prerequisite and money on the client and plays the error
        /// sound when any check fails; otherwise it sends a buy request for the weapon's catalog
        /// index. The money check is skipped when the body has no master.
        /// </summary>
        private void Buy(Window window, Panel panel) {
            var body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            var def = Find(window.Shown(panel), panel.variant);
            if (!body || def == null || !body.networkIdentity) return;
            var master = body.master;
            var prerequisite = V1Arsenal.Prerequisite(def);
            if (V1Arsenal.Owns(master, def) || !V1Arsenal.ForSale(def)
                || (prerequisite != null && !V1Arsenal.Owns(master, prerequisite))
                || (master && master.money < V1Arsenal.PriceOf(def))) {
                V1Sound.Play("ROUK_ShopError", body.gameObject, 1f, 1f, false);
                return;
            }
            NetMessages.Send(new ServerBuyWeapon { buyer = body.networkIdentity.netId, weapon = def.index }, true);
        }

        /// <summary>
        /// Opens a window, sets a panel's side, optionally presses its equipment button, and
        /// returns the resulting status and button texts, with newlines flattened to spaces.
        /// </summary>
        public string DebugPanel(int window, int variant, bool click, bool alternate = false) {
            if (window >= windows.Count) return "no window";
            var w = windows[window];
            if (openWindow != w) OpenWindow(w);
            var panel = w.panels.FirstOrDefault(x => (int)x.variant == variant);
            if (panel == null) return "no panel";
            if (panel.showingAlternate != alternate && w.alternate.HasValue) FlipAlternate(w, panel);
            if (click) Equip(w, panel);
            Refresh();
            return "status='" + (panel.status ? panel.status.text : "") + "' button='"
                + (panel.equipment ? panel.equipment.text.Replace("\n", " ") : "") + "'";
        }

        /// <summary>
        /// Static entry for a buy result: plays the success or error sound on the local body and
        /// refreshes the current terminal if one exists.
        /// </summary>
        public static void OnBuyResult(bool success) {
            var body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            if (body) V1Sound.Play(success ? "ROUK_ShopSuccess" : "ROUK_ShopError", body.gameObject, 1f, 1f, false);
            if (current) current.Refresh();
        }

        /// <summary>
        /// One screen button: its rectangle for hit tests, an optional image with its original
        /// colour for hover tinting, and the click action.
        /// </summary>
        internal class Clickable
        {
            public RectTransform rect;
            public Image image;
            public Color color;
            public Action onClick;
        }

        /// <summary>
        /// Parts of one variation panel found under a window; any may be null when its path is
        /// missing. showingAlternate is this panel's own side choice.
        /// </summary>
        private class Panel
        {
            public WeaponVariant variant;
            public TMPro.TMP_Text name;
            public TMPro.TMP_Text status;
            public TMPro.TMP_Text equipment;
            public TMPro.TMP_Text number;
            public Image icon;
            public GameObject equipmentRoot;
            public GameObject orderRoot;
            public bool showingAlternate;
        }

        /// <summary>
        /// One weapon window: its root object, the standard weapon type, an optional alternate
        /// type, and its variation panels.
        /// </summary>
        private class Window
        {
            public GameObject root;
            public WeaponType standard;
            public WeaponType? alternate;
            public readonly List<Panel> panels = new List<Panel>();

            /// <summary>
            /// Equipment slot, taken from the standard type, so both sides of a window share one
            /// slot.
            /// </summary>
            public int slot => WeaponCatalog.SlotOf(standard);

            /// <summary>
            /// The alternate type only when the panel shows it and the window has one; otherwise
            /// the standard type.
            /// </summary>
            public WeaponType Shown(Panel p) {
                if (!p.showingAlternate || !alternate.HasValue) return standard;
                return alternate.Value;
            }
        }
    }
}
