/*
 * Holds shared effect prefabs that are loaded synchronously from the base game's Addressables.
 * Init must run first to fill every field with a stock prefab; UseUltrakillTracers then overwrites
 * the tracer fields for which an ULTRAKILL effect exists. The slab and sharp tracers start as
 * copies of the revolver references. The feather effect is loaded lazily through the legacy
 * resource path on first access and then cached. DT holds two damage type combos that differ only
 * in their damage source.
 */
using R2API;
using ROUK.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace ROUK.Common
{
    /// <summary>Shared effect prefabs loaded from the base game; ULTRAKILL tracers replace
    /// the stock ones wherever they loaded.</summary>
    internal static class V1Assets
    {
        /// <summary>
        /// Backing cache for featherEffect, filled on first access.
        /// </summary>
        private static GameObject _featherEffect;

        public static GameObject tracerRevolver, tracerRevolverSuper, tracerShotgun, tracerSlab, tracerSlabSuper,
            tracerSharp, tracerNail, tracerRail, tracerRailMalicious, tracerCoin;
        public static GameObject hitsparkSmall, hitsparkShotgun, hitsparkHeavy, impactRail;
        public static GameObject muzzleSmall, muzzleBig, muzzleRail;
        public static GameObject explosionSmall, explosionBig, explosionHuge;
        public static GameObject lightningImpact, punchImpact;
        public static GameObject groundSlamEffect, landImpact, flamethrowerEffect;
        public static GameObject crosshair;
        /// <summary>
        /// Unity's null check also catches a destroyed object, so the prefab is loaded again if the
        /// cached one has been destroyed.
        /// </summary>
        public static GameObject featherEffect { get { return _featherEffect ? _featherEffect : (_featherEffect = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/FeatherEffect")); } }

        /// <summary>
        /// WaitForCompletion blocks the calling thread until the asset has loaded, so every
        /// reference is usable as soon as Init returns.
        /// </summary>
        public static T Load<T>(string key) where T : UnityEngine.Object
            => Addressables.LoadAssetAsync<T>(key).WaitForCompletion();

        public static void Init()
        {
            // Stock tracers are the fallback until UseUltrakillTracers replaces them.
            tracerRevolver = Load<GameObject>("RoR2/Base/Commando/TracerCommandoDefault.prefab");
            tracerRevolverSuper = Load<GameObject>("RoR2/Base/Huntress/TracerHuntressSnipe.prefab");
            tracerShotgun = Load<GameObject>("RoR2/Base/Bandit2/TracerBandit2Shotgun.prefab");
            tracerNail = Load<GameObject>("RoR2/Base/Toolbot/TracerToolbotNails.prefab");
            tracerRail = Load<GameObject>("RoR2/DLC1/Railgunner/TracerRailgunSuper.prefab");
            tracerRailMalicious = Load<GameObject>("RoR2/DLC1/Railgunner/TracerRailgun.prefab");
            tracerCoin = Load<GameObject>("RoR2/Base/GoldGat/TracerGoldGat.prefab");
            hitsparkSmall = Load<GameObject>("RoR2/Base/Commando/HitsparkCommando.prefab");
            hitsparkShotgun = Load<GameObject>("RoR2/Base/Commando/HitsparkCommandoShotgun.prefab");
            hitsparkHeavy = Load<GameObject>("RoR2/Base/Common/VFX/OmniImpactVFXLarge.prefab");
            impactRail = Load<GameObject>("RoR2/DLC1/Railgunner/ImpactRailgun.prefab");
            muzzleSmall = Load<GameObject>("RoR2/Base/Common/VFX/Muzzleflash1.prefab");
            muzzleBig = Load<GameObject>("RoR2/Base/Common/VFX/MuzzleflashBarrage.prefab");
            muzzleRail = Load<GameObject>("RoR2/DLC1/Railgunner/MuzzleflashRailgun.prefab");
            explosionSmall = Load<GameObject>("RoR2/Base/Common/VFX/OmniExplosionVFXQuick.prefab");
            explosionBig = Load<GameObject>("RoR2/Base/Common/VFX/OmniExplosionVFX.prefab");
            explosionHuge = Load<GameObject>("RoR2/Base/Scav/OmniExplosionVFXScavCannonImpactExplosion.prefab");
            lightningImpact = Load<GameObject>("RoR2/Base/Lightning/LightningStrikeImpact.prefab");
            punchImpact = Load<GameObject>("RoR2/Base/Loader/OmniImpactVFXLoader.prefab");
            groundSlamEffect = Load<GameObject>("RoR2/Base/Parent/ParentSlamEffect.prefab");
            landImpact = Load<GameObject>("RoR2/Base/Common/VFX/CharacterLandImpact.prefab");
            flamethrowerEffect = Load<GameObject>("RoR2/Base/Mage/MageFlamethrowerEffect.prefab");
            crosshair = Load<GameObject>("RoR2/Base/UI/SimpleDotCrosshair.prefab");
            // This must follow the revolver loads, or these fields would copy null. The fields
            // copy references, not links, so when UseUltrakillTracers later changes tracerRevolver
            // the slab tracers keep the stock prefab unless slabBeam exists too.
            tracerSlab = tracerRevolver; tracerSlabSuper = tracerRevolverSuper; tracerSharp = tracerRevolverSuper;
        }

        /// <summary>Swaps in each ULTRAKILL tracer that loaded successfully.</summary>
        public static void UseUltrakillTracers()
        {
            // Each replacement is skipped when the ULTRAKILL effect is null or destroyed, so a
            // failed load keeps the stock tracer. The nail and coin tracers have no counterpart
            // and always stay stock. If Init ran after this method, it would overwrite these
            // replacements.
            if (UkEffects.revolverBeam) tracerRevolver = UkEffects.revolverBeam;
            if (UkEffects.revolverBeamSuper) tracerRevolverSuper = UkEffects.revolverBeamSuper;
            if (UkEffects.revolverBeamSharp) tracerSharp = UkEffects.revolverBeamSharp;
            if (UkEffects.slabBeam) tracerSlab = UkEffects.slabBeam;
            if (UkEffects.slabBeamSuper) tracerSlabSuper = UkEffects.slabBeamSuper;
            if (UkEffects.railBeam) tracerRail = UkEffects.railBeam;
            if (UkEffects.railBeamMalicious) tracerRailMalicious = UkEffects.railBeamMalicious;
            if (UkEffects.shotgunPellet) tracerShotgun = UkEffects.shotgunPellet;
        }
    }

    /// <summary>
    /// Ready-made damage type combos with generic base and extended types; they differ only in
    /// whether the hit counts as from the primary or the secondary skill.
    /// </summary>
    internal static class DT
    {
        public static readonly DamageTypeCombo Primary = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Primary);
        public static readonly DamageTypeCombo Secondary = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Secondary);
    }
}
