/*
 * Drives the tutorial popup. ShowStage fills the title and body for a TutorialStage and remembers
 * that stage's dismiss callback. OnDismiss hides the popup and runs that callback, so
 * TutorialFlowController can move to its next step. OnSkipAll and OnFinalDismiss hide the popup
 * and call the flow controller directly, to skip the explanations or complete the tutorial. Which
 * of the dismiss, skip-all and final-dismiss buttons are visible depends on whether the stage is
 * DualIntro or the final message is shown.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public sealed class TutorialUIController : MonoBehaviour
{
    [SerializeField] private TutorialFlowController tutorialFlowController;

    [Header("Popup")]
    [SerializeField] private GameObject popupRoot;
    [SerializeField] private TMP_Text popupTitleText;
    [SerializeField] private TMP_Text popupBodyText;
    [SerializeField] private Button dismissButton;
    [SerializeField] private Button skipAllButton;
    [SerializeField] private Button finalDismissButton;

    /// <summary>
    /// ShowStage sets this, OnDismiss runs it, and only Hide clears it; it is null for a stage with
    /// no follow-up.
    /// </summary>
    private Action currentDismissAction;

    public void ShowStage(TutorialStage stage)
    {
        if (popupRoot)
        {
            popupRoot.SetActive(true);
        }

        (string title, string body, Action onDismiss) = GetStageContent(stage);

        if (popupTitleText)
        {
            popupTitleText.text = title;
        }

        if (popupBodyText)
        {
            popupBodyText.text = body;
        }

        // Replaces any callback from an earlier stage, so only the most recently shown stage's
        // action can run.
        currentDismissAction = onDismiss;

        if (dismissButton)
        {
            // On DualIntro only the final-dismiss button is shown; on every other stage it is
            // hidden and the dismiss and skip-all buttons are shown.
            dismissButton.gameObject.SetActive(stage != TutorialStage.DualIntro);
        }

        if (skipAllButton)
        {
            skipAllButton.gameObject.SetActive(stage != TutorialStage.DualIntro);
        }

        if (finalDismissButton)
        {
            finalDismissButton.gameObject.SetActive(stage == TutorialStage.DualIntro);
        }
    }

    /// <summary>
    /// Leaves currentDismissAction as the last ShowStage set it and shows only the final-dismiss
    /// button.
    /// </summary>
    public void ShowFinalMessage()
    {
        if (popupRoot)
        {
            popupRoot.SetActive(true);
        }

        if (popupTitleText)
        {
            popupTitleText.text = "Good luck and have fun!";
        }

        if (popupBodyText)
        {
            popupBodyText.text = "The game will play out normally from here.";
        }

        if (dismissButton)
        {
            dismissButton.gameObject.SetActive(false);
        }

        if (skipAllButton)
        {
            skipAllButton.gameObject.SetActive(false);
        }

        if (finalDismissButton)
        {
            finalDismissButton.gameObject.SetActive(true);
        }
    }

    public void Hide()
    {
        if (popupRoot)
        {
            popupRoot.SetActive(false);
        }

        // With the callback cleared, a later OnDismiss only hides the popup.
        currentDismissAction = null;
    }

    public void OnDismiss()
    {
        if (popupRoot)
        {
            popupRoot.SetActive(false);
        }

        // The callback is not cleared here, so another OnDismiss before the next ShowStage or Hide
        // runs it again.
        currentDismissAction?.Invoke();
    }

    public void OnSkipAll()
    {
        if (popupRoot)
        {
            popupRoot.SetActive(false);
        }

        // Without a flow controller, skipping only hides the popup.
        if (tutorialFlowController)
        {
            tutorialFlowController.SkipAllExplanations();
        }
    }

    public void OnFinalDismiss()
    {
        if (popupRoot)
        {
            popupRoot.SetActive(false);
        }

        if (tutorialFlowController)
        {
            // Without a flow controller, this only hides the popup.
            tutorialFlowController.CompleteTutorial();
        }
    }

    private (string, string, Action) GetStageContent(TutorialStage stage)
    {
        // Fetches platform-specific wording on each call; it is inserted into the IntroMovement
        // and IntroLaunch bodies.
        string movementInstruction = Terminology.GetPlatformMoveHelp();
        string launchInstruction = Terminology.GetPlatformLaunchHelp();

        switch (stage)
        {
            case TutorialStage.IntroMovement:
                return (
                    "Welcome to IxleTor",
                    $"Your Warden can be moved left or right by {movementInstruction}.",
                    () => {
                        // Each callback checks tutorialFlowController when it runs, not when it is
                        // created.
                        if (tutorialFlowController) tutorialFlowController.NotifyMovementIntroDismissed();
                    }
                );

            case TutorialStage.IntroBreaker:
                return (
                    "The Breaker",
                    "That ball is a Breaker. When it hits your Warden, it becomes Armed and gains the ability to damage non-allied Nodes.\nThe Breaker is heading your way now.",
                    () => {
                        if (tutorialFlowController) tutorialFlowController.StandbyForBallReachedPaddle();
                    }
                );

            case TutorialStage.IntroDamage:
                return (
                    "Damage and Conversion",
                    "A Breaker transfers its energy to non-ally Nodes. Once a Node drops to 0 health, it converts to your faction.\nWatch what happens when it hits the neutral node.",
                    () => {
                        if (tutorialFlowController) tutorialFlowController.StandbyForBrickHit();
                    }
                );

            case TutorialStage.IntroEnergy:
                return (
                    "Energy and Overflow",
                    "Breakers gain energy with every contact. When energy output exceeds a Node's limit, overflow transfers to adjacent Nodes.\nDamaged ally Nodes can also be healed by your Breaker.",
                    () => {
                        if (tutorialFlowController) tutorialFlowController.StandbyForFallout();
                    }
                );

            case TutorialStage.IntroLaunch:
                return (
                    "Warden Launch",
                    $"When a Breaker falls out of play, the opposing side gets to launch it. Try {launchInstruction}.",
                    () => {
                        if (tutorialFlowController) tutorialFlowController.NotifyLaunchExplained();
                    }
                );

            case TutorialStage.IntroCrown:
                return (
                    "Crown",
                    "The final row on each side is made of Crowns. Convert one on the enemy side to win the match.\nIf any of your Crowns are converted, you lose.",
                    () => {
                        if (tutorialFlowController) tutorialFlowController.NotifyCrownExplained();
                    }
                );

            // The callback is OnFinalDismiss itself, so OnDismiss on this stage also completes the
            // tutorial.
            case TutorialStage.DualIntro:
                return (
                    "Dual Ball Tutorial",
                    "In Dual mode, each faction has a breaker which is deflected by non-allied nodes.",
                    OnFinalDismiss
                );

            default:
                // An unhandled stage gets empty text and no callback, so dismissing it just hides
                // the popup.
                return ("", "", null);
        }
    }
}
