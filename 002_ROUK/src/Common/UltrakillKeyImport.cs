using System.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Rebindables;
using RoR2;
using Rewired;
using SimpleJSON;
using UnityEngine;

namespace ROUK.Common
{
    /// <summary>Takes the keys ULTRAKILL is set to over to the same actions in this mod. It reads ULTRAKILL's
    /// Binds.json and parses the control paths it finds there. Only keyboard keys and mouse buttons are taken
    /// over; anything else is skipped and named in the log. On sign-in it runs once per profile.</summary>
    internal static class UltrakillKeyImport
    {
        private struct Link
        {
            /// <summary>
            /// The keybind is read through a delegate at use time, so one that is null then is
            /// skipped rather than failing.
            /// </summary>
            public Func<ModKeybind> bind;
            public string action;
            public string defaultPath;
        }

        private static Link L(Func<ModKeybind> bind, string action, string defaultPath)
            => new Link { bind = bind, action = action, defaultPath = defaultPath };

        // The actions this mod shares with ULTRAKILL's Binds.json, with ULTRAKILL's default key for an action
        // the file doesn't list.
        private static readonly Link[] Links =
        {
            L(() => V1Keybinds.Slide,         "Slide",            "<Keyboard>/leftCtrl"),
            L(() => V1Keybinds.Punch,         "Punch",            "<Keyboard>/f"),
            L(() => V1Keybinds.PunchFeedbacker, "Punch (Feedbacker)", null),
            L(() => V1Keybinds.PunchKnuckleblaster, "Punch (Knuckleblaster)", null),
            L(() => V1Keybinds.SwitchArm,     "Change Fist",      "<Keyboard>/g"),
            L(() => V1Keybinds.Weapons[0],    "Revolver",         "<Keyboard>/1"),
            L(() => V1Keybinds.Weapons[1],    "Shotgun",          "<Keyboard>/2"),
            L(() => V1Keybinds.Weapons[2],    "Nailgun",          "<Keyboard>/3"),
            L(() => V1Keybinds.Weapons[3],    "Railcannon",       "<Keyboard>/4"),
            L(() => V1Keybinds.Weapons[4],    "Rocket Launcher",  "<Keyboard>/5"),
            L(() => V1Keybinds.NextWeapon,    "Next Weapon",      null),
            L(() => V1Keybinds.PreviousWeapon,"Previous Weapon",  null),
            L(() => V1Keybinds.LastWeapon,    "Last Used Weapon", null),
            L(() => V1Keybinds.NextVariation, "Next Variation",   "<Keyboard>/e"),
            L(() => V1Keybinds.PreviousVariation, "Previous Variation", "<Keyboard>/q"),
            L(() => V1Keybinds.Variations[0], "Variation Slot 1", null),
            L(() => V1Keybinds.Variations[1], "Variation Slot 2", null),
            L(() => V1Keybinds.Variations[2], "Variation Slot 3", null),
        };

        // Older action names in Binds.json, mapped to the current ones.
        private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>
        {
            { "Slot 1", "Revolver" }, { "Slot 2", "Shotgun" }, { "Slot 3", "Nailgun" },
            { "Slot 4", "Railcannon" }, { "Slot 5", "Rocket Launcher" },
            { "Change Variation", "Next Variation" }, { "Last Weapon", "Last Used Weapon" },
        };

        // What an action is bound to: a keyboard key, a mouse button, or neither.
        internal struct Target { public KeyCode key; public int mouseElement; public bool Unbound => key == KeyCode.None && mouseElement == 0; }

        // The lowercased keyboard control names that don't follow the letter, digit, F-key or numpad-digit
        // patterns, and the keys they stand for.
        private static readonly Dictionary<string, KeyCode> KeyNames = new Dictionary<string, KeyCode>
        {
            { "space", KeyCode.Space }, { "enter", KeyCode.Return }, { "tab", KeyCode.Tab },
            { "backquote", KeyCode.BackQuote }, { "quote", KeyCode.Quote }, { "semicolon", KeyCode.Semicolon },
            { "comma", KeyCode.Comma }, { "period", KeyCode.Period }, { "slash", KeyCode.Slash },
            { "backslash", KeyCode.Backslash }, { "leftbracket", KeyCode.LeftBracket },
            { "rightbracket", KeyCode.RightBracket }, { "minus", KeyCode.Minus }, { "equals", KeyCode.Equals },
            { "uparrow", KeyCode.UpArrow }, { "downarrow", KeyCode.DownArrow }, { "leftarrow", KeyCode.LeftArrow }, { "rightarrow", KeyCode.RightArrow },
            { "leftshift", KeyCode.LeftShift }, { "rightshift", KeyCode.RightShift },
            { "leftalt", KeyCode.LeftAlt }, { "rightalt", KeyCode.RightAlt }, { "altgr", KeyCode.AltGr },
            { "leftctrl", KeyCode.LeftControl }, { "rightctrl", KeyCode.RightControl },
            { "leftmeta", KeyCode.LeftMeta }, { "rightmeta", KeyCode.RightMeta },
            { "leftwindows", KeyCode.LeftWindows }, { "rightwindows", KeyCode.RightWindows },
            { "leftapple", KeyCode.LeftApple }, { "rightapple", KeyCode.RightApple },
            { "leftcommand", KeyCode.LeftCommand }, { "rightcommand", KeyCode.RightCommand },
            { "contextmenu", KeyCode.Menu }, { "escape", KeyCode.Escape }, { "backspace", KeyCode.Backspace },
            { "pagedown", KeyCode.PageDown }, { "pageup", KeyCode.PageUp },
            { "home", KeyCode.Home }, { "end", KeyCode.End }, { "insert", KeyCode.Insert },
            { "delete", KeyCode.Delete }, { "capslock", KeyCode.CapsLock }, { "numlock", KeyCode.Numlock },
            { "printscreen", KeyCode.Print }, { "scrolllock", KeyCode.ScrollLock }, { "pause", KeyCode.Pause },
            { "numpadenter", KeyCode.KeypadEnter }, { "numpaddivide", KeyCode.KeypadDivide },
            { "numpadmultiply", KeyCode.KeypadMultiply }, { "numpadplus", KeyCode.KeypadPlus },
            { "numpadminus", KeyCode.KeypadMinus }, { "numpadperiod", KeyCode.KeypadPeriod },
            { "numpadequals", KeyCode.KeypadEquals },
        };

        internal class Result
        {
            public int changed;
            public int alreadySet;
            public string error;
            public readonly List<string> skipped = new List<string>();
        }

        public static void Init()
        {
            LocalUserManager.onUserSignIn += user =>
            {
                if (user == null || user.userProfile == null || !V1Config.AutoImportUltrakillKeys.Value) return;
                // Exceptions are logged here so that a failed import never breaks sign-in.
                try { AutoImport(user); }
                catch (Exception e) { Plugin.Log.LogWarning("ROUK: couldn't import ULTRAKILL's keys: " + e); }
            };
        }

        // Where ULTRAKILL's Binds.json lives on this machine, or null where ULTRAKILL itself isn't found.
        public static string BindsPath()
        {
            var dir = UkAssets.UltrakillLocator.Find();
            return dir == null ? null : Path.Combine(dir, "Preferences", "Binds.json");
        }

        // Imports once per profile, remembered by the profile's file name (or its name where it has none).
        private static void AutoImport(LocalUser user)
        {
            var name = user.userProfile.fileName;
            if (string.IsNullOrEmpty(name)) name = user.userProfile.name;
            // Finished profiles are kept as one '|'-separated config string.
            var done = V1Config.ImportedKeyProfiles.Value.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (done.Contains(name)) return;
            var path = BindsPath();
            if (path == null) return; // not found right now: stays un-marked, checked again next sign-in
            var r = Import(user, path, false);
            if (r.error != null) return; // unreadable right now: checked again next sign-in
            // The profile is marked after any import that read the file, even one that changed
            // nothing or skipped actions. Only a missing install or an unreadable file leaves it
            // for the next sign-in.
            done.Add(name);
            V1Config.ImportedKeyProfiles.Value = string.Join("|", done);
        }

        /// <summary>
        /// This forces the import, so actions the player changed are overwritten too. A null
        /// BindsPath comes back as an error in the Result.
        /// </summary>
        public static Result ImportNow(LocalUser user) => Import(user, BindsPath(), true);

        public static Result Import(LocalUser user, string path, bool force)
        {
            var r = new Result();
            // Failures are returned in r.error rather than thrown.
            if (user == null || user.userProfile == null) { r.error = "No profile is signed in."; return r; }
            if (path == null) { r.error = "ULTRAKILL's install wasn't found."; return r; }

            Dictionary<string, JSONNode> saved;
            try { saved = ReadSaved(path); }
            catch (Exception e) { Plugin.Log.LogWarning("ROUK: couldn't read " + path + ": " + e.Message); r.error = "ULTRAKILL's Binds.json couldn't be read."; return r; }

            var profile = user.userProfile;
            var linkedIds = new HashSet<int>(Links.Select(l => l.bind()).Where(b => b != null).Select(IdOf));

            foreach (var l in Links)
            {
                var bind = l.bind();
                if (bind == null) continue;
                string display = RoR2.Language.GetString(bind.DisplayToken);

                // Without force, only actions still at the mod's default are taken over.
                if (!force && !IsAtModDefault(profile, bind)) continue;
                if (!TryGetTarget(l, saved, out var target, out var problem)) { r.skipped.Add(display + ": " + problem); continue; }
                // An exact match is counted but not rewritten. That means one binding, on the
                // target's device only.
                if (IsCurrently(profile, bind, target)) { r.alreadySet++; continue; }

                // Keys the game keeps for its menus are left alone.
                if (!target.Unbound && (target.key == KeyCode.Escape
                                          || target.key == KeyCode.Return || target.key == KeyCode.KeypadEnter))
                {
                    r.skipped.Add($"{display}: {target.key} can't be bound in Risk of Rain 2");
                    continue;
                }

                SetBinding(profile, bind, target);
                r.changed++;
            }

            // The Rewired player, the binding display and the save are only touched when something
            // changed.
            if (r.changed > 0)
            {
                user.ApplyUserProfileBindingsToRewiredPlayer();
                InputBindingDisplayController.onBindingsChanged?.Invoke();
                profile.RequestEventualSave();
            }
            // Each import writes one log line, which lists every skipped action with its reason.
            Plugin.Log.LogInfo($"ROUK: ULTRAKILL keys: {r.changed} changed, {r.alreadySet} already set, {r.skipped.Count} skipped" + (r.skipped.Count > 0 ? " (" + string.Join("; ", r.skipped) + ")" : ""));
            return r;
        }

        // Binds.json's modifiedActions by action name, with older names mapped to the current ones. Empty when
        // there's no Binds.json at all, so every action takes its default.
        private static Dictionary<string, JSONNode> ReadSaved(string path)
        {
            var result = new Dictionary<string, JSONNode>();
            // A missing file is not an error, and every action then takes its default.
            if (!File.Exists(path)) return result;
            var root = JSON.Parse(File.ReadAllText(path)) as JSONObject;
            var actions = root?["modifiedActions"] as JSONObject;
            // A file that parses but has no modifiedActions object throws. Import then reports an
            // error and AutoImport leaves the profile un-marked to retry.
            if (actions == null) throw new FormatException("no modifiedActions");
            foreach (string name in actions.Keys)
                result[Aliases.TryGetValue(name, out string current) ? current : name] = actions[name];
            return result;
        }

        private static bool TryGetTarget(Link link, Dictionary<string, JSONNode> saved, out Target target, out string problem)
        {
            target = default; problem = null;
            // An action missing from Binds.json takes ULTRAKILL's default. With no default path
            // the target stays default, which is unbound, so the action gets cleared rather than
            // skipped.
            if (!saved.TryGetValue(link.action, out var entry)) return link.defaultPath == null || TryParsePath(link.defaultPath, out target); // never rebound there
            int considered = 0;
            foreach (JSONNode child in entry.Children)
            {
                considered++;
                if (child["isComposite"].AsBool) continue;
                // The first usable non-composite control wins and later ones are ignored.
                if (TryParsePath(child["path"].Value, out target)) return true;
            }
            // An empty list means the bind was cleared in ULTRAKILL, so the action is left
            // unbound. A list holding only composite or unusable controls is reported as skipped
            // instead.
            if (considered == 0) return true; // cleared there: the action is left unbound
            problem = "its ULTRAKILL bind can't be used here";
            return false;
        }

        // A control path into one key of the keyboard or one button of the mouse ("<Mouse>/leftButton").
        // Any other device, or a mouse control that isn't one of the five buttons, isn't taken over.
        internal static bool TryParsePath(string path, out Target target)
        {
            target = default;
            if (string.IsNullOrEmpty(path)) return false;
            int slash = path.IndexOf('/');
            if (slash < 0) return false;
            string device = path.Substring(0, slash);
            string control = path.Substring(slash + 1).ToLowerInvariant();
            // The device is matched ignoring case and the control was lowercased, so
            // "<mouse>/LeftButton" also parses.
            if (device.Equals("<Mouse>", StringComparison.OrdinalIgnoreCase))
            {
                switch (control)
                {
                    // Element ids 3 to 7 are the ones SetBinding writes to the mouse map and
                    // IsCurrently compares against. 0 stands for no mouse button.
                    case "leftbutton":   target.mouseElement = 3; return true;
                    case "rightbutton":  target.mouseElement = 4; return true;
                    case "middlebutton": target.mouseElement = 5; return true;
                    case "backbutton":   target.mouseElement = 6; return true;
                    case "forwardbutton":target.mouseElement = 7; return true;
                    default: return false; // a scroll axis and anything else that isn't one of the five buttons
                }
            }
            if (!device.Equals("<Keyboard>", StringComparison.OrdinalIgnoreCase)) return false;
            return TryParseKey(control, out target.key);
        }

        // A single keyboard control name into a UnityEngine key. Letters, digits, the F row and the numpad
        // digits by the patterns their names follow, the rest by KeyNames above.
        private static bool TryParseKey(string control, out KeyCode key)
        {
            key = KeyCode.None;
            // Single characters are checked first, so a lone "f" is the F key and not part of the
            // F row.
            if (control.Length == 1) // "a" to "z", "0" to "9"
            {
                char ch = control[0];
                // This relies on KeyCode's letters, digits, F keys and keypad digits each being
                // consecutive: "k" is A + 10 and "7" is Alpha0 + 7.
                if (ch >= 'a' && ch <= 'z') { key = KeyCode.A + (ch - 'a'); return true; }
                if (ch >= '0' && ch <= '9') { key = KeyCode.Alpha0 + (ch - '0'); return true; }
                return false;
            }
            // Only "f1" to "f15" are accepted. "f0" and "f16" fall through to KeyNames and fail.
            if (control.Length <= 3 && control[0] == 'f' && int.TryParse(control.Substring(1), out int f) && f >= 1 && f <= 15)
            { key = KeyCode.F1 + (f - 1); return true; }
            // "numpad7" becomes Keypad7, while "numpadenter" and the other named numpad keys fall
            // through to KeyNames.
            if (control.Length == 7 && control.StartsWith("numpad") && char.IsDigit(control[6]))
            { key = KeyCode.Keypad0 + (control[6] - '0'); return true; }
            return KeyNames.TryGetValue(control, out key);
        }

        // The Rewired action id of a keybind, looked up by its display token without underscores.
        internal static int IdOf(ModKeybind bind) => ReInput.mapping.GetAction(bind.DisplayToken.Replace("_", "")).id;

        // The entries of one map that belong to the action.
        private static List<ActionElementMap> Entries(ControllerMap map, int actionId) => map.AllMaps.Where(m => m.actionId == actionId).ToList();

        /// <summary>
        /// A mouse entry counts as bound by its element id, and a keyboard entry by its key code.
        /// </summary>
        private static bool IsBound(ActionElementMap entry, bool mouse) => mouse ? entry.elementIdentifierId != 0 : entry.keyCode != KeyCode.None;

        // Whether the action is as the mod declared it: nothing on the mouse, and on the keyboard either its
        // default key alone or, where it declares no default, nothing.
        private static bool IsAtModDefault(UserProfile profile, ModKeybind bind)
        {
            // Any mouse binding at all counts as customised.
            if (Entries(profile.mouseMap, IdOf(bind)).Any(e => IsBound(e, true))) return false;
            var keys = Entries(profile.keyboardMap, IdOf(bind)).Where(e => IsBound(e, false)).ToList();
            // Two keys, or one key that isn't the declared default, also count as customised.
            return bind.DefaultKeyboardInput == KeyCode.None ? keys.Count == 0 : keys.Count == 1 && keys[0].keyCode == bind.DefaultKeyboardInput;
        }

        private static bool IsCurrently(UserProfile profile, ModKeybind bind, Target target)
        {
            var mouse = Entries(profile.mouseMap, IdOf(bind)).Where(e => IsBound(e, true)).ToList();
            var keys = Entries(profile.keyboardMap, IdOf(bind)).Where(e => IsBound(e, false)).ToList();
            if (target.Unbound) return mouse.Count == 0 && keys.Count == 0;
            // A mouse target matches only when no key is bound alongside it.
            if (target.mouseElement != 0) return keys.Count == 0 && mouse.Count == 1 && mouse[0].elementIdentifierId == target.mouseElement;
            return mouse.Count == 0 && keys.Count == 1 && keys[0].keyCode == target.key;
        }

        // What else on this profile already uses the key or button, by its translated name; null when nothing
        // outside the linked actions does. Mouse buttons are looked up in the mouse map, keys in the keyboard map.
        private static string FindOtherUse(UserProfile profile, Target target, HashSet<int> linkedIds)
        {
            var map = target.mouseElement != 0
                ? profile.mouseMap.AllMaps.Where(m => m.elementIdentifierId == target.mouseElement)
                : profile.keyboardMap.AllMaps.Where(m => m.keyCode == target.key);
            var found = map.FirstOrDefault(m => !linkedIds.Contains(m.actionId));
            if (found == null) return null;

            var other = ReInput.mapping.GetAction(found.actionId);
            if (other == null) return "in use";
            string tokenName = RoR2.InputCatalog.GetActionNameToken(other.name, found.axisRange);
            string translated = string.IsNullOrEmpty(tokenName) ? other.name : RoR2.Language.GetString(tokenName);
            return "used by " + translated;
        }

        // Clears the action from the keyboard and mouse maps and binds it to the target; unbound leaves an
        // empty keyboard entry.
        internal static void SetBinding(UserProfile profile, ModKeybind bind, Target target)
        {
            int id = IdOf(bind);
            // Both maps are cleared first, so the action ends up with the single binding that
            // IsCurrently checks for.
            profile.keyboardMap.DeleteElementMapsWithAction(id);
            profile.mouseMap.DeleteElementMapsWithAction(id);
            if (target.Unbound) profile.keyboardMap.CreateElementMap(id, Pole.Positive, 0, ControllerElementType.Button, AxisRange.Positive, false);
            else if (target.mouseElement != 0) profile.mouseMap.CreateElementMap(id, Pole.Positive, target.mouseElement, ControllerElementType.Button, AxisRange.Positive, false);
            else profile.keyboardMap.CreateElementMap(id, Pole.Positive, target.key, ModifierKeyFlags.None);
        }

        // A readable name for the key or mouse button.
        private static string Describe(Target target)
        {
            if (target.mouseElement == 0) return target.key.ToString();
            switch (target.mouseElement)
            {
                case 3: return "Left Mouse";
                case 4: return "Right Mouse";
                case 5: return "Middle Mouse";
                case 6: return "Mouse Back";
                case 7: return "Mouse Forward";
                default: return "that mouse button";
            }
        }
    }
}
