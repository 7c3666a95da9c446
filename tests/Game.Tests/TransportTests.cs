using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

/// <summary>
/// A host and a guest on loopback, joined through the game's Relay and direct transports; a Relay match hosted from the
/// client start, served by its guest.
/// </summary>
public sealed class TransportTests : IDisposable
{
    private const string SessionId = "transport-session";

    private readonly string prefsPath = Path.Combine(Path.GetTempPath(), "transport-tests-" + Guid.NewGuid().ToString("N") + ".json");

    public TransportTests()
    {
        EngineLoop.Reset();
        EngineLoop.Attach();
    }

    public void Dispose()
    {
        EngineLoop.Reset();
        Environment.SetEnvironmentVariable("UNITY_HTTPS_REDIRECT", null);
        Environment.SetEnvironmentVariable("UNITY_PLAYERPREFS_PATH", null);
        File.Delete(prefsPath);
    }

    [Fact]
    public void RelayHostAndGuestExchangeAMessageEachWay()
    {
        GameObject host = CreateRelayPeer("RelayHost");
        GameObject guest = CreateRelayPeer("RelayGuest");
        RelayTransportService hostTransport = host.GetComponent<RelayTransportService>();
        RelayTransportService guestTransport = guest.GetComponent<RelayTransportService>();
        List<NetworkTransportMessage> hostReceived = new List<NetworkTransportMessage>();
        List<NetworkTransportMessage> guestReceived = new List<NetworkTransportMessage>();
        hostTransport.MessageReceived += hostReceived.Add;
        guestTransport.MessageReceived += guestReceived.Add;

        string joinCode = HostRelaySession(host);
        Task joining = guest.GetComponent<RelaySessionCoordinator>().JoinOnlinePvPAsync(joinCode.ToLowerInvariant(), GameType.SingleBall);
        Assert.True(EngineLoop.RunUntil(() => hostTransport.CanSendToRemotePeer && guestTransport.CanSendToRemotePeer, 5f));
        Assert.True(joining.IsCompletedSuccessfully);

        Assert.True(hostTransport.TrySendToRemotePeer(NetworkMessageType.MatchEvent, NetworkDeliveryType.Reliable, new byte[] { 1, 2 }));
        Assert.True(guestTransport.TrySendToRemotePeer(NetworkMessageType.MatchEvent, NetworkDeliveryType.Reliable, new byte[] { 3 }));
        Assert.True(EngineLoop.RunUntil(() => hostReceived.Count == 1 && guestReceived.Count == 1, 5f));

        Assert.Equal(new byte[] { 3 }, hostReceived[0].Payload);
        Assert.Equal(NetworkPlayerSlot.Top, hostReceived[0].SenderPlayerSlot);
        Assert.Equal(new byte[] { 1, 2 }, guestReceived[0].Payload);
        Assert.Equal(NetworkPlayerSlot.Bottom, guestReceived[0].SenderPlayerSlot);
    }

    [Fact]
    public void RelayGuestServesTheBallOnTheHostsDataSimulation()
    {
        // The host is the client start, signed in against the backend stand-in; the guest a Relay peer that sends input.
        using BackendServer backend = BackendServer.Start();
        Environment.SetEnvironmentVariable("UNITY_HTTPS_REDIRECT", backend.BaseUrl);
        Environment.SetEnvironmentVariable("UNITY_PLAYERPREFS_PATH", prefsPath);
        GameObject host = HostScenes.BuildClientScene();
        IxleTorManager manager = host.GetComponentInChildren<IxleTorManager>();
        HostConsole.Execute("click privacyContinueButton");
        Assert.True(EngineLoop.RunUntil(() => host.GetComponentInChildren<ApplicationStateProvider>().IsReady, 10f));
        HostConsole.Execute("click startButton");
        HostConsole.Execute("MatchFlowCoordinator.SelectVsOnline");
        HostConsole.Execute("click findOpponentButton");
        HostConsole.Execute("OnlineUIController.OpenHostPanel");
        HostConsole.Execute("OnlineUIController.HandleHostPrimaryAction");
        Assert.True(EngineLoop.RunUntil(() => host.GetComponentInChildren<RelayTransportService>().IsHostTransportActive, 5f));

        GameObject guest = CreateRelayPeer("RelayGuest");
        RelayTransportService guestTransport = guest.GetComponent<RelayTransportService>();
        _ = guest.GetComponent<RelaySessionCoordinator>().JoinOnlinePvPAsync(manager.SessionController.SessionConfig.joinCode, GameType.SingleBall);
        Assert.True(EngineLoop.RunUntil(() => guestTransport.CanSendToRemotePeer, 5f));
        HostConsole.Execute("OnlineUIController.HandleHostPrimaryAction");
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

    [Fact]
    public void DirectServerAndClientExchangeAMessageEachWay()
    {
        ushort port = FindFreeUdpPort();
        GameObject server = CreateDirectPeer("DirectServer");
        DedicatedServerSessionCoordinator serverCoordinator = server.GetComponent<DedicatedServerSessionCoordinator>();
        Assert.True(serverCoordinator.StartDedicatedServerProcess(port, new DedicatedServerProcessConfig { port = port }));
        Assert.True(serverCoordinator.StartAssignedSession(new ServerSessionConfig { sessionId = SessionId, playerMode = PlayerMode.OnlinePvP, maxPlayers = 2 }));

        GameObject client = CreateDirectPeer("DirectClient");
        _ = client.GetComponent<DedicatedServerSessionCoordinator>().ConnectToDedicatedServerAsync(new DedicatedServerConnectInfo
        {
            host = "127.0.0.1",
            port = port,
            sessionId = SessionId,
            playerId = "direct-player",
            playerToken = "direct-token"
        });

        DirectTransportService serverTransport = server.GetComponent<DirectTransportService>();
        DirectTransportService clientTransport = client.GetComponent<DirectTransportService>();
        List<NetworkTransportMessage> serverReceived = new List<NetworkTransportMessage>();
        List<NetworkTransportMessage> clientReceived = new List<NetworkTransportMessage>();
        serverTransport.MessageReceived += serverReceived.Add;
        clientTransport.MessageReceived += clientReceived.Add;
        Assert.True(EngineLoop.RunUntil(() => clientTransport.CanSendToServer && serverTransport.ConnectedClientCount == 1, 5f));

        clientTransport.TrySendToServer(NetworkMessageType.MatchEvent, NetworkDeliveryType.Reliable, new byte[] { 1, 2 });
        serverTransport.TrySendToPlayer(NetworkPlayerSlot.Bottom, NetworkMessageType.MatchEvent, NetworkDeliveryType.Reliable, new byte[] { 3 });
        Assert.True(EngineLoop.RunUntil(() => serverReceived.Count == 1 && clientReceived.Count == 1, 5f));

        Assert.Equal(new byte[] { 1, 2 }, serverReceived[0].Payload);
        Assert.Equal("direct-player", serverReceived[0].PlayerId);
        Assert.Equal(NetworkPlayerSlot.Bottom, serverReceived[0].SenderPlayerSlot);
        Assert.Equal(new byte[] { 3 }, clientReceived[0].Payload);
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

    private static GameObject CreateDirectPeer(string name)
    {
        GameObject peer = new GameObject(name);
        peer.AddComponent<NetworkSessionController>();
        peer.AddComponent<DirectTransportService>();
        peer.AddComponent<DedicatedServerSessionCoordinator>();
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

    private static ushort FindFreeUdpPort()
    {
        using UdpClient probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return (ushort)((IPEndPoint)probe.Client.LocalEndPoint).Port;
    }
}
