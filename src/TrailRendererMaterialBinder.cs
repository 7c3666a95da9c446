/*
 * Assigns a material to a TrailRenderer at Start by resolving an address through
 * VisualAssetService under a scope. There is no runtime override, so the address is the only
 * source. An empty address or a failed lookup clears sharedMaterial and logs a warning.
 */
using UnityEngine;

/// <summary>
/// Boot-time TrailRenderer material binder.
/// Resolves a runtime material from VisualAssetService and assigns it once.
/// No Update loop, no runtime polling.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(TrailRenderer))]
public sealed class TrailRendererMaterialBinder : MonoBehaviour
{
    [SerializeField] private TrailRenderer targetTrailRenderer;
    [SerializeField] private VisualAssetScope scope = VisualAssetScope.BattleBall;
    [SerializeField] private string materialAddress;

    private void Reset()
    {
        targetTrailRenderer = GetComponent<TrailRenderer>();
    }

    private void Start()
    {
        ResolveReferences();
        ApplyBinding();
    }

    /// <summary>
    /// Only the reference is refreshed in the editor; no asset is looked up until Start or a setter
    /// runs.
    /// </summary>
    private void OnValidate()
    {
        ResolveReferences();
    }

    public void ApplyBinding()
    {
        if (!targetTrailRenderer)
        {
            LogBindingFailure("target trail renderer is missing");
            return;
        }

        if (string.IsNullOrWhiteSpace(materialAddress))
        {
            targetTrailRenderer.sharedMaterial = null;
            LogBindingFailure("material address is empty");
            return;
        }

        Material resolvedMaterial = VisualAssetService.GetMaterial(materialAddress, scope);
        if (!resolvedMaterial)
        {
            targetTrailRenderer.sharedMaterial = null;
            LogBindingFailure($"failed to resolve material '{materialAddress}' in scope {scope}");
            return;
        }

        // sharedMaterial assigns the resolved material itself rather than creating a per-renderer
        // copy.
        targetTrailRenderer.sharedMaterial = resolvedMaterial;
    }

    public void SetAddress(string address)
    {
        materialAddress = address;
        // Rebinds at once; passing a blank address clears the trail's material.
        ApplyBinding();
    }

    public void SetScope(VisualAssetScope newScope)
    {
        scope = newScope;
        ApplyBinding();
    }

    private void ResolveReferences()
    {
        if (!targetTrailRenderer)
            targetTrailRenderer = GetComponent<TrailRenderer>();
    }

    private void LogBindingFailure(string reason)
    {
        Debug.LogWarning($"{nameof(TrailRendererMaterialBinder)} on '{name}' failed to bind: {reason}", this);
    }
}
