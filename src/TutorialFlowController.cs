/*
 * Runs a staged tutorial as a state machine keyed on currentStage. Stages advance through three
 * routes: tutorial UI callbacks (the public Notify and StandbyFor methods), events raised by the
 * primary ball and the serve coordinator, and per-frame polling in Update for the two timed steps.
 * While a popup is up, the ball is paused by snapshotting and stopping its velocity, and the
 * matching UI callback resumes it with ApplyLastValidSnapshot. BeginSingleTutorial or
 * BeginDualTutorial must run first, because every other entry point returns early unless
 * currentStage matches the stage it serves.
 */
using UnityEngine;

/// <summary>
/// Drives the tutorial in this order:
///   IntroMovement -> IntroBreaker -> IntroDamage -> IntroEnergy -> IntroLaunch -> IntroCrown -> IntroDone
/// 1) The single tutorial starts a PvAI match on the tutorial board and keeps the ball still
///    while the movement intro popup is shown.
/// 2) After the movement intro is dismissed and the first movement input is detected,
///    the ball is launched toward the player paddle, which is frozen.
/// 3) After a short delay the breaker intro is shown.
/// 4) When the ball reaches the player paddle it is stopped until the breaker intro is dismissed,
///    then the damage intro is shown.
/// 5) The first brick hit unfreezes the player paddle and shows the energy intro.
/// 6) While waiting for the ball to fall out, the AI paddle avoids it.
///    The fall-out shows the launch intro.
/// 7) After the launch intro is dismissed and the next serve of the primary ball is detected,
///    the crown intro is shown after a short delay.
/// 8) Dismissing the crown intro shows the final message.
/// While a tutorial popup is shown, the ball stays still until the popup is completed.
/// </summary>
public sealed class TutorialFlowController : MonoBehaviour
{
    /// <summary>
    /// Seconds counted by timer after the first movement input before the breaker stage is shown;
    /// at 60 frames per second, 1.5 is about 90 frames.
    /// </summary>
    [Header("Tutorial Settings")]
    [SerializeField] private float breakerIntroDelay = 1.5f;
    [SerializeField] private float crownIntroDelay = 1.5f;
    /// <summary>
    /// After the movement intro is dismissed, input is ignored until Time.time passes the dismissal
    /// time plus this value; a dismissal at 10.0 accepts input from 10.2 onward.
    /// </summary>
    [SerializeField] private float introInputGraceSeconds = 0.2f;
    /// <summary>
    /// Both thresholds are compared against absolute values with a strict greater-than, so an input
    /// of exactly 0.05 does not count as movement.
    /// </summary>
    [SerializeField] private float movementInputThreshold = 0.05f;
    [SerializeField] private float movementVelocityThreshold = 0.05f;

    [Header("References")]
    [SerializeField] private IxleTorManager ixleTorManager;
    [SerializeField] private MatchFlowCoordinator matchFlowCoordinator;
    [SerializeField] private BallLifecycleCoordinator ballLifecycleCoordinator;
    [SerializeField] private TutorialUIController tutorialUIController;

    [Header("Tutorial AI Avoidance")]
    [SerializeField] private float tutorialAvoidLeftX = -1.75f;
    [SerializeField] private float tutorialAvoidRightX = 1.75f;
    [SerializeField] private float tutorialLeftWallX = -2.5f;
    [SerializeField] private float tutorialRightWallX = 2.5f;

    /// <summary>
    /// None and Complete mean no tutorial is running; every handler compares against this before
    /// acting.
    /// </summary>
    private TutorialStage currentStage = TutorialStage.None;
    private bool hasDismissedMovementIntro;
    private bool hasDetectedMovementInput;
    private bool hasDismissedBreakerIntro;
    /// <summary>
    /// Together with pendingIntroDamageAfterBreaker, this resolves which happens first: the ball
    /// reaching the paddle or the breaker popup being dismissed.
    /// </summary>
    private bool waitingForPaddleHit;
    private bool pendingIntroDamageAfterBreaker;
    private bool hasDismissedLaunchIntro;
    private bool waitingForPostFalloutLaunch;
    private bool hasDetectedPostFalloutLaunch;
    /// <summary>
    /// Shared by the movement-to-breaker delay and the serve-to-crown delay; it is zeroed at each
    /// transition so the two never add together.
    /// </summary>
    private float timer;
    private float movementInputAllowedAt;

    /// <summary>
    /// Sets hasDetectedMovementInput only when both the ball and the paddle exist. The ball is
    /// aimed from its own position toward the paddle's centre, and the paddle is frozen so the ball
    /// is sure to reach it.
    /// </summary>
    private void NotifyMovementInputDetected()
    {
        if (currentStage != TutorialStage.IntroMovement || hasDetectedMovementInput)
        {
            return;
        }

        Ball primaryBall = GetPrimaryBall();
        PlayerPaddle bottomPlayerPaddle = GetBottomPlayerPaddle();

        if (primaryBall == null || bottomPlayerPaddle == null)
        {
            return;
        }

        hasDetectedMovementInput = true;
        timer = 0f;
        // Removing before adding keeps the handler attached at most once, even if this runs after
        // a reset.
        primaryBall.PaddleHit -= NotifyBallReachedPaddle;
        primaryBall.PaddleHit += NotifyBallReachedPaddle;
        waitingForPaddleHit = true;
        pendingIntroDamageAfterBreaker = false;
        bottomPlayerPaddle.Freeze();
        // The Vector3 difference converts to Vector2 and drops z; with the paddle at (0,-4) and
        // the ball at (0,0), the direction is (0,-1).
        Vector2 directionToPaddle = (bottomPlayerPaddle.transform.position - primaryBall.transform.position).normalized;
        primaryBall.LaunchInDirection(directionToPaddle);
    }

    /// <summary>
    /// Stops the ball at the paddle and remembers that the damage stage is due. If the ball arrives
    /// before the breaker stage starts or before its popup is dismissed, the pending flag lets
    /// StandbyForBallReachedPaddle advance later instead.
    /// </summary>
    private void NotifyBallReachedPaddle()
    {
        if (!waitingForPaddleHit)
        {
            return;
        }

        Ball primaryBall = GetPrimaryBall();
        if (primaryBall != null)
        {
            primaryBall.PaddleHit -= NotifyBallReachedPaddle;
            // The velocity is captured before stopping so a later ApplyLastValidSnapshot can
            // restore it.
            primaryBall.SnapshotVelocity();
            primaryBall.StopMovement();
        }

        waitingForPaddleHit = false;
        pendingIntroDamageAfterBreaker = true;

        if (currentStage != TutorialStage.IntroBreaker || !hasDismissedBreakerIntro)
        {
            return;
        }

        pendingIntroDamageAfterBreaker = false;
        AdvanceStage(TutorialStage.IntroDamage);
    }

    /// <summary>
    /// Fires on the first brick hit during the damage intro.
    /// Unfreezes the player paddle and moves on to the energy intro.
    /// </summary>
    private void NotifyBrickDamaged()
    {
        if (currentStage != TutorialStage.IntroDamage)
        {
            return;
        }

        Ball primaryBall = GetPrimaryBall();
        if (primaryBall != null)
        {
            // Detaching makes the brick hit a one-shot trigger for this stage.
            primaryBall.BrickHit -= NotifyBrickDamaged;
        }

        PlayerPaddle bottomPlayerPaddle = GetBottomPlayerPaddle();
        if (bottomPlayerPaddle != null)
        {
            bottomPlayerPaddle.Unfreeze();
        }

        AdvanceStage(TutorialStage.IntroEnergy);
    }

    /// <summary>
    /// Subscribed in StandbyForFallout. It also ends the AI avoidance that StandbyForFallout
    /// started, before the launch popup appears.
    /// </summary>
    private void NotifyFallOut()
    {
        if (currentStage != TutorialStage.IntroEnergy)
        {
            return;
        }

        Ball primaryBall = GetPrimaryBall();
        if (primaryBall != null)
        {
            primaryBall.FallOut -= NotifyFallOut;
        }

        if (ixleTorManager != null)
        {
            var aiPaddle = ixleTorManager.AiPaddle;
            if (aiPaddle != null)
            {
                aiPaddle.EndTutorialFalloutAvoidance();
            }
        }

        AdvanceStage(TutorialStage.IntroLaunch);
    }

    /// <summary>
    /// Only a serve of the primary ball counts, and only after the launch popup is dismissed.
    /// Zeroing timer here makes UpdateLaunchIntroFlow count crownIntroDelay from the moment of the
    /// serve.
    /// </summary>
    private void NotifyBallServed(Ball servedBall, Paddle servingPaddle)
    {
        if (currentStage != TutorialStage.IntroLaunch)
        {
            return;
        }

        if (!hasDismissedLaunchIntro)
        {
            return;
        }

        if (!waitingForPostFalloutLaunch)
        {
            return;
        }

        if (servedBall != GetPrimaryBall())
        {
            return;
        }

        hasDetectedPostFalloutLaunch = true;
        waitingForPostFalloutLaunch = false;
        timer = 0f;
    }

    /// <summary>
    /// The ball is frozen before the popup is shown, so the popup never appears over a moving ball;
    /// the stage's resume callback undoes the freeze.
    /// </summary>
    private void AdvanceStage(TutorialStage nextStage)
    {
        currentStage = nextStage;

        if (ShouldFreezeBallForStage(nextStage))
        {
            FreezePrimaryBallForPopup();
        }

        if (tutorialUIController != null)
        {
            tutorialUIController.ShowStage(nextStage);
        }
    }

    /// <summary>
    /// IntroMovement is excluded because BeginSingleTutorial already stopped the ball. DualIntro
    /// and IntroDone leave the ball moving.
    /// </summary>
    private static bool ShouldFreezeBallForStage(TutorialStage stage)
    {
        return stage == TutorialStage.IntroBreaker ||
               stage == TutorialStage.IntroDamage ||
               stage == TutorialStage.IntroEnergy ||
               stage == TutorialStage.IntroLaunch ||
               stage == TutorialStage.IntroCrown;
    }

    private void FreezePrimaryBallForPopup()
    {
        // With no manager or ball this does nothing, and the popup is shown anyway.
        Ball primaryBall = GetPrimaryBall();
        if (primaryBall == null)
        {
            return;
        }

        primaryBall.SnapshotVelocity();
        primaryBall.StopMovement();
    }

    private bool IsTutorialActive()
    {
        return currentStage != TutorialStage.None && currentStage != TutorialStage.Complete;
    }

    /// <summary>
    /// Checks the input axis first, then the paddle body's horizontal velocity, so either steering
    /// or a moving paddle counts. A MoveInput of -0.3 passes, because |-0.3| &gt; 0.05.
    /// </summary>
    private bool HasMovementInput()
    {
        if (ixleTorManager == null)
        {
            return false;
        }

        PlayerInputContext bottomInput = ixleTorManager.LocalInputRouter != null
            ? ixleTorManager.LocalInputRouter.BottomPlayerInput
            : null;

        if (bottomInput != null && Mathf.Abs(bottomInput.MoveInput) > movementInputThreshold)
        {
            return true;
        }

        Rigidbody2D paddleBody = ixleTorManager.BottomPlayerPaddle != null
            ? ixleTorManager.BottomPlayerPaddle.Body
            : null;

        return paddleBody != null && Mathf.Abs(paddleBody.linearVelocity.x) > movementVelocityThreshold;
    }

    /// <summary>
    /// Detaches handlers from the current primary ball and serve coordinator, undoes the paddle
    /// freeze and AI avoidance, and drops any velocity snapshot before zeroing every flag. The
    /// stage ends at None.
    /// </summary>
    private void ResetTutorialState()
    {
        UnsubscribeTutorialEvents();

        if (ixleTorManager != null)
        {
            var aiPaddle = ixleTorManager.AiPaddle;
            if (aiPaddle != null)
            {
                aiPaddle.EndTutorialFalloutAvoidance();
            }

            PlayerPaddle bottomPaddle = ixleTorManager.BottomPlayerPaddle;
            if (bottomPaddle != null)
            {
                bottomPaddle.Unfreeze();
            }
        }

        Ball primaryBall = GetPrimaryBall();
        if (primaryBall != null)
        {
            primaryBall.ClearVelocitySnapshot();
        }

        hasDismissedMovementIntro = false;
        hasDetectedMovementInput = false;
        hasDismissedBreakerIntro = false;
        waitingForPaddleHit = false;
        pendingIntroDamageAfterBreaker = false;
        hasDismissedLaunchIntro = false;
        waitingForPostFalloutLaunch = false;
        hasDetectedPostFalloutLaunch = false;
        movementInputAllowedAt = 0f;
        timer = 0f;
        currentStage = TutorialStage.None;
    }

    /// <summary>
    /// Removing a delegate that was never added is a no-op in C#, so this can run at any stage.
    /// </summary>
    private void UnsubscribeTutorialEvents()
    {
        Ball primaryBall = GetPrimaryBall();
        if (primaryBall != null)
        {
            primaryBall.PaddleHit -= NotifyBallReachedPaddle;
            primaryBall.BrickHit -= NotifyBrickDamaged;
            primaryBall.FallOut -= NotifyFallOut;
        }

        ServeCoordinator serveCoordinator = ixleTorManager != null ? ixleTorManager.ServeCoordinator : null;
        if (serveCoordinator != null)
        {
            serveCoordinator.BallServed -= NotifyBallServed;
        }
    }

    private void SubscribeServeEvents()
    {
        ServeCoordinator serveCoordinator = ixleTorManager != null ? ixleTorManager.ServeCoordinator : null;
        if (serveCoordinator == null)
        {
            return;
        }

        serveCoordinator.BallServed -= NotifyBallServed;
        serveCoordinator.BallServed += NotifyBallServed;
    }

    // ----- LAUNCH BALLS -----

    private void RequestDualTutorialAILaunch()
    {
        if (ixleTorManager == null || ballLifecycleCoordinator == null)
        {
            return;
        }

        Ball secondaryBall = ixleTorManager.SecondaryBall;
        if (secondaryBall != null)
        {
            ballLifecycleCoordinator.RequestAIServeLaunch(secondaryBall);
        }
    }

    /// <summary>
    /// Launch the primary ball with an upward vertical direction.
    /// Called when the tutorial is completed during the movement intro.
    /// </summary>
    private void LaunchPrimaryBallDirectly()
    {
        Ball primaryBall = GetPrimaryBall();
        if (primaryBall != null)
        {
            primaryBall.LaunchWithVerticalDirection(1);
        }
    }

    /// <summary>
    /// Returns null when the manager is unassigned; every caller null-checks the result.
    /// </summary>
    private Ball GetPrimaryBall()
    {
        if (ixleTorManager == null)
        {
            return null;
        }
        return ixleTorManager.PrimaryBall;
    }

    private PlayerPaddle GetBottomPlayerPaddle()
    {
        if (ixleTorManager == null)
        {
            return null;
        }
        return ixleTorManager.BottomPlayerPaddle;
    }

    // ----- PUBLIC API -----

    public bool ShouldBlockServeInput
    {
        // Within this class, only NotifyLaunchExplained sets hasDismissedLaunchIntro, and only in
        // IntroLaunch, so during DualIntro this stays true until the stage changes.
        get
        {
            return (currentStage == TutorialStage.IntroLaunch ||
                    currentStage == TutorialStage.DualIntro) &&
                   !hasDismissedLaunchIntro;
        }
    }

    /// <summary>
    /// Resets first so handlers from a previous run are detached. ixleTorManager and
    /// matchFlowCoordinator are dereferenced directly here, so both must be assigned.
    /// </summary>
    public void BeginSingleTutorial()
    {
        ResetTutorialState();
        currentStage = TutorialStage.IntroMovement;
        ixleTorManager.SetPlayerModeState(PlayerMode.PvAI);
        ixleTorManager.SetGameTypeState(GameType.SingleBall);
        ixleTorManager.SetBoardTypeState(BoardType.Tutorial);
        ixleTorManager.SetAIDifficultyState(AIDifficulty.Easy);
        matchFlowCoordinator.StartConfiguredGame();

        // The match starts immediately, but the primary ball stays still until the movement intro flow launches it.
        if (ballLifecycleCoordinator != null)
        {
            ballLifecycleCoordinator.StopPendingLaunches();
        }

        Ball primaryBall = GetPrimaryBall();
        if (primaryBall != null)
        {
            primaryBall.StopMovement();
            // Dropping the snapshot keeps a later resume from restoring velocity left over from
            // before the tutorial.
            primaryBall.ClearVelocitySnapshot();
        }

        // Show first popup immediately
        if (tutorialUIController != null)
        {
            tutorialUIController.ShowStage(TutorialStage.IntroMovement);
        }
    }

    /// <summary>
    /// Unlike the single tutorial, the ball is not stopped. The only exits shown are
    /// SkipAllExplanations, CompleteTutorial and AbortTutorial.
    /// </summary>
    public void BeginDualTutorial()
    {
        ResetTutorialState();
        currentStage = TutorialStage.DualIntro;
        ixleTorManager.SetPlayerModeState(PlayerMode.PvAI);
        ixleTorManager.SetGameTypeState(GameType.DualBall);
        ixleTorManager.SetBoardTypeState(BoardType.Tutorial);
        ixleTorManager.SetAIDifficultyState(AIDifficulty.Easy);
        matchFlowCoordinator.StartConfiguredGame();

        // In dual tutorial, the dual match starts first, then the tutorial overlay explains it.
        if (tutorialUIController != null)
        {
            tutorialUIController.ShowStage(TutorialStage.DualIntro);
        }
    }

    public void SkipAllExplanations()
    {
        CompleteTutorial();
    }

    /// <summary>
    /// Does nothing when no tutorial is running. Unlike CompleteTutorial, it does not mark
    /// completion in TutorialPrefs or resume or launch any ball.
    /// </summary>
    public void AbortTutorial()
    {
        if (!IsTutorialActive())
        {
            return;
        }

        ResetTutorialState();

        if (tutorialUIController != null)
        {
            tutorialUIController.Hide();
        }
    }

    public void CompleteTutorial()
    {
        // The stage is captured before being overwritten, because it decides how play resumes
        // below.
        TutorialStage completedStage = currentStage;

        // Undo the tutorial hooks so play continues normally.
        UnsubscribeTutorialEvents();

        if (ixleTorManager != null)
        {
            var aiPaddle = ixleTorManager.AiPaddle;
            if (aiPaddle != null)
            {
                aiPaddle.EndTutorialFalloutAvoidance();
            }

            PlayerPaddle bottomPaddle = ixleTorManager.BottomPlayerPaddle;
            if (bottomPaddle != null)
            {
                bottomPaddle.Unfreeze();
            }
        }
        // Completion is recorded whether the player finished or skipped.
        TutorialPrefs.MarkCompleted();
        currentStage = TutorialStage.Complete;
        timer = 0f;

        // In the movement stage the snapshot was cleared when the tutorial began, so the ball is
        // launched directly instead of resumed.
        if (completedStage == TutorialStage.IntroMovement)
        {
            LaunchPrimaryBallDirectly();
            return;
        }

        if (completedStage == TutorialStage.DualIntro)
        {
            RequestDualTutorialAILaunch();
            return;
        }

        // For all other stages, resume the ball from its last velocity snapshot.
        Ball primaryBall = GetPrimaryBall();
        if (primaryBall != null)
        {
            primaryBall.ApplyLastValidSnapshot();
        }
    }

    // ----- NOTIFY METHODS (called by tutorial UI) -----

    public void NotifyMovementIntroDismissed()
    {
        if (currentStage != TutorialStage.IntroMovement)
        {
            return;
        }

        hasDismissedMovementIntro = true;
        movementInputAllowedAt = Time.time + introInputGraceSeconds;
        timer = 0f;
    }

    /// <summary>
    /// Called when the breaker popup is dismissed. If the ball has already reached the paddle, this
    /// moves straight to the damage stage. Otherwise it resumes the ball from the snapshot taken by
    /// AdvanceStage, and NotifyBallReachedPaddle advances when the ball arrives.
    /// </summary>
    public void StandbyForBallReachedPaddle()
    {
        if (currentStage != TutorialStage.IntroBreaker)
        {
            return;
        }
        hasDismissedBreakerIntro = true;

        if (pendingIntroDamageAfterBreaker)
        {
            pendingIntroDamageAfterBreaker = false;
            AdvanceStage(TutorialStage.IntroDamage);
            return;
        }

        Ball primaryBall = GetPrimaryBall();
        if (primaryBall != null)
        {
            primaryBall.ApplyLastValidSnapshot();
        }
    }

    /// <summary>
    /// Called when the damage popup is dismissed. It attaches the brick-hit trigger before resuming
    /// the ball, so the very first hit after resuming is caught.
    /// </summary>
    public void StandbyForBrickHit()
    {
        if (currentStage != TutorialStage.IntroDamage)
        {
            return;
        }

        Ball primaryBall = GetPrimaryBall();
        if (primaryBall == null)
        {
            return;
        }

        primaryBall.BrickHit -= NotifyBrickDamaged;
        primaryBall.BrickHit += NotifyBrickDamaged;
        primaryBall.ApplyLastValidSnapshot();
    }

    /// <summary>
    /// Called when the energy popup is dismissed. It attaches the fallout trigger, resumes the
    /// ball, and makes the AI paddle avoid the ball so that it can fall out.
    /// </summary>
    public void StandbyForFallout()
    {
        if (currentStage != TutorialStage.IntroEnergy)
        {
            return;
        }

        Ball primaryBall = GetPrimaryBall();
        if (primaryBall == null)
        {
            return;
        }

        primaryBall.FallOut -= NotifyFallOut;
        primaryBall.FallOut += NotifyFallOut;
        primaryBall.ApplyLastValidSnapshot();

        if (ixleTorManager != null)
        {
            var aiPaddle = ixleTorManager.AiPaddle;
            if (aiPaddle != null)
            {
                aiPaddle.BeginTutorialFalloutAvoidance(
                    tutorialAvoidLeftX,
                    tutorialAvoidRightX,
                    tutorialLeftWallX,
                    tutorialRightWallX);
            }
        }
    }

    /// <summary>
    /// Called when the launch popup is dismissed. Setting hasDismissedLaunchIntro also lifts
    /// ShouldBlockServeInput, so the serve this code waits for can happen.
    /// </summary>
    public void NotifyLaunchExplained()
    {
        if (currentStage != TutorialStage.IntroLaunch)
        {
            return;
        }

        SubscribeServeEvents();
        hasDismissedLaunchIntro = true;
        waitingForPostFalloutLaunch = true;
        hasDetectedPostFalloutLaunch = false;
        timer = 0f;
        Ball primaryBall = GetPrimaryBall();

        if (primaryBall != null)
        {
            primaryBall.ApplyLastValidSnapshot();
        }
    }

    /// <summary>
    /// Called when user presses Next on the final crown explanation.
    /// Moves to the done stage and shows the final message.
    /// </summary>
    public void NotifyCrownExplained()
    {
        if (currentStage != TutorialStage.IntroCrown)
        {
            return;
        }

        // IntroDone is not a freeze stage, and both update flows ignore it, so the tutorial stays
        // here until CompleteTutorial or AbortTutorial runs.
        currentStage = TutorialStage.IntroDone;

        // Show final message. The ball is not frozen or stopped here.
        if (tutorialUIController != null)
        {
            tutorialUIController.ShowFinalMessage();
        }
    }

    // ----- UPDATE -----

    private void UpdateMovementIntroFlow()
    {
        if (currentStage != TutorialStage.IntroMovement || !hasDismissedMovementIntro)
        {
            return;
        }

        if (!hasDetectedMovementInput)
        {
            if (Time.time < movementInputAllowedAt)
            {
                return;
            }

            if (!HasMovementInput())
            {
                return;
            }

            NotifyMovementInputDetected();
        }

        timer += Time.deltaTime;
        if (timer < breakerIntroDelay)
        {
            return;
        }

        timer = 0f;
        AdvanceStage(TutorialStage.IntroBreaker);
    }

    /// <summary>
    /// Waits until a primary-ball serve has cleared waitingForPostFalloutLaunch and set
    /// hasDetectedPostFalloutLaunch, then counts crownIntroDelay before the crown stage.
    /// </summary>
    private void UpdateLaunchIntroFlow()
    {
        if (currentStage != TutorialStage.IntroLaunch || !hasDismissedLaunchIntro)
        {
            return;
        }

        if (waitingForPostFalloutLaunch)
        {
            return;
        }

        if (!hasDetectedPostFalloutLaunch)
        {
            return;
        }

        timer += Time.deltaTime;
        if (timer < crownIntroDelay)
        {
            return;
        }

        timer = 0f;
        AdvanceStage(TutorialStage.IntroCrown);
    }

    /// <summary>
    /// Each flow checks its own stage, so at most one of them does any work in a given frame.
    /// </summary>
    private void Update()
    {
        UpdateMovementIntroFlow();
        UpdateLaunchIntroFlow();
    }
}
