/*
 * Registers V1's rebindable controls with the Rebindables mod and adds their display names to the
 * language table. The fields hold the registered binds, which gameplay code reads through Get.
 * Init registers them in the exact reverse of the order All lists them. Get turns a missing input
 * bank into an empty button state, so callers need no null check.
 */
using RoR2;
using UnityEngine;
using Rewired;
using Rebindables;
using System.Linq;
using R2API;

namespace ROUK
{
    internal static class V1Keybinds
    {
        public static ModKeybind Slide;
        public static ModKeybind Punch;
        public static ModKeybind PunchFeedbacker;
        public static ModKeybind PunchKnuckleblaster;
        public static ModKeybind SwitchArm;
        public static ModKeybind ToggleCamera;
        /// <summary>
        /// Fixed at five weapon slots and three variations. Init's loops and name arrays assume
        /// exactly these sizes.
        /// </summary>
        public static readonly ModKeybind[] Weapons = new ModKeybind[5];
        public static readonly ModKeybind[] Variations = new ModKeybind[3];
        public static ModKeybind NextWeapon;
        public static ModKeybind PreviousWeapon;
        public static ModKeybind LastWeapon;
        public static ModKeybind NextVariation;
        public static ModKeybind PreviousVariation;

        /// <summary>
        /// Passed as the third ModKeybind argument for binds that have no default controller
        /// action. It is paired with (KeyCode)0, which is KeyCode.None, so these start with no key
        /// at all.
        /// </summary>
        private const int Unbound = -1;

        // every bind, for the rebind screen
        public static ModKeybind[] All => new[] { Slide, Punch, PunchFeedbacker, PunchKnuckleblaster, SwitchArm }
            .Concat(Weapons).Concat(new[] { NextWeapon, PreviousWeapon, LastWeapon, NextVariation, PreviousVariation })
            .Concat(Variations).Concat(new[] { ToggleCamera }).ToArray();

        /// <summary>
        /// Every label token must be added before or alongside its registration and spelled exactly
        /// as passed to ModKeybind. For example, i = 0 adds "ROUK_KEY_WEAPON1" with the label "V1
        /// Weapon 1 (Revolver)".
        /// </summary>
        public static void Init()
        {
            LanguageAPI.Add("ROUK_KEY_SLIDE", "V1 Slide / Slam");
            LanguageAPI.Add("ROUK_KEY_PUNCH", "V1 Punch");
            LanguageAPI.Add("ROUK_KEY_PUNCHFEEDBACKER", "V1 Punch (Feedbacker)");
            LanguageAPI.Add("ROUK_KEY_PUNCHKNUCKLEBLASTER", "V1 Punch (Knuckleblaster)");
            LanguageAPI.Add("ROUK_KEY_SWITCHARM", "V1 Switch Arm");
            LanguageAPI.Add("ROUK_KEY_CAMERA", "V1 Toggle First/Third Person");
            string[] weaponNames = { "Revolver", "Shotgun", "Nailgun", "Railcannon", "Rocket Launcher" };
            for (int i = 0; i < 5; i++)
                LanguageAPI.Add("ROUK_KEY_WEAPON" + (i + 1), $"V1 Weapon {i + 1} ({weaponNames[i]})");
            LanguageAPI.Add("ROUK_KEY_NEXTWEAPON", "V1 Next Weapon");
            LanguageAPI.Add("ROUK_KEY_PREVWEAPON", "V1 Previous Weapon");
            LanguageAPI.Add("ROUK_KEY_LASTWEAPON", "V1 Last Used Weapon");
            LanguageAPI.Add("ROUK_KEY_NEXTVARIATION", "V1 Next Variation");
            LanguageAPI.Add("ROUK_KEY_PREVVARIATION", "V1 Previous Variation");
            string[] variationNames = { "Blue", "Green", "Red" };
            for (int i = 0; i < 3; i++)
                LanguageAPI.Add("ROUK_KEY_VARIATION" + (i + 1), $"V1 Variation {i + 1} ({variationNames[i]})");

            // Registered first, so it shows last, matching the end of All.
            ToggleCamera = RebindAPI.RegisterModKeybind(new ModKeybind("ROUK_KEY_CAMERA", KeyCode.V, 13));

            // Counts down from 2 to 0, so Variation 3 is registered before Variation 1 and the
            // list shows 1, 2, 3.
            for (int i = 2; i >= 0; i--)
                Variations[i] = RebindAPI.RegisterModKeybind(new ModKeybind("ROUK_KEY_VARIATION" + (i + 1), (KeyCode)0, Unbound));
            // previous first so it ends up after next in the list
            PreviousVariation = RebindAPI.RegisterModKeybind(new ModKeybind("ROUK_KEY_PREVVARIATION", (KeyCode)0, Unbound));
            NextVariation = RebindAPI.RegisterModKeybind(new ModKeybind("ROUK_KEY_NEXTVARIATION", (KeyCode)0, Unbound));
            LastWeapon = RebindAPI.RegisterModKeybind(new ModKeybind("ROUK_KEY_LASTWEAPON", (KeyCode)0, Unbound));
            PreviousWeapon = RebindAPI.RegisterModKeybind(new ModKeybind("ROUK_KEY_PREVWEAPON", (KeyCode)0, Unbound));
            NextWeapon = RebindAPI.RegisterModKeybind(new ModKeybind("ROUK_KEY_NEXTWEAPON", (KeyCode)0, Unbound));

            // defaults replicate the original hardcoded playmode actions
            KeyCode[] weaponKeys = { KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4, KeyCode.Alpha5 };
            // These defaults pair by index with weaponKeys. Weapon 5 uses 12, so the values are
            // not a simple sequence.
            int[] weaponActions = { 16, 17, 18, 19, 12 };
            // Again in descending order, so Weapon 1 comes out on top and lines up with
            // Weapons[0].
            for (int i = 4; i >= 0; i--)
                Weapons[i] = RebindAPI.RegisterModKeybind(new ModKeybind("ROUK_KEY_WEAPON" + (i + 1), weaponKeys[i], weaponActions[i]));

            SwitchArm = RebindAPI.RegisterModKeybind(new ModKeybind("ROUK_KEY_SWITCHARM", KeyCode.G, 9));
            PunchKnuckleblaster = RebindAPI.RegisterModKeybind(new ModKeybind("ROUK_KEY_PUNCHKNUCKLEBLASTER", (KeyCode)0, Unbound));
            PunchFeedbacker = RebindAPI.RegisterModKeybind(new ModKeybind("ROUK_KEY_PUNCHFEEDBACKER", (KeyCode)0, Unbound));
            Punch = RebindAPI.RegisterModKeybind(new ModKeybind("ROUK_KEY_PUNCH", KeyCode.F, 15));
            // Registered last, so it heads the list, as All starts with Slide.
            Slide = RebindAPI.RegisterModKeybind(new ModKeybind("ROUK_KEY_SLIDE", KeyCode.LeftControl, 7));
        }

        /// <summary>
        /// When the bank is missing or destroyed, Unity's bool conversion fails and the result is a
        /// default ButtonState. It then reads as not pressed, instead of throwing.
        /// </summary>
        public static InputBankTest.ButtonState Get(InputBankTest bank, ModKeybind bind)
        {
            if (!bank)
                return new InputBankTest.ButtonState();
            return bank.GetButtonState(bind);
        }
    }
}
