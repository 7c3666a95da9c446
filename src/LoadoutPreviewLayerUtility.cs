/*
 * Wraps a preview Image in a generated dark background panel and makes sure the image carries an
 * ImageSpriteBinder and an ImageMaterialBinder. Prepare first calls EnsureBackground. That method
 * puts a new object into the image's slot in its parent, gives it the image's rect and layout
 * sizes, and moves the image inside it, stretched with a fixed inset. Later calls recognise the
 * existing wrapper by its name and skip it. The binder references are passed by ref, so a caller's
 * cached fields are filled from existing components or from newly added ones.
 */
using UnityEngine;
using UnityEngine.UI;

public static class LoadoutPreviewLayerUtility
{
    /// <summary>
    /// Pixels between the preview and each edge of its background; with full-stretch anchors, a
    /// sizeDelta of -12 on both axes leaves the preview 6 units inside on every side.
    /// </summary>
    private const float ContentInset = 6f;
    private static readonly Color BackgroundColor = new Color(0.105f, 0.105f, 0.125f, 1f);

    /// <summary>
    /// Returns at once for a null or destroyed image and leaves both refs as they were. Each binder
    /// is resolved in order: keep the passed reference, else GetComponent, else AddComponent, so
    /// repeated calls never add a second binder when one already exists.
    /// </summary>
    public static void Prepare(
        Image previewImage,
        ref ImageSpriteBinder spriteBinder,
        ref ImageMaterialBinder materialBinder)
    {
        if (!previewImage)
        {
            return;
        }

        EnsureBackground(previewImage);

        if (!spriteBinder)
        {
            spriteBinder = previewImage.GetComponent<ImageSpriteBinder>();
        }

        if (!spriteBinder)
        {
            spriteBinder = previewImage.gameObject.AddComponent<ImageSpriteBinder>();
        }

        if (!materialBinder)
        {
            materialBinder = previewImage.GetComponent<ImageMaterialBinder>();
        }

        if (!materialBinder)
        {
            materialBinder = previewImage.gameObject.AddComponent<ImageMaterialBinder>();
        }
    }

    private static void EnsureBackground(Image previewImage)
    {
        RectTransform previewRect = previewImage.rectTransform;
        // A parent named "<image name> Background" is taken as a wrapper built by an earlier call;
        // if either object is renamed, this check fails and a second background is nested around
        // the first.
        if (previewRect.parent &&
            previewRect.parent.name == previewImage.name + " Background")
        {
            return;
        }

        Transform previewParent = previewRect.parent;
        // An image with no parent has no layout slot to take over, so no wrapper is made for it.
        if (!previewParent)
        {
            return;
        }

        // Read before any reparenting, so the background takes the preview's exact place in its
        // parent's child order and layout groups keep their ordering.
        int previewSiblingIndex = previewRect.GetSiblingIndex();
        GameObject backgroundObject = new GameObject(
            previewImage.name + " Background",
            typeof(RectTransform),
            typeof(CanvasRenderer),
            typeof(Image),
            typeof(LayoutElement));

        RectTransform backgroundRect = backgroundObject.GetComponent<RectTransform>();
        backgroundRect.SetParent(previewParent, false);
        backgroundRect.SetSiblingIndex(previewSiblingIndex);
        // The background gets the preview's anchors, pivot, position, size, rotation and scale, so
        // it fills the rect the preview filled.
        CopyRectTransform(previewRect, backgroundRect);

        Image backgroundImage = backgroundObject.GetComponent<Image>();
        backgroundImage.color = BackgroundColor;
        backgroundImage.raycastTarget = false;

        LayoutElement previewLayout = previewImage.GetComponent<LayoutElement>();
        LayoutElement backgroundLayout = backgroundObject.GetComponent<LayoutElement>();
        // Sizes are floored at 1 so a collapsed rect still yields a positive layout size; Abs
        // turns a negative measured size positive.
        float sourceWidth = Mathf.Max(1f, Mathf.Abs(previewRect.rect.width));
        float sourceHeight = Mathf.Max(1f, Mathf.Abs(previewRect.rect.height));
        // Each size takes the preview LayoutElement's value when it is positive, else the measured
        // rect; e.g. preferredWidth 0 with a rect 128 wide gives the background a preferredWidth
        // of 128.
        backgroundLayout.minWidth = previewLayout && previewLayout.minWidth > 0f ? previewLayout.minWidth : sourceWidth;
        backgroundLayout.minHeight = previewLayout && previewLayout.minHeight > 0f ? previewLayout.minHeight : sourceHeight;
        backgroundLayout.preferredWidth = previewLayout && previewLayout.preferredWidth > 0f ? previewLayout.preferredWidth : sourceWidth;
        backgroundLayout.preferredHeight = previewLayout && previewLayout.preferredHeight > 0f ? previewLayout.preferredHeight : sourceHeight;
        backgroundLayout.flexibleWidth = 0f;
        backgroundLayout.flexibleHeight = 0f;
        // The preview is no longer a direct layout child, and its size is now carried by the
        // background's LayoutElement.
        if (previewLayout)
        {
            previewLayout.enabled = false;
        }

        // worldPositionStays is false, so the anchors and offsets set next are relative to the
        // background.
        previewRect.SetParent(backgroundRect, false);
        previewRect.anchorMin = Vector2.zero;
        previewRect.anchorMax = Vector2.one;
        previewRect.pivot = new Vector2(0.5f, 0.5f);
        previewRect.anchoredPosition = Vector2.zero;
        previewRect.sizeDelta = new Vector2(-ContentInset * 2f, -ContentInset * 2f);
        previewRect.localRotation = Quaternion.identity;
        previewRect.localScale = Vector3.one;
        // preserveAspect keeps sprites from stretching to the background's shape; raycasts are off
        // on both images, so the wrapper never catches clicks.
        previewImage.preserveAspect = true;
        previewImage.raycastTarget = false;
    }

    private static void CopyRectTransform(RectTransform source, RectTransform destination)
    {
        destination.anchorMin = source.anchorMin;
        destination.anchorMax = source.anchorMax;
        destination.pivot = source.pivot;
        destination.anchoredPosition = source.anchoredPosition;
        destination.sizeDelta = source.sizeDelta;
        destination.localRotation = source.localRotation;
        destination.localScale = source.localScale;
    }
}
