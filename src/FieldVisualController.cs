/*
 * Resolves a field visual map into a sprite and a material and puts them on this object's
 * SpriteRenderer. It goes through the sprite and material binder components when they exist and
 * writes the renderer directly when they don't. Missing references are filled from sibling
 * components on Reset, on validation and before every apply.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(SpriteRenderer))]
public sealed class FieldVisualController : MonoBehaviour
{
    [SerializeField] private SpriteRenderer spriteRenderer;
    [SerializeField] private SpriteRendererSpriteBinder spriteBinder;
    [SerializeField] private SpriteRendererMaterialBinder materialBinder;

    private void Reset()
        => ResolveReferences();

    private void OnValidate()
        => ResolveReferences();

    /// <summary>
    /// Returns false and changes nothing when there is no renderer or the cache cannot resolve both
    /// assets. The material is the cache's single instance for that map, so renderers showing the
    /// same map share it.
    /// </summary>
    public bool ApplyVisualMap(FieldVisualMap visualMap)
    {
        ResolveReferences();
        if (!spriteRenderer || !FieldVisualMaterialCache.TryResolve(visualMap, out Sprite resolvedSprite, out Material resolvedMaterial))
            return false;

        if (spriteBinder)
            spriteBinder.SetSprite(resolvedSprite);
        else
            spriteRenderer.sprite = resolvedSprite;

        if (materialBinder)
            materialBinder.SetMaterial(resolvedMaterial);
        else
            spriteRenderer.sharedMaterial = resolvedMaterial;

        return true;
    }

    /// <summary>
    /// Does not re-resolve references, so it works with whatever was serialized or found by an
    /// earlier apply; with neither a binder nor a renderer, that half does nothing.
    /// </summary>
    public void ClearVisuals()
    {
        if (spriteBinder)
            spriteBinder.ClearRuntimeBinding();
        else if (spriteRenderer)
            spriteRenderer.sprite = null;

        if (materialBinder)
            materialBinder.ClearRuntimeBinding();
        else if (spriteRenderer)
            spriteRenderer.sharedMaterial = null;
    }

    private void ResolveReferences()
    {
        // Each lookup runs only while its field is empty, so references assigned in the Inspector
        // are kept.
        if (!spriteRenderer)
            spriteRenderer = GetComponent<SpriteRenderer>();

        if (!spriteBinder)
            spriteBinder = GetComponent<SpriteRendererSpriteBinder>();

        if (!materialBinder)
            materialBinder = GetComponent<SpriteRendererMaterialBinder>();
    }
}
