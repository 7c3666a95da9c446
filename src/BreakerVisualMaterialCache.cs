/*
 * Keeps one material copy per breaker visual map, built from the map's template and configured by
 * ApplyMaterial. It also keeps the lite-material keyword on each cached copy in step with the
 * battle view quality profile. The profile subscription is made on the first lookup with a
 * non-null map and dropped by Clear, which also destroys the copies.
 */
using System.Collections.Generic;
using UnityEngine;

public static class BreakerVisualMaterialCache
{
    private const string LiteKeyword = "_DUEL_LITE";

    private static readonly Dictionary<BreakerVisualMap, Material>
        CachedByMap = new();

    private static bool subscribedToQuality;

    public static bool TryResolve(
        BreakerVisualMap map,
        out Material material)
    {
        material = null;
        if (map == null)
        {
            return false;
        }

        EnsureQualitySubscription();
        // A cached material destroyed elsewhere compares equal to null through Unity's overloaded
        // operator, so this lookup then reports failure.
        if (CachedByMap.TryGetValue(map, out material))
        {
            return material != null;
        }

        var template = map.ResolveMaterialTemplate();
        // Nothing is cached when the template is missing, so a later call tries to load it again.
        if (template == null)
        {
            return false;
        }

        // Copying leaves the template asset untouched; a template named BallMat with skin ember
        // gives "BallMat [ember]". DontSave keeps the copy out of saved scenes, which is why Clear
        // destroys it explicitly.
        material = new Material(template)
        {
            name = template.name + " [" + map.SkinId + "]",
            hideFlags = HideFlags.DontSave
        };
        map.ApplyMaterial(material);
        ApplyKeyword(
            material,
            BattleViewQualityController.ActiveProfile.useLiteBallMaterial);
        CachedByMap.Add(map, material);
        return true;
    }

    public static void Clear()
    {
        foreach (var material in CachedByMap.Values)
        {
            if (material != null)
            {
                // Destroy is not allowed outside play mode, so DestroyImmediate is used there.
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
            BattleViewQualityController.ProfileChanged
                -= HandleQualityChanged;
            subscribedToQuality = false;
        }
    }

    /// <summary>
    /// Runs before the first scene loads in each play session and clears static state an earlier
    /// session may have left behind.
    /// </summary>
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

        BattleViewQualityController.ProfileChanged +=
            HandleQualityChanged;
        subscribedToQuality = true;
    }

    private static void HandleQualityChanged(
        BattleViewQualityProfile profile)
    {
        foreach (var material in CachedByMap.Values)
        {
            ApplyKeyword(material, profile.useLiteBallMaterial);
        }
    }

    private static void ApplyKeyword(
        Material material,
        bool enabled)
    {
        if (material == null)
        {
            return;
        }

        if (enabled)
        {
            material.EnableKeyword(LiteKeyword);
            return;
        }

        material.DisableKeyword(LiteKeyword);
    }
}
