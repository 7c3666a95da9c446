/*
 * Shows a preview of one selectable cosmetic, an avatar icon or a border, and passes clicks to the
 * profile panel controller as a pending selection. RefreshPreview asks the controller for this
 * option's sprite and material addresses. Each address goes to a binder component when one is
 * assigned; otherwise it is loaded through VisualAssetService straight into the preview Image. The
 * Scope derived from the cosmetic type goes with every load, so the assets are grouped under the
 * icon or border selection scope. The controller can be set in the Inspector or later through
 * SetController, and until it is set, previews stay unchanged and clicks do nothing.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One available avatar or border option.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(Button))]
public sealed class ProfileVisualOptionButton : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private ProfilePanelController profilePanelController;
    [SerializeField] private Button button;
    [SerializeField] private Image previewImage;
    [SerializeField] private ImageSpriteBinder previewSpriteBinder;
    [SerializeField] private ImageMaterialBinder previewMaterialBinder;
    [SerializeField] private Image buttonBackground;
    [SerializeField] private GameObject selectedIndicator;

    [Header("Option")]
    [SerializeField] private ProfileCosmeticType cosmeticType;
    [SerializeField] private string cosmeticId;
    [Header("Colors")]
    [SerializeField] private Color normalColor = new Color(0.60784316f, 0.36078432f, 1f, 1f);
    [SerializeField] private Color selectedColor = new Color(1f, 0.72156864f, 0.2901961f, 1f);

    public ProfileCosmeticType CosmeticType
    {
        get { return cosmeticType; }
    }

    public string CosmeticId
    {
        get { return cosmeticId; }
    }

    /// <summary>
    /// Border options load under the border selection scope, and every other cosmetic type falls
    /// back to the icon selection scope.
    /// </summary>
    private VisualAssetScope Scope
    {
        get
        {
            return cosmeticType == ProfileCosmeticType.Border
                ? VisualAssetScope.ProfileBorderSelection
                : VisualAssetScope.ProfileIconSelection;
        }
    }

    /// <summary>
    /// Editor reset hook that wires the Button required by RequireComponent. When they are unset,
    /// it points both the preview and the background at the same Image on this object, so a minimal
    /// setup tints and previews one graphic.
    /// </summary>
    private void Reset()
    {
        button = GetComponent<Button>();
        if (previewImage == null)
        {
            previewImage = GetComponent<Image>();
        }

        if (buttonBackground == null)
        {
            buttonBackground = GetComponent<Image>();
        }
    }

    private void OnEnable()
    {
        if (button != null)
        {
            // Removing before adding keeps repeated enable cycles from stacking duplicate
            // HandleClicked listeners, which would otherwise fire one selection per copy.
            button.onClick.RemoveListener(HandleClicked);
            button.onClick.AddListener(HandleClicked);
        }

        // Resolves the preview again each time the option is shown.
        RefreshPreview();
    }

    private void OnDisable()
    {
        if (button != null)
        {
            button.onClick.RemoveListener(HandleClicked);
        }
    }

    public void SetController(ProfilePanelController controller)
    {
        // The preview is resolved straight away, because RefreshPreview returns early while no
        // controller is set.
        profilePanelController = controller;
        RefreshPreview();
    }

    /// <summary>
    /// Only changes visuals: toggles the indicator and swaps the background tint between
    /// selectedColor and normalColor, and keeps no selection state of its own.
    /// </summary>
    public void SetSelected(bool selected)
    {
        if (selectedIndicator != null)
        {
            selectedIndicator.SetActive(selected);
        }

        if (buttonBackground != null)
        {
            buttonBackground.color = selected ? selectedColor : normalColor;
        }
    }

    public void RefreshPreview()
    {
        if (profilePanelController == null)
        {
            return;
        }

        // When the controller cannot resolve addresses, control falls through to the clearing code
        // after this block, which blanks the preview.
        if (profilePanelController.TryGetCosmeticAddresses(
                cosmeticType,
                cosmeticId,
                out string spriteAddress,
                out string materialAddress))
        {
            // A binder, when present, takes the scope and address and handles the loading;
            // otherwise ApplyPreviewSprite fills the Image directly.
            if (previewSpriteBinder != null)
            {
                previewSpriteBinder.SetScope(Scope);
                previewSpriteBinder.SetAddress(spriteAddress);
            }
            else
            {
                ApplyPreviewSprite(spriteAddress);
            }

            if (previewMaterialBinder != null)
            {
                previewMaterialBinder.SetScope(Scope);
                previewMaterialBinder.SetAddress(materialAddress);
            }
            else
            {
                ApplyPreviewMaterial(materialAddress);
            }

            // Returning here stops the clearing code below from undoing the preview just applied.
            return;
        }

        // Clearing mirrors the apply path: binders get an empty address, and a bare Image loses
        // its sprite and is hidden, so nothing from an earlier resolution remains.
        if (previewSpriteBinder != null)
        {
            previewSpriteBinder.SetAddress(string.Empty);
        }
        else if (previewImage != null)
        {
            previewImage.sprite = null;
            previewImage.enabled = false;
        }

        if (previewMaterialBinder != null)
        {
            previewMaterialBinder.SetAddress(string.Empty);
        }
        else if (previewImage != null)
        {
            previewImage.material = null;
        }
    }

    private void HandleClicked()
    {
        if (profilePanelController == null)
        {
            return;
        }

        // Passes this option's type and id to the controller; this button's own highlight changes
        // only when SetSelected is called.
        profilePanelController.SelectPendingCosmetic(cosmeticType, cosmeticId);
    }

    private void ApplyPreviewSprite(string spriteAddress)
    {
        if (previewImage == null)
        {
            return;
        }

        // A blank address hides the Image instead of leaving it enabled with no sprite, which
        // Unity UI would draw as a plain tinted rectangle.
        if (string.IsNullOrWhiteSpace(spriteAddress))
        {
            previewImage.sprite = null;
            previewImage.enabled = false;
            return;
        }

        Sprite loadedSprite = VisualAssetService.GetSprite(spriteAddress, Scope);
        if (loadedSprite == null)
        {
            previewImage.sprite = null;
            previewImage.enabled = false;
            return;
        }

        previewImage.sprite = loadedSprite;
        previewImage.enabled = true;
    }

    private void ApplyPreviewMaterial(string materialAddress)
    {
        if (previewImage == null)
        {
            return;
        }

        // Unlike the sprite path, a missing material leaves the Image visible; assigning null
        // returns it to the default UI material.
        if (string.IsNullOrWhiteSpace(materialAddress))
        {
            previewImage.material = null;
            return;
        }

        Material loadedMaterial = VisualAssetService.GetMaterial(materialAddress, Scope);
        if (loadedMaterial == null)
        {
            previewImage.material = null;
            return;
        }

        previewImage.material = loadedMaterial;
    }
}
