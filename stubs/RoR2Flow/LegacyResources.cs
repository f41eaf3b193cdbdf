// Stand-in for the game's legacy resource loading (RoR2.LegacyResourcesAPI): a path gives the host's
// object for it (stubs/Host), and nothing for a path the host doesn't hold.
namespace RoR2
{
    public static partial class LegacyResourcesAPI
    {
        public static T Load<T>(string path) where T : UnityEngine.Object => Stubs.HostContent.Build(path) as T;
    }
}
