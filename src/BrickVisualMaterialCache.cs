/*
 * Hands out one material per brick map and tier, cloned from the map's template and kept in a
 * static dictionary, so bricks sharing a map and tier share one material. Each clone gets the lite
 * keyword from the active quality profile when created, and again on every ProfileChanged event.
 * The cache subscribes to that event on first use. Clear destroys every clone and drops the
 * subscription, and it also runs at subsystem registration.
 */
using System.Collections.Generic;
using UnityEngine;

public static class BrickVisualMaterialCache
{
    private const string LiteKeyword = "_DUEL_LITE";

    private static readonly Dictionary<BrickVisualMap, CachedTierMaterials> CachedByMap = new();
    private static bool subscribedToQuality;

    public static bool TryResolve(BrickVisualMap map, BrickTier tier, out Sprite sprite, out Material material)
    {
        sprite = null;
        material = null;

        Material templateMaterial;
        // Both assets must load from the map. The sprite itself is not cached; it is fetched from
        // the map on every call.
        if (map == null || !map.TryResolveTier(tier, out sprite, out templateMaterial))
        {
            return false;
        }

        EnsureQualitySubscription();

        if (!CachedByMap.TryGetValue(map, out CachedTierMaterials cachedMaterials))
        {
            cachedMaterials = new CachedTierMaterials();
            CachedByMap.Add(map, cachedMaterials);
        }

        if (!cachedMaterials.TryGet(tier, out material))
        {
            // DontSave keeps the runtime clone out of saved scenes. The skin id in the name tells
            // apart clones made from different maps.
            material = new Material(templateMaterial)
            {
                name = templateMaterial.name + " [" + map.SkinId + "]",
                hideFlags = HideFlags.DontSave,
            };
            cachedMaterials.Add(tier, material);
            // A new clone takes the current quality setting right away, because ProfileChanged
            // only reaches materials already cached.
            ApplyKeyword(material, BattleViewQualityController.ActiveProfile.useLiteBrickVisuals);
        }

        return sprite != null && material != null;
    }

    public static void Clear()
    {
        foreach (CachedTierMaterials cachedMaterials in CachedByMap.Values)
        {
            cachedMaterials.Destroy();
        }

        CachedByMap.Clear();
        if (subscribedToQuality)
        {
            BattleViewQualityController.ProfileChanged -= HandleQualityChanged;
            subscribedToQuality = false;
        }
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetRuntimeState()
    {
        Clear();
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
        foreach (CachedTierMaterials cachedMaterials in CachedByMap.Values)
        {
            cachedMaterials.ApplyQuality(profile.useLiteBrickVisuals);
        }
    }

    private static void ApplyKeyword(Material material, bool enabled)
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

    private sealed class CachedTierMaterials
    {
        private readonly Dictionary<BrickTier, Material> materials = new();

        public bool TryGet(BrickTier tier, out Material material)
        {
            return materials.TryGetValue(tier, out material);
        }

        public void Add(BrickTier tier, Material material)
        {
            materials.Add(tier, material);
        }

        public void ApplyQuality(bool useLiteShader)
        {
            foreach (Material material in materials.Values)
            {
                ApplyKeyword(material, useLiteShader);
            }
        }

        public void Destroy()
        {
            foreach (Material material in materials.Values)
            {
                if (material == null)
                {
                    continue;
                }

                // Object.Destroy is deferred and meant for play mode, so clears made in edit mode
                // destroy immediately.
                if (Application.isPlaying)
                {
                    Object.Destroy(material);
                }
                else
                {
                    Object.DestroyImmediate(material);
                }
            }

            materials.Clear();
        }
    }
}
