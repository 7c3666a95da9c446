/*
 * Picks the breaker visual map for a loadout. The requested skin id is sanitized and matched
 * against the serialized entries. The first matching entry's address is loaded through the asset
 * service in the battle-ball scope, and the fallback address is used when no entry matches.
 */
using System;
using UnityEngine;

[CreateAssetMenu(fileName = "BreakerVisualLibrary", menuName = "IxleTor/Visuals/Breaker Visual Library")]
public sealed class BreakerVisualLibrary : ScriptableObject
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

    [SerializeField] private Entry[] maps = Array.Empty<Entry>();
    [SerializeField] private string fallbackMapAddress;

    public BreakerVisualMap Resolve(BreakerVisualLoadout loadout)
    {
        // Sanitizing turns a null or blank id into "default" and trims others; matching is
        // ordinal, so case must match exactly.
        string requestedSkinId = loadout.Sanitized().breakerSkinId;
        for (int index = 0; index < maps.Length; index++)
        {
            Entry candidate = maps[index];
            if (candidate.Matches(requestedSkinId))
            {
                return LoadMap(candidate.MapAddress);
            }
        }

        return LoadMap(fallbackMapAddress);
    }

    private static BreakerVisualMap LoadMap(string address)
    {
        return VisualAssetService.GetAsset<BreakerVisualMap>(
            address,
            VisualAssetScope.BattleBall);
    }
}
