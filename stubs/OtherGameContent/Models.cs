// Stand-in for V1's and V2's models in the other game (stubs/OtherGame, player_assets_all.bundle and
// models_assets_all.bundle): the player prefab's ground check holds V1's model (its animator, the bones the
// plug-in aims and hangs the guns from, the guns in the hand, its body material); V2's prefab has an animator
// whose controller holds the intro clip. Textures are plain.
using UnityEngine;

namespace Stubs
{
    public static partial class OtherGame
    {
        static readonly string[] thirdPersonGuns = { "StandardRevolver_NewArm", "AltRevolver_NewArm", "ShotgunNewAnims", "ImpactHammer",
            "Nailgun New New", "Sawblade Launcher", "Railcannon", "RocketLauncher" };

        // Under the player's root: GroundCheck/v1_combined, a rig from metarig down the spine to the head, the arms
        // off the chest, the guns in the right hand, and the body's renderer on v1colour_tex.
        static void V1Model(Transform player)
        {
            var model = Child(Child(player, "GroundCheck").transform, "v1_combined");
            model.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController { name = "V1" };
            var bone = Child(model.transform, "metarig").transform;
            foreach (var name in new[] { "spine", "spine.001", "spine.002", "spine.003", "spine.004", "spine.005", "spine.006" })
            {
                bone = Child(bone, name).transform;
                if (name != "spine.003") continue;
                Child(bone, "upper_arm.L");
                var hand = Child(Child(Child(bone, "upper_arm.R").transform, "forearm.R").transform, "hand.R").transform;
                foreach (var gun in thirdPersonGuns) Child(hand, gun).AddComponent<MeshRenderer>();
            }
            var body = Child(model.transform, "v1").AddComponent<SkinnedMeshRenderer>();
            body.sharedMesh = new Mesh { name = "v1" };
            body.sharedMaterial = new Material(Shader.Find("Standard")) { name = "V1", mainTexture = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "v1colour_tex" } };
        }

        static readonly bool v2 = Shape("Assets/Prefabs/Enemies/V2.prefab", (asset, kind) =>
        {
            var root = Prefab(asset);
            var controller = new RuntimeAnimatorController { name = "V2" };
            controller.clips.Add(new AnimationClip { name = "Intro", length = 2f });
            Child(root.transform, "v2_combined").AddComponent<Animator>().runtimeAnimatorController = controller;
            return root;
        });
    }
}
