/*
 * Wraps Unity Gaming Services initialization, anonymous sign-in and Multiplayer sessions that run
 * over Relay. Creating or joining a session first leaves any previous one and ensures the player
 * is signed in. It then builds session options around a fresh RelayNetworkCaptureHandler and
 * converts the relay configuration that handler reports into a RelayConnectionInfo. The service
 * tracks one active session at a time. Failures are logged, raised through BootstrapFailed and
 * rethrown to the caller.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Multiplayer;

public sealed class RelayBootstrapService : MonoBehaviour
{
    /// <summary>
    /// Session type used both when creating and when joining a session.
    /// </summary>
    private const string SessionType = "BreakerRelay";

    [Header("Relay")]
    [SerializeField] private int maxConnections = 1;
    /// <summary>
    /// Parsed case-insensitively into a RelayProtocol by ResolveRelayProtocol.
    /// </summary>
    [SerializeField] private string connectionType = "dtls";
    [SerializeField] private bool initializeOnAwake;

    public event Action ServicesInitialized;
    public event Action SignedIn;
    public event Action<string> BootstrapFailed;

    private bool IsServicesInitialized =>
        UnityServices.State == ServicesInitializationState.Initialized;

    public bool IsSignedIn => AuthenticationService.Instance.IsSignedIn;

    private string PlayerId => AuthenticationService.Instance.PlayerId;

    private ISession ActiveSession { get; set; }

    /// <summary>
    /// Awake is async void, so nothing can await it. Failures are caught and reported here instead
    /// of escaping.
    /// </summary>
    private async void Awake()
    {
        if (!initializeOnAwake)
        {
            return;
        }

        try
        {
            await EnsureInitializedAndSignedInAsync();
        }
        catch (Exception exception)
        {
            ReportBootstrapFailure(exception);
        }
    }

    /// <summary>
    /// Each step runs only when needed, and its event fires only when that step actually ran.
    /// Initialization comes first because the authentication service depends on it.
    /// </summary>
    public async Task EnsureInitializedAndSignedInAsync()
    {
        if (!IsServicesInitialized)
        {
            await UnityServices.InitializeAsync();
            ServicesInitialized?.Invoke();
        }

        if (IsSignedIn)
        {
            return;
        }

        await AuthenticationService.Instance.SignInAnonymouslyAsync();
        SignedIn?.Invoke();
    }

    public async Task<RelayConnectionInfo> CreateHostSessionAsync()
    {
        try
        {
            // Any previous session is deleted or left first, so only one ActiveSession is tracked.
            await LeaveActiveSessionAsync();
            await EnsureInitializedAndSignedInAsync();

            RelayProtocol relayProtocol = ResolveRelayProtocol();
            // BuildConnectionInfo later reads this handler's LastConfiguration to get the relay
            // data.
            var networkHandler = new RelayNetworkCaptureHandler();
            var sessionOptions = new SessionOptions
            {
                Type = SessionType,
                Name = Guid.NewGuid().ToString("N"),
                MaxPlayers = maxConnections + 1
            }.WithNetworkOptions(new NetworkOptions
            {
                RelayProtocol = relayProtocol
            })
            .WithRelayNetwork(new RelayNetworkOptions(null, false))
            .WithNetworkHandler(networkHandler);

            IHostSession host = await MultiplayerService.Instance.CreateSessionAsync(sessionOptions);
            ActiveSession = host;

            return BuildConnectionInfo(host, networkHandler, isHost: true);
        }
        catch (Exception exception)
        {
            // The failure is reported and then rethrown, so callers such as
            // RelaySessionCoordinator still see the exception and can mark the session failed.
            ReportBootstrapFailure(exception);
            throw;
        }
    }

    public async Task<RelayConnectionInfo> JoinClientSessionAsync(string joinCode)
    {
        try
        {
            await LeaveActiveSessionAsync();
            await EnsureInitializedAndSignedInAsync();

            // Trims and upper-cases the code, so " ab12cd " becomes "AB12CD". A null code throws
            // inside the try and is reported like any other failure.
            string normalizedJoinCode = NormalizeJoinCode(joinCode);
            RelayProtocol relayProtocol = ResolveRelayProtocol();
            var networkHandler = new RelayNetworkCaptureHandler();
            var sessionOptions = new JoinSessionOptions
            {
                Type = SessionType
            }.WithNetworkOptions(new NetworkOptions
            {
                RelayProtocol = relayProtocol
            })
            .WithNetworkHandler(networkHandler);

            ISession session = await MultiplayerService.Instance.JoinSessionByCodeAsync(
                normalizedJoinCode,
                sessionOptions);
            ActiveSession = session;

            return BuildConnectionInfo(session, networkHandler, isHost: false);
        }
        catch (Exception exception)
        {
            ReportBootstrapFailure(exception);
            throw;
        }
    }

    public async Task LeaveActiveSessionAsync()
    {
        // Clears ActiveSession before awaiting, so a failing cleanup is not retried and no stale
        // session is kept. A host deletes the session, while a client only leaves it.
        ISession session = ActiveSession;
        ActiveSession = null;

        if (session == null)
        {
            return;
        }

        try
        {
            if (session.IsHost)
            {
                await session.AsHost().DeleteAsync();
                return;
            }

            await session.LeaveAsync();
        }
        catch (Exception exception)
        {
            // Cleanup errors are only logged, so a create or join that calls this first still goes
            // on.
            Debug.LogWarning($"Relay session cleanup failed: {exception.Message}");
        }
    }

    private RelayConnectionInfo BuildConnectionInfo(
        ISession session,
        RelayNetworkCaptureHandler networkHandler,
        bool isHost)
    {
        if (session == null)
        {
            throw new InvalidOperationException("Multiplayer session creation returned null.");
        }

        NetworkConfiguration networkConfiguration = networkHandler.LastConfiguration;

        // Any configuration other than Relay is treated as an error. The exception is caught and
        // reported by the calling create or join method.
        if (networkConfiguration == null ||
            networkConfiguration.Type != NetworkType.Relay)
        {
            throw new InvalidOperationException(
                "Multiplayer session did not provide relay network configuration.");
        }

        // Falls back to the signed-in player id when the session has no current player.
        string playerId = session.CurrentPlayer?.Id ?? PlayerId;
        return new RelayConnectionInfo(
            session.Id,
            session.Code,
            playerId,
            networkConfiguration.RelayServerData,
            isHost);
    }

    private string NormalizeJoinCode(string joinCode)
    {
        return joinCode.Trim().ToUpperInvariant();
    }

    private RelayProtocol ResolveRelayProtocol()
    {
        // "dtls", "DTLS" and "Dtls" all parse to the same protocol. An unrecognised value falls
        // back to DTLS instead of failing.
        if (Enum.TryParse(connectionType, ignoreCase: true, out RelayProtocol relayProtocol))
        {
            return relayProtocol;
        }

        return RelayProtocol.DTLS;
    }

    private void ReportBootstrapFailure(Exception exception)
    {
        Debug.LogError($"Relay bootstrap failed: {exception.Message}\n{exception.StackTrace}");
        BootstrapFailed?.Invoke(exception.Message);
    }
}
