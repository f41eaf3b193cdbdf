using BepInEx.Logging;
using RoR2;
using UnityEngine;

namespace ROUK.Visuals
{
    /// <summary>
    /// Gives ROUK's display body the V1 mesh in place of its stock mesh, and switches
    /// between V1's two skins with the display's selected skin.
    /// </summary>
    public class V1DisplaySwap : MonoBehaviour
    {
        private GameObject v1Model;
        private ModelSkinController skins;
        private bool? shownV2;

        private void LateUpdate()
        {
            if (!v1Model)
            {
                // Without a V1 model there's nothing to swap to, so the stock renderers are left
                // alone.
                return; // A model was never built to swap in, keep the stock one
            }

            if (!skins)
            {
                // Retried every frame until the skin controller exists.
                skins = GetComponentInChildren<ModelSkinController>();
            }

            // Skin index 1 shows V2's look; any other index shows V1.
            bool wantV2 = skins && skins.currentSkinIndex == 1;
            if (shownV2 != wantV2)
            {
                shownV2 = wantV2;
                V1Skins.Apply(v1Model, wantV2);
            }

            // Only our own model should show: skin and loadout updates can bring the
            // stock mesh back.
            foreach (var r in GetComponentsInChildren<Renderer>())
                if (r.enabled && !r.transform.IsChildOf(v1Model.transform))
                    r.enabled = false;
        }

        private void Start()
        {
            if (!UkV1Prefabs.available) return;
            try
            {
                var combined = UkV1Prefabs.Find("GroundCheck/v1_combined");
                if (combined == null) return;

                var cm = GetComponentInChildren<CharacterModel>();
                if (cm != null)
                {
                    // Setting this tells RoR2's visibility logic not to toggle legacy renderers
                    cm.baseRendererInfos = new CharacterModel.RendererInfo[0];
                }

                // Find stock renderers and disable them cleanly
                foreach (var r in GetComponentsInChildren<Renderer>(true)) { r.enabled = false; }

                var model = Instantiate(combined.gameObject, transform);
                v1Model = model;
                UkV1Prefabs.Sanitize(model, gameObject.layer);
                UkV1Prefabs.ConvertToHG(model);
                model.transform.localRotation = Quaternion.identity;

                var hats = model.transform.Find("metarig/spine/spine.001/spine.002/spine.003/spine.004/spine.005/spine.006/Seasonal Hats (1)");
                if (hats != null) hats.gameObject.SetActive(false);

                // V1 is shown at a plausible size on the display.
                const float V1Scale = 0.52f;
                model.transform.localPosition = Vector3.zero;
                model.transform.localScale = combined.localScale * V1Scale;

                foreach (var t in model.GetComponentsInChildren<Transform>(true))
                {
                    // Only weapons directly under hand.R are toggled, and only the standard
                    // revolver stays shown.
                    foreach (var w in UkV1Prefabs.ThirdPersonWeaponNames)
                        if (t.name == w && t.parent && t.parent.name == "hand.R")
                            t.gameObject.SetActive(w == "StandardRevolver_NewArm");
                }
                
                Plugin.Log.LogInfo($"V1 display model at {model.transform.position} scale {model.transform.lossyScale} renderers {model.GetComponentsInChildren<Renderer>().Length}");
            }
            catch (System.Exception ex) { Plugin.Log.LogError($"Failed to build V1's display model: {ex}"); }
        }
    }
}
