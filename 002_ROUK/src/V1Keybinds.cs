using System;
using System.Collections.Generic;
using System.Linq;
using Rebindables;
using Rewired;
using RoR2;
using UnityEngine;

namespace ROUK
{
    /// <summary>
    /// V1's own rebindable keys via Rebindables. Unbound V1 moves do nothing until given a key.
    /// </summary>
    internal static class V1Keybinds
    {
        public static ModKeybind Slide, Punch, PunchFeedbacker, PunchKnuckleblaster, SwitchArm, ToggleCamera,
            NextWeapon, PreviousWeapon, LastWeapon, NextVariation, PreviousVariation;
        /// <summary>
        /// Weapons[i] is slot i+1 in weaponNames order: index 0 is the Revolver, index 4 the Rocket
        /// Launcher. Variations[i] is variation i+1.
        /// </summary>
        public static readonly ModKeybind[] Weapons = new ModKeybind[5];
        public static readonly ModKeybind[] Variations = new ModKeybind[3];

        /// <summary>The gamepad element given to keys that start out unbound.</summary>
        private const int Unbound = -1;

        /// <summary>Every V1 binding, for enumerating them.</summary>
        public static ModKeybind[] All => new ModKeybind[] { Slide, Punch, PunchFeedbacker, PunchKnuckleblaster, SwitchArm }
            .Concat(Weapons).Concat(new[] { NextWeapon, PreviousWeapon, LastWeapon, NextVariation, PreviousVariation })
            .Concat(Variations).Concat(new[] { ToggleCamera }).ToArray();

        /// <summary>
        /// Each LanguageAPI token below must match the token given to its ModKeybind, or the Rebind
        /// Controls list shows the raw token. The conflict hook is attached here with +=, so a
        /// second Init would stack it.
        /// </summary>
        public static void Init()
        {
            // Display names of V1's keys.
            R2API.LanguageAPI.Add("ROUK_KEY_SLIDE", "V1 Slide / Slam");
            R2API.LanguageAPI.Add("ROUK_KEY_PUNCH", "V1 Punch");
            R2API.LanguageAPI.Add("ROUK_KEY_PUNCHFEEDBACKER", "V1 Punch (Feedbacker)");
            R2API.LanguageAPI.Add("ROUK_KEY_PUNCHKNUCKLEBLASTER", "V1 Punch (Knuckleblaster)");
            R2API.LanguageAPI.Add("ROUK_KEY_SWITCHARM", "V1 Switch Arm");
            R2API.LanguageAPI.Add("ROUK_KEY_CAMERA", "V1 Toggle First/Third Person");
            string[] weaponNames = { "Revolver", "Shotgun", "Nailgun", "Railcannon", "Rocket Launcher" };
            for (int i = 0; i < 5; i++)
                R2API.LanguageAPI.Add("ROUK_KEY_WEAPON" + (i + 1), string.Format("V1 Weapon {0} ({1})", i + 1, weaponNames[i]));
            R2API.LanguageAPI.Add("ROUK_KEY_NEXTWEAPON", "V1 Next Weapon");
            R2API.LanguageAPI.Add("ROUK_KEY_PREVWEAPON", "V1 Previous Weapon");
            R2API.LanguageAPI.Add("ROUK_KEY_LASTWEAPON", "V1 Last Used Weapon");
            R2API.LanguageAPI.Add("ROUK_KEY_NEXTVARIATION", "V1 Next Variation");
            R2API.LanguageAPI.Add("ROUK_KEY_PREVVARIATION", "V1 Previous Variation");
            for (int i = 0; i < 3; i++)
                R2API.LanguageAPI.Add("ROUK_KEY_VARIATION" + (i + 1), string.Format("Weapon Variation {0}", i + 1));

            // Camera toggle, on V.
            ToggleCamera = RebindAPI.RegisterModKeybind(new ModKeybind("ROUK_KEY_CAMERA", KeyCode.V, 13, "Jump", InputActionType.Button, AxisRange.Full));

            for (int i = 2; i >= 0; i--) // Register backwards so "Variation 1" reads above 2 and 3 in Rebind Controls (entries show in reverse).
                Variations[i] = RebindAPI.RegisterModKeybind(new ModKeybind("ROUK_KEY_VARIATION" + (i + 1), KeyCode.None, Unbound, "Jump", InputActionType.Button, AxisRange.Full));
            PreviousVariation = RebindAPI.RegisterModKeybind(new ModKeybind("ROUK_KEY_PREVVARIATION", KeyCode.None, Unbound, "Jump", InputActionType.Button, AxisRange.Full));
            NextVariation = RebindAPI.RegisterModKeybind(new ModKeybind("ROUK_KEY_NEXTVARIATION", KeyCode.None, Unbound, "Jump", InputActionType.Button, AxisRange.Full));
            LastWeapon = RebindAPI.RegisterModKeybind(new ModKeybind("ROUK_KEY_LASTWEAPON", KeyCode.None, Unbound, "Jump", InputActionType.Button, AxisRange.Full));
            PreviousWeapon = RebindAPI.RegisterModKeybind(new ModKeybind("ROUK_KEY_PREVWEAPON", KeyCode.None, Unbound, "Jump", InputActionType.Button, AxisRange.Full));
            NextWeapon = RebindAPI.RegisterModKeybind(new ModKeybind("ROUK_KEY_NEXTWEAPON", KeyCode.None, Unbound, "Jump", InputActionType.Button, AxisRange.Full));
            KeyCode[] altKeys = { KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4, KeyCode.Alpha5 };
            // These are paired by index with altKeys: Weapons[i] gets altKeys[i] on keyboard and
            // gamepadElements[i] as its gamepad element.
            int[] gamepadElements = { 16, 17, 18, 19, 12 };
            for (int i = 4; i >= 0; i--) // reversed same as above: "Weapon 1" reads above 2, 3, 4, 5 in the list.
                Weapons[i] = RebindAPI.RegisterModKeybind(new ModKeybind("ROUK_KEY_WEAPON" + (i + 1), altKeys[i], gamepadElements[i], "Jump", InputActionType.Button, AxisRange.Full));

            // The rest is registered bottom-up for the same reversed listing, so Slide, registered
            // last, heads the list.
            SwitchArm = RebindAPI.RegisterModKeybind(new ModKeybind("ROUK_KEY_SWITCHARM", KeyCode.G, 9, "Jump", InputActionType.Button, AxisRange.Full));
            PunchKnuckleblaster = RebindAPI.RegisterModKeybind(new ModKeybind("ROUK_KEY_PUNCHKNUCKLEBLASTER", KeyCode.None, Unbound, "Jump", InputActionType.Button, AxisRange.Full));
            PunchFeedbacker = RebindAPI.RegisterModKeybind(new ModKeybind("ROUK_KEY_PUNCHFEEDBACKER", KeyCode.None, Unbound, "Jump", InputActionType.Button, AxisRange.Full));
            Punch = RebindAPI.RegisterModKeybind(new ModKeybind("ROUK_KEY_PUNCH", KeyCode.F, 15, "Jump", InputActionType.Button, AxisRange.Full));
            Slide = RebindAPI.RegisterModKeybind(new ModKeybind("ROUK_KEY_SLIDE", KeyCode.LeftControl, 7, "Jump", InputActionType.Button, AxisRange.Full));

            // Rebind conflicts: V1's keys only clash with each other, and the game's actions only with the game's.
            On.RoR2.InputMapperHelper.DoActionElementMapsHaveOverlappingElementOrAction += (orig, a, b) =>
            {
                // The game's own check runs first. A non-overlap, a null map, or two maps of the
                // same action keep its answer unchanged.
                bool overlap = orig.Invoke(a, b);
                if (!overlap || a is null || b is null || a.actionId == b.actionId) return overlap;
                // Different actions on one button: only a clash within the same group counts.
                return IsV1Action(a.actionId) == IsV1Action(b.actionId);
            };
        }

        /// <summary>
        /// This is filled lazily. An empty set counts as not built yet, so the lookup is retried on
        /// every call until at least one V1 action is found.
        /// </summary>
        private static HashSet<int> v1ActionIds;
        /// <summary>Whether a Rewired action belongs to V1's own keybinds.</summary>
        public static bool IsV1Action(int actionId)
        {
            if (v1ActionIds == null || v1ActionIds.Count == 0)
            {
                v1ActionIds = new HashSet<int>();
                // Until Rewired is ready every action counts as not V1's. Two V1 keys then compare
                // as the same group and still clash.
                if (!ReInput.isReady) return false; // Not in the cache: retried next call.
                // A Rewired action name is the display token without underscores: "ROUK_KEY_SLIDE"
                // is looked up as "ROUKKEYSLIDE". Binds still null because Init hasn't run are
                // skipped.
                foreach (ModKeybind bind in All)
                    if (bind != null) { Rewired.InputAction action = ReInput.mapping.GetAction(bind.DisplayToken.Replace("_", "")); if (action != null) v1ActionIds.Add(action.id); }
            }
            return v1ActionIds.Contains(actionId);
        }

        /// <summary>The button state of a mod key for the player owning a bank (empty if there is no bank).</summary>
        public static InputBankTest.ButtonState Get(InputBankTest bank, ModKeybind bind)
        {
            // This uses Unity's bool conversion, so a destroyed bank also returns the default
            // state, with the button not held.
            return bank ? bank.GetButtonState(bind) : default;
        }
    }
}
