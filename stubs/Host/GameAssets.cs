// Stand-in for the game's effects, materials and shaders behind the keys the plug-in loads: each effect a
// plain object with its EffectComponent, each material and shader a plain one.
using System;
using System.Collections.Generic;
using System.IO;
using RoR2;
using UnityEngine;

namespace Stubs
{
    public static partial class HostContent
    {
        static readonly HashSet<string> effects = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "RoR2/Base/Commando/TracerCommandoDefault.prefab", "RoR2/Base/Huntress/TracerHuntressSnipe.prefab",
            "RoR2/Base/Bandit2/TracerBandit2Shotgun.prefab", "RoR2/Base/Toolbot/TracerToolbotNails.prefab",
            "RoR2/DLC1/Railgunner/TracerRailgunSuper.prefab", "RoR2/DLC1/Railgunner/TracerRailgun.prefab",
            "RoR2/Base/GoldGat/TracerGoldGat.prefab", "RoR2/Base/Commando/HitsparkCommando.prefab",
            "RoR2/Base/Commando/HitsparkCommandoShotgun.prefab", "RoR2/Base/Common/VFX/OmniImpactVFXLarge.prefab",
            "RoR2/DLC1/Railgunner/ImpactRailgun.prefab", "RoR2/Base/Common/VFX/Muzzleflash1.prefab",
            "RoR2/Base/Common/VFX/MuzzleflashBarrage.prefab", "RoR2/DLC1/Railgunner/MuzzleflashRailgun.prefab",
            "RoR2/Base/Common/VFX/OmniExplosionVFXQuick.prefab", "RoR2/Base/Common/VFX/OmniExplosionVFX.prefab",
            "RoR2/Base/Scav/OmniExplosionVFXScavCannonImpactExplosion.prefab", "RoR2/Base/Lightning/LightningStrikeImpact.prefab",
            "RoR2/Base/Loader/OmniImpactVFXLoader.prefab", "RoR2/Base/Parent/ParentSlamEffect.prefab",
            "RoR2/Base/Common/VFX/CharacterLandImpact.prefab", "RoR2/Base/Mage/MageFlamethrowerEffect.prefab",
            "RoR2/Base/UI/SimpleDotCrosshair.prefab", "Prefabs/Effects/FeatherEffect",
        };

        static readonly HashSet<string> materials = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "RoR2/Base/GoldGat/matGoldGat.mat", "RoR2/Base/Common/VFX/matCoin5.mat", "RoR2/Base/Loader/matLoaderHookRope.mat",
            "RoR2/Base/Toolbot/matSkateSparks.mat", "RoR2/Base/Common/VFX/matOmniHitspark1Generic.mat",
            "RoR2/Base/Common/VFX/matGenericDustImpactCloud.mat", "RoR2/Base/Common/VFX/matOpaqueDustLight.mat",
            "RoR2/Base/Common/VFX/matTracerBright.mat", "RoR2/Base/Common/VFX/matTracer.mat",
        };

        // The game's shaders by key; their names start "Hopoo", as the plug-in tells the game's materials by.
        static readonly Dictionary<string, string> shaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["RoR2/Base/Shaders/HGStandard.shader"] = "Hopoo Games/Deferred/Standard",
            ["RoR2/Base/Shaders/HGCloudRemap.shader"] = "Hopoo Games/FX/Cloud Remap",
        };

        // How to build a key's object outside the builders list; null for a key the game doesn't have.
        static Func<UnityEngine.Object> GameAsset(string key)
        {
            string name = Path.GetFileNameWithoutExtension(key);
            if (effects.Contains(key)) return () => { var go = Asset(name); go.AddComponent<EffectComponent>(); return go; };
            if (materials.Contains(key)) return () => new Material(Shader.Find("Hopoo Games/Deferred/Standard")) { name = name };
            if (shaders.TryGetValue(key, out var shader)) return () => Shader.Find(shader);
            return null;
        }
    }
}
