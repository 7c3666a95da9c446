/*
 * Runs the end-of-match sequence: it shows the game-over panel, fills in the result text, plays
 * the win or lose audio, then animates a takeover effect on a UI graphic's material before
 * revealing the follow-up controls. ShowGameOver first prepares the material, setting the
 * winner-based dominance and direction and zeroing progress and burst, and then starts the
 * coroutine that drives progress and burst each frame. Every setter stores its clamped value in a
 * field and pushes all four shader floats at once through ApplyMaterialState, which does nothing
 * while no material is resolved. The source material is looked up by address once and cached until
 * the address changes or the cache is cleared.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class GameOverPanelController : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private IxleTorManager ixleTorManager;

    [Header("Panel")]
    [SerializeField] private GameObject gameOverRoot;
    [SerializeField] private TMP_Text stateText;
    [SerializeField] private TMP_Text gameResultText;
    /// <summary>
    /// Hidden when the sequence starts and switched on only after the takeover animation and the
    /// reveal delay have finished.
    /// </summary>
    [SerializeField] private GameObject[] controlsToRevealAfterTakeover = Array.Empty<GameObject>();

    [Header("Material")]
    [SerializeField] private Graphic takeoverGraphic;
    /// <summary>
    /// Lookup key passed to VisualAssetService; a blank or whitespace value means no material and
    /// an error log on the next ShowGameOver.
    /// </summary>
    [SerializeField] private string takeoverSourceMaterialAddress;

    [Header("Timing")]
    [SerializeField] private float takeoverDuration = 3f;
    [SerializeField] private float revealDelay = 0.25f;
    [SerializeField] private AnimationCurve takeoverCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

    [Header("Audio")]
    [SerializeField, FormerlySerializedAs("uiAudioController")] private SFXAndUIAudioController sfxAndUIAudioController;
    [SerializeField] private MusicController musicController;

    [Header("Text")]
    [SerializeField] private string winText = "Victory";
    [SerializeField] private string loseText = "Defeat";

    /// <summary>
    /// Shader property IDs are resolved once per type, so the per-frame SetFloat calls avoid string
    /// lookups.
    /// </summary>
    private static readonly int DominanceId = Shader.PropertyToID("_Dominance");
    private static readonly int TakeoverProgressId = Shader.PropertyToID("_TakeoverProgress");
    private static readonly int TakeoverDirectionId = Shader.PropertyToID("_TakeoverDirection");
    private static readonly int BurstId = Shader.PropertyToID("_Burst");

    private Material takeoverMaterial;
    private Material resolvedTakeoverSourceMaterial;
    private Coroutine takeoverRoutine;
    /// <summary>
    /// Starts at the neutral midpoint; PrepareGameOverMaterial sets 0, 0.5 or 1 depending on the
    /// winner.
    /// </summary>
    private float dominance = 0.5f;
    private float takeoverProgress;
    private float takeoverDirection;
    private float burst;

    private void OnDestroy()
    {
        // Only detaches the material if the graphic still uses the one this component assigned, so
        // a material set by other code is left alone.
        if (takeoverGraphic && takeoverGraphic.material == takeoverMaterial)
        {
            takeoverGraphic.material = null;
        }

        takeoverMaterial = null;
    }

    public void SetTakeoverSourceMaterialAddress(string address)
    {
        takeoverSourceMaterialAddress = address;
        // Dropping the cached material makes the next GetTakeoverSourceMaterial resolve the new
        // address.
        resolvedTakeoverSourceMaterial = null;
    }

    public void ClearTakeoverSourceMaterial()
    {
        resolvedTakeoverSourceMaterial = null;
    }

    private Material GetTakeoverSourceMaterial()
    {
        // Unity's bool conversion is false for a destroyed material as well as null, so a
        // destroyed cached material is fetched again.
        if (resolvedTakeoverSourceMaterial)
        {
            return resolvedTakeoverSourceMaterial;
        }

        if (string.IsNullOrWhiteSpace(takeoverSourceMaterialAddress))
        {
            return null;
        }

        resolvedTakeoverSourceMaterial = VisualAssetService.GetMaterial(
            takeoverSourceMaterialAddress,
            VisualAssetScope.UiTheme);
        return resolvedTakeoverSourceMaterial;
    }

    public void ShowGameOver(BrickFaction winningFaction, bool localPlayerWon)
    {
        // A repeated call restarts the sequence; the new routine hides the reveal controls again
        // at its start.
        if (takeoverRoutine != null)
        {
            StopCoroutine(takeoverRoutine);
        }

        // Done before starting the coroutine so the material already holds its initial values when
        // the first loop step runs, which happens inside StartCoroutine before the first yield.
        PrepareGameOverMaterial(winningFaction, localPlayerWon);
        takeoverRoutine = StartCoroutine(GameOverRoutine(winningFaction, localPlayerWon));
    }

    private IEnumerator GameOverRoutine(BrickFaction winningFaction, bool localPlayerWon)
    {
        if (gameOverRoot)
        {
            gameOverRoot.SetActive(true);
        }

        foreach (GameObject control in controlsToRevealAfterTakeover)
        {
            if (control)
            {
                control.SetActive(false);
            }
        }

        if (gameResultText)
        {
            gameResultText.text = GetGameResultText(winningFaction, localPlayerWon);
        }

        if (stateText)
        {
            // In local PvP this always shows winText whatever localPlayerWon is; the per-faction
            // winner goes in gameResultText.
            stateText.text = ixleTorManager && ixleTorManager.PlayerMode == PlayerMode.LocalPvP
                ? winText
                : localPlayerWon ? winText : loseText;
        }

        if (sfxAndUIAudioController)
        {
            if (localPlayerWon)
            {
                sfxAndUIAudioController.PlayVictoryStinger();
            }
            else
            {
                sfxAndUIAudioController.PlayDefeatStinger();
            }
        }

        if (musicController)
        {
            if (localPlayerWon)
            {
                musicController.PlayWinMusic();
            }
            else
            {
                musicController.PlayLoseMusic();
            }
        }

        float elapsed = 0f;
        // The 0.001 floor keeps the division below from dividing by zero when takeoverDuration is
        // zero or negative.
        float duration = Mathf.Max(0.001f, takeoverDuration);
        float burstTime = duration * 0.3f;

        while (elapsed < duration)
        {
            // Unscaled time keeps the animation running while Time.timeScale is zero.
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            SetTakeoverProgress(takeoverCurve.Evaluate(t));

            float burstAmount;
            // Burst rises over the first 30% of the duration, holds at 1, and falls over the next
            // 30%. With duration 3: burstTime is 0.9, burst rises from 0 to 1 until 0.9s, stays at
            // 1 until 1.8s, falls to 0 by 2.7s and stays at 0 until 3s, because the clamped ratio
            // is then 1.
            if (elapsed < burstTime)
            {
                burstAmount = Mathf.Clamp01(elapsed / Mathf.Max(0.001f, burstTime));
            }
            else if (elapsed > burstTime * 2f && elapsed < duration)
            {
                burstAmount = Mathf.Clamp01((elapsed - burstTime * 2f) / Mathf.Max(0.001f, burstTime));
                burstAmount = 1f - burstAmount;
            }
            else
            {
                burstAmount = 1f;
            }
            SetBurst(burstAmount);

            yield return null;
        }

        // Forces exact end values, since the last frame's elapsed can stop short of or pass the
        // duration.
        SetTakeoverProgress(1f);
        SetBurst(0f);

        if (revealDelay > 0f)
        {
            // Realtime wait, matching the unscaled timing of the loop.
            yield return new WaitForSecondsRealtime(revealDelay);
        }

        foreach (GameObject control in controlsToRevealAfterTakeover)
        {
            if (control)
            {
                control.SetActive(true);
            }
        }

        takeoverRoutine = null;
    }

    private string GetGameResultText(BrickFaction winningFaction, bool localPlayerWon)
    {
        if (!ixleTorManager)
        {
            // Without a manager the mode is unknown, so the generic win text is shown even for a
            // loss.
            return winText;
        }

        PlayerMode mode = ixleTorManager.PlayerMode;

        switch (mode)
        {
            case PlayerMode.PvAI:
                return localPlayerWon ? "You Win!" : "You Lose!";

            case PlayerMode.LocalPvP:
                switch (winningFaction)
                {
                    case BrickFaction.Blue:
                        return "Azure Wins!";
                    case BrickFaction.Red:
                        return "Crimson Wins!";
                    default:
                        return "Draw!";
                }

            case PlayerMode.OnlinePvP:
                // Any faction other than Red or Blue counts as a draw, so GetOnlineWinnerName is
                // only called for Red or Blue.
                if (winningFaction != BrickFaction.Red && winningFaction != BrickFaction.Blue)
                {
                    return "Draw!";
                }
                return GetOnlineWinnerName(winningFaction) + " Wins!";

            default:
                return winText;
        }
    }

    private string GetOnlineWinnerName(BrickFaction winningFaction)
    {
        if (!ixleTorManager.SessionController)
        {
            return "Player";
        }

        var config = ixleTorManager.SessionController.SessionConfig;
        // Red maps to the top player's identity and every other faction to the bottom player's; an
        // empty or whitespace display name falls back to "Player".
        var identity = winningFaction == BrickFaction.Red ? config.TopPlayerIdentity : config.BottomPlayerIdentity;
        string name = identity.profile.displayName;
        return string.IsNullOrWhiteSpace(name) ? "Player" : name;
    }

    private void SetTakeoverProgress(float value)
    {
        takeoverProgress = Mathf.Clamp01(value);
        ApplyMaterialState();
    }

    private void SetDominance(float value)
    {
        dominance = Mathf.Clamp01(value);
        ApplyMaterialState();
    }

    private void SetTakeoverDirection(float value)
    {
        takeoverDirection = value;
        ApplyMaterialState();
    }

    private void SetBurst(float value)
    {
        burst = Mathf.Clamp01(value);
        ApplyMaterialState();
    }

    private float GetDominanceForWinner(BrickFaction winningFaction)
    {
        // Dominance is 1 for a Blue win, 0 for a Red win and 0.5 for any other faction.
        return winningFaction switch
        {
            BrickFaction.Blue => 1f,
            BrickFaction.Red => 0f,
            _ => 0.5f
        };
    }

    private float GetTakeoverDirectionForWinner(bool localPlayerWon)
    {
        // 0 when the local player won and 1 when they lost.
        return localPlayerWon ? 0f : 1f;
    }

    private void PrepareGameOverMaterial(BrickFaction winningFaction, bool localPlayerWon)
    {
        Material sourceMaterial = GetTakeoverSourceMaterial();

        if (!sourceMaterial)
        {
            // With no source material the graphic is cleared and later setters stop at
            // ApplyMaterialState's null check, but the panel, text and audio still run.
            takeoverMaterial = null;

            if (takeoverGraphic)
            {
                takeoverGraphic.material = null;
            }

            Debug.LogError(
                "GameOverPanelController could not resolve a takeover material for address '" +
                takeoverSourceMaterialAddress + "'.",
                this);
            return;
        }

        // The resolved material object itself is assigned to the graphic and written to, not a new
        // instance created here.
        takeoverMaterial = sourceMaterial;

        if (takeoverGraphic)
        {
            takeoverGraphic.material = takeoverMaterial;
        }

        SetDominance(GetDominanceForWinner(winningFaction));
        SetTakeoverDirection(GetTakeoverDirectionForWinner(localPlayerWon));
        SetTakeoverProgress(0f);
        SetBurst(0f);
    }

    private void ApplyMaterialState()
    {
        if (!takeoverMaterial)
        {
            return;
        }

        takeoverMaterial.SetFloat(DominanceId, dominance);
        takeoverMaterial.SetFloat(TakeoverProgressId, takeoverProgress);
        takeoverMaterial.SetFloat(TakeoverDirectionId, takeoverDirection);
        takeoverMaterial.SetFloat(BurstId, burst);
    }
}
