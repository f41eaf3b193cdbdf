using System.Collections.Generic;
using System.Linq;
using ROUK.UkAssets;
using ROUK.Weapons;
using UnityEngine;
using UnityEngine.UI;

namespace ROUK.Visuals
{
    /// <summary>
    /// Drives the ULTRAKILL weapons' in-game UI off V1WeaponController's real state:
    ///   - Shotgun & Jackhammer: the panel sliders (and the Jackhammer's flat meter) track the
    ///     charges each alt-fire stores, or the pump count for the Green variant.
    ///   - Nailgun / Saw Launcher: the top screen's magazine text and meters (Blue), the battery
    ///     panels (Green), or the charge sliders (Red).
    ///   - Rocket Launcher: the clock arm's Fill meter and the ring's colour: red-tinted while
    ///     Green charges, dimmed while its cannonball recharges, grey below quarter napalm charge.
    ///   - Revolver: the battery monitor (Blue), the coin panels (Green), or the sharpshooter
    ///     meter (Red).
    /// This script only draws what's already happening.
    /// </summary>
    internal class V1WeaponScreens
    {
        // The variant colours ULTRAKILL uses for its weapon UI.
        public static readonly Color[] variantColors =
        {
            new Color(0.251f, 0.906f, 1f),     // #40E7FF
            new Color(0.267f, 1f, 0.271f),     // #44FF45
            new Color(1f, 0.235f, 0.235f),     // #FF3C3C
        };

        /// <summary>
        /// Blend target for charge-driven tints: as a charge fraction goes from 0 to 1 the bar
        /// shifts from the variant colour toward this red.
        /// </summary>
        private static readonly Color hotColor = new Color(1f, 0.25f, 0.25f);
        /// <summary>
        /// Opaque grey for any meter segment that isn't completely full.
        /// </summary>
        private static readonly Color emptyColor = new Color(0.33f, 0.33f, 0.33f, 1f);

        /// <summary>
        /// Keyed by weapon instance, so each instance is searched once; entries are never removed,
        /// so destroyed weapons stay as keys.
        /// </summary>
        private readonly Dictionary<GameObject, Parts> cache = new Dictionary<GameObject, Parts>();
        /// <summary>
        /// One property block reused for the monitor on every call, so textures and colours are set
        /// per renderer without creating material instances.
        /// </summary>
        private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

        private class Parts
        {
            public Renderer monitor;                 // Revolver's WeaponMonitor
            public Image[] coinPanels;               // Revolver Green's Panel, Panel (1-3)
            public Image[] meters;                   // Revolver Red's Meter/Meter (1-3)
            public Image[] filled;                   // Rocket Launcher Fill meters
            public Slider[] sliders;                 // Shotgun/Hammer panel sliders
            public Text[] texts;                     // Nailgun/Saw magazine displays
            public Renderer[] pips;
            public Image[] panels;                   // Hammer's hydraulic panels
            public Image[] colorables;
            public float[] colorableAlpha;
            public RectTransform clockArm;           // Rocket Launcher's Clock Center
        }

        private static Texture2D batteryLow, batteryMid, batteryFull;
        private static Texture2D[] batteryCharging;

        private static void LoadTextures()
        {
            // batteryFull doubles as the "already loaded" flag; if it fails to load, every call
            // tries all six loads again.
            if (batteryFull) return;
            batteryLow = UkAssetLoader.Load<Texture2D>("Assets/Textures/Revolver/batterylow.png");
            batteryMid = UkAssetLoader.Load<Texture2D>("Assets/Textures/Revolver/batterymid.png");
            batteryFull = UkAssetLoader.Load<Texture2D>("Assets/Textures/Revolver/batteryfull.png");
            // Picked by charge fraction <0.5 / <1 / else.
            batteryCharging = new[]
            {
                UkAssetLoader.Load<Texture2D>("Assets/Textures/Revolver/batterycharging1.png"),
                UkAssetLoader.Load<Texture2D>("Assets/Textures/Revolver/batterycharging2.png"),
                UkAssetLoader.Load<Texture2D>("Assets/Textures/Revolver/batterycharging3.png"),
            };
        }

        // The display parts of each weapon instance are looked up once and cached.
        private Parts Get(GameObject weapon)
        {
            // Parts are collected once, so children added to the weapon later are not picked up.
            if (cache.TryGetValue(weapon, out var p)) return p;
            p = new Parts();

            // Passing true includes inactive children, so parts hidden at the moment of the lookup
            // are still found.
            var renderers = weapon.GetComponentsInChildren<Renderer>(true);
            p.monitor = renderers.FirstOrDefault(r => r.name.Contains("Monitor"));
            var images = weapon.GetComponentsInChildren<Image>(true);

            // The Revolver's Panel (1-3) coin panels; the "Panel" parent match keeps the
            // hydraulic panels out.
            var panelNames = new[] { "Panel (1)", "Panel", "Panel (2)", "Panel (3)" };
            // Missing panels are dropped, so the array can be shorter than four and its order
            // follows panelNames, not the hierarchy.
            p.coinPanels = panelNames
                .Select(name => images.FirstOrDefault(i => i.name == name
                    && i.transform.parent && i.transform.parent.name == "Panel"))
                .Where(i => i != null).ToArray();
            // Name order makes "Meter" index 0 and "Meter (1)", "Meter (2)", "Meter (3)" follow,
            // which is the order the segment maths relies on.
            p.meters = images.Where(i => i.name.StartsWith("Meter"))
                .OrderBy(i => i.name).ToArray();
            // Every Filled image on the weapon, whatever its name, receives the rocket clock
            // value.
            p.filled = images.Where(i => i.type == Image.Type.Filled).ToArray();
            p.sliders = weapon.GetComponentsInChildren<Slider>(true);
            p.texts = weapon.GetComponentsInChildren<Text>(true);
            // Sorted by name so the pips come out in a fixed order.
            p.pips = renderers.Where(r => r.name.StartsWith("Pips_") || r.name == "BigPip")
                .OrderBy(r => r.name).ToArray();
            // Panels that contain a slider are left out, so the Shotgun's slider panels are not
            // treated as hydraulic panels.
            p.panels = images.Where(i => (i.name == "Panel" || i.name.StartsWith("Panel ("))
                    && i.GetComponentInChildren<Slider>(true) == null)
                .OrderBy(i => i.name).ToArray();
            // Every recolourable ring of the display, with its original alpha.
            string[] colorableNames = { "Fade", "Outer Ring", "1", "2", "3", "4", "Inner Ring" };
            p.colorables = images.Where(i => colorableNames.Contains(i.name)).ToArray();
            // The alpha is captured at lookup time, so fading only scales the authored alpha and
            // never builds on an earlier fade.
            p.colorableAlpha = p.colorables.Select(i => i.color.a).ToArray();
            p.clockArm = weapon.GetComponentsInChildren<RectTransform>(true)
                .FirstOrDefault(t => t.name == "Clock Center");

            cache[weapon] = p;
            return p;
        }

        /// <summary>
        /// Safe to call every frame: returns early when the weapon, its definition or the
        /// controller is missing, and weapon types without a case are left untouched.
        /// </summary>
        public void Update(GameObject weapon, WeaponDef w, V1WeaponController ctrl)
        {
            if (!weapon || w == null || !ctrl) return;
            var p = Get(weapon);
            var charges = ctrl.charges;
            // Indexed by the enum value, so Blue, Green and Red must stay 0, 1 and 2 to match
            // variantColors.
            Color main = variantColors[(int)w.variant];

            switch (w.type)
            {
                case WeaponType.Revolver:
                case WeaponType.SlabRevolver:
                    UpdateRevolver(p, w, ctrl, main);
                    break;

                case WeaponType.Shotgun:
                    UpdateShotgunMeter(p, w, ctrl);
                    break;
                case WeaponType.Jackhammer:
                    UpdateHammerMeter(p, w, ctrl);
                    break;

                case WeaponType.Nailgun:
                case WeaponType.SawbladeLauncher:
                {
                    // Top screen: the magazine count.
                    bool saw = w.type == WeaponType.SawbladeLauncher;
                    if (w.variant == WeaponVariant.Blue)
                    {
                        foreach (var t in p.texts)
                        {
                            // The Saw Launcher shows its Zapper value and the Nailgun shows
                            // Magnets, both rounded to whole numbers.
                            t.text = Mathf.RoundToInt(charges.Value(
                                saw ? WeaponCharges.Pool.Zapper : WeaponCharges.Pool.Magnets)).ToString();
                            t.color = main;
                        }
                        // Each meter shows one whole unit of Magnets; for example 2.4 fills two
                        // meters in colour and leaves the third at 0.4, grey.
                        FillCharges(p.meters, charges.Value(WeaponCharges.Pool.Magnets), main);
                    }
                    else if (w.variant == WeaponVariant.Green)
                    {
                        FillCharges(p.panels, charges.Value(WeaponCharges.Pool.Heatsinks), main);
                    }
                    else // Red
                    {
                        // While attached, the zapper's own charge (over 5 s); otherwise the pool.
                        float resting = ctrl.zapperAttached
                            ? Mathf.Clamp01(ctrl.zapperCharge / 5f)
                            : charges.Fraction(WeaponCharges.Pool.Zapper);
                        // The fraction is mapped into each slider's own range, so sliders with
                        // different min and max values all show the same fraction.
                        foreach (var s in p.sliders)
                            s.value = Mathf.Lerp(s.minValue, s.maxValue, resting);
                    }
                    break;
                }

                case WeaponType.RocketLauncher:
                {
                    // The arm and Fill meter are the same clock.
                    float meterFill;
                    // Freeze is divided by 5 and not clamped, so any value above 5 gives a fill
                    // above 1.
                    if (w.variant == WeaponVariant.Blue)
                        meterFill = charges.Value(WeaponCharges.Pool.Freeze) / 5f;
                    else if (w.variant == WeaponVariant.Green)
                        // Green's clock reads as its charge, or the cannonball cooldown.
                        meterFill = ctrl.altCharge > 0f ? ctrl.altCharge
                            : charges.Fraction(WeaponCharges.Pool.Cannonball);
                    else
                        meterFill = charges.Fraction(WeaponCharges.Pool.Napalm);

                    // Every Filled image and the clock arm share meterFill, so they always agree.
                    foreach (var f in p.filled) f.fillAmount = meterFill;

                    // Full = the rest position; as the meter drains the arm swings one full turn.
                    if (p.clockArm)
                        p.clockArm.localRotation = Quaternion.Euler(0f, 0f,
                            Mathf.Lerp(360f, 0f, meterFill));

                    // Green: red tint while charging; if not charging, half alpha while the
                    // cannonball is still recharging. Red: grey once napalm is under a quarter and
                    // not spraying.
                    Color c = main;
                    float alphaFactor = 1f;
                    if (w.variant == WeaponVariant.Green)
                    {
                        if (ctrl.altCharge > 0f)
                            c = Color.Lerp(main, Color.red, ctrl.altCharge);
                        else if (charges.Fraction(WeaponCharges.Pool.Cannonball) < 1f)
                            alphaFactor = 0.5f;
                    }
                    else if (w.variant == WeaponVariant.Red && !ctrl.napalmSpraying
                        && charges.Fraction(WeaponCharges.Pool.Napalm) < 0.25f)
                        c = Color.grey;
                    // Null check for rings destroyed after they were cached; colorableAlpha stays
                    // aligned with colorables index for index.
                    for (int i = 0; i < p.colorables.Length; i++)
                        if (p.colorables[i]) p.colorables[i].color = new Color(
                            c.r, c.g, c.b, p.colorableAlpha[i] * alphaFactor);
                    break;
                }
            }
        }

        private void UpdateShotgunMeter(Parts p, WeaponDef w, V1WeaponController ctrl)
        {
            var charges = ctrl.charges;
            Color main = variantColors[(int)w.variant];
            foreach (var s in p.sliders)
            {
                float target; Color c;
                if (w.variant == WeaponVariant.Green)
                {
                    int pumps = ctrl.pumpCount;
                    // Three or more pumps fill the bar and make it flash red and black five times
                    // a second (a 0.2 s period split into two 0.1 s halves).
                    if (pumps >= 3)
                    {
                        target = s.maxValue;
                        c = (Time.time % 0.2f < 0.1f) ? Color.red : Color.black;
                    }
                    else
                    {
                        // 20 per pump, limited to the slider maximum; for example 2 pumps give 40,
                        // and the colour is fully hotColor at 2 pumps.
                        target = Mathf.Min(s.maxValue, pumps * 20f);
                        c = Color.Lerp(main, hotColor, pumps / 2f);
                    }
                }
                else if (ctrl.altCharge > 0f && (w.variant == WeaponVariant.Blue || ctrl.sawCharging))
                {
                    // A charge in progress takes priority over the stored charge for Blue, and for
                    // Red only while the saw is charging.
                    target = Mathf.Lerp(s.minValue, s.maxValue, ctrl.altCharge);
                    c = Color.Lerp(main, hotColor, ctrl.altCharge);
                }
                else if (w.variant == WeaponVariant.Blue)
                {
                    // Blue's stored charge is all or nothing: full and coloured once one core unit
                    // is ready, otherwise empty and black.
                    bool ready = charges.HasUnit(WeaponCharges.Pool.ShotgunCore);
                    target = ready ? s.maxValue : s.minValue;
                    c = ready ? main : Color.black;
                }
                else // Red
                {
                    float f = charges.Fraction(WeaponCharges.Pool.ShotgunSaw);
                    target = Mathf.Lerp(s.minValue, s.maxValue, f);
                    c = f >= 1f ? main : Color.gray;
                }
                // The colour goes on the fill image only; the slider's background keeps its own
                // colour.
                s.value = target;
                var fill = s.fillRect ? s.fillRect.GetComponent<Image>() : null;
                if (fill) fill.color = c;
            }
        }

        // One image per charge: full images take the colour, the partial and empty ones go grey.
        private static void FillCharges(Image[] images, float charge, Color color)
        {
            for (int i = 0; i < images.Length; i++)
            {
                // Segment i shows whatever is left after i whole units, clamped to 0..1; for
                // example a charge of 1.5 gives 1, 0.5, 0 for three images.
                float v = Mathf.Clamp01(charge - i);
                images[i].fillAmount = v;
                images[i].color = v >= 1f ? color : emptyColor;
            }
        }

        private void UpdateHammerMeter(Parts p, WeaponDef w, V1WeaponController ctrl)
        {
            var charges = ctrl.charges;
            Color main = variantColors[(int)w.variant];
            float target;
            Color c;
            if (w.variant == WeaponVariant.Blue)
            {
                target = charges.Fraction(WeaponCharges.Pool.ShotgunCore);
                c = target >= 1f ? main : Color.white;
            }
            else if (w.variant == WeaponVariant.Green) // pumps, not charges
            {
                // Pumps map to thirds: 0, 0.33, 0.67, then full at 3, where the colour flashes red
                // and black.
                target = ctrl.pumpCount / 3f;
                c = ctrl.pumpCount >= 3 ? ((Time.time % 0.2f < 0.1f) ? Color.red : Color.black)
                    : ctrl.pumpCount == 2 ? Color.yellow : main;
            }
            else
            {
                target = ctrl.sawCharging ? ctrl.altCharge : charges.Fraction(WeaponCharges.Pool.ShotgunSaw);
                c = ctrl.sawCharging ? Color.Lerp(main, hotColor, target)
                    : (target >= 1f ? main : Color.white);
            }
            // Values strictly between 0 and 1 are squeezed into the 0.275 to 0.625 fill band; only
            // exactly 0 or 1 and beyond reach the ends. For example 0.5 gives 0.45.
            float v = target >= 1f ? 1f : (target <= 0f ? 0f
                : Mathf.Lerp(0.275f, 0.625f, target));
            foreach (var img in p.panels)
            {
                img.fillAmount = v;
                img.color = c;
            }
        }

        // The Revolver's display has three modes:
        //   Blue  - battery monitor (<50 red / <100 yellow; full = theme colour); while a shot
        //           is being charged, the battery is swapped for a charge-up texture by fraction
        //   Green - coin panels, 100 charge per panel
        //   Red   - sharpshooter meter (damage / 300 for the Slab, / 100 per segment otherwise)
        private void UpdateRevolver(Parts p, WeaponDef w, V1WeaponController ctrl, Color color)
        {
            var charges = ctrl.charges;
            switch (w.variant)
            {
                case WeaponVariant.Blue:
                    if (p.monitor)
                    {
                        // Textures load lazily the first time a Blue revolver monitor is drawn.
                        LoadTextures();
                        // The renderer's current block is read first so other properties already
                        // set on it survive the overwrite.
                        p.monitor.GetPropertyBlock(block);
                        if (ctrl.altCharge > 0f)
                        {
                            // Charging frame: below 0.5 is frame 0, below 1 is frame 1, a full
                            // charge is frame 2.
                            int i = ctrl.altCharge < 0.5f ? 0 : (ctrl.altCharge < 1f ? 1 : 2);
                            // A texture that failed to load is skipped, so the previous texture
                            // stays in place.
                            if (batteryCharging[i]) block.SetTexture("_MainTex", batteryCharging[i]);
                            block.SetColor("_Color", Color.white);
                        }
                        else
                        {
                            float rev = charges.Value(WeaponCharges.Pool.Piercer);
                            var tex = rev < 50f ? batteryLow : (rev < 100f ? batteryMid : batteryFull);
                            if (tex) block.SetTexture("_MainTex", tex);
                            // The thresholds match the texture choice: under 50 red, under 100
                            // yellow, otherwise the variant colour.
                            block.SetColor("_Color", rev < 50f ? Color.red : (rev < 100f ? Color.yellow : color));
                        }
                        p.monitor.SetPropertyBlock(block);
                    }
                    break;
                case WeaponVariant.Green:
                    float coins = charges.Value(WeaponCharges.Pool.Coins);
                    for (int i = 0; i < p.coinPanels.Length; i++)
                    {
                        // Each panel represents one coin; any panel not yet full is red.
                        float f = Mathf.Clamp01(coins / 100f - i);
                        p.coinPanels[i].fillAmount = f;
                        p.coinPanels[i].color = f < 1f ? Color.red : color;
                    }
                    break;
                case WeaponVariant.Red:
                {
                    bool sl = w.type == WeaponType.SlabRevolver;
                    var pool = sl ? WeaponCharges.Pool.SlabSharpshooter
                        : WeaponCharges.Pool.Sharpshooter;
                    float shot = charges.Value(pool);
                    for (int i = 0; i < p.meters.Length; i++)
                    {
                        // The Slab form fills every meter from the same shot / 300 with no
                        // per-segment offset; the normal form fills one segment per 100.
                        float f = Mathf.Clamp01(sl ? shot / 300f : shot / 100f - i);
                        p.meters[i].fillAmount = f;
                        p.meters[i].color = f < 1f ? Color.gray : color;
                    }
                    break;
                }
            }
        }
    }
}
