/*
 * Builds one pair of cap and beam material instances for each WardenPaddleVisualMap asset and
 * keeps it, so all paddles that use the same map share the pair. Each pair is a copy of the map's
 * templates with the map's settings applied. It is tagged with the lite keyword from the active
 * quality profile, and the tag is re-applied whenever ProfileChanged fires. Clear destroys the
 * pairs and drops the subscription.
 */
using System.Collections.Generic;
using UnityEngine;

public static class WardenPaddleVisualMaterialCache
{
    private const string LiteKeyword = "_DUEL_LITE";
    /// <summary>
    /// The key is the asset instance, not its ids, so two assets with the same ids get separate
    /// materials.
    /// </summary>
    private static readonly Dictionary<WardenPaddleVisualMap, CachedMaterials> CachedByMap =
        new Dictionary<WardenPaddleVisualMap, CachedMaterials>();
    private static bool subscribedToQuality;

    /// <summary>
    /// Returns true only when both materials exist. The outputs are set to null first, so a false
    /// result never carries values from an earlier call.
    /// </summary>
    public static bool TryResolve(
        WardenPaddleVisualMap? map,
        out Material? capMaterial,
        out Material? beamMaterial)
    {
        capMaterial = null;
        beamMaterial = null;
        if (map == null)
        {
            return false;
        }

        EnsureQualitySubscription();
        if (!CachedByMap.TryGetValue(map, out CachedMaterials? cached))
        {
            Material? capTemplate = map.ResolveCapMaterialTemplate();
            Material? beamTemplate = map.ResolveBeamMaterialTemplate();
            // If either template is missing, nothing is cached, so a later call tries the lookup
            // again.
            if (capTemplate == null || beamTemplate == null)
            {
                return false;
            }

            cached = new CachedMaterials(
                CreateConfiguredMaterial(capTemplate, map, isCap: true),
                CreateConfiguredMaterial(beamTemplate, map, isCap: false));
            CachedByMap.Add(map, cached);
            // New entries take the current profile right away, because ProfileChanged only reports
            // changes that come later.
            ApplyQuality(cached, BattleViewQualityController.ActiveProfile.useLitePaddleMaterial);
        }

        capMaterial = cached.capMaterial;
        beamMaterial = cached.beamMaterial;
        return capMaterial != null && beamMaterial != null;
    }

    public static void Clear()
    {
        foreach (CachedMaterials cached in CachedByMap.Values)
        {
            DestroyMaterial(cached.capMaterial);
            DestroyMaterial(cached.beamMaterial);
        }

        CachedByMap.Clear();
        if (subscribedToQuality)
        {
            BattleViewQualityController.ProfileChanged -= HandleQualityChanged;
            subscribedToQuality = false;
        }
    }

    /// <summary>
    /// Runs before the first scene loads and empties the static cache and subscription, which could
    /// otherwise carry over from an earlier play session when domain reload is off.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetRuntimeState()
    {
        Clear();
    }

    private static Material CreateConfiguredMaterial(
        Material template,
        WardenPaddleVisualMap map,
        bool isCap)
    {
        // The copy keeps per-map values off the shared template. DontSave keeps the runtime copy
        // out of saved scenes and assets.
        var material = new Material(template)
        {
            name = $"{template.name} [{map.WardenId}:{map.SkinId}]",
            hideFlags = HideFlags.DontSave
        };

        if (isCap)
        {
            map.ApplyCapMaterial(material);
        }
        else
        {
            map.ApplyBeamMaterial(material);
        }

        return material;
    }

    /// <summary>
    /// Unity's null check also treats an already destroyed material as null. DestroyImmediate is
    /// used outside play mode, where Destroy is not allowed.
    /// </summary>
    private static void DestroyMaterial(Material material)
    {
        if (material == null)
        {
            return;
        }

        if (Application.isPlaying)
        {
            Object.Destroy(material);
        }
        else
        {
            Object.DestroyImmediate(material);
        }
    }

    private static void EnsureQualitySubscription()
    {
        if (subscribedToQuality)
        {
            return;
        }

        BattleViewQualityController.ProfileChanged += HandleQualityChanged;
        subscribedToQuality = true;
    }

    private static void HandleQualityChanged(BattleViewQualityProfile profile)
    {
        foreach (CachedMaterials cached in CachedByMap.Values)
        {
            ApplyQuality(cached, profile.useLitePaddleMaterial);
        }
    }

    private static void ApplyQuality(CachedMaterials materials, bool useLiteShader)
    {
        ApplyKeyword(materials.capMaterial, useLiteShader);
        ApplyKeyword(materials.beamMaterial, useLiteShader);
    }

    private static void ApplyKeyword(Material? material, bool enabled)
    {
        if (material == null)
        {
            return;
        }

        if (enabled)
        {
            material.EnableKeyword(LiteKeyword);
        }
        else
        {
            material.DisableKeyword(LiteKeyword);
        }
    }

    private sealed class CachedMaterials
    {
        public readonly Material capMaterial;
        public readonly Material beamMaterial;

        public CachedMaterials(Material capMaterial, Material beamMaterial)
        {
            this.capMaterial = capMaterial;
            this.beamMaterial = beamMaterial;
        }
    }
}
