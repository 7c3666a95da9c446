/*
 * Holds the match configuration, the live ball and paddle references and the links to the
 * coordinators that run a match. Other coordinators read state through the getters and write it
 * back through the internal setters. Each frame it advances match flow first and then, for an
 * active local match played on Unity physics, passes pending serve input to the serve coordinator.
 * Crown-brick and session-config events are forwarded to the match flow and presentation
 * coordinators. Public entry points delegate with null-conditional calls, so a missing coordinator
 * turns them into no-ops instead of throwing.
 */
using System;
using UnityEngine;

public class IxleTorManager : MonoBehaviour
{
    [SerializeField] private InputManager inputManager;
    [SerializeField] private LocalInputRouter localInputRouter;
    [SerializeField] private NetworkLocalBootstrap localNetworkBootstrap;
    [SerializeField] private NetworkSimulationClock simulationClock;
    [SerializeField] private NetworkSessionController sessionController;
    [SerializeField] private ServeCoordinator serveCoordinator;
    [SerializeField] private BallLifecycleCoordinator ballLifecycleCoordinator;
    [SerializeField] private RuntimeCompositionCoordinator runtimeCompositionCoordinator;
    [SerializeField] private MatchPresentationCoordinator presentationCoordinator;
    [SerializeField] private MatchFlowCoordinator matchFlowCoordinator;
    [SerializeField] private StartupScreenController startupScreenController;
    [SerializeField] private BrickGrid duelBrickGrid;
    [SerializeField] private Ball duelBallPrefab;
    [SerializeField] private GameObject playerPaddlePrefab;
    [SerializeField] private GameObject aiPaddlePrefab;
    [SerializeField] private Transform ballSpawnPoint;
    [SerializeField] private Transform playerSpawnPoint;
    [SerializeField] private Transform aiSpawnPoint;
    /// <summary>
    /// Runtime actors. SetRuntimeActors replaces them, and OnValidate clears any that is not a
    /// scene instance.
    /// </summary>
    [SerializeField] private Ball duelBall;
    [SerializeField] private Ball secondDuelBall;
    [SerializeField] private PlayerPaddle playerPaddle;
    [SerializeField] private PlayerPaddle topPlayerPaddle;
    [SerializeField] private AIPaddle aiPaddle;
    [SerializeField] private BoardType boardType = BoardType.Standard;
    [SerializeField] private AIDifficulty aiDifficulty = AIDifficulty.Normal;
    [SerializeField] private GameType gameType;
    [SerializeField] private PlayerMode playerMode;
    /// <summary>
    /// Changed only through SetMatchState.
    /// </summary>
    [SerializeField] private GameState currentState;
    [SerializeField] private bool startGameOnStart = true;
    [SerializeField] private float aiServeDelay = 5f;
    [SerializeField] private BrickFaction winningFaction = BrickFaction.Neutral;
    [SerializeField] private float gamepadLaunchAimThreshold = 0.5f;
    [SerializeField] private float touchSwipeLaunchThresholdPixels = 80f;

    /// <summary>
    /// Not serialized, so it is false after every load, and Update handles no serves until
    /// SetMatchActiveState(true) is called.
    /// </summary>
    private bool isMatchActive;
    private Camera mainCamera;

    public event Action<BrickFaction> MatchEnded;

    public GameType GameType => gameType;
    public PlayerMode PlayerMode => playerMode;
    public BoardType BoardType => boardType;
    public AIDifficulty AIDifficulty => aiDifficulty;
    public GameState CurrentState => currentState;
    public BrickFaction WinningFaction => winningFaction;
    public bool IsMatchActive => isMatchActive;
    public Ball PrimaryBall => duelBall;
    public Ball SecondaryBall => secondDuelBall;
    public PlayerPaddle BottomPlayerPaddle => playerPaddle;
    public PlayerPaddle TopPlayerPaddle => topPlayerPaddle;
    public AIPaddle AiPaddle => aiPaddle;
    public Camera MainCameraRef => mainCamera;
    public Transform BallSpawnPoint => ballSpawnPoint;
    public Transform PlayerSpawnPoint => playerSpawnPoint;
    public Transform AiSpawnPoint => aiSpawnPoint;
    public Ball BallPrefab => duelBallPrefab;
    public GameObject PlayerPaddlePrefab => playerPaddlePrefab;
    public GameObject AiPaddlePrefab => aiPaddlePrefab;
    public LocalInputRouter LocalInputRouter => localInputRouter;
    public ServeCoordinator ServeCoordinator => serveCoordinator;
    public NetworkLocalBootstrap LocalNetworkBootstrap => localNetworkBootstrap;
    public NetworkSessionController SessionController => sessionController;
    public BrickGrid BrickGrid => duelBrickGrid;
    /// <summary>
    /// An online session takes the network path whatever its board; locally, any board other than
    /// Standard and Tutorial (both run on Unity physics) is simulated through it.
    /// </summary>
    public bool UseLocalNetworkSimulation =>
        playerMode == PlayerMode.OnlinePvP || boardType is not (BoardType.Standard or BoardType.Tutorial);
    public float GamepadLaunchAimThreshold => gamepadLaunchAimThreshold;
    public float TouchSwipeLaunchThresholdPixels => touchSwipeLaunchThresholdPixels;
    /// <summary>
    /// Fixed at 15 seconds, unlike the AI serve delay, which is set in the inspector.
    /// </summary>
    public float OpeningLaunchDelaySeconds => 15f;
    public float AiServeDelaySeconds => aiServeDelay;
    /// <summary>
    /// Wrappers that expose the private mode checks to other coordinators.
    /// </summary>
    public bool UsesTopPlayerPaddleRuntime => UsesTopPlayerPaddle;
    public bool UsesLocalTopHumanInputRuntime => UsesLocalTopHumanInput;
    public bool StartGameOnStartRuntime => startGameOnStart;

    private void Awake()
    {
        // Camera.main finds the camera by its MainCamera tag. Without one, the component disables
        // itself, so Update never runs.
        mainCamera = Camera.main;
        if (!mainCamera)
        {
            Debug.LogError("IxleTorManager requires a camera tagged MainCamera.", this);
            enabled = false;
            return;
        }

    }

    private void OnValidate()
    {
        // Runs in the editor when inspector values change, so references to prefab assets are
        // cleared before play.
        SanitizeRuntimeReferences();
    }

    private void OnEnable()
    {
        // The subscriptions are paired with the removals in OnDisable, so a disable and re-enable
        // cycle still leaves each handler subscribed once. A reference assigned after OnEnable is
        // not subscribed until the component is enabled again.
        if (duelBrickGrid != null)
        {
            duelBrickGrid.CrownBrickConverted += OnCrownBrickConverted;
        }

        if (sessionController != null)
        {
            sessionController.SessionConfigChanged += HandleSessionConfigChanged;
        }
    }

    private void OnDisable()
    {
        if (duelBrickGrid != null)
        {
            duelBrickGrid.CrownBrickConverted -= OnCrownBrickConverted;
        }

        if (sessionController != null)
        {
            sessionController.SessionConfigChanged -= HandleSessionConfigChanged;
        }
    }

    private void Update()
    {
        // Runs before the serve checks, so match flow still advances when no serve coordinator is
        // assigned.
        matchFlowCoordinator?.ProcessMatchFlowUpdate();

        if (!serveCoordinator)
        {
            return;
        }

        // Serve input is handled here only for an active local match on a Standard or Tutorial
        // board. Any other board, and online play, runs through network simulation. Resetting the
        // threshold state means a half-finished swipe or stick push does not carry over and trigger
        // a launch once serving resumes.
        if (!IsMatchActive || localInputRouter == null || UseLocalNetworkSimulation)
        {
            serveCoordinator.ResetLaunchThresholdState();
            return;
        }

        // The last flag is true only in LocalPvP and tells the serve coordinator whether a local
        // human drives the top paddle.
        serveCoordinator.ProcessPendingServes(
            playerPaddle,
            localInputRouter.BottomPlayerInput,
            topPlayerPaddle,
            localInputRouter.TopPlayerInput,
            UsesLocalTopHumanInput);
    }

    public void StartConfiguredGame()
    {
        matchFlowCoordinator?.StartConfiguredGame();
    }

    /// <summary>
    /// When a startup screen exists, exiting returns to the home screen. Only without one does the
    /// application quit.
    /// </summary>
    public void ExitApplication()
    {
        if (startupScreenController)
        {
            matchFlowCoordinator?.ReturnToHome();
            startupScreenController.ShowStartupScreen();
        }
        else
        {
            QuitApplication();
        }
    }

    public void QuitApplication()
    {
        // Application.Quit has no effect in the Unity Editor.
        Application.Quit();
    }

    public void ApplyMatchConfiguration(PlayerMode configuredPlayerMode, GameType configuredGameType)
    {
        matchFlowCoordinator?.ApplyMatchConfiguration(configuredPlayerMode, configuredGameType);
    }

    private void OnCrownBrickConverted(Brick convertedBrick)
    {
        matchFlowCoordinator?.HandleCrownBrickConverted(convertedBrick);
    }

    public void StartRemoteOnlineMatch(ushort startTick)
    {
        matchFlowCoordinator?.StartRemoteOnlineMatch(startTick);
    }

    public void ApplyRemoteGameOver(BrickFaction remoteWinningFaction)
    {
        matchFlowCoordinator?.ApplyRemoteGameOver(remoteWinningFaction);
    }

    public void ApplyRemoteDisconnectGameOver()
    {
        matchFlowCoordinator?.ApplyRemoteDisconnectGameOver();
    }

    private void HandleSessionConfigChanged(NetworkSessionConfig _)
    {
        // The new config is discarded, and only the camera perspective is refreshed.
        presentationCoordinator?.RefreshPerspectiveOnly(false);
    }

    /// <summary>
    /// Overwrites all five references, nulls included. Together with CaptureRuntimeActors, this
    /// lets a caller save and restore the whole set.
    /// </summary>
    public void SetRuntimeActors(Ball primaryBall, Ball secondaryBall, PlayerPaddle bottomPaddle, PlayerPaddle topPaddle, AIPaddle updatedAiPaddle)
    {
        duelBall = primaryBall;
        secondDuelBall = secondaryBall;
        playerPaddle = bottomPaddle;
        topPlayerPaddle = topPaddle;
        aiPaddle = updatedAiPaddle;
    }

    public void CaptureRuntimeActors(out Ball primaryBall, out Ball secondaryBall, out PlayerPaddle bottomPaddle, out PlayerPaddle topPaddle, out AIPaddle outAiPaddle)
    {
        primaryBall = duelBall;
        secondaryBall = secondDuelBall;
        bottomPaddle = playerPaddle;
        topPaddle = topPlayerPaddle;
        outAiPaddle = aiPaddle;
    }

    /// <summary>
    /// A field is cleared when it is null, destroyed, or points at an asset outside any scene.
    /// </summary>
    private void SanitizeRuntimeReferences()
    {
        if (!IsSceneInstance(duelBall))
        {
            duelBall = null;
        }

        if (!IsSceneInstance(playerPaddle))
        {
            playerPaddle = null;
        }

        if (!IsSceneInstance(topPlayerPaddle))
        {
            topPlayerPaddle = null;
        }

        if (!IsSceneInstance(aiPaddle))
        {
            aiPaddle = null;
        }

        if (!IsSceneInstance(secondDuelBall))
        {
            secondDuelBall = null;
        }
    }

    private static bool IsSceneInstance(Component component)
    {
        // Unity's bool conversion treats a destroyed component as false. A Ball dragged in from a
        // prefab asset has a gameObject whose scene is invalid, so it also returns false.
        return component && component.gameObject.scene.IsValid();
    }

    /// <summary>
    /// OnlinePvP uses the top paddle but not local top input, because the second player is not on
    /// this device.
    /// </summary>
    private bool UsesTopPlayerPaddle =>
        PlayerMode is PlayerMode.LocalPvP or PlayerMode.OnlinePvP;

    private bool UsesLocalTopHumanInput =>
        PlayerMode == PlayerMode.LocalPvP;

    /// <summary>
    /// True only for a client-only peer in OnlinePvP asking about its own slot. A host, a server,
    /// or the other slot gets false.
    /// </summary>
    internal bool ShouldUsePredictedOnlineInputForSlot(NetworkPlayerSlot playerSlot)
    {
        return PlayerMode == PlayerMode.OnlinePvP
            && sessionController
            && sessionController.IsClientOnly
            && sessionController.LocalPlayerSlot == playerSlot;
    }

    /// <summary>
    /// The null check matters: without it, passing null while TopPlayerPaddle is unset would
    /// compare null == null and return true. The AI paddle never counts as human.
    /// </summary>
    internal bool IsHumanControlledPaddleRuntime(Paddle paddle)
    {
        return paddle != null
            && (paddle == BottomPlayerPaddle || paddle == TopPlayerPaddle);
    }

    /// <summary>
    /// Example: Red in LocalPvP or OnlinePvP maps to TopPlayerPaddle, and in any other mode to
    /// AiPaddle. Blue always maps to the bottom paddle, and Neutral or any other faction gives
    /// null.
    /// </summary>
    internal Paddle GetPaddleForFactionRuntime(BrickFaction faction)
    {
        return faction switch
        {
            BrickFaction.Blue => BottomPlayerPaddle,
            BrickFaction.Red => UsesTopPlayerPaddle ? TopPlayerPaddle : AiPaddle,
            _ => null
        };
    }

    /// <summary>
    /// These setters only store values and raise nothing. Listeners hear about a match ending only
    /// through NotifyMatchEnded.
    /// </summary>
    internal void SetMatchState(GameState updatedState)
    {
        currentState = updatedState;
    }

    internal void SetPlayerModeState(PlayerMode updatedPlayerMode)
    {
        playerMode = updatedPlayerMode;
    }

    internal void SetGameTypeState(GameType updatedGameType)
    {
        gameType = updatedGameType;
    }

    internal void SetBoardTypeState(BoardType updatedBoardType)
    {
        boardType = updatedBoardType;
    }

    internal void SetAIDifficultyState(AIDifficulty updatedDifficulty)
    {
        aiDifficulty = updatedDifficulty;
    }

    internal void SetWinningFaction(BrickFaction updatedWinningFaction)
    {
        winningFaction = updatedWinningFaction;
    }

    internal void SetMatchActiveState(bool matchActive)
    {
        isMatchActive = matchActive;
    }

    internal void NotifyMatchEnded(BrickFaction faction)
    {
        // With no subscribers, nothing happens.
        MatchEnded?.Invoke(faction);
    }

    internal void RefreshPresentationState()
    {
        presentationCoordinator?.RefreshPresentation(false);
    }
}
