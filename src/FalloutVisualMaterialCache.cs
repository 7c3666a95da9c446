/*
 * Builds at most one material per FalloutVisualMap, keyed by the map reference, and keeps it for
 * reuse. Each copy gets the map's values and the lite keyword for the current quality profile. A
 * ProfileChanged subscription, added on first use, toggles that keyword on all cached materials.
 * Clear destroys the copies and unsubscribes.
 */
using System.Collections.Generic;
using UnityEngine;

public static class FalloutVisualMaterialCache
{
    const string LiteKeyword = "_DUEL_LITE";
    static readonly Dictionary<FalloutVisualMap, Material> CachedByMap = new Dictionary<FalloutVisualMap, Material>();
    /// <summary>
    /// Guards against adding HandleQualityChanged to ProfileChanged more than once.
    /// </summary>
    static bool subscribedToQuality;

    public static bool TryResolve(FalloutVisualMap map, out Material material)
    {
        material = null;
        if (!map)
        {
            return false;
        }

        EnsureQualitySubscription();
        if (CachedByMap.TryGetValue(map, out material))
        {
            // Converts through UnityEngine.Object's bool, so a cached material that has been
            // destroyed returns false.
            return material;
        }

        var template = map.ResolveMaterialTemplate();
        // Nothing is cached on failure, so a later call tries the template again.
        if (!template)
        {
            return false;
        }

        // A copy, so the shared template is never changed; DontSave keeps it out of saved scenes
        // and assets.
        material = new Material(template)
        {
            name = $"{template.name} [{map.SkinId}]",
            hideFlags = HideFlags.DontSave
        };
        map.ApplyMaterial(material);
        ApplyKeyword(material, BattleViewQualityController.ActiveProfile.useLiteBackground);
        CachedByMap.Add(map, material);
        return true;
    }

    /// <summary>
    /// Destroy is used in play mode, and DestroyImmediate in edit mode, where Destroy is not
    /// allowed.
    /// </summary>
    public static void Clear()
    {
        foreach (var material in CachedByMap.Values)
        {
            if (material)
            {
                if (Application.isPlaying)
                {
                    Object.Destroy(material);
                }
                else
                {
                    Object.DestroyImmediate(material);
                }
            }
        }

        CachedByMap.Clear();
        if (subscribedToQuality)
        {
            BattleViewQualityController.ProfileChanged -= HandleQualityChanged;
            subscribedToQuality = false;
        }
    }

    /// <summary>
    /// Runs at startup before scenes load, so static state from a previous play session is cleared.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetRuntimeState()
    {
        Clear();
    }

    static void EnsureQualitySubscription()
    {
        if (subscribedToQuality)
        {
            return;
        }

        BattleViewQualityController.ProfileChanged += HandleQualityChanged;
        subscribedToQuality = true;
    }

    static void HandleQualityChanged(BattleViewQualityProfile profile)
    {
        foreach (var material in CachedByMap.Values)
        {
            ApplyKeyword(material, profile.useLiteBackground);
        }
    }

    static void ApplyKeyword(Material material, bool enabled)
    {
        if (!material)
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
}
