// Stand-in for the other game's effect prefabs and their looks (stubs/OtherGame, effects_assets_all.bundle,
// projectiles_assets_all.bundle, blood_assets_all.bundle): plain prefabs, a particle prefab with its particle
// system, a beam with its line and flash, the stains' atlases, and the textures whose size the plug-in cuts
// frames from.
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

        // A hitscan beam: its line on the root, its muzzle flash the first child.
        static readonly bool beams = Shape("Assets/Prefabs/Attacks and Projectiles/Hitscan Beams/", (asset, kind) =>
        {
            var root = Prefab(asset);
            root.AddComponent<LineRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = asset.name };
            Child(root.transform, "MuzzleFlash").AddComponent<SpriteRenderer>();
            return root;
        });

        // The stains' look: an atlas of five square frames.
        static Object Stain(Asset asset, System.Type kind)
        {
            var look = new Material(Shader.Find("Standard")) { name = asset.name };
            look.SetTexture("_SplatterAtlas", new Texture2D(320, 64, TextureFormat.RGBA32, false) { name = asset.name + " Atlas" });
            return look;
        }
        static readonly bool bloodstain = Shape("Assets/Materials/Sprites/Bloodstain_Fallback.mat", Stain);
        static readonly bool gasolinestain = Shape("Assets/Materials/Sprites/Gasolinestain_Fallback.mat", Stain);

        // The burn's fire: a sheet of 64-pixel frames, ten to a row, six rows.
        static readonly bool fire = Shape("Assets/Textures/Sprites/fire1_32.png", (asset, kind) => new Texture2D(640, 384, TextureFormat.RGBA32, false) { name = asset.name });
    }
}
