/*
 * Plays the shared toggle click sound when the object is clicked or submitted, and skips it while
 * the UICustomToggle on the object is not Interactable.
 */
using UnityEngine;
using UnityEngine.EventSystems;

[DisallowMultipleComponent]
public sealed class UIToggleAudioHook : MonoBehaviour, IPointerClickHandler, ISubmitHandler
{
    [SerializeField] private SFXAndUIAudioController audioController;
    [SerializeField] private UICustomToggle toggle;

    private void Reset()
    {
        toggle = GetComponent<UICustomToggle>();
        audioController = Object.FindAnyObjectByType<SFXAndUIAudioController>();
    }

    private void OnValidate()
    {
        ResolveReferences();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        PlayToggleAudio();
    }

    public void OnSubmit(BaseEventData eventData)
    {
        PlayToggleAudio();
    }

    private void PlayToggleAudio()
    {
        // References are resolved on each play, since this hook has no enable step to do it.
        ResolveReferences();

        // A missing toggle does not block the sound; only a found, non-interactable one does.
        if (toggle && !toggle.Interactable)
            return;

        if (!audioController)
            return;

        audioController.PlayToggleClick();
    }

    private void ResolveReferences()
    {
        if (!toggle)
            toggle = GetComponent<UICustomToggle>();

        if (!audioController)
            audioController = Object.FindAnyObjectByType<SFXAndUIAudioController>();
    }
}
