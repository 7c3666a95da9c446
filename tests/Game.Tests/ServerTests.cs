using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The dedicated server as DedicatedServerBootstrap starts a direct session, on loopback, joined by
/// clients built from the game's own dedicated-client classes, and by the client start, whose court follows the server.
/// </summary>
public sealed class ServerTests : ClientStartTest
{
    private const string SessionId = "local-session";

    private readonly ushort port = FindFreeUdpPort();
    private readonly ServerHost serverHost;

    public ServerTests()
    {
        // The variables DedicatedServerBootstrap reads for a direct session and its port.
        Environment.SetEnvironmentVariable("IXLETOR_DIRECT_SESSION", "1");
        Environment.SetEnvironmentVariable("PORT", port.ToString());

        // The server scene as the start loads it: built inactive and then woken, so each Awake finds the others.
        serverHost = HostScenes.BuildServerScene().GetComponentInChildren<ServerHost>();
        Assert.True(EngineLoop.RunUntil(() => serverHost.ActiveSessionCount == 1, 5f));
    }

    public override void Dispose()
    {
        base.Dispose();
        Environment.SetEnvironmentVariable("IXLETOR_DIRECT_SESSION", null);
        Environment.SetEnvironmentVariable("PORT", null);
        Environment.SetEnvironmentVariable("IXLETOR_ONLINE_MODE", null);
    }

    [Fact]
    public void DirectSessionPlaysAndEndsWithAResultWhenAPlayerLeaves()
    {
        List<NetworkTransportMessage> bottomMessages = new List<NetworkTransportMessage>();
        GameObject bottom = Connect(BareClient("local-bottom"), "local-bottom", bottomMessages);
        // The top player is the client start (a direct connection needs no sign-in; its other calls reach the stand-in).
        Environment.SetEnvironmentVariable("IXLETOR_ONLINE_MODE", "DirectServer");
        GameObject top = Connect(HostScenes.BuildClientScene(), "local-top", new List<NetworkTransportMessage>());
        Assert.True(EngineLoop.RunUntil(() => IsInMatch(bottom) && IsInMatch(top), 5f));

        // The client proposes its paddle position; the server accepts it and echoes it in snapshots.
        NetworkInputSample input = new NetworkInputSample { sourceTick = 1, moveInput = 1f, paddlePositionX = 1f };
        bottom.GetComponent<DirectTransportService>().TrySendToServer(
            NetworkMessageType.InputSample,
            NetworkDeliveryType.UnreliableSequenced,
            NetworkProtocolSerializer.SerializeInputPacket(NetworkInputBuilder.BuildPacket(input)));
        Assert.True(EngineLoop.RunUntil(() => bottomMessages.Exists(IsSnapshotWithBottomPaddleMoved), 5f));

        IxleTorManager topManager = top.GetComponentInChildren<IxleTorManager>();
        Assert.True(EngineLoop.RunUntil(() => ServesAndShowsServerState(topManager, bottom, bottomMessages), 10f, 0.05f));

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
        top.GetComponentInChildren<DedicatedServerOnlineSessionBridge>().LeaveDedicatedMatch();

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
        GameObject bottom = Connect(BareClient("local-bottom"), "local-bottom", new List<NetworkTransportMessage>());
        GameObject top = Connect(BareClient("local-top"), "local-top", new List<NetworkTransportMessage>());
        Assert.True(EngineLoop.RunUntil(() => IsInMatch(bottom) && IsInMatch(top), 5f));

        string failure = null;
        GameObject third = Connect(BareClient("third-player"), "third-player", new List<NetworkTransportMessage>());
        third.GetComponent<DedicatedServerSessionCoordinator>().SessionFailed += message => failure = message;

        // The reject stops the client's transport while it reads its events: the frame ends without an exception.
        TextWriter standardError = Console.Error;
        StringWriter log = new StringWriter();
        Console.SetError(log);
        try
        {
            Assert.True(EngineLoop.RunUntil(() => failure != null, 5f));
        }
        finally
        {
            Console.SetError(standardError);
        }

        Assert.DoesNotContain("Exception", log.ToString());
        Assert.Contains(nameof(ServerRejectReason.SessionAlreadyStarted), failure);
        Assert.Equal(2, serverHost.ConnectedPlayerCount);
    }

    /// <summary>The game's dedicated-client classes on one object.</summary>
    private static GameObject BareClient(string name)
    {
        GameObject client = new GameObject(name);
        client.AddComponent<NetworkSessionController>();
        client.AddComponent<DirectTransportService>();
        client.AddComponent<DedicatedServerSessionCoordinator>();
        client.AddComponent<DedicatedServerOnlineSessionBridge>();
        return client;
    }

    /// <summary>Connects the client to the direct session as the player, whose preset token is its id's.</summary>
    private GameObject Connect(GameObject client, string playerId, List<NetworkTransportMessage> received)
    {
        client.GetComponentInChildren<DirectTransportService>().MessageReceived += received.Add;
        _ = client.GetComponentInChildren<DedicatedServerSessionCoordinator>().ConnectToDedicatedServerAsync(new DedicatedServerConnectInfo
        {
            host = "127.0.0.1",
            port = port,
            sessionId = SessionId,
            playerId = playerId,
            playerToken = playerId + "-token"
        });
        return client;
    }

    /// <summary>
    /// One frame of a match that the server serves once its opening wait is over: both players serve whenever they hold
    /// the ball (it may come back before the client start's match-found sequence is over), and true once the client
    /// start's court shows the latest snapshot the server sent: its ball moving as the server's, and its bricks, each
    /// with the server's health.
    /// </summary>
    internal static bool ServesAndShowsServerState(IxleTorManager client, GameObject otherClient, List<NetworkTransportMessage> serverMessages)
    {
        HostConsole.Execute("launch");
        otherClient.GetComponentInChildren<DirectTransportService>().TrySendToServer(
            NetworkMessageType.InputSample,
            NetworkDeliveryType.UnreliableSequenced,
            NetworkProtocolSerializer.SerializeInputPacket(NetworkInputBuilder.BuildPacket(new NetworkInputSample { launchPressed = true })));
        int last = serverMessages.FindLastIndex(message => message.MessageType == NetworkMessageType.Snapshot);
        if (last < 0 || !client.PrimaryBall)
        {
            return false;
        }

        NetworkSnapshot snapshot = NetworkProtocolSerializer.DeserializeSnapshot(serverMessages[last].Payload);
        Vector2 velocity = NetworkBallSnapshotBuilder.GetVelocity(snapshot.balls[0]);
        return velocity != Vector2.zero
            && (client.PrimaryBall.Body.linearVelocity - velocity).sqrMagnitude < 0.0001f
            && client.BrickGrid.AuthoredBricks.Count(brick => brick.gameObject.activeSelf) == snapshot.bricks.Length
            && snapshot.bricks.All(state => client.BrickGrid.TryGetBrick(NetworkBrickSnapshotBuilder.GetLocation(state), out Brick brick)
                && brick.gameObject.activeSelf && brick.CurrentHealth == NetworkBrickSnapshotBuilder.GetHealth(state));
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
}
