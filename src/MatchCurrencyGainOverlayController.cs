/*
 * Shows a short animated overlay that fades in, counts a currency gain into the running total,
 * plays a completion sound and fades out. Play and PlayRoutine each stop any run in progress and
 * start the sequence again. The single displayRoutine field records the current run, and a new
 * run, disabling the component or the sequence's own end replaces or clears it. All timing uses
 * unscaled time, so the animation still advances while the game's time scale is zero.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class MatchCurrencyGainOverlayController : MonoBehaviour
{
    [SerializeField] private string currencyId = "circuit_shard";
    [SerializeField] private CanvasGroup canvasGroup;
    [SerializeField] private TMP_Text currentAmountText;
    [SerializeField] private TMP_Text gainAmountText;
    [SerializeField] private Image currencyIconImage;
    [SerializeField] private CurrencyIconCatalog currencyIconCatalog;
    [SerializeField] private Vector2 visibleAnchoredPosition = new Vector2(0f, -100f);
    /// <summary>
    /// All durations are clamped to at least 0.001 seconds in the routines, so a value of zero
    /// finishes in one frame without dividing by zero.
    /// </summary>
    [SerializeField, Min(0f)] private float fadeDuration = 0.2f;
    [SerializeField, Min(0f)] private float holdDuration = 0.5f;
    [SerializeField, Min(0f)] private float countDuration = 0.85f;
    [SerializeField, Min(0f)] private float dismissDuration = 0.2f;
    /// <summary>
    /// Maps normalized time to the share of the gain already counted. The exact final values are
    /// set after the loop whatever the curve's end value is.
    /// </summary>
    [SerializeField] private AnimationCurve countCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

    [Header("Audio Hooks")]
    [SerializeField] private AudioSource audioSource;
    [SerializeField] private AudioClip gainCompleteClip;

    private Coroutine displayRoutine;
    private RectTransform rectTransform;

    private void Awake()
    {
        // Stays null when the object has no RectTransform, and positioning is then skipped.
        rectTransform = transform as RectTransform;
        ApplyVisiblePosition();
        HideImmediate();
    }

    private void OnDisable()
    {
        if (displayRoutine != null)
        {
            StopCoroutine(displayRoutine);
            displayRoutine = null;
        }

        // Sets alpha to zero so a run cut short by disabling does not stay half visible when
        // re-enabled.
        HideImmediate();
    }

    public void Play(int currentAmount, int gainAmount)
    {
        if (displayRoutine != null)
        {
            StopCoroutine(displayRoutine);
        }

        // The GameObject is activated first because Unity cannot start a coroutine on an inactive
        // object.
        PrepareForDisplay();
        displayRoutine = StartCoroutine(DisplayRoutine(currentAmount, gainAmount));
    }

    /// <summary>
    /// For callers that need to wait until the overlay finishes; the wait also ends when another
    /// play replaces it or the overlay is disabled.
    /// </summary>
    public IEnumerator PlayRoutine(int currentAmount, int gainAmount)
    {
        if (displayRoutine != null)
        {
            StopCoroutine(displayRoutine);
        }

        PrepareForDisplay();
        Coroutine routine = StartCoroutine(DisplayRoutine(currentAmount, gainAmount));
        // StartCoroutine runs DisplayRoutine up to its first yield before returning, so an early
        // exit has already cleared displayRoutine by this point. Repeating that exit condition
        // keeps the field null in that case, so the wait below ends at once instead of holding a
        // finished handle.
        displayRoutine = canvasGroup && gainAmount > 0 ? routine : null;
        // The wait ends when the sequence clears the field itself, another run replaces the
        // handle, or OnDisable clears it.
        while (routine != null && displayRoutine == routine)
        {
            yield return null;
        }
    }

    private IEnumerator DisplayRoutine(int currentAmount, int gainAmount)
    {
        if (!canvasGroup || gainAmount <= 0)
        {
            displayRoutine = null;
            yield break;
        }

        SetValues(currentAmount, gainAmount);
        yield return FadeRoutine(0f, 1f, fadeDuration);
        if (holdDuration > 0f)
        {
            // A realtime wait keeps the hold on the same unscaled clock as the fades and the
            // count.
            yield return new WaitForSecondsRealtime(holdDuration);
        }

        yield return CountRoutine(currentAmount, gainAmount);

        PlayOneShot(gainCompleteClip);

        yield return FadeRoutine(1f, 0f, dismissDuration);
        HideImmediate();
        displayRoutine = null;
    }

    private IEnumerator CountRoutine(int currentAmount, int gainAmount)
    {
        float elapsed = 0f;
        float duration = Mathf.Max(0.001f, countDuration);
        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            float normalized = Mathf.Clamp01(elapsed / duration);
            float curved = countCurve.Evaluate(normalized);
            // For example, with current 100 and gain 40, halfway through on the default
            // ease-in-out curve (value 0.5), visibleGain is 20, so the overlay shows 120 and +20.
            int visibleGain = Mathf.RoundToInt(gainAmount * curved);
            SetValues(currentAmount + visibleGain, gainAmount - visibleGain);
            yield return null;
        }

        // Snaps to the exact total, because rounding and the curve may stop short of the full
        // gain.
        SetValues(currentAmount + gainAmount, 0);
    }

    private IEnumerator FadeRoutine(float from, float to, float duration)
    {
        float elapsed = 0f;
        float safeDuration = Mathf.Max(0.001f, duration);
        while (elapsed < safeDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            float normalized = Mathf.Clamp01(elapsed / safeDuration);
            canvasGroup.alpha = Mathf.Lerp(from, to, normalized);
            yield return null;
        }

        canvasGroup.alpha = to;
    }

    private void SetValues(int currentAmount, int gainAmount)
    {
        if (currentAmountText)
        {
            currentAmountText.text = currentAmount.ToString("N0");
        }

        if (gainAmountText)
        {
            // At zero the gain text is blank rather than "+0".
            gainAmountText.text = gainAmount > 0 ? $"+{gainAmount:N0}" : string.Empty;
        }

        if (currencyIconImage)
        {
            ApplyCurrencyIcon();
        }
    }

    private void ApplyCurrencyIcon()
    {
        // The image is enabled first, so a successful apply or a missing catalog leaves the icon
        // shown; a catalog miss disables it again below.
        currencyIconImage.enabled = true;
        if (!currencyIconCatalog)
        {
            currencyIconImage.color = Color.white;
            return;
        }

        if (currencyIconCatalog.TryApply(currencyIconImage, currencyId))
        {
            return;
        }

        currencyIconImage.enabled = false;
    }

    private void HideImmediate()
    {
        if (canvasGroup)
        {
            // Only alpha is cleared; the GameObject stays active.
            canvasGroup.alpha = 0f;
        }
    }

    private void PrepareForDisplay()
    {
        gameObject.SetActive(true);
        ApplyVisiblePosition();
    }

    private void ApplyVisiblePosition()
    {
        if (!rectTransform)
        {
            rectTransform = transform as RectTransform;
        }

        if (rectTransform)
        {
            rectTransform.anchoredPosition = visibleAnchoredPosition;
        }
    }

    private void PlayOneShot(AudioClip clip)
    {
        if (!audioSource || !clip)
        {
            return;
        }

        audioSource.PlayOneShot(clip);
    }
}
