/*
 * Draws two HUD widgets for a player-controlled body that this client has authority over: an arm
 * readiness icon to the left of the health bar and a Railcannon charge bolt to its right. Ensure
 * adds the component once. LateUpdate builds both widgets under the health bar of the HUD that
 * targets this object, retrying every frame until one exists. After that, each frame it toggles
 * the widgets with the body's life state, swaps the icon sprite when the arm changes, and sets
 * fill amounts and colours. The widgets are parented to the HUD rather than to this object, so
 * OnDestroy removes them explicitly.
 */
using System;
using ROUK.Arms;
using ROUK.Music;
using ROUK.Weapons;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace ROUK.Visuals
{
    /// <summary>v1 left-side readiness icon, plus a Railcannon bolt meter
    /// mirrored on the right side of the health bar.</summary>
    public class V1ArmHud : MonoBehaviour
    {
        private const string FeedbackerIcon = "Assets/Textures/UI/ArmFeedbacker.png";
        private const string KnuckleIcon = "Assets/Textures/UI/ArmKnuckleblaster.png";
        private static readonly Color RailCharging = new Color(1f, 0.24f, 0.24f);
        private static readonly Color RailFull = new Color(0.25f, 0.91f, 1f);

        private CharacterBody body;
        private V1ArmController arms;
        private HUD hud;
        private GameObject panel;
        private Image background, fill;
        /// <summary>
        /// Starts at -1 so the first live frame assigns the sprites, unless an arm value is also
        /// -1.
        /// </summary>
        private ArmType shownArm = (ArmType)(-1);
        private V1WeaponController weapons;
        private GameObject railPanel;
        private Image railBolt;
        private bool railWasFull;
        private float railFlash;

        // Longest wait seen since the arm was last ready; normalises the fill.
        private float waitTotal;

        public static void Ensure(CharacterBody body)
        {
            if (body && !body.GetComponent<V1ArmHud>()) body.gameObject.AddComponent<V1ArmHud>();
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            arms = GetComponent<V1ArmController>();
            weapons = GetComponent<V1WeaponController>();
        }

        private void OnDestroy()
        {
            if (panel) Destroy(panel);
            if (railPanel) Destroy(railPanel);
        }

        private void LateUpdate()
        {
            // Only the owning, player-controlled body shows the widgets; on any other body this
            // does nothing and builds nothing.
            if (!body || !arms || !body.hasEffectiveAuthority || !body.isPlayerControlled) return;
            // Build fails until a matching HUD with a health bar exists, so this check retries
            // every frame.
            if (!panel && !Build()) return;

            bool alive = body.healthComponent && body.healthComponent.alive;
            // The icon hides while the body is dead, and the rail meter hides too because
            // UpdateRail gets the same flag.
            panel.SetActive(alive);
            UpdateRail(alive);
            if (!alive) return;

            if (arms.arm != shownArm)
            {
                shownArm = arms.arm;
                Sprite sprite = V1SoundtrackSprite(shownArm == ArmType.Knuckleblaster ? KnuckleIcon : FeedbackerIcon);
                background.sprite = sprite;
                fill.sprite = sprite;
            }

            // The Knuckleblaster uses variant colour 2; any other arm uses colour 0.
            Color col = V1WeaponScreens.variantColors[shownArm == ArmType.Knuckleblaster ? 2 : 0];
            float readiness = Readiness();
            fill.fillAmount = readiness;
            // The fill is dimmed to 60% while charging and shown in full colour once ready; the
            // background always sits at 20%.
            fill.color = readiness >= 1f ? col : col * new Color(0.6f, 0.6f, 0.6f, 1f);
            background.color = col * new Color(0.2f, 0.2f, 0.2f, 1f);
        }

        private float Readiness()
        {
            float wait = arms.NextPunchIn();
            // Readiness is normalised by the largest wait seen, so waits of 3, 1.5 and 0 seconds
            // give 0, 0.5 and 1; reaching 0 resets the maximum for the next cooldown.
            if (wait <= 0f) { waitTotal = 0f; return 1f; }
            // If the wait grows mid-cooldown the maximum grows with it, which keeps the fill
            // between 0 and 1.
            if (wait > waitTotal) waitTotal = wait;
            return 1f - wait / waitTotal;
        }

        private void UpdateRail(bool alive)
        {
            if (!railPanel) return;
            bool hasRail = false;
            if (alive && weapons)
            {
                // Scans every slot's owned weapons and stops at the first Railcannon.
                for (int slot = 0; slot < WeaponCatalog.slots.Length && !hasRail; slot++)
                    foreach (WeaponDef w in weapons.Owned(slot))
                        if (w.type == WeaponType.Railcannon) { hasRail = true; break; }
            }
            railPanel.SetActive(hasRail);
            if (!hasRail) return;

            bool full = weapons.charges.HasUnit(WeaponCharges.Pool.Railcannon);
            // On the frame the pool becomes full, the flash is set to 1; MoveTowards by deltaTime
            // then fades it to 0 over one second, blending the bolt from white to RailFull.
            if (full && !railWasFull) railFlash = 1f;
            railWasFull = full;
            railFlash = Mathf.MoveTowards(railFlash, 0f, Time.deltaTime);
            // While charging, the fill shows the pool's partial fraction in the charging red.
            railBolt.fillAmount = full ? 1f : weapons.charges.Fraction(WeaponCharges.Pool.Railcannon);
            railBolt.color = full ? Color.Lerp(RailFull, Color.white, railFlash) : RailCharging;
        }

        private static Sprite V1SoundtrackSprite(string path)
        {
            return V1Soundtrack.Sprite(path);
        }

        private bool Build()
        {
            // Finds the HUD whose target body is this object and caches it once found.
            if (!hud)
                foreach (HUD candidate in HUD.readOnlyInstanceList)
                    if (candidate && candidate.targetBodyObject == gameObject) { hud = candidate; break; }
            if (!hud || !hud.healthBar) return false;

            var bar = (RectTransform)hud.healthBar.transform;
            // The icon is 1.6 times the bar height with a floor of 24, so a 20-unit bar gives 32.
            float size = Mathf.Max(bar.rect.height * 1.6f, 24f);
            panel = new GameObject("V1ArmIcon", typeof(RectTransform));
            var rt = (RectTransform)panel.transform;
            rt.SetParent(bar, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
            // Anchored at the bar's left middle with a right pivot, so the icon sits outside the
            // bar to the left, pushed a further 15% of its size.
            rt.pivot = new Vector2(1f, 0.5f);
            rt.anchoredPosition = new Vector2(-size * 0.15f, 0f);
            rt.sizeDelta = new Vector2(size, size);

            // Background is created before Fill so the fill draws on top of it.
            background = Layer("Background");
            fill = Layer("Fill");
            fill.type = Image.Type.Filled;
            fill.fillMethod = Image.FillMethod.Vertical;
            fill.fillOrigin = (int)Image.OriginVertical.Bottom;
            // The rail meter mirrors the icon on the bar's right edge; for a size of 32 it is 36.8
            // tall and about 16.9 wide.
            float railSize = size * 1.15f;
            railPanel = new GameObject("V1RailcannonMeter", typeof(RectTransform));
            var rail = (RectTransform)railPanel.transform;
            rail.SetParent(bar, false);
            rail.anchorMin = rail.anchorMax = new Vector2(1f, 0.5f);
            rail.pivot = new Vector2(0f, 0.5f);
            rail.anchoredPosition = new Vector2(size * 0.15f, 0f);
            rail.sizeDelta = new Vector2(railSize * 0.46f, railSize);
            Image plate = railPanel.AddComponent<Image>();
            plate.sprite = V1SoundtrackSprite("Assets/Textures/UI/Controls/Round_FillLarge.png");
            plate.type = Image.Type.Sliced;
            plate.color = new Color(0f, 0f, 0f, 0.5f);
            plate.raycastTarget = false;
            Sprite bolt = V1SoundtrackSprite("Assets/Textures/UI/lightningboltbigvector.png");
            // The dark copy of the bolt is added before the filled one so it shows through the
            // unfilled part.
            RailLayer("Background", bolt).color = new Color(0f, 0f, 0f, 0.68f);
            railBolt = RailLayer("Bolt", bolt);
            railBolt.type = Image.Type.Filled;
            railBolt.fillMethod = Image.FillMethod.Vertical;
            railBolt.fillOrigin = (int)Image.OriginVertical.Bottom;
            // Starts hidden; UpdateRail shows it only while a Railcannon is owned.
            railPanel.SetActive(false);
            return true;
        }

        private Image RailLayer(string name, Sprite sprite)
        {
            var child = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)child.transform;
            rt.SetParent(railPanel.transform, false);
            rt.anchorMin = new Vector2(0.108695656f, 0.05f);
            rt.anchorMax = new Vector2(0.8913044f, 0.95f);
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            Image image = child.AddComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            image.raycastTarget = false;
            return image;
        }

        private Image Layer(string name)
        {
            var child = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)child.transform;
            rt.SetParent(panel.transform, false);
            // Stretches to fill the icon panel; preserveAspect keeps the sprite's shape, and with
            // raycastTarget off the image does not catch pointer events.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            Image image = child.AddComponent<Image>();
            image.preserveAspect = true;
            image.raycastTarget = false;
            return image;
        }
    }
}
