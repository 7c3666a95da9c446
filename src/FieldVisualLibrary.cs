/*
 * Maps a field loadout to a visual map asset. The sanitized skin id is compared with each entry in
 * array order, and the first exact match's address is loaded; if no entry matches, the fallback
 * address is loaded instead.
 */
using System;
using UnityEngine;

[CreateAssetMenu(
    fileName = "FieldVisualLibrary",
    menuName = "IxleTor/Visuals/Field Visual Library")]
public sealed class FieldVisualLibrary : ScriptableObject
{
    [SerializeField] private Entry[] maps = Array.Empty<Entry>();
    [SerializeField] private string fallbackMapAddress;

    public FieldVisualMap Resolve(FieldVisualLoadout loadout)
    {
        // Sanitizing turns a null or blank id into "default" and trims the rest, so " neon "
        // matches an entry whose id is "neon".
        string fieldSkinId = loadout.Sanitized().fieldSkinId;
        foreach (Entry entry in maps)
        {
            if (entry.Matches(fieldSkinId))
                return LoadMap(entry.MapAddress);
        }

        return LoadMap(fallbackMapAddress);
    }

    private static FieldVisualMap LoadMap(string address)
        => VisualAssetService.GetAsset<FieldVisualMap>(address, VisualAssetScope.BattleFieldSkin);

    [Serializable]
    private sealed class Entry
    {
        [SerializeField] private string skinId = "default";
        [SerializeField] private string mapAddress;

        public string MapAddress => mapAddress;

        /// <summary>
        /// Ordinal and case-sensitive, so "Default" does not match "default".
        /// </summary>
        public bool Matches(string candidateSkinId)
            => string.Equals(skinId, candidateSkinId, StringComparison.Ordinal);
    }
}
