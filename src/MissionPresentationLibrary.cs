/*
 * Maps mission family ids to authored presentation entries and turns mission definitions into
 * display titles. OnEnable builds an ordinal lookup from the serialized entries, skipping null or
 * invalid ones and keeping the first entry for each trimmed family id. TryGet rebuilds that lookup
 * without logging if it is empty while entries exist. ResolveTitle goes through TryGet and falls
 * back to a title made from the definition's tier and family when no entry matches.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// Authored presentation metadata for account missions, looked up by mission family.
[CreateAssetMenu(fileName = "Mission Presentation Library", menuName = "Mission Presentation Library")]
public sealed class MissionPresentationLibrary : ScriptableObject
{
    [SerializeField] private MissionPresentationDefinition[] entries = Array.Empty<MissionPresentationDefinition>();

    private readonly Dictionary<string, MissionPresentationDefinition> definitionsByFamily =
        new Dictionary<string, MissionPresentationDefinition>(StringComparer.Ordinal);

    private void OnEnable()
    {
        RebuildLookup(true);
    }

    public bool TryGet(string familyId, out MissionPresentationDefinition definition)
    {
        definition = null;
        if (string.IsNullOrWhiteSpace(familyId))
            return false;

        // Tolerate externally supplied libraries that did not trigger OnEnable.
        if (definitionsByFamily.Count == 0 && entries.Length > 0)
            RebuildLookup(false);
        // Keys are stored trimmed, so the query is trimmed too, while matching stays
        // case-sensitive.
        return definitionsByFamily.TryGetValue(familyId.Trim(), out definition);
    }

    public string ResolveTitle(AccountMission mission)
    {
        return mission == null ? string.Empty : ResolveTitle(mission.Definition, mission.Target);
    }

    public string ResolveTitle(AccountMissionDefinition definition, int target)
    {
        if (definition == null)
            return string.Empty;

        return TryGet(definition.Family, out MissionPresentationDefinition presentation)
            ? presentation.FormatTitle(target)
            : FormatFallbackTitle(definition);
    }

    private void RebuildLookup(bool logDuplicates)
    {
        definitionsByFamily.Clear();
        foreach (MissionPresentationDefinition entry in entries)
        {
            if (entry == null || !entry.IsValid)
                continue;

            string family = entry.FamilyId.Trim();
            // TryAdd keeps the first entry for a family, and later duplicates are dropped. They
            // are logged only on the OnEnable rebuild.
            if (!definitionsByFamily.TryAdd(family, entry) && logDuplicates)
                Debug.LogError($"Duplicate mission presentation entry for {family}.", this);
        }
    }

    private static string FormatFallbackTitle(AccountMissionDefinition definition)
    {
        // Underscores become spaces, so tier 2 with family "daily_kills" gives "2 - daily kills".
        string family = definition.Family.Replace('_', ' ');
        return definition.Tier + " - " + family;
    }
}
