// Stand-in for the game's input helpers (RoR2.InputCatalog, RoR2.InputMapperHelper) and the hook class
// On.RoR2.InputMapperHelper: action name tokens, and the rebinding screen's overlap test.
using System.Collections.Generic;
using Rewired;

namespace RoR2
{
    public static partial class InputCatalog
    {
        private static readonly Dictionary<(string, AxisRange), string> actionToToken = new Dictionary<(string, AxisRange), string>
        {
            { ("MoveHorizontal", AxisRange.Positive), "ACTION_MOVE_HORIZONTAL_POSITIVE" },
            { ("MoveHorizontal", AxisRange.Negative), "ACTION_MOVE_HORIZONTAL_NEGATIVE" },
            { ("MoveVertical", AxisRange.Positive), "ACTION_MOVE_VERTICAL_POSITIVE" },
            { ("MoveVertical", AxisRange.Negative), "ACTION_MOVE_VERTICAL_NEGATIVE" },
            { ("Jump", AxisRange.Full), "ACTION_JUMP" },
            { ("Sprint", AxisRange.Full), "ACTION_SPRINT" },
            { ("Interact", AxisRange.Full), "ACTION_INTERACT" },
            { ("Equipment", AxisRange.Full), "ACTION_EQUIPMENT" },
            { ("PrimarySkill", AxisRange.Full), "ACTION_PRIMARY_SKILL" },
            { ("SecondarySkill", AxisRange.Full), "ACTION_SECONDARY_SKILL" },
            { ("UtilitySkill", AxisRange.Full), "ACTION_UTILITY_SKILL" },
            { ("SpecialSkill", AxisRange.Full), "ACTION_SPECIAL_SKILL" },
            { ("Info", AxisRange.Full), "ACTION_INFO" },
            { ("Ping", AxisRange.Full), "ACTION_PING" },
        };

        // The game's name token for an action (one direction of an axis), or null for an action it doesn't list.
        public static string GetActionNameToken(string actionName, AxisRange axisRange = AxisRange.Full) =>
            actionName != null && actionToToken.TryGetValue((actionName, axisRange), out var token) ? token : null;
    }

    public partial class InputMapperHelper
    {
        // Whether two bindings clash: one key or button for both, or the same action in the same direction.
        public static bool DoActionElementMapsHaveOverlappingElementOrAction(ActionElementMap actionElementMap, ActionElementMap storedActionElementMap) =>
            global::On.RoR2.InputMapperHelper.Invoke_DoActionElementMapsHaveOverlappingElementOrAction(actionElementMap, storedActionElementMap);

        internal static bool DoActionElementMapsHaveOverlappingElementOrAction_Body(ActionElementMap a, ActionElementMap b)
        {
            if (a == null || b == null) return false;
            bool sameDevice = (a.controllerMap?.controllerType ?? ControllerType.Custom) == (b.controllerMap?.controllerType ?? ControllerType.Custom);
            bool sameElement = sameDevice && a.elementIdentifierId == b.elementIdentifierId && a.keyCode == b.keyCode;
            bool sameAction = a.actionId == b.actionId && a.axisContribution == b.axisContribution;
            return sameElement || sameAction;
        }
    }
}

namespace On.RoR2
{
    public static partial class InputMapperHelper
    {
        public delegate bool orig_DoActionElementMapsHaveOverlappingElementOrAction(global::Rewired.ActionElementMap actionElementMap, global::Rewired.ActionElementMap storedActionElementMap);
        public delegate bool hook_DoActionElementMapsHaveOverlappingElementOrAction(orig_DoActionElementMapsHaveOverlappingElementOrAction orig, global::Rewired.ActionElementMap actionElementMap, global::Rewired.ActionElementMap storedActionElementMap);

        private static readonly List<hook_DoActionElementMapsHaveOverlappingElementOrAction> hooks = new List<hook_DoActionElementMapsHaveOverlappingElementOrAction>();
        public static event hook_DoActionElementMapsHaveOverlappingElementOrAction DoActionElementMapsHaveOverlappingElementOrAction { add => hooks.Add(value); remove => hooks.Remove(value); }

        internal static bool Invoke_DoActionElementMapsHaveOverlappingElementOrAction(global::Rewired.ActionElementMap a, global::Rewired.ActionElementMap b)
        {
            orig_DoActionElementMapsHaveOverlappingElementOrAction chain = HookChain.Build(hooks, (orig_DoActionElementMapsHaveOverlappingElementOrAction)((x, y) => global::RoR2.InputMapperHelper.DoActionElementMapsHaveOverlappingElementOrAction_Body(x, y)), (hook, next) => (x, y) => hook(next, x, y));
            return chain(a, b);
        }
    }
}
