/*
 * ScriptableObject mapping fallout skin ids to FalloutVisualMap addresses. Resolve sanitizes the
 * loadout's id and loads, from the BattleFallout scope, the map of the first entry whose id
 * matches ordinally and case-sensitively; otherwise it loads the fallback address.
 */
using System;
using UnityEngine;

[CreateAssetMenu(fileName = "FalloutVisualLibrary", menuName = "IxleTor/Visuals/Fallout Visual Library")]
public sealed class FalloutVisualLibrary : ScriptableObject
{
    [Serializable]
    private sealed class Entry
    {
        [SerializeField] private string skinId = "default";
        [SerializeField] private string mapAddress;

        public string MapAddress => mapAddress;

        public bool Matches(string candidateSkinId)
        {
            return string.Equals(skinId, candidateSkinId, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Entries are searched in array order, so with duplicate ids only the first is reachable.
    /// </summary>
    [SerializeField] private Entry[] maps = Array.Empty<Entry>();
    [SerializeField] private string fallbackMapAddress;

    public FalloutVisualMap Resolve(FalloutVisualLoadout loadout)
    {
        string skinId = loadout.Sanitized().falloutSkinId;
        for (int i = 0; i < maps.Length; i++)
        {
            Entry entry = maps[i];
            if (entry.Matches(skinId))
            {
                return LoadMap(entry.MapAddress);
            }
        }

        return LoadMap(fallbackMapAddress);
    }

    private static FalloutVisualMap LoadMap(string address)
    {
        return VisualAssetService.GetAsset<FalloutVisualMap>(address, VisualAssetScope.BattleFallout);
    }
}
