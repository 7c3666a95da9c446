/*
 * Shows one season-history card as a league sprite plus an optional rank-number sprite, resolved
 * from a rank id. The card hides itself whenever the library is missing or cannot resolve the id.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Scene-owned rendering for one fixed season-history card.
/// </summary>
[DisallowMultipleComponent]
public sealed class RankedSeasonHistoryCardView : MonoBehaviour
{
    [SerializeField] private Image leagueImage;
    [SerializeField] private Image rankNumberImage;

    public void Apply(string rankId, RankVisualLibrary rankVisualLibrary)
    {
        if (!rankVisualLibrary || !rankVisualLibrary.TryGetSprites(
                rankId,
                out Sprite leagueSprite,
                out Sprite rankNumberSprite))
        {
            Clear();
            return;
        }

        gameObject.SetActive(true);
        leagueImage.sprite = leagueSprite;
        // The number image is hidden when the rank has no number sprite.
        rankNumberImage.gameObject.SetActive(rankNumberSprite);
        rankNumberImage.sprite = rankNumberSprite;
    }

    public void Clear()
    {
        gameObject.SetActive(false);
    }
}
