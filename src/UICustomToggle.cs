/*
 * A clickable on/off switch that slides a handle between two anchored positions and drives a fill
 * graphic, either through Image.fillAmount plus alpha or through horizontal scale plus alpha.
 * Pointer clicks and submit events flip the state through SetIsOn. SetIsOn either snaps the
 * visuals with ApplyImmediate or starts a coroutine that eases from the current visual values to
 * the targets along transitionCurve. ApplyImmediate and StartTransition both stop any running
 * transition first, so two writers never fight over the visuals. Listeners hear about user toggles
 * only, while SetIsOnWithoutNotify changes the state silently.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class UICustomToggle : MonoBehaviour, IPointerClickHandler, ISubmitHandler
{
    [System.Serializable]
    private sealed class ToggleStateChangedEvent : UnityEvent<bool>
    {
    }

    /// <summary>
    /// ApplyFill treats any value other than these two as alpha-only.
    /// </summary>
    private enum FillVisualMode : byte
    {
        FillAmount = 0,
        RectScale = 1,
    }

    [Header("State")]
    [SerializeField] private bool isOn;
    [SerializeField] private bool animateOnEnable;

    [Header("Handle")]
    [SerializeField] private RectTransform handleRect;
    /// <summary>
    /// Handle anchoredPosition at state 0 and at state 1; ApplyHandle interpolates between the two.
    /// </summary>
    [SerializeField] private Vector2 offHandlePosition;
    [SerializeField] private Vector2 onHandlePosition;

    [Header("Fill")]
    [SerializeField] private Image selectedFillImage;
    [SerializeField] private RectTransform selectedFillRect;
    /// <summary>
    /// Picks whether ApplyFill drives selectedFillImage's fillAmount or selectedFillRect's x scale.
    /// </summary>
    [SerializeField] private FillVisualMode fillVisualMode = FillVisualMode.FillAmount;

    [Header("Timing")]
    [SerializeField, Min(0f)] private float transitionDuration = 0.12f;
    [SerializeField] private AnimationCurve transitionCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
    /// <summary>
    /// With unscaled time the animation still plays while Time.timeScale is 0.
    /// </summary>
    [SerializeField] private bool useUnscaledTime = true;

    [Header("Interaction")]
    [SerializeField] private bool interactable = true;

    [Header("Events")]
    [SerializeField] private ToggleStateChangedEvent onValueChanged = new ToggleStateChangedEvent();

    /// <summary>
    /// Stays false until the first OnEnable, so the first enable always snaps instead of animating.
    /// </summary>
    private bool hasStarted;
    /// <summary>
    /// Progress in seconds, reset to 0 by StartTransition.
    /// </summary>
    private float transitionTimer;
    /// <summary>
    /// Start and end snapshots captured by StartTransition for the coroutine to interpolate
    /// between.
    /// </summary>
    private float startFillValue;
    private float targetFillValue;
    private Vector2 startHandlePosition;
    private Vector2 targetHandlePosition;
    /// <summary>
    /// Non-null only while a transition runs; cleared when it is stopped or when it finishes.
    /// </summary>
    private Coroutine transitionCoroutine;

    public bool Interactable => interactable;

    /// <summary>
    /// Editor Reset wires children named "Handle" and "Fill"; the handle is kept even when no Fill
    /// child exists.
    /// </summary>
    private void Reset()
    {
        handleRect = transform.Find("Handle") as RectTransform;
        Transform fillTransform = transform.Find("Fill");

        if (fillTransform == null)
        {
            return;
        }

        selectedFillRect = fillTransform as RectTransform;
        selectedFillImage = fillTransform.GetComponent<Image>();
    }

    private void Awake()
    {
        // Puts the visuals in line with the serialized isOn before the first frame.
        ApplyImmediate();
    }

    private void OnEnable()
    {
        if (!hasStarted)
        {
            hasStarted = true;
            ApplyImmediate();
            return;
        }

        if (animateOnEnable)
        {
            // Animates from wherever the last disable left the visuals to the current state.
            StartTransition();
            return;
        }

        ApplyImmediate();
    }

    private void OnDisable()
    {
        // Halts the animation where it stands, so a later animateOnEnable transition starts from
        // these partial visuals.
        StopTransition();
    }

    private void OnValidate()
    {
        // Restores the default curve so Evaluate never runs on a null curve.
        if (transitionCurve == null)
        {
            transitionCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
        }

        transitionDuration = Mathf.Max(0f, transitionDuration);

        // In edit mode, inspector changes to isOn preview at once; in play mode, state changes go
        // through SetIsOn.
        if (!Application.isPlaying)
        {
            ApplyImmediate();
        }
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (!interactable)
        {
            return;
        }

        Toggle();
    }

    public void OnSubmit(BaseEventData eventData)
    {
        if (!interactable)
        {
            return;
        }

        Toggle();
    }

    private void Toggle()
    {
        // Animated and notifying, unlike SetIsOnWithoutNotify.
        SetIsOn(!isOn, true, true);
    }

    public void SetIsOnWithoutNotify(bool value)
    {
        SetIsOn(value, true, false);
    }

    public void AddValueChangedListener(UnityAction<bool> listener)
    {
        onValueChanged.AddListener(listener);
    }

    public void RemoveValueChangedListener(UnityAction<bool> listener)
    {
        onValueChanged.RemoveListener(listener);
    }

    private void SetIsOn(bool value, bool animated, bool notify)
    {
        // Setting the same value does nothing: no restart of the animation and no event.
        if (isOn == value)
        {
            return;
        }

        isOn = value;

        // A coroutine needs an active object and play mode, so an inactive object, a zero duration
        // or edit mode all fall back to snapping.
        if (gameObject.activeInHierarchy && animated && transitionDuration > 0f && Application.isPlaying)
        {
            StartTransition();
        }
        else
        {
            ApplyImmediate();
        }

        if (notify)
        {
            // Fires after the visuals are applied or started, so listeners already see the new
            // isOn.
            onValueChanged.Invoke(isOn);
        }
    }

    private void ApplyImmediate()
    {
        StopTransition();

        // Value 1 puts the handle at onHandlePosition and full fill; 0 puts it at
        // offHandlePosition and empty fill.
        float targetValue = isOn ? 1f : 0f;
        ApplyHandle(targetValue);
        ApplyFill(targetValue);
    }

    private void StartTransition()
    {
        StopTransition();

        transitionTimer = 0f;
        // Starting from the live visuals means a toggle reversed mid-animation continues smoothly
        // from where the handle is.
        startHandlePosition = GetCurrentHandlePosition();
        targetHandlePosition = isOn ? onHandlePosition : offHandlePosition;
        startFillValue = GetCurrentFillValue();
        targetFillValue = isOn ? 1f : 0f;
        transitionCoroutine = StartCoroutine(TransitionRoutine());
    }

    private IEnumerator TransitionRoutine()
    {
        // With a duration of 0.12 and frames of 0.05, the timer goes 0.05, 0.10, 0.15, giving
        // normalized times of about 0.42, 0.83 and 1 (clamped), and the loop exits after the third
        // frame.
        while (transitionTimer < transitionDuration)
        {
            float deltaTime = useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
            transitionTimer += deltaTime;

            float normalizedTime = transitionDuration > 0f
                ? Mathf.Clamp01(transitionTimer / transitionDuration)
                : 1f;

            float curveValue = transitionCurve.Evaluate(normalizedTime);
            // LerpUnclamped lets a curve that overshoots 0..1 push the handle past its endpoints;
            // the fill is clamped later in ApplyFill.
            Vector2 position = Vector2.LerpUnclamped(startHandlePosition, targetHandlePosition, curveValue);
            float fillValue = Mathf.LerpUnclamped(startFillValue, targetFillValue, curveValue);

            ApplyHandlePosition(position);
            ApplyFill(fillValue);

            yield return null;
        }

        // Writes the exact targets whatever the curve returns at time 1.
        ApplyHandlePosition(targetHandlePosition);
        ApplyFill(targetFillValue);
        transitionCoroutine = null;
    }

    private void StopTransition()
    {
        if (transitionCoroutine == null)
        {
            return;
        }

        StopCoroutine(transitionCoroutine);
        transitionCoroutine = null;
    }

    private void ApplyHandle(float value)
    {
        Vector2 position = Vector2.LerpUnclamped(offHandlePosition, onHandlePosition, value);
        ApplyHandlePosition(position);
    }

    private void ApplyHandlePosition(Vector2 position)
    {
        if (!handleRect)
        {
            return;
        }

        handleRect.anchoredPosition = position;
    }

    private void ApplyFill(float value)
    {
        // Clamping keeps fillAmount, scale and alpha in 0..1 even when the curve overshoots.
        value = Mathf.Clamp01(value);

        switch (fillVisualMode)
        {
            case FillVisualMode.FillAmount:
                ApplyFillAmount(value);
                break;
            case FillVisualMode.RectScale:
                ApplyFillScale(value);
                break;
            default:
                ApplyFillAlpha(value);
                break;
        }
    }

    private void ApplyFillAmount(float value)
    {
        if (!selectedFillImage)
        {
            return;
        }

        selectedFillImage.fillAmount = value;
        Color color = selectedFillImage.color;
        // Alpha follows the fill value, so the off state is fully transparent.
        color.a = value;
        selectedFillImage.color = color;
    }

    private void ApplyFillScale(float value)
    {
        if (!selectedFillRect)
        {
            return;
        }

        Vector3 scale = selectedFillRect.localScale;
        // Only x changes, so the fill grows horizontally around the rect's pivot.
        scale.x = value;
        selectedFillRect.localScale = scale;

        if (!selectedFillImage)
        {
            return;
        }

        Color color = selectedFillImage.color;
        color.a = value;
        selectedFillImage.color = color;
    }

    private void ApplyFillAlpha(float value)
    {
        if (!selectedFillImage)
        {
            return;
        }

        Color color = selectedFillImage.color;
        color.a = value;
        selectedFillImage.color = color;
    }

    private Vector2 GetCurrentHandlePosition()
    {
        if (handleRect == null)
        {
            // With no handle, this returns the target, so the handle part of the transition has no
            // effect.
            return isOn ? onHandlePosition : offHandlePosition;
        }

        return handleRect.anchoredPosition;
    }

    private float GetCurrentFillValue()
    {
        switch (fillVisualMode)
        {
            case FillVisualMode.FillAmount:
                if (selectedFillImage != null)
                {
                    return selectedFillImage.fillAmount;
                }

                break;
            case FillVisualMode.RectScale:
                if (selectedFillRect != null)
                {
                    return Mathf.Clamp01(selectedFillRect.localScale.x);
                }

                break;
        }

        // Alpha mode, or a mode whose target is missing, reads the image alpha as the fill value.
        if (selectedFillImage != null)
        {
            return selectedFillImage.color.a;
        }

        // With no fill graphic at all, start equals target.
        return isOn ? 1f : 0f;
    }
}
