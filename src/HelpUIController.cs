/*
 * Coordinates the first-run tutorial prompt, the help panel and the start of tutorials. The
 * onboarding prompt appears once the startup screen has reached home, as long as the tutorial has
 * never been prompted; it is checked both in Start and each time the EnteredHome event fires.
 * Accepting or skipping records the prompt in TutorialPrefs so the prompt is not shown again.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public sealed class HelpUIController : MonoBehaviour
{
    [Header("UI")]
    [SerializeField] private GameObject onboardingPanel;
    [SerializeField] private GameObject helpPanel;
    [SerializeField] private GameObject dualTutorialButton;
    [SerializeField] private GrimoireController grimoireController;

    [Header("Tutorial")]
    [SerializeField] private TutorialFlowController tutorialFlowController;

    private void OnEnable()
    {
        // Subscribing here and unsubscribing in OnDisable keeps the handler from firing on a
        // disabled or destroyed component.
        StartupScreenController.EnteredHome += ShowOnboardingAfterStartup;
    }

    private void Start()
    {
        // Covers the case where home was entered before this component subscribed, so the event
        // alone would never fire for it.
        ShowOnboardingAfterStartup();
    }

    private void OnDisable()
    {
        StartupScreenController.EnteredHome -= ShowOnboardingAfterStartup;
    }

    private void ShowOnboardingAfterStartup()
    {
        if (!StartupScreenController.HasEnteredHome
            || TutorialPrefs.HasBeenPrompted
            || !onboardingPanel)
        {
            return;
        }

        onboardingPanel.SetActive(true);
    }

    public void AcceptTutorial()
    {
        // The prompt is recorded before the panel closes, so a later EnteredHome event cannot show
        // it again.
        TutorialPrefs.MarkPrompted();
        HideOnboardingPanel();
        BeginSingleTutorial();
    }

    public void SkipTutorialPrompt()
    {
        TutorialPrefs.MarkPrompted();
        HideOnboardingPanel();
    }

    public void ShowHelpPanel()
    {
        if (helpPanel)
        {
            helpPanel.SetActive(true);
        }

        if (dualTutorialButton)
        {
            // The dual tutorial is offered only after the tutorial has been marked completed.
            dualTutorialButton.SetActive(TutorialPrefs.HasBeenCompleted);
        }
    }

    private void HideHelpPanel()
    {
        if (helpPanel)
        {
            helpPanel.SetActive(false);
        }
    }

    private void HideOnboardingPanel()
    {
        if (onboardingPanel)
        {
            onboardingPanel.SetActive(false);
        }
    }

    public void BeginSingleTutorial()
    {
        HideHelpPanel();

        if (tutorialFlowController)
        {
            tutorialFlowController.BeginSingleTutorial();
        }
    }

    public void BeginDualTutorial()
    {
        HideHelpPanel();

        if (tutorialFlowController)
        {
            tutorialFlowController.BeginDualTutorial();
        }
    }
}
