// Stand-in for the key-rebinding mod (Rebindables: ModKeybind, RebindAPI): a registered keybind
// becomes an input action named after its display token without underscores, listed in
// RebindAPI.ModKeybinds; the host holds keybinds down (SetHeld) and a body's input bank reads them.
using System.Collections.Generic;
using System.Linq;
using Rewired;
using UnityEngine;

namespace Rebindables
{
    public partial class ModKeybind
    {
        public ModKeybind(string displayToken, KeyCode defaultKeyboardInput, int defaultJoystickInput, string categoryActionName,
            InputActionType inputType, AxisRange axisRange)
        {
            DisplayToken = displayToken;
            DefaultKeyboardInput = defaultKeyboardInput;
            DefaultJoystickInput = defaultJoystickInput;
            CategoryActionName = categoryActionName;
            InputType = inputType;
            AxisRange = axisRange;
        }

        public string DisplayToken { get; }
        public KeyCode DefaultKeyboardInput { get; }
        public int DefaultJoystickInput { get; }
        /// <summary>The game action whose category the keybind joins ("Jump": gameplay).</summary>
        public string CategoryActionName { get; }
        public InputActionType InputType { get; }
        public AxisRange AxisRange { get; }
        /// <summary>The Rewired action made for it on registering (-1 before).</summary>
        public int ActionId { get; internal set; } = -1;
        public string ActionName => DisplayToken?.Replace("_", "");
        public override string ToString() => DisplayToken;
    }

    public static partial class RebindAPI
    {
        static readonly List<ModKeybind> keybinds = new List<ModKeybind>();
        /// <summary>Every registered keybind, in registering order.</summary>
        public static IReadOnlyList<ModKeybind> ModKeybinds => keybinds;

        public static ModKeybind RegisterModKeybind(ModKeybind keybind)
        {
            if (keybind == null) throw new System.ArgumentNullException(nameof(keybind));
            var existing = keybinds.FirstOrDefault(k => k.DisplayToken == keybind.DisplayToken);
            if (existing != null) return existing;
            keybind.ActionId = ReInput.mapping.AddAction(keybind.ActionName, keybind.InputType, keybind.DisplayToken).id;
            keybinds.Add(keybind);
            return keybind;
        }

        /// <summary>Holds a keybind down, or lets it go, for the first local player. (Host member.)</summary>
        public static void SetHeld(ModKeybind keybind, bool held, int playerId = 0)
        {
            if (keybind == null || keybind.ActionId < 0) return;
            ReInput.players.GetPlayer(playerId).SetButton(keybind.ActionId, held);
        }

        /// <summary>Adds each keybind's default key to a keyboard map that has nothing for its action yet (as a new profile gets them).</summary>
        internal static void AddDefaults(ControllerMap keyboardMap, ControllerMap joystickMap = null)
        {
            foreach (var k in keybinds)
            {
                if (keyboardMap != null && !keyboardMap.ContainsAction(k.ActionId))
                {
                    if (k.DefaultKeyboardInput != KeyCode.None) keyboardMap.CreateElementMap(k.ActionId, Pole.Positive, k.DefaultKeyboardInput, ModifierKeyFlags.None);
                    else keyboardMap.CreateElementMap(k.ActionId, Pole.Positive, 0, ControllerElementType.Button, AxisRange.Positive, false);
                }
                if (joystickMap != null && k.DefaultJoystickInput >= 0 && !joystickMap.ContainsAction(k.ActionId))
                    joystickMap.CreateElementMap(k.ActionId, Pole.Positive, k.DefaultJoystickInput, ControllerElementType.Button, AxisRange.Positive, false);
            }
        }
    }
}
