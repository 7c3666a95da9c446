/*
 * Fills a profile badge from a PlayerProfileSnapshot: the name, the icon and border cosmetics, and
 * the rank icon and rank text images. Cosmetic and rank ids are turned into asset addresses by the
 * two libraries. For each image, a binder component, when assigned, gets the scope and address and
 * does the loading. Otherwise the view loads the sprite or material itself through
 * VisualAssetService. When an id or an asset cannot be resolved, the image is cleared through the
 * same binder-first route, and it can be hidden.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

[DisallowMultipleComponent]
public sealed class ProfileIdentityView : MonoBehaviour
{
    [Header("Libraries")]
    [SerializeField] private ProfileCosmeticLibrary cosmeticLibrary;
    [SerializeField] private RankVisualLibrary rankVisualLibrary;

    [Header("Text")]
    [SerializeField] private TMP_Text playerNameText;

    [Header("Images")]
    [SerializeField] private Image profileIconImage;
    [SerializeField] private Image profileBorderImage;
    [SerializeField] private Image rankIconImage;
    [SerializeField] private Image rankTextImage;
    [SerializeField] private ImageSpriteBinder profileIconSpriteBinder;
    [SerializeField] private ImageMaterialBinder profileIconMaterialBinder;
    [SerializeField] private ImageSpriteBinder profileBorderSpriteBinder;
    [SerializeField] private ImageMaterialBinder profileBorderMaterialBinder;
    [SerializeField] private ImageSpriteBinder rankIconSpriteBinder;
    [SerializeField] private ImageSpriteBinder rankTextSpriteBinder;

    [Header("Defaults")]
    [SerializeField] private string fallbackDisplayName = "Player";
    /// <summary>
    /// Only affects images cleared directly. When a binder is present, what the image shows is left
    /// to the binder.
    /// </summary>
    [SerializeField] private bool hideMissingImages = true;

    public void ApplyProfile(PlayerProfileSnapshot snapshot, string playerId)
    {
        if (playerNameText)
        {
            // Blank or whitespace-only names show the fallback name.
            playerNameText.text = string.IsNullOrWhiteSpace(snapshot.displayName)
                ? fallbackDisplayName
                : snapshot.displayName;
        }

        ApplyCosmetic(
            ProfileCosmeticType.Icon,
            snapshot.profileIconId,
            profileIconImage,
            profileIconSpriteBinder,
            profileIconMaterialBinder);

        ApplyCosmetic(
            ProfileCosmeticType.Border,
            snapshot.profileBorderId,
            profileBorderImage,
            profileBorderSpriteBinder,
            profileBorderMaterialBinder);

        ApplyRankSprites(snapshot.rankId);
    }

    public void Clear()
    {
        if (playerNameText)
        {
            playerNameText.text = string.Empty;
        }

        ClearImage(
            profileIconImage,
            profileIconSpriteBinder,
            profileIconMaterialBinder);

        ClearImage(
            profileBorderImage,
            profileBorderSpriteBinder,
            profileBorderMaterialBinder);

        ClearImage(rankIconImage, rankIconSpriteBinder);
        ClearImage(rankTextImage, rankTextSpriteBinder);
    }

    private void ApplyCosmetic(
        ProfileCosmeticType type,
        string cosmeticId,
        Image image,
        ImageSpriteBinder spriteBinder,
        ImageMaterialBinder materialBinder)
    {
        // A missing library or an id with no addresses falls through to clearing all three
        // targets.
        if (
            cosmeticLibrary &&
            cosmeticLibrary.TryGetAddresses(
                type,
                cosmeticId,
                out string spriteAddress,
                out string materialAddress))
        {
            if (spriteBinder)
            {
                // The scope follows the cosmetic type. Any type other than Icon uses the border
                // scope.
                spriteBinder.SetScope(
                    type == ProfileCosmeticType.Icon
                        ? VisualAssetScope.ProfileIconSelection
                        : VisualAssetScope.ProfileBorderSelection);
                spriteBinder.SetAddress(spriteAddress);
            }
            else
            {
                ApplySprite(type, spriteAddress, image);
            }

            if (materialBinder)
            {
                materialBinder.SetScope(
                    type == ProfileCosmeticType.Icon
                        ? VisualAssetScope.ProfileIconSelection
                        : VisualAssetScope.ProfileBorderSelection);
                materialBinder.SetAddress(materialAddress);
            }
            else
            {
                ApplyMaterial(type, materialAddress, image);
            }

            // Returning here keeps a successful apply from reaching the clear below.
            return;
        }

        ClearImage(image, spriteBinder, materialBinder);
    }

    private void ApplyRankSprites(string rankId)
    {
        if (
            rankVisualLibrary &&
            rankVisualLibrary.TryGetAddresses(
                rankId,
                out string icon,
                out string text))
        {
            if (rankIconSpriteBinder)
            {
                rankIconSpriteBinder.SetScope(VisualAssetScope.RankVisuals);
                rankIconSpriteBinder.SetAddress(icon);
            }
            else
            {
                ApplyRankSprite(rankIconImage, icon);
            }

            if (rankTextSpriteBinder)
            {
                rankTextSpriteBinder.SetScope(VisualAssetScope.RankVisuals);
                rankTextSpriteBinder.SetAddress(text);
            }
            else
            {
                ApplyRankSprite(rankTextImage, text);
            }

            return;
        }

        ClearImage(rankIconImage, rankIconSpriteBinder);
        ClearImage(rankTextImage, rankTextSpriteBinder);
    }

    private void ApplyRankSprite(Image image, string spriteAddress)
    {
        if (!image)
        {
            return;
        }

        // Passing a null binder forces the direct clear of this image.
        if (string.IsNullOrWhiteSpace(spriteAddress))
        {
            ClearImage(image, null);
            return;
        }

        Sprite sprite = VisualAssetService.GetSprite(
            spriteAddress,
            VisualAssetScope.RankVisuals);

        if (!sprite)
        {
            ClearImage(image, null);
            return;
        }

        // Re-enables the image, because an earlier clear may have hidden it.
        image.sprite = sprite;
        image.enabled = true;
    }

    private void ApplySprite(
        ProfileCosmeticType type,
        string spriteAddress,
        Image image)
    {
        if (!image)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(spriteAddress))
        {
            ClearImage(image, null, null);
            return;
        }

        Sprite sprite = VisualAssetService.GetSprite(
            spriteAddress,
            type == ProfileCosmeticType.Icon
                ? VisualAssetScope.ProfileIconSelection
                : VisualAssetScope.ProfileBorderSelection);

        if (!sprite)
        {
            ClearImage(image, null, null);
            return;
        }

        image.sprite = sprite;
        image.enabled = true;
    }

    private void ApplyMaterial(
        ProfileCosmeticType type,
        string materialAddress,
        Image image)
    {
        if (!image)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(materialAddress))
        {
            // A blank material address resets only the material. The sprite and the enabled state
            // stay as they are.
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
        // A found material also re-enables the image, even if its sprite was cleared.
        image.enabled = true;
    }

    private void ClearImage(
        Image image,
        ImageSpriteBinder spriteBinder)
    {
        // A binder takes precedence: it is emptied, and the image itself is not touched.
        if (spriteBinder)
        {
            spriteBinder.SetAddress(string.Empty);
            return;
        }

        if (!image)
        {
            return;
        }

        image.sprite = null;
        image.material = null;

        if (hideMissingImages)
        {
            image.enabled = false;
        }
    }

    private void ClearImage(
        Image image,
        ImageSpriteBinder spriteBinder,
        ImageMaterialBinder materialBinder)
    {
        // The sprite is cleared first, then the material. When there is no sprite binder, the
        // material is already nulled by the first step. When a material binder exists, it alone
        // handles the image's material.
        ClearImage(image, spriteBinder);

        if (materialBinder)
        {
            materialBinder.SetAddress(string.Empty);
            return;
        }

        if (image)
        {
            image.material = null;
        }
    }
}
