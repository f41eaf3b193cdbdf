// Stand-in for the game's users (RoR2.LocalUser, LocalUserManager, NetworkUser, NetworkUserId,
// UserProfile, PlayerCharacterMasterController): no local user until the host signs one in; a local
// user's network user, master and body are linked through the player controllers.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial struct NetworkUserId
    {
        public ulong value;
        public string strValue;
        public byte subId;
    }

    public partial class NetworkUser : NetworkBehaviour
    {
        private static readonly List<NetworkUser> instancesList = new List<NetworkUser>();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = instancesList.AsReadOnly();

        public NetworkUserId id;
        public string userName = "";
        public BodyIndex bodyIndexPreference = BodyIndex.None;

        private void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
        private void OnDisable() { instancesList.Remove(this); }
    }

    public partial class LocalUser
    {
        public UserProfile userProfile;
        public NetworkUser currentNetworkUser;
        public bool isUIFocused;
    }

    public static partial class LocalUserManager
    {
        private static readonly List<LocalUser> localUsersList = new List<LocalUser>();
        public static event Action<LocalUser> onUserSignIn;

        public static LocalUser GetFirstLocalUser() => localUsersList.Count > 0 ? localUsersList[0] : null;

        // Signs a user in with a profile, as the game's title screen does (the host's part).
        public static LocalUser AddUser(UserProfile userProfile)
        {
            // Its input comes from the next Rewired player (the first user's is player 0).
            var user = new LocalUser { userProfile = userProfile ?? new UserProfile(), inputPlayer = Rewired.ReInput.players.GetPlayer(localUsersList.Count) };
            // The key-rebinding mod gives the loaded profile its keybinds' default keys where it has none.
            Rebindables.RebindAPI.AddDefaults(user.userProfile.keyboardMap);
            localUsersList.Add(user);
            onUserSignIn?.Invoke(user);
            return user;
        }

        // Signs every local user out (the host's part).
        public static void ClearUsers() => localUsersList.Clear();
    }

    public partial class UserProfile
    {
        public string fileName;
        public string name = "";
        public bool saveRequestPending { get; private set; }

        public void RequestEventualSave() { saveRequestPending = true; }
    }

    public partial class PlayerCharacterMasterController : NetworkBehaviour
    {
        private static readonly List<PlayerCharacterMasterController> instancesList = new List<PlayerCharacterMasterController>();
        public static readonly ReadOnlyCollection<PlayerCharacterMasterController> instances = instancesList.AsReadOnly();

        public NetworkUser networkUser { get; set; }

        private void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
        private void OnDisable() { instancesList.Remove(this); }
    }
}
