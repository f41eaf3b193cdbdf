// Stand-in for the key-rebinding mod's reading of a keybind through a body's input bank
// (Rebindables' InputBankTest extension): the state of the keybind's action for the first local
// player, pressed this frame or held from the last.
using Rewired;
using RoR2;

namespace Rebindables
{
    public static partial class InputBankExtensions
    {
        public static InputBankTest.ButtonState GetButtonState(this InputBankTest bank, ModKeybind keybind)
        {
            var state = default(InputBankTest.ButtonState);
            if (!bank || keybind == null || keybind.ActionId < 0) return state;
            var player = ReInput.players.GetPlayer(0);
            state.PushState(player.GetButtonPrev(keybind.ActionId));
            state.PushState(player.GetButton(keybind.ActionId));
            return state;
        }
    }
}
