/*
 * Connects the local networking services and gameplay drivers to one another and to the scene's
 * runtime objects, and starts or clears the host's data-only simulation. WireServices runs on
 * Awake and again on every OnEnable, so on first activation it runs twice. The Set methods shown
 * for the playback service, input adapter, launch driver and projectile presenter drop the old
 * subscription before adding a new one. Input flows from the local loop to the playback service,
 * then the gameplay adapter, then the paddle and launch drivers. Ball, paddle and brick arrays are
 * wrapped in one bindings object that is pushed to both the snapshot service and the apply driver
 * whenever they change.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Wires local input to the network timeline for one deterministic tick.
/// </summary>
[RequireComponent(typeof(NetworkLocalInputSampler))]
public sealed class NetworkLocalBootstrap : MonoBehaviour
{
    [Header("Core")]
    [SerializeField] ServeCoordinator serveCoordinator;
    [SerializeField] LocalInputRouter localInputRouter;
    /// <summary>
    /// Reassigned on each WireServices call from ComponentResolver.ResolveFromSelfOrParents, which
    /// is given the current value.
    /// </summary>
    [SerializeField] NetworkSessionController sessionController;

    [Header("Networking Services")]
    [SerializeField] NetworkSimulationClock simulationClock;
    [SerializeField] NetworkSnapshotService snapshotService;
    [SerializeField] NetworkLocalLoop localLoop;
    [SerializeField] NetworkInputPlaybackService inputPlaybackService;
    [SerializeField] NetworkGameplayInputAdapter gameplayInputAdapter;
    [SerializeField] NetworkLocalInputSampler localInputSampler;

    [Header("Gameplay Drivers")]
    [SerializeField] NetworkPaddleInputDriver paddleInputDriver;
    [SerializeField] NetworkLaunchInputDriver launchInputDriver;
    [SerializeField] NetworkSnapshotApplyDriver snapshotApplyDriver;
    [SerializeField] NetworkAbilityProjectilePresenter projectilePresenter;

    [Header("Runtime Objects")]
    [SerializeField] Ball[] balls;
    [SerializeField] Paddle[] paddles;
    [SerializeField] Brick[] bricks;


    // ------- СВОЙСТВА -------
    public bool IsUsingDataOnlySimulation => localLoop && localLoop.IsUsingDataOnlySimulation;

    public bool TryConsumeMatchResult(out BrickFaction winningFaction)
    {
        // The result stays Neutral when there is no loop or no result is available.
        winningFaction = BrickFaction.Neutral;
        return localLoop && localLoop.TryConsumeMatchResult(out winningFaction);
    }

    void Awake() => WireServices();

    void OnEnable() => WireServices();

    /// <summary>
    /// Wires all local data services and drivers in the required order.
    /// </summary>
    public void WireServices()
    {
        sessionController = ComponentResolver.ResolveFromSelfOrParents(this, sessionController);

        // The loop gets its clock, snapshot service and presenter before anything is subscribed to
        // it.
        if (localLoop)
        {
            localLoop.SetServices(simulationClock, snapshotService);
            localLoop.SetProjectilePresenter(projectilePresenter);
        }

        // The order follows the event chain: each receiver is given the component it listens to,
        // and a missing component is passed on as null, which leaves that receiver unsubscribed.
        if (inputPlaybackService)
            inputPlaybackService.SetLocalLoop(localLoop);

        if (gameplayInputAdapter)
            gameplayInputAdapter.SetInputPlaybackService(inputPlaybackService);

        // The sampler is given the router, the clock and the loop together.
        if (localInputSampler)
            localInputSampler.SetServices(localInputRouter, simulationClock, localLoop);

        if (paddleInputDriver)
            paddleInputDriver.SetInputAdapter(gameplayInputAdapter);

        if (launchInputDriver)
        {
            // The launch driver listens to the adapter for launch samples and forwards them to the
            // serve coordinator.
            launchInputDriver.SetInputAdapter(gameplayInputAdapter);
            launchInputDriver.SetServeCoordinator(serveCoordinator);
        }

        if (snapshotApplyDriver)
            snapshotApplyDriver.SetSnapshotService(snapshotService);

        // Running this last pushes the current object arrays to services that have just been
        // wired.
        ConfigureRuntimeObjects();
    }

    // Initializes only the server-owned local data fixture. The caller remains
    // responsible for the one tick callback that may drive that timeline.
    /// <summary>
    /// Starts only the host's authority-owned local data simulation.
    /// </summary>
    public bool ConfigureAuthoritativeSimulation()
    {
        // False means a required reference is missing; true from the client branch means
        // configuration succeeded with no simulation to run.
        if (!localLoop || !sessionController || !simulationClock)
            return false;

        NetworkSessionConfig sessionConfig = sessionController.SessionConfig;
        // Non-authority peers clear any authoritative simulation left over and report success.
        if (!sessionController.IsAuthority)
        {
            localLoop.ClearAuthoritativeSimulation();
            return true;
        }

        // Copies the session settings field by field; bot configs go through ResolveBotConfigs
        // instead of being copied directly.
        var serverConfig = new ServerSessionConfig
        {
            sessionId = sessionConfig.sessionId,
            playerMode = sessionConfig.playerMode,
            gameType = sessionConfig.gameType,
            boardType = sessionConfig.boardType,
            maxPlayers = sessionConfig.maxPlayers,
            tickRate = sessionConfig.tickRate,
            snapshotRate = sessionConfig.snapshotRate,
            matchSeed = sessionConfig.matchSeed,
            bottomPlayerTicket = sessionConfig.bottomPlayerTicket,
            topPlayerTicket = sessionConfig.topPlayerTicket,
            botConfigs = ResolveBotConfigs(sessionConfig),
            bottomManualAbilityKind = sessionConfig.bottomManualAbilityKind,
            topManualAbilityKind = sessionConfig.topManualAbilityKind,
            bottomWardenVisuals = sessionConfig.bottomWardenVisuals,
            topWardenVisuals = sessionConfig.topWardenVisuals,
            bottomBrickVisuals = sessionConfig.bottomBrickVisuals,
            topBrickVisuals = sessionConfig.topBrickVisuals,
            bottomBreakerVisuals = sessionConfig.bottomBreakerVisuals,
            topBreakerVisuals = sessionConfig.topBreakerVisuals,
            bottomFalloutVisuals = sessionConfig.bottomFalloutVisuals,
            topFalloutVisuals = sessionConfig.topFalloutVisuals,
            bottomFieldVisuals = sessionConfig.bottomFieldVisuals,
            topFieldVisuals = sessionConfig.topFieldVisuals
        };
        // The simulation starts at the clock's current tick, not at zero.
        localLoop.ConfigureAuthoritativeSimulation(serverConfig, simulationClock.CurrentTick);

        // Reports whether the loop actually ended up running the data-only simulation.
        return localLoop.IsUsingDataOnlySimulation;
    }

    /// <summary>
    /// Stops tick advance without destroying prepared networking services.
    /// </summary>
    public void StopSimulationTickProcessing()
    {
        // The loop and its services are left in place, so processing can be enabled again later.
        if (localLoop)
            localLoop.SetTickProcessingEnabled(false);
    }

    // ------- ПУБЛИЧНЫЕ МЕТОДЫ -------
    public void SetRuntimeObjects(Ball[] updatedBalls, Paddle[] updatedPaddles, Brick[] updatedBricks)
    {
        balls = updatedBalls;
        paddles = updatedPaddles;
        bricks = updatedBricks;
        // Each replacement immediately rebuilds and pushes new bindings.
        ConfigureRuntimeObjects();
    }

    public void SetPlayerPaddles(Paddle bottomPaddle, Paddle topPaddle)
    {
        // Null paddles are passed through, which is how ResetRuntimeObjects detaches them.
        if (paddleInputDriver)
            paddleInputDriver.SetPaddles(bottomPaddle, topPaddle);
    }

    public void ResetRuntimeObjects()
    {
        // The simulation is cleared before its objects are detached.
        if (localLoop)
            localLoop.ClearAuthoritativeSimulation();

        // Empty arrays are passed rather than null, so the bindings hold zero objects.
        SetRuntimeObjects(Array.Empty<Ball>(), Array.Empty<Paddle>(), Array.Empty<Brick>());
        SetPlayerPaddles(null, null);
    }

    void ConfigureRuntimeObjects()
    {
        // One bindings instance is shared by both receivers.
        var bindings = new NetworkSnapshotObjectBindings
        {
            balls = balls,
            paddles = paddles,
            bricks = bricks
        };

        if (snapshotService)
            snapshotService.AttachObjectBindings(bindings);

        if (snapshotApplyDriver)
            snapshotApplyDriver.AttachObjectBindings(bindings);
    }

    static ServerBotConfig[] ResolveBotConfigs(NetworkSessionConfig config)
    {
        // Explicit bot configs take precedence; the pattern rejects both null and empty arrays.
        if (config.botConfigs is { Length: > 0 })
            return config.botConfigs;

        // Only PvAI gets a default bot; every other mode gets an empty array.
        if (config.playerMode != PlayerMode.PvAI)
            return Array.Empty<ServerBotConfig>();

        return new[]
        {
            new ServerBotConfig
            {
                // The default bot takes the Top slot, and its warden comes from the top player's
                // manual ability.
                playerSlot = NetworkPlayerSlot.Top,
                playerId = "local-ai",
                fixedElo = 1000,
                behaviourVersion = "local-default",
                wardenId = ResolveWardenId(config.topManualAbilityKind),
                behaviour = ServerBotBehaviourSettings.CreateDefault()
            }
        };
    }

    /// <summary>
    /// Any kind not listed, including unknown values, maps to "equalizer".
    /// </summary>
    static string ResolveWardenId(WardenAbilityKind abilityKind) => abilityKind switch
    {
        WardenAbilityKind.Missile => "missile",
        WardenAbilityKind.Barrage => "barrage",
        WardenAbilityKind.Capture => "capture",
        WardenAbilityKind.Disrupt => "disruptor",
        _ => "equalizer"
    };
}
