/*
 * Runs an automated in-game test session when the debug auto-start setting is on. Each frame,
 * Update skips the intro, starts a single-player run after four seconds on the main menu, and
 * starts the run after four seconds in the pregame lobby. Once V-1's living body with its motor
 * exists, it launches RunTests. RunTests waits out the drop pod, turns on god mode, arms a
 * real-time timeout and an exception listener, then hands over to UpdateTests, which walks a fixed
 * sequence of stations and trials. Each one homes V-1, forces states on entity state machines,
 * subscribes to hooks or debug events, logs, and unsubscribes before the next. The session ends by
 * quitting the application: after the last station, on timeout, on V-1's death, or on an exception
 * whose stack names this class.
 */
using BepInEx.Bootstrap;
using ROUK.Arms;
using ROUK.Common;
using ROUK.Enemies;
using ROUK.Hook;
using ROUK.Movement;
using ROUK.Music;
using ROUK.Projectiles;
using ROUK.Style;
using ROUK.Survivor;
using ROUK.Visuals;
using ROUK.Weapons;
using ROUK.Weapons.States;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ROUK.Debugging
{
    internal partial class DebugTools : MonoBehaviour
    {
        public static bool driving;
        public static bool holdSecondary, holdPrimary;
        /// <summary>
        /// Both timers count unscaled seconds, and only while the menu or pregame controller
        /// exists, so pausing or a changed time scale does not stall the auto-start.
        /// </summary>
        float menuTimer, pregameTimer;
        /// <summary>
        /// One-shot latches, so the run is started once from the menu, once from the lobby, and
        /// RunTests is started only once.
        /// </summary>
        bool startedFromMenu, startedRun, testing;
        bool pregameShot;
        /// <summary>
        /// Static running number that gives screenshots their two-digit order prefix across the
        /// whole session.
        /// </summary>
        static int shotIndex;
        /// <summary>
        /// While true, QuitIfDead keeps waiting even if V-1 is dead or gone.
        /// </summary>
        static bool ignoreDeath;
        /// <summary>
        /// The body that Home and Aim move and turn; it is set at the start of UpdateTests, so
        /// those coroutines need UpdateTests to have begun.
        /// </summary>
        private CharacterBody testV1;
        /// <summary>
        /// The current dummy; HoldDummy pins a body only while this field still refers to it, so
        /// clearing or replacing the field releases the old one.
        /// </summary>
        private CharacterBody dummy;
        private int dummyHits;
        private float dummyDamage;
        /// <summary>
        /// Read as the hook key being held; WhipTrial sets it only during the first half second of
        /// the whip's throw.
        /// </summary>
        public static bool holdHook;

        private void Update()
        {
            // With auto-start off, nothing below runs, including the automated tests.
            if (!V1Config.DebugAutoStart.Value) return;

            // Checking shouldSkip first makes this fire and log once, and only after loading
            // finishes while the intro controller is in the scene.
            if (!IntroCutsceneController.shouldSkip && RoR2Application.loadFinished &&
                FindObjectOfType<IntroCutsceneController>())
            {
                Plugin.Log.LogInfo("[debug] skipping the intro cutscene");
                IntroCutsceneController.shouldSkip = true;
            }

            if (!startedFromMenu && FindObjectOfType<RoR2.UI.MainMenu.MainMenuController>())
            {
                // Unscaled time keeps counting even if the menu runs with a zero time scale; after
                // about four seconds the run is started.
                menuTimer += Time.unscaledDeltaTime;
                if (menuTimer > 4)
                {
                    startedFromMenu = true;
                    // V-1 is on the character list now, so the menu's Play button picks up
                    // whoever the user last chose; start the run on V-1 explicitly.
                    LocalUserManager.GetFirstLocalUser()?.userProfile?.SetSurvivorPreference(V1Content.survivorDef);
                    Plugin.Log.LogInfo("[debug] starting singleplayer run");
                    // Submitted through the console as a command with no user, in the same way the
                    // console would run typed text.
                    RoR2.Console.instance.SubmitCmd(null, "transition_command \"gamemode ClassicRun; host 0;\"", false);
                }
            }

            if (!startedRun && PreGameController.instance)
            {
                pregameTimer += Time.unscaledDeltaTime;
                // At two seconds, once, and only with auto-test on, the lobby is captured and
                // dumped; the run itself starts at four seconds, so the dump always comes first.
                if (pregameTimer > 2 && !pregameShot && V1Config.DebugAutoTest.Value)
                {
                    pregameShot = true;
                    Shot("charselect");
                    Log("character select music: " + V1CharacterSelectMusic.DebugState);
                    DumpCharSelect();
                }
                if (pregameTimer > 4)
                {
                    startedRun = true;
                    // In multiplayer the server decides what you run as, and asks your client first.
                    LocalUserManager.GetFirstLocalUser()?.currentNetworkUser?
                        .SetSurvivorPreferenceClient(V1Content.survivorDef);
                    Plugin.Log.LogInfo("[debug] pregame_start_run");
                    RoR2.Console.instance.SubmitCmd(null, "pregame_start_run", false);
                }
            }

            // Polled every frame until the body is ready; the testing latch keeps a second
            // RunTests from starting.
            if (V1Config.DebugAutoTest.Value && !testing)
            {
                var body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
                // The V1Motor check means the tests only start on V-1's body, and only once it has
                // a living health component.
                if (body && body.GetComponent<V1Motor>() && body.healthComponent && body.healthComponent.alive)
                {
                    testing = true;
                    StartCoroutine(RunTests(body));
                }
            }
        }

        /// <summary>
        /// Every test log line carries the "[test]" prefix, so the run's results can be filtered
        /// out of the log.
        /// </summary>
        private static void Log(string msg) => Plugin.Log.LogInfo("[test] " + msg);

        // What's actually covering the character select screen.
        private static void DumpCharSelect()
        {
            // With no character select controller in the scene, the dump logs that and does
            // nothing else.
            var cs = FindObjectOfType<RoR2.UI.CharacterSelectController>();
            if (!cs) { Log("charselect: no controller"); return; }

            // Logs one transform per line, indented two spaces per level. Each line has its rect
            // layout when it is a RectTransform, its component types ("missing" for a null
            // component), and any text tokens or settings it carries. It recurses below depth 6 no
            // further, so at most seven levels are printed.
            void Walk(Transform t, int depth)
            {
                var r = t as RectTransform;
                string rect = r ? string.Format(" anchor({0:F2},{1:F2})-({2:F2},{3:F2}) pivot({4:F2},{5:F2}) pos({6:F0},{7:F0}) size({8:F0},{9:F0}) world({10:F0},{11:F0})",
                    r.anchorMin.x, r.anchorMin.y, r.anchorMax.x, r.anchorMax.y, r.pivot.x, r.pivot.y,
                    r.anchoredPosition.x, r.anchoredPosition.y, r.sizeDelta.x, r.sizeDelta.y,
                    r.position.x, r.position.y) : "";
                string comps = string.Join(",", t.GetComponents<Component>().Select(c => c ? c.GetType().Name : "missing"));
                Log($"charselect {new string(' ', depth * 2)}{t.name} active={t.gameObject.activeSelf}{rect} [{comps}]");
                foreach (var token in t.GetComponents<RoR2.UI.LanguageTextMeshController>())
                    Log($"charselect {new string(' ', depth * 2)}  token {token.token}");
                foreach (var setting in t.GetComponents<RoR2.UI.BaseSettingsControl>())
                    Log($"charselect {new string(' ', depth * 2)}  setting {setting.settingSource} {setting.settingName}");
                if (depth < 6)
                    foreach (Transform c in t) Walk(c, depth + 1);
            }

            if (cs.tutorialContainer)
            {
                var tp = cs.tutorialContainer.transform;
                Log("charselect tutorial parent chain: " +
                    string.Join(" < ", Enumerable.Range(0, 4).Select(i => { var g = tp; for (int j = 0; j < i && g; j++, g = g.parent); return g ? g.name : "-"; })));
                Walk(tp, 0);
            }
            // Reads the enable_tutorial console variable as text; null when no such variable
            // exists.
            string Tut() => RoR2.Console.instance.FindConVar("enable_tutorial")?.GetString();
            if (cs.readyButton)
            {
                Log("charselect ready parent " + cs.readyButton.transform.parent.name);
                Walk(cs.readyButton.transform, 0);
            }

            // The weapon progression row is looked up by name among the ready button's siblings,
            // so it is only found when it sits under the same parent.
            var weaponRow = cs.readyButton ? cs.readyButton.transform.parent.Find("ROUK_WeaponProgressionContainer") : null;
            if (weaponRow)
            {
                var box = weaponRow.GetComponentsInChildren<RoR2.UI.HGButton>(true)
                    .FirstOrDefault(b => b.name == "BoolButton");
                // Logs the setting and the tutorial variable before, after a click on the
                // checkbox, and after a click on the whole row, so each click's effect on the two
                // values can be told apart.
                Log($"charselect WP toggle: active {weaponRow.gameObject.activeInHierarchy}, progression {V1Config.WeaponProgression.Value}, tutorial {Tut()}");
                // These clicks invoke the real handlers, so they change the settings for the rest
                // of the session.
                box?.onClick.Invoke();
                Log($"charselect WP after a click on its box: progression {V1Config.WeaponProgression.Value}, tutorial {Tut()}");
                weaponRow.GetComponent<RoR2.UI.HGButton>()?.onClick.Invoke();
                Log($"charselect WP after a click on its row: progression {V1Config.WeaponProgression.Value}, tutorial {Tut()}");
            }
        }

        // Points the camera along a direction through its per-camera instance data.
        private static void FaceCamera(Vector3 dir)
        {
            // Uses the first camera rig only and returns quietly when it, its mode, or the private
            // field is missing.
            var rig = CameraRigController.readOnlyInstancesList.FirstOrDefault();
            var mode = rig ? rig.cameraMode : null;
            if (mode == null) return;
            // The per-camera data sits in a private dictionary on the camera mode, read by
            // reflection; a change to that field's name makes this a silent no-op.
            var dict = typeof(RoR2.CameraModes.CameraModeBase)
                .GetField("camToRawInstanceData", BindingFlags.Instance | BindingFlags.NonPublic)
                ?.GetValue(mode) as System.Collections.IDictionary;
            if (dict == null) return;
            foreach (System.Collections.DictionaryEntry entry in dict)
            {
                var raw = entry.Value;
                // Every entry is turned, not only the one for this rig, by calling its
                // SetPitchYawFromLookVector through reflection.
                raw?.GetType().GetMethod("SetPitchYawFromLookVector")?.Invoke(raw, new object[] { dir });
            }
        }

        /// <summary>
        /// Returns "none" unless the projectile has a controller with a live ghost. Otherwise it
        /// lists the ghost's components, marks disabled behaviours "(off)", and reports whether the
        /// ghost prefab carries ChainsawGhost.
        /// </summary>
        private static string DescribeGhost(Component projectile)
        {
            var controller = projectile ? projectile.GetComponent<RoR2.Projectile.ProjectileController>() : null;
            var ghost = controller ? controller.ghost : null;
            if (!ghost) return "none";
            var comps = string.Join(", ", ghost.GetComponents<Component>().Select(c =>
            {
                if (!c) return "missing";
                var b = c as Behaviour;
                return c.GetType().Name + (b != null && !b.enabled ? "(off)" : "");
            }));
            bool inPrefab = controller.ghostPrefab && controller.ghostPrefab.GetComponent<ChainsawGhost>();
            return $"{ghost.name} active {ghost.gameObject.activeInHierarchy} [{comps}], prefab ghost {(controller.ghostPrefab ? controller.ghostPrefab.name : "none")} has ChainsawGhost {inPrefab}";
        }

        private static void Shot(string label)
        {
            // An empty or unset directory turns screenshots off entirely.
            string dir = V1Config.DebugScreenshotDir.Value;
            if (string.IsNullOrEmpty(dir)) return;
            try
            {
                System.IO.Directory.CreateDirectory(dir);
                // The index is formatted to two digits and then advanced, so the first two shots
                // are "00_charselect.png" and "01_cutscene.png"; from 100 on the prefix has three
                // digits.
                string path = System.IO.Path.Combine(dir, $"{shotIndex++:00}_{label}.png");
                ScreenCapture.CaptureScreenshot(path);
                Log("screenshot " + path);
            }
            catch (Exception e) { Log("screenshot failed: " + e.Message); }
        }

        private static string MotorState(V1Motor m)
        {
            var v = m.motor.velocity;
            // |h| is the horizontal speed with the vertical part dropped; a velocity of (3, 4, 0)
            // logs |h|=3.0.
            return $"pos={m.transform.position:F1} vel={v:F1} |h|={new Vector3(v.x, 0f, v.z).magnitude:F1} grounded={m.grounded} slide={m.sliding} dash={m.dashing} slam={m.slamming} wall={m.onWall} stamina={m.stamina:F0}";
        }

        private IEnumerator RunTests(CharacterBody body)
        {
            // Wait for the drop pod to open and the character to land.
            for (float t = 0f; t < 30f && body && (body.currentVehicle || (!body.characterMotor || !body.characterMotor.isGrounded)); t += 0.25f)
            {
                var seat = body.currentVehicle;
                var pod = seat ? seat.GetComponent<RoR2.SurvivorPodController>() : null;
                var interactor = body.GetComponent<Interactor>();
                // The pod is exited only on the server and only once it allows exit; the
                // interaction is repeated every step until V-1 leaves the seat.
                if (pod && pod.exitAllowed && interactor && NetworkServer.active)
                {
                    Log("pressing E to leave the drop pod");
                    seat.OnInteractionBegin(interactor);
                }
                yield return new WaitForSeconds(0.25f);
            }

            // Let the character settle.
            yield return new WaitForSeconds(3f);
            // Clearing testing lets Update start the tests again when a new body appears.
            if (!body) { testing = false; yield break; }

            // God mode is set only where the server runs, as the health component is changed only
            // there.
            if (NetworkServer.active) body.healthComponent.godMode = true;

            // A 300-second real-time limit on everything that follows.
            StartCoroutine(Watchdog(300f));

            // This listener is never removed. For the rest of the session, any exception whose
            // stack trace mentions DebugTools logs its message and quits.
            Application.logMessageReceived += (msg, stack, type) =>
            {
                if (type != LogType.Exception) return;
                if (stack == null || !stack.Contains("ROUK.Debugging.DebugTools")) return;
                Log("test broke: " + msg);
                Application.Quit();
            };

            // Yielding the nested coroutine runs the whole sequence before "done" is logged.
            yield return UpdateTests(body);

            yield return new WaitForSeconds(0.5f);
            Log("done");
            Application.Quit();
        }

        // Runs each station once on V1's body. The rig comes first, as every station reads its
        // body, weapons, home and look from it; then, after the keys and a cutscene shot, the rig's
        // own trials against the dummy at its foe spot; then the beetle stations, from one held
        // beetle to the line of four, each clearing its beetles so the next one's aim ray is free;
        // then the drill, the jackhammer, the whip, an enemy's attacks and the money; the thrown
        // saw comes last.
        private IEnumerator UpdateTests(CharacterBody body)
        {
            // Set before anything else, because Home and Aim move this body.
            testV1 = body;
            StartCoroutine(QuitIfDead(body));
            // The look is the aim flattened onto the ground. When aiming almost straight up or
            // down the projection nearly vanishes (below 0.01 squared), so the body's forward is
            // used instead.
            var look = Vector3.ProjectOnPlane(body.inputBank.aimDirection, Vector3.up).normalized;
            if (look.sqrMagnitude < 0.01f) look = body.transform.forward;
            var rig = new TestRig
            {
                owner = this,
                body = body,
                sl = body.skillLocator,
                look = look,
                w = body.GetComponent<V1WeaponController>(),
                home = body.transform.position,
                weaponMachine = body.GetComponents<EntityStateMachine>().FirstOrDefault(IsWeaponMachine),
                foeSpot = StandAt(body.transform.position + look * 20f),
            };
            // Without the weapon controller or its state machine no station can fire, so the whole
            // sequence is skipped.
            if (!rig.w || !rig.weaponMachine) { Log("T no weapon controller or weapon machine on V1"); yield break; }

            // These listen through every station and are read at the end.
            var written = new WriteTimeFilter { started = DateTime.Now };
            var shake = new ShakeRecorder();
            var circle = new CircleRecorder { circle = new List<string>() };
            var styled = new StyleTally { styled = new List<string>() };
            // These three stay subscribed through every station and are only taken off after the
            // saw.
            ROUK.Visuals.V1CameraShake.debugShake += shake.Add;
            ROUK.Visuals.UkGroundShockwaveEffect.debugRing += circle.Add;
            V1Style.debugPoints += styled.OnStyle;

            // Describes each of the four skill slots that has a family, joined by semicolons.
            Log("T skills: " + string.Join("; ", new[] { rig.sl.primary, rig.sl.secondary, rig.sl.utility, rig.sl.special }.Where(g => g).Select(rig.DescribeSkill)));
            Log("T max stocks: " + rig.ChargeSummary());
            LogKeys();
            yield return CutsceneShot(rig);

            // The rig: a shot off hung coins at the dummy, then a held secondary with Luminous Shot.
            var coinHits = new CoinLog { coinLog = new List<string>() };
            ROUK.Weapons.States.RevolverStates.debugCoinHit += coinHits.Add;
            // Hit and blast logging is hooked only around the coin test and unhooked right after
            // it.
            On.RoR2.HealthComponent.TakeDamageProcess += rig.CountDummyHits;
            On.RoR2.BlastAttack.Fire += rig.LogBlast;
            // The label describes the test as a revolver shot off two coins.
            yield return rig.RunCoinTest("revolver off 2 coins", "RevolverMarksman", RevolverFire, 2, 0.5f, false, false);
            On.RoR2.HealthComponent.TakeDamageProcess -= rig.CountDummyHits;
            On.RoR2.BlastAttack.Fire -= rig.LogBlast;
            ROUK.Weapons.States.RevolverStates.debugCoinHit -= coinHits.Add;
            Log("T coin hits: " + string.Join("; ", coinHits.coinLog));
            // The field is cleared before the kill, so HoldDummy's loop stops pinning the old
            // dummy instead of re-asserting its god mode.
            var oldDummy = dummy;
            dummy = null;
            Kill(oldDummy);
            // The item is given only for the held secondary and taken back straight after, so
            // later stations run without it.
            var luminous = DLC2Content.Items.IncreasePrimaryDamage.itemIndex;
            body.inventory.GiveItemPermanent(luminous, 1);
            yield return rig.ChargeSecondary("RevolverPiercer", 1f, "piercer charge");
            body.inventory.RemoveItemPermanent(luminous, 1);

            // One beetle, with the style rank forced to the top.
            var rank = new RankStation
            {
                hitsSeen = new List<float>(),
                heals = new List<string>(),
                stats = body.GetComponent<ROUK.Style.V1StyleStats>(),
                holdBeetle = true,
                station = rig,
            };
            // The station needs both style stats and blood healing on V-1; without them it only
            // logs and is skipped.
            if (rank.stats && body.GetComponent<ROUK.Style.V1BloodHealing>())
            {
                On.RoR2.HealthComponent.TakeDamageProcess += rank.CountHits;
                ROUK.Style.V1BloodHealing.debugHeal += rank.OnHeal;
                StartCoroutine(rank.HoldBeetle());
                yield return rank.Fire("revolver at the top rank", "RevolverPiercer", RevolverFire(), 10f, (int)ROUK.Style.V1StyleStats.TopRank);
                On.RoR2.HealthComponent.TakeDamageProcess -= rank.CountHits;
                ROUK.Style.V1BloodHealing.debugHeal -= rank.OnHeal;
                // Clearing the forced rank lets later stations see the real one.
                ROUK.Style.V1StyleStats.debugRank = null;
                rank.holdBeetle = false;
                Kill(rank.beetle);
            }
            else Log("T rank: no style stats or blood healing on V1");

            // One godmoded beetle, for a railcannon shot and the cooldowns an item gives.
            var cool = new CooldownStation
            {
                hitsSeen = new List<string>(),
                blastsSeen = new List<string>(),
                pools = Enumerable.Range(0, (int)WeaponCharges.Pool.Count).Select(i => (WeaponCharges.Pool)i).Where(WeaponCharges.IsCooldown).ToArray(),
                charges = rig.w.charges,
                motor = body.GetComponent<V1Motor>(),
                inv = body.inventory,
                holdBeetle = true,
                station = rig,
            };
            On.RoR2.HealthComponent.TakeDamageProcess += cool.CountHits;
            On.RoR2.BlastAttack.Fire += cool.CountBlasts;
            On.RoR2.HealthComponent.Suicide += cool.WatchSuicide;
            // The forced weapon decides what the weapon states fire; the charges are refilled so
            // the shot is not blocked by an empty pool.
            rig.w.debugWeapon = FindWeapon("RailElectric");
            rig.w.charges.RefillAll();
            // The beetle is placed first; holding starts only after Place has finished.
            yield return cool.Place(15f);
            StartCoroutine(cool.HoldBeetle());
            yield return cool.Run("railcannon electric", rig.weaponMachine, FireElectricState(), 1f);
            yield return cool.MeasureCooldowns("alien head", RoR2Content.Items.AlienHead.itemIndex);
            On.RoR2.HealthComponent.TakeDamageProcess -= cool.CountHits;
            On.RoR2.BlastAttack.Fire -= cool.CountBlasts;
            On.RoR2.HealthComponent.Suicide -= cool.WatchSuicide;
            cool.holdBeetle = false;
            Kill(cool.beetle);

            // Four beetles along the aim ray, built nearest first as Reading expects (8/12/16/20m).
            var line = new LineStation
            {
                hitCounts = new Dictionary<HealthComponent, int>(),
                bulletOrigins = new List<Vector3>(),
                held = new List<(CharacterBody, Vector3)>(),
                holding = true,
                line = new List<CharacterBody>(),
                station = rig,
            };
            // V-1 is homed before the aim ray is taken, so the four beetles line up along the same
            // ray the piercer is fired on.
            yield return Home(rig.home, rig.look);
            line.aimRay = body.inputBank.GetAimRay();
            // Added in increasing distance, so the list runs nearest first.
            foreach (var d in new[] { 8f, 12f, 16f, 20f }) line.line.Add(line.At(d));
            StartCoroutine(line.HoldLine());
            On.RoR2.HealthComponent.TakeDamageProcess += line.CountHits;
            On.RoR2.BulletAttack.Fire += line.WatchBullets;
            yield return line.Fire("charged piercer", "RevolverPiercer", new ROUK.Weapons.States.RevolverStates.ChargePierce(), 1f);
            On.RoR2.HealthComponent.TakeDamageProcess -= line.CountHits;
            On.RoR2.BulletAttack.Fire -= line.WatchBullets;
            line.holding = false;
            // Holding ends first, so the hold loop no longer re-pins bodies while they are being
            // killed.
            line.KillHeld();

            yield return DrillTrial(rig);
            yield return HammerTrial(rig);
            yield return WhipTrial(rig);
            yield return EnemyTrial(rig);
            yield return MoneyTrial(rig);

            // The Sawed-On's saw, thrown along the look, with its events and sounds until it is gone.
            var saw = new ChainsawRecorder
            {
                clips = new List<string>(),
                events = new List<string>(),
                K = V1Motor.Scale,
                scoring = new PointRecorder { points = new List<string>(), rig = rig },
            };
            // The saw is fired from home with the Sawed-On forced as the weapon.
            rig.w.debugWeapon = FindWeapon("ShotgunSawedOn");
            yield return Home(rig.home, rig.look);
            V1ChainsawState.debugEvent += saw.AddEvent;
            ROUK.Common.V1Sound.debugClip += saw.AddClip;
            // The event clock and the four-second wait below share this start time.
            saw.tEv = Time.time;
            var thrown = saw.FireChainsaw();
            bool fired = thrown;
            while (thrown && Time.time - saw.tEv < 4f) yield return null;
            V1ChainsawState.debugEvent -= saw.AddEvent;
            ROUK.Common.V1Sound.debugClip -= saw.AddClip;
            Log(string.Format("T chainsaw: fired {0}, gone {1}; events [{2}]; sounds [{3}]", fired, !thrown, string.Join("; ", saw.events), string.Join(" ", saw.clips)));
            // A saw still flying after four seconds is destroyed, so it cannot act on the stations
            // or the home spot afterwards.
            if (thrown) Destroy(thrown.gameObject);

            ROUK.Visuals.V1CameraShake.debugShake -= shake.Add;
            ROUK.Visuals.UkGroundShockwaveEffect.debugRing -= circle.Add;
            Log(string.Format("T strongest camera shake {0:F2}; shockwave rings [{1}]", shake.shook, string.Join("; ", circle.circle)));
            V1Style.debugPoints -= styled.OnStyle;
            // FindWeapon uses First, so an unknown id throws here, which the exception listener
            // turns into a logged quit.
            var fresh = new FreshnessProbe { tracked = new[] { "RevolverMarksman", "RevolverPiercer", "RailElectric", "RailScrewdriver", "HammerCoreEject", "ShotgunSawedOn" }.Select(FindWeapon).ToList(), style = body.GetComponent<V1Style>() };
            Log(string.Format("T style freshness {0}; points [{1}]", fresh.style ? fresh.Describe() : "(no style meter)", string.Join(" ", styled.styled)));
            string shots = V1Config.DebugScreenshotDir.Value;
            // Counts files in the screenshot folder newer than the test's start; a missing or
            // unset folder counts as 0.
            Log("T screenshots written in the test: " + (Directory.Exists(shots) ? Directory.GetFiles(shots).Count(written.IsNewer) : 0));
            // Clearing the forced weapon hands V-1 back its own loadout before the final homing.
            rig.w.debugWeapon = null;
            yield return Home(rig.home, rig.look);
        }

        // God mode goes off first, as in LineStation.KillHeld.
        private static void Kill(CharacterBody b)
        {
            if (!b) return;
            b.healthComponent.godMode = false;
            // Suicide with no killer and default damage type.
            b.healthComponent.Suicide(null, null, default);
        }

        // The arm's punch, forced on V1's arm machine as the stations force their attacks.
        private static void Punch(CharacterBody body)
        {
            // FindByCustomName finds no machine when V-1 lacks one named "Arm", and the next line
            // then throws.
            var arm = EntityStateMachine.FindByCustomName(body.gameObject, "Arm");
            // Forces the punch state for whatever arm the arm controller currently holds, at the
            // stations' interrupt priority.
            arm.SetInterruptState(ArmStates.For(body.GetComponent<V1ArmController>().arm), StationInterruptPriority);
        }

        // The local player's keys as the profile holds them: V1's own, and the sprint key beside
        // the other game's actions.
        private static void LogKeys()
        {
            var capture = new ProfileCapture { user = LocalUserManager.GetFirstLocalUser() };
            capture.profile = capture.user?.userProfile;
            var sprint = new SprintBinding { sprint = Rewired.ReInput.mapping.GetAction("Sprint") };
            // Without a local profile or a Rewired action named "Sprint" there is nothing to list.
            if (capture.profile == null || sprint.sprint == null) { Log("T keys: no profile or no sprint action"); return; }
            var maps = capture.profile.keyboardMap.AllMaps.ToList();
            // Lists V-1's binds, the key codes of every keyboard map IsSprint accepts, and how
            // many maps IsOtherGameAction accepts.
            Log(string.Format("T keys: {0}; sprint on [{1}]; other game actions bound {2}", DescribeKeybinds(k => BoundKeys(capture.profile, k)),
                string.Join(" ", maps.Where(sprint.IsSprint).Select(m => m.keyCode)), maps.Count(sprint.IsOtherGameAction)));
        }

        // A cutscene camera behind and above V1, facing it, for a screenshot.
        private IEnumerator CutsceneShot(TestRig rig)
        {
            // Three metres up and six back from the home spot, against the look.
            var cam = new CutsceneCam { at = rig.home + Vector3.up * 3f - rig.look * 6f };
            var cameraRig = CameraRigController.readOnlyInstancesList.FirstOrDefault(r => r && r.target == rig.body.gameObject);
            if (!cameraRig) { Log("T cutscene camera: no camera follows V1"); yield break; }
            // A blend time of zero switches to the override camera at once. The 0.3-second wait
            // lets it render before the shot, and the override is removed at the end.
            cameraRig.SetOverrideCam(cam, 0f);
            yield return new WaitForSeconds(0.3f);
            var state = new CameraState();
            // The logged position and facing are what the override camera reports, not the live
            // camera transform.
            cam.GetCameraState(cameraRig, ref state);
            Shot("cutscene");
            Log(string.Format("T cutscene camera at {0} looking {1}: cutscene {2}, hud {3}, user look {4}", Vector1(state.position),
                Vector1(state.rotation * Vector3.forward), cameraRig.isCutscene, cameraRig.isHudAllowed, cam.IsUserLookAllowed(cameraRig)));
            cameraRig.SetOverrideCam(null, 0f);
        }

        // The screwdriver's drill in a held beetle, then a punch into it (the screwpunch), with
        // the heals and splatters they give and the code queued behind the punch's stop.
        private IEnumerator DrillTrial(TestRig rig)
        {
            var drill = new DrillTarget { hold = true, scene = new PointRecorder { points = new List<string>(), rig = rig } };
            rig.w.debugWeapon = FindWeapon("RailScrewdriver");
            rig.w.charges.RefillAll();
            yield return Home(rig.home, rig.look);
            // The target is 5 m along the aim ray taken after homing, so the drill and then the
            // punch both reach it.
            drill.targetAt = rig.body.inputBank.GetAimRay().GetPoint(5f);
            drill.target = Summon("BeetleMaster", drill.targetAt, true);
            // A million health, not god mode, so hits land and are counted while the beetle
            // survives.
            MakeSponge(drill.target);
            StartCoroutine(drill.HoldTarget());
            On.RoR2.HealthComponent.TakeDamageProcess += drill.CountDrillHits;
            V1BloodHealing.debugHeal += drill.OnHeal;
            V1BloodHealing.debugSplatter += drill.OnSplatter;
            rig.weaponMachine.SetInterruptState(FireScrewdriverState(), StationInterruptPriority);
            // The drill gets one second of game time before the punch.
            yield return new WaitForSeconds(1f);
            // The after-stop callback is registered right after the punch; ran stays false if it
            // never fires within the following real-time second.
            var after = new AfterStopCheck { stopAt = Time.realtimeSinceStartup };
            Punch(rig.body);
            HitStop.AfterStop(after.OnAfterStop);
            // Real time, so a lowered time scale cannot stretch the wait.
            yield return new WaitForSecondsRealtime(1f);
            On.RoR2.HealthComponent.TakeDamageProcess -= drill.CountDrillHits;
            V1BloodHealing.debugHeal -= drill.OnHeal;
            V1BloodHealing.debugSplatter -= drill.OnSplatter;
            if (!after.ran) Log("R after-stop never ran");
            Log(string.Format("R drill: {0} drill hits, {1} screwpunch hits; healed {2:F0} in {3} heals, {4} splatters", drill.drillHits, drill.punchHits, drill.healed, drill.healCount, drill.splatLogs));
            drill.hold = false;
            Kill(drill.target);
        }

        // The jackhammer smashed at a beetle with V1's own core just off the muzzle: the timed hit,
        // the strikes on the core and the look of the blast after.
        private IEnumerator HammerTrial(TestRig rig)
        {
            rig.w.debugWeapon = FindWeapon("HammerCoreEject");
            rig.w.charges.RefillAll();
            yield return Home(rig.home, rig.look);
            var strike = new StrikeWatch { strikes = new List<string>(), ray = rig.body.inputBank.GetAimRay(), scene = new PointRecorder { points = new List<string>(), rig = rig } };
            var times = new TimeRecorder { times = new List<string>() };
            // The beetle stands 4 m along the ray and the core is fired at 2.75 m, between the
            // muzzle and the beetle.
            var beetle = Summon("BeetleMaster", strike.ray.GetPoint(4f), true);
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = V1Projectiles.core, position = strike.ray.GetPoint(2.75f), rotation = Quaternion.LookRotation(rig.look),
                owner = rig.body.gameObject, damage = 1f, useSpeedOverride = true, speedOverride = 0.1f,
            });
            // Gravity off, as HoldCoin keeps it for the coins, so the core waits off the muzzle instead of falling to the ground before the strike.
            foreach (var core in InstanceTracker.GetInstancesList<ProjectileController>().Where(strike.IsOwnShotAtMuzzle)) core.GetComponent<V1Ballistic>().gravity = false;
            // One physics step lets the fired core register with the tracker before the cores at
            // the muzzle are counted.
            yield return new WaitForFixedUpdate();
            int atMuzzle = InstanceTracker.GetInstancesList<ProjectileController>().Count(strike.IsOwnShotAtMuzzle);
            ShotgunStates.Hammer.debugStrike += strike.OnStrike;
            ShotgunStates.Hammer.debugHammerHit += times.Add;
            // Strikes are timed in real time and hits in game time, each from the moment the
            // hammer is forced.
            strike.t0 = Time.realtimeSinceStartup;
            times.t0 = Time.time;
            rig.weaponMachine.SetInterruptState(new ShotgunStates.Hammer(), StationInterruptPriority);
            yield return new WaitForSecondsRealtime(2f);
            ShotgunStates.Hammer.debugStrike -= strike.OnStrike;
            ShotgunStates.Hammer.debugHammerHit -= times.Add;
            var probe = new MaterialProbe { block = new MaterialPropertyBlock() };
            // The blast's look is on its visual, spawned apart from the effect's own object.
            var blast = UkExplosionEffect.debugLast ? UkExplosionEffect.debugLast.debugVisual : null;
            Log(string.Format("T hammer: own shots at the muzzle {0}; hits [{1}]; strikes [{2}]; blast look [{3}]", atMuzzle, string.Join("; ", times.times),
                string.Join("; ", strike.strikes), blast ? string.Join("; ", blast.GetComponentsInChildren<MeshRenderer>(true).Select(probe.Describe)) : "no blast"));
            Kill(beetle);
        }

        // The whip thrown at a beetle, and a punch once it is back; then the Spiked Fist's hook,
        // its key held. Each phase and hit is timed from the throw.
        private IEnumerator WhipTrial(TestRig rig)
        {
            yield return Home(rig.home, rig.look);
            var hook = new HookWatch
            {
                hookM = EntityStateMachine.FindByCustomName(rig.body.gameObject, "Hook"),
                phaseField = typeof(WhiplashState).GetField("phase", BindingFlags.Instance | BindingFlags.NonPublic),
                station = rig,
            };
            var arms = rig.body.GetComponent<V1ArmController>();
            // The beetle is 15 m along the aim ray, within the whip's reach.
            var beetle = Summon("BeetleMaster", rig.body.inputBank.GetAimRay().GetPoint(15f), true);
            On.RoR2.HealthComponent.TakeDamageProcess += hook.LogHits;
            arms.onPunch += hook.OnPunch;
            arms.onParry += hook.OnParry;
            hook.tStart = Time.time;
            hook.hookM.SetInterruptState(new WhiplashState(), StationInterruptPriority);
            // Held through its first half second out, then let go; the punch once it is back.
            string phase = "none";
            // Ends after three seconds, or once the phase has left "none" and come back to it.
            // Before the throw starts, phase is "none", so the loop keeps going. If the whip never
            // leaves "none", it runs the full three seconds.
            while (Time.time - hook.tStart < 3f && (phase == "none" || hook.Phase() != "none"))
            {
                // Each phase change is logged once, with seconds since the throw, by updating
                // phase inside the log call.
                if (hook.Phase() != phase) Log(string.Format("T+{0:F1} hook: {1}", Time.time - hook.tStart, phase = hook.Phase()));
                holdHook = phase == "Throwing" && Time.time - hook.tStart < 0.5f;
                yield return null;
            }
            holdHook = false;
            Punch(rig.body);
            yield return new WaitForSeconds(0.3f);
            // The chain count only includes projectiles whose catalog index matches the Loader's
            // yank hook prefab.
            var chain = new ChainFilter { chainIdx = ProjectileCatalog.GetProjectileIndex(V1Assets.Load<GameObject>("RoR2/Base/Loader/LoaderYankHook.prefab")) };
            // For the half second of the Spiked Fist's hook, IsKeyDownAuthority goes through
            // HoldHookKey; it is unhooked before the machine is sent back to its main state.
            On.EntityStates.BaseSkillState.IsKeyDownAuthority += HoldHookKey;
            hook.hookM.SetInterruptState(new EntityStates.Loader.FireYankHook(), StationInterruptPriority);
            yield return new WaitForSeconds(0.5f);
            Log(string.Format("T+{0:F1} spiked fist: hooks out {1}, hook machine in {2}", Time.time - hook.tStart, InstanceTracker.GetInstancesList<ProjectileController>().Count(chain.IsChain), hook.hookM.state?.GetType().Name));
            On.EntityStates.BaseSkillState.IsKeyDownAuthority -= HoldHookKey;
            hook.hookM.SetNextStateToMain();
            On.RoR2.HealthComponent.TakeDamageProcess -= hook.LogHits;
            arms.onPunch -= hook.OnPunch;
            arms.onParry -= hook.OnParry;
            Kill(beetle);
        }

        // An enemy before V1: a stomp's shockwave from its feet, its shot with the sounds around
        // it, and a Lemurian fireball of its punched back.
        private IEnumerator EnemyTrial(TestRig rig)
        {
            yield return Home(rig.home, rig.look);
            // Uses the Cerberus master when its prefab exists, otherwise a Lemurian, 8 m ahead of
            // home; a failed summon ends the trial.
            var wave = new ShockwaveWatch { station = rig, enemy = Summon(Cerberus.masterPrefab ? Cerberus.masterPrefab.name : "LemurianMaster", rig.home + rig.look * 8f, true) };
            if (!wave.enemy) yield break;
            // The summoned body's stats come with its first frame (its Start); the wave takes its damage from them.
            yield return null;
            // The filter is built once, and the ray test and the hit logging both use it.
            wave.hitsTargetFilter = wave.HitsTarget;
            var eye = EyePosition();
            // Every hit up to 50 m from the eye toward the enemy's core is tested; the enemy
            // counts as in sight when any hit passes the filter.
            bool inSight = Physics.RaycastAll(eye, wave.enemy.corePosition - eye, 50f).Any(wave.hitsTargetFilter);
            On.RoR2.HealthComponent.TakeDamageProcess += wave.LogHits;
            UkShockwave.Spawn(wave.enemy, wave.enemy.footPosition, Vector3.up, 35f, 50f, 25f, 1f, 0.75f, 0.5f);
            yield return new WaitForSeconds(1.5f);
            On.RoR2.HealthComponent.TakeDamageProcess -= wave.LogHits;
            Log(string.Format("T shockwave from {0} (in sight {1}): last hit on V1 by {2}", wave.enemy.name, inSight, wave.lastShockwaveHit ?? "nothing"));

            // Falls back to the HideousMass shot when Cerberus has no orb prefab; with neither,
            // the sound check is only logged as missing.
            var orb = Cerberus.orbPrefab ? Cerberus.orbPrefab : HideousMass.shotPrefab;
            if (orb)
            {
                ProjectileManager.instance.FireProjectile(new FireProjectileInfo
                {
                    projectilePrefab = orb, position = wave.enemy.corePosition + Vector3.up, rotation = Quaternion.LookRotation(-rig.look),
                    owner = wave.enemy.gameObject, damage = 1f,
                });
                yield return new WaitForSeconds(0.3f);
                // The newest sounds component found stands for the shot; it is destroyed after the
                // log.
                var sound = new ShotSound { shot = FindObjectsOfType<UkEnemyProjectileSounds>().LastOrDefault() };
                Log("T enemy shot sounds: " + (sound.shot ? string.Join(" ", FindObjectsOfType<AudioSource>().Where(sound.IsPlayingNearShot).Select(DescribeAudio)) : "(gone)"));
                if (sound.shot) Destroy(sound.shot.gameObject);
            }
            else Log("T enemy shot sounds: no enemy shot (the enemies need the other game's models)");

            var lem = new LemFilter { lemPrefab = V1Assets.Load<GameObject>("RoR2/Base/Lemurian/Fireball.prefab"), scene = new PointRecorder { points = new List<string>(), rig = rig } };
            // The foreign filter is kept as a delegate so the count below can reuse it.
            lem.foreignFilter = lem.IsForeignLem;
            // Fired 2 m ahead of V-1's eye, heading back toward it, at 0.1 speed, so it waits in
            // front of the fist.
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = lem.lemPrefab, position = EyePosition() + rig.look * 2f, rotation = Quaternion.LookRotation(-rig.look),
                owner = wave.enemy.gameObject, damage = 1f, useSpeedOverride = true, speedOverride = 0.1f,
            });
            yield return new WaitForFixedUpdate();
            // Counted after one physics step and before the punch; the count of V-1's own
            // fireballs after the punch is compared with it.
            int foreign = InstanceTracker.GetInstancesList<ProjectileController>().Count(lem.foreignFilter);
            var straight = new LineRecorder { lines = new List<string>() };
            ROUK.Net.ServerReflectProjectiles.debugStraight += straight.Add;
            Punch(rig.body);
            yield return new WaitForSeconds(0.3f);
            ROUK.Net.ServerReflectProjectiles.debugStraight -= straight.Add;
            Log(string.Format("T lemurian fireball: {0} foreign before the punch, {1} own after; sent straight [{2}]", foreign,
                InstanceTracker.GetInstancesList<ProjectileController>().Count(lem.IsOwnLem), string.Join(" ", straight.lines)));
            Kill(wave.enemy);
        }

        // Money given to V1's master at the lowest and the top style rank, as a kill pays it.
        private IEnumerator MoneyTrial(TestRig rig)
        {
            var money = new MoneyTally { gains = new List<string>(), master = rig.body.master };
            if (!money.master) yield break;
            V1BloodPassives.debugGain += money.AddGain;
            // Pays out once at rank 0 and once at the top rank; stats are marked dirty and given
            // 0.3 s so the rank's effect is in place before the payment.
            foreach (int rank in new[] { 0, (int)V1StyleStats.TopRank })
            {
                V1StyleStats.debugRank = rank;
                rig.body.MarkAllStatsDirty();
                yield return new WaitForSeconds(0.3f);
                money.BeginPhase("kill at rank " + rank);
                // Twenty-five money per phase, so the logged gains at the two ranks compare
                // directly.
                money.master.GiveMoney(25u, false);
                money.LogPhase();
            }
            // The rank is released and the gain listener removed, so nothing forced leaks past
            // this trial.
            V1StyleStats.debugRank = null;
            V1BloodPassives.debugGain -= money.AddGain;
        }

        // Pins the dummy in place for as long as it stays the current one.
        private IEnumerator HoldDummy(Vector3 at)
        {
            // Waits one physics step before taking the dummy, so the body is in place before its
            // first pin.
            yield return new WaitForFixedUpdate();
            var held = dummy;
            // Runs each physics step until the held body is destroyed or the field points
            // elsewhere, and re-asserts god mode every step.
            while (held && dummy == held)
            {
                dummy.characterMotor.Motor.SetPosition(at);
                dummy.characterMotor.velocity = Vector3.zero;
                dummy.healthComponent.godMode = true;
                yield return new WaitForFixedUpdate();
            }
        }

        private IEnumerator Watchdog(float seconds)
        {
            // Real time, so a pause or a zero time scale cannot hold the watchdog off.
            yield return new WaitForSecondsRealtime(seconds);
            Log($"test timed out: timeScale={Time.timeScale} paused={PauseManager.isPaused} focused={Application.isFocused}");
            Application.Quit();
        }

        private IEnumerator QuitIfDead(CharacterBody body)
        {
            // Polls every half second; a missing body or health component counts as dead unless
            // ignoreDeath is set.
            while (ignoreDeath || (body && body.healthComponent && body.healthComponent.alive))
                yield return new WaitForSeconds(0.5f);
            Log("V1 died: ending the test");
            yield return new WaitForSeconds(1f);
            Application.Quit();
        }

        /// <summary>
        /// Returns null when no master has that name or the summon yields no body. The summon joins
        /// the monster team past the team member limit. With stayStill, its AI is switched off and
        /// it gets god mode.
        /// </summary>
        private CharacterBody Summon(string master, Vector3 at, bool stayStill = true)
        {
            var prefab = MasterCatalog.FindMasterPrefab(master);
            if (!prefab) { Log("no master called " + master); return null; }
            var summon = new MasterSummon()
            {
                masterPrefab = prefab,
                position = at,
                rotation = Quaternion.identity,
                ignoreTeamMemberLimit = true,
                teamIndexOverride = TeamIndex.Monster,
            };
            var summoned = summon.Perform();
            // Perform can return no master, so the body is only read from a real one.
            var body = summoned ? summoned.GetBody() : null;
            if (body && stayStill)
            {
                var ai = body.master ? body.master.GetComponent<BaseAI>() : null;
                if (ai) ai.enabled = false;
                body.healthComponent.godMode = true;
            }
            return body;
        }

        // Back to where the test wants it, in case the previous one left the character somewhere odd;
        // otherwise shots and proximity triggers get taken from the wrong place.
        private IEnumerator Home(Vector3 home, Vector3 look)
        {
            // A rocket ride is ended first, or the ride would carry V-1 off the home spot.
            var rider = testV1.GetComponent<V1RocketRider>();
            if (rider && rider.riding) rider.EndRide();
            float t0 = Time.time;
            // For half a second of game time, V-1 is put back on the spot each frame, its velocity
            // zeroed and the camera turned to the look.
            while (Time.time - t0 < 0.5f)
            {
                testV1.characterMotor.Motor.SetPosition(home);
                testV1.characterMotor.velocity = Vector3.zero;
                FaceCamera(look);
                yield return null;
            }
        }

        // Keeps the camera on a point for a moment while the character stands still.
        private IEnumerator Aim(Vector3 at, float seconds = 0.3f)
        {
            float t0 = Time.time;
            while (Time.time - t0 < seconds)
            {
                // The direction is from the main camera to the point, so the view swings onto it
                // even as the camera moves.
                FaceCamera(at - UnityEngine.Camera.main.transform.position);
                testV1.characterMotor.velocity = Vector3.zero;
                yield return null;
            }
        }

        // Fires a motionless coin at a point.
        private V1Coin HangCoin(Vector3 at)
        {
            // A coin with no damage and zero speed, owned by V-1's body.
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = V1Projectiles.coin,
                position = at,
                rotation = Quaternion.identity,
                owner = testV1.gameObject,
                damage = 0f,
                useSpeedOverride = true,
                speedOverride = 0f,
            });
            // The newest coin in the list is the one just fired; it is held where it appeared.
            var coin = V1Coin.instances.LastOrDefault();
            // The ballistic velocity is a private field, passed in so HoldCoin can zero it each
            // frame.
            if (coin) StartCoroutine(HoldCoin(coin, typeof(V1Ballistic).GetField("velocity", BindingFlags.Instance | BindingFlags.NonPublic)));
            return coin;
        }

        // Keeps gravity off and holds the body still, so the coin waits where it was fired.
        private IEnumerator HoldCoin(V1Coin c, FieldInfo velocityField)
        {
            // Without a V1Ballistic, the loop still runs but changes nothing.
            var flight = c ? c.GetComponent<V1Ballistic>() : null;
            if (flight) flight.gravity = false;
            // Holds until the coin is destroyed or marked consumed, zeroing its private velocity
            // each frame.
            while (c && !c.consumed)
            {
                if (flight) velocityField?.SetValue(flight, Vector3.zero);
                yield return null;
            }
        }

        private readonly List<string> blasts = new List<string>();

        /// <summary>
        /// The same per-transform dump as DumpCharSelect's local walk, with the "charselect"
        /// prefix, recursing no deeper than depth 6.
        /// </summary>
        internal static void DumpHierarchy(Transform t, int d)
        {
            var r = t as RectTransform;
            string rect = r ? string.Format(" anchor({0:F2},{1:F2})-({2:F2},{3:F2}) pivot({4:F2},{5:F2}) pos({6:F0},{7:F0}) size({8:F0},{9:F0}) world({10:F0},{11:F0})",
                r.anchorMin.x, r.anchorMin.y, r.anchorMax.x, r.anchorMax.y, r.pivot.x, r.pivot.y,
                r.anchoredPosition.x, r.anchoredPosition.y, r.sizeDelta.x, r.sizeDelta.y,
                r.position.x, r.position.y) : "";
            string comps = string.Join(",", t.GetComponents<Component>().Select(c => c ? c.GetType().Name : "missing"));
            Log($"charselect {new string(' ', d * 2)}{t.name} active={t.gameObject.activeSelf}{rect} [{comps}]");
            foreach (var token in t.GetComponents<RoR2.UI.LanguageTextMeshController>())
                Log($"charselect {new string(' ', d * 2)}  token {token.token}");
            foreach (var setting in t.GetComponents<RoR2.UI.BaseSettingsControl>())
                Log($"charselect {new string(' ', d * 2)}  setting {setting.settingSource} {setting.settingName}");
            if (d < 6)
                foreach (Transform c in t) DumpHierarchy(c, d + 1);
        }

        internal static string TutorialSetting() => RoR2.Console.instance.FindConVar("enable_tutorial")?.GetString();
        internal static Vector3 CameraPosition() => UnityEngine.Camera.main.transform.position;
        /// <summary>
        /// First throws when no weapon has the id, rather than returning null.
        /// </summary>
        internal static WeaponDef FindWeapon(string id) => WeaponCatalog.all.First(d => d.id == id);
        /// <summary>
        /// Casts straight down from 6 m above the point over 30 m, against world geometry only and
        /// ignoring triggers. It finds ground down to 24 m below, and returns the point unchanged
        /// on a miss; for p.y = 10 the ray runs from 16 to -14.
        /// </summary>
        internal static Vector3 GroundAt(Vector3 p)
        {
            if (Physics.Raycast(p + Vector3.up * 6f, Vector3.down, out RaycastHit h, 30f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return h.point;
            return p;
        }

        internal static Vector3 FloorAt(Vector3 p)
        {
            if (Physics.Raycast(p + Vector3.up * 6f, Vector3.down, out RaycastHit h, 30f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return h.point;
            return p;
        }

        /// <summary>
        /// Same downward cast, but the hit is raised 0.2 m so a body set there starts just above
        /// the floor.
        /// </summary>
        internal static Vector3 StandAt(Vector3 p)
        {
            if (Physics.Raycast(p + Vector3.up * 6f, Vector3.down, out RaycastHit h, 30f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return h.point + Vector3.up * 0.2f;
            return p;
        }

        /// <summary>
        /// A zero per-level bonus keeps the million health fixed whatever the level. Stats are
        /// recalculated before health is filled, so fullHealth already holds the new maximum. God
        /// mode goes off so hits land.
        /// </summary>
        internal static void MakeSponge(CharacterBody b)
        {
            if (!b) return;
            b.baseMaxHealth = 1e6f;
            b.levelMaxHealth = 0f;
            b.RecalculateStats();
            b.healthComponent.health = b.healthComponent.fullHealth;
            b.healthComponent.godMode = false;
        }

        internal static Vector3 PlaceAt(Vector3 p)
        {
            if (Physics.Raycast(p + Vector3.up * 6f, Vector3.down, out RaycastHit h, 30f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return h.point + Vector3.up * 0.2f;
            return p;
        }

        internal static IEnumerator PinBody(CharacterBody who, Vector3 at)
        {
            // Re-pins every physics step until the body or its motor is gone; there is no other
            // stop.
            while (who && who.characterMotor)
            {
                who.characterMotor.Motor.SetPosition(at);
                who.characterMotor.velocity = Vector3.zero;
                yield return new WaitForFixedUpdate();
            }
        }

        /// <summary>
        /// Null when the saw has no controller, no ghost, or no ChainsawGhost on it.
        /// </summary>
        internal static ChainsawGhost GhostOf(V1ChainsawState s)
        {
            var c = s ? s.GetComponent<RoR2.Projectile.ProjectileController>() : null;
            if (!c || !c.ghost) return null;
            return c.ghost.GetComponent<ChainsawGhost>();
        }

        internal static Vector3 DropAt(Vector3 p)
        {
            if (Physics.Raycast(p + Vector3.up * 6f, Vector3.down, out RaycastHit h, 30f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return h.point + Vector3.up * 0.2f;
            return p;
        }

        internal static string DescribeFlashes()
        {
            // Lists matching sprite renderers by root and own name, with alpha and x scale to two
            // decimals.
            return string.Join(" ", FindObjectsOfType<SpriteRenderer>().Where(r => r.enabled && r.transform.root.name.Contains("Flash") || r.transform.root.name.StartsWith("RocketLauncherFire") || r.transform.root.name.StartsWith("Revolver Beam")).Select(r => $"{r.transform.root.name}/{r.name} a{r.color.a:F2} s{r.transform.lossyScale.x:F2}"));
        }

        /// <summary>
        /// Returns "none" without an impact object; otherwise lists its child sprites with alpha
        /// and x scale.
        /// </summary>
        private static string DescribeHitSprites(ref ImpactWatch watch)
        {
            if (!watch.impactOn) return "none";
            return string.Join(" ", watch.impactOn.GetComponentsInChildren<SpriteRenderer>().Select(r => $"{r.name} a{r.color.a:F2} s{r.transform.lossyScale.x:F2}"));
        }

        /// <summary>
        /// For each live rocket, logs its ghost name, whether the ghost has RocketGhostFx, whether
        /// a child named FreezeEffect is active ("none" if absent), and the rocket's frozen flag.
        /// </summary>
        internal static string DescribeRockets() => string.Join(",", V1Rocket.instances.Where(r => r).Select(r => { var g = r.GetComponent<RoR2.Projectile.ProjectileController>()?.ghost; var fx = g ? g.GetComponent<ROUK.Projectiles.RocketGhostFx>() : null; var c = g ? g.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "FreezeEffect") : null; return $"[ghost {(g ? g.name : "none")} fx {(bool)fx} circle {(c ? c.gameObject.activeSelf.ToString() : "none")} frozen {r.frozen}]"; }));
    }
}
