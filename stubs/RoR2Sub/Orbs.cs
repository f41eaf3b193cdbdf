// Stand-in for the game's orb system (RoR2.Orbs): the project only imports the namespace, so it holds
// the orb manager alone, which flies no orbs in the empty world.
namespace RoR2.Orbs
{
    public partial class OrbManager : UnityEngine.MonoBehaviour
    {
    }
}
