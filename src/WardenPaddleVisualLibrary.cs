/*
 * Chooses the paddle visual map for a warden loadout and loads it through VisualAssetService in
 * the battle-paddle scope. After sanitizing the loadout, it first looks for an entry matching both
 * the warden and the skin exactly. If none matches, it looks for the warden's "default" skin, and
 * if that also fails, it loads fallbackMapAddress. Within each pass, the first matching entry in
 * array order wins.
 */
using System;
using UnityEngine;

[CreateAssetMenu(menuName = "IxleTor/Visuals/Warden Paddle Visual Library", fileName = "WardenPaddleVisualLibrary")]
public sealed class WardenPaddleVisualLibrary : ScriptableObject
{
    /// <summary>
    /// One serialized row linking a warden and skin pair to a map address. Matching uses ordinal,
    /// case-sensitive comparison.
    /// </summary>
    [Serializable]
    private sealed class Entry
    {
        [SerializeField] private string wardenId = "equalizer";
        [SerializeField] private string skinId = "default";
        [SerializeField] private string mapAddress;

        public string MapAddress => mapAddress;

        public bool Matches(string candidateWardenId, string candidateSkinId)
        {
            return string.Equals(wardenId, candidateWardenId, StringComparison.Ordinal) &&
                   string.Equals(skinId, candidateSkinId, StringComparison.Ordinal);
        }
    }

    [SerializeField] private Entry[] maps = Array.Empty<Entry>();
    [SerializeField] private string fallbackMapAddress;

    public WardenPaddleVisualMap Resolve(WardenVisualLoadout loadout)
    {
        var resolvedLoadout = loadout.Sanitized();

        foreach (var entry in maps)
        {
            if (entry.Matches(resolvedLoadout.wardenId, resolvedLoadout.wardenSkinId))
                return LoadMap(entry.MapAddress);
        }

        // Second pass, so a skin with no entry of its own still gets that warden's default paddle
        // instead of the global fallback.
        foreach (var entry in maps)
        {
            if (entry.Matches(resolvedLoadout.wardenId, "default"))
                return LoadMap(entry.MapAddress);
        }

        return LoadMap(fallbackMapAddress);
    }

    private static WardenPaddleVisualMap LoadMap(string address)
    {
        return VisualAssetService.GetAsset<WardenPaddleVisualMap>(
            address,
            VisualAssetScope.BattlePaddle);
    }
}
