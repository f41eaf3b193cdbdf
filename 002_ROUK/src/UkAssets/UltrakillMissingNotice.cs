using System.Collections;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace ROUK.UkAssets
{
    /// <summary>
    /// V1's models, sounds and effects load straight from ULTRAKILL, so without it
    /// they're missing. Say so, once, on the main menu.
    /// </summary>
    internal static class UltrakillMissingNotice
    {
        /// <summary>
        /// Keeps the notice to once per session even though the main menu starts again after every
        /// run.
        /// </summary>
        private static bool shown;

        public static void Init()
        {
            R2API.LanguageAPI.Add("ROUK_NO_ULTRAKILL_TITLE", "ULTRAKILL not found");
            R2API.LanguageAPI.Add("ROUK_NO_ULTRAKILL_DESC",
                "Risk of ULTRAKILL loads V1's models, sounds and effects from your own copy of ULTRAKILL, and couldn't find it on this PC.\n\n" +
                "Install ULTRAKILL through Steam, or set its folder in the mod's config (<style=cIsUtility>General > UltrakillPath</style>), then restart the game.");
            R2API.LanguageAPI.Add("ROUK_NO_ULTRAKILL_OK", "OK");

            On.RoR2.UI.MainMenu.MainMenuController.StartManaged += (orig, self) =>
            {
                orig(self);
                // Find is cached, so returning to the menu does not search the disk again.
                if (!shown && UltrakillLocator.Find() == null)
                {
                    // Set before the coroutine starts so a second menu start cannot queue a second
                    // dialog.
                    shown = true;
                    Plugin.Instance.StartCoroutine(Show());
                }
            };
        }

        private static IEnumerator Show()
        {
            // a beat for the main menu to finish building, then wait until
            // no other dialog is open
            yield return new WaitForSeconds(1f);
            while (SimpleDialogBox.instancesList.Count > 0) yield return null;

            SimpleDialogBox box = SimpleDialogBox.Create(null);
            box.headerToken = new SimpleDialogBox.TokenParamsPair("ROUK_NO_ULTRAKILL_TITLE");
            box.descriptionToken = new SimpleDialogBox.TokenParamsPair("ROUK_NO_ULTRAKILL_DESC");
            box.AddCancelButton("ROUK_NO_ULTRAKILL_OK");
            // keep the dialog under the main canvas
            if (RoR2Application.instance && RoR2Application.instance.mainCanvas)
                box.rootObject.transform.SetParent(RoR2Application.instance.mainCanvas.transform);
        }
    }
}
