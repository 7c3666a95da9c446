/*
 * Assigns a sprite to a SpriteRenderer at Start from three sources, in priority order: a Sprite
 * set at runtime, a named sprite in a VisualAssetService collection, then a single sprite address.
 * Each setter updates its source and rebinds at once. A missing or failed source clears the sprite
 * and logs a warning. Every assignment goes through ApplySprite so a sliced renderer keeps its
 * size.
 */
using UnityEngine;

/// <summary>
/// Boot-time SpriteRenderer sprite binder.
/// Resolves a runtime sprite or sprite collection from VisualAssetService and assigns it once.
/// No animation, no Update loop.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(SpriteRenderer))]
public sealed class SpriteRendererSpriteBinder : MonoBehaviour
{
    [SerializeField] private SpriteRenderer targetRenderer;
    [SerializeField] private string spriteAddress;
    [SerializeField] private string spriteCollectionAddress;
    [SerializeField] private string spriteName;
    [SerializeField] private VisualAssetScope scope;

    [System.NonSerialized] private Sprite runtimeSpriteOverride;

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

        if (runtimeSpriteOverride)
        {
            ApplySprite(runtimeSpriteOverride);
            return;
        }

        // Both the collection address and the name must be filled; otherwise the single address is
        // tried.
        if (!string.IsNullOrWhiteSpace(spriteCollectionAddress)
            && !string.IsNullOrWhiteSpace(spriteName))
        {
            Sprite sprite = VisualAssetService.GetSpriteFromCollection(
                spriteCollectionAddress,
                spriteName,
                scope);

            if (!sprite)
            {
                targetRenderer.sprite = null;
                LogBindingFailure(
                    $"failed to resolve sprite '{spriteName}' from collection '{spriteCollectionAddress}' in scope {scope}");
                return;
            }

            ApplySprite(sprite);
            return;
        }

        if (string.IsNullOrWhiteSpace(spriteAddress))
        {
            // Unlike the UI Image binder, the renderer stays enabled here; only its sprite is
            // cleared.
            targetRenderer.sprite = null;
            LogBindingFailure("sprite address and collection binding are both empty");
            return;
        }

        Sprite resolvedSprite = VisualAssetService.GetSprite(spriteAddress, scope);
        if (!resolvedSprite)
        {
            targetRenderer.sprite = null;
            LogBindingFailure($"failed to resolve sprite '{spriteAddress}' in scope {scope}");
            return;
        }

        ApplySprite(resolvedSprite);
    }

    public void SetAddress(string address)
    {
        runtimeSpriteOverride = null;
        spriteCollectionAddress = string.Empty;
        spriteName = string.Empty;
        spriteAddress = address;
        ApplyBinding();
    }

    public void SetCollectionAddress(string address)
    {
        // The source setters drop the override so the addressed sprite shows; SetSpriteName and
        // SetSprite leave it in place.
        runtimeSpriteOverride = null;
        spriteAddress = string.Empty;
        spriteCollectionAddress = address;
        ApplyBinding();
    }

    public void SetSpriteName(string newSpriteName)
    {
        // The override is not cleared here, so while one is set the new name has no visible
        // effect.
        spriteName = newSpriteName;
        ApplyBinding();
    }

    public void SetCollectionSprite(string address, string newSpriteName)
    {
        runtimeSpriteOverride = null;
        spriteAddress = string.Empty;
        spriteCollectionAddress = address;
        spriteName = newSpriteName;
        ApplyBinding();
    }

    public void SetSprite(Sprite sprite)
    {
        // The address fields are kept, so SetSprite(null) falls back to the collection or single
        // address.
        runtimeSpriteOverride = sprite;
        ApplyBinding();
    }

    public void ClearRuntimeBinding()
    {
        // Addresses stay, so a later ApplyBinding resolves them again.
        runtimeSpriteOverride = null;

        if (targetRenderer)
            targetRenderer.sprite = null;
    }

    public void SetScope(VisualAssetScope newScope)
    {
        scope = newScope;
        ApplyBinding();
    }

    private void ResolveReferences()
    {
        if (!targetRenderer)
            targetRenderer = GetComponent<SpriteRenderer>();
    }

    private void ApplySprite(Sprite sprite)
    {
        // In Sliced mode the size is captured before assigning and restored after, so changing the
        // sprite does not resize the frame. Other draw modes keep whatever the assignment leaves.
        bool keepSlicedSize = targetRenderer.drawMode == SpriteDrawMode.Sliced;
        Vector2 size = targetRenderer.size;

        targetRenderer.sprite = sprite;

        if (keepSlicedSize)
            targetRenderer.size = size;
    }

    private void LogBindingFailure(string reason)
    {
        Debug.LogWarning($"{nameof(SpriteRendererSpriteBinder)} on '{name}' failed to bind: {reason}", this);
    }
}
