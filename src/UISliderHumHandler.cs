/*
 * Turns slider interaction into the controller's slider hum. Pressing or selecting begins it;
 * releasing, deselecting or disabling ends it. Value changes while held bend its pitch by the step
 * since the last value. The isHeld flag makes begin and end run once each, since pointer and
 * selection events can both fire for one interaction.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[DisallowMultipleComponent]
[RequireComponent(typeof(Slider))]
public sealed class UISliderHumHandler : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, ISelectHandler, IDeselectHandler
{
    [SerializeField] private SFXAndUIAudioController audioController;
    [SerializeField] private Slider slider;
    /// <summary>
    /// Scales raw value deltas before the controller's own twelvefold scaling, so 0.5 here halves
    /// the pitch bend for the same movement until it saturates.
    /// </summary>
    [SerializeField] private float valueDeltaMultiplier = 1f;

    private float previousValue;
    private bool isHeld;

    private void Reset()
    {
        slider = GetComponent<Slider>();
        audioController = Object.FindAnyObjectByType<SFXAndUIAudioController>();
    }

    private void OnEnable()
    {
        ResolveReferences();

        if (slider)
        {
            previousValue = slider.value;
            slider.onValueChanged.RemoveListener(HandleValueChanged);
            slider.onValueChanged.AddListener(HandleValueChanged);
        }
    }

    private void OnDisable()
    {
        if (slider)
            slider.onValueChanged.RemoveListener(HandleValueChanged);

        EndHum();
    }

    private void OnValidate()
    {
        ResolveReferences();
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        BeginHum();
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        EndHum();
    }

    public void OnSelect(BaseEventData eventData)
    {
        BeginHum();
    }

    public void OnDeselect(BaseEventData eventData)
    {
        EndHum();
    }

    private void HandleValueChanged(float value)
    {
        float delta = value - previousValue;
        // The previous value is updated even when not held, so a later held change measures only
        // the step since the last change.
        previousValue = value;

        if (!isHeld || !audioController)
            return;

        audioController.UpdateSliderHumPitch(delta * valueDeltaMultiplier);
    }

    private void BeginHum()
    {
        if (isHeld)
            return;

        isHeld = true;

        // Reading the value again at press keeps changes made before the hold out of the first
        // delta.
        if (slider)
            previousValue = slider.value;

        if (audioController)
            audioController.BeginSliderHum();
    }

    private void EndHum()
    {
        if (!isHeld)
            return;

        isHeld = false;

        if (audioController)
            audioController.EndSliderHum();
    }

    private void ResolveReferences()
    {
        if (!slider)
            slider = GetComponent<Slider>();

        if (!audioController)
            audioController = Object.FindAnyObjectByType<SFXAndUIAudioController>();
    }
}
