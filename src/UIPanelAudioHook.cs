/*
 * Plays panel open and close sounds as the object is enabled and disabled, and can skip the open
 * sound on the first enable.
 */
using UnityEngine;

[DisallowMultipleComponent]
public sealed class UIPanelAudioHook : MonoBehaviour
{
    [SerializeField] private SFXAndUIAudioController audioController;
    [SerializeField] private bool playOpenOnEnable = true;
    [SerializeField] private bool playCloseOnDisable = true;
    [SerializeField] private bool suppressFirstEnable = true;

    private bool hasEnabledOnce;

    private void Reset()
    {
        audioController = Object.FindAnyObjectByType<SFXAndUIAudioController>();
    }

    private void OnEnable()
    {
        ResolveReferences();

        // The first enable is skipped silently but still marks the hook as enabled, so the
        // following disable still plays the close sound.
        if (suppressFirstEnable && !hasEnabledOnce)
        {
            hasEnabledOnce = true;
            return;
        }

        hasEnabledOnce = true;

        if (playOpenOnEnable && audioController)
            audioController.PlayPanelOpen();
    }

    private void OnDisable()
    {
        // Close sounds need a prior enable, and the flag never clears, so every later disable
        // qualifies.
        if (!playCloseOnDisable || !hasEnabledOnce || !audioController)
            return;

        audioController.PlayPanelClose();
    }

    private void OnValidate()
    {
        ResolveReferences();
    }

    private void ResolveReferences()
    {
        if (!audioController)
            audioController = Object.FindAnyObjectByType<SFXAndUIAudioController>();
    }
}
