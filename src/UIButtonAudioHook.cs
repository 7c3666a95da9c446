/*
 * Plays the shared button click sound whenever the Button on the same object is clicked, with its
 * listener registered only while the hook is enabled.
 */
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
[RequireComponent(typeof(Button))]
public sealed class UIButtonAudioHook : MonoBehaviour
{
    [SerializeField] private SFXAndUIAudioController audioController;
    [SerializeField] private Button button;

    private void Reset()
    {
        button = GetComponent<Button>();
        audioController = Object.FindAnyObjectByType<SFXAndUIAudioController>();
    }

    private void OnEnable()
    {
        ResolveReferences();

        if (button)
        {
            // Removing first keeps a single registration if OnEnable runs again without an
            // OnDisable in between.
            button.onClick.RemoveListener(PlayClick);
            button.onClick.AddListener(PlayClick);
        }
    }

    private void OnDisable()
    {
        if (button)
            button.onClick.RemoveListener(PlayClick);
    }

    private void OnValidate()
    {
        ResolveReferences();
    }

    private void PlayClick()
    {
        if (!audioController)
            return;

        audioController.PlayButtonClick();
    }

    private void ResolveReferences()
    {
        if (!button)
            button = GetComponent<Button>();

        // FindAnyObjectByType picks any one instance, with no guaranteed choice when several
        // exist.
        if (!audioController)
            audioController = Object.FindAnyObjectByType<SFXAndUIAudioController>();
    }
}
