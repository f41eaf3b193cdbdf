// Stand-in for the game's helper library values (HG.BlendableTypes): plain blendable values.
namespace HG.BlendableTypes
{
    public partial struct BlendableFloat
    {
        public float value;
        public float alpha;
    }
}
