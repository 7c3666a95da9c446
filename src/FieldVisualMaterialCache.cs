/*
 * Keeps one material instance per field visual map. The first resolve of a map copies its
 * template, applies the map's textures and values, and sets the lite keyword from the active
 * quality profile. Later resolves return that same instance, so every renderer and preview built
 * from one map shares it. A quality-profile subscription, made on first use, keeps the keyword in
 * step on all cached materials until Clear destroys them and unsubscribes.
 */
using System.Collections.Generic;
using UnityEngine;

public static class FieldVisualMaterialCache
{
    private const string LiteKeyword = "_DUEL_LITE";

    /// <summary>
    /// Keyed by the map asset itself, so two maps with the same skin id still get separate
    /// materials.
    /// </summary>
    private static readonly Dictionary<FieldVisualMap, Material> CachedByMap = new Dictionary<FieldVisualMap, Material>();

    /// <summary>
    /// Guards against subscribing the handler twice.
    /// </summary>
    private static bool subscribedToQuality;

    public static bool TryResolve(FieldVisualMap map, out Sprite sprite, out Material material)
    {
        sprite = null;
        material = null;
        if (!map || !map.TryResolve(out sprite, out Material materialTemplate))
            return false;

        // Subscribes only after the map has resolved, so failed lookups never attach the handler.
        EnsureQualitySubscription();

        // A cached entry whose material has since been destroyed makes this return false; it is
        // not rebuilt here.
        if (CachedByMap.TryGetValue(map, out material))
            return sprite && material;

        // DontSave keeps the runtime copy out of saved scenes and assets.
        material = new Material(materialTemplate)
        {
            name = $"{materialTemplate.name} [{map.SkinId}]",
            hideFlags = HideFlags.DontSave
        };

        map.ApplyMaterial(material, sprite.texture);
        // Textures and values are applied first, then the keyword is set from the current profile,
        // before the entry is stored.
        ApplyKeyword(material, BattleViewQualityController.ActiveProfile.useLiteBackground);
        CachedByMap.Add(map, material);
        // The sprite was already confirmed by map.TryResolve, so on this path the result is true.
        return sprite != null;
    }

    public static void Clear()
    {
        foreach (Material material in CachedByMap.Values) {
            if (!material)
                continue;

            // Destroy is used in play mode; DestroyImmediate is used in the editor, where deferred
            // destruction does not run.
            if (Application.isPlaying)
                Object.Destroy(material);
            else
                Object.DestroyImmediate(material);
        }

        CachedByMap.Clear();

        if (!subscribedToQuality)
            return;

        BattleViewQualityController.ProfileChanged -= HandleQualityChanged;
        subscribedToQuality = false;
    }

    /// <summary>
    /// Runs at subsystem registration, so cached materials and the subscription from an earlier
    /// play session are dropped.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetRuntimeState()
        => Clear();

    private static void EnsureQualitySubscription()
    {
        if (subscribedToQuality)
            return;

        BattleViewQualityController.ProfileChanged += HandleQualityChanged;
        subscribedToQuality = true;
    }

    /// <summary>
    /// Updates cached materials in place, so renderers already using them change without resolving
    /// again.
    /// </summary>
    private static void HandleQualityChanged(BattleViewQualityProfile profile)
    {
        foreach (Material material in CachedByMap.Values)
            ApplyKeyword(material, profile.useLiteBackground);
    }

    private static void ApplyKeyword(Material material, bool enabled)
    {
        if (!material)
            return;

        if (enabled)
            material.EnableKeyword(LiteKeyword);
        else
            material.DisableKeyword(LiteKeyword);
    }
}
