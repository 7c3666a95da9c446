/*
 * Fills one leaderboard row from a RankedLeaderboardEntry: name, win and loss counts, win ratio
 * and streak, profile identity, and league and rank-number sprites. Apply shows the row and Clear
 * hides it, so the same row objects can be reused across refreshes.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One pooled leaderboard row.
/// </summary>
[DisallowMultipleComponent]
public sealed class RankedLeaderboardRowView : MonoBehaviour
{
    [SerializeField] private TMP_Text playerNameText;
    [SerializeField] private TMP_Text winLossText;
    [SerializeField] private TMP_Text ratioAndStreakText;
    [SerializeField] private Image leagueImage;
    [SerializeField] private Image rankNumberImage;
    [SerializeField] private ProfileIdentityView identityView;

    public void Apply(RankedLeaderboardEntry entry, RankVisualLibrary rankVisualLibrary)
    {
        gameObject.SetActive(true);

        playerNameText.text = entry.displayName;
        winLossText.text = $"Wins: {entry.wins}\nLosses: {entry.losses}";

        int totalMatches = entry.wins + entry.losses;
        // The ratio is wins over total matches, guarded against zero: 7 wins and 3 losses give
        // 0.70, and 0 of 0 gives 0.00 instead of NaN.
        float ratio = totalMatches > 0 ? (float)entry.wins / totalMatches : 0f;
        ratioAndStreakText.text = $"W/L: {ratio:0.00}\nStreak: {entry.winStreak}";

        if (identityView != null)
        {
            PlayerProfileSnapshot profile = new PlayerProfileSnapshot(
                entry.displayName,
                entry.profileIconId,
                entry.profileBorderId,
                entry.rankId);
            identityView.ApplyProfile(profile, entry.playerId);
        }

        // With no library or no sprites for this rank id, the early return leaves the league and
        // number images untouched.
        if (rankVisualLibrary == null ||
            !rankVisualLibrary.TryGetSprites(entry.rankId, out Sprite leagueSprite, out Sprite numberSprite))
        {
            return;
        }

        leagueImage.sprite = leagueSprite;
        // The number image is hidden when the rank has no number sprite.
        rankNumberImage.gameObject.SetActive(numberSprite != null);
        rankNumberImage.sprite = numberSprite;
    }

    public void Clear()
    {
        gameObject.SetActive(false);
    }
}
