using System.Linq;
using HandsOff;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using ROUK.Common;
using ROUK.UkAssets;
using ROUK.Weapons;

namespace ROUK.Visuals
{
    /// <summary>
    /// The in-prefab movement the old per-gun controllers did (hammer slide, dial,
    /// spinning barrels).
    /// </summary>
    internal class V1WeaponRig
    {
        private static readonly Vector3 CylinderAxis = new Vector3(0f, -1f, 0f);

        /// <summary>Adds to a renderer without touching its (shared) material.</summary>
        private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        /// <summary>Applies an offset and a rotation on top of a transform's own pose,
        /// picking up any pose change made elsewhere, and keeps the spin and push state.</summary>
        private sealed class Layered
        {
            private readonly Transform t;
            private Vector3 basePos, lastPos;
            private Quaternion baseRot, lastRot;
            private bool init;
            public float spin, push;
            public Layered(Transform t) => this.t = t;
            public void Apply(Vector3 offset, Quaternion rotation)
            {
                if (!t) return;
                // A pose that differs from the one written last frame was set elsewhere (animator
                // or prefab), so it becomes the new base; otherwise the base is kept and the
                // offset is not compounded each frame.
                if (!init || t.localPosition != lastPos) basePos = t.localPosition;
                if (!init || t.localRotation != lastRot) baseRot = t.localRotation;
                init = true;
                // Offset and rotation are always applied to the base, never to the current pose,
                // so a push of 0 returns the transform exactly to its base.
                t.localPosition = basePos + offset;
                t.localRotation = baseRot * rotation;
                lastPos = t.localPosition;
                lastRot = t.localRotation;
            }
        }

        private Layered motorLayer;
        private Layered[] barrelLayers, capsuleLayers;

        private readonly WeaponDef def;
        private readonly GameObject go;
        private Transform hammer, dial, motor;
        private Vector3 hammerDefault;
        private SpriteRenderer motorSprite;
        private AudioSource pullLoop, motorLoop, steamLoop;
        private bool wasOverheated;
        private int shownTier = -1;
        private Renderer meter;                          // ImpactHammer; mat idx 1 = dial glow
        private static Texture2D[] dialGlow;

        // --- Revolvers --------------------------------------------------------------
        private Transform chargeEffect;                  // the ChargeEffect object
        private Light chargeLight;
        private Transform cylinder;
        private Quaternion[] cylinderStops;              // chamber orientations (about y)
        private Quaternion cylinderRotation;              // the cylinder's own spin state
        private int cylinderTarget;                      // chamber it is turning towards
        private float cylinderSpeed;
        private bool cylinderFreeSpin, batteryWasFull = true;
        private AudioSource cylinderClick, batteryLoop, fullLoop, tickLoop;

        // --- Railcannon -------------------------------------------------------------
        private Renderer railBody, railGlow;
        private Material railGlowMaterial;
        private Renderer[] railPips;                     // Pips_1..4, BigPip
        private Transform[] capsules;                    // Main_Capsule and ProngCapsule_*
        private float[] capsuleLevels;                   // charge fraction (x5) lighting each
        private Vector3[] capsuleRest;
        private Vector3[] capsulePush;                   // plug/retract direction per capsule
        private GameObject fullCharge;
        private Light fullChargeLight;
        private ParticleSystem fullChargeParticles;
        private ParticleSystem[] fullChargeAll;
        private Vector3 restPosition;
        private int litPips = -1;

        // --- Rocket launchers -------------------------------------------------------
        private Transform napalmFlash;

        // --- Nailgun / sawblade -----------------------------------------------------
        private Renderer[] heats;
        private Color[] heatColors;
        private Light[] lights;
        private Transform[] barrels;
        private Vector3[] barrelAxis;                    // local axis each barrel spins about
        private Slider heatSlider;
        private Image sliderBg;
        private float spinSpeed;
        private AudioSource spinLoop;

        public V1WeaponRig(WeaponDef def, GameObject go)
        {
            this.def = def; this.go = go;
            var all = go.GetComponentsInChildren<Transform>(true);
            Transform mb(string n) => all.FirstOrDefault(t => t.name == n);
            Renderer mc(string n) => mb(n)?.GetComponent<Renderer>();
            switch (def.type)
            {
                case WeaponType.Jackhammer:
                    hammer = mb("Hammer"); if (hammer) hammerDefault = hammer.localPosition;
                    dial = mb("Dial"); motor = mb("MotorSpinner");
                    motorLayer = motor ? new Layered(motor) : null;
                    var sprite = mb("SpinSprite"); motorSprite = sprite ? sprite.GetComponent<SpriteRenderer>() : null;
                    var hammerTransform = mb("ImpactHammer"); meter = hammerTransform ? hammerTransform.GetComponent<SkinnedMeshRenderer>() : null;
                    // The glow textures are static and loaded once for all hammers; a texture that
                    // fails to load leaves a null entry, which the tier check skips.
                    if (dialGlow == null) dialGlow = new[] { "T_DialGlow1", "T_DialGlow2", "T_DialGlow3" }
                        .Select(n => UkAssetLoader.LoadByName<Texture2D>(n, ".png", null)).ToArray();
                    break;
                case WeaponType.Revolver:
                case WeaponType.SlabRevolver:
                    chargeEffect = mb("ChargeEffect");
                    chargeLight = chargeEffect ? chargeEffect.GetComponentInChildren<Light>(true) : null;
                    // The charge effect starts at zero scale so nothing shows before
                    // UpdateChargeEffect sizes it by the charge.
                    if (chargeEffect) chargeEffect.localScale = Vector3.zero;
                    cylinder = mb("Cylinder_Bone");
                    if (cylinder)
                    {
                        var slab = def.type == WeaponType.SlabRevolver;
                        var count = slab ? 4 : 3;
                        cylinderSpeed = slab ? 480f : 240f;   // degrees per second
                        cylinderRotation = cylinder.localRotation;
                        cylinderStops = new Quaternion[count];
                        for (int i = 0; i < count; i++)
                            cylinderStops[i] = cylinder.localRotation * Quaternion.Euler(CylinderAxis * (360f / count) * i);
                        cylinderClick = cylinder.GetComponent<AudioSource>();
                    }
                    break;
                case WeaponType.RocketLauncher:
                    // The flash is the Sprite under Napalm Muzzle Flash.
                    var napalm = mb("Napalm Muzzle Flash");
                    napalmFlash = napalm ? napalm.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Sprite") : null;
                    // The flash starts hidden and only appears while napalm is spraying.
                    if (napalmFlash) napalmFlash.localScale = Vector3.zero;
                    break;
                case WeaponType.Railcannon:
                    // The rest position is taken once here; the shake in UpdateRail always
                    // rebuilds the pose from it, so the jitter never drifts.
                    restPosition = go.transform.localPosition;
                    railBody = all.Where(t => t.name == "Railcannon")
                        .Select(t => t.GetComponent<Renderer>()).FirstOrDefault(r => r);
                    railPips = new[] { "Pips_1", "Pips_2", "Pips_3", "Pips_4", "BigPip" }.Select(mc).ToArray();
                    // The overlay starts with a clear tint, so it is invisible until UpdateRail
                    // tints it by charge.
                    railGlow = EmissionOverlay(railBody, out railGlowMaterial);
                    // The main capsule lights at full charge; the prongs' names end in
                    // the level they light at ("ProngCapsule_R_1" = level 1).
                    capsules = all.Where(t => t.name == "Main_Capsule" || t.name.StartsWith("ProngCapsule_")).ToArray();
                    // The last character of the prong name is parsed as its level, so a prong name
                    // must end in a single digit 1-5; any other ending throws here and aborts the
                    // whole rig.
                    capsuleLevels = capsules.Select(t => t.name == "Main_Capsule" ? 5f : float.Parse(t.name[t.name.Length - 1].ToString())).ToArray();
                    capsuleRest = capsules.Select(t => t.localPosition).ToArray();
                    capsuleLayers = capsules.Select(t => new Layered(t)).ToArray();
                    // The main capsule pushes twice as far as a prong, and the left and right
                    // prongs push in opposite directions along x.
                    capsulePush = capsules.Select(t => t.name == "Main_Capsule"
                        ? new Vector3(-0.05f, 0f, 0f)
                        : new Vector3(t.name.Contains("_L_") ? 0.03f : -0.03f, 0f, 0f)).ToArray();
                    var full = mb("FullCharge");
                    if (full)
                    {
                        fullCharge = full.gameObject;
                        fullChargeLight = full.GetComponent<Light>();
                        var ps = full.Find("Particle System");
                        fullChargeParticles = ps ? ps.GetComponent<ParticleSystem>() : full.GetComponentInChildren<ParticleSystem>(true);
                        fullChargeAll = full.GetComponentsInChildren<ParticleSystem>(true);
                        foreach (var particle in fullChargeAll)
                        {
                            var particleRenderer = particle.GetComponent<ParticleSystemRenderer>();
                            if (!particleRenderer) continue;
                            UkFx.UkLook(particleRenderer, "Railcannon");
                            // Renderers are only enabled when UkLook left them a material, so none
                            // draws with a missing material.
                            if (particleRenderer.sharedMaterial) particleRenderer.enabled = true;
                        }
                        // The effect starts hidden; UpdateRail shows it only while the cannon is
                        // fully charged.
                        fullCharge.SetActive(false);
                    }
                    break;
                case WeaponType.Nailgun:
                case WeaponType.SawbladeLauncher:
                    var saw = def.type == WeaponType.SawbladeLauncher;
                    heats = all.Where(t => t.name == "Barrel_L (1)" || t.name == "Barrel_R (1)" || t.name == "Blade (1)")
                        .Select(t => t.GetComponent<Renderer>()).Where(r => r).ToArray();
                    heatColors = heats.Select(r => Color.white).ToArray();
                    barrels = saw ? all.Where(t => t.name == "Blade").ToArray() : all.Where(t => t.name == "Barrel_L" || t.name == "Barrel_R").ToArray();
                    barrelAxis = barrels.Select(t => saw ? Vector3.forward : t.name == "Barrel_L" ? Vector3.down : Vector3.up).ToArray();
                    barrelLayers = barrels.Select(t => new Layered(t)).ToArray();
                    // Heat lights are under the gun's *parent* (Nailgun / Saw).
                    lights = barrels.Length > 0 && barrels[0].parent ? barrels[0].parent.GetComponentsInChildren<Light>(true) : new Light[0];
                    // Heat HUD.
                    if (def.variant != WeaponVariant.Red)
                    {
                        // The HUD Slider lives in a sibling UI object; only ours counts.
                        heatSlider = go.GetComponentsInChildren<Slider>(true).FirstOrDefault(sl => ActiveInPrefab(sl.transform));
                        sliderBg = heatSlider && heatSlider.transform.parent ? heatSlider.transform.parent.GetComponentInParent<Image>(true) : null;
                    }
                    break;
            }
        }

        /// <summary>Sets emission intensity and colour under both property-name conventions.</summary>
        private static void SetEmission(MaterialPropertyBlock b, float intensity, Color color)
        {
            b.SetFloat("_EmissiveIntensity", intensity);
            b.SetColor("_EmissiveColor", color);
            b.SetFloat("_EmPower", intensity);
            b.SetColor("_EmColor", color);
        }

        /// <summary>Adds an additive copy of a skinned renderer that shows only its emission texture.</summary>
        private static Renderer EmissionOverlay(Renderer source, out Material material)
        {
            material = null;
            var skinned = source as SkinnedMeshRenderer;
            var original = source ? source.sharedMaterial : null;
            var emissive = original && original.HasProperty("_EmissiveTex") ? original.GetTexture("_EmissiveTex") : null;
            var shader = UkFx.BuiltinShader("Legacy Shaders/Particles/Additive");
            // Without a skinned source, an emissive texture or the additive shader, no overlay is
            // made and the material stays null.
            if (!skinned || !emissive || !shader) return null;
            var overlay = new GameObject(source.name + " Emission") { layer = source.gameObject.layer };
            overlay.transform.SetParent(source.transform, false);
            var renderer = overlay.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = skinned.sharedMesh;
            // The overlay shares the source's bones so it skins in step with the animated mesh.
            renderer.bones = skinned.bones;
            renderer.rootBone = skinned.rootBone;
            renderer.localBounds = skinned.localBounds;
            // Always updating while offscreen keeps the overlay's bounds and pose in step with the
            // source.
            renderer.updateWhenOffscreen = true;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Queue 3000 draws the overlay with the transparent geometry, after the opaque body it
            // adds onto.
            material = new Material(shader) { name = "ROUK_RailcannonEmission", mainTexture = emissive, renderQueue = 3000 };
            material.mainTextureScale = original.GetTextureScale("_EmissiveTex");
            material.mainTextureOffset = original.GetTextureOffset("_EmissiveTex");
            material.SetColor("_TintColor", Color.clear);
            renderer.sharedMaterial = material;
            return renderer;
        }

        private bool ActiveInPrefab(Transform t)
        {
            // The walk stops at this weapon's root, so whether the root itself or anything above
            // it is active does not matter.
            for (; t && t != go.transform; t = t.parent) if (!t.gameObject.activeSelf) return false;
            return true;
        }

        /// <summary>Loop sources follow the weapon, so they must be toggled with its model.</summary>
        public void OnShown(bool shown)
        {
            if (!shown)
            {
                V1Sound.StopLoop(ref pullLoop); V1Sound.StopLoop(ref motorLoop); V1Sound.StopLoop(ref steamLoop);
                V1Sound.StopLoop(ref spinLoop); V1Sound.StopLoop(ref batteryLoop); V1Sound.StopLoop(ref fullLoop); V1Sound.StopLoop(ref tickLoop);
                // Resetting litPips to -1 stops the pip beeps from replaying when the weapon is
                // shown again.
                litPips = -1;
                // A weapon coming back does not beep for a battery that is already full.
                batteryWasFull = true;
                // Clearing this means a hammer that is still overheated when shown again starts
                // the steam loop anew.
                wasOverheated = false;
                return;
            }
            var t = go.transform;
            switch (def.type)
            {
                // Pitch 0.01: the pull loop runs silently at rest, building with the crank.
                case WeaponType.Jackhammer: pullLoop = V1Sound.StartLoop("Play_loader_m1_swing", t, 0.01f, 0f, true); motorLoop = V1Sound.StartLoop("ROUK_HammerMotor", t, 0f, 0f, true); break;
                case WeaponType.Nailgun:
                case WeaponType.SawbladeLauncher:
                    spinLoop = V1Sound.StartLoop("ROUK_BarrelSpin", t, 0f, 1f, true);
                    if (def.type == WeaponType.SawbladeLauncher) V1Sound.PlayDelayed("ROUK_SawSnap", go, 0.483f, 1f, 1f, false); // snap-close beep at end
                    break;
            }
        }

        public string DebugRail()
        {
            if (!railBody) return "no rail body";
            var sb = new System.Text.StringBuilder();
            foreach (var renderer in new[] { railBody }.Concat(railPips ?? new Renderer[0]))
            {
                if (!renderer) continue;
                var material = renderer.sharedMaterial;
                renderer.GetPropertyBlock(block);
                sb.Append($"{renderer.name}: enabled={renderer.enabled} layer={renderer.gameObject.layer} mat={(material ? material.name : "none")} shader={(material && material.shader ? material.shader.name + "/" + material.shader.isSupported : "none")} queue={(material ? material.renderQueue : 0)}");
                if (material)
                    sb.Append(" kw=[" + string.Join(",", material.shaderKeywords) + "] emTex=" + (material.HasProperty("_EmissiveTex") && material.GetTexture("_EmissiveTex") ? material.GetTexture("_EmissiveTex").name : "none") +
                        $" matInt={(material.HasProperty("_EmissiveIntensity") ? material.GetFloat("_EmissiveIntensity") : -1f):F2} matCol={(material.HasProperty("_EmissiveColor") ? material.GetColor("_EmissiveColor") : Color.clear)}");
                sb.Append($" blockInt={block.GetFloat("_EmissiveIntensity"):F2} blockCol={block.GetColor("_EmissiveColor")}\n");
            }
            return sb.ToString();
        }

        public void Update(V1WeaponController ctrl, SafeAnimator anim)
        {
            if (!go || !ctrl) return;
            switch (def.type)
            {
                case WeaponType.Jackhammer: UpdateHammer(ctrl, anim); break;
                case WeaponType.Revolver:
                case WeaponType.SlabRevolver:
                    // Only the blue variant has the piercer battery.
                    if (def.variant == WeaponVariant.Blue) UpdateBattery(ctrl);
                    UpdateChargeEffect(ctrl);
                    UpdateCylinder(ctrl);
                    break;
                case WeaponType.Railcannon: UpdateRail(ctrl); break;
                case WeaponType.RocketLauncher:
                    // The napalm flash shows while spraying and shrinks away afterwards.
                    if (napalmFlash)
                        napalmFlash.localScale = ctrl.napalmSpraying
                            ? Vector3.one * 3f : Vector3.MoveTowards(napalmFlash.localScale, Vector3.zero, Time.deltaTime * 9f);
                    // A ticking loop while the rockets are frozen.
                    if (def.variant == WeaponVariant.Blue)
                    {
                        // The loop is started and stopped only on a change of the frozen state, so
                        // it is never started twice.
                        if (ctrl.rocketsFrozen && !tickLoop)
                            tickLoop = V1Sound.StartLoop("ROUK_FreezeTick", go.transform, 1f, 1f, false);
                        else if (!ctrl.rocketsFrozen && tickLoop)
                            V1Sound.StopLoop(ref tickLoop);
                    }
                    break;
                case WeaponType.Nailgun:
                case WeaponType.SawbladeLauncher: UpdateNailgun(ctrl); break;
            }
        }

        /// <summary>Applied when the shot actually fires so the click lands with the report.
        /// Advances one chamber per round.</summary>
        public void OnShot()
        {
            if (!cylinder || def.type != WeaponType.Revolver) return;
            // Only the plain revolver advances per shot; the slab revolver keeps its chamber. The
            // modulo wraps the target back to 0 after the last chamber.
            cylinderTarget = (cylinderTarget + 1) % cylinderStops.Length;
        }

        /// <summary>
        /// While the alt charge beats the index speed (240 degrees/s, 480 on the slab
        /// revolver) the cylinder follows the charge; once it falls behind it settles
        /// into the nearest chamber and clicks.
        /// </summary>
        private void UpdateCylinder(V1WeaponController ctrl)
        {
            if (!cylinder) return;
            var charge = def.variant == WeaponVariant.Blue ? ctrl.altCharge * 100f : 0f;
            // Charge x10 is the free-spin speed in degrees per second. Example: altCharge 0.3
            // gives 300 deg/s, which beats the 240 of the revolver but not the 480 of the slab, so
            // only the revolver free-spins.
            if (charge * 10f > cylinderSpeed)
            {
                cylinderFreeSpin = true;
                cylinderRotation *= Quaternion.Euler(CylinderAxis * Time.deltaTime * charge * 10f);
            }
            else if (cylinderFreeSpin)
            {
                cylinderFreeSpin = false;
                // On leaving free spin the cylinder settles into the nearest chamber rather than
                // the one it was heading to before, so it never spins back a long way.
                var best = float.MaxValue;
                for (int i = 0; i < cylinderStops.Length; i++)
                {
                    var angle = Quaternion.Angle(cylinderRotation, cylinderStops[i]);
                    if (angle < best) { best = angle; cylinderTarget = i; }
                }
            }
            var stop = cylinderStops[cylinderTarget];
            // The 0.1 degree tolerance keeps RotateTowards from crawling forever; the snap to the
            // exact stop keeps the error from building up over shots.
            if (!cylinderFreeSpin && Quaternion.Angle(cylinderRotation, stop) > 0.1f)
            {
                cylinderRotation = Quaternion.RotateTowards(cylinderRotation, stop, Time.deltaTime * cylinderSpeed);
                if (Quaternion.Angle(cylinderRotation, stop) <= 0.1f)
                {
                    cylinderRotation = stop;
                    // The click plays only on the frame the cylinder arrives, so a cylinder that
                    // is already in place makes no sound.
                    if (cylinderClick && cylinderClick.clip) cylinderClick.Play();
                }
            }
            cylinder.localRotation = cylinderRotation;
        }

        /// <summary>
        /// The charge effect's scale and light follow the alt charge (0-1, x100 here);
        /// the green variant never shows it. The light takes the variant's colour.
        /// </summary>
        private void UpdateChargeEffect(V1WeaponController ctrl)
        {
            if (!chargeEffect) return;
            var charge = def.variant == WeaponVariant.Green ? 0f : ctrl.altCharge * 100f;
            chargeEffect.localScale = Vector3.one * charge * 0.02f;
            if (chargeLight)
            {
                chargeLight.enabled = charge > 0f;
                chargeLight.range = charge * 0.01f;
                chargeLight.color = V1WeaponScreens.variantColors[(int)def.variant];
            }
        }

        /// <summary>
        /// A charging loop plays while the piercer battery refills, and a beep once it
        /// is full again.
        /// </summary>
        private void UpdateBattery(V1WeaponController ctrl)
        {
            var full = ctrl.charges.HasUnit(WeaponCharges.Pool.Piercer);
            if (!full && !batteryLoop)
                batteryLoop = V1Sound.StartLoop("ROUK_BatteryCharging", go.transform, def.type == WeaponType.SlabRevolver ? 0.5f : 1f, 1f, true);
            if (full && batteryLoop) V1Sound.StopLoop(ref batteryLoop);
            // The beep plays only on the frame the battery goes from not full to full.
            if (full && !batteryWasFull)
                V1Sound.Play("ROUK_ChargedBeep", go, 1.75f, Random.Range(1f, 1.1f), true);
            batteryWasFull = full;
        }

        /// <summary>
        /// Each pip lights over its fifth of the gauge, all five when full. The capsules
        /// plug in and spin once the charge reaches their level.
        /// </summary>
        private void UpdateRail(V1WeaponController ctrl)
        {
            var depth = ctrl.charges.Fraction(WeaponCharges.Pool.Railcannon) * 5f;
            var level = Mathf.Clamp(Mathf.FloorToInt(depth), 0, 5);
            // litPips of -1 marks the first frame after showing, so a weapon that comes back
            // already charged does not beep for every pip. Only levels 1-4 beep; level 5 is
            // covered by the full-charge loop. Example pitches: level 1 gives 1.0, level 2 gives
            // 1.5, level 3 gives 2.0.
            if (litPips >= 0 && level > litPips && level <= 4)
                V1Sound.Play("ROUK_RailPip", go, 1f, 1f + 0.5f * (level - 1), true); // PipBeepSFXs 1.0 / 1.5 / 2.0
            litPips = level;
            // The threshold sits just under 5 so floating-point rounding of a full fraction still
            // counts as fully charged.
            var rested = depth >= 4.999f;

            // Full-charge loop for as long as it's cocked; the red one winds its pitch up.
            if (rested && !fullLoop)
            {
                var sound = def.variant == WeaponVariant.Blue ? "ROUK_RailFullElectric"
                    : def.variant == WeaponVariant.Green ? "ROUK_RailFullHarpoon" : "ROUK_RailFullMalicious";
                // The red loop starts at pitch 0 and winds up to 2 below; the other variants play
                // at a fixed pitch of 1.
                fullLoop = V1Sound.StartLoop(sound, go.transform, def.variant == WeaponVariant.Red ? 0f : 1f, 1f, def.variant == WeaponVariant.Red);
            }
            else if (!rested && fullLoop)
                V1Sound.StopLoop(ref fullLoop);
            if (fullLoop && def.variant == WeaponVariant.Red)
                fullLoop.pitch = Mathf.MoveTowards(fullLoop.pitch, 2f, Time.deltaTime * 4f);

            var barColor = V1WeaponScreens.variantColors[(int)def.variant];
            if (railBody)
            {
                railBody.GetPropertyBlock(block);
                SetEmission(block, rested ? 1f : depth / 5f, barColor);
                railBody.SetPropertyBlock(block);
            }
            // The emission overlay is tinted by the variant colour, scaled by the charge.
            if (railGlowMaterial) railGlowMaterial.SetColor("_TintColor", barColor * 0.5f * (rested ? 1f : depth / 5f));

            // The pips are stacked blue boxes that *light up* piece by piece, not
            // progress bars - a pip lights via emission once depth passes it, with
            // a fractional blend while it is the one charging.
            for (int i = 0; i < railPips.Length; i++)
            {
                var pip = railPips[i];
                if (!pip) continue;
                // Pips below the current level are fully lit, the pip being charged blends by the
                // fractional part, and pips above stay dark. Example: depth 2.4 gives pips 0 and 1
                // at 1, pip 2 at 0.4, pips 3 and 4 at 0.
                var blend = rested ? 1f : depth > i + 1 ? 1f : Mathf.Repeat(depth - i, 1f) * (depth > i ? 1f : 0f);
                pip.GetPropertyBlock(block);
                SetEmission(block, blend, barColor);
                pip.SetPropertyBlock(block);
            }

            for (int i = 0; i < capsules.Length; i++)
            {
                if (!capsules[i]) continue;
                var capsule = capsuleLayers[i];
                var wanted = depth >= capsuleLevels[i];
                // Plug and retract; the capsules stop spinning once the charge drops
                // below their level.
                capsule.push = Mathf.MoveTowards(capsule.push, wanted ? 1f : 0f, Time.deltaTime * 8f);
                if (wanted) capsule.spin = (capsule.spin + 360f * Time.deltaTime) % 360f;
                capsule.Apply(capsulePush[i] * capsule.push, Quaternion.AngleAxis(capsule.spin, Vector3.up));
            }

            // The full-charge burst (FullCharge in the prefab), shown for as long as
            // the cannon is cocked.
            if (fullCharge && fullCharge.activeSelf != rested)
            {
                fullCharge.SetActive(rested);
                if (rested)
                {
                    // The effect object's own light recolours to the variant too, not just the bar's.
                    if (fullChargeLight) { fullChargeLight.enabled = true; fullChargeLight.color = barColor; }
                    if (fullChargeParticles) { var main = fullChargeParticles.main; main.startColor = barColor; }
                    if (fullChargeAll != null)
                        foreach (var particle in fullChargeAll)
                        {
                            if (!particle) continue;
                            // Clearing before Play drops particles left over from the last full
                            // charge so each burst starts fresh.
                            particle.Clear();
                            particle.Play();
                        }
                }
            }
            // The cannon shakes while fully charged.
            go.transform.localPosition = rested
                ? restPosition + new Vector3(
                    Random.Range(-0.005f, 0.005f),
                    Random.Range(-0.005f, 0.005f),
                    Random.Range(-0.005f, 0.005f))
                : restPosition;
        }

        private void UpdateHammer(V1WeaponController ctrl, SafeAnimator anim)
        {
            var swing = ctrl.hammerSwing;
            var speed = ctrl.hammerSpeed;
            var overheat = ctrl.hammerOverheat > 0f;
            if (hammer) hammer.localPosition = Vector3.Lerp(hammerDefault, hammerDefault - Vector3.up * 0.65f, swing);
            if (pullLoop)
            {
                pullLoop.volume = swing * 0.6f;
                // Old: pitch = currentSwing + speed * 0.2 * timeScale * smoothDelta * 150.
                pullLoop.pitch = Mathf.Max(0.01f, swing + speed * 0.2f * Time.timeScale * Time.smoothDeltaTime * 150f);
            }
            if (dial)
                dial.localRotation = Quaternion.Euler(0f, 170f - (overheat ? ctrl.hammerOverheat / 7f : speed) * 200f, -90f);
            if (motorLayer != null)
            {
                motorLayer.spin = (motorLayer.spin + speed * 10f * Time.deltaTime * 150f) % 360f;
                motorLayer.Apply(Vector3.zero, Quaternion.AngleAxis(motorLayer.spin, Vector3.up));
            }
            // The SpinSprite fades in with the motor's speed (full alpha at speed 3).
            if (motorSprite) motorSprite.color = new Color(1f, 1f, 1f, speed / 3f);
            if (motorLoop) { motorLoop.volume = speed / 2f; motorLoop.pitch = speed; }
            // The meter's glow texture follows the hammer's tier.
            if (meter && meter.sharedMaterials.Length > 1)
            {
                var tier = ctrl.hammerMeterTier;
                // Index 1 is the dial glow material slot; the block is per slot, so the other
                // materials are left untouched.
                meter.GetPropertyBlock(block, 1);
                // The texture is only set again when the tier changes, but the block is read back
                // from the renderer first, so the texture set earlier stays in place on later
                // frames. The tier must lie in 0-2 to index the three glow textures.
                if (tier != shownTier && dialGlow != null && dialGlow[tier])
                {
                    block.SetTexture("_EmissiveTex", dialGlow[tier]);
                    block.SetTexture("_EmTex", dialGlow[tier]);
                    shownTier = tier;
                }
                // While overheated the dial goes dark.
                block.SetFloat("_EmissiveIntensity", overheat ? 0f : 1f);
                block.SetFloat("_EmPower", overheat ? 0f : 1f);
                meter.SetPropertyBlock(block, 1);
            }
            // The hiss through the vents while it recovers (old steam_ready).
            if (overheat != wasOverheated)
            {
                wasOverheated = overheat;
                // The animator's Cooldown state follows the overheat.
                anim?.Bool("Cooldown", overheat);
                if (overheat)
                    steamLoop = V1Sound.StartLoop("ROUK_HammerOverheat", go.transform, 1f, 1f, false);
                else
                    V1Sound.StopLoop(ref steamLoop);
            }
        }

        private void UpdateNailgun(V1WeaponController ctrl)
        {
            var heat = ctrl.nailHeat;
            // Barrels spin up while firing a ready gun (heat * 2250 + 250) and wind
            // down otherwise.
            if (ctrl.nailFiring && ctrl.gunReady)
                spinSpeed = 250f + heat * 2250f;
            else
                spinSpeed = Mathf.MoveTowards(spinSpeed, 0f, Time.deltaTime * 1000f);
            if (barrels != null)
                for (int i = 0; i < barrels.Length; i++)
                {
                    var barrel = barrelLayers[i];
                    barrel.spin = (barrel.spin + spinSpeed * Time.deltaTime) % 360f;
                    barrel.Apply(Vector3.zero, Quaternion.AngleAxis(barrel.spin, barrelAxis[i]));
                }
            // Example: 1500 deg/s gives pitch 2, and the loop reaches pitch 0 once the barrels
            // stop.
            if (spinLoop) spinLoop.pitch = spinSpeed / 1500f * 2f;
            // The heat renderers show once the gun warms and glow stronger as it heats.
            if (heats != null)
                for (int i = 0; i < heats.Length; i++)
                {
                    var renderer = heats[i];
                    if (!renderer) continue;
                    // The heat renderers turn off below 1% heat, so a cold gun draws no glow.
                    renderer.enabled = heat > 0.01f;
                    if (!renderer.enabled) continue;
                    var warm = new Color(heat, heat, heat, heat);
                    renderer.GetPropertyBlock(block);
                    block.SetColor("_Color", warm);
                    block.SetColor("_EmissiveColor", Color.white * heat);
                    block.SetColor("_EmissionColor", new Color(0.75f, 0.11f, 0f) * heat);
                    block.SetFloat("_EmissiveIntensity", 2f * heat);
                    renderer.SetPropertyBlock(block);
                }
            // Lights' intensity = heat * 10 (range unchanged).
            if (lights != null)
                foreach (var pointLight in lights)
                    if (pointLight) pointLight.intensity = heat * 10f;
            if (heatSlider)
            {
                heatSlider.value = Mathf.Lerp(heatSlider.minValue, heatSlider.maxValue, heat);
                // The background fades from grey when cold to orange at full heat.
                if (sliderBg) sliderBg.color = Color.Lerp(emptyColor, fullColor, heat);
            }
        }
        private readonly static Color emptyColor = new Color(0.33f, 0.33f, 0.33f, 1f);
        private readonly static Color fullColor = new Color(1f, 0.5f, 0f, 1f);
    }
}
