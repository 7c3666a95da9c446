/*
 * Assigns a material to a SpriteRenderer at Start. A Material set at runtime wins; otherwise the
 * address is resolved through VisualAssetService under the chosen scope. Writes go through
 * sharedMaterial, so no per-renderer copy is created. An empty address or a failed lookup clears
 * the material and logs a warning.
 */
using UnityEngine;

/// <summary>
/// Boot-time SpriteRenderer material binder.
/// Resolves a runtime material from VisualAssetService and assigns it once.
/// No GetComponent in hot paths, no Update loop.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(SpriteRenderer))]
public sealed class SpriteRendererMaterialBinder : MonoBehaviour
{
    [SerializeField] private SpriteRenderer targetRenderer;
    [SerializeField] private VisualAssetScope scope = VisualAssetScope.BattleBricks;
    [SerializeField] private string materialAddress;

    /// <summary>
    /// NonSerialized keeps the override out of saved data; it lives only while the object exists.
    /// </summary>
    [System.NonSerialized] private Material runtimeMaterialOverride;

    private void Reset()
    {
        targetRenderer = GetComponent<SpriteRenderer>();
    }

    private void Start()
    {
        ResolveReferences();
        ApplyBinding();
    }

    private void OnValidate()
    {
        ResolveReferences();
    }

    public void ApplyBinding()
    {
        if (!targetRenderer)
        {
            LogBindingFailure("target renderer is missing");
            return;
        }

        if (runtimeMaterialOverride)
        {
            targetRenderer.sharedMaterial = runtimeMaterialOverride;
            return;
        }

        if (string.IsNullOrWhiteSpace(materialAddress))
        {
            targetRenderer.sharedMaterial = null;
            LogBindingFailure("material address is empty");
            return;
        }

        Material resolvedMaterial = VisualAssetService.GetMaterial(materialAddress, scope);
        if (!resolvedMaterial)
        {
            targetRenderer.sharedMaterial = null;
            LogBindingFailure($"failed to resolve material '{materialAddress}' in scope {scope}");
            return;
        }

        targetRenderer.sharedMaterial = resolvedMaterial;
    }

    public void SetAddress(string address)
    {
        // Dropping the override lets the new address take effect; otherwise the override would
        // keep winning.
        runtimeMaterialOverride = null;
        materialAddress = address;
        ApplyBinding();
    }

    public void SetMaterial(Material material)
    {
        // The address is kept, so SetMaterial(null) falls back to resolving it again.
        runtimeMaterialOverride = material;
        ApplyBinding();
    }

    public void ClearRuntimeBinding()
    {
        // The address stays, so a later ApplyBinding resolves it again.
        runtimeMaterialOverride = null;

        if (targetRenderer)
            targetRenderer.sharedMaterial = null;
    }

    public void SetScope(VisualAssetScope newScope)
    {
        // Rebinds immediately; while an override is set, the scope change has no visible effect.
        scope = newScope;
        ApplyBinding();
    }

    private void ResolveReferences()
    {
        if (!targetRenderer)
            targetRenderer = GetComponent<SpriteRenderer>();
    }

    private void LogBindingFailure(string reason)
    {
        Debug.LogWarning($"{nameof(SpriteRendererMaterialBinder)} on '{name}' failed to bind: {reason}", this);
    }
}
