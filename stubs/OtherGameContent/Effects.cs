// Stand-in for the other game's effect prefabs and their looks (stubs/OtherGame, effects_assets_all.bundle,
// projectiles_assets_all.bundle, blood_assets_all.bundle): plain prefabs, a particle prefab with its particle
// system, and the textures whose size the plug-in cuts frames from.
using UnityEngine;

namespace Stubs
{
    public static partial class OtherGame
    {
        // A particle prefab: its particle system on the root.
        static readonly bool particles = Shape("Assets/Particles/", (asset, kind) =>
        {
            var root = Prefab(asset);
            root.AddComponent<ParticleSystem>();
            root.AddComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = asset.name };
            return root;
        });

        // The burn's fire: a sheet of 64-pixel frames, ten to a row, six rows.
        static readonly bool fire = Shape("Assets/Textures/Sprites/fire1_32.png", (asset, kind) => new Texture2D(640, 384, TextureFormat.RGBA32, false) { name = asset.name });
    }
}
