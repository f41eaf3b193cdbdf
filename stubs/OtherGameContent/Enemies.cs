// Stand-in for the other game's enemy models (stubs/OtherGame, enemies_assets_all.bundle): each model is a prefab with
// its animator, the bones the plug-in looks up by name (the solid colliders on them become hurt boxes, the Cerberus's
// trigger box its tackle's hit box), and the points its attacks come from; looks are left out.
using UnityEngine;

namespace Stubs
{
    public static partial class OtherGame
    {
        // The Filth: a husk about 3.85 units tall whose bite is measured from SwingCheck and dive from DiveSwingCheck.
        static readonly bool filth = Shape("Assets/Prefabs/Enemies/Rewrite/Zombie/Filth.prefab", (asset, kind) =>
        {
            var root = Model(asset, out var pose, "ZombieFilth");
            var hips = Bone<BoxCollider>(pose, "Spine_01", new Vector3(0f, 1.6f, 0f), Vector3.one * 0.5f);
            var ribs = Bone<BoxCollider>(hips, "Spine_02", new Vector3(0f, 0.6f, 0f), Vector3.one * 0.6f);
            Bone<SphereCollider>(Bone(ribs, "Neck", new Vector3(0f, 0.5f, 0f)), "Head", new Vector3(0f, 0.2f, 0f), Vector3.one * 0.5f);
            foreach (var side in new[] { "Left", "Right" })
            {
                var thigh = Bone(hips, "Thigh_" + side, new Vector3(side == "Left" ? -0.2f : 0.2f, 0f, 0f));
                Bone<BoxCollider>(Bone(thigh, "Leg_" + side, new Vector3(0f, -0.8f, 0f)), "Foot_" + side, new Vector3(0f, -0.7f, 0f), Vector3.one * 0.2f);
            }
            Bone(root, "SwingCheck", new Vector3(0f, 1.8f, 0.5f));
            Bone(pose, "DiveSwingCheck", new Vector3(0f, 1.5f, 0.5f));
            return root.gameObject;
        });

        // The Cerberus: a statue about 9.6 units tall; its bones sit in an armature scaled a hundredfold, its orb's
        // light in its right hand, and its trigger box SwingCheck in front of it.
        static readonly bool cerberus = Shape("Assets/Prefabs/Enemies/Rewrite/Statue/Cerberus.prefab", (asset, kind) =>
        {
            var root = Model(asset, out var armature, "Armature");
            armature.localScale = Vector3.one * 100f;
            var hips = Bone<BoxCollider>(armature, "Spine_1", new Vector3(0f, 0.045f, 0f), new Vector3(0.04f, 0.04f, 0.03f));
            var chest = Bone<BoxCollider>(hips, "Spine_2", new Vector3(0f, 0.015f, 0f), new Vector3(0.04f, 0.05f, 0.03f));
            Bone<SphereCollider>(Bone(chest, "Neck", new Vector3(0f, 0.025f, 0f)), "Head", new Vector3(0f, 0.005f, 0f), Vector3.one * 0.02f);
            foreach (var side in new[] { "L", "R" })
            {
                float x = side == "L" ? -0.025f : 0.025f;
                var hand = Bone<BoxCollider>(Bone(Bone(chest, "UpperArm_" + side, new Vector3(x, 0.02f, 0f)), "Forearm_" + side, new Vector3(0f, -0.015f, 0f)),
                    "Hand_" + side, new Vector3(0f, -0.015f, 0f), new Vector3(0.015f, 0.025f, 0.015f));
                if (side == "R") Child(hand, "OrbLight").AddComponent<Light>().range = 10f;
                Bone<BoxCollider>(Bone(Bone(hips, "Thigh_" + side, new Vector3(x, 0f, 0f)), "Leg_" + side, new Vector3(0f, -0.02f, 0f)),
                    "Foot_" + side, new Vector3(0f, -0.02f, 0f), new Vector3(0.02f, 0.035f, 0.02f));
            }
            var swing = Bone<BoxCollider>(root, "SwingCheck", new Vector3(0f, 4f, 3f), Vector3.one);
            swing.localScale = new Vector3(5f, 8f, 5f);
            swing.GetComponent<Collider>().isTrigger = true;
            return root.gameObject;
        });

        // The Hideous Mass: about 13.5 units tall, its hands' and mouth's shoot points, its chest, its weak spot, and
        // its tail (spine6) whose second child is the spear.
        static readonly bool mass = Shape("Assets/Prefabs/Enemies/Rewrite/Statue/Mass.prefab", (asset, kind) =>
        {
            var root = Model(asset, out var chest, "spine2");
            chest.localPosition = new Vector3(0f, 7f, 0f);
            var body = chest.gameObject.AddComponent<CapsuleCollider>();
            body.radius = 3f;
            body.height = 9f;
            Bone<BoxCollider>(chest, "Cube", new Vector3(0f, 1f, 3f), Vector3.one);
            Bone(root, "ShootPointR", new Vector3(3f, 9f, 1f));
            Bone(root, "ShootPointL", new Vector3(-3f, 9f, 1f));
            Bone(root, "ShootPointC", new Vector3(0f, 9f, 3f));
            var tail = Bone(chest, "spine6", new Vector3(0f, 4f, -3f));
            Bone(tail, "TailBase", Vector3.zero);
            Bone(tail, "Spear", Vector3.up);
            return root.gameObject;
        });

        // A model's root with its animator, and its first bone.
        static Transform Model(Asset asset, out Transform first, string firstName)
        {
            var root = Prefab(asset);
            root.AddComponent<Animator>();
            first = Bone(root.transform, firstName, Vector3.zero);
            return root.transform;
        }

        static Transform Bone(Transform parent, string name, Vector3 at)
        {
            var bone = Child(parent, name).transform;
            bone.localPosition = at;
            return bone;
        }

        // A bone with a solid collider of this size (a sphere's size is its diameter).
        static Transform Bone<T>(Transform parent, string name, Vector3 at, Vector3 size) where T : Collider
        {
            var bone = Bone(parent, name, at);
            var collider = bone.gameObject.AddComponent<T>();
            if (collider is BoxCollider box) box.size = size;
            if (collider is SphereCollider sphere) sphere.radius = size.x * 0.5f;
            return bone;
        }
    }
}
