// Stand-in for the game's input library (Rewired: ReInput, Player, InputAction, controller maps and
// their element maps): actions by id and name, players whose buttons the host holds down, and
// keyboard / mouse maps of element maps that can be created and deleted.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Rewired
{
    public enum Pole { Positive = 0, Negative = 1 }
    public enum AxisRange { Full = 0, Positive = 1, Negative = 2 }
    public enum ControllerElementType { Axis = 0, Button = 1, CompoundElement = 2 }
    public enum ControllerType { Keyboard = 0, Mouse = 1, Joystick = 2, Custom = 20 }
    public enum InputActionType { Axis = 0, Button = 1 }
    [Flags]
    public enum ModifierKeyFlags { None = 0, LeftControl = 1, RightControl = 2, LeftShift = 4, RightShift = 8, LeftAlt = 16, RightAlt = 32, LeftCommand = 64, RightCommand = 128, Control = 256, Shift = 512, Alt = 1024, Command = 2048 }

    public static partial class ReInput
    {
        /// <summary>Whether the input system has started. Host setter; true by default.</summary>
        public static bool isReady { get; set; } = true;
        public static MappingHelper mapping { get; } = new MappingHelper();
        public static PlayerHelper players { get; } = new PlayerHelper();

        public sealed partial class MappingHelper
        {
            readonly List<InputAction> actions = new List<InputAction>();

            public IList<InputAction> Actions => actions.AsReadOnly();
            public InputAction GetAction(int actionId) => actions.FirstOrDefault(a => a.id == actionId);
            public InputAction GetAction(string actionName) => actions.FirstOrDefault(a => a.name == actionName);

            /// <summary>Adds an action (as the input data the game ships declares them); an existing name gives the existing action.</summary>
            internal InputAction AddAction(string name, InputActionType type, string descriptiveName = null)
            {
                var found = GetAction(name);
                if (found != null) return found;
                var action = new InputAction(actions.Count == 0 ? 0 : actions.Max(a => a.id) + 1, name, type, descriptiveName ?? name);
                actions.Add(action);
                return action;
            }
        }

        public sealed partial class PlayerHelper
        {
            readonly List<Player> all = new List<Player>();
            public int playerCount => all.Count;
            public IList<Player> AllPlayers => all.AsReadOnly();
            public IList<Player> Players => all.AsReadOnly();
            /// <summary>The player with this id, made on first request.</summary>
            public Player GetPlayer(int playerId)
            {
                var p = all.FirstOrDefault(x => x.id == playerId);
                // An unknown id creates and keeps a new player in this stub. In Rewired the
                // players are fixed by its setup, and an id it does not know gives null.
                if (p == null) { p = new Player(playerId, "Player" + playerId); all.Add(p); }
                return p;
            }
            public Player GetPlayer(string name) => all.FirstOrDefault(x => x.name == name);
        }
    }

    public partial class InputAction
    {
        internal InputAction(int id, string name, InputActionType type, string descriptiveName)
        {
            this.id = id; this.name = name; this.type = type; this.descriptiveName = descriptiveName;
        }
        public int id { get; }
        public string name { get; }
        public string descriptiveName { get; }
        public InputActionType type { get; }
        public int categoryId { get; set; }
        public bool userAssignable { get; set; } = true;
        public override string ToString() => name;
    }

    /// <summary>One player's input: the host holds buttons down (SetButton); presses and releases are seen per frame.</summary>
    public partial class Player
    {
        sealed class Track { public bool cur, prev; public int frame = int.MinValue; }
        readonly Dictionary<int, Track> tracks = new Dictionary<int, Track>();
        readonly HashSet<int> held = new HashSet<int>();
        readonly Dictionary<int, float> axes = new Dictionary<int, float>();

        internal Player(int id, string name) { this.id = id; this.name = name; }
        public int id { get; }
        public string name { get; }
        /// <summary>
        /// This stub always returns the player's name, while in Rewired the descriptive name is a
        /// separate display name set for each player.
        /// </summary>
        public string descriptiveName => name;
        public bool isPlaying { get; set; } = true;

        /// <summary>Holds an action's button down or lets it go. (Host member.)</summary>
        public void SetButton(int actionId, bool down) { if (down) held.Add(actionId); else held.Remove(actionId); }
        /// <summary>Sets an action's axis value. (Host member.)</summary>
        public void SetAxis(int actionId, float value) { axes[actionId] = value; }

        Track State(int actionId)
        {
            if (!tracks.TryGetValue(actionId, out var t)) tracks[actionId] = t = new Track();
            int frame = Time.frameCount;
            if (t.frame != frame)
            {
                t.prev = t.frame == int.MinValue ? false : t.cur;
                t.cur = held.Contains(actionId);
                t.frame = frame;
            }
            return t;
        }

        public bool GetButton(int actionId) => State(actionId).cur;
        public bool GetButtonDown(int actionId) { var t = State(actionId); return t.cur && !t.prev; }
        public bool GetButtonUp(int actionId) { var t = State(actionId); return !t.cur && t.prev; }
        public bool GetButtonPrev(int actionId) => State(actionId).prev;
        public float GetAxis(int actionId) => axes.TryGetValue(actionId, out var v) ? v : (GetButton(actionId) ? 1f : 0f);

        int Id(string actionName) => ReInput.mapping.GetAction(actionName)?.id ?? -1;
        public bool GetButton(string actionName) => GetButton(Id(actionName));
        public bool GetButtonDown(string actionName) => GetButtonDown(Id(actionName));
        public bool GetButtonUp(string actionName) => GetButtonUp(Id(actionName));
        public float GetAxis(string actionName) => GetAxis(Id(actionName));
    }

    public partial class ActionElementMap
    {
        public int id { get; internal set; }
        public int actionId { get; set; }
        public Pole axisContribution { get; set; }
        public AxisRange axisRange { get; set; }
        public ControllerElementType elementType { get; set; }
        public int elementIdentifierId { get; set; }
        public KeyCode keyCode { get; set; }
        public ModifierKeyFlags modifierKeyFlags { get; set; }
        public bool invert { get; set; }
        public ControllerMap controllerMap { get; internal set; }
        public override string ToString() => "action " + actionId + " -> " + (keyCode != KeyCode.None ? keyCode.ToString() : "element " + elementIdentifierId);
    }

    public partial class ControllerMap
    {
        static int nextElementMapId = 1;
        readonly List<ActionElementMap> maps = new List<ActionElementMap>();

        public int id { get; set; }
        public int categoryId { get; set; }
        public int layoutId { get; set; }
        public bool enabled { get; set; } = true;
        public virtual ControllerType controllerType => ControllerType.Custom;
        public IList<ActionElementMap> AllMaps => maps.AsReadOnly();
        public IEnumerable<ActionElementMap> ElementMapsWithAction(int actionId) => maps.Where(m => m.actionId == actionId).ToList();
        public bool ContainsAction(int actionId) => maps.Any(m => m.actionId == actionId);

        public int DeleteElementMapsWithAction(int actionId) => maps.RemoveAll(m => m.actionId == actionId);
        public bool DeleteElementMap(int elementMapId) => maps.RemoveAll(m => m.id == elementMapId) > 0;
        public void ClearElementMaps() => maps.Clear();

        ActionElementMap Add(ActionElementMap m)
        {
            m.id = nextElementMapId++;
            m.controllerMap = this;
            maps.Add(m);
            return m;
        }

        public bool CreateElementMap(int actionId, Pole axisContribution, int elementIdentifierId, ControllerElementType elementType, AxisRange axisRange, bool invert)
            => CreateElementMap(actionId, axisContribution, elementIdentifierId, elementType, axisRange, invert, out _);
        public bool CreateElementMap(int actionId, Pole axisContribution, int elementIdentifierId, ControllerElementType elementType, AxisRange axisRange, bool invert, out ActionElementMap result)
        {
            result = Add(new ActionElementMap { actionId = actionId, axisContribution = axisContribution, elementIdentifierId = elementIdentifierId,
                elementType = elementType, axisRange = axisRange, invert = invert });
            return true;
        }
        public bool CreateElementMap(int actionId, Pole axisContribution, KeyCode keyboardKeyCode, ModifierKeyFlags modifierKeyFlags)
            => CreateElementMap(actionId, axisContribution, keyboardKeyCode, modifierKeyFlags, out _);
        public bool CreateElementMap(int actionId, Pole axisContribution, KeyCode keyboardKeyCode, ModifierKeyFlags modifierKeyFlags, out ActionElementMap result)
        {
            result = Add(new ActionElementMap { actionId = actionId, axisContribution = axisContribution, keyCode = keyboardKeyCode,
                elementIdentifierId = (int)keyboardKeyCode, modifierKeyFlags = modifierKeyFlags, elementType = ControllerElementType.Button, axisRange = AxisRange.Positive });
            return true;
        }
    }

    public partial class KeyboardMap : ControllerMap { public override ControllerType controllerType => ControllerType.Keyboard; }
    public partial class MouseMap : ControllerMap { public override ControllerType controllerType => ControllerType.Mouse; }
    public partial class JoystickMap : ControllerMap { public override ControllerType controllerType => ControllerType.Joystick; }
}
