/*
 * Fills one match-history row: a win or loss sprite, the azure and crimson players' names and
 * their profile identities. Apply shows the row and Clear hides it for pooled reuse. Every
 * serialized reference except the entry is null-checked, so a row prefab may leave any of them
 * unassigned.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One pooled match-history row.
/// </summary>
[DisallowMultipleComponent]
public sealed class RankedMatchHistoryRowView : MonoBehaviour
{
    [SerializeField] private Image resultImage;
    [SerializeField] private TMP_Text azurePlayerNameText;
    [SerializeField] private TMP_Text crimsonPlayerNameText;
    [SerializeField] private ProfileIdentityView azureIdentityView;
    [SerializeField] private ProfileIdentityView crimsonIdentityView;

    public void Apply(
        RankedMatchHistoryEntry entry,
        Sprite winSprite,
        Sprite lossSprite)
    {
        gameObject.SetActive(true);

        if (resultImage != null)
        {
            // The won flag chooses between the two sprites the caller supplies.
            resultImage.sprite = entry.won ? winSprite : lossSprite;
        }

        if (azurePlayerNameText != null)
        {
            // A missing player identity or display name shows the placeholder "Player".
            azurePlayerNameText.text = entry.azurePlayer?.displayName ?? "Player";
        }

        if (crimsonPlayerNameText != null)
        {
            crimsonPlayerNameText.text = entry.crimsonPlayer?.displayName ?? "Player";
        }

        ApplyIdentity(azureIdentityView, entry.azurePlayer);
        ApplyIdentity(crimsonIdentityView, entry.crimsonPlayer);
    }

    public void Clear()
    {
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Skips a missing view or player. The rank id is passed as empty because match entries carry
    /// no rank for either player.
    /// </summary>
    private static void ApplyIdentity(ProfileIdentityView view, RankedPlayerIdentity identity)
    {
        if (view == null || identity == null)
        {
            return;
        }

        PlayerProfileSnapshot profile = new PlayerProfileSnapshot(
            identity.displayName,
            identity.profileIconId,
            identity.profileBorderId,
            string.Empty);
        view.ApplyProfile(profile, identity.playerId);
    }
}
