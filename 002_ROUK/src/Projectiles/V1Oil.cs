/*
 * Builds a ground-oil projectile by cloning CHEF's oil spill, then spawns, merges, caps and
 * ignites its copies on the server. Init must run first: it sets the shared stain prefab that
 * Spill needs, and it swaps the visuals for gasoline-coloured copies through GasolineGhost,
 * Recolor and Gasoline. Each spawned stain carries a V1OilStain, which sits in a static list while
 * enabled. Spill, IgniteAt and IsOnOil all scan that list, and a stain switches to its shorter
 * burning phase on the first fixed tick after its OilController reports ignition.
 */
using System.Linq;
using System.Reflection;
using ROUK.Common;
using RoR2;
using RoR2.Projectile;
using ROUK.UkAssets;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using R2API;

namespace ROUK.Projectiles
{
    internal static class V1Oil
    {
        /// <summary>
        /// Prefab built by Init. It stays null if the source failed to load, and Spill then does
        /// nothing.
        /// </summary>
        public static GameObject stain;

        /// <summary>
        /// Cache from each source oil material to its gasoline copy, so a material shared by
        /// several renderers is copied only once.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Material, Material> gasolineMaterials
            = new System.Collections.Generic.Dictionary<Material, Material>();

        public const float StainRadius = 1.2f;
        public const float MergeDistance = 0.825f;
        public const float OilLifetime = 30f;
        public const float FireTime = 8f;
        public const float FireDamage = 0.5f;
        public const int MaxStains = 150;

        public static void Init()
        {
            GameObject src = null;
            try { src = V1Assets.Load<GameObject>("RoR2/DLC2/Chef/ChefImpactOil.prefab"); }
            catch (System.Exception e)
            { Plugin.Log.LogWarning("ROUK oil: CHEF's oil spill didn't load: " + e.Message); }
            // Without an OilController neither ignition nor the stopwatch refresh in Spill could
            // work, so the clone is not made.
            if (src == null || src.GetComponent<OilController>() == null)
            {
                Plugin.Log.LogWarning("ROUK oil: no oil spill projectile; gasoline won't stain the ground");
                return;
            }

            stain = PrefabAPI.InstantiateClone(src, "V1OilStain");

            var simple = stain.GetComponent<ProjectileSimple>();
            // The stain is made stationary, and the projectile lives 13 seconds longer than the
            // 30-second damage zone.
            if (simple != null) { simple.desiredForwardSpeed = 0f; simple.lifetime = OilLifetime + 13f; }

            var dot = stain.GetComponent<ProjectileDotZone>();
            if (dot != null) { dot.lifetime = OilLifetime; }

            // Scale the stain so its first hitbox matches StainRadius.
            var hitGroup = stain.GetComponent<HitBoxGroup>();
            var hitTr = hitGroup != null && hitGroup.hitBoxes != null && hitGroup.hitBoxes.Length > 0
                && hitGroup.hitBoxes[0] != null ? hitGroup.hitBoxes[0].transform : null;
            float baseRadius = hitTr != null ? Mathf.Max(hitTr.lossyScale.x, hitTr.lossyScale.z) * 0.5f : 4f;
            // The 0.01 floor keeps the divisor from being zero.
            stain.transform.localScale *= StainRadius / Mathf.Max(baseRadius, 0.01f);

            stain.AddComponent<V1OilStain>();

            // Visuals: CHEF's oil with gasoline tones.
            var controller = stain.GetComponent<ProjectileController>();
            GameObject ghostSrc = controller != null ? controller.ghostPrefab : null;
            // The ghost may only be known by its address: load it ourselves.
            if (ghostSrc == null && controller != null && controller.ghostPrefabAddress != null
                && ((AssetReference)controller.ghostPrefabAddress).RuntimeKeyIsValid())
            {
                try { ghostSrc = Addressables.LoadAssetAsync<GameObject>(((AssetReference)controller.ghostPrefabAddress).RuntimeKey).WaitForCompletion(); }
                catch (System.Exception e)
                { Plugin.Log.LogWarning("ROUK oil: CHEF's oil visual didn't load: " + e.Message); }
            }
            if (ghostSrc != null)
            {
                controller.ghostPrefab = GasolineGhost(ghostSrc);
                // Once this address is emptied, the recoloured ghost assigned on the line before
                // is the one actually used.
                controller.ghostPrefabAddress = new AssetReferenceT<GameObject>(""); // Awake assigns ghostPrefab from the address when set
            }
            else
            {
                // With no ghost to copy, the trigger prefab's own materials are recoloured
                // instead.
                Recolor(stain);
            }
            if (ROUK.UkAssets.UkAssetLoader.available)
                foreach (var dc in stain.GetComponentsInChildren<ThreeEyedGames.Decal>(true))
                    dc.enabled = false;

            ContentAddition.AddProjectile(stain);
            Plugin.Log.LogInfo(string.Format("ROUK oil: stain from {0}, CHEF radius {1:0.00} -> {2}", src.name, baseRadius, StainRadius));
        }

        private static GameObject GasolineGhost(GameObject src)
        {
            GameObject ghost = PrefabAPI.InstantiateClone(src, "V1OilStainGhost", false);
            Recolor(ghost);
            Recolor(stain); // the trigger's own hit-effect decals
            ghost.AddComponent<V1GasolineSplat>();
            if (ROUK.UkAssets.UkAssetLoader.available)
                foreach (var dc in ghost.GetComponentsInChildren<ThreeEyedGames.Decal>(true))
                    dc.enabled = false;
            // With the extra assets, a lit stain shows no CHEF fire materials or effects.
            if (ROUK.UkAssets.UkAssetLoader.available)
                foreach (var ctl in ghost.GetComponentsInChildren<OilGhostController>(true))
                {
                    // Pointing the fire materials at the plain oil material keeps a lit stain
                    // looking like unlit oil.
                    ctl.oilFireMat = ctl.oilMat;
                    ctl.oilFireMatBoosted = ctl.oilMat;
                    ctl.oilFireVFX = NoFire(ctl.oilFireVFX);
                    if (ctl.decalController != null) ctl.decalController.enabled = false;
                    ctl.oilFireBoostedVFX = NoFire(ctl.oilFireBoostedVFX);
                }
            return ghost;
        }

        /// <summary>
        /// Deactivates the given effect and returns a new inactive, empty object under the same
        /// parent. The controller still gets a non-null effect, but it shows nothing.
        /// </summary>
        private static GameObject NoFire(GameObject fire)
        {
            if (fire != null) fire.SetActive(false);
            var noFire = new GameObject("V1NoChefFire");
            noFire.SetActive(false);
            if (fire != null) noFire.transform.SetParent(fire.transform.parent, false);
            return noFire;
        }

        // Gives CHEF's oil materials a gasoline remap texture; fire and
        // frozen variants are left as they are.
        private static Material Gasoline(Material oil)
        {
            // Materials without a remap texture slot can't be retinted and come back unchanged.
            if (oil == null || !oil.HasProperty("_RemapTex")) return oil;
            string n = oil.name.ToLowerInvariant();
            // A name test on the lower-cased material name picks out the fire and frozen variants.
            if (n.Contains("fire") || n.Contains("frozen")) return oil;
            Material gas;
            if (!gasolineMaterials.TryGetValue(oil, out gas))
            {
                // The copy keeps every other property of the source material and changes only its
                // ramp.
                gas = new Material(oil) { name = "matV1Gasoline" };
                gas.SetTexture("_RemapTex", GasolineRamp());
                gasolineMaterials[oil] = gas;
            }
            return gas;
        }

        private static void Recolor(GameObject root)
        {
            // Counts changed components, not materials. A renderer with several swapped slots
            // counts once.
            int n = 0;
            foreach (var ctl in root.GetComponentsInChildren<OilGhostController>(true))
            {
                var gas = Gasoline(ctl.oilMat);
                if (gas != ctl.oilMat) { ctl.oilMat = gas; n++; }
            }
            foreach (var gd in root.GetComponentsInChildren<ThreeEyedGames.Decal>(true))
            {
                var gas = Gasoline(gd.Material);
                // Logs each decal and whether it switched to gasoline.
                Plugin.Log.LogInfo(string.Format("ROUK oil: decal {0} {1}{2}", gd.name, gd.Material != null ? gd.Material.name : "none", gas != gd.Material ? " -> gasoline" : ""));
                if (gas != gd.Material) { gd.Material = gas; n++; }
            }
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    var gas = Gasoline(mats[i]);
                    if (gas != mats[i]) { mats[i] = gas; changed = true; }
                }
                // sharedMaterials returns an array, so the edited array must be assigned back for
                // the change to take effect.
                if (changed) { r.sharedMaterials = mats; n++; }
            }
            Plugin.Log.LogInfo(string.Format("ROUK oil: {0}: {1} oil materials recoloured", root.name, n));
        }

        /// <summary>
        /// Builds a 256-by-16 horizontal colour ramp. Every row is the same, so only the x position
        /// matters.
        /// </summary>
        private static Texture2D GasolineRamp()
        {
            var tex = new Texture2D(256, 16, TextureFormat.RGBA32, false)
            { name = "texV1GasolineRamp", wrapMode = TextureWrapMode.Clamp };
            bool ext = UkAssetLoader.available;
            var rim0 = new Color(0.015f, 0.003f, 0.025f);
            var rim1 = new Color(0.05f, 0.01f, 0.085f);
            var centre = new Color(0.18f, 0.04f, 0.27f);
            var pixels = new Color[256 * 16];
            for (int x = 0; x < 256; x++)
            {
                float t = x / 255f;
                // The colour stays at rim0 for t up to 0.3, blends to rim1 by t = 0.65, then to
                // centre at t = 1. For example, x = 200 gives t ≈ 0.784, about 38% of the way from
                // rim1 to centre.
                var c = t < 0.65f ? Color.Lerp(rim0, rim1, Mathf.InverseLerp(0.3f, 0.65f, t))
                    : Color.Lerp(rim1, centre, Mathf.InverseLerp(0.65f, 1f, t));
                // With the extra assets the ramp is fully transparent. Otherwise alpha rises from
                // 0 at t = 0.29 to 1 at t = 0.38, so x = 85 (t ≈ 0.333) gives about 0.48.
                c.a = ext ? 0f : Mathf.InverseLerp(0.29f, 0.38f, t);
                for (int y = 0; y < 16; y++) pixels[y * 256 + x] = c;
            }
            tex.SetPixels(pixels);
            // The second argument makes the texture non-readable, so the CPU copy of its pixels is
            // released.
            tex.Apply(false, true);
            return tex;
        }

        public static void Spill(GameObject owner, Vector3 point, Vector3 normal)
        {
            // Spawning happens only on the server, and only after Init has built the stain.
            if (stain == null || !NetworkServer.active || ProjectileManager.instance == null) return;
            // stack, don't carpet: near a stain, refresh it instead
            float mergeSq = MergeDistance * MergeDistance;
            // The first stain within 0.825 m absorbs the spill. An unlit stain gets its
            // OilController stopwatch reset, and a burning one is left as is. No new projectile is
            // fired in either case.
            foreach (var st in V1OilStain.instances)
                if (st != null && (st.transform.position - point).sqrMagnitude <= mergeSq)
                {
                    if (!st.burning && stopwatch != null && st.oil != null)
                        stopwatch.SetValue(st.oil, 0f); // a fresh pool
                    return;
                }
            // At 150 stains the oldest enabled one (the first in the list) is destroyed. The new
            // stain is still fired, so the count can reach 151 until the destroy runs at the end
            // of the frame.
            if (V1OilStain.instances.Count >= MaxStains && V1OilStain.instances[0] != null)
                UnityEngine.Object.Destroy(V1OilStain.instances[0].gameObject);

            var ownerBody = owner != null ? owner.GetComponent<CharacterBody>() : null;
            // A near-zero normal would give no valid orientation, so flat ground is assumed.
            if (normal.sqrMagnitude < 0.01f) normal = Vector3.up;

            // A random tangent gives each stain a random spin about the normal. When the random
            // vector is almost parallel to the normal, the tangent collapses and forward is used
            // instead.
            var tan = Vector3.ProjectOnPlane(Random.onUnitSphere, normal);
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = stain,
                position = point,
                rotation = Quaternion.LookRotation(tan.sqrMagnitude > 0.001f ? tan : Vector3.forward, normal),
                owner = owner,
                damage = (ownerBody != null ? ownerBody.damage : 12f) * 0.5f * V1Config.DamageScale.Value,
                crit = false,
                force = 0f
            });
        }

        public static bool IgniteAt(GameObject igniter, Vector3 position, float radius)
        {
            if (!NetworkServer.active) return false;
            bool any = false;
            // Loops over a copy of the list, so changes to it made while igniting do not break the
            // loop.
            foreach (var st in V1OilStain.instances.ToArray())
            {
                if (st == null || st.oil == null) continue;
                // A stain counts when the two circles overlap. With radius 2, any stain centre
                // within 3.2 m is lit.
                float reach = radius + st.radius;
                if ((st.transform.position - position).sqrMagnitude > reach * reach) continue;
                if (!st.oil.isIgnited) st.oil.IgniteOil(false);
                any = true;
            }
            return any;
        }

        /// <summary>
        /// Private OilController field, looked up by reflection. If it is not found this is null,
        /// and Spill skips the refresh.
        /// </summary>
        static readonly FieldInfo stopwatch = typeof(OilController).GetField("oilControllerStopWatch",
            BindingFlags.Instance | BindingFlags.NonPublic);
    }

    public class V1OilStain : MonoBehaviour
    {
        /// <summary>
        /// Live stains in the order they were enabled. Spill treats index 0 as the oldest.
        /// </summary>
        public static readonly System.Collections.Generic.List<V1OilStain> instances
            = new System.Collections.Generic.List<V1OilStain>();

        public OilController oil { get; private set; }
        public float radius { get { return V1Oil.StainRadius; } }
        public bool burning { get; private set; }

        private ProjectileDotZone zone;
        private ProjectileController controller;
        /// <summary>
        /// Starts at zero, so the first lit tick ignites soaked targets at once, then every 0.5 s
        /// after that.
        /// </summary>
        private float soakTimer;

        private void Awake()
        {
            oil = GetComponent<OilController>();
            zone = GetComponent<ProjectileDotZone>();
            controller = GetComponent<ProjectileController>();
        }

        private void OnEnable() { instances.Add(this); }
        private void OnDisable() { instances.Remove(this); }

        // The first lit tick sets the burn to the fire time; while lit,
        // soaked targets nearby are ignited at a fixed interval.
        private void FixedUpdate()
        {
            if (!NetworkServer.active || oil == null || !oil.isIgnited) return;
            if (!burning)
            {
                burning = true;
                // The damage zone's life is cut to 8 seconds from the moment of ignition, and its
                // elapsed time is reset.
                if (zone != null) { zone.lifetime = V1Oil.FireTime; zone.ResetTotalStopWatchTime(); }
            }
            soakTimer -= Time.fixedDeltaTime;
            if (soakTimer <= 0f)
            {
                soakTimer = 0.5f;
                V1Gasoline.IgniteSoaked(controller != null ? controller.owner : null, transform.position, radius);
            }
        }

        // Whether a foot position lies within an unlit stain, with some
        // slack above and below its plane.
        public static bool IsOnOil(Vector3 foot)
        {
            foreach (var st in instances)
            {
                if (st == null || (st.oil != null && st.oil.isIgnited)) continue;
                var d = foot - st.transform.position;
                float along = Vector3.Dot(d, st.transform.up);
                // The foot may lie up to 0.5 m below or 1 m above the stain along its up axis.
                if (along < -0.5f || along > 1f) continue;
                // Distance across the stain's plane must be under the 1.2 m radius.
                if ((d - st.transform.up * along).sqrMagnitude >= st.radius * st.radius) continue;
                return true;
            }
            return false;
        }
    }
}
