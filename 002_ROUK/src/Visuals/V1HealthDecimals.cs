/*
 * Rewrites the health bar readout with two decimals for bodies that have a V1Motor and blood
 * healing, after the game's own Update has drawn its whole-number value. On a sprite readout it
 * builds a digit list with a marker where the point goes, lets the game's number manager draw it,
 * then swaps the marked images for a dot sprite cut from the colon sprite. On a text readout it
 * writes formatted strings instead. A per-bar entry in shown both skips redraws when the
 * hundredths are unchanged and marks bars that need their plain readout restored once they stop
 * qualifying.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using RoR2;
using RoR2.UI;
using R2API;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using ROUK.Style;
using ROUK.Movement;

namespace ROUK.Visuals
{
    // makes the healthbar read to 2 decimal places instead of rounding the numbers up
    internal static class V1HealthDecimals
    {
        /// <summary>
        /// looked up by reflection; if any lookup comes back null, the ?. calls below skip that
        /// step instead of throwing.
        /// </summary>
        static readonly FieldInfo spriteNumbersField = typeof(HealthBar).GetField("spriteAsNumberManager",
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        static readonly FieldInfo colonField = typeof(SpriteAsNumberManager).GetField("colonSprite",
            BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly FieldInfo imagesField = typeof(SpriteAsNumberManager).GetField("imageList",
            BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly FieldInfo charTypesField = typeof(SpriteAsNumberManager).GetField("charTypeList",
            BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly MethodInfo updateSizes = typeof(SpriteAsNumberManager).GetMethod("UpdateSpriteSizes",
            BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly MethodInfo rebuildLayout = typeof(SpriteAsNumberManager).GetMethod("RebuildLayout",
            BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// keyed by colon sprite; a failed cut is stored as null too, so it is not retried every
        /// frame.
        /// </summary>
        static readonly Dictionary<Sprite, Sprite> dots = new Dictionary<Sprite, Sprite>();

        // the value each bar last drew - skip rebuilding when nothing changed
        static readonly Dictionary<HealthBar, (int cur, int max)> shown = new Dictionary<HealthBar, (int, int)>();

        /// <summary>
        /// put into the digit list where the decimal point belongs, then searched for afterwards to
        /// find which images to turn into dots.
        /// </summary>
        private const int Colon = -1111;

        public static void Init()
        {
            // orig runs first so the game's value is drawn and then overwritten; errors are only
            // logged so the bar keeps updating.
            On.RoR2.UI.HealthBar.Update += (orig, self) =>
            {
                orig(self);
                try { Apply(self); }
                catch (Exception e) { Plugin.Log.LogWarning("ROUK: health decimals: " + e.Message); }
            };
        }

        static int Hundredths(float value)
        {
            // rounds up like the game but with a small tolerance for float error: 12.3f gives
            // 1229.999 and ceils to 1230, while 12.301 gives 1230.099 and ceils to 1231.
            return Mathf.CeilToInt(value * 100f - 0.001f);
        }

        internal static string Format(float value)
        {
            // invariant culture keeps a dot rather than a comma, e.g. 12.301 becomes "12.31".
            return (Hundredths(value) / 100f).ToString("0.00", CultureInfo.InvariantCulture);
        }

        static void Apply(HealthBar bar)
        {
            CharacterBody body = bar == null || bar.source == null ? null : bar.source.body;

            var numbers = bar == null ? null : spriteNumbersField?.GetValue(bar) as SpriteAsNumberManager;

            if (body == null || body.GetComponent<V1Motor>() == null || !V1BloodPassives.HasBloodHealing(bar.source.gameObject))
            {
                // Remove is true only for a bar that was showing decimals, so the whole-number
                // readout is written back once and not every frame.
                if (bar != null && shown.Remove(bar) && bar.source != null) // hand the readout back
                {
                    int curHp = Mathf.CeilToInt(bar.source.combinedHealth);
                    int maxHp = Mathf.CeilToInt(bar.source.fullHealth);
                    if (numbers != null) numbers.SetHitPointValues(curHp, maxHp);
                    else // is the older, text readout
                    {
                        if (bar.currentHealthText) bar.currentHealthText.text = curHp.ToString();
                        if (bar.fullHealthText) bar.fullHealthText.text = maxHp.ToString();
                    }
                }
                return;
            }

            float cur = bar.source.combinedHealth;
            float max = bar.source.fullHealth;

            if (numbers != null)
            {
                var key = (Hundredths(cur), Hundredths(max));
                // compares in hundredths, so changes below 0.01 don't trigger a rebuild.
                if (shown.TryGetValue(bar, out var last) && last.cur == key.Item1 && last.max == key.Item2) return; // nothing changed
                shown[bar] = key;
                DrawSprites(numbers, key.Item1, key.Item2);
            }
            else
            {
                // (0, 0) only marks the bar for the restore above; the text path compares strings
                // directly instead.
                shown[bar] = (0, 0);
                string curText = Format(cur), maxText = Format(max);
                if (bar.currentHealthText && bar.currentHealthText.text != curText) bar.currentHealthText.text = curText;
                if (bar.fullHealthText && bar.fullHealthText.text != maxText) bar.fullHealthText.text = maxText;
            }
        }

        static void DrawSprites(SpriteAsNumberManager numbers, int currentHundredths, int fullHundredths)
        {
            numbers.TrySetup();
            var list = new List<int>();
            // the list is filled from the right end, so the full value goes in first, then -3333,
            // then the current value.
            AddWithHundredths(numbers, fullHundredths, list);
            list.Add(-3333);
            AddWithHundredths(numbers, currentHundredths, list);
            numbers.UpdateSpriteObjectsWithListValues(list, 0);

            var colon = colonField?.GetValue(numbers) as Sprite;
            // no colon sprite means no dot, and the readout keeps the colon shape.
            var dot = colon ? DotFrom(colon) : null;
            var images = imagesField?.GetValue(numbers) as List<UnityEngine.UI.Image>;
            if (dot == null || images == null) return;

            var types = charTypesField?.GetValue(numbers) as System.Collections.IList;
            // the char type enum is only reachable by reflection, so its Number member is found by
            // name from an existing entry.
            object number = types != null && types.Count > 0 ? Enum.Parse(types[0].GetType(), "Number") : null;
            for (int i = 0; i < list.Count && i < images.Count; i++)
                if (list[i] == Colon && images[i])
                {
                    images[i].sprite = dot;
                    // retagged so that the size update below measures the dot slot as a number
                    // glyph.
                    if (number != null && i < types.Count) types[i] = number;
                }
            updateSizes?.Invoke(numbers, null);
            rebuildLayout?.Invoke(numbers, null);
        }

        // value's hundredths as digits, decimal point, whole part - negative numbers stay negative.
        static void AddWithHundredths(SpriteAsNumberManager numbers, int hundredths, List<int> list)
        {
            // digits go in least-significant first: 12345 adds 5, 4, Colon, then 123's digits;
            // -150 adds 0, 5, Colon, 1, then -2222.
            bool negative = hundredths < 0;
            hundredths = Mathf.Abs(hundredths);
            list.Add(hundredths % 10);
            list.Add(hundredths / 10 % 10);
            list.Add(Colon);
            numbers.LoadListWithDigitPositions(hundredths / 100, ref list, 0);
            if (negative) list.Add(-2222);
        }

        // the colon's shape with its upper half cleared, trimmed to the lower dot's width.
        internal static Sprite DotFrom(Sprite colon)
        {
            // also returns a cached null without trying again.
            if (dots.TryGetValue(colon, out var dot)) return dot;
            Sprite dotSprite = null;
            try
            {
                var tex = colon.texture;
                var rect = colon.textureRect;

                // copied through a render texture so the pixels can be read even when the source
                // texture isn't CPU-readable; the previously active target is restored afterwards.
                var blit = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32,
                    RenderTextureReadWrite.sRGB);
                Graphics.Blit(tex, blit);
                var prior = RenderTexture.active;
                RenderTexture.active = blit;
                var flat = new Texture2D(Mathf.RoundToInt(rect.width), Mathf.RoundToInt(rect.height),
                    TextureFormat.ARGB32, false);
                flat.ReadPixels(new Rect(rect.x, rect.y, flat.width, flat.height), 0, 0);
                RenderTexture.active = prior;
                RenderTexture.ReleaseTemporary(blit);

                var px = flat.GetPixels32();
                int first = flat.width, last = -1;
                for (int y = 0; y < flat.height; y++)
                    for (int x = 0; x < flat.width; x++)
                    {
                        // rows count from the bottom, so this clears the upper half and records
                        // the columns of the lower dot whose alpha is above 8.
                        if (y >= flat.height / 2) px[y * flat.width + x].a = 0;
                        else if (px[y * flat.width + x].a > 8)
                        {
                            first = Mathf.Min(first, x);
                            last = Mathf.Max(last, x);
                        }
                    }
                flat.SetPixels32(px);
                flat.Apply();
                flat.wrapMode = TextureWrapMode.Clamp;
                flat.filterMode = tex.filterMode;

                // nothing visible in the lower half, so the full width is kept.
                if (last < first)
                {
                    first = 0;
                    last = flat.width - 1;
                }
                // one pixel of padding on each side, clamped to the texture.
                first = Mathf.Max(0, first - 1);
                last = Mathf.Min(flat.width - 1, last + 1);
                // the colon's pixelsPerUnit keeps the dot at the same scale as the other glyphs.
                dotSprite = Sprite.Create(flat, new Rect(first, 0, last - first + 1, flat.height),
                    new Vector2(0.5f, 0.5f), colon.pixelsPerUnit);
                dotSprite.name = "ROUKDecimalPoint";
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("ROUK: couldn't make the decimal point: " + e.Message);
            }
            dots[colon] = dotSprite;
            return dotSprite;
        }
    }
}
