// Stand-in for the game's networking namespace (RoR2.Networking): the project imports it; the game's
// network manager is the one type, holding the single instance once the host makes one.
using UnityEngine;

namespace RoR2.Networking
{
    public partial class NetworkManagerSystem : MonoBehaviour
    {
        public static NetworkManagerSystem singleton { get; private set; }
        private void Awake() { singleton = this; }
        private void OnDestroy() { if (singleton == this) singleton = null; }
    }
}
