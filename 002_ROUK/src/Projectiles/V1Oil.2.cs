/*
 * Builds a gasoline-coloured oil stain projectile from CHEF's impact-oil prefab, then spawns,
 * merges, caps and ignites those stains on the server. Init must run first: if it fails, stain
 * stays null and Spill does nothing. Each live V1OilStain registers itself in a static list, which
 * Spill, IgniteAt and IsOnOil scan. Once a stain's OilController ignites, the stain shortens its
 * damage zone to the fire time and every half second calls V1Gasoline.IgniteSoaked around itself.
 * Recolouring swaps the `_RemapTex` ramp on cloned materials, which are cached per source
 * material.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace ROUK.Projectiles
{
    internal static class V1Oil
    {
        public static GameObject stain;
        /// <summary>
        /// MergeDistance is measured between stain centres. StainRadius is both the target collider
        /// reach in Init and the overlap radius used by ignition and foot checks.
        /// </summary>
        public const float StainRadius = 1.2f, MergeDistance = 0.825f;
        public const float OilLifetime = 30f, FireTime = 4f, FireDamage = 0.5f;
        public const int MaxStains = 150;
        /// <summary>
        /// If the private stopwatch field isn't found, this is null and merged spills stop
        /// refreshing the puddle's age.
        /// </summary>
        static readonly FieldInfo stopwatch = typeof(OilController).GetField("oilControllerStopWatch",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        /// <summary>
        /// Keyed by source material, so each CHEF material is cloned and given a ramp only once,
        /// however many Recolor passes touch it.
        /// </summary>
        static readonly Dictionary<Material, Material> gasolineMaterials = new Dictionary<Material, Material>();

        public static void Init()
        {
            // Build on CHEF's stain: its visual, its decal, its collider.
            // Everything that decides stat-setting and fire is V1.
            GameObject src = null;
            try
            {
                src = Common.V1Assets.Load<GameObject>("RoR2/DLC2/Chef/ChefImpactOil.prefab");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("ROUK oil: CHEF's oil spill didn't load: " + e.Message);
            }
            if (!src || !src.GetComponent<OilController>())
            {
                Plugin.Log.LogWarning("ROUK oil: no oil spill projectile; gasoline won't stain the ground");
                return;
            }
            stain = PrefabAPI.InstantiateClone(src, "V1OilStain", true);
            var simple = stain.GetComponent<ProjectileSimple>();
            // Speed 0 keeps the stain where it was fired. The projectile outlives the 30-second
            // dot zone by nine seconds.
            if (simple) { simple.desiredForwardSpeed = 0; simple.lifetime = 39.0f; }
            var zone = stain.GetComponent<ProjectileDotZone>();
            if (zone) zone.lifetime = OilLifetime;
            // The decal wears the collider; scale it to the stain's stated reach.
            var hitBoxGroup = stain.GetComponent<HitBoxGroup>();
            Transform hitBox = (hitBoxGroup && hitBoxGroup.hitBoxes != null && hitBoxGroup.hitBoxes.Length > 0
                && hitBoxGroup.hitBoxes[0])
                ? hitBoxGroup.hitBoxes[0].transform : null;
            // Half the larger horizontal world scale of the first hitbox, or 4 when there is none.
            // For example, a hitbox scaled 8 gives radius 4, so the prefab is scaled by 1.2 / 4 =
            // 0.3.
            float hitRadius = hitBox
                ? Mathf.Max(hitBox.lossyScale.x, hitBox.lossyScale.z) * 0.5f : 4f;
            // Max keeps a zero-sized hitbox from dividing by zero.
            stain.transform.localScale *= StainRadius / Mathf.Max(hitRadius, 0.01f);
            stain.AddComponent<V1OilStain>();
            var ctrl = stain.GetComponent<ProjectileController>();
            GameObject ghost = ctrl ? ctrl.ghostPrefab : null;
            // Falls back to loading the ghost through its addressable key when the controller
            // holds no direct ghost reference.
            if (!ghost && ctrl && ctrl.ghostPrefabAddress != null && ctrl.ghostPrefabAddress.RuntimeKeyIsValid())
            {
                try
                {
                    ghost = Addressables.LoadAssetAsync<GameObject>(ctrl.ghostPrefabAddress.RuntimeKey).WaitForCompletion();
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("ROUK oil: CHEF's oil visual didn't load: " + e.Message);
                }
            }
            if (ghost)
            {
                // CHEF's renderer and texture ramp, recoloured: orange and dark
                // magenta become gasoline's tar and iridescence.
                ctrl.ghostPrefab = GasolineGhost(ghost);
                // The address is replaced with an empty one, leaving the recoloured clone in
                // ghostPrefab as the visual source.
                ctrl.ghostPrefabAddress = new AssetReferenceT<GameObject>("");
            }
            else
            {
                // Without a ghost, only the stain prefab's own materials are recoloured.
                Recolor(stain);
            }
            R2API.ContentAddition.AddProjectile(stain);
            Plugin.Log.LogInfo($"ROUK oil: stain from {src.name}, CHEF radius {hitRadius:0.00} -> {StainRadius}");
        }

        // The ghost is cloned and recoloured; the stain itself is recoloured too.
        static GameObject GasolineGhost(GameObject src)
        {
            var ghost = PrefabAPI.InstantiateClone(src, "V1OilStainGhost", false);
            Recolor(ghost);
            // Works on the static stain, so it relies on Init having assigned it. Cached materials
            // make a second pass reuse the same clones.
            Recolor(stain);
            return ghost;
        }
        // Gasoline shares CHEF's shape: only the ramp texture changes, and
        // fire or frozen materials are left alone.
        static Material Gasoline(Material oil)
        {
            // Materials without a ramp property come back unchanged, which Recolor counts as no
            // change.
            if (!oil || !oil.HasProperty("_RemapTex"))
            {
                return oil;
            }
            string name = oil.name.ToLowerInvariant();
            if (name.Contains("fire") || name.Contains("frozen"))
            {
                return oil;
            }
            if (!gasolineMaterials.TryGetValue(oil, out Material gasoline))
            {
                // The clone keeps every shader setting of the source; only the ramp texture is
                // replaced.
                gasoline = new Material(oil) { name = "matV1Gasoline" };
                gasoline.SetTexture("_RemapTex", GasolineRamp());
                gasolineMaterials[oil] = gasoline;
            }
            return gasoline;
        }

        // Decals carry their own materials; recolour them all, renderers too.
        static void Recolor(GameObject root)
        {
            // Counts components whose materials changed. It only feeds the log line.
            int n = 0;
            foreach (var osc in root.GetComponentsInChildren<OilGhostController>(true))
            {
                var g = Gasoline(osc.oilMat);
                if (g != osc.oilMat)
                {
                    osc.oilMat = g;
                    n++;
                }
            }
            foreach (var decal in root.GetComponentsInChildren<ThreeEyedGames.Decal>(true))
            {
                var g = Gasoline(decal.Material);
                Plugin.Log.LogInfo("ROUK oil: decal " + decal.name + " "
                    + (decal.Material ? decal.Material.name : "none") + (g != decal.Material ? " -> gasoline" : ""));
                if (g != decal.Material)
                {
                    decal.Material = g;
                    n++;
                }
            }
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // The array is written back only when at least one slot changed.
                var mats = renderer.sharedMaterials;
                bool dirty = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    var g = Gasoline(mats[i]);
                    if (g != mats[i])
                    {
                        mats[i] = g;
                        dirty = true;
                    }
                }
                if (dirty)
                {
                    renderer.sharedMaterials = mats;
                    n++;
                }
            }
            Plugin.Log.LogInfo($"ROUK oil: {root.name}: {n} oil materials recoloured");
        }
        // CHEF's gradient, remapped: near-black warms through a dark tone
        // to violet.
        static Texture2D GasolineRamp()
        {
            // 256 wide and 16 tall, with no mipmaps. Clamp keeps lookups at the ends from
            // wrapping.
            var ramp = new Texture2D(256, 16, TextureFormat.RGBA32, false) { name = "texV1GasolineRamp", wrapMode = TextureWrapMode.Clamp };
            var dark = new Color(0.015f, 0.003f, 0.025f);     // black wax, the base
            var amber = new Color(0.05f, 0.010f, 0.085f);
            var violet = new Color(0.18f, 0.040f, 0.27f);     // iridescence
            var pixels = new Color[256 * 16];
            for (int x = 0; x < 256; x++)
            {
                float t = x / 255f;
                // For t below 0.30 the colour stays dark. At t = 0.475 it is halfway from dark to
                // amber, and above 0.65 it blends amber into violet.
                var c = t < 0.65f
                    ? Color.Lerp(dark, amber, Mathf.InverseLerp(0.30f, 0.65f, t))
                    : Color.Lerp(amber, violet, Mathf.InverseLerp(0.65f, 1f, t));
                // alpha rises over a narrow band of the ramp
                c.a = Mathf.InverseLerp(0.29f, 0.38f, t);
                // Alpha is 0 below t = 0.29 and 1 above 0.38; for example, t = 0.335 gives 0.5.
                // The same colour fills all 16 rows of the column.
                int x32 = x;
                for (int y = 0; y < 16; y++) pixels[y * 256 + x32] = c;
            }
            ramp.SetPixels(pixels);
            // Uploads the pixels and marks the texture non-readable.
            ramp.Apply(false, true);
            return ramp;
        }

        public static void Spill(GameObject owner, Vector3 point, Vector3 normal)
        {
            // Server only, and only once Init has produced a stain.
            if (!stain || !NetworkServer.active || !ProjectileManager.instance)
            {
                return;
            }
            var stains = V1OilStain.instances;
            foreach (var s in stains)
            {
                // Merge: a spill on an existing puddle replenishes it
                if (s && (s.transform.position - point).sqrMagnitude <= MergeDistance * MergeDistance)
                {
                    // A burning puddle is not refreshed, but it still absorbs the spill, so no new
                    // stain appears on top of it.
                    if (!s.burning && stopwatch != null && s.oil)
                    {
                        stopwatch.SetValue(s.oil, 0f);
                    }
                    return;
                }
            }
            // At the cap the first entry, which is the earliest enabled, is destroyed. If that
            // entry is already null, nothing is removed.
            if (stains.Count >= MaxStains && stains[0])
            {
                UnityEngine.Object.Destroy(stains[0].gameObject);
            }
            var body = owner ? owner.GetComponent<CharacterBody>() : null;
            // A near-zero normal falls back to straight up.
            if (normal.sqrMagnitude < 0.01f) normal = Vector3.up;
            // A random tangent spins each stain about its normal. If the random vector is nearly
            // parallel to the normal, forward is used instead.
            Vector3 tangent = Vector3.ProjectOnPlane(UnityEngine.Random.onUnitSphere, normal);
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = stain,
                position = point,
                rotation = Quaternion.LookRotation(tangent.sqrMagnitude > 0.001f ? tangent : Vector3.forward, normal),
                owner = owner,
                damage = (body ? body.damage : 12f) * 0.5f * V1Config.DamageScale.Value,
                crit = false,
                force = 0f
            });
        }
        // Lights every puddle that the flame's radius overlaps.
        public static bool IgniteAt(GameObject igniter, Vector3 position, float radius)
        {
            if (!NetworkServer.active)
            {
                return false;
            }
            bool lit = false;
            // Iterates a copy of the list, not the live list.
            foreach (var s in V1OilStain.instances.ToArray())
            {
                if (!s || !s.oil)
                {
                    continue;
                }
                // Overlap test between two circles. For example, a flame of radius 2 reaches stain
                // centres within 3.2 units.
                float reach = radius + s.radius;
                if ((s.transform.position - position).sqrMagnitude <= reach * reach)
                {
                    if (!s.oil.isIgnited)
                    {
                        // Stains already burning still count toward the result, so it reports any
                        // stain in reach, not just newly lit ones.
                        s.oil.IgniteOil(false);
                    }
                    lit = true;
                }
            }
            return lit;
        }
    }

    public class V1OilStain : MonoBehaviour
    {
        /// <summary>
        /// Filled and emptied by OnEnable and OnDisable, so entries are ordered by when they were
        /// enabled.
        /// </summary>
        public static readonly List<V1OilStain> instances = new List<V1OilStain>();
        public OilController oil { get; private set; }
        ProjectileDotZone zone;
        ProjectileController controller;
        public float radius => V1Oil.StainRadius;    // the collider's scaled reach
        public bool burning { get; private set; }
        /// <summary>
        /// Starts at zero, so the first burning fixed step soaks its surroundings at once.
        /// </summary>
        float soakTimer;

        void Awake()
        {
            oil = GetComponent<OilController>();
            zone = GetComponent<ProjectileDotZone>();
            controller = GetComponent<ProjectileController>();
        }
        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);

        void FixedUpdate()
        {
            if (!NetworkServer.active || !oil || !oil.isIgnited)
            {
                return;
            }
            // Runs once per stain. Resetting the zone stopwatch makes the 4-second fire time count
            // from ignition rather than from the spill.
            if (!burning)
            {
                burning = true;
                // Fire lingers: the stain becomes a normal fire zone for a few seconds
                if (zone)
                {
                    zone.lifetime = V1Oil.FireTime;
                    zone.ResetTotalStopWatchTime();
                }
            }
            soakTimer -= Time.fixedDeltaTime;
            if (soakTimer <= 0f)
            {
                // After the first pass, soaked targets around the puddle are ignited every half
                // second while it burns.
                soakTimer = 0.5f;
                V1Gasoline.IgniteSoaked(controller ? controller.owner : null, transform.position, radius);
            }
        }
        // Whether a foot stands in a puddle that is not burning
        public static bool IsOnOil(Vector3 foot)
        {
            foreach (var s in instances)
            {
                if (!s)
                {
                    continue;
                }
                // Burning puddles are skipped, so this reports unlit oil only.
                if (s.oil && s.oil.isIgnited)
                {
                    continue;
                }
                Vector3 d = foot - s.transform.position;
                // A cylinder test along the stain's up axis: height from -0.5 to 1, then
                // horizontal distance strictly under the radius.
                float up = Vector3.Dot(d, s.transform.up);
                if (up < -0.5f || up > 1f)
                {
                    continue;
                }
                if ((d - s.transform.up * up).sqrMagnitude < s.radius * s.radius)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
