// Stand-in for the game's own masters in its master catalog (RoR2.MasterCatalog's content): a master found
// by its name is the host's prefab behind the game's key for it.
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Stubs
{
    public static partial class HostContent
    {
        static readonly System.Collections.Generic.Dictionary<string, string> masterKeys = new System.Collections.Generic.Dictionary<string, string>
        {
            ["BeetleMaster"] = "RoR2/Base/Beetle/BeetleMaster.prefab",
            ["LemurianMaster"] = "RoR2/Base/Lemurian/LemurianMaster.prefab",
            ["CommandoMonsterMaster"] = "RoR2/Base/Commando/CommandoMonsterMaster.prefab",
        };

        public static GameObject GameMaster(string name) =>
            name != null && masterKeys.TryGetValue(name, out var key) ? Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion() : null;
    }
}
