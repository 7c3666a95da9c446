/*
 * Assigns a sprite to a UI Image at Start from VisualAssetService, either a named sprite inside a
 * collection or a single sprite address, both under one scope. The collection pair wins whenever
 * both its address and its name are filled; otherwise the single address is used. Any miss clears
 * the sprite and disables the Image. Setters write their fields and rebind immediately.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Boot-time UI sprite binder.
/// Resolves a runtime sprite or sprite collection from VisualAssetService and assigns it once.
/// No animation update, no Update() loop.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(Image))]
public sealed class ImageSpriteBinder : MonoBehaviour
{
    [SerializeField] private Image targetImage;
    [SerializeField] private string spriteAddress;
    [SerializeField] private string spriteCollectionAddress;
    [SerializeField] private string spriteName;
    [SerializeField] private VisualAssetScope scope;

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
        ResolveReferences();
    }

    public void ApplyBinding()
    {
        if (!targetImage)
        {
            LogBindingFailure("target image is missing");
            return;
        }

        // Both halves are required; a collection address without a name falls through to
        // spriteAddress.
        if (!string.IsNullOrWhiteSpace(spriteCollectionAddress)
            && !string.IsNullOrWhiteSpace(spriteName))
        {
            Sprite sprite = VisualAssetService.GetSpriteFromCollection(
                spriteCollectionAddress,
                spriteName,
                scope);

            if (!sprite)
            {
                targetImage.sprite = null;
                // Disabling hides the Image, which with no sprite would otherwise draw a plain
                // rectangle in its color.
                targetImage.enabled = false;
                LogBindingFailure(
                    $"failed to resolve sprite '{spriteName}' from collection '{spriteCollectionAddress}' in scope {scope}");
                return;
            }

            targetImage.sprite = sprite;
            targetImage.enabled = true;
            return;
        }

        // With nothing bound, the image is hidden; a partly filled collection pair is kept.
        if (string.IsNullOrWhiteSpace(spriteAddress))
        {
            targetImage.sprite = null;
            targetImage.enabled = false;
            return;
        }

        Sprite resolvedSprite = VisualAssetService.GetSprite(spriteAddress, scope);
        if (!resolvedSprite)
        {
            targetImage.sprite = null;
            targetImage.enabled = false;
            LogBindingFailure($"failed to resolve sprite '{spriteAddress}' in scope {scope}");
            return;
        }

        targetImage.sprite = resolvedSprite;
        targetImage.enabled = true;
    }

    public void SetAddress(string address)
    {
        // A blank address clears every source field, including any collection binding, and hides
        // the Image.
        if (string.IsNullOrWhiteSpace(address))
        {
            ClearBinding();
            return;
        }

        spriteCollectionAddress = string.Empty;
        spriteName = string.Empty;
        spriteAddress = address;
        ApplyBinding();
    }

    public void SetAddress(string address, VisualAssetScope newScope)
    {
        // The scope is stored even when the address is blank and the binding is cleared.
        scope = newScope;

        if (string.IsNullOrWhiteSpace(address))
        {
            ClearBinding();
            return;
        }

        spriteCollectionAddress = string.Empty;
        spriteName = string.Empty;
        spriteAddress = address;
        ApplyBinding();
    }

    public void SetCollectionAddress(string address)
    {
        // spriteName is kept, so a name set earlier pairs with the new collection; with no name
        // the Image is hidden, because spriteAddress was just emptied.
        spriteAddress = string.Empty;
        spriteCollectionAddress = address;
        ApplyBinding();
    }

    public void SetSpriteName(string newSpriteName)
    {
        // Only the name changes; if no collection address is set, binding falls back to
        // spriteAddress.
        spriteName = newSpriteName;
        ApplyBinding();
    }

    public void SetCollectionSprite(string address, string newSpriteName)
    {
        spriteAddress = string.Empty;
        spriteCollectionAddress = address;
        spriteName = newSpriteName;
        ApplyBinding();
    }

    public void SetScope(VisualAssetScope newScope)
    {
        scope = newScope;
        ApplyBinding();
    }

    public void ClearBinding()
    {
        spriteAddress = string.Empty;
        spriteCollectionAddress = string.Empty;
        spriteName = string.Empty;
        // Looking up the Image here lets clearing work even before Start has run.
        ResolveReferences();

        if (!targetImage)
            return;

        targetImage.sprite = null;
        targetImage.enabled = false;
    }

    private void ResolveReferences()
    {
        if (!targetImage)
            targetImage = GetComponent<Image>();
    }

    private void LogBindingFailure(string reason)
    {
        Debug.LogWarning($"{nameof(ImageSpriteBinder)} on '{name}' failed to bind: {reason}", this);
    }
}
