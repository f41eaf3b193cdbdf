// Stand-in for the game's Rewired input data (the actions it declares): the game's own actions exist from
// the start, before any mod adds its own.
namespace Rewired
{
    public static partial class ReInput
    {
        public sealed partial class MappingHelper
        {
            internal MappingHelper()
            {
                foreach (var name in new[] { "MoveHorizontal", "MoveVertical" }) AddAction(name, InputActionType.Axis);
                foreach (var name in new[] { "Jump", "Sprint", "Interact", "Equipment", "PrimarySkill", "SecondarySkill", "UtilitySkill", "SpecialSkill", "Info", "Ping" })
                    AddAction(name, InputActionType.Button);
            }
        }
    }
}
