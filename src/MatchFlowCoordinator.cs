/*
 * Runs the match lifecycle from menu choices to game over. The Select* button handlers store
 * player mode, AI difficulty, board type and game type on ixleTorManager, advancing panel by panel
 * until ContinueFromCurrentConfiguration either hands online play to the online UI or calls
 * StartGame, which fills local session tickets, plays an intro sequence and then calls
 * BeginLocalMatch. Online matches enter through StartRemoteOnlineMatch and wait in Starting until
 * ProcessMatchFlowUpdate sees the simulation clock reach the stored start tick. Crown conversion,
 * remote results and locally simulated results all end through StopMatch and ShowGameOver, while
 * ReturnToHome tears down without a winner. ProcessMatchFlowUpdate is not a Unity message, so an
 * owner has to call it regularly for start ticks and match results to be noticed.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;

public sealed class MatchFlowCoordinator : MonoBehaviour
{
    /// <summary>
    /// Holds the shared match state (mode, game type, board, state, paddles, balls) that every flow
    /// method reads and writes; nearly every entry point returns early when it is missing.
    /// </summary>
    [SerializeField] private IxleTorManager ixleTorManager;
    [SerializeField] private LocalInputRouter localInputRouter;
    /// <summary>
    /// Read only by ProcessMatchFlowUpdate, which compares CurrentTick with onlineMatchStartTick.
    /// </summary>
    [SerializeField] private NetworkSimulationClock simulationClock;
    [SerializeField] private NetworkSessionController sessionController;
    [SerializeField] private ServeCoordinator serveCoordinator;
    [SerializeField] private BallLifecycleCoordinator ballLifecycleCoordinator;
    [SerializeField] private RuntimeCompositionCoordinator runtimeCompositionCoordinator;
    [SerializeField] private MatchPresentationCoordinator presentationCoordinator;
    [SerializeField] private BrickGrid duelBrickGrid;
    [SerializeField] private ApplicationStateProvider applicationStateProvider;
    [SerializeField] private OnlineUIController onlineUiController;
    [SerializeField] private RankedPanelController rankedPanelController;
    [SerializeField] private MissionRuntimeProgressTracker missionProgressTracker;

    [Header("UI")]
    [SerializeField] private GameObject gameModeSelectPanel;
    [SerializeField] private GameObject homeMenuPanel;
    [SerializeField] private GameObject gamePanel;
    [SerializeField] private GameObject gameOverPanel;
    [SerializeField] private GameObject boardTypeSelectPanel;
    [SerializeField] private GameObject aiDifficultySelectPanel;
    [SerializeField] private TutorialFlowController tutorialFlowController;

    [Header("Matchmaking")]
    [SerializeField] private MatchmakingPanelController matchmakingPanelController;

    [Header("Audio")]
    [SerializeField] private MusicController musicController;

    [Header("Game Over")]
    [SerializeField] private GameOverPanelController gameOverPanelController;

    [SerializeField] private GameObject pausePanel;
    [SerializeField] private GameObject pauseButtonTopRight;
    [SerializeField] private GameObject pauseButtonCentre;
    /// <summary>
    /// Set true only at the end of StartRemoteOnlineMatch; cleared by ActivateOnlineMatchStart and
    /// StopMatch, so a stopped match never activates afterwards.
    /// </summary>
    private bool waitingForOnlineStartTick;
    /// <summary>
    /// Simulation tick at which a pending online match moves from Starting to Playing.
    /// </summary>
    private ushort onlineMatchStartTick;

    /// <summary>
    /// Session tickets are written before the intro coroutine starts, so the session controller
    /// already holds local identities when BeginLocalMatch prepares the runtime.
    /// </summary>
    private void StartGame()
    {
        if (!ixleTorManager)
        {
            return;
        }

        PopulateLocalSessionIdentities();
        StartCoroutine(LocalMatchPresentationRoutine());
    }

    /// <summary>
    /// Starts the match only after the matchmaking panel raises SequenceComplete; with no panel (or
    /// no manager) it begins at once. The opponent label is "AI" for PvAI, "Guest" for LocalPvP and
    /// "Opponent" for any other mode.
    /// </summary>
    private IEnumerator LocalMatchPresentationRoutine()
    {
        if (!ixleTorManager || !matchmakingPanelController)
        {
            BeginLocalMatch();
            yield break;
        }

        PlayerProfileSnapshot localProfile = PlayerProfileUtility.CreateLocalPlayerProfile("Player", "bronze_3");
        PlayerProfileSnapshot opponentProfile = PlayerProfileUtility.CreateNonPlayerProfile(
            ixleTorManager.PlayerMode == PlayerMode.PvAI
                ? "AI"
                : ixleTorManager.PlayerMode == PlayerMode.LocalPvP
                    ? "Guest"
                    : "Opponent",
            "bronze_3");

        bool completed = false;
        // Subscribing before PlayLocalMatchSequence means a sequence that finishes during that
        // call still sets the flag; unsubscribing afterwards keeps repeated matches from stacking
        // handlers.
        matchmakingPanelController.SequenceComplete += OnSequenceComplete;
        matchmakingPanelController.PlayLocalMatchSequence(localProfile, opponentProfile);
        // WaitUntil is checked once per frame, so BeginLocalMatch runs on the frame after
        // SequenceComplete fires; if the event never fires, the match never begins.
        yield return new WaitUntil(() => completed);
        matchmakingPanelController.SequenceComplete -= OnSequenceComplete;

        void OnSequenceComplete()
        {
            completed = true;
        }

        BeginLocalMatch();
    }

    /// <summary>
    /// Steps run in order: prepare the runtime configuration, switch the UI, configure input and
    /// board, ensure runtime actors, check required references, configure the simulation, then mark
    /// the match active and initialise paddles and balls. Paddles are initialised near the end so
    /// they bind to inputs and balls that already exist.
    /// </summary>
    private void BeginLocalMatch()
    {
        if (!ixleTorManager)
        {
            return;
        }

        // A failed preparation logs and returns before any panel is touched.
        if (!runtimeCompositionCoordinator || !runtimeCompositionCoordinator.PrepareLocalMatch())
        {
            Debug.LogError("The local match could not prepare its runtime configuration.", this);
            return;
        }

        gamePanel.SetActive(true);
        homeMenuPanel.SetActive(false);
        RefreshGamePanelMaterials();
        SetPauseButtonsForCurrentMode();

        localInputRouter?.Configure(
            ixleTorManager.PlayerMode,
            ixleTorManager.GameType);

        duelBrickGrid?.ConfigureBoard(ixleTorManager.BoardType);

        // A missing coordinator counts as false, and the result only affects how the perspective
        // is refreshed.
        bool usesOnlineRuntimeControllers = runtimeCompositionCoordinator && runtimeCompositionCoordinator.EnsureRuntimeActors();
        presentationCoordinator?.RefreshPerspectiveOnly(usesOnlineRuntimeControllers);

        // If mandatory runtime references are still missing after the explicit
        // runtime actor setup pass, the match cannot start safely or predictably.
        // This is a deliberate fail-fast case rather than a silent partial boot.
        bool missingBallReferences =
            !ixleTorManager.PrimaryBall ||
            !ixleTorManager.BottomPlayerPaddle ||
            (ixleTorManager.UsesTopPlayerPaddleRuntime
                ? !ixleTorManager.TopPlayerPaddle
                : !ixleTorManager.AiPaddle) ||
            (ixleTorManager.GameType == GameType.DualBall && !ixleTorManager.SecondaryBall);

        // Which top paddle is required follows UsesTopPlayerPaddleRuntime: the human top paddle
        // when true, the AI paddle otherwise; the secondary ball is required only in DualBall.
        if (missingBallReferences)
        {
            return;
        }

        if (!runtimeCompositionCoordinator.ConfigureLocalNetworkSimulation())
        {
            return;
        }

        // Restores normal time in case a previous pause left timeScale at 0.
        UnityEngine.Time.timeScale = 1f;
        ixleTorManager.SetMatchActiveState(true);
        // DualBall goes straight to Playing; SingleBall starts in Starting, the same state
        // ResumeGame restores while a launch countdown is pending.
        ixleTorManager.SetMatchState(ixleTorManager.GameType == GameType.DualBall
            ? GameState.Playing
            : GameState.Starting);
        ixleTorManager.SetWinningFaction(BrickFaction.Neutral);
        if (missionProgressTracker)
        {
            // The online start path makes the same call with true.
            missionProgressTracker.BeginMatch(false);
        }
        // Paddles are re-centred at horizontal position 0 before Init so a new match does not
        // inherit positions from the last one.
        ResetRuntimePaddlesToCenter();
        ixleTorManager.PrimaryBall?.BeginMatchPresentation();
        ixleTorManager.SecondaryBall?.BeginMatchPresentation();

        if (musicController)
        {
            musicController.PlayBattleMusic();
        }

        // Paddle runtime initialization is mode-driven:
        // - local human play drives the local paddle(s) from Unity input
        // - AI mode drives only the top paddle
        ixleTorManager.BottomPlayerPaddle.Init(runtimeCompositionCoordinator?.ResolveBottomPlayerInput());

        if (ixleTorManager.UsesLocalTopHumanInputRuntime)
        {
            ixleTorManager.TopPlayerPaddle.Init(runtimeCompositionCoordinator?.ResolveTopPlayerInput());
        }
        else if (ixleTorManager.PlayerMode == PlayerMode.PvAI)
        {
            ixleTorManager.AiPaddle.SetDifficulty(ixleTorManager.AIDifficulty);
            // In PvAI the AI paddle tracks the secondary ball in DualBall and the primary ball
            // otherwise, after its difficulty has been applied.
            ixleTorManager.AiPaddle.Init(
                ixleTorManager.GameType == GameType.DualBall
                    ? ixleTorManager.SecondaryBall
                    : ixleTorManager.PrimaryBall,
                ixleTorManager);
        }
        else
        {
            // Modes with neither local top input nor AI leave the top paddle deinitialised.
            ixleTorManager.TopPlayerPaddle?.Deinit();
        }

        // Ball start setup runs last, once state, paddles and presentation are in place.
        ballLifecycleCoordinator?.ConfigureLocalMatchStart();
    }

    /// <summary>
    /// The one branch point between online and local starts: OnlinePvP is handed to the online UI
    /// with the current game type and never reaches StartGame from here.
    /// </summary>
    private void ContinueFromCurrentConfiguration()
    {
        if (!ixleTorManager)
        {
            return;
        }

        localInputRouter?.Configure(ixleTorManager.PlayerMode, ixleTorManager.GameType);

        if (ixleTorManager.PlayerMode == PlayerMode.OnlinePvP)
        {
            if (!onlineUiController)
            {
                Debug.LogWarning("Online UI controller has not been assigned.", this);
                return;
            }

            onlineUiController.BeginOnlineFlow(ixleTorManager.GameType);
            return;
        }

        StartGame();
    }

    /// <summary>
    /// Acts only in Playing or Starting, so repeated presses or pausing after game over do nothing.
    /// Both pause buttons are hidden while the pause panel is shown.
    /// </summary>
    public void PauseGame()
    {
        if (!ixleTorManager)
        {
            return;
        }

        if (ixleTorManager.CurrentState != GameState.Playing &&
            ixleTorManager.CurrentState != GameState.Starting)
        {
            return;
        }

        pausePanel.SetActive(true);
        ixleTorManager.SetMatchState(GameState.Paused);
        pauseButtonTopRight.SetActive(false);
        pauseButtonCentre.SetActive(false);

        // Online matches leave timeScale at 1, so only the state, UI and music change there.
        if (ixleTorManager.PlayerMode != PlayerMode.OnlinePvP)
        {
            UnityEngine.Time.timeScale = 0f;
        }

        if (musicController)
        {
            musicController.DuckBattleVolume();
        }
    }

    /// <summary>
    /// Acts only from Paused. Shows the centre pause button for LocalPvP and the top-right one
    /// otherwise, and returns to Starting instead of Playing when the ball lifecycle still has a
    /// launch countdown pending, so resuming mid-countdown does not skip it.
    /// </summary>
    public void ResumeGame()
    {
        if (!ixleTorManager)
        {
            return;
        }

        if (ixleTorManager.CurrentState != GameState.Paused)
        {
            return;
        }

        bool useLocalPvpPauseLayout = ixleTorManager.PlayerMode == PlayerMode.LocalPvP;

        if (ixleTorManager.PlayerMode != PlayerMode.OnlinePvP)
        {
            UnityEngine.Time.timeScale = 1f;
        }

        pausePanel.SetActive(false);
        pauseButtonTopRight.SetActive(!useLocalPvpPauseLayout);
        pauseButtonCentre.SetActive(useLocalPvpPauseLayout);
        ixleTorManager.SetMatchState(
            ballLifecycleCoordinator != null && ballLifecycleCoordinator.HasPendingLaunchCountdown
                ? GameState.Starting
                : GameState.Playing);

        if (musicController)
        {
            musicController.RestoreBattleVolume();
        }
    }

    /// <summary>
    /// The tutorial is aborted and mission progress discarded before StopMatch, so leaving
    /// mid-match records no completion. Setting the winner to Neutral means a later read, such as
    /// ApplyRemoteDisconnectGameOver, falls back to the local faction rather than a finished
    /// match's winner.
    /// </summary>
    public void ReturnToHome()
    {
        if (!ixleTorManager)
        {
            return;
        }

        if (tutorialFlowController)
        {
            tutorialFlowController.AbortTutorial();
        }

        if (missionProgressTracker)
        {
            missionProgressTracker.DiscardMatchProgress();
        }

        StopMatch(GameState.Home);
        ixleTorManager.SetWinningFaction(BrickFaction.Neutral);
        ballLifecycleCoordinator?.ReturnBallsToHome();

        if (runtimeCompositionCoordinator)
        {
            runtimeCompositionCoordinator.ReleaseBattleVisuals();
        }

        gamePanel.SetActive(false);
        gameOverPanel.SetActive(false);
        homeMenuPanel.SetActive(true);
        pausePanel.SetActive(false);

        if (musicController)
        {
            musicController.PlayMenuMusic();
        }
    }

    /// <summary>
    /// Mirrors BeginLocalMatch for online play, but forces the Standard board, always enters
    /// Starting, and logs an error if the simulation cannot be configured. It ends by arming
    /// waitingForOnlineStartTick, so ProcessMatchFlowUpdate switches to Playing once the clock
    /// reaches startTick.
    /// </summary>
    public void StartRemoteOnlineMatch(ushort startTick)
    {
        if (!ixleTorManager)
        {
            return;
        }

        // The board state is overwritten before the grid is configured, so any earlier board
        // choice is ignored online.
        ixleTorManager.SetBoardTypeState(BoardType.Standard);

        gamePanel.SetActive(true);
        homeMenuPanel.SetActive(false);
        RefreshGamePanelMaterials();
        SetPauseButtonsForCurrentMode();

        localInputRouter?.Configure(
            ixleTorManager.PlayerMode,
            ixleTorManager.GameType);

        duelBrickGrid?.ConfigureBoard(BoardType.Standard);

        bool usesOnlineRuntimeControllers = runtimeCompositionCoordinator && runtimeCompositionCoordinator.EnsureRuntimeActors();
        presentationCoordinator?.RefreshPerspectiveOnly(usesOnlineRuntimeControllers);

        if (!runtimeCompositionCoordinator || !runtimeCompositionCoordinator.ConfigureLocalNetworkSimulation())
        {
            Debug.LogError("The online match could not prepare its simulation runtime.", this);
            return;
        }

        UnityEngine.Time.timeScale = 1f;
        ixleTorManager.SetMatchActiveState(true);
        ixleTorManager.SetMatchState(GameState.Starting);
        ixleTorManager.SetWinningFaction(BrickFaction.Neutral);
        if (missionProgressTracker)
        {
            missionProgressTracker.BeginMatch(true);
        }
        ResetRuntimePaddlesToCenter();
        ixleTorManager.PrimaryBall?.BeginMatchPresentation();
        ixleTorManager.SecondaryBall?.BeginMatchPresentation();

        if (musicController)
        {
            musicController.PlayBattleMusic();
        }

        waitingForOnlineStartTick = false;

        ballLifecycleCoordinator?.ConfigureRemoteMatchStart();
        ixleTorManager.BottomPlayerPaddle?.Init(runtimeCompositionCoordinator?.ResolveBottomPlayerInput());
        // Prediction is enabled per slot as the manager decides for that slot, so each paddle can
        // be predicted or not independently.
        ixleTorManager.BottomPlayerPaddle?.SetClientPredictionEnabled(
            ixleTorManager.ShouldUsePredictedOnlineInputForSlot(NetworkPlayerSlot.Bottom));

        // OnlinePvP initialises the top paddle from resolved input with its own prediction flag;
        // the remaining branches follow the local start.
        if (ixleTorManager.PlayerMode == PlayerMode.OnlinePvP)
        {
            ixleTorManager.TopPlayerPaddle?.Init(runtimeCompositionCoordinator?.ResolveTopPlayerInput());
            ixleTorManager.TopPlayerPaddle?.SetClientPredictionEnabled(
                ixleTorManager.ShouldUsePredictedOnlineInputForSlot(NetworkPlayerSlot.Top));
        }
        else if (ixleTorManager.UsesLocalTopHumanInputRuntime)
        {
            ixleTorManager.TopPlayerPaddle?.Init(runtimeCompositionCoordinator?.ResolveTopPlayerInput());
        }
        else if (ixleTorManager.PlayerMode == PlayerMode.PvAI)
        {
            ixleTorManager.AiPaddle?.Init(
                ixleTorManager.GameType == GameType.DualBall
                    ? ixleTorManager.SecondaryBall
                    : ixleTorManager.PrimaryBall,
                ixleTorManager);
        }
        else
        {
            ixleTorManager.TopPlayerPaddle?.Deinit();
        }

        // The tick is stored and waiting armed only after all setup, so ActivateOnlineMatchStart
        // finds an active, initialised match.
        onlineMatchStartTick = startTick;
        waitingForOnlineStartTick = true;
    }

    /// <summary>
    /// Handles server-reported results and, through ProcessMatchFlowUpdate, locally simulated ones.
    /// The winner is stored before StopMatch so notification, mission completion and the game-over
    /// panel all use the same faction. There is no GameOver guard here, so a repeated call runs the
    /// whole sequence again.
    /// </summary>
    public void ApplyRemoteGameOver(BrickFaction remoteWinningFaction)
    {
        if (!ixleTorManager)
        {
            return;
        }

        ixleTorManager.SetWinningFaction(remoteWinningFaction);

        StopMatch(GameState.GameOver);
        ixleTorManager.NotifyMatchEnded(remoteWinningFaction);
        if (missionProgressTracker)
        {
            missionProgressTracker.CompleteMatch(remoteWinningFaction);
        }
        ShowGameOver(remoteWinningFaction);
    }

    /// <summary>
    /// Ignored once the match is already over. A winner already recorded is kept; otherwise the
    /// local player's faction wins. Example: local slot Top and no winner yet gives Red.
    /// </summary>
    public void ApplyRemoteDisconnectGameOver()
    {
        if (!ixleTorManager || ixleTorManager.CurrentState == GameState.GameOver)
        {
            return;
        }

        BrickFaction victoryFaction = ixleTorManager.WinningFaction;
        if (victoryFaction == BrickFaction.Neutral)
        {
            victoryFaction = ResolveLocalPlayerFaction();
        }

        ApplyRemoteGameOver(victoryFaction);
    }

    /// <summary>
    /// The flag is cleared first so this runs once per armed start, even when the match has already
    /// stopped. In SingleBall only the authority launches the primary ball, but every peer notifies
    /// the serve coordinator; DualBall needs no launch here.
    /// </summary>
    private void ActivateOnlineMatchStart()
    {
        waitingForOnlineStartTick = false;

        if (!ixleTorManager || !ixleTorManager.IsMatchActive)
        {
            return;
        }

        SetPauseButtonsForCurrentMode();

        ixleTorManager.SetMatchState(GameState.Playing);
        if (ixleTorManager.GameType == GameType.SingleBall &&
            ixleTorManager.PrimaryBall)
        {
            if (sessionController && sessionController.IsAuthority)
            {
                ixleTorManager.PrimaryBall.Launch();
            }

            serveCoordinator?.NotifyBallLaunched(ixleTorManager.PrimaryBall);
        }
    }

    /// <summary>
    /// The converted brick's faction becomes the winner; a null brick is ignored. The ending
    /// sequence matches ApplyRemoteGameOver.
    /// </summary>
    public void HandleCrownBrickConverted(Brick convertedBrick)
    {
        if (!ixleTorManager || convertedBrick == null)
        {
            return;
        }

        ixleTorManager.SetWinningFaction(convertedBrick.Faction);
        StopMatch(GameState.GameOver);
        ixleTorManager.NotifyMatchEnded(convertedBrick.Faction);
        if (missionProgressTracker)
        {
            missionProgressTracker.CompleteMatch(convertedBrick.Faction);
        }
        ShowGameOver(convertedBrick.Faction);
    }

    /// <summary>
    /// Shared teardown for game over and returning home. timeScale goes back to 1 so a match ended
    /// while paused does not leave the game frozen, and the start wait is cleared. Simulation
    /// ticking stops before launches, serves, paddles and balls are shut down, and runtime objects
    /// are reset last.
    /// </summary>
    private void StopMatch(GameState endState)
    {
        if (!ixleTorManager)
        {
            return;
        }

        UnityEngine.Time.timeScale = 1f;
        waitingForOnlineStartTick = false;

        ixleTorManager.SetMatchActiveState(false);
        ixleTorManager.SetMatchState(endState);
        var activeNetworkBootstrap = ixleTorManager.LocalNetworkBootstrap;
        if (activeNetworkBootstrap)
        {
            activeNetworkBootstrap.StopSimulationTickProcessing();
        }

        ballLifecycleCoordinator?.StopPendingLaunches();
        serveCoordinator?.ClearPendingServeBalls();

        ixleTorManager.BottomPlayerPaddle?.Deinit();
        ixleTorManager.TopPlayerPaddle?.Deinit();
        ixleTorManager.AiPaddle?.Deinit();
        ixleTorManager.PrimaryBall?.EndMatchPresentation();
        ixleTorManager.SecondaryBall?.EndMatchPresentation();
        ixleTorManager.PrimaryBall?.StopMovement();
        ixleTorManager.SecondaryBall?.StopMovement();
        // The bootstrap is read again from the manager rather than reusing the local variable.
        ixleTorManager.LocalNetworkBootstrap?.ResetRuntimeObjects();
    }

    /// <summary>
    /// Each step is null-conditional, so missing paddles are skipped.
    /// </summary>
    private void ResetRuntimePaddlesToCenter()
    {
        ixleTorManager?.BottomPlayerPaddle?.ResetHorizontalState(0f);
        ixleTorManager?.TopPlayerPaddle?.ResetHorizontalState(0f);
        ixleTorManager?.AiPaddle?.ResetHorizontalState(0f);
    }

    /// <summary>
    /// The true argument includes inactive children, so handlers on objects hidden at match start
    /// still get their materials applied.
    /// </summary>
    private void RefreshGamePanelMaterials()
    {
        if (!gamePanel)
        {
            return;
        }

        UIPanelMaterialHandler[] handlers = gamePanel.GetComponentsInChildren<UIPanelMaterialHandler>(true);
        for (int i = 0; i < handlers.Length; i++)
        {
            if (handlers[i])
            {
                handlers[i].Apply();
            }
        }
    }

    /// <summary>
    /// Hides the pause panel and shows exactly one pause button: centre for LocalPvP, top-right for
    /// other modes and when the manager is missing.
    /// </summary>
    private void SetPauseButtonsForCurrentMode()
    {
        if (pausePanel)
        {
            pausePanel.SetActive(false);
        }

        bool useLocalPvpPauseLayout = ixleTorManager &&
            ixleTorManager.PlayerMode == PlayerMode.LocalPvP;

        if (pauseButtonTopRight)
        {
            pauseButtonTopRight.SetActive(!useLocalPvpPauseLayout);
        }

        if (pauseButtonCentre)
        {
            pauseButtonCentre.SetActive(useLocalPvpPauseLayout);
        }
    }

    /// <summary>
    /// The home-menu button shows in PvAI only when Blue wins, always in LocalPvP, in OnlinePvP
    /// only when the winner is the local faction, and never in other modes. Example: online with
    /// local slot Bottom (Blue) and Red winning gives false.
    /// </summary>
    private void ShowGameOver(BrickFaction winningFaction)
    {
        if (!ixleTorManager || !gameOverPanelController)
        {
            return;
        }

        bool showHomeMenuButton = ixleTorManager.PlayerMode switch
        {
            PlayerMode.PvAI => winningFaction == BrickFaction.Blue,
            PlayerMode.LocalPvP => true,
            PlayerMode.OnlinePvP => winningFaction == ResolveLocalPlayerFaction(),
            _ => false
        };

        gameOverPanelController.ShowGameOver(winningFaction, showHomeMenuButton);
    }

    /// <summary>
    /// Reads the manager's SessionController, not the serialized field, and dereferences
    /// ixleTorManager unchecked; both callers check it first. Without a session controller the
    /// local player counts as Blue; otherwise Top maps to Red and any other slot to Blue.
    /// </summary>
    private BrickFaction ResolveLocalPlayerFaction()
    {
        if (!ixleTorManager.SessionController)
        {
            return BrickFaction.Blue;
        }

        return ixleTorManager.SessionController.LocalPlayerSlot == NetworkPlayerSlot.Top
            ? BrickFaction.Red
            : BrickFaction.Blue;
    }

    /// <summary>
    /// Offline matches get two tickets: Bottom is the local player, identified by the account
    /// display code or, if that is blank, by a stored or newly created id; Top is the AI or guest
    /// with a fixed id string. Needs both the manager and the session controller.
    /// </summary>
    private void PopulateLocalSessionIdentities()
    {
        if (!ixleTorManager || !sessionController)
        {
            return;
        }

        // Keep online identities authoritative and untouched here.
        if (ixleTorManager.PlayerMode == PlayerMode.OnlinePvP)
        {
            return;
        }

        string localPlayerId = AccountPlayerCodeResolver.ResolveDisplayPlayerCode(applicationStateProvider);
        if (string.IsNullOrWhiteSpace(localPlayerId))
        {
            localPlayerId = PlayerProfilePrefs.GetOrCreatePlayerId();
        }

        PlayerProfileSnapshot localProfile = PlayerProfileUtility.CreateLocalPlayerProfile("Player", "bronze_3");
        string opponentLabel = ixleTorManager.PlayerMode == PlayerMode.PvAI ? "AI" : "Guest";
        string opponentExternalPlayerId = "000000000";
        PlayerProfileSnapshot opponentProfile = PlayerProfileUtility.CreateNonPlayerProfile(opponentLabel, "bronze_3");

        NetworkPlayerConnectionTicket bottomTicket = new NetworkPlayerConnectionTicket
        {
            playerSlot = NetworkPlayerSlot.Bottom,
            playerId = localPlayerId,
            profile = localProfile
        };

        NetworkPlayerConnectionTicket topTicket = new NetworkPlayerConnectionTicket
        {
            playerSlot = NetworkPlayerSlot.Top,
            playerId = opponentExternalPlayerId,
            profile = opponentProfile
        };

        sessionController.SetLocalPlayerTickets(bottomTicket, topTicket);
    }

    public void SelectVsAI()
    {
        SelectPlayerMode(PlayerMode.PvAI);
    }

    public void SelectVsLocal()
    {
        SelectPlayerMode(PlayerMode.LocalPvP);
    }

    public void SelectVsOnline()
    {
        SelectPlayerMode(PlayerMode.OnlinePvP);
    }

    /// <summary>
    /// Stores the mode, then opens the next step: PvAI opens difficulty selection and LocalPvP
    /// opens board selection. OnlinePvP skips both by forcing the Standard board and SingleBall,
    /// then opens the ranked hub, or continues straight away when there is none.
    /// </summary>
    private void SelectPlayerMode(PlayerMode playerMode)
    {
        if (!ixleTorManager)
        {
            return;
        }

        ixleTorManager.SetPlayerModeState(playerMode);

        switch (playerMode)
        {
            case PlayerMode.PvAI:
                aiDifficultySelectPanel.SetActive(true);
                break;

            case PlayerMode.LocalPvP:
                boardTypeSelectPanel.SetActive(true);
                break;

            case PlayerMode.OnlinePvP:
                ixleTorManager.SetBoardTypeState(BoardType.Standard);
                ixleTorManager.SetGameTypeState(GameType.SingleBall);
                if (rankedPanelController)
                {
                    rankedPanelController.OpenHub();
                }
                else
                {
                    ContinueFromCurrentConfiguration();
                }
                break;
        }

        // Runs after the switch so the router sees the game type forced for online play.
        localInputRouter?.Configure(ixleTorManager.PlayerMode, ixleTorManager.GameType);
    }

    public void SelectHardAI()
    {
        SelectAIDifficulty(AIDifficulty.Hard);
    }

    public void SelectEasyAI()
    {
        SelectAIDifficulty(AIDifficulty.Easy);
    }

    public void SelectNormalAI()
    {
        SelectAIDifficulty(AIDifficulty.Normal);
    }

    /// <summary>
    /// A difficulty choice closes its panel and opens board selection; SelectBoardType then opens
    /// the game type panel, and that choice starts the match.
    /// </summary>
    private void SelectAIDifficulty(AIDifficulty difficulty)
    {
        if (!ixleTorManager)
        {
            return;
        }

        ixleTorManager.SetAIDifficultyState(difficulty);

        aiDifficultySelectPanel.SetActive(false);
        boardTypeSelectPanel.SetActive(true);
    }

    public void DismissAIDifficultyPanel()
    {
        aiDifficultySelectPanel.SetActive(false);
    }

    public void SelectSmallBoard()
    {
        SelectBoardType(BoardType.Small);
    }

    public void SelectStandardBoard()
    {
        SelectBoardType(BoardType.Standard);
    }

    public void SelectExtendedBoard()
    {
        SelectBoardType(BoardType.Extended);
    }

    public void SelectCrownBoard()
    {
        SelectBoardType(BoardType.Crown);
    }

    private void SelectBoardType(BoardType boardType)
    {
        if (!ixleTorManager)
        {
            return;
        }

        ixleTorManager.SetBoardTypeState(boardType);

        boardTypeSelectPanel.SetActive(false);
        gameModeSelectPanel.SetActive(true);
    }

    public void DismissBoardTypePanel()
    {
        boardTypeSelectPanel.SetActive(false);
    }

    public void SelectSingleBall()
    {
        SelectGameTypeAndContinue(GameType.SingleBall);
    }

    public void SelectDualBall()
    {
        SelectGameTypeAndContinue(GameType.DualBall);
    }

    /// <summary>
    /// Stores the game type with the current mode and pushes it to the session before the panel
    /// closes and the match flow continues.
    /// </summary>
    private void SelectGameTypeAndContinue(GameType gameType)
    {
        if (!ixleTorManager)
        {
            return;
        }

        ApplyMatchConfiguration(ixleTorManager.PlayerMode, gameType);

        gameModeSelectPanel.SetActive(false);
        ContinueFromCurrentConfiguration();
    }

    public void DismissGameTypePanel()
    {
        gameModeSelectPanel.SetActive(false);
    }

    /// <summary>
    /// The nine injected references are assigned directly, so a null argument replaces an inspector
    /// value. The five UI and progress controllers are each passed to
    /// ComponentResolver.ResolveFromSelfOrParents with their current value, and the result is
    /// stored.
    /// </summary>
    public void SetDependencies(
        IxleTorManager manager,
        LocalInputRouter updatedLocalInputRouter,
        NetworkSimulationClock updatedSimulationClock,
        NetworkSessionController updatedSessionController,
        ServeCoordinator updatedServeCoordinator,
        BallLifecycleCoordinator updatedBallLifecycleCoordinator,
        RuntimeCompositionCoordinator updatedRuntimeCompositionCoordinator,
        MatchPresentationCoordinator updatedPresentationCoordinator,
        BrickGrid updatedDuelBrickGrid)
    {
        ixleTorManager = manager;
        localInputRouter = updatedLocalInputRouter;
        simulationClock = updatedSimulationClock;
        sessionController = updatedSessionController;
        serveCoordinator = updatedServeCoordinator;
        ballLifecycleCoordinator = updatedBallLifecycleCoordinator;
        runtimeCompositionCoordinator = updatedRuntimeCompositionCoordinator;
        presentationCoordinator = updatedPresentationCoordinator;
        duelBrickGrid = updatedDuelBrickGrid;

        onlineUiController = ComponentResolver.ResolveFromSelfOrParents(this, onlineUiController);
        rankedPanelController = ComponentResolver.ResolveFromSelfOrParents(this, rankedPanelController);
        matchmakingPanelController = ComponentResolver.ResolveFromSelfOrParents(this, matchmakingPanelController);
        tutorialFlowController = ComponentResolver.ResolveFromSelfOrParents(this, tutorialFlowController);
        missionProgressTracker = ComponentResolver.ResolveFromSelfOrParents(this, missionProgressTracker);
    }

    /// <summary>
    /// Runs two independent checks on each call. The start check uses &gt;=, so a skipped tick
    /// still triggers: with start tick 120 and the clock jumping from 118 to 121, the match
    /// activates at 121.
    /// </summary>
    public void ProcessMatchFlowUpdate()
    {
        if (waitingForOnlineStartTick &&
            simulationClock &&
            simulationClock.CurrentTick >= onlineMatchStartTick)
        {
            ActivateOnlineMatchStart();
        }

        // A data-simulated match on this device (local, or as Relay host) ends when its simulation
        // reports a winner; a dedicated server reports it to clients instead.
        if (ixleTorManager && ixleTorManager.LocalNetworkBootstrap &&
            ixleTorManager.LocalNetworkBootstrap.TryConsumeMatchResult(out BrickFaction localWinningFaction))
        {
            ApplyRemoteGameOver(localWinningFaction);
        }
    }

    /// <summary>
    /// Public entry that continues from whatever mode, board and game type are already stored.
    /// </summary>
    public void StartConfiguredGame()
    {
        ContinueFromCurrentConfiguration();
    }

    /// <summary>
    /// The board type sent to the session is the one already stored on the manager. The last
    /// argument is 1 for PvAI and 2 for every other mode.
    /// </summary>
    public void ApplyMatchConfiguration(PlayerMode configuredPlayerMode, GameType configuredGameType)
    {
        if (!ixleTorManager)
        {
            return;
        }

        ixleTorManager.SetPlayerModeState(configuredPlayerMode);
        ixleTorManager.SetGameTypeState(configuredGameType);
        sessionController?.UpdateMatchConfig(
            configuredPlayerMode,
            configuredGameType,
            ixleTorManager.BoardType,
            configuredPlayerMode == PlayerMode.PvAI ? (byte)1 : (byte)2);
        localInputRouter?.Configure(ixleTorManager.PlayerMode, ixleTorManager.GameType);
        presentationCoordinator?.RefreshPresentation(false);
    }
}
