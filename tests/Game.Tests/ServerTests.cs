using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Xunit;

/// <summary>
/// The dedicated server as DedicatedServerBootstrap starts a direct session, on loopback, joined by
/// clients built from the game's own dedicated-client classes.
/// </summary>
public sealed class ServerTests : IDisposable
{
    private const string SessionId = "local-session";

    private readonly ushort port = FindFreeUdpPort();
    private readonly ServerHost serverHost;

    public ServerTests()
    {
        EngineLoop.Reset();
        EngineLoop.Attach();
        // The variables DedicatedServerBootstrap reads for a direct session and its port.
        Environment.SetEnvironmentVariable("IXLETOR_DIRECT_SESSION", "1");
        Environment.SetEnvironmentVariable("PORT", port.ToString());

        // The server scene as the start loads it: built inactive and then woken, so each Awake finds the others.
        GameObject server = HostScenes.BuildServerScene();

        serverHost = server.GetComponentInChildren<ServerHost>();
        Assert.True(EngineLoop.RunUntil(() => serverHost.ActiveSessionCount == 1, 5f));
    }

    public void Dispose()
    {
        EngineLoop.Reset();
        Environment.SetEnvironmentVariable("IXLETOR_DIRECT_SESSION", null);
        Environment.SetEnvironmentVariable("PORT", null);
    }

    [Fact]
    public void DirectSessionPlaysAndEndsWithAResultWhenAPlayerLeaves()
    {
        List<NetworkTransportMessage> bottomMessages = new List<NetworkTransportMessage>();
        GameObject bottom = Connect("local-bottom", "local-bottom-token", bottomMessages);
        GameObject top = Connect("local-top", "local-top-token", new List<NetworkTransportMessage>());
        Assert.True(EngineLoop.RunUntil(() => IsInMatch(bottom) && IsInMatch(top), 5f));

        // The client proposes its paddle position; the server accepts it and echoes it in snapshots.
        NetworkInputSample input = new NetworkInputSample { sourceTick = 1, moveInput = 1f, paddlePositionX = 1f };
        bottom.GetComponent<DirectTransportService>().TrySendToServer(
            NetworkMessageType.InputSample,
            NetworkDeliveryType.UnreliableSequenced,
            NetworkProtocolSerializer.SerializeInputPacket(NetworkInputBuilder.BuildPacket(input)));
        Assert.True(EngineLoop.RunUntil(() => bottomMessages.Exists(IsSnapshotWithBottomPaddleMoved), 5f));

        bool cleaned = false;
        ServerSessionState finalState = ServerSessionState.Created;
        DedicatedServerSessionResult result = default;
        serverHost.SessionCleaned += (string sessionId, ServerSessionState state, DedicatedServerSessionResult sessionResult) =>
        {
            cleaned = true;
            finalState = state;
            result = sessionResult;
        };
        // The top player leaves: its Disconnect notice reaches the server just before its transport stops.
        top.GetComponent<DedicatedServerOnlineSessionBridge>().LeaveDedicatedMatch();

        Assert.True(EngineLoop.RunUntil(() => cleaned, 5f));
        Assert.Equal(ServerSessionState.Completed, finalState);
        Assert.Equal("local-bottom", result.winnerPlayerId);
        Assert.Equal(0, serverHost.ActiveSessionCount);
        NetworkTransportMessage gameOver = bottomMessages.Find(message => message.MessageType == NetworkMessageType.GameOver);
        Assert.Equal(BrickFaction.Blue, NetworkProtocolSerializer.DeserializeWinningFaction(gameOver.Payload));
        Assert.True(EngineLoop.RunUntil(
            () => bottom.GetComponent<NetworkSessionController>().SessionState == NetworkSessionState.Disconnected,
            5f));
    }

    [Fact]
    public void ThirdClientIsRejectedOnceBothSeatsAreTaken()
    {
        GameObject bottom = Connect("local-bottom", "local-bottom-token", new List<NetworkTransportMessage>());
        GameObject top = Connect("local-top", "local-top-token", new List<NetworkTransportMessage>());
        Assert.True(EngineLoop.RunUntil(() => IsInMatch(bottom) && IsInMatch(top), 5f));

        string failure = null;
        GameObject third = Connect("third-player", "third-token", new List<NetworkTransportMessage>());
        third.GetComponent<DedicatedServerSessionCoordinator>().SessionFailed += message => failure = message;

        Assert.True(EngineLoop.RunUntil(() => failure != null, 5f));
        Assert.Contains(nameof(ServerRejectReason.SessionAlreadyStarted), failure);
        Assert.Equal(2, serverHost.ConnectedPlayerCount);
    }

    private GameObject Connect(string playerId, string playerToken, List<NetworkTransportMessage> received)
    {
        GameObject client = new GameObject(playerId);
        client.AddComponent<NetworkSessionController>();
        DirectTransportService transport = client.AddComponent<DirectTransportService>();
        DedicatedServerSessionCoordinator coordinator = client.AddComponent<DedicatedServerSessionCoordinator>();
        client.AddComponent<DedicatedServerOnlineSessionBridge>();
        transport.MessageReceived += received.Add;
        _ = coordinator.ConnectToDedicatedServerAsync(new DedicatedServerConnectInfo
        {
            host = "127.0.0.1",
            port = port,
            sessionId = SessionId,
            playerId = playerId,
            playerToken = playerToken
        });
        return client;
    }

    private static bool IsInMatch(GameObject client)
    {
        return client.GetComponent<NetworkSessionController>().SessionState == NetworkSessionState.InMatch;
    }

    private static bool IsSnapshotWithBottomPaddleMoved(NetworkTransportMessage message)
    {
        if (message.MessageType != NetworkMessageType.Snapshot)
        {
            return false;
        }

        NetworkSnapshot snapshot = NetworkProtocolSerializer.DeserializeSnapshot(message.Payload);
        return Math.Abs(NetworkPacker.UnpackPosition(snapshot.paddles[0].positionX) - 1f) < 0.01f;
    }

    private static ushort FindFreeUdpPort()
    {
        using UdpClient probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return (ushort)((IPEndPoint)probe.Client.LocalEndPoint).Port;
    }
}
