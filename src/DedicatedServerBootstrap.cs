/*
 * Decides at startup whether this server process should run, resolves its port and process
 * settings from command-line arguments, environment variables and inspector defaults, and hands
 * the process to the session coordinator. Start triggers the work when batch-mode auto-start is on
 * or a direct-session request is present, and a flag keeps it to one successful start per
 * instance. In direct-session mode, one or several preset two-player sessions are built from flags
 * or indexed variables, checked for unique ids, started one by one, and their connect strings are
 * logged. Otherwise the runtime service, when present, receives the process config for normal
 * hosting. Most setting lookups share one precedence: a matching command-line argument, then a
 * non-blank environment variable, then a built-in default.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Boots the dedicated server once per instance. A "direct session" request (the --direct-session
/// argument or the IXLETOR_DIRECT_SESSION variable) opens preset local matches straight away.
/// Otherwise, in batch mode, the process is handed to the runtime service for normal hosting.
/// </summary>
public sealed class DedicatedServerBootstrap : MonoBehaviour
{
    /// <summary>
    /// Names of the environment variables read as the second source for each setting. The
    /// single-session names here are used only when no indexed session config is requested; indexed
    /// sessions build their own names from the session index instead.
    /// </summary>
    private const string DirectSessionEnvironmentVariable = "IXLETOR_DIRECT_SESSION";
    private const string DirectSessionCountEnvironmentVariable = "IXLETOR_DIRECT_SESSION_COUNT";
    private const string SessionIdEnvironmentVariable = "IXLETOR_SESSION_ID";
    private const string BottomPlayerIdEnvironmentVariable = "IXLETOR_BOTTOM_PLAYER_ID";
    private const string BottomPlayerTokenEnvironmentVariable = "IXLETOR_BOTTOM_PLAYER_TOKEN";
    private const string TopPlayerIdEnvironmentVariable = "IXLETOR_TOP_PLAYER_ID";
    private const string TopPlayerTokenEnvironmentVariable = "IXLETOR_TOP_PLAYER_TOKEN";
    private const string BottomManualAbilityKindEnvironmentVariable = "IXLETOR_BOTTOM_MANUAL_ABILITY_KIND";
    private const string TopManualAbilityKindEnvironmentVariable = "IXLETOR_TOP_MANUAL_ABILITY_KIND";
    private const string GameTypeEnvironmentVariable = "IXLETOR_GAME_TYPE";
    private const string SnapshotRateEnvironmentVariable = "IXLETOR_SNAPSHOT_RATE";
    private const string MatchSeedEnvironmentVariable = "IXLETOR_MATCH_SEED";
    /// <summary>
    /// After the command line, the port variables are tried in this order: this one first, then the
    /// fallback below.
    /// </summary>
    private const string DefaultPortEnvironmentVariable = "PORT";
    private const string FallbackPortEnvironmentVariable = "GAME_PORT";
    private const string ServerNameEnvironmentVariable = "IXLETOR_SERVER_NAME";
    private const string ServerProviderEnvironmentVariable = "IXLETOR_PROVIDER";
    private const string ServerRegionEnvironmentVariable = "IXLETOR_REGION";

    /// <summary>
    /// Passed through ComponentResolver in Awake and OnValidate. The coordinator and session
    /// controller must be non-null for startup to proceed, while the runtime service is optional.
    /// </summary>
    [Header("References")]
    [SerializeField]
    private DedicatedServerSessionCoordinator dedicatedServerSessionCoordinator;

    [SerializeField]
    private DedicatedServerRuntimeService dedicatedServerRuntimeService;

    [SerializeField]
    private NetworkSessionController sessionController;

    [Header("Defaults")]
    [SerializeField]
    private bool autoStartInBatchMode = true;

    /// <summary>
    /// Last-resort port, used only when no --port= or port= argument parses and neither PORT nor
    /// GAME_PORT parses as a ushort.
    /// </summary>
    [SerializeField]
    private ushort defaultServerPort = 7777;

    /// <summary>
    /// A zero here is replaced by 1 in ResolveProcessConfig, and the value is raised to the number
    /// of direct sessions when that is larger.
    /// </summary>
    [SerializeField]
    private byte defaultMaxSessions = 1;

    /// <summary>
    /// A zero here is replaced by 2 in ResolveProcessConfig; direct session configs set their own
    /// maxPlayers to 2 regardless of this value.
    /// </summary>
    [SerializeField]
    private byte defaultMaxPlayers = 2;

    /// <summary>
    /// These components must sit on this same GameObject, because the check uses GetComponent and
    /// does not search parents. Those that are Behaviours must also be enabled, and any miss makes
    /// ValidateReferences fail and blocks startup.
    /// </summary>
    private static readonly Type[] RequiredServerComponentTypes =
    {
        typeof(NetworkSessionController),
        typeof(DirectTransportService),
        typeof(NetworkSimulationClock),
        typeof(ServerHost),
        typeof(DedicatedServerSessionCoordinator),
        typeof(DedicatedServerRuntimeService),
        typeof(DedicatedServerRegistrationService),
        typeof(DedicatedServerOnlineGameplayBridge),
        typeof(DedicatedServerOnlineSessionBridge)
    };

    /// <summary>
    /// Set only from the coordinator's return value. After a successful start it blocks every
    /// further attempt, even if the direct sessions that follow fail to start.
    /// </summary>
    private bool hasStartedServerProcess;
    /// <summary>
    /// Limits the component-validation summary to one log line per instance. The error line for
    /// missing components is still written on every failed check.
    /// </summary>
    private bool hasLoggedComponentValidation;

    private void Awake()
    {
        // Validation runs here only for early logging and its result is ignored.
        // StartDedicatedServerProcess validates again before anything starts.
        ResolveReferences();
        ValidateReferences();
        
        // Check that runtime service is present
        if (Application.isBatchMode && dedicatedServerRuntimeService == null)
        {
            // This is only a warning: without the runtime service the process can still start, but
            // the non-direct path skips StartServerRuntime.
            Debug.LogWarning("[DedicatedServerBootstrap] Runtime service is not set. Server will not register with proxy.");
        }
    }

    private void OnValidate()
    {
        // Runs the same reference resolution in the editor whenever inspector values change.
        ResolveReferences();
    }

    private void Start()
    {
        // A direct-session request starts the server even outside batch mode and even when
        // autoStartInBatchMode is off.
        bool hasDirectSessionStartupRequest = HasDirectSessionStartupRequest();
        bool shouldAutoStartBatchServer = autoStartInBatchMode && Application.isBatchMode;

        // Example: an editor run without the --direct-session argument or a truthy direct-session
        // variable returns here, because batch mode is false there.
        if (hasStartedServerProcess || (!shouldAutoStartBatchServer && !hasDirectSessionStartupRequest))
        {
            return;
        }

        StartDedicatedServerProcess(hasDirectSessionStartupRequest);
    }

    private void StartDedicatedServerProcess(bool shouldStartDirectSession)
    {
        if (hasStartedServerProcess)
        {
            return;
        }

        if (!ValidateReferences())
        {
            return;
        }

        // Defaults to an empty array so that its Length of 0 leaves maxSessions at its inspector
        // value when no direct sessions are requested.
        ServerSessionConfig[] directSessionConfigs = Array.Empty<ServerSessionConfig>();

        // Direct configs are resolved before the process config because their count can raise
        // maxSessions. Any invalid or duplicate config stops startup before the coordinator is
        // called.
        if (shouldStartDirectSession && !TryResolveDirectSessionConfigs(out directSessionConfigs))
        {
            Debug.LogError("[DedicatedServerBootstrap] Direct session startup was requested, but the session config was invalid.");
            return;
        }

        ushort serverPort = ResolveServerPort();

        DedicatedServerProcessConfig processConfig = ResolveProcessConfig(serverPort, directSessionConfigs.Length);

        Debug.Log(
            $"[DedicatedServerBootstrap] Starting dedicated server process. port={serverPort}, " +
            $"serverId={processConfig.serverId}, region={processConfig.region}, provider={processConfig.provider}, " +
            $"maxSessions={processConfig.maxSessions}, maxPlayers={processConfig.maxPlayers}, tickRate={processConfig.tickRate}");

        // The server process is started first, and sessions are assigned only once this returns
        // true.
        hasStartedServerProcess = dedicatedServerSessionCoordinator.StartDedicatedServerProcess(serverPort, processConfig);

        if (!hasStartedServerProcess)
        {
            Debug.LogError("[DedicatedServerBootstrap] Dedicated server process failed to start.");
            return;
        }

        // Direct mode never starts the runtime service, so these sessions are not handed to normal
        // hosting.
        if (shouldStartDirectSession)
        {
            StartDirectAssignedSessions(serverPort, directSessionConfigs);
            return;
        }

        // The runtime service is optional; without it the process keeps running but
        // StartServerRuntime is skipped.
        if (dedicatedServerRuntimeService != null)
        {
            dedicatedServerRuntimeService.StartServerRuntime(processConfig);
        }
    }

    private bool ValidateReferences()
    {
        // Every check runs and logs even after an earlier one fails, so a single call reports all
        // missing pieces together. The runtime service is not required here.
        bool hasRequiredServerComponents = ValidateRequiredServerComponents();

        if (dedicatedServerSessionCoordinator == null)
        {
            Debug.LogError("[DedicatedServerBootstrap] Missing dedicatedServerSessionCoordinator reference.");
            hasRequiredServerComponents = false;
        }

        if (sessionController == null)
        {
            Debug.LogError("[DedicatedServerBootstrap] Missing sessionController reference.");
            hasRequiredServerComponents = false;
        }

        return hasRequiredServerComponents;
    }

    private bool ValidateRequiredServerComponents()
    {
        List<string> missingComponentNames = new List<string>();

        foreach (Type requiredComponentType in RequiredServerComponentTypes)
        {
            // Looked up on this GameObject only, one component per required type.
            Component requiredComponent = GetComponent(requiredComponentType);

            if (requiredComponent == null)
            {
                missingComponentNames.Add(requiredComponentType.Name);
                continue;
            }

            // A component that is not a Behaviour has no enabled flag, so it passes as soon as it
            // is present.
            Behaviour requiredBehaviour = requiredComponent as Behaviour;

            if (requiredBehaviour != null && !requiredBehaviour.enabled)
            {
                missingComponentNames.Add($"{requiredComponentType.Name} (disabled)");
            }
        }

        bool hasAllRequiredComponents = missingComponentNames.Count == 0;

        // The summary lists every required type name and is written only on the first call. The
        // error below is repeated each time validation fails.
        if (!hasLoggedComponentValidation)
        {
            string requiredComponentNames = string.Join(", ", Array.ConvertAll(
                RequiredServerComponentTypes,
                (Type componentType) => componentType.Name));

            string missingNames = hasAllRequiredComponents
                ? "none"
                : string.Join(", ", missingComponentNames);

            Debug.Log(
                $"[DedicatedServerBootstrap] Component validation. result={(hasAllRequiredComponents ? "passed" : "failed")}, " +
                $"required=[{requiredComponentNames}], missing=[{missingNames}]");

            hasLoggedComponentValidation = true;
        }

        if (!hasAllRequiredComponents)
        {
            Debug.LogError($"[DedicatedServerBootstrap] Missing required server components: {string.Join(", ", missingComponentNames)}.");
        }

        return hasAllRequiredComponents;
    }

    private void ResolveReferences()
    {
        // Each serialized field is overwritten with whatever the resolver returns for it.
        dedicatedServerSessionCoordinator = ComponentResolver.ResolveFromSelfOrParents(this, dedicatedServerSessionCoordinator);
        dedicatedServerRuntimeService = ComponentResolver.ResolveFromSelfOrParents(this, dedicatedServerRuntimeService);
        sessionController = ComponentResolver.ResolveFromSelfOrParents(this, sessionController);
    }

    private ushort ResolveServerPort()
    {
        // Precedence is the first command-line argument that parses, then PORT, then GAME_PORT,
        // then defaultServerPort.
        string[] commandLineArguments = Environment.GetCommandLineArgs();

        for (int argumentIndex = 0; argumentIndex < commandLineArguments.Length; argumentIndex++)
        {
            // An argument with a bad value, such as --port=70000 (above the ushort maximum of
            // 65535), returns false, and the scan moves on to later arguments.
            if (TryParseCommandLinePort(commandLineArguments[argumentIndex], out ushort commandLinePort))
            {
                return commandLinePort;
            }
        }

        if (TryParseEnvironmentPort(DefaultPortEnvironmentVariable, out ushort environmentPort))
        {
            return environmentPort;
        }

        if (TryParseEnvironmentPort(FallbackPortEnvironmentVariable, out ushort fallbackEnvironmentPort))
        {
            return fallbackEnvironmentPort;
        }

        return defaultServerPort;
    }

    private static bool TryParseCommandLinePort(string argument, out ushort port)
    {
        port = 0;

        if (string.IsNullOrWhiteSpace(argument))
        {
            return false;
        }

        // The prefix is matched case-insensitively, so --PORT=8000 gives 8000. Everything after
        // the prefix must parse as a whole ushort.
        if (argument.StartsWith("--port=", StringComparison.OrdinalIgnoreCase))
        {
            string value = argument["--port=".Length..];
            return ushort.TryParse(value, out port);
        }

        // A bare port= form is also accepted. --port= does not start with it, so the two checks
        // never both apply to one argument.
        if (argument.StartsWith("port=", StringComparison.OrdinalIgnoreCase))
        {
            string value = argument["port=".Length..];
            return ushort.TryParse(value, out port);
        }

        return false;
    }

    private static bool TryParseEnvironmentPort(string variableName, out ushort port)
    {
        port = 0;

        string value = Environment.GetEnvironmentVariable(variableName);

        // A blank or unset variable falls through to the next source instead of failing the
        // lookup.
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        return ushort.TryParse(value, out port);
    }

    private void StartDirectAssignedSessions(ushort port, ServerSessionConfig[] sessionConfigs)
    {
        // Guard for an empty array; it stops before any session is assigned.
        if (sessionConfigs == null || sessionConfigs.Length == 0)
        {
            Debug.LogError("[DedicatedServerBootstrap] Direct session startup was requested, but no session configs were resolved.");
            return;
        }

        for (int sessionIndex = 0; sessionIndex < sessionConfigs.Length; sessionIndex++)
        {
            ServerSessionConfig sessionConfig = sessionConfigs[sessionIndex];

            // Sessions start in array order, and the loop stops at the first failure. Earlier
            // sessions are left running and later ones are never started.
            if (!dedicatedServerSessionCoordinator.StartAssignedSession(sessionConfig))
            {
                Debug.LogError(
                    "[DedicatedServerBootstrap] Direct assigned session failed to start. " +
                    $"sessionId={sessionConfig.sessionId}");

                return;
            }

            Debug.Log(
                "[DedicatedServerBootstrap] Direct assigned session started. " +
                $"sessionId={sessionConfig.sessionId}, " +
                $"bottomConnect=127.0.0.1:{port}|{sessionConfig.sessionId}|{sessionConfig.bottomPlayerTicket.playerId}|{sessionConfig.bottomPlayerTicket.playerToken}, " +
                $"topConnect=127.0.0.1:{port}|{sessionConfig.sessionId}|{sessionConfig.topPlayerTicket.playerId}|{sessionConfig.topPlayerTicket.playerToken}");
        }
    }

    private bool HasDirectSessionStartupRequest()
    {
        string[] commandLineArguments = Environment.GetCommandLineArgs();

        for (int argumentIndex = 0; argumentIndex < commandLineArguments.Length; argumentIndex++)
        {
            string commandLineArgument = commandLineArguments[argumentIndex];

            // The flag must match a whole argument, case-insensitively, so a value form such as
            // --direct-session=1 does not count here.
            if (string.Equals(commandLineArgument, "--direct-session", StringComparison.OrdinalIgnoreCase)
                || string.Equals(commandLineArgument, "direct-session", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // Without the flag, the variable must be 1, true or yes for a direct session to be
        // requested.
        return IsTruthy(Environment.GetEnvironmentVariable(DirectSessionEnvironmentVariable));
    }

    private bool TryResolveDirectSessionConfigs(out ServerSessionConfig[] sessionConfigs)
    {
        string[] commandLineArguments = Environment.GetCommandLineArgs();

        // Falls back to 60 when the session controller is missing. TryBuildDirectSessionConfig
        // applies the same 60 when this value is 0.
        byte defaultTickRate = sessionController ? sessionController.SessionConfig.tickRate : (byte)60;

        int requestedSessionCount = ResolveDirectSessionCount(commandLineArguments);
        // Indexed mode is chosen when a count above 1 is requested, or when a session-0 id is
        // given by flag or variable. A count of exactly 1 with no session-0 id stays in single
        // mode.
        bool hasIndexedSessionConfig = requestedSessionCount > 1 || HasIndexedDirectSessionConfig(commandLineArguments);

        if (hasIndexedSessionConfig)
        {
            return TryResolveIndexedDirectSessionConfigs(
                commandLineArguments,
                defaultTickRate,
                requestedSessionCount,
                out sessionConfigs);
        }

        if (!TryResolveSingleDirectSessionConfig(commandLineArguments, defaultTickRate, out ServerSessionConfig sessionConfig))
        {
            sessionConfigs = Array.Empty<ServerSessionConfig>();
            return false;
        }

        sessionConfigs = new[]
        {
            sessionConfig
        };

        // With only one config the duplicate check always reports none, so success here depends
        // only on the build step.
        return !HasDuplicateSessionIds(sessionConfigs);
    }

    private static bool TryResolveSingleDirectSessionConfig(
        string[] commandLineArguments,
        byte defaultTickRate,
        out ServerSessionConfig sessionConfig)
    {
        // Each value comes from its --name= flag, else its variable, else a local default. A bare
        // --direct-session therefore yields a complete session with ids such as local-session and
        // local-bottom.
        string sessionId =
            ResolveCommandLineOrEnvironmentValue(
                commandLineArguments,
                "--session-id=",
                SessionIdEnvironmentVariable,
                "local-session");

        string bottomPlayerId =
            ResolveCommandLineOrEnvironmentValue(
                commandLineArguments,
                "--bottom-player-id=",
                BottomPlayerIdEnvironmentVariable,
                "local-bottom");

        string bottomPlayerToken =
            ResolveCommandLineOrEnvironmentValue(
                commandLineArguments,
                "--bottom-player-token=",
                BottomPlayerTokenEnvironmentVariable,
                "local-bottom-token");

        string topPlayerId =
            ResolveCommandLineOrEnvironmentValue(
                commandLineArguments,
                "--top-player-id=",
                TopPlayerIdEnvironmentVariable,
                "local-top");

        string topPlayerToken =
            ResolveCommandLineOrEnvironmentValue(
                commandLineArguments,
                "--top-player-token=",
                TopPlayerTokenEnvironmentVariable,
                "local-top-token");

        string gameTypeValue =
            ResolveCommandLineOrEnvironmentValue(
                commandLineArguments,
                "--game-type=",
                GameTypeEnvironmentVariable,
                "SingleBall");

        string snapshotRateValue =
            ResolveCommandLineOrEnvironmentValue(
                commandLineArguments,
                "--snapshot-rate=",
                SnapshotRateEnvironmentVariable,
                "30");

        // The seed defaults to 1 here, whereas indexed sessions default to their index plus one.
        string matchSeedValue =
            ResolveCommandLineOrEnvironmentValue(
                commandLineArguments,
                "--match-seed=",
                MatchSeedEnvironmentVariable,
                "1");

        string bottomManualAbilityKindValue =
            ResolveCommandLineOrEnvironmentValue(
                commandLineArguments,
                "--bottom-manual-ability-kind=",
                BottomManualAbilityKindEnvironmentVariable,
                nameof(WardenAbilityKind.Equaliser));

        string topManualAbilityKindValue =
            ResolveCommandLineOrEnvironmentValue(
                commandLineArguments,
                "--top-manual-ability-kind=",
                TopManualAbilityKindEnvironmentVariable,
                nameof(WardenAbilityKind.Equaliser));

        // A flag given with an empty value, such as --bottom-player-id=, is returned as empty
        // rather than falling back to the variable or default. The blank check in the build then
        // makes the whole direct startup fail.
        if (!TryBuildDirectSessionConfig(
                sessionId,
                bottomPlayerId,
                bottomPlayerToken,
                topPlayerId,
                topPlayerToken,
                gameTypeValue,
                snapshotRateValue,
                matchSeedValue,
                bottomManualAbilityKindValue,
                topManualAbilityKindValue,
                defaultTickRate,
                out sessionConfig))
        {
            return false;
        }

        return true;
    }

    private static bool TryResolveIndexedDirectSessionConfigs(
        string[] commandLineArguments,
        byte defaultTickRate,
        int requestedSessionCount,
        out ServerSessionConfig[] sessionConfigs)
    {
        // A positive requested count wins even if fewer indexed ids exist, and the missing
        // sessions take generated defaults. Otherwise the count comes from contiguous session ids
        // starting at index 0.
        int sessionCount = requestedSessionCount > 0
            ? requestedSessionCount
            : CountIndexedDirectSessions(commandLineArguments);

        // Guard for a zero count, which leaves the caller with an empty array and a failure
        // result.
        if (sessionCount <= 0)
        {
            sessionConfigs = Array.Empty<ServerSessionConfig>();
            return false;
        }

        ServerSessionConfig[] resolvedSessionConfigs = new ServerSessionConfig[sessionCount];

        for (int sessionIndex = 0; sessionIndex < sessionCount; sessionIndex++)
        {
            // Names are built per index, so index 2 reads the --session-2-id= flag and the
            // _SESSION_2_ID variable.
            string sessionPrefix = $"session-{sessionIndex}";
            string environmentPrefix = $"IXLETOR_SESSION_{sessionIndex}_";

            // Defaults number sessions from 01 with two digits, so index 0 becomes
            // local-session-01 and index 9 becomes local-session-10, and generated ids stay
            // distinct.
            string sessionId =
                ResolveCommandLineOrEnvironmentValue(
                    commandLineArguments,
                    $"--{sessionPrefix}-id=",
                    environmentPrefix + "ID",
                    $"local-session-{sessionIndex + 1:00}");

            string bottomPlayerId =
                ResolveCommandLineOrEnvironmentValue(
                    commandLineArguments,
                    $"--{sessionPrefix}-bottom-player-id=",
                    environmentPrefix + "BOTTOM_PLAYER_ID",
                    $"local-bottom-{sessionIndex + 1:00}");

            string bottomPlayerToken =
                ResolveCommandLineOrEnvironmentValue(
                    commandLineArguments,
                    $"--{sessionPrefix}-bottom-player-token=",
                    environmentPrefix + "BOTTOM_PLAYER_TOKEN",
                    $"local-bottom-token-{sessionIndex + 1:00}");

            string topPlayerId =
                ResolveCommandLineOrEnvironmentValue(
                    commandLineArguments,
                    $"--{sessionPrefix}-top-player-id=",
                    environmentPrefix + "TOP_PLAYER_ID",
                    $"local-top-{sessionIndex + 1:00}");

            string topPlayerToken =
                ResolveCommandLineOrEnvironmentValue(
                    commandLineArguments,
                    $"--{sessionPrefix}-top-player-token=",
                    environmentPrefix + "TOP_PLAYER_TOKEN",
                    $"local-top-token-{sessionIndex + 1:00}");

            string gameTypeValue =
                ResolveCommandLineOrEnvironmentValue(
                    commandLineArguments,
                    $"--{sessionPrefix}-game-type=",
                    environmentPrefix + "GAME_TYPE",
                    nameof(GameType.SingleBall));

            string snapshotRateValue =
                ResolveCommandLineOrEnvironmentValue(
                    commandLineArguments,
                    $"--{sessionPrefix}-snapshot-rate=",
                    environmentPrefix + "SNAPSHOT_RATE",
                    "30");

            string matchSeedValue =
                ResolveCommandLineOrEnvironmentValue(
                    commandLineArguments,
                    $"--{sessionPrefix}-match-seed=",
                    environmentPrefix + "MATCH_SEED",
                    (sessionIndex + 1).ToString());

            string bottomManualAbilityKindValue =
                ResolveCommandLineOrEnvironmentValue(
                    commandLineArguments,
                    $"--{sessionPrefix}-bottom-manual-ability-kind=",
                    environmentPrefix + "BOTTOM_MANUAL_ABILITY_KIND",
                    nameof(WardenAbilityKind.Equaliser));

            string topManualAbilityKindValue =
                ResolveCommandLineOrEnvironmentValue(
                    commandLineArguments,
                    $"--{sessionPrefix}-top-manual-ability-kind=",
                    environmentPrefix + "TOP_MANUAL_ABILITY_KIND",
                    nameof(WardenAbilityKind.Equaliser));

            // One invalid session fails the whole set, and none of the already resolved configs
            // are returned.
            if (!TryBuildDirectSessionConfig(
                    sessionId,
                    bottomPlayerId,
                    bottomPlayerToken,
                    topPlayerId,
                    topPlayerToken,
                    gameTypeValue,
                    snapshotRateValue,
                    matchSeedValue,
                    bottomManualAbilityKindValue,
                    topManualAbilityKindValue,
                    defaultTickRate,
                    out ServerSessionConfig sessionConfig))
            {
                sessionConfigs = Array.Empty<ServerSessionConfig>();
                return false;
            }

            resolvedSessionConfigs[sessionIndex] = sessionConfig;
        }

        // The array is handed out even when duplicates are found, but the false result makes
        // StartDedicatedServerProcess stop before it uses the array.
        sessionConfigs = resolvedSessionConfigs;
        return !HasDuplicateSessionIds(resolvedSessionConfigs);
    }

    private static bool TryBuildDirectSessionConfig(
        string sessionId,
        string bottomPlayerId,
        string bottomPlayerToken,
        string topPlayerId,
        string topPlayerToken,
        string gameTypeValue,
        string snapshotRateValue,
        string matchSeedValue,
        string bottomManualAbilityKindValue,
        string topManualAbilityKindValue,
        byte defaultTickRate,
        out ServerSessionConfig sessionConfig)
    {
        // Only these five identity strings are required; every other value has a fallback. A blank
        // id or token is therefore the only way the build can fail.
        if (string.IsNullOrWhiteSpace(sessionId)
            || string.IsNullOrWhiteSpace(bottomPlayerId)
            || string.IsNullOrWhiteSpace(bottomPlayerToken)
            || string.IsNullOrWhiteSpace(topPlayerId)
            || string.IsNullOrWhiteSpace(topPlayerToken))
        {
            sessionConfig = default;
            return false;
        }

        // Names are matched case-insensitively, and an unparsable name becomes SingleBall instead
        // of failing the build.
        if (!Enum.TryParse(gameTypeValue, ignoreCase: true, out GameType gameType))
        {
            gameType = GameType.SingleBall;
        }

        // The rate must parse as 1 to 255, so values such as '0', '300' or 'abc' all give 30.
        byte snapshotRate = byte.TryParse(snapshotRateValue, out byte parsedSnapshotRate) && parsedSnapshotRate > 0
            ? parsedSnapshotRate
            : (byte)30;

        // Any text that is not a uint, such as '-1', gives seed 1.
        uint matchSeed = uint.TryParse(matchSeedValue, out uint parsedMatchSeed)
            ? parsedMatchSeed
            : 1;

        WardenAbilityKind bottomManualAbilityKind =
            ParseManualAbilityKind(bottomManualAbilityKindValue);

        WardenAbilityKind topManualAbilityKind =
            ParseManualAbilityKind(topManualAbilityKindValue);

        // Every direct session is set up as online PvP for exactly two players, bottom and top.
        // Each player's ticket carries that player's slot, id and token.
        sessionConfig = new ServerSessionConfig
        {
            sessionId = sessionId,
            playerMode = PlayerMode.OnlinePvP,
            gameType = gameType,
            // Online PvP plays the Standard board, as AssignedSessionResponse falls back to.
            boardType = BoardType.Standard,
            maxPlayers = 2,
            tickRate = defaultTickRate > 0 ? defaultTickRate : (byte)60,
            snapshotRate = snapshotRate,
            matchSeed = matchSeed,
            bottomManualAbilityKind = bottomManualAbilityKind,
            topManualAbilityKind = topManualAbilityKind,
            bottomPlayerTicket = new NetworkPlayerConnectionTicket
            {
                playerSlot = NetworkPlayerSlot.Bottom,
                playerId = bottomPlayerId,
                playerToken = bottomPlayerToken
            },
            topPlayerTicket = new NetworkPlayerConnectionTicket
            {
                playerSlot = NetworkPlayerSlot.Top,
                playerId = topPlayerId,
                playerToken = topPlayerToken
            }
        };

        return true;
    }

    private static WardenAbilityKind ParseManualAbilityKind(string value)
    {
        // A numeric string is tried first and is accepted only when it matches a defined member.
        // Other text goes on to name parsing.
        if (byte.TryParse(value, out byte rawValue)
            && Enum.IsDefined(typeof(WardenAbilityKind), rawValue))
        {
            return (WardenAbilityKind)rawValue;
        }

        // Names are matched case-insensitively, and anything else falls back to Equaliser, so a
        // bad value never fails startup.
        if (Enum.TryParse(value, ignoreCase: true, out WardenAbilityKind parsedValue))
        {
            return parsedValue;
        }

        return WardenAbilityKind.Equaliser;
    }

    private static int ResolveDirectSessionCount(string[] commandLineArguments)
    {
        // The empty fallback makes the parse fail when neither source is set, which gives 0,
        // meaning no count was requested.
        string value = ResolveCommandLineOrEnvironmentValue(
            commandLineArguments,
            "--direct-session-count=",
            DirectSessionCountEnvironmentVariable,
            string.Empty);

        // Zero, negative or non-numeric counts all become 0; for example, '3' gives 3 and '-2'
        // gives 0.
        return int.TryParse(value, out int sessionCount) && sessionCount > 0
            ? sessionCount
            : 0;
    }

    private static bool HasIndexedDirectSessionConfig(string[] commandLineArguments)
    {
        // Only index 0 is checked, so a set that starts at session-1 is not detected as indexed.
        return HasCommandLineValue(commandLineArguments, "--session-0-id=")
            || !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("IXLETOR_SESSION_0_ID"));
    }

    private static int CountIndexedDirectSessions(string[] commandLineArguments)
    {
        int sessionCount = 0;

        // Counting stops at the first missing index: ids for indexes 0, 1 and 3 give a count of 2,
        // and index 3 is ignored.
        while (HasCommandLineValue(commandLineArguments, $"--session-{sessionCount}-id=")
               || !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable($"IXLETOR_SESSION_{sessionCount}_ID")))
        {
            sessionCount++;
        }

        return sessionCount;
    }

    private static bool HasDuplicateSessionIds(ServerSessionConfig[] sessionConfigs)
    {
        // Zero or one config cannot contain duplicates.
        if (sessionConfigs == null || sessionConfigs.Length < 2)
        {
            return false;
        }

        // The comparison is ordinal and case-sensitive, so 'Match' and 'match' count as different
        // ids.
        HashSet<string> sessionIds = new HashSet<string>(StringComparer.Ordinal);

        foreach (ServerSessionConfig sessionConfig in sessionConfigs)
        {
            // Blank ids are skipped rather than counted as duplicates of each other.
            if (string.IsNullOrWhiteSpace(sessionConfig.sessionId))
            {
                continue;
            }

            if (!sessionIds.Add(sessionConfig.sessionId))
            {
                return true;
            }
        }

        return false;
    }

    private DedicatedServerProcessConfig ResolveProcessConfig(ushort port, int directSessionCount = 0)
    {
        // Example: a default of 1 with three direct sessions gives 3, and 300 sessions are capped
        // at 255, the largest byte value.
        byte maxSessions = defaultMaxSessions > 0 ? defaultMaxSessions : (byte)1;

        if (directSessionCount > maxSessions)
        {
            maxSessions = (byte)Mathf.Min(directSessionCount, byte.MaxValue);
        }

        // The identity fields come only from the environment and are empty strings when unset.
        // tickRate is taken from the session controller as it stands, without the zero check that
        // direct session configs apply.
        return new DedicatedServerProcessConfig
        {
            serverId = ResolveEnvironmentValue(ServerNameEnvironmentVariable),
            region = ResolveEnvironmentValue(ServerRegionEnvironmentVariable),
            provider = ResolveEnvironmentValue(ServerProviderEnvironmentVariable),
            port = port,
            maxSessions = maxSessions,
            maxPlayers = defaultMaxPlayers > 0 ? defaultMaxPlayers : (byte)2,
            tickRate = sessionController ? sessionController.SessionConfig.tickRate : (byte)60
        };
    }

    private static string ResolveEnvironmentValue(
        string variableName,
        string fallbackVariableName = "")
    {
        string value = Environment.GetEnvironmentVariable(variableName);

        if (!string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        // With no fallback name, as in every call here, an unset or blank variable yields an empty
        // string and never null.
        return string.IsNullOrWhiteSpace(fallbackVariableName)
            ? string.Empty
            : Environment.GetEnvironmentVariable(fallbackVariableName) ?? string.Empty;
    }

    private static string ResolveCommandLineOrEnvironmentValue(
    string[] commandLineArguments,
    string commandLinePrefix,
    string environmentVariableName,
    string fallbackValue = "")
    {
        // The first argument with the prefix wins, compared case-insensitively. Its remainder is
        // returned raw, even when empty, so a flag always overrides the variable.
        foreach (string commandLineArgument in commandLineArguments)
        {
            if (!string.IsNullOrWhiteSpace(commandLineArgument)
                && commandLineArgument.StartsWith(commandLinePrefix, StringComparison.OrdinalIgnoreCase))
            {
                return commandLineArgument[commandLinePrefix.Length..];
            }
        }

        string environmentValue = Environment.GetEnvironmentVariable(environmentVariableName);

        // A blank variable counts as unset, and the fallback value is returned.
        return string.IsNullOrWhiteSpace(environmentValue)
            ? fallbackValue
            : environmentValue;
    }

    private static bool HasCommandLineValue(string[] commandLineArguments, string commandLinePrefix)
    {
        // This is only a presence test: a prefix with an empty value still counts, as the
        // indexed-session checks rely on.
        foreach (string commandLineArgument in commandLineArguments)
        {
            if (!string.IsNullOrWhiteSpace(commandLineArgument)
                && commandLineArgument.StartsWith(commandLinePrefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsTruthy(string value)
    {
        // Values are compared whole, so ' true' with a leading space, or 'on', both count as
        // false.
        return !string.IsNullOrWhiteSpace(value)
               && (string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase));
    }
}
