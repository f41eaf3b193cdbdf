// Stand-in for the game's users, continued (RoR2.LocalUser, UserProfile, RoR2Application): a local
// user's Rewired player and the profile's key maps; the application's main canvas.
using Rewired;
using UnityEngine;

namespace RoR2
{
    public partial class LocalUser
    {
        public Player inputPlayer;

        // The game copies the profile's maps into the Rewired player here. This Rewired stand-in's
        // players are driven by action (the host holds the buttons), so there is nothing to copy.
        public void ApplyUserProfileBindingsToRewiredPlayer() { }
    }

    public partial class UserProfile
    {
        public KeyboardMap keyboardMap = new KeyboardMap();
        public MouseMap mouseMap = new MouseMap();
    }

    public partial class RoR2Application
    {
        public Canvas mainCanvas;
    }
}
