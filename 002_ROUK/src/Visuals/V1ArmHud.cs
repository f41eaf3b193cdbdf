/*
 * For the locally controlled player only, this component hangs two UI panels off the HUD's health
 * bar: an arm icon whose vertical fill tracks the wait until the next punch, and a railcannon
 * charge meter. Ensure adds it to a body, and Awake caches the sibling controllers. LateUpdate
 * builds the panels lazily, retrying every frame until a HUD aimed at this body exists, then
 * refreshes both each frame. OnDestroy removes the panels, because they are parented under the HUD
 * rather than under this object.
 */
using ROUK.Arms;
using ROUK.Music;
using ROUK.Weapons;
using R2API;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace ROUK.Visuals
{
    /// <summary>
    /// An arm icon beside the health bar that fills up (dimmed) while that arm
    /// can't punch, and goes full colour the moment a punch is ready. A second panel
    /// shows the railcannon's charge while one is owned.
    ///
    /// Readiness is <see cref="V1ArmController.NextPunchIn"/>.
    /// </summary>
    public class V1ArmHud : MonoBehaviour
    {
        const string FeedbackerIcon = "Assets/Textures/UI/ArmFeedbacker.png";
        const string KnuckleIcon = "Assets/Textures/UI/ArmKnuckleblaster.png";

        CharacterBody body;
        V1ArmController arms;
        HUD hud;
        GameObject panel;
        Image background;
        Image fill;
        V1WeaponController weapons;
        GameObject railPanel;
        Image railBolt;
        bool railWasFull;
        float railFlash;
        static readonly Color RailCharging = new Color(1f, 0.24f, 0.24f);
        static readonly Color RailFull = new Color(0.25f, 0.91f, 1f);

        public static void Ensure(CharacterBody body)
        {
            // A null body or an existing V1ArmHud returns early, so calling this every frame adds
            // at most one component.
            if (!body || body.GetComponent<V1ArmHud>()) return;
            body.gameObject.AddComponent<V1ArmHud>();
        }

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            arms = GetComponent<V1ArmController>();
            weapons = GetComponent<V1WeaponController>();
        }

        void OnDestroy()
        {
            // Both panels live under the HUD's health bar, so destroying this object would not
            // remove them on its own.
            if (panel) Destroy(panel);
            if (railPanel) Destroy(railPanel);
        }

        void LateUpdate()
        {
            if (!body || !arms || !body.hasEffectiveAuthority || !body.isPlayerControlled) return;
            // If Build fails, panel stays null and the next LateUpdate tries again.
            if (!panel && !Build()) return;

            bool alive = body.healthComponent && body.healthComponent.alive;
            panel.SetActive(alive);
            // This runs before the alive check, so a dead body also hides the rail meter.
            UpdateRail(alive);
            if (!alive) return;

            // The sprites are reassigned only when the arm changes, not every frame.
            if (arms.arm != shownArm)
            {
                shownArm = arms.arm;
                Sprite icon = V1SoundtrackSprite(shownArm == ArmType.Knuckleblaster ? KnuckleIcon : FeedbackerIcon);
                background.sprite = icon;
                fill.sprite = icon;
            }

            // A Knuckleblaster takes entry 2 of variantColors, and any other arm takes entry 0.
            Color accent = V1WeaponScreens.variantColors[shownArm == ArmType.Knuckleblaster ? 2 : 0];
            float readiness = Readiness();
            fill.fillAmount = readiness;
            // Full accent once you can strike, dimmed while still waiting.
            fill.color = readiness >= 1f ? accent : accent * new Color(0.6f, 0.6f, 0.6f, 1f);
            // Only RGB is scaled, so alpha stays 1 and the background is a darker but opaque copy
            // of the accent.
            background.color = accent * new Color(0.2f, 0.2f, 0.2f, 1f);
        }

        /// <summary>
        /// Share of the current wait already elapsed. The longest wait seen since the
        /// arm was last ready is taken as the total, so the fill starts empty the instant
        /// a punch lands.
        /// </summary>
        float waitTotal;

        /// <summary>
        /// Example: a punch leaves a 0.8 s wait, so waitTotal becomes 0.8 and the fill is 0. With
        /// 0.2 s left the fill is 1 - 0.2/0.8 = 0.75. Whenever wait is positive, waitTotal is at
        /// least wait, so the division never sees zero.
        /// </summary>
        float Readiness()
        {
            float wait = arms.NextPunchIn();
            if (wait <= 0f)
            {
                waitTotal = 0f;
                return 1f;
            }
            if (wait > waitTotal) waitTotal = wait;
            return 1f - wait / waitTotal;
        }

        void UpdateRail(bool alive)
        {
            // railPanel exists only after Build has succeeded.
            if (!railPanel) return;
            bool owns = false;
            // The scan stops at the first Railcannon found in any slot.
            if (alive && weapons)
                for (int slot = 0; slot < WeaponCatalog.slots.Length && !owns; slot++)
                    foreach (WeaponDef w in weapons.Owned(slot))
                        if (w.type == WeaponType.Railcannon) { owns = true; break; }
            railPanel.SetActive(owns);
            if (!owns) return;
            bool full = weapons.charges.HasUnit(WeaponCharges.Pool.Railcannon);
            // The flash starts at 1 on the frame the pool becomes full and then drains by 1 per
            // second. During that time the bolt fades from white toward RailFull.
            if (full && !railWasFull) railFlash = 1f;
            railWasFull = full;
            railFlash = Mathf.MoveTowards(railFlash, 0f, Time.deltaTime);
            // While charging, the bolt fills from the bottom by the pool's fraction and is drawn
            // in RailCharging.
            railBolt.fillAmount = full ? 1f : weapons.charges.Fraction(WeaponCharges.Pool.Railcannon);
            railBolt.color = full ? Color.Lerp(RailFull, Color.white, railFlash) : RailCharging;
        }

        static Sprite V1SoundtrackSprite(string path) => V1Soundtrack.Sprite(path);

        /// <summary>
        /// The starting value is a cast of -1, so the first comparison in LateUpdate finds a
        /// mismatch and loads the sprites.
        /// </summary>
        ArmType shownArm = (ArmType)(-1);

        bool Build()
        {
            if (!hud)
            {
                // The HUD found here is cached, so the search only repeats while no match has been
                // found.
                foreach (HUD h in HUD.readOnlyInstanceList)
                    if (h && h.targetBodyObject == gameObject) { hud = h; break; }
            }
            if (!hud || !hud.healthBar) return false;

            RectTransform healthBar = (RectTransform)hud.healthBar.transform;
            // Example: a 20 px bar gives 20 × 1.6 = 32 px, and a 10 px bar gives 16, which is
            // raised to the 24 px minimum.
            float size = Mathf.Max(healthBar.rect.height * 1.6f, 24f);

            panel = new GameObject("V1ArmIcon", typeof(RectTransform));
            RectTransform rt = (RectTransform)panel.transform;
            rt.SetParent(healthBar, false);
            rt.anchorMax = rt.anchorMin = new Vector2(0f, 0.5f);
            // The anchor is the bar's left middle and the pivot is the icon's right edge, so the
            // icon sits left of the bar with a gap of 15% of its size.
            rt.pivot = new Vector2(1f, 0.5f);
            rt.anchoredPosition = new Vector2(-size * 0.15f, 0f);
            rt.sizeDelta = new Vector2(size, size);

            // A dimmed copy behind, the coloured copy filled over it.
            background = Layer("Background");
            fill = Layer("Fill");
            // Filled bottom-up, so "ready" is visibly complete.
            fill.type = Image.Type.Filled;
            fill.fillMethod = Image.FillMethod.Vertical;
            fill.fillOrigin = (int)Image.OriginVertical.Bottom;

            float pillSize = size * 1.15f;
            railPanel = new GameObject("V1RailcannonMeter", typeof(RectTransform));
            RectTransform pillRt = (RectTransform)railPanel.transform;
            pillRt.SetParent(healthBar, false);
            // This mirrors the icon's placement on the bar's right edge.
            pillRt.anchorMax = pillRt.anchorMin = new Vector2(1f, 0.5f);
            pillRt.pivot = new Vector2(0f, 0.5f);
            pillRt.anchoredPosition = new Vector2(size * 0.15f, 0f);
            // The pill is 0.46 times as wide as it is tall.
            pillRt.sizeDelta = new Vector2(pillSize * 0.46f, pillSize);
            Image pill = railPanel.AddComponent<Image>();
            pill.sprite = V1SoundtrackSprite("Assets/Textures/UI/Controls/Round_FillLarge.png");
            pill.type = Image.Type.Sliced;
            pill.color = new Color(0f, 0f, 0f, 0.5f);
            pill.raycastTarget = false;
            Sprite bolt = V1SoundtrackSprite("Assets/Textures/UI/lightningboltbigvector.png");
            RailLayer("Background", bolt).color = new Color(0f, 0f, 0f, 0.68f);
            railBolt = RailLayer("Bolt", bolt);
            railBolt.type = Image.Type.Filled;
            railBolt.fillMethod = Image.FillMethod.Vertical;
            railBolt.fillOrigin = (int)Image.OriginVertical.Bottom;
            // The meter stays hidden until UpdateRail finds a railcannon.
            railPanel.SetActive(false);
            return true;
        }

        Image RailLayer(string name, Sprite sprite)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(railPanel.transform, false);
            // The bolt is inset by 5/46 of the pill's width on each side and by 5% at the top and
            // bottom.
            rt.anchorMin = new Vector2(5f / 46f, 0.05f);
            rt.anchorMax = new Vector2(41f / 46f, 0.95f);
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            Image img = go.AddComponent<Image>();
            img.sprite = sprite;
            img.preserveAspect = true;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// Each layer stretches over the whole panel. Later siblings draw on top, so Fill, created
        /// after Background, covers it.
        /// </summary>
        Image Layer(string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(panel.transform, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            Image img = go.AddComponent<Image>();
            img.preserveAspect = true;
            img.raycastTarget = false;
            return img;
        }
    }
}
