// Stand-in for the other game's effect prefabs and their looks (stubs/OtherGame, effects_assets_all.bundle,
// projectiles_assets_all.bundle, blood_assets_all.bundle): plain prefabs, a particle prefab with its particle
// system, a beam with its line and flash, the pieces the plug-in animates (rings, flashes, glows, lights, the
// explosions' spheres, the ground shockwave's sprite), the assets on the engine's particle shaders, the electricity
// frames, the stains' atlases, and the textures whose size the plug-in cuts frames from. Sprites and meshes are blank.
using System.Collections.Generic;
using UnityEngine;

namespace Stubs
{
    public static partial class OtherGame
    {
        // A particle prefab: its particle system on the root, and its pieces.
        static GameObject Particles(Asset asset)
        {
            var root = Prefab(asset);
            root.AddComponent<ParticleSystem>();
            root.AddComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = asset.name };
            return Pieces(root);
        }
        static readonly bool particles = Shape("Assets/Particles/", (asset, kind) => Particles(asset));

        // A hitscan beam: its line on the root, its muzzle flash (its piece) the first child.
        static readonly bool beams = Shape("Assets/Prefabs/Attacks and Projectiles/Hitscan Beams/", (asset, kind) =>
        {
            var root = Prefab(asset);
            root.AddComponent<LineRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = asset.name };
            return Pieces(root);
        });

        static readonly bool explosions = Shape("Assets/Prefabs/Attacks and Projectiles/Explosions/", (asset, kind) => Pieces(Prefab(asset)));

        // The ring a cannonball leaves on the ground: a child sprite.
        static readonly bool shockwave = Shape("Assets/Prefabs/Attacks and Projectiles/PhysicalShockwavePlayer.prefab", (asset, kind) =>
        {
            var root = Prefab(asset);
            Sprite(Child(root.transform, "Sprite"));
            return root;
        });

        // The pieces the plug-in animates, by prefab name, at their paths under the root ("" is the root): a sprite
        // (a ring, flash or glow), stored inactive where its path ends in '~'; a light where it ends in '*'; a sphere
        // where it ends in '@'. Every explosion holds a light too, which the plug-in dims as the explosion fades.
        static readonly Dictionary<string, string> pieces = new Dictionary<string, string>
        {
            ["Explosion"] = "Sphere_8@; Sphere_8 (1)@; Sphere_8/Glow~; Shockwave~; Shockwave (1)~; Light*",
            ["Explosion Big"] = "Sphere_8@; Sphere_8 (1)@; Sphere_8/Glow~; Shockwave~; Light*",
            ["Explosion Super"] = "Sphere_8@; Sphere_8 (1)@; Sphere_8/Glow~; Shockwave~; Shockwave/Shockwave (3)~; Shockwave/Shockwave (4)~; "
                + "Shockwave (1)~; Shockwave (1)/Shockwave (5)~; Shockwave (1)/Shockwave (6)~; Shockwave (2)~; Shockwave (2)/Shockwave (7)~; "
                + "Shockwave (2)/Shockwave (8)~; Light*",
            ["Explosion Malicious Railcannon"] = "Sphere_8@; Sphere_8 (1)@; Sphere_8/Glow~; Shockwave~; Light*",
            ["Explosion Wave Knuckleblaster"] = "Sphere_8 (1)@; Shockwave; Light*",
            ["Explosion Hammer Weak"] = "Sphere_8 (1)@; Shockwave; Light*",
            ["Explosion Rocket Harmless"] = "Sphere_8@; Sphere_8 (1)@; Shockwave~; Light*",
            ["DustBig"] = "Shockwave",
            ["SuperLaserHitParticle"] = "Point Light*",
            ["ShotgunMuzzleFlash"] = "*; MuzzleFlash/muzzleflash",
            ["NailgunMuzzleFlash"] = "*; MuzzleFlash/muzzleflash",
            ["NailgunMuzzleFlash 2"] = "*; MuzzleFlash/muzzleflash",
            ["NailgunMuzzleFlash 3"] = "*; MuzzleFlash/muzzleflash",
            ["NailgunMuzzleFlash 4"] = "*; MuzzleFlash/muzzleflash",
            ["RocketLauncherFire"] = "Point Light*; New Sprite; New Sprite (1)",
            ["HammerHitLight"] = "Point Light*; New Sprite; New Sprite (1)",
            ["HammerHitMedium"] = "Point Light*; New Sprite; New Sprite (1)",
            ["HammerHitHeavy"] = "Point Light*; New Sprite; New Sprite (1)",
            ["Revolver Beam"] = "MuzzleFlash/muzzleflash",
            ["Revolver Beam Alternative"] = "MuzzleFlash/muzzleflash",
            ["Revolver Beam Super"] = "MuzzleFlash (1)/muzzleflash",
            ["Revolver Beam Sharp"] = "MuzzleFlash (1)/muzzleflash",
            ["Revolver Beam Super Alternative"] = "MuzzleFlash (1)/muzzleflash",
            ["Railcannon Beam"] = "MuzzleFlash (1)/muzzleflash",
            ["Railcannon Beam Malicious"] = "MuzzleFlash (1)/muzzleflash",
        };

        static GameObject Pieces(GameObject root)
        {
            if (!pieces.TryGetValue(root.name, out var list)) return root;
            foreach (var entry in list.Split(';'))
            {
                string path = entry.Trim();
                char mark = path.Length > 0 && "~*@".IndexOf(path[path.Length - 1]) >= 0 ? path[path.Length - 1] : ' ';
                if (mark != ' ') path = path.Substring(0, path.Length - 1);
                var at = root.transform;
                foreach (var name in path.Split('/'))
                    if (name.Length > 0) at = at.Find(name) ? at.Find(name) : Child(at, name).transform;
                if (mark == '*') at.gameObject.AddComponent<Light>().range = 10f;
                else if (mark == '@')
                {
                    at.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Sphere", bounds = new Bounds(Vector3.zero, Vector3.one) };
                    var look = new Material(Shader.Find("Particles/Standard Surface")) { name = root.name, color = new Color(1f, 0.5f, 0f) };
                    look.SetColor("_EmissionColor", new Color(1f, 1f, 0f));
                    at.gameObject.AddComponent<MeshRenderer>().sharedMaterial = look;
                }
                else
                {
                    Sprite(at.gameObject);
                    if (mark == '~') at.gameObject.SetActive(false);
                }
            }
            return root;
        }

        // A blank sprite on the engine's default sprite material.
        static void Sprite(GameObject piece)
        {
            var sprite = piece.AddComponent<SpriteRenderer>();
            sprite.sprite = HostContent.Sprite(piece.name);
            sprite.sharedMaterial = new Material(Shader.Find("Sprites/Default")) { name = "Sprites-Default" };
        }

        // The assets the plug-in loads to bring in the engine's particle shaders: their materials are on them.
        static Material OnShader(string shader, string name) => new Material(Shader.Find("Legacy Shaders/Particles/" + shader)) { name = name };
        static readonly bool scrape = Shape("Assets/Particles/EnviroGibs/SlideScrape.prefab", (asset, kind) =>
        {
            var root = Particles(asset);
            root.GetComponent<ParticleSystemRenderer>().sharedMaterials = new[] { OnShader("Alpha Blended", asset.name), OnShader("Additive", asset.name + " Sparks") };
            return root;
        });
        static readonly bool multiply = Shape("Assets/Materials/Dev/Multiply.mat", (asset, kind) => OnShader("Multiply", asset.name));

        // The electricity line brings the arcs' frames: a blank array of four.
        static readonly bool electricity = Shape("Assets/Particles/ElectricityLine.prefab", (asset, kind) =>
        {
            var root = Particles(asset);
            root.GetComponent<ParticleSystemRenderer>().sharedMaterial.SetTexture("_MainTex", new Texture2DArray(64, 16, 4, TextureFormat.RGBA32, false) { name = "T_ElectricArcs" });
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
