/*
 * Shows one player's name, profile icon, profile border, rank icon and rank text, and slides and
 * fades that block between two anchored positions. SetProfile resolves cosmetic and rank ids to
 * addresses through the two libraries. Each Image is then driven either through its binder (scope,
 * then address) or, with no binder assigned, by loading the asset straight from
 * VisualAssetService. MatchmakingPanelController calls SetHiddenImmediate, then AnimateTo with a
 * rising t, then SetShownImmediate. ResolveReferences fills root and canvasGroup on Awake and in
 * the editor, adding a CanvasGroup if none exists.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class MatchmakingIdentityPresenter : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private RectTransform root;
    [SerializeField] private CanvasGroup canvasGroup;
    [SerializeField] private TMP_Text playerNameText;

    [SerializeField] private Image profileIconImage;
    [SerializeField] private Image profileBorderImage;
    [SerializeField] private Image rankIconImage;
    [SerializeField] private Image rankTextImage;

    [SerializeField] private ProfileCosmeticLibrary cosmeticLibrary;
    [SerializeField] private RankVisualLibrary rankVisualLibrary;
    [SerializeField] private ImageSpriteBinder profileIconSpriteBinder;
    [SerializeField] private ImageMaterialBinder profileIconMaterialBinder;
    [SerializeField] private ImageSpriteBinder profileBorderSpriteBinder;
    [SerializeField] private ImageMaterialBinder profileBorderMaterialBinder;
    [SerializeField] private ImageSpriteBinder rankIconSpriteBinder;
    [SerializeField] private ImageSpriteBinder rankTextSpriteBinder;

    [Header("Animation Positions")]
    [SerializeField] private Vector2 startPosition = new Vector2(-900f, -300f);
    [SerializeField] private Vector2 endPosition = Vector2.zero;

    private void Reset()
    {
        root = GetComponent<RectTransform>();
        canvasGroup = GetComponent<CanvasGroup>();
    }

    private void Awake()
    {
        ResolveReferences();
    }

    private void OnValidate()
    {
        ResolveReferences();
    }

    /// <summary>
    /// A null, empty or whitespace name shows "Player". An id that a library cannot resolve, or a
    /// missing library, clears that visual: binders get an empty address, and bare images lose
    /// their sprite and material and are disabled.
    /// </summary>
    public void SetProfile(PlayerProfileSnapshot snapshot)
    {
        if (playerNameText)
        {
            playerNameText.text = string.IsNullOrWhiteSpace(snapshot.displayName)
                ? "Player"
                : snapshot.displayName;
        }

        ApplyCosmetic(ProfileCosmeticType.Icon, snapshot.profileIconId, profileIconImage, profileIconSpriteBinder, profileIconMaterialBinder);
        ApplyCosmetic(ProfileCosmeticType.Border, snapshot.profileBorderId, profileBorderImage, profileBorderSpriteBinder, profileBorderMaterialBinder);
        ApplyRankSprites(snapshot.rankId);
    }

    /// <summary>
    /// Also drops alpha to 0, which turns off interaction and raycast blocking through SetAlpha.
    /// </summary>
    public void SetHiddenImmediate()
    {
        if (root)
        {
            root.anchoredPosition = startPosition;
        }

        SetAlpha(0f);
    }

    public void SetShownImmediate()
    {
        if (root)
        {
            root.anchoredPosition = endPosition;
        }

        SetAlpha(1f);
    }

    /// <summary>
    /// Alpha follows t linearly, while position follows the curve-eased value. LerpUnclamped lets a
    /// curve that leaves 0..1 push root past either end. With a null curve and the default
    /// positions, t 0.25 puts root at (-675, -225) with alpha 0.25.
    /// </summary>
    public void AnimateTo(float t, AnimationCurve curve)
    {
        float eased = t;
        if (curve != null)
        {
            eased = curve.Evaluate(t);
        }

        if (root)
        {
            root.anchoredPosition = Vector2.LerpUnclamped(startPosition, endPosition, eased);
        }

        SetAlpha(t);
    }

    /// <summary>
    /// Each binder is given its scope before its address: ProfileIconSelection for icons,
    /// ProfileBorderSelection for borders. The sprite and material paths are decided separately, so
    /// one image may use a binder for its sprite and direct loading for its material, or the
    /// reverse.
    /// </summary>
    private void ApplyCosmetic(
        ProfileCosmeticType type,
        string id,
        Image image,
        ImageSpriteBinder spriteBinder,
        ImageMaterialBinder materialBinder)
    {
        if (cosmeticLibrary &&
            cosmeticLibrary.TryGetAddresses(type, id, out var spriteAddress, out var materialAddress))
        {
            if (spriteBinder)
            {
                spriteBinder.SetScope(type == ProfileCosmeticType.Icon
                    ? VisualAssetScope.ProfileIconSelection
                    : VisualAssetScope.ProfileBorderSelection);
                spriteBinder.SetAddress(spriteAddress);
            }
            else
            {
                ApplySprite(image, spriteAddress, type);
            }

            if (materialBinder)
            {
                materialBinder.SetScope(type == ProfileCosmeticType.Icon
                    ? VisualAssetScope.ProfileIconSelection
                    : VisualAssetScope.ProfileBorderSelection);
                materialBinder.SetAddress(materialAddress);
            }
            else
            {
                ApplyMaterial(image, materialAddress, type);
            }
        }
        else
        {
            // With no sprite binder, ClearImage removes sprite and material and disables the
            // image. With no material binder, the material is then nulled, which leaves an image
            // enabled if its sprite binder is present.
            if (spriteBinder)
            {
                spriteBinder.SetAddress(string.Empty);
            }
            else
            {
                ClearImage(image);
            }

            if (materialBinder)
            {
                materialBinder.SetAddress(string.Empty);
            }
            else if (image)
            {
                image.material = null;
            }
        }
    }

    /// <summary>
    /// Follows the same pattern as ApplyCosmetic: one lookup yields both the icon and the text
    /// address, and both binders use the RankVisuals scope.
    /// </summary>
    private void ApplyRankSprites(string rankId)
    {
        if (rankVisualLibrary &&
            rankVisualLibrary.TryGetAddresses(rankId, out var iconAddress, out var textAddress))
        {
            if (rankIconSpriteBinder)
            {
                rankIconSpriteBinder.SetScope(VisualAssetScope.RankVisuals);
                rankIconSpriteBinder.SetAddress(iconAddress);
            }
            else
            {
                ApplyRankSprite(rankIconImage, iconAddress);
            }

            if (rankTextSpriteBinder)
            {
                rankTextSpriteBinder.SetScope(VisualAssetScope.RankVisuals);
                rankTextSpriteBinder.SetAddress(textAddress);
            }
            else
            {
                ApplyRankSprite(rankTextImage, textAddress);
            }
        }
        else
        {
            if (rankIconSpriteBinder)
            {
                rankIconSpriteBinder.SetAddress(string.Empty);
            }
            else
            {
                ClearImage(rankIconImage);
            }

            if (rankTextSpriteBinder)
            {
                rankTextSpriteBinder.SetAddress(string.Empty);
            }
            else
            {
                ClearImage(rankTextImage);
            }
        }
    }

    /// <summary>
    /// A blank address or a failed load clears and disables the image. A loaded sprite re-enables
    /// it, because an earlier ClearImage may have turned it off.
    /// </summary>
    private static void ApplySprite(Image image, string spriteAddress, ProfileCosmeticType type)
    {
        if (!image)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(spriteAddress))
        {
            ClearImage(image);
            return;
        }

        Sprite sprite = VisualAssetService.GetSprite(
            spriteAddress,
            type == ProfileCosmeticType.Icon
                ? VisualAssetScope.ProfileIconSelection
                : VisualAssetScope.ProfileBorderSelection);
        if (!sprite)
        {
            ClearImage(image);
            return;
        }

        image.sprite = sprite;
        image.enabled = true;
    }

    /// <summary>
    /// A blank address or a failed load only resets the material to null and leaves the sprite and
    /// enabled state as they are; success also enables the image.
    /// </summary>
    private static void ApplyMaterial(Image image, string materialAddress, ProfileCosmeticType type)
    {
        if (!image)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(materialAddress))
        {
            image.material = null;
            return;
        }

        Material material = VisualAssetService.GetMaterial(
            materialAddress,
            type == ProfileCosmeticType.Icon
                ? VisualAssetScope.ProfileIconSelection
                : VisualAssetScope.ProfileBorderSelection);
        if (!material)
        {
            image.material = null;
            return;
        }

        image.material = material;
        image.enabled = true;
    }

    /// <summary>
    /// Does the same as ApplySprite, but with the RankVisuals scope for every load.
    /// </summary>
    private static void ApplyRankSprite(Image image, string spriteAddress)
    {
        if (!image)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(spriteAddress))
        {
            ClearImage(image);
            return;
        }

        Sprite sprite = VisualAssetService.GetSprite(spriteAddress, VisualAssetScope.RankVisuals);
        if (!sprite)
        {
            ClearImage(image);
            return;
        }

        image.sprite = sprite;
        image.enabled = true;
    }

    /// <summary>
    /// Disabling stops an Image without a sprite from drawing its plain colour rect; null images
    /// are ignored.
    /// </summary>
    private static void ClearImage(Image image)
    {
        if (!image)
        {
            return;
        }

        image.sprite = null;
        image.material = null;
        image.enabled = false;
    }

    /// <summary>
    /// Interaction and raycast blocking switch on only above 0.99, so a fading block cannot be
    /// clicked until it is effectively opaque. Without a CanvasGroup, no fade happens at all.
    /// </summary>
    private void SetAlpha(float alpha)
    {
        if (!canvasGroup)
        {
            return;
        }

        canvasGroup.alpha = alpha;
        canvasGroup.interactable = alpha > 0.99f;
        canvasGroup.blocksRaycasts = alpha > 0.99f;
    }

    /// <summary>
    /// Runs from both Awake and OnValidate, so in the editor a missing CanvasGroup is added as soon
    /// as the component validates. References that are already assigned are kept.
    /// </summary>
    private void ResolveReferences()
    {
        if (!root)
        {
            root = GetComponent<RectTransform>();
        }

        if (!canvasGroup)
        {
            canvasGroup = GetComponent<CanvasGroup>();
            if (!canvasGroup)
            {
                canvasGroup = gameObject.AddComponent<CanvasGroup>();
            }
        }
    }
}
