using System.Threading.Tasks;
using UnityEngine;
using Xunit;

/// <summary>
/// A host and a guest on loopback, joined through the game's Relay transport: a Relay match hosted from the client start,
/// served by its guest, and a join to a host that has left.
/// </summary>
public sealed class TransportTests : ClientStartTest
{
    [Fact]
    public void RelayGuestServesTheBallOnTheHostsDataSimulation()
    {
        // The host is the client start, signed in against the backend stand-in; the guest a Relay peer that sends input.
        GameObject host = SignInToHome();
        IxleTorManager manager = host.GetComponentInChildren<IxleTorManager>();
        HostConsole.Execute("MatchFlowCoordinator.SelectVsOnline");
        HostConsole.Execute("click findOpponentButton");
        HostConsole.Execute("OnlineUIController.OpenHostPanel");
        HostConsole.Execute("OnlineUIController.HandleHostPrimaryAction");
        Assert.True(EngineLoop.RunUntil(() => host.GetComponentInChildren<RelayTransportService>().IsHostTransportActive, 5f));

        GameObject guest = CreateRelayPeer("RelayGuest");
        RelayTransportService guestTransport = guest.GetComponent<RelayTransportService>();
        _ = guest.GetComponent<RelaySessionCoordinator>().JoinOnlinePvPAsync(manager.SessionController.SessionConfig.joinCode, GameType.SingleBall);
        Assert.True(EngineLoop.RunUntil(() => guestTransport.CanSendToRemotePeer, 5f));
        // The host learns of the guest from its accept, and may then start the match with its button.
        Assert.True(EngineLoop.RunUntil(() => HostConsole.Screen().Contains("Opponent connected. Start when ready."), 5f));
        Assert.Equal(string.Empty, HostConsole.Execute("click hostPrimaryButton"));
        Assert.True(manager.LocalNetworkBootstrap.IsUsingDataOnlySimulation);

        // The host serves whenever it holds the ball, until the guest (the top paddle) does: its launch then serves.
        ServeCoordinator serve = host.GetComponentInChildren<ServeCoordinator>();
        Assert.True(EngineLoop.RunUntil(() =>
        {
            HostConsole.Execute("launch");
            return serve.TryGetHeldBallForPaddle(manager.TopPlayerPaddle, out _);
        }, 20f, 0.05f));
        // The guest's launch frame and its next frame, reaching the host together (between two of its ticks).
        foreach (bool launchPressed in new[] { true, false })
        {
            guestTransport.TrySendToRemotePeer(
                NetworkMessageType.InputSample,
                NetworkDeliveryType.UnreliableSequenced,
                NetworkProtocolSerializer.SerializeInputPacket(NetworkInputBuilder.BuildPacket(new NetworkInputSample { launchPressed = launchPressed })));
        }

        Assert.True(EngineLoop.RunUntil(() => !serve.TryGetHeldBallForPaddle(manager.TopPlayerPaddle, out _), 5f));
        Assert.True(manager.PrimaryBall.Body.linearVelocity.y < 0f);
    }

    [Fact]
    public void JoiningTheCodeOfAHostThatLeftFailsTheSession()
    {
        GameObject host = CreateRelayPeer("RelayHost");
        string joinCode = HostRelaySession(host);
        UnityEngine.Object.Destroy(host);
        EngineLoop.Step(1f / 60f);

        GameObject guest = CreateRelayPeer("RelayGuest");
        string failure = null;
        guest.GetComponent<RelayTransportService>().RelayTransportFailed += message => failure = message;
        Task joining = guest.GetComponent<RelaySessionCoordinator>().JoinOnlinePvPAsync(joinCode, GameType.SingleBall);

        Assert.True(EngineLoop.RunUntil(() => joining.IsCompleted, 5f));
        Assert.True(joining.IsFaulted);
        Assert.NotNull(failure);
        Assert.Equal(NetworkSessionState.Failed, guest.GetComponent<NetworkSessionController>().SessionState);
    }

    private static GameObject CreateRelayPeer(string name)
    {
        // Added in the order each component's Awake resolves the ones before it.
        GameObject peer = new GameObject(name);
        peer.AddComponent<NetworkSessionController>();
        peer.AddComponent<RelayBootstrapService>();
        peer.AddComponent<RelaySessionCoordinator>();
        peer.AddComponent<RelayTransportService>();
        return peer;
    }

    private static string HostRelaySession(GameObject host)
    {
        Task hosting = host.GetComponent<RelaySessionCoordinator>().HostOnlinePvPAsync(GameType.SingleBall);
        Assert.True(EngineLoop.RunUntil(() => hosting.IsCompleted, 5f));
        Assert.True(hosting.IsCompletedSuccessfully);
        Assert.True(host.GetComponent<RelayTransportService>().IsHostTransportActive);
        return host.GetComponent<NetworkSessionController>().SessionConfig.joinCode;
    }
}
