// Stand-in for the game's level information and summoning (RoR2.SceneInfo, RoR2.MasterSummon): the
// level's node graphs; a master made from a prefab on the server, with its body placed where asked.
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance { get; private set; }
        public NodeGraph groundNodes;
        public NodeGraph airNodes;
        private void Awake() { instance = this; }
        private void OnDestroy() { if (instance == this) instance = null; }
    }

    public partial class MasterSummon
    {
        public GameObject masterPrefab;
        public Vector3 position;
        public Quaternion rotation;
        public bool ignoreTeamMemberLimit;
        public TeamIndex? teamIndexOverride;

        public CharacterMaster Perform()
        {
            if (!masterPrefab || !NetworkServer.active) return null;
            var go = Object.Instantiate(masterPrefab, position, rotation);
            var master = go.GetComponent<CharacterMaster>();
            if (!master) { Object.Destroy(go); return null; }
            if (teamIndexOverride.HasValue) master.teamIndex = teamIndexOverride.Value;
            NetworkServer.Spawn(go);
            master.SpawnBody(position, rotation);
            return master;
        }
    }
}
