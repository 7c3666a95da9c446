/*
 * A ScriptableObject asset that maps each ability kind to the sprite shown for it on the HUD.
 */
using UnityEngine;

/// <summary>
/// Maps ability kinds to the player-facing ability icons.
/// </summary>
[CreateAssetMenu(
    fileName = "WardenAbilityIconLibrary",
    menuName = "IxleTor/UI/Warden Ability Icon Library")]
public sealed class WardenAbilityIconLibrary : ScriptableObject
{
    [SerializeField] private AbilityIconEntry[] icons;

    public Sprite ResolveIcon(WardenAbilityKind abilityKind)
    {
        if (icons == null)
        {
            return null;
        }

        // A linear scan returns the first entry for the kind, so with duplicate entries the
        // earlier one wins; the method returns null when no entry matches or the array is unset.
        foreach (AbilityIconEntry entry in icons)
        {
            if (entry.AbilityKind == abilityKind)
            {
                return entry.Sprite;
            }
        }

        return null;
    }

    [System.Serializable]
    private struct AbilityIconEntry
    {
        [SerializeField] private WardenAbilityKind abilityKind;
        [SerializeField] private Sprite sprite;

        public WardenAbilityKind AbilityKind => abilityKind;
        public Sprite Sprite => sprite;
    }
}
