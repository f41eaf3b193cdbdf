// Stand-in for the other game's player prefab and first-person weapons (stubs/OtherGame, player_assets_all.bundle):
// the player's camera with the places of the guns and the fists (its V1 model is in Models.cs), and each weapon a
// model with its animator; the revolver's battery monitor. Textures are plain.
using UnityEngine;

namespace Stubs
{
    public static partial class OtherGame
    {
        static readonly bool player = Shape("Assets/Prefabs/Player/Player.prefab", (asset, kind) =>
        {
            var root = Prefab(asset);
            var camera = Child(root.transform, "Main Camera").transform;
            Child(camera, "Guns").transform.localPosition = new Vector3(0.3f, -0.3f, 0.5f);
            Child(camera, "Punch").transform.localPosition = new Vector3(-0.3f, -0.3f, 0.4f);
            V1Model(root.transform);
            return root;
        });

        static GameObject Weapon(Asset asset)
        {
            var root = Prefab(asset);
            Child(root.transform, "Armature").AddComponent<Animator>();
            return root;
        }

        static readonly bool weapons = Shape("Assets/Prefabs/Weapons/", (asset, kind) => Weapon(asset));

        static readonly bool revolver = Shape("Assets/Prefabs/Weapons/Revolver Pierce.prefab", (asset, kind) =>
        {
            var root = Weapon(asset);
            var monitor = Child(root.transform, "WeaponMonitor");
            monitor.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Monitor" };
            monitor.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Monitor" };
            return root;
        });
    }
}
