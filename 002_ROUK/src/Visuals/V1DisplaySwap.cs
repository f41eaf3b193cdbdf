/*
 * Builds a copy of the V1 model under this display object on Start, hides the object's own
 * renderers, and drops the copy in with a short slam that ends in a landing sound and effect.
 * LateUpdate then keeps the copy's materials in step with the selected skin and turns off any
 * renderer outside the copy that has come back on. Until v1Model is set, LateUpdate does nothing.
 */
using BepInEx.Logging;
using ROUK.Common;
using ROUK.UkAssets;
using RoR2;
using System.Linq;
using UnityEngine;

namespace ROUK.Visuals
{
	// Puts the V1 rig in place of the loader character on the character select screen.
	public class V1DisplaySwap : MonoBehaviour
	{
		private GameObject v1Model;
		private ModelSkinController skins;
		/// <summary>
		/// Null until the first skin is applied, so the first LateUpdate with a model always
		/// applies one.
		/// </summary>
		private bool? shownV2;

		private void LateUpdate()
		{
			if (!v1Model) return;
			if (!skins) skins = GetComponentInChildren<ModelSkinController>();
			// With no skin controller found this counts as the V1 skin.
			bool v2 = skins && skins.currentSkinIndex == (int)V1Skins.V2;

			if (shownV2 != v2)
			{
				shownV2 = v2;
				V1Skins.Apply(v1Model, v2);
			}
			// The skin controller re-enables the body's own renderers
			foreach (Renderer r in GetComponentsInChildren<Renderer>())
				if (r.enabled && !r.transform.IsChildOf(v1Model.transform)) r.enabled = false;
		}

		private const float SlamSeconds = 0.25f;
		private const float SlamHeight = 6f;

		private System.Collections.IEnumerator SlamIn(Transform model)
		{
			// Unscaled time keeps the drop moving even when the game's time scale is zero, and the
			// loop ends early if the holder is destroyed.
			for (float t = 0f; t < SlamSeconds && model; t += Time.unscaledDeltaTime)
			{
				float f = t / SlamSeconds;
				// The height eases from 6 down to 0 as 6·(1−f²); halfway through (f = 0.5) the
				// holder is still at 4.5, so the fall speeds up toward the ground.
				model.localPosition = Vector3.up * SlamHeight * (1f - f * f);
				yield return null;
			}
			if (!model) yield break;
			model.localPosition = Vector3.zero;
			V1Sound.Play("Play_loader_R_variant_slam#SlamLand", gameObject, 1f, 1f, false);
			if (V1Assets.groundSlamEffect)
				EffectManager.SpawnEffect(V1Assets.groundSlamEffect, new EffectData { origin = transform.position, scale = 1.5f }, false);
		}

		private void Start()
		{
			if (!UkV1Prefabs.available) return;
			try
			{
				Transform source = UkV1Prefabs.Find("GroundCheck/v1_combined");
				if (!source) return;

				CharacterModel ownModel = GetComponentInChildren<CharacterModel>();
				if (ownModel) ownModel.baseRendererInfos = new CharacterModel.RendererInfo[0];
				// This runs before the copy is instantiated, so only the original renderers are
				// switched off.
				foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) r.enabled = false;

				// The model hangs from a child holder, which the slam moves
				var holder = new GameObject("V1DisplayHolder").transform;
				holder.SetParent(transform, false);
				GameObject model = Instantiate(source.gameObject, holder);
				this.v1Model = model;
				UkV1Prefabs.Sanitize(model, base.gameObject.layer, false, false, false, false);
				UkV1Prefabs.ConvertToHG(model);
				model.transform.localRotation = Quaternion.identity;
				Transform hat = model.transform.Find("metarig/spine/spine.001/spine.002/spine.003/spine.004/spine.005/spine.006/Seasonal Hats (1)");
				if (hat) hat.gameObject.SetActive(false);

				const float scale = 0.52f;
				model.transform.localPosition = Vector3.zero;
				model.transform.localScale = source.localScale;
				// The copy keeps the source's own scale, and the holder shrinks it by a further
				// 0.52.
				holder.localScale = Vector3.one * scale;

				// Of the weapons held in the right hand or forearm, only the revolver stays
				// visible.
				foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
					foreach (string weapon in UkV1Prefabs.ThirdPersonWeaponNames)
						if (t.name == weapon && t.parent && (t.parent.name == "hand.R" || t.parent.name == "forearm.R"))
							t.gameObject.SetActive(weapon == "StandardRevolver_NewArm");

				var animator = model.GetComponent<Animator>();
				if (animator)
				{
					animator.enabled = true;
					animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
					animator.applyRootMotion = false; // the slam is driven from code
					var safe = new SafeAnimator(animator);
					safe.Bool("BigWeapon", false);
					safe.Trigger("ChangeWeapon");
				}

				Transform held = model.GetComponentsInChildren<Transform>(true)
					.FirstOrDefault(x => x.name == "StandardRevolver_NewArm");
				Plugin.Log.LogInfo("V1 display: revolver " + (held == null ? "missing" : held.gameObject.activeInHierarchy + " under " + held.parent.name)
					+ ", animator " + (animator ? animator.runtimeAnimatorController?.name ?? "no controller" : "none"));
				Plugin.Log.LogInfo(string.Format("V1 display model at {0} scale {1} renderers {2}",
					model.transform.position, model.transform.lossyScale, model.GetComponentsInChildren<Renderer>().Length));
				// The holder is animated rather than the model, so the model's zeroed local
				// position is left alone.
				StartCoroutine(SlamIn(holder));
			}
			catch (System.Exception e)
			{
				Plugin.Log.LogError("Failed to build V1's display model: " + e);
			}
		}
	}
}
