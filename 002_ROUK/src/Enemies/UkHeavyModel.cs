using System.Collections.Generic;
using RoR2;
using ROUK.Common;
using ROUK.Visuals;
using UnityEngine;

namespace ROUK.Enemies
{
    // Shared model handling for the heavy enemies: the spawn effect, material swaps, the rage effect and the
    // ragdoll they fall into when they die.
    public abstract class UkHeavyModel : MonoBehaviour
    {
        protected CharacterBody body;
        public Transform model;
        public Animator animator;
        protected CharacterModel characterModel;

        private GameObject spawnEffect;
        private Transform spawnBubble;
        private Light spawnLight;
        private float spawnLightRange;
        private bool spawning;
        protected bool limp;

        /// <summary>
        /// Runs before any other method here; every later step depends on model, animator and
        /// characterModel found now, and nothing is looked up again.
        /// </summary>
        protected virtual void Awake()
        {
            body = GetComponent<CharacterBody>();
            model = GetComponent<ModelLocator>()?.modelTransform;
            if (!model) { return; }

            animator = model.GetComponentInChildren<Animator>(true);
            characterModel = model.GetComponent<CharacterModel>();
            spawnEffect = model.Find("SpawnEffect 2")?.gameObject; // sic — the rig ships it with this name
            spawnBubble = spawnEffect ? spawnEffect.transform.Find("Sphere") : null;
            spawnLight = spawnEffect ? spawnEffect.GetComponentInChildren<Light>(true) : null;
            // Kept because Update drains the light's range to zero; each PlaySpawn restores this
            // stored value, already multiplied by UkHeavy.U.
            spawnLightRange = spawnLight ? spawnLight.range * UkHeavy.U : 0f;
        }

        // The body goes up like a bubble and the light comes on, then it all lets go at once.
        public void PlaySpawn(float lifetime)
        {
            V1Sound.Play("ROUK_HeavySpawn", gameObject, 1f, 1f, false);
            if (!spawnEffect) { return; }

            spawnEffect.SetActive(true);
            if (spawnBubble) { spawnBubble.localScale = Vector3.one; }
            if (spawnLight) { spawnLight.enabled = true; spawnLight.range = spawnLightRange; }

            foreach (ParticleSystem ps in spawnEffect.GetComponentsInChildren<ParticleSystem>(true))
            {
                ps.Clear(true); // restart it the way it opens, rather than wherever it had got to
                ps.Play(true);
            }

            spawning = true;
            // A repeat call restarts the timer, so an earlier call cannot end the new spawn early.
            CancelInvoke(nameof(EndSpawn));
            Invoke(nameof(EndSpawn), lifetime);
        }

        protected void EndSpawn()
        {
            spawning = false;
            if (spawnEffect) { spawnEffect.SetActive(false); }
        }

        protected virtual void Update()
        {
            if (!spawning) { return; }

            // The bubble shrinks 2 units a second from 1, so it is gone after 0.5 s and held at
            // zero after that.
            if (spawnBubble) { spawnBubble.localScale = Vector3.one * Mathf.Max(0f, spawnBubble.localScale.x - 2f * Time.deltaTime); }
            if (spawnLight && spawnLight.range > 0f)
            {
                // The range falls 50 * U a second, so a light with a rig range of 25 goes dark
                // after 0.5 s.
                spawnLight.range = Mathf.Max(0f, spawnLight.range - 50f * UkHeavy.U * Time.deltaTime);
                if (spawnLight.range <= 0f) { spawnLight.enabled = false; }
            }
        }

        // CharacterModel keeps its own copy of the default materials, so the mesh has to be changed in
        // that list as well or it will put the old one straight back on.
        protected void SetMaterial(string rendererName, Material material)
        {
            // After DropCharacterModel this does nothing, because characterModel is null by then.
            if (!characterModel || !material) { return; }
            for (int i = 0; i < characterModel.baseRendererInfos.Length; i++)
            {
                // Every renderer with this name is changed, not only the first one.
                if (characterModel.baseRendererInfos[i].renderer && characterModel.baseRendererInfos[i].renderer.name == rendererName)
                {
                    characterModel.baseRendererInfos[i].defaultMaterial = material;
                }
            }
        }

        protected GameObject AddRage(Transform chest, float scale, Vector3 localPosition)
        {
            // Parented to the chest so it follows the bone. The local position set below replaces
            // the chest position given here.
            GameObject rage = UkFx.Spawn("Assets/Particles/Enemies/RageEffect.prefab", chest.position, chest.rotation, 1f, 0f, chest, true);
            // Null when the effect could not be spawned, so callers must check the result.
            if (!rage) { return null; }

            rage.transform.localScale = Vector3.one * scale;
            rage.transform.localPosition = localPosition;
            return rage;
        }

        protected void DropCharacterModel()
        {
            if (!characterModel) { return; }
            // Otherwise CharacterModel keeps overriding the renderers' materials.
            characterModel.enabled = false;

            // Runs after disabling, or CharacterModel would put its materials back. Each renderer
            // keeps only its default material, and clearing the property block drops any tint.
            foreach (CharacterModel.RendererInfo info in characterModel.baseRendererInfos)
            {
                if (!info.renderer) { continue; }
                info.renderer.sharedMaterials = new[] { info.defaultMaterial };
                info.renderer.SetPropertyBlock(null);
            }
            // Nulled so SetMaterial and a second call become no-ops.
            Destroy(characterModel);
            characterModel = null;
        }

        // The body goes limp: each listed bone becomes a rigid piece with a capsule reaching to its child,
        // jointed to the piece of the bone it names as its parent.
        protected void GoLimp((string upper, string lower, string limb, float radius)[] bones, float seconds)
        {
            // The guard makes this run at most once per body.
            if (limp || !model) { return; }
            limp = true;

            // Read before anything is destroyed or unparented, while the motor still holds the
            // live velocity.
            Vector3 drift = body && body.characterMotor ? body.characterMotor.velocity : Vector3.zero;

            EndSpawn();                // no spawn effect left running
            DropCharacterModel();      // and no overlay over any of it

            foreach (HurtBox box in model.GetComponentsInChildren<HurtBox>(true))
            {
                // DestroyImmediate rather than Destroy, so the collider pass below no longer sees
                // them and they are gone before the capsules are added.
                UnityEngine.Object.DestroyImmediate(box.gameObject); // hitting the corpse should do nothing
            }
            foreach (Collider col in model.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(col); // the old colliders would get in the way of the ragdoll's own
            }
            // Keeps its world pose, so the corpse stays where it fell and no longer moves with the
            // body object.
            model.SetParent(null, true);
            if (animator) { animator.enabled = false; } // the animator would fight the physics

            int ragdoll = LayerIndex.ragdoll.intVal;
            // Keyed by upper bone name. A bone can only join to a parent listed earlier in the
            // array, so the order of the array matters.
            var bodies = new Dictionary<string, Rigidbody>();

            // Each bone gets a rigidbody and a capsule along the line to its child; parentless bones are the heavy core.
            foreach ((string upper, string lower, string limb, float radius) in bones)
            {
                Transform partTransform = Filth.FindDeep(model, upper);
                Transform childTransform = Filth.FindDeep(model, lower);
                // Bones missing from the rig are skipped. Bones naming a skipped one as their limb
                // get no joint.
                if (!partTransform || !childTransform) { continue; }

                partTransform.gameObject.layer = ragdoll;

                Rigidbody existing = partTransform.GetComponent<Rigidbody>();
                Rigidbody part = existing ? existing : partTransform.gameObject.AddComponent<Rigidbody>();
                part.isKinematic = false;
                part.useGravity = true;
                // A bone with no limb is core and weighs 60. Limbs weigh 20.
                part.mass = limb == null ? 60f : 20f;
                part.interpolation = RigidbodyInterpolation.Interpolate; // between the physics ticks, not on from one to the next

                CapsuleCollider col = partTransform.gameObject.AddComponent<CapsuleCollider>();
                // In the bone's own space. A child 0.8 away with radius 0.25 gives height 0.8,
                // centre 0.4 along the bone and radius 0.2.
                Vector3 toChild = partTransform.InverseTransformPoint(childTransform.position);
                col.direction = 1; // Y runs along the bone
                col.height = Mathf.Max(0.01f, toChild.magnitude);
                col.center = toChild * 0.5f;
                col.radius = col.height * radius;

                Rigidbody parent;
                // When the named limb is missing or not yet built, the piece falls on its own
                // without a joint.
                if (limb != null && bodies.TryGetValue(limb, out parent))
                {
                    CharacterJoint joint = partTransform.gameObject.AddComponent<CharacterJoint>();
                    joint.connectedBody = parent;
                    joint.enableProjection = true;
                    joint.lowTwistLimit = new SoftJointLimit { limit = -40f };
                    joint.highTwistLimit = new SoftJointLimit { limit = 40f };
                    joint.swing1Limit = new SoftJointLimit { limit = 50f };
                    joint.swing2Limit = new SoftJointLimit { limit = 30f };
                }

                // Every piece keeps the body's last velocity, so the corpse carries its momentum.
                part.velocity = drift;
                bodies[upper] = part;
            }

            // Only the model goes after the delay. The body object itself is left alone.
            UnityEngine.Object.Destroy(model.gameObject, seconds);
        }
    }
}
