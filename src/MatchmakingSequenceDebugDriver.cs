/*
 * Adds inspector context-menu actions that drive MatchmakingPanelController by hand: show
 * searching, play the match-found sequence against a configured opponent, or cancel. Reset fills
 * both references with the first matching objects in the scene, inactive ones included.
 */
using UnityEngine;

[DisallowMultipleComponent]
public sealed class MatchmakingSequenceDebugDriver : MonoBehaviour
{
    [SerializeField] private ProfileSnapshotProvider localProfileProvider;
    [SerializeField] private MatchmakingPanelController matchmakingPanelController;
    [Header("Opponent Debug")]
    [SerializeField] private string opponentDisplayName = "Opponent";
    [SerializeField] private string opponentIconId;
    [SerializeField] private string opponentBorderId;
    [SerializeField] private string opponentRankId = "bronze_3";

    [ContextMenu("Show Searching")]
    public void ShowSearching()
    {
        if (matchmakingPanelController)
        {
            matchmakingPanelController.ShowSearching();
        }
    }

    [ContextMenu("Play Match Found")]
    public void PlayMatchFound()
    {
        if (!matchmakingPanelController)
        {
            return;
        }

        // With no provider, the local profile comes from PlayerProfilePrefs.Load, passing "Player"
        // and the opponent debug ids.
        PlayerProfileSnapshot localProfile = localProfileProvider
            ? localProfileProvider.GetSnapshot()
            : PlayerProfilePrefs.Load("Player", opponentIconId, opponentBorderId, opponentRankId);

        // Each blank opponent id copies the local profile's value; e.g. an empty opponentIconId
        // gives the opponent the local icon. The display name is used as it stands.
        PlayerProfileSnapshot opponentProfile = new PlayerProfileSnapshot(
            opponentDisplayName,
            string.IsNullOrWhiteSpace(opponentIconId) ? localProfile.profileIconId : opponentIconId,
            string.IsNullOrWhiteSpace(opponentBorderId) ? localProfile.profileBorderId : opponentBorderId,
            string.IsNullOrWhiteSpace(opponentRankId) ? localProfile.rankId : opponentRankId);

        matchmakingPanelController.PlayMatchFoundSequence(localProfile, opponentProfile);
    }

    [ContextMenu("Hide Match Found")]
    public void HideMatchFound()
    {
        if (!matchmakingPanelController)
        {
            return;
        }

        // CancelSearching is ignored while a sequence runs, so this only hides the searching
        // state, after playing the cancel sound.
        matchmakingPanelController.CancelSearching();
    }

    private void Reset()
    {
        localProfileProvider = FindAnyObjectByType<ProfileSnapshotProvider>(FindObjectsInactive.Include);
        matchmakingPanelController = FindAnyObjectByType<MatchmakingPanelController>(FindObjectsInactive.Include);
    }
}
