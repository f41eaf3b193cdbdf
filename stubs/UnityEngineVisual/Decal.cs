// Stand-in for the decal renderer the game uses (ThreeEyedGames.Decal): holds its material; projects nothing.
namespace ThreeEyedGames
{
    public partial class Decal : UnityEngine.MonoBehaviour
    {
        public UnityEngine.Material Material;
    }
}
