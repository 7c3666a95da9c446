/*
 * Shows a dismissible status message over the shop UI, tinted dark green for success or dark red
 * for error. If any of the four serialized view references is missing, EnsureView builds a
 * replacement popup as a child of this object: a centered 720x180 button image holding wrapped
 * white message text. ShowSuccess and ShowError route through Show, which fills in the text and
 * color and brings the popup to the front. Clicking the popup hides it, and SetViewParent moves it
 * under another transform.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class ShopStatusPopup : MonoBehaviour
{
    [SerializeField] private GameObject popup;
    [SerializeField] private TMP_Text messageText;
    [SerializeField] private Button dismissButton;
    [SerializeField] private Image backgroundImage;

    private static readonly Color SuccessColor = new(0.08f, 0.28f, 0.16f, 0.96f);
    private static readonly Color ErrorColor = new(0.36f, 0.08f, 0.08f, 0.96f);

    private void Awake()
    {
        // EnsureView has to run before the listener is attached, because dismissButton may still
        // be unassigned until the view is built.
        EnsureView();
        dismissButton.onClick.AddListener(Hide);
        // Starts hidden, so the popup appears only after a Show call.
        Hide();
    }

    private void OnDestroy()
    {
        // Unity's bool conversion also treats an already destroyed button as false, so teardown
        // order does not matter.
        if (dismissButton)
        {
            dismissButton.onClick.RemoveListener(Hide);
        }
    }

    public void ShowSuccess(string message)
    {
        Show(message, SuccessColor);
    }

    public void ShowError(string message)
    {
        Show(message, ErrorColor);
    }

    public void SetViewParent(Transform viewParent)
    {
        EnsureView();
        // Passing false keeps the popup's anchored layout relative to the new parent instead of
        // preserving its world position.
        popup.transform.SetParent(viewParent, false);
    }

    public void Hide()
    {
        if (popup)
        {
            popup.SetActive(false);
        }
    }

    private void Show(string message, Color backgroundColor)
    {
        EnsureView();
        messageText.text = message;
        backgroundImage.color = backgroundColor;
        popup.SetActive(true);
        // As last sibling it draws above the other children of its parent.
        popup.transform.SetAsLastSibling();
    }

    private void EnsureView()
    {
        // If even one reference is missing, all four are replaced by a freshly built popup.
        if (popup && messageText && dismissButton && backgroundImage)
        {
            return;
        }

        popup = new GameObject("Shop Status Popup", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
        popup.transform.SetParent(transform, false);

        RectTransform popupRect = (RectTransform)popup.transform;
        popupRect.anchorMin = new Vector2(0.5f, 0.5f);
        popupRect.anchorMax = new Vector2(0.5f, 0.5f);
        popupRect.anchoredPosition = Vector2.zero;
        popupRect.sizeDelta = new Vector2(720f, 180f);

        backgroundImage = popup.GetComponent<Image>();
        dismissButton = popup.GetComponent<Button>();
        dismissButton.onClick.AddListener(Hide);
        // Button color transitions then tint the background image.
        dismissButton.targetGraphic = backgroundImage;

        GameObject textObject = new GameObject("Message", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        textObject.transform.SetParent(popup.transform, false);
        RectTransform textRect = (RectTransform)textObject.transform;
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.offsetMin = new Vector2(36f, 24f);
        textRect.offsetMax = new Vector2(-36f, -24f);

        messageText = textObject.GetComponent<TextMeshProUGUI>();
        messageText.alignment = TextAlignmentOptions.Center;
        messageText.color = Color.white;
        messageText.fontSize = 30f;
        messageText.textWrappingMode = TextWrappingModes.Normal;
        // Keeps the text from taking raycasts, so a click on the message still reaches the button
        // behind it.
        messageText.raycastTarget = false;
    }
}
