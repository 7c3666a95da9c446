/*
 * Runs the online PvP host and join flows on top of RelayBootstrapService and keeps
 * NetworkSessionController's state in step. Each flow moves the controller to Connecting, awaits
 * the relay, applies a relay host or client config, and then raises its success event. Any
 * exception marks the session Failed, raises SessionFailed and is rethrown to the caller.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

public sealed class RelaySessionCoordinator : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private NetworkSessionController sessionController;
    [SerializeField] private RelayBootstrapService relayBootstrapService;

    public event Action<RelayConnectionInfo> HostSessionCreated;
    public event Action<RelayConnectionInfo> ClientSessionJoined;
    public event Action<string> SessionFailed;

    private void Awake()
    {
        ResolveReferences();
    }

    private void OnValidate()
    {
        ResolveReferences();
    }

    public void SetDependencies(
        NetworkSessionController updatedSessionController,
        RelayBootstrapService updatedRelayBootstrapService)
    {
        // Plain reassignment; this class has no event subscriptions to move.
        sessionController = updatedSessionController;
        relayBootstrapService = updatedRelayBootstrapService;
    }

    private void ResolveReferences()
    {
        sessionController = ComponentResolver.ResolveFromSelfOrParents(this, sessionController);
        relayBootstrapService = ComponentResolver.ResolveFromSelfOrParents(this, relayBootstrapService);
    }

    public async Task HostOnlinePvPAsync(GameType gameType)
    {
        // Set before the await, so listeners see Connecting while the relay request is in flight.
        sessionController.MarkConnecting();

        try
        {
            RelayConnectionInfo connectionInfo = await relayBootstrapService.CreateHostSessionAsync();
            // The host always uses the Standard board. The relay session id and join code are
            // stored in the config.
            sessionController.ConfigureRelayHost(
                PlayerMode.OnlinePvP,
                gameType,
                BoardType.Standard,
                connectionInfo.SessionId,
                connectionInfo.JoinCode);
            // ConfigureRelayHost already entered Lobby, so this raises no further state event.
            sessionController.MarkLobby();
            // Raised after the config and state are applied, so handlers can read them from the
            // controller.
            HostSessionCreated?.Invoke(connectionInfo);
        }
        catch (Exception exception)
        {
            sessionController.MarkFailed();
            SessionFailed?.Invoke(exception.Message);
            throw;
        }
    }

    public async Task JoinOnlinePvPAsync(string joinCode, GameType gameType)
    {
        sessionController.MarkConnecting();

        try
        {
            RelayConnectionInfo connectionInfo = await relayBootstrapService.JoinClientSessionAsync(joinCode);
            // The joining player always takes the Top slot.
            sessionController.ConfigureRelayClient(
                PlayerMode.OnlinePvP,
                gameType,
                connectionInfo.SessionId,
                connectionInfo.JoinCode,
                NetworkPlayerSlot.Top);
            sessionController.MarkLobby();
            ClientSessionJoined?.Invoke(connectionInfo);
        }
        catch (Exception exception)
        {
            // Failed is set before SessionFailed fires. The exception is rethrown, so the awaiting
            // caller also sees it.
            sessionController.MarkFailed();
            SessionFailed?.Invoke(exception.Message);
            throw;
        }
    }
}
