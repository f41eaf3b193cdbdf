using System;
using System.Collections.Generic;
using System.Reflection;
using RoR2;
using UnityEngine;

namespace ROUK.Visuals
{
	// Oil reads as a dark overlay on the body, keyed to the ROUK gasoline stack count: each model
	// gets its own copy of CharacterModel.clayGooMaterial, whose opacity follows the stacks, and
	// it is appended to the model's overlays every time the model rebuilds them.
	internal class OilDarkening : MonoBehaviour
	{
		private static OilDarkening instance;
		// Turns the overlay off.
		internal static bool debugOff;

		public static void Init()
		{
			// Init may be called more than once; the guard keeps the hook from being subscribed
			// twice.
			if (instance)
				return;
			GameObject host = new GameObject("ROUK_OilDarkening");
			UnityEngine.Object.DontDestroyOnLoad(host);
			instance = host.AddComponent<OilDarkening>();
			// After the model has rebuilt its overlay list, add the oil overlay if there is room.
			On.RoR2.CharacterModel.UpdateOverlays += (orig, self) =>
			{
				// The model's own rebuild runs first and fills the overlay list, so the oil
				// overlay is appended after it every time.
				orig(self);
				if (debugOff || !self || !self.body || !overlays.TryGetValue(self, out Material overlay) || !overlay)
					return;
				if (self.body.GetBuffCount(Projectiles.V1Gasoline.soaked) <= 0)
					return;
				Material[] current = currentOverlays?.GetValue(self) as Material[];
				if (current == null || activeOverlayCount == null)
					return;
				int count = (int)activeOverlayCount.GetValue(self);
				// The overlay array has a fixed length. With no free slot the oil overlay is left
				// out, and it is never added twice.
				if (count < current.Length && Array.IndexOf(current, overlay, 0, count) < 0)
				{
					current[count] = overlay;
					activeOverlayCount.SetValue(self, count + 1);
					materialsDirty?.SetValue(self, true);
				}
			};
		}

		// The stack count currently shown on the body's model.
		internal static int DebugStacks(CharacterBody b)
		{
			CharacterModel m = Model(b);
			return instance && m && instance.shown.TryGetValue(m, out int n) ? n : 0;
		}

		private static CharacterModel Model(CharacterBody b) =>
			b && b.modelLocator && b.modelLocator.modelTransform
				? b.modelLocator.modelTransform.GetComponent<CharacterModel>()
				: null;

		private void LateUpdate()
		{
			BuffDef soaked = Projectiles.V1Gasoline.soaked;
			if (!soaked)
				return;
			// Only does assignment work when a model's stack count changes.
			foreach (CharacterBody b in CharacterBody.readOnlyInstancesList)
				if (b)
				{
					int stacks = b.GetBuffCount(soaked);
					CharacterModel m = Model(b);
					int prev = 0;
					if (m)
						shown.TryGetValue(m, out prev);
					// A model with no recorded stacks counts as 0, so an unsoaked body does no
					// work.
					if (m && stacks != prev)
					{
						if (stacks > 0)
						{
							shown[m] = stacks;
							if (!overlays.TryGetValue(m, out Material mat) || !mat)
							{
								if (!CharacterModel.clayGooMaterial)
									continue;
								overlays[m] = mat = new Material(CharacterModel.clayGooMaterial) { name = "matV1GasolineOverlay" };
							}
							// Example: 5 stacks gives t = 0.25, and 20 or more stacks give t = 1.
							Thickness(mat, Mathf.Clamp01(stacks / 20f));
						}
						else
						{
							shown.Remove(m);
							if (overlays.TryGetValue(m, out Material mat) && mat)
								Destroy(mat);
							overlays.Remove(m);
						}
						// Makes the model rebuild its overlays, so the hook adds the oil overlay
						// or leaves it out.
						m.forceUpdate = true;
					}
				}
			// Sweep overlays whose model has been destroyed.
			List<CharacterModel> dead = null;
			// Destroyed models are collected first, because the dictionary can't be changed while
			// it is enumerated.
			foreach (KeyValuePair<CharacterModel, Material> pair in overlays)
				if (!pair.Key)
					(dead ??= new List<CharacterModel>()).Add(pair.Key);
			if (dead != null)
				foreach (CharacterModel m in dead)
				{
					if (overlays[m])
						Destroy(overlays[m]);
					overlays.Remove(m);
					shown.Remove(m);
				}
		}

		// Opacity and boost follow the stack count, from 15% of clayGoo's values up to the full ones.
		private static void Thickness(Material mat, float t)
		{
			Material src = CharacterModel.clayGooMaterial;
			foreach (string name in new[] { "_TintColor", "_Color" })
				if (src.HasProperty(name))
				{
					Color c = src.GetColor(name);
					// The colour stays and only alpha is scaled. For example, t = 0.25 gives 0.15
					// + 0.85 * 0.25 = 0.3625 of the source alpha.
					mat.SetColor(name, new Color(c.r, c.g, c.b, c.a * Mathf.Lerp(0.15f, 1f, t)));
				}
			foreach (string name in new[] { "_AlphaBoost", "_Boost", "_AlphaBias" })
				if (src.HasProperty(name))
					mat.SetFloat(name, src.GetFloat(name) * Mathf.Lerp(0.15f, 1f, t));
		}

		private readonly Dictionary<CharacterModel, int> shown = new Dictionary<CharacterModel, int>();
		private static readonly Dictionary<CharacterModel, Material> overlays = new Dictionary<CharacterModel, Material>();
		private static readonly BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
		private static readonly FieldInfo currentOverlays = typeof(CharacterModel).GetField("currentOverlays", Private);
		private static readonly FieldInfo activeOverlayCount = typeof(CharacterModel).GetField("activeOverlayCount", Private);
		private static readonly FieldInfo materialsDirty = typeof(CharacterModel).GetField("materialsDirty", Private);
	}
}
