// Stand-in for the game's users, continued (RoR2.PlayerCharacterMasterController, NetworkUser,
// LocalUser): the links from a user to its master and body.
using UnityEngine;

namespace RoR2
{
    public partial class PlayerCharacterMasterController
    {
        public CharacterMaster master => GetComponent<CharacterMaster>();
    }

    public partial class NetworkUser
    {
        // The master of the player controller linked to this user.
        public CharacterMaster master
        {
            get
            {
                foreach (var pcmc in PlayerCharacterMasterController.instances)
                    if (pcmc && pcmc.networkUser == this) return pcmc.master;
                return null;
            }
        }

        public CharacterBody GetCurrentBody() { var m = master; return m ? m.GetBody() : null; }
    }

    public partial class LocalUser
    {
        public CharacterMaster cachedMaster => currentNetworkUser ? currentNetworkUser.master : null;
        public CharacterBody cachedBody { get { var m = cachedMaster; return m ? m.GetBody() : null; } }
    }
}
