/*
 * Supplies the current player's profile snapshot. A linked profile panel is the source when
 * present. Otherwise the snapshot is loaded from saved preferences, using the configured defaults,
 * with blank icon and border ids replaced by the cosmetic library's fallback ids. Reset and
 * OnValidate look for a panel in the scene, including inactive objects.
 */
using UnityEngine;

[DisallowMultipleComponent]
public sealed class ProfileSnapshotProvider : MonoBehaviour
{
    [SerializeField] private ProfilePanelController profilePanelController;

    [SerializeField] private ProfileCosmeticLibrary cosmeticLibrary;

    [SerializeField] private string defaultDisplayName = "Player";
    [SerializeField] private string defaultIconId;
    [SerializeField] private string defaultBorderId;
    [SerializeField] private string defaultRankId = "bronze_3";

    public PlayerProfileSnapshot GetSnapshot()
    {
        if (profilePanelController)
        {
            return profilePanelController.GetProfileSnapshot();
        }

        // Fallback ids are only needed when the default ids are blank and a library is assigned.
        // Otherwise the configured ids go to Load unchanged.
        string icon = defaultIconId;
        string border = defaultBorderId;

        if (cosmeticLibrary)
        {
            if (string.IsNullOrWhiteSpace(icon))
            {
                icon = cosmeticLibrary.GetFallbackId(ProfileCosmeticType.Icon);
            }

            if (string.IsNullOrWhiteSpace(border))
            {
                border = cosmeticLibrary.GetFallbackId(ProfileCosmeticType.Border);
            }
        }

        return PlayerProfilePrefs.Load(
            defaultDisplayName,
            icon,
            border,
            defaultRankId);
    }

    private void Reset()
    {
        profilePanelController = FindAnyObjectByType<ProfilePanelController>(
            FindObjectsInactive.Include);
    }

    private void OnValidate()
    {
        // A search happens only while the field is empty, so a reference assigned by hand is kept.
        if (!profilePanelController)
        {
            profilePanelController = FindAnyObjectByType<ProfilePanelController>(
                FindObjectsInactive.Include);
        }
    }
}
