/*
 * Shows an almanac panel whose text is a fixed glossary of game terms, factions and rules, written
 * into the content label every time Show is called.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public sealed class GrimoireController : MonoBehaviour
{
    [Header("Panel")]
    [SerializeField] private GameObject almanacRoot;
    [SerializeField] private TMP_Text contentText;
    [SerializeField] private Button closeButton;

    /// <summary>
    /// Static constant text, identical across instances; it is written to the label only in Show,
    /// so editing it affects the next Show call.
    /// </summary>
    private static readonly string AlmanacContent =
        "=== TERMINOLOGY ===\n\n" +
        "Warden — Your paddle. Moves left and right.\n" +
        "Breaker — The ball. Arms on contact with a Warden.\n" +
        "Node — A brick. Comes in Plate (T1), Bastion (T2), and Citadel (T3).\n" +
        "Crown Row — The final Node row on each side. Convert any Crown Node to win.\n" +
        "Court Rail — The side boundaries. The Breaker bounces off them.\n" +
        "Outcourt — When the Breaker exits the play area top or bottom.\n" +
        "Courtfall — The event of a Breaker going Outcourt.\n" +
        "Court Break — Losing by having a Crown Node converted.\n" +
        "Warden Launch — Serving the Breaker from your Warden.\n" +
        "Court Launch — The match-start serve from center court.\n\n" +
        "=== FACTIONS ===\n\n" +
        "Azure — Bottom player faction.\n" +
        "Crimson — Top player faction.\n" +
        "Violet — Neutral faction (unclaimed Nodes).\n\n" +
        "=== RULES ===\n\n" +
        "Ball Drift — The Breaker drifts slightly toward the center after non-wall collisions.\n" +
        "Dual Ball Clash — When two Breakers collide, the lower-combo Breaker resets.\n" +
        "Ball Stall — If the Breaker hits the wall repeatedly without another contact, it resets.\n" +
        "Brick Stall Reset — If a Node is unreachable for too long, the Breaker relaunches.\n" +
        "Overflow — Damage beyond a Node's health transfers to adjacent Nodes.\n" +
        "Healing — Your Breaker can heal damaged ally Nodes.\n" +
        "Combo — Each bounce increases the Breaker's energy, ramping up the damage.\n";

    public void Show()
    {
        // Only the root is toggled; the close button is not wired up here.
        almanacRoot?.SetActive(true);

        if (contentText)
        {
            contentText.text = AlmanacContent;
        }
    }

    public void Hide()
    {
        // The content text is left in place and replaced on the next Show.
        almanacRoot?.SetActive(false);
    }
}
