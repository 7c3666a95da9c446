/*
 * Gives a panel Image a material built from a source material loaded by address, with map-set
 * textures and preset values layered on top. A static dictionary keyed by the source, map set and
 * preset holds one runtime copy per combination, so handlers with the same three inputs share one
 * material. Each Apply recopies the source properties before the overlays, and that change reaches
 * every image using the shared copy. The component also runs in edit mode, and its context-menu
 * commands can write a material back into the preset.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[ExecuteAlways]
[RequireComponent(typeof(Image))]
public sealed class UIPanelMaterialHandler : MonoBehaviour
{
    [SerializeField] private Image targetImage;
    /// <summary>
    /// When false, Apply runs only on explicit calls or from the context menu.
    /// </summary>
    [SerializeField] private bool applyOnEnable = true;
    [SerializeField] private string sourceMaterialAddress;

    [SerializeField] private UIPanelMapSet mapSet;
    [SerializeField] private UIPanelMaterialPreset preset;

    /// <summary>
    /// The shared copy last assigned here; OnDestroy restores the source only while the image still
    /// uses it.
    /// </summary>
    private Material appliedMaterial;
    /// <summary>
    /// Cached result of the address lookup, cleared by SetSourceMaterialAddress and
    /// ClearSourceMaterial.
    /// </summary>
    private Material resolvedSourceMaterial;

    /// <summary>
    /// Static, so the cache outlives individual handlers; an entry whose material has been
    /// destroyed is rebuilt on the next lookup.
    /// </summary>
    private static readonly Dictionary<RuntimePanelMaterialKey, Material> RuntimeMaterials = new();

    private void Reset()
    {
        targetImage = GetComponent<Image>();
    }

    private void OnEnable()
    {
        if (!applyOnEnable)
        {
            return;
        }

        Apply();
    }

    private void OnValidate()
    {
        if (!targetImage)
        {
            targetImage = GetComponent<Image>();
        }
    }

    private void OnDestroy()
    {
        // If something else has since replaced the image's material, that material is left in
        // place.
        if (!targetImage || targetImage.material != appliedMaterial)
        {
            return;
        }

        targetImage.material = GetSourceMaterial();
    }

    [ContextMenu("Apply")]
    public void Apply()
    {
        if (!targetImage)
        {
            return;
        }

        Material sourceMaterial = GetSourceMaterial();

        if (!sourceMaterial)
        {
            return;
        }

        appliedMaterial = ResolveSharedMaterial(sourceMaterial);

        if (!appliedMaterial)
        {
            return;
        }

        // Recopying the source first keeps values from earlier Apply calls from piling up; the
        // preset runs last, so any property it writes wins over the map set.
        appliedMaterial.CopyPropertiesFromMaterial(sourceMaterial);

        if (mapSet)
        {
            mapSet.ApplyTo(appliedMaterial);
        }

        if (preset)
        {
            preset.ApplyTo(appliedMaterial);
        }

        targetImage.material = appliedMaterial;
    }

    [ContextMenu("Apply Material To Preset/From Source Material")]
    public void ApplySourceMaterialToPreset()
    {
        if (!preset)
        {
            return;
        }

        Material sourceMaterial = GetSourceMaterial();

        if (!sourceMaterial)
        {
            return;
        }

        preset.ApplyFrom(sourceMaterial);
    }

    [ContextMenu("Apply Material To Preset/From Applied Image Material")]
    public void ApplyAppliedMaterialToPreset()
    {
        if (!preset)
        {
            return;
        }

        if (!targetImage)
        {
            return;
        }

        if (!targetImage.material)
        {
            return;
        }

        preset.ApplyFrom(targetImage.material);
    }

    private Material ResolveSharedMaterial(Material sourceMaterial)
    {
        RuntimePanelMaterialKey key = new RuntimePanelMaterialKey(sourceMaterial, mapSet, preset);

        // The !material test catches a destroyed material still stored in the dictionary.
        if (!RuntimeMaterials.TryGetValue(key, out Material material) || !material)
        {
            // DontSave keeps this runtime copy out of saved scenes and assets.
            material = new Material(sourceMaterial)
            {
                name = $"{sourceMaterial.name} ({ResolveVariantName()})",
                hideFlags = HideFlags.DontSave
            };

            RuntimeMaterials[key] = material;
        }

        return material;
    }

    private string ResolveVariantName()
    {
        if (preset)
        {
            return preset.name + " Shared Panel";
        }

        if (mapSet)
        {
            return mapSet.name + " Shared Panel";
        }

        return "Shared Panel";
    }

    public void SetSourceMaterialAddress(string address)
    {
        sourceMaterialAddress = address;
        // Only forces a reload on the next lookup; Apply must run again for the image to change.
        resolvedSourceMaterial = null;
    }

    public void ClearSourceMaterial()
    {
        resolvedSourceMaterial = null;
    }

    private Material GetSourceMaterial()
    {
        if (resolvedSourceMaterial)
        {
            return resolvedSourceMaterial;
        }

        if (string.IsNullOrWhiteSpace(sourceMaterialAddress))
        {
            return null;
        }

        // A failed lookup leaves the cache empty, so the next call tries again.
        resolvedSourceMaterial = VisualAssetService.GetMaterial(
            sourceMaterialAddress,
            VisualAssetScope.UiTheme);

        return resolvedSourceMaterial;
    }

    /// <summary>
    /// Compares the three inputs by entity id; an unassigned map set or preset becomes
    /// EntityId.None, so handlers that all lack it share one entry.
    /// </summary>
    private readonly struct RuntimePanelMaterialKey : System.IEquatable<RuntimePanelMaterialKey>
    {
        private readonly EntityId sourceMaterialId;
        private readonly EntityId mapSetId;
        private readonly EntityId presetId;

        public RuntimePanelMaterialKey(Material sourceMaterial, UIPanelMapSet mapSet, UIPanelMaterialPreset preset)
        {
            sourceMaterialId = sourceMaterial ? sourceMaterial.GetEntityId() : EntityId.None;
            mapSetId = mapSet ? mapSet.GetEntityId() : EntityId.None;
            presetId = preset ? preset.GetEntityId() : EntityId.None;
        }

        public bool Equals(RuntimePanelMaterialKey other)
        {
            return sourceMaterialId == other.sourceMaterialId
                   && mapSetId == other.mapSetId
                   && presetId == other.presetId;
        }

        public override bool Equals(object obj)
        {
            return obj is RuntimePanelMaterialKey other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Standard 17/31 hash combining, with unchecked letting the multiplication wrap on
            // overflow.
            unchecked
            {
                int hash = 17;
                hash = (hash * 31) + sourceMaterialId.GetHashCode();
                hash = (hash * 31) + mapSetId.GetHashCode();
                hash = (hash * 31) + presetId.GetHashCode();
                return hash;
            }
        }
    }
}
