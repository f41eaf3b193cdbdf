/*
 * Drives the procedural visuals and sounds of one first-person weapon model on top of its
 * animation, according to the weapon's type and variant. The constructor looks up named child
 * transforms and renderers once and caches them, and it tints variant-coloured parts. Each frame,
 * Update reads state from a V1WeaponController and sends it to one per-type routine, which moves
 * bones, sets emission through property blocks, and starts or stops audio loops. OnShown starts
 * the loops for showing and stops them all on hiding, resetting the edge-detection flags. OnShot
 * and TurnCylinder only advance the revolver cylinder's target stop, which UpdateCylinder then
 * animates toward.
 */
using System;
using System.Linq;
using ROUK.Weapons;
using ROUK.UkAssets;
using UnityEngine;
using UnityEngine.UI;
using ROUK.Common;
using ROUK;

namespace ROUK.Visuals
{
    internal class V1WeaponRig
    {
        private readonly WeaponDef def;
        private readonly GameObject go;

        private Transform hammer, dial, motor;
        private Vector3 hammerDefault;
        private SpriteRenderer motorSprite;
        private AudioSource pullLoop, motorLoop, steamLoop;
        /// <summary>
        /// One scratch property block shared by every renderer this rig touches; each use calls
        /// GetPropertyBlock first, so a renderer's other overrides survive the Set.
        /// </summary>
        private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        /// <summary>
        /// -1 matches no tier, so the first hammer update always assigns a glow texture.
        /// </summary>
        private int shownTier = -1;
        private bool wasOverheated;
        private Renderer meter;
        /// <summary>
        /// Static, so the three dial glow textures are loaded once and shared by every jackhammer
        /// rig.
        /// </summary>
        private static Texture2D[] dialGlow;

        private Transform chargeEffect;
        private Light chargeLight;
        private Transform cylinder;
        /// <summary>
        /// Rest rotations of the cylinder, evenly spaced around CylinderAxis and counted from its
        /// rotation at construction.
        /// </summary>
        private Quaternion[] cylinderStops;
        /// <summary>
        /// Cylinder rotation held by this rig and written to the bone every frame, so animation
        /// does not pile up on top of it.
        /// </summary>
        private Quaternion cylinderRotation;
        private int cylinderTarget;
        private float cylinderSpeed;
        private bool cylinderFreeSpin;
        private AudioSource cylinderClick;
        private AudioSource batteryLoop;

        private AudioSource fullLoop, tickLoop;
        /// <summary>
        /// Starts true so a battery that is already full on the first frame does not beep.
        /// </summary>
        private bool batteryWasFull = true;

        private Renderer railBody, railGlow;
        private Material railGlowMaterial;
        private Renderer[] railPips;
        private Transform[] capsules;
        /// <summary>
        /// Charge total (0 to 5) at which each capsule counts as on, in the same order as capsules.
        /// </summary>
        private float[] capsuleLevels;
        private Vector3[] capsuleRest, capsulePush;
        /// <summary>
        /// -1 means no previous pip count is known, which suppresses the pip sound on the first
        /// rail update.
        /// </summary>
        private int litPips = -1;
        private GameObject fullCharge;
        private Light fullChargeLight;
        private ParticleSystem fullChargeParticles;
        private ParticleSystem[] fullChargeAll;
        /// <summary>
        /// Weapon-root local position taken at construction; the full-charge shake is always
        /// applied around it, never added up frame to frame.
        /// </summary>
        private Vector3 restPosition;
        private static readonly Vector3 CylinderAxis = new Vector3(0f, -1f, 0f);

        private Transform napalmFlash;

        private Renderer[] heats;
        private Color[] heatColors;
        private Light[] lights;
        private Transform[] barrels;
        private Vector3[] barrelAxis;
        private Slider heatSlider;
        private Image sliderBg;
        private float spinSpeed;
        private AudioSource spinLoop;
        /// <summary>
        /// One outline material shared by all nailgun and sawblade rigs; it is built on first use.
        /// </summary>
        private static Material heatOutline;
        private static readonly Color emptyColor = new Color(0.33f, 0.33f, 0.33f, 1f);
        private static readonly Color fullColor = new Color(1f, 0.5f, 0f, 1f);

        /// <summary>
        /// Layers an offset and a rotation on a transform that something else may also animate. It
        /// keeps a base pose and puts base plus offset back each call, so changes do not add up
        /// across frames.
        /// </summary>
        private class Layered
        {
            private readonly Transform t;
            private Vector3 basePos, lastPos;
            private Quaternion baseRot, lastRot;
            private bool init;
            /// <summary>
            /// Per-transform spin angle in degrees and push amount from 0 to 1, kept here by the
            /// update routines between frames.
            /// </summary>
            public float spin, push;

            public Layered(Transform t)
            {
                this.t = t;
            }

            /// <summary>
            /// If the transform differs from what this method last wrote, another writer such as
            /// the animator has moved it, and that new pose becomes the base. Otherwise the old
            /// base is reused, so the offset is never applied twice.
            /// </summary>
            public void Apply(Vector3 offset, Quaternion rotation)
            {
                // A destroyed transform is skipped without error.
                if (!t)
                    return;
                if (!init || t.localPosition != lastPos)
                    basePos = t.localPosition;
                if (!init || t.localRotation != lastRot)
                    baseRot = t.localRotation;
                init = true;
                t.localPosition = basePos + offset;
                t.localRotation = baseRot * rotation;
                lastPos = t.localPosition;
                lastRot = t.localRotation;
            }
        }

        private Layered motorLayer;
        private Layered[] barrelLayers, capsuleLayers;

        /// <summary>
        /// Caches, for the weapon's type only, the child objects later updates need. Lookups match
        /// exact names over every descendant, including inactive ones, and take the first match. A
        /// missing child leaves its field null, and the update routines check for that. Every case
        /// except Nailgun and SawbladeLauncher returns from inside the switch, so only those two
        /// reach the light and slider setup after it.
        /// </summary>
        public V1WeaponRig(WeaponDef def, GameObject go)
        {
            this.def = def;
            this.go = go;
            // Tinting runs first and does not depend on the weapon type's case below.
            VariationColour(def, go);
            var all = go.GetComponentsInChildren<Transform>(true);
            Transform FindChild(string n) => all.FirstOrDefault(t => t.name == n);
            Renderer FindRenderer(string n) => FindChild(n)?.GetComponent<Renderer>();

            switch (def.type)
            {
                case WeaponType.Jackhammer:
                    hammer = FindChild("Hammer");
                    // The hammer's starting local position is the top of the travel that
                    // UpdateHammer lerps down from.
                    if (hammer)
                        hammerDefault = hammer.localPosition;
                    dial = FindChild("Dial");
                    motor = FindChild("MotorSpinner");
                    motorLayer = motor ? new Layered(motor) : null;
                    var spin = FindChild("SpinSprite");
                    motorSprite = spin ? spin.GetComponent<SpriteRenderer>() : null;
                    var imp = FindChild("ImpactHammer");
                    // The impact hammer mesh is the heat meter; UpdateHammer writes to its second
                    // material slot.
                    meter = imp ? imp.GetComponent<SkinnedMeshRenderer>() : null;
                    if (dialGlow == null)
                        dialGlow = new[] { "T_DialGlow1", "T_DialGlow2", "T_DialGlow3" }
                            .Select(n => UkAssetLoader.LoadByName<Texture2D>(n, ".png", null)).ToArray();
                    return;

                case WeaponType.Revolver:
                case WeaponType.SlabRevolver:
                    chargeEffect = FindChild("ChargeEffect");
                    chargeLight = chargeEffect ? chargeEffect.GetComponentInChildren<Light>(true) : null;
                    // Starts hidden at zero scale; UpdateChargeEffect grows it with charge.
                    if (chargeEffect)
                        chargeEffect.localScale = Vector3.zero;
                    cylinder = FindChild("Cylinder_Bone");
                    if (cylinder)
                    {
                        var big = def.type == WeaponType.SlabRevolver;
                        // SlabRevolver has 4 stops and turns at 480 degrees per second; Revolver
                        // has 3 stops at 240. With 3 stops the angles are 0, 120 and 240 degrees.
                        var stops = big ? 4 : 3;
                        cylinderSpeed = big ? 480f : 240f;
                        cylinderRotation = cylinder.localRotation;
                        cylinderStops = new Quaternion[stops];
                        for (var i = 0; i < stops; i++)
                            cylinderStops[i] = cylinder.localRotation * Quaternion.Euler(CylinderAxis * (360f / stops * i));
                        cylinderClick = cylinder.GetComponent<AudioSource>();
                    }

                    return;

                case WeaponType.RocketLauncher:
                {
                    var fire = FindChild("Napalm Muzzle Flash");
                    // The flash is the child named "Sprite" under the napalm muzzle flash,
                    // searched including inactive children.
                    napalmFlash = fire
                        ? fire.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Sprite")
                        : null;
                    if (napalmFlash)
                        napalmFlash.localScale = Vector3.zero;
                    return;
                }

                case WeaponType.Railcannon:
                    // Position of the whole weapon object, used as the centre of the full-charge
                    // shake.
                    restPosition = go.transform.localPosition;
                    // Several transforms may share the name, so this takes the first one that
                    // actually has a Renderer.
                    railBody = all.Where(t => t.name == "Railcannon").Select(t => t.GetComponent<Renderer>())
                        .FirstOrDefault(r => r);
                    // Five pips in fill order; the last, BigPip, is index 4. A missing pip stays
                    // as a null entry, and the update loop skips it.
                    railPips = new[] { "Pips_1", "Pips_2", "Pips_3", "Pips_4", "BigPip" }.Select(FindRenderer).ToArray();
                    // The overlay and its material may both be null; UpdateRail checks
                    // railGlowMaterial before using it.
                    railGlow = EmissionOverlay(railBody, out railGlowMaterial);
                    capsules = all.Where(t => t.name == "Main_Capsule" || t.name.StartsWith("ProngCapsule_"))
                        .ToArray();
                    // Main_Capsule turns on at 5, full charge. A prong capsule uses the number in
                    // the last character of its name, so a name ending in "3" turns on once the
                    // charge total reaches 3.
                    capsuleLevels = capsules.Select(
                        t => t.name == "Main_Capsule" ? 5f : float.Parse(t.name.Substring(t.name.Length - 1)))
                        .ToArray();
                    capsuleRest = capsules.Select(t => t.localPosition).ToArray();
                    capsuleLayers = capsules.Select(t => new Layered(t)).ToArray();
                    // Push direction along local X: the main capsule moves -0.05; prong capsules
                    // with "_L_" in their name move +0.03, and the others move -0.03, so the two
                    // sides move opposite ways.
                    capsulePush = capsules.Select(t =>
                        t.name == "Main_Capsule" ? new Vector3(-0.05f, 0f, 0f)
                        : new Vector3(t.name.Contains("_L_") ? 0.03f : -0.03f, 0f, 0f)).ToArray();

                    var full = FindChild("FullCharge");
                    if (full)
                    {
                        fullCharge = full.gameObject;
                        fullChargeLight = full.GetComponent<Light>();
                        var bolts = full.Find("Particle System");
                        // Prefers a direct child named "Particle System" for colour tinting, and
                        // otherwise takes the first particle system anywhere below.
                        fullChargeParticles = bolts
                            ? bolts.GetComponent<ParticleSystem>()
                            : full.GetComponentInChildren<ParticleSystem>(true);
                        fullChargeAll = full.GetComponentsInChildren<ParticleSystem>(true);
                        foreach (var p in fullChargeAll)
                        {
                            var render = p.GetComponent<ParticleSystemRenderer>();
                            if (render)
                            {
                                // Each particle renderer is restyled, then enabled only if it ends
                                // up with a material.
                                UkFx.UkLook(render, "Railcannon");
                                if (render.sharedMaterial)
                                    render.enabled = true;
                            }
                        }

                        // Starts inactive; UpdateRail turns it on when the charge is full and off
                        // when it is not.
                        fullCharge.SetActive(false);
                    }

                    return;

                case WeaponType.Nailgun:
                case WeaponType.SawbladeLauncher:
                    var saw = def.type == WeaponType.SawbladeLauncher;
                    // These duplicate meshes, named with " (1)", are the heat glow; their
                    // materials are swapped for the shared additive outline material.
                    heats = all.Where(t =>
                        t.name == "Barrel_L (1)" ||
                        t.name == "Barrel_R (1)" || t.name == "Blade (1)"
                    ).Select(t => t.GetComponent<Renderer>()).Where(r => r).ToArray();
                    foreach (var r in heats)
                        r.sharedMaterial = HeatOutline(r.sharedMaterial);
                    heatColors = heats.Select(r => Color.white).ToArray();
                    barrels = saw
                        ? all.Where(t => t.name == "Blade").ToArray()
                        : all.Where(t =>
                            t.name == "Barrel_L" ||
                            t.name == "Barrel_R").ToArray();
                    // Sawblades spin about local forward. Barrel_L spins about down and Barrel_R
                    // about up, so the two barrels turn opposite ways at the same spin speed.
                    barrelAxis = barrels.Select(t => saw ? Vector3.forward : t.name == "Barrel_L" ? Vector3.down : Vector3.up).ToArray();
                    barrelLayers = barrels.Select(t => new Layered(t)).ToArray();
                    break;

                default:
                    return;
            }

            // Heat lights are taken from the first barrel's parent; with no barrels or no parent
            // the list is empty.
            lights = barrels.Length > 0 && barrels[0].parent
                ? barrels[0].parent.GetComponentsInChildren<Light>(true)
                : new Light[0];

            if (def.variant != WeaponVariant.Red)
            {
                // Red variants get no heat slider. For the others, the first slider is used whose
                // own object and parents up to the weapon root are all active in the prefab.
                heatSlider = go.GetComponentsInChildren<Slider>(true).FirstOrDefault(sl => ActiveInPrefab(sl.transform));
                if (heatSlider)
                    sliderBg = heatSlider.transform.parent != null
                        ? heatSlider.transform.parent.GetComponentInParent<Image>(true)
                        : null;
            }
        }

        /// Renderers tinted by the variation colour (V1WeaponScreens.variantColors) at load.
        private static string[] VariationColoredRenderers(WeaponDef def)
        {
            // An empty array means nothing is tinted; Railcannon tints its Spear only for the
            // Green variant.
            switch (def.type)
            {
                case WeaponType.Revolver:
                    return new[] { "Revolver_Cylinder" };
                case WeaponType.SlabRevolver:
                    return new[] { "MinosRevolver_Cyllinder", "MinosRevolver" };
                case WeaponType.Nailgun:
                    return new[] { "Barrel_L", "Barrel_R", "Nailgun New" };
                case WeaponType.Jackhammer:
                    return new[] { "ImpactHammer" };
                case WeaponType.Railcannon:
                    return def.variant == WeaponVariant.Green ? new[] { "Spear" } : new string[0];
                default:
                    return new string[0];
            }
        }

        /// Tint named renderers' emission (or base colour) with the weapon's
        /// variation colour, once at load.
        private static void VariationColour(WeaponDef def, GameObject go)
        {
            // The colour comes from variantColors at the weapon variant's integer value.
            var wanted = VariationColoredRenderers(def);
            if (wanted.Length == 0)
                return;
            var colour = V1WeaponScreens.variantColors[(int)def.variant];
            var pb = new MaterialPropertyBlock();
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are always skipped, even if their name matches one in the
                // list.
                if (r is ParticleSystemRenderer || Array.IndexOf(wanted, r.name) < 0)
                    continue;
                r.GetPropertyBlock(pb);
                var material = r.sharedMaterial;
                // Materials with _EmissiveColor get the tint as emission; other materials get it
                // as base _Color. _EmColor is set in both cases.
                if (material && material.HasProperty("_EmissiveColor"))
                    pb.SetColor("_EmissiveColor", colour);
                else
                    pb.SetColor("_Color", colour);
                pb.SetColor("_EmColor", colour);
                r.SetPropertyBlock(pb);
            }
        }

        /// <summary>
        /// Writes intensity and colour under both property name pairs used in this file,
        /// _EmissiveIntensity/_EmissiveColor and _EmPower/_EmColor.
        /// </summary>
        private static void SetEmission(MaterialPropertyBlock b, float intensity, Color color)
        {
            b.SetFloat("_EmissiveIntensity", intensity);
            b.SetColor("_EmissiveColor", color);
            b.SetFloat("_EmPower", intensity);
            b.SetColor("_EmColor", color);
        }

        /// Adds a child renderer that draws the source material's emission
        /// texture with an additive shader.
        private static Renderer EmissionOverlay(Renderer source, out Material material)
        {
            material = null;
            var sourceSkinned = source as SkinnedMeshRenderer;
            var originalMaterial = source ? source.sharedMaterial : null;
            var emission = originalMaterial && originalMaterial.HasProperty("_EmissiveTex")
                ? originalMaterial.GetTexture("_EmissiveTex") : null;
            var additive = UkFx.BuiltinShader("Legacy Shaders/Particles/Additive");
            // Gives up and returns null unless the source is a skinned mesh, its material has an
            // emission texture, and the additive shader was found.
            if (!sourceSkinned || !emission || !additive)
                return null;

            // Parented under the source with the same layer, so it renders with the source and
            // moves with it.
            var overlay = new GameObject(source.name + " Emission") { layer = source.gameObject.layer };
            overlay.transform.SetParent(source.transform, false);
            var skinned = overlay.AddComponent<SkinnedMeshRenderer>();
            // Sharing the mesh, bones, root bone and bounds makes the overlay deform exactly like
            // the source.
            skinned.sharedMesh = sourceSkinned.sharedMesh;
            skinned.bones = sourceSkinned.bones;
            skinned.rootBone = sourceSkinned.rootBone;
            skinned.localBounds = sourceSkinned.localBounds;
            skinned.updateWhenOffscreen = true;
            skinned.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            skinned.receiveShadows = false;
            // Render queue 3000 draws it with transparent geometry, after the opaque body.
            material = new Material(additive)
            {
                name = "ROUK_RailcannonEmission",
                mainTexture = emission,
                renderQueue = 3000
            };
            // The overlay uses the emission texture's own tiling and offset so it lines up with
            // the source's glow.
            material.mainTextureScale = originalMaterial.GetTextureScale("_EmissiveTex");
            material.mainTextureOffset = originalMaterial.GetTextureOffset("_EmissiveTex");
            // A clear tint keeps the additive overlay invisible until UpdateRail sets _TintColor
            // from the charge.
            material.SetColor("_TintColor", Color.clear);
            skinned.sharedMaterial = material;
            return skinned;
        }

        /// <summary>
        /// Walks from the transform up to the weapon root, which itself is not checked, and returns
        /// false as soon as any transform along the way has activeSelf false.
        /// </summary>
        private bool ActiveInPrefab(Transform t)
        {
            for (; t && t != go.transform; t = t.parent)
                if (!t.gameObject.activeSelf)
                    return false;
            return true;
        }

        public void OnShown(bool shown)
        {
            // When hidden, every loop this rig may own is stopped, and the edge flags go back to
            // their start values. After showing again, the first rail update plays no pip sound
            // and the first battery update does not beep. An overheated hammer restarts its steam
            // loop.
            if (!shown)
            {
                V1Sound.StopLoop(ref pullLoop);
                V1Sound.StopLoop(ref motorLoop);
                V1Sound.StopLoop(ref steamLoop);
                V1Sound.StopLoop(ref spinLoop);
                V1Sound.StopLoop(ref batteryLoop);
                V1Sound.StopLoop(ref fullLoop);
                V1Sound.StopLoop(ref tickLoop);
                litPips = -1;
                batteryWasFull = true;
                wasOverheated = false;
                return;
            }

            var t = go.transform;
            switch (def.type)
            {
                case WeaponType.Jackhammer:
                    // The hammer pull and motor loops start here and are shaped every frame by
                    // UpdateHammer through volume and pitch.
                    pullLoop = V1Sound.StartLoop("Play_loader_m1_swing", t, 0.01f, 0f, true);
                    motorLoop = V1Sound.StartLoop("ROUK_HammerMotor", t, 0f, 0f, true);
                    break;

                case WeaponType.Nailgun:
                case WeaponType.SawbladeLauncher:
                    // The barrel spin loop's pitch is set every frame by UpdateNailgun from the
                    // spin speed.
                    spinLoop =V1Sound.StartLoop("ROUK_BarrelSpin", t, 0, 1);
                    if (def.type == WeaponType.SawbladeLauncher)
                    {
                        // Sawblade launchers also play a delayed snap sound 0.483 seconds after
                        // being shown.
                        V1Sound.PlayDelayed("ROUK_SawSnap", go, 0.483f, 1f, 1f, false);
                    }


                    break;
            }
        }

        /// <summary>
        /// Builds a text dump of the rail body and pip renderers: material, shader, keywords and
        /// emission values, from both the material and the current property block. Each renderer
        /// gets one line.
        /// </summary>
        public string DebugRail()
        {
            if (!railBody) return "no rail body";
            var s = new System.Text.StringBuilder();
            foreach (var r in new[] { railBody }.Concat(railPips ?? new Renderer[0]))
            {
                if (!r) continue;
                var m = r.sharedMaterial;
                r.GetPropertyBlock(block);
                s.Append($"{r.name}: enabled={r.enabled} layer={r.gameObject.layer} mat={(m ? m.name : "none")} shader={(m && m.shader ? m.shader.name + "/" + m.shader.isSupported : "none")} queue={(m ? m.renderQueue : 0)}");
                if (m) s.Append(" kw=[" + string.Join(",", m.shaderKeywords) + "] emTex=" + (m.HasProperty("_EmissiveTex") && m.GetTexture("_EmissiveTex") ? m.GetTexture("_EmissiveTex").name : "none"));
                if (m) s.Append($" matInt={(m.HasProperty("_EmissiveIntensity") ? m.GetFloat("_EmissiveIntensity") : -1):F2} matCol={(m.HasProperty("_EmissiveColor") ? m.GetColor("_EmissiveColor") : Color.clear)}");
                s.Append($" blockInt={block.GetFloat("_EmissiveIntensity"):F2} blockCol={block.GetColor("_EmissiveColor")}\n");
            }
            return s.ToString();
        }

        public void Update(V1WeaponController ctrl, SafeAnimator anim)
        {
            // Stops if the weapon object or the controller has been destroyed.
            if (!go || !ctrl)
                return;

            switch (def.type)
            {
                case WeaponType.Jackhammer:
                    UpdateHammer(ctrl, anim);
                    break;
                case WeaponType.Revolver:
                case WeaponType.SlabRevolver:
                    // Only variant 0 runs the battery charging loop and the full beep; all
                    // revolver variants update the charge effect and the cylinder.
                    if ((int)def.variant == 0)
                        UpdateBattery(ctrl);
                    UpdateChargeEffect(ctrl);
                    UpdateCylinder(ctrl);
                    break;
                case WeaponType.Nailgun:
                case WeaponType.SawbladeLauncher:
                    UpdateNailgun(ctrl);
                    break;
                case WeaponType.Railcannon:
                    UpdateRail(ctrl);
                    break;
                case WeaponType.RocketLauncher:
                    if (napalmFlash)
                        napalmFlash.localScale = ctrl.napalmSpraying
                            ? Vector3.one * 3f
                            : Vector3.MoveTowards(napalmFlash.localScale, Vector3.zero, Time.deltaTime * 9f);
                    if ((int)def.variant == 0)
                    {
                        // For variant 0, a ticking loop plays for exactly as long as the
                        // controller reports frozen rockets.
                        if (ctrl.rocketsFrozen && !tickLoop)
                            tickLoop = V1Sound.StartLoop("ROUK_FreezeTick", go.transform, 1f, 1f, false);
                        else if (!ctrl.rocketsFrozen && tickLoop)
                            V1Sound.StopLoop(ref tickLoop);
                    }

                    break;
                
                case WeaponType.Shotgun:
                    break;
            }
        }

        public void OnShot()
        {
            // Only the plain Revolver advances its cylinder on a shot; SlabRevolver calls
            // TurnCylinder from elsewhere.
            if (def.type == WeaponType.Revolver)
                TurnCylinder();
        }

        public void TurnCylinder()
        {
            if (!cylinder)
                return;
            // The target index wraps, so with 3 stops the target goes 0, 1, 2, 0. The rotation
            // itself is animated by UpdateCylinder.
            cylinderTarget = (cylinderTarget + 1) % cylinderStops.Length;
        }


        private void UpdateCylinder(V1WeaponController ctrl)
        {
            if (!cylinder)
                return;
            // Only variant 0 lets the alt charge spin the cylinder; charge runs from 0 to 100.
            float charge = (int)def.variant == 0 ? ctrl.altCharge * 100f : 0f;
            Quaternion stop;
            // It spins freely once charge*10 degrees per second is faster than the normal turn
            // speed: above an altCharge of 0.24 for Revolver (240) and 0.48 for SlabRevolver
            // (480).
            if (charge * 10f > cylinderSpeed)
            {
                cylinderFreeSpin = true;
                cylinderRotation *= Quaternion.Euler(CylinderAxis * Time.deltaTime * charge * 10f);
            }
            else if (cylinderFreeSpin)
            {
                // When free spin ends, the target becomes the stop nearest to the current angle,
                // so the cylinder settles without turning back a long way.
                cylinderFreeSpin = false;
                var best = float.MaxValue;
                for (var i = 0; i < cylinderStops.Length; i++)
                {
                    var d = Quaternion.Angle(cylinderRotation, cylinderStops[i]);
                    if (d < best)
                    {
                        best = d;
                        cylinderTarget = i;
                    }
                }
            }

            stop = cylinderStops[cylinderTarget];
            // Turns toward the target stop at cylinderSpeed degrees per second. Within 0.1 degrees
            // it snaps exactly onto the stop and plays the click once, on the arrival frame only.
            if (!cylinderFreeSpin && Quaternion.Angle(cylinderRotation, stop) > 0.1f)
            {
                cylinderRotation = Quaternion.RotateTowards(cylinderRotation, stop, Time.deltaTime * cylinderSpeed);
                if (Quaternion.Angle(cylinderRotation, stop) <= 0.1f)
                {
                    cylinderRotation = stop;
                    if (cylinderClick && cylinderClick.clip)
                    {
                        cylinderClick.Play();
                    }
                }
            }

            cylinder.localRotation = cylinderRotation;
        }

        private void UpdateChargeEffect(V1WeaponController ctrl)
        {
            if (!chargeEffect)
                return;
            // Green variants never show the charge effect. Otherwise an altCharge of 0.5 gives
            // charge 50, scale 1 and light range 0.5.
            var charge = def.variant == WeaponVariant.Green ? 0f : ctrl.altCharge * 100f;
            chargeEffect.localScale = Vector3.one * (charge * 0.02f);
            if (chargeLight)
            {
                chargeLight.enabled = charge > 0f;
                chargeLight.range = charge * 0.01f;
                chargeLight.color = V1WeaponScreens.variantColors[(int)def.variant];
            }
        }

        private void UpdateBattery(V1WeaponController ctrl)
        {
            // The battery counts as full when the Piercer pool has a unit available.
            var full = ctrl.charges.HasUnit(WeaponCharges.Pool.Piercer);
            // The charging loop runs only while the battery is not full; the SlabRevolver version
            // is started with 0.5 in place of 1.
            if (!full && !batteryLoop)
                batteryLoop = V1Sound.StartLoop("ROUK_BatteryCharging", go.transform, def.type == WeaponType.SlabRevolver ? 0.5f : 1f);
            if (full && batteryLoop)
                V1Sound.StopLoop(ref batteryLoop);
            // The beep plays only on the not-full-to-full change, at a random pitch from 1 to 1.1.
            if (full && !batteryWasFull)
                V1Sound.Play("ROUK_ChargedBeep", go, 1.75f, UnityEngine.Random.Range(1f, 1.1f));
            batteryWasFull = full;
        }

        private void UpdateRail(V1WeaponController ctrl)
        {
            // The charge fraction is scaled to a total from 0 to 5, one unit per pip.
            var total = ctrl.charges.Fraction(WeaponCharges.Pool.Railcannon) * 5f;
            var lit = Mathf.Clamp(Mathf.FloorToInt(total), 0, 5);
            // A pip sound plays only when the lit count rises to 4 or less, with a known previous
            // count. Pitch rises 0.5 per pip: 1, 1.5, 2 and 2.5 for pips 1 to 4. Reaching 5 is
            // signalled by the full loop instead.
            if (litPips >= 0 && lit > litPips && lit <= 4)
                V1Sound.Play("ROUK_RailPip", go, 1f, 1f + 0.5f * (lit - 1));
            litPips = lit;
            // Full is tested at 4.999 instead of 5 so a fraction just short of 1 still counts as
            // full.
            var isFull = total >= 4.999f;
            if (isFull && !fullLoop)
            {
                // The full-charge loop sound depends on the variant: variant 0 electric, Green
                // harpoon, any other malicious. Red gets different start arguments.
                var loop = (int)def.variant == 0 ? "ROUK_RailFullElectric"
                    : def.variant == WeaponVariant.Green ? "ROUK_RailFullHarpoon" : "ROUK_RailFullMalicious";
                fullLoop = V1Sound.StartLoop(loop, go.transform,
                    def.variant == WeaponVariant.Red ? 0f : 1f, 1f, def.variant == WeaponVariant.Red);
            }
            else if (!isFull && fullLoop)
            {
                V1Sound.StopLoop(ref fullLoop);
            }

            if (fullLoop && def.variant == WeaponVariant.Red)
            {
                // For Red, the full loop's pitch climbs toward 2 at 4 per second for as long as it
                // plays.
                fullLoop.pitch = Mathf.MoveTowards(fullLoop.pitch, 2f, Time.deltaTime * 4f);
            }

            var vc = V1WeaponScreens.variantColors[(int)def.variant];
            if (railBody)
            {
                railBody.GetPropertyBlock(block);
                // Body emission follows the charge linearly, for example 0.6 at a total of 3, and
                // 1 when full.
                SetEmission(block, isFull ? 1f : total / 5f, vc);
                railBody.SetPropertyBlock(block);
            }

            // The additive overlay glows at half the variant colour, scaled by the same charge
            // ratio.
            if (railGlowMaterial)
                railGlowMaterial.SetColor("_TintColor", vc * 0.5f * (isFull ? 1f : total / 5f));

            for (var i = 0; i < railPips.Length; i++)
            {
                var p = railPips[i];
                if (!p)
                    continue;
                // A pip is fully lit once the total passes its upper edge. While the total is
                // inside the pip's range it shows the fractional part, and below the range it is
                // dark. At a total of 2.4, pips 0 and 1 are 1, pip 2 is 0.4, and pips 3 and 4 are
                // 0.
                var lum = isFull ? 1f
                    : total > i + 1 ? 1f
                    : Mathf.Repeat(total - i, 1f) * (total > i ? 1f : 0f);
                p.GetPropertyBlock(block);
                SetEmission(block, lum, vc);
                p.SetPropertyBlock(block);
            }

            for (var i = 0; i < capsules.Length; i++)
            {
                if (!capsules[i])
                    continue;
                var l = capsuleLayers[i];
                var on = total >= capsuleLevels[i];
                // Push eases toward 1 while the capsule is on and back to 0 when it is off, at 8
                // per second (about 0.125 seconds end to end).
                l.push = Mathf.MoveTowards(l.push, on ? 1f : 0f, Time.deltaTime * 8f);
                // On capsules spin one turn per second; an off capsule keeps its last angle
                // instead of resetting.
                if (on)
                    l.spin = (l.spin + 360f * Time.deltaTime) % 360f;
                l.Apply(capsulePush[i] * l.push, Quaternion.AngleAxis(l.spin, Vector3.up));
            }

            // The full-charge object is only touched when its active state differs from isFull, so
            // the particles restart once per time the charge becomes full.
            if (fullCharge && fullCharge.activeSelf != isFull)
            {
                fullCharge.SetActive(isFull);
                if (isFull)
                {
                    if (fullChargeLight)
                    {
                        fullChargeLight.enabled = true;
                        fullChargeLight.color = vc;
                    }

                    if (fullChargeParticles)
                    {
                        var m = fullChargeParticles.main;
                        m.startColor = vc;
                    }

                    if (fullChargeAll != null)
                        foreach (var ps in fullChargeAll)
                        {
                            if (ps)
                            {
                                // Clearing before Play restarts every particle system from empty
                                // each time full charge is reached.
                                ps.Clear(true);
                                ps.Play(true);
                            }
                        }
                }
            }

            // While full, the weapon jitters up to 0.005 on each axis around its rest position,
            // with a new offset each frame; otherwise it sits at rest.
            go.transform.localPosition = isFull
                ? restPosition + new Vector3(UnityEngine.Random.Range(-0.005f, 0.005f), UnityEngine.Random.Range(-0.005f, 0.005f), UnityEngine.Random.Range(-0.005f, 0.005f))
                : restPosition;
        }

        private void UpdateHammer(V1WeaponController ctrl, SafeAnimator anim)
        {
            var swing = ctrl.hammerSwing;
            var speed = ctrl.hammerSpeed;
            var overheated = ctrl.hammerOverheat > 0f;

            if (hammer)
                hammer.localPosition = Vector3.Lerp(hammerDefault, hammerDefault + Vector3.up * -0.65f, swing);
            if (pullLoop)
            {
                pullLoop.volume = swing * 0.6f;
                // Pitch is kept at 0.01 or more; it rises with swing and with motor speed scaled
                // by the frame time.
                pullLoop.pitch = Mathf.Max(0.01f,
                    swing + speed * 0.2f * Time.timeScale * Time.smoothDeltaTime * 150f);
            }

            if (dial)
                dial.localRotation = Quaternion.Euler(0, 170 - (overheated ? ctrl.hammerOverheat / 7f : speed) * 200,
                    -90);
            if (motorLayer != null)
            {
                // The motor turns speed * 1500 degrees per second, layered over any animation of
                // the spinner.
                motorLayer.spin = (motorLayer.spin + speed * 10f * Time.deltaTime * 150f) % 360f;
                motorLayer.Apply(Vector3.zero, Quaternion.AngleAxis(motorLayer.spin, Vector3.up));
            }

            if (motorSprite)
                motorSprite.color = new Color(1, 1, 1, speed / 3f);
            if (motorLoop)
            {
                motorLoop.volume = speed / 2f;
                motorLoop.pitch = speed;
            }

            // The meter settings go into the per-material property block of material slot 1, so
            // the mesh needs at least two materials.
            if (meter && meter.sharedMaterials.Length > 1)
            {
                var tier = ctrl.hammerMeterTier;
                meter.GetPropertyBlock(block, 1);
                // The glow texture is swapped only when the tier changes, and only if the texture
                // for that tier was loaded; the tier indexes the three dial glow textures.
                if (tier != shownTier && dialGlow != null && dialGlow[tier])
                {
                    block.SetTexture("_EmissiveTex", dialGlow[tier]);
                    block.SetTexture("_EmTex", dialGlow[tier]);
                    shownTier = tier;
                }

                // The meter glow goes dark while overheated.
                block.SetFloat("_EmissiveIntensity", overheated ? 0f : 1f);
                block.SetFloat("_EmPower", overheated ? 0f : 1f);
                meter.SetPropertyBlock(block, 1);
            }

            // On each change of overheat state, the animator's Cooldown flag is set to match, and
            // the steam loop starts or stops.
            if (overheated != wasOverheated)
            {
                wasOverheated = overheated;
                anim?.Bool("Cooldown", overheated);
                if (overheated)
                    steamLoop = V1Sound.StartLoop("ROUK_HammerOverheat", go.transform, 1f, 1f, false);
                else
                    V1Sound.StopLoop(ref steamLoop);
            }
        }

        private static Material HeatOutline(Material src)
        {
            // After the first build, every caller gets the same cached material, whatever src it
            // passes; its texture comes from the first src.
            if (heatOutline)
                return heatOutline;
            var shader = V1Assets.Load<Shader>("RoR2/Base/Shaders/HGCloudRemap.shader");
            // If the shader cannot be loaded, the renderer keeps its own material.
            if (!shader)
                return src;
            heatOutline = new Material(shader) { name = "matV1BarrelHeatOutline" };
            heatOutline.mainTexture = src && src.HasProperty("_MainTex") && src.mainTexture
                ? src.mainTexture
                : Texture2D.whiteTexture;
            heatOutline.SetTexture("_RemapTex", Texture2D.whiteTexture);
            heatOutline.SetFloat("_DisableRemapOn", 1f);
            heatOutline.EnableKeyword("DISABLEREMAP");
            // Blend One/One makes the outline additive. Front-face culling draws only back faces,
            // ZTest LessEqual applies, and depth writes are off so it draws over the barrels
            // without hiding anything behind it.
            heatOutline.SetFloat("_SrcBlend", 1f);
            heatOutline.SetFloat("_DstBlend", 1f);
            heatOutline.SetFloat("_Cull", 1f);
            heatOutline.SetFloat("_ZTest", 4f);
            heatOutline.SetFloat("_ZWrite", 0f);
            heatOutline.SetFloat("_InvFade", 0f);
            heatOutline.SetFloat("_Boost", 2f);
            heatOutline.SetFloat("_AlphaBoost", 1f);
            heatOutline.SetColor("_TintColor", Color.white);
            heatOutline.renderQueue = 3000;
            return heatOutline;
        }

        private void UpdateNailgun(V1WeaponController ctrl)
        {
            var heat = ctrl.nailHeat;
            // While firing and ready, spin speed is set straight from heat: 250 degrees per second
            // when cold, up to 2500 at full heat. Otherwise it slows by 1000 degrees per second
            // each second.
            if (ctrl.nailFiring && ctrl.gunReady)
                spinSpeed = 250f + heat * 2250f;
            else
                spinSpeed = Mathf.MoveTowards(spinSpeed, 0f, Time.deltaTime * 1000f);

            if (barrels != null)
                for (var i = 0; i < barrels.Length; i++)
                {
                    var l = barrelLayers[i];
                    l.spin = (l.spin + spinSpeed * Time.deltaTime) % 360f;
                    l.Apply(Vector3.zero, Quaternion.AngleAxis(l.spin, barrelAxis[i]));
                }

            // Pitch is spinSpeed/750, so 1500 degrees per second gives pitch 2 and a stopped
            // barrel gives 0.
            if (spinLoop)
                spinLoop.pitch = spinSpeed / 1500 * 2f;


            if (heats != null)
                for (var i = 0; i < heats.Length; i++)
                {
                    var r = heats[i];
                    if (!r) continue;
                    // The heat meshes are hidden below heat 0.01. Above it, all four tint channels
                    // equal the heat, so the additive glow fades in with it.
                    r.enabled = heat > 0.01f;
                    if (r.enabled)
                    {
                        r.GetPropertyBlock(block);
                        block.SetColor("_TintColor", new Color(heat, heat, heat, heat));
                        r.SetPropertyBlock(block);
                    }
                }

            if (lights != null)
                foreach (var l in lights)
                    if (l) l.intensity = heat * 10f;

            if (heatSlider)
            {
                // The slider value maps heat from 0 to 1 onto the slider's own range, and the
                // background goes from grey at empty to orange at full heat.
                heatSlider.value = Mathf.Lerp(heatSlider.minValue, heatSlider.maxValue, heat);
                if (sliderBg) sliderBg.color = Color.Lerp(emptyColor, fullColor, heat);
            }
        }
    }
}
