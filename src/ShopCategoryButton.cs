/*
 * Shop category tab button. It reports clicks with its serialized category through one callback
 * supplied by Bind and shows a selected or normal look on request.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class ShopCategoryButton : MonoBehaviour
{
    [SerializeField] private ShopCategory category;
    [SerializeField] private Button button;
    [SerializeField] private Image backgroundImage;
    [SerializeField] private TMP_Text labelText;
    [SerializeField] private Color normalImageColor = Color.white;
    [SerializeField] private Color selectedImageColor = Color.white;
    [SerializeField] private Color normalTextColor = Color.white;
    [SerializeField] private Color selectedTextColor = Color.white;

    private Action<ShopCategory> selected;

    public ShopCategory Category => category;

    private void Awake()
    {
        if (button)
        {
            button.onClick.AddListener(HandleClicked);
        }
    }

    private void OnDestroy()
    {
        if (button)
        {
            button.onClick.RemoveListener(HandleClicked);
        }
    }

    /// <summary>
    /// Replaces any earlier callback. Clicks before the first Bind do nothing.
    /// </summary>
    public void Bind(Action<ShopCategory> action)
    {
        selected = action;
    }

    public void SetSelected(bool isSelected)
    {
        if (backgroundImage)
        {
            backgroundImage.color = isSelected
                ? selectedImageColor
                : normalImageColor;
        }

        if (labelText)
        {
            // Selection switches the label to bold as well as recolouring it and the background.
            labelText.fontStyle = isSelected
                ? FontStyles.Bold
                : FontStyles.Normal;
            labelText.color = isSelected
                ? selectedTextColor
                : normalTextColor;
        }
    }

    private void HandleClicked()
    {
        selected?.Invoke(category);
    }
}
