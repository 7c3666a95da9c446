/*
 * Assigns a material to a UI Image at Start. A Material handed in at runtime wins over one looked
 * up by address and scope in VisualAssetService. Each setter changes the source and rebinds at
 * once. A blank address clears the Image's material without a warning, while a failed lookup
 * clears it and warns.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Boot-time UI material binder.
/// Resolves a runtime UI material from VisualAssetService and assigns it once.
/// No texture updates, no animation updates, no Update() loop.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(Image))]
public sealed class ImageMaterialBinder : MonoBehaviour
{
    [SerializeField] private Image targetImage;
    [SerializeField] private VisualAssetScope scope = VisualAssetScope.UiTheme;
    [SerializeField] private string materialAddress;

    private Material runtimeMaterial;

    private void Reset()
    {
        targetImage = GetComponent<Image>();
    }

    private void Start()
    {
        ResolveReferences();
        ApplyBinding();
    }

    private void OnValidate()
    {
        // Only the Image reference is refreshed in the editor; no asset lookup happens until Start
        // or a setter runs.
        ResolveReferences();
    }

    public void ApplyBinding()
    {
        if (!targetImage)
        {
            LogBindingFailure("target image is missing");
            return;
        }

        if (runtimeMaterial)
        {
            targetImage.material = runtimeMaterial;
            return;
        }

        if (string.IsNullOrWhiteSpace(materialAddress))
        {
            // With no material assigned, the Image falls back to Unity UI's default material.
            targetImage.material = null;
            return;
        }

        Material resolved = VisualAssetService.GetMaterial(materialAddress, scope);
        if (!resolved)
        {
            targetImage.material = null;
            LogBindingFailure($"failed to resolve material '{materialAddress}' in scope {scope}");
            return;
        }

        targetImage.material = resolved;
    }

    public void SetAddress(string address)
    {
        // The runtime material is dropped because it would otherwise take precedence over the new
        // address.
        runtimeMaterial = null;
        materialAddress = address;
        ApplyBinding();
    }

    public void SetAddress(string address, VisualAssetScope newScope)
    {
        scope = newScope;
        SetAddress(address);
    }

    public void SetMaterial(Material material)
    {
        runtimeMaterial = material;
        // Blanking the address means a later SetMaterial(null) leaves the Image unbound rather
        // than reverting to an older address.
        materialAddress = string.Empty;
        ApplyBinding();
    }

    public void ClearBinding()
    {
        runtimeMaterial = null;
        materialAddress = string.Empty;
        // Unlike the setters, this does not call ApplyBinding and does not re-find the Image when
        // the reference is null.
        if (targetImage)
            targetImage.material = null;
    }

    public void SetScope(VisualAssetScope newScope)
    {
        scope = newScope;
        ApplyBinding();
    }

    private void ResolveReferences()
    {
        if (!targetImage)
            targetImage = GetComponent<Image>();
    }

    private void LogBindingFailure(string reason)
    {
        Debug.LogWarning($"{nameof(ImageMaterialBinder)} on '{name}' failed to bind: {reason}", this);
    }
}
