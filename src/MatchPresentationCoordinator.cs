/*
 * Maps brick factions to inspector-configured colors and turns the camera upside down for one side
 * of an online match. The colors come from serialized fields; in the editor, FactionColorUtility
 * supplies their defaults. RefreshPresentation and RefreshPerspectiveOnly both run the same
 * perspective check. That check asks IxleTorManager whether to flip, rotates the main camera, and
 * sets the upside-down text on the balls and bricks to match.
 */
using Unity.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Owns the top-level presentation flow for a match.
/// This class translates the manager's public read API into scene presentation:
/// - faction colors
/// - networked perspective-specific camera orientation
/// </summary>
public sealed class MatchPresentationCoordinator : MonoBehaviour
{
    /// <summary>
    /// Supplies the player mode, session, camera, balls and brick grid; if it or its camera is
    /// missing, perspective refreshes return without changing anything.
    /// </summary>
    [SerializeField] private IxleTorManager ixleTorManager;

    [Header("Faction Base Colors")]
    [SerializeField] private Color blueFactionColor = new Color(0.1f, 0.45f, 1f, 1f);
    [SerializeField] private Color redFactionColor = new Color(1f, 0.25f, 0.15f, 1f);
    [SerializeField] private Color neutralFactionColor = new Color(0.72f, 0.2f, 0.95f, 1f);

    [Header("Faction Primary HDR Colors")]
    [ColorUsage(true, true)]
    [SerializeField] private Color blueFactionPrimaryHdrColor;
    [ColorUsage(true, true)]
    [SerializeField] private Color redFactionPrimaryHdrColor;
    [ColorUsage(true, true)]
    [SerializeField] private Color neutralFactionPrimaryHdrColor;

    [Header("Faction Highlight HDR Colors")]
    [ColorUsage(true, true)]
    [SerializeField] private Color blueFactionHighlightHdrColor;
    [ColorUsage(true, true)]
    [SerializeField] private Color redFactionHighlightHdrColor;
    [ColorUsage(true, true)]
    [SerializeField] private Color neutralFactionHighlightHdrColor;

    /// <summary>
    /// Last flip state applied; compared against the newly computed one to skip redundant work.
    /// </summary>
    private bool isPerspectiveFlipped;
    /// <summary>
    /// Set only once a camera exists, so the first refresh with a camera always applies even when
    /// no flip is needed.
    /// </summary>
    private bool hasAppliedLocalPerspective;
    private bool hasPresentedGameOver;

    public static Color GetDefaultFactionColor(BrickFaction faction)
    {
        // Reads FactionColorUtility directly, so inspector overrides on any instance are ignored.
        return FactionColorUtility.GetBaseColor(faction);
    }

    public Color GetFactionColor(BrickFaction faction)
    {
        return GetFactionBaseColor(faction);
    }

    private Color GetFactionBaseColor(BrickFaction faction)
    {
        return faction switch
        {
            BrickFaction.Blue => blueFactionColor,
            BrickFaction.Red => redFactionColor,
            _ => neutralFactionColor
        };
    }

    /// <summary>
    /// Runs when the component is added or reset; base colors are overwritten outright, HDR colors
    /// only if still default.
    /// </summary>
    private void Reset()
    {
        blueFactionColor = FactionColorUtility.GetBaseColor(BrickFaction.Blue);
        redFactionColor = FactionColorUtility.GetBaseColor(BrickFaction.Red);
        neutralFactionColor = FactionColorUtility.GetBaseColor(BrickFaction.Neutral);
        ApplyDefaultHdrColors();
    }

    /// <summary>
    /// Runs on every inspector edit, so an HDR color set to exactly default(Color) is refilled from
    /// FactionColorUtility.
    /// </summary>
    private void OnValidate()
    {
        ApplyDefaultHdrColors();
    }

    private void ApplyDefaultHdrColors()
    {
        if (blueFactionPrimaryHdrColor == default)
        {
            blueFactionPrimaryHdrColor = FactionColorUtility.GetPrimaryHdrColor(BrickFaction.Blue);
        }

        if (redFactionPrimaryHdrColor == default)
        {
            redFactionPrimaryHdrColor = FactionColorUtility.GetPrimaryHdrColor(BrickFaction.Red);
        }

        if (neutralFactionPrimaryHdrColor == default)
        {
            neutralFactionPrimaryHdrColor = FactionColorUtility.GetPrimaryHdrColor(BrickFaction.Neutral);
        }

        if (blueFactionHighlightHdrColor == default)
        {
            blueFactionHighlightHdrColor = FactionColorUtility.GetHighlightHdrColor(BrickFaction.Blue);
        }

        if (redFactionHighlightHdrColor == default)
        {
            redFactionHighlightHdrColor = FactionColorUtility.GetHighlightHdrColor(BrickFaction.Red);
        }

        if (neutralFactionHighlightHdrColor == default)
        {
            neutralFactionHighlightHdrColor = FactionColorUtility.GetHighlightHdrColor(BrickFaction.Neutral);
        }
    }

    public void RefreshPresentation(bool forcePerspectiveApply = false)
    {
        RefreshLocalPerspectiveState(forcePerspectiveApply);
    }

    public void RefreshPerspectiveOnly(bool forceApply = false)
    {
        RefreshLocalPerspectiveState(forceApply);
    }

    private void RefreshLocalPerspectiveState(bool forceApply = false)
    {
        if (!ixleTorManager || !ixleTorManager.MainCameraRef)
        {
            return;
        }

        // Example: OnlinePvP with LocalPlayerSlot Top gives true; any other mode, slot or a
        // missing SessionController gives false.
        bool shouldFlip = ixleTorManager.PlayerMode == PlayerMode.OnlinePvP &&
            ixleTorManager.SessionController &&
            ixleTorManager.SessionController.LocalPlayerSlot == NetworkPlayerSlot.Top;

        // forceApply bypasses this early return, re-applying rotation and text even when the flip
        // state is unchanged.
        if (!forceApply && hasAppliedLocalPerspective && isPerspectiveFlipped == shouldFlip)
        {
            return;
        }

        isPerspectiveFlipped = shouldFlip;
        ApplyLocalPerspectiveState();
    }

    private void ApplyLocalPerspectiveState()
    {
        if (!ixleTorManager || !ixleTorManager.MainCameraRef)
        {
            return;
        }

        hasAppliedLocalPerspective = true;

        // A 180-degree roll about z shows the board from the other side; text is flipped below so
        // it stays readable.
        ixleTorManager.MainCameraRef.transform.rotation =
            Quaternion.Euler(0f, 0f, isPerspectiveFlipped ? 180f : 0f);

        ixleTorManager.PrimaryBall?.SetTextUpsideDown(isPerspectiveFlipped);
        ixleTorManager.SecondaryBall?.SetTextUpsideDown(isPerspectiveFlipped);

        // Without a grid, the camera and balls are still updated; only brick text is skipped.
        if (!ixleTorManager.BrickGrid)
        {
            return;
        }

        foreach (Brick brick in ixleTorManager.BrickGrid.AuthoredBricks)
        {
            // Empty entries in AuthoredBricks are skipped rather than stopping the loop.
            if (brick)
            {
                brick.SetTextUpsideDown(isPerspectiveFlipped);
            }
        }
    }
}
