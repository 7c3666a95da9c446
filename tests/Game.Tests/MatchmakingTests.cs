using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

/// <summary>
/// An online match through matchmaking: a hosted dedicated server registers with the backend
/// stand-in, two signed-in clients queue through the proxy, are paired and meet on that server, where the client
/// start's court follows the server's snapshots, and play to a result that the ranked history shows.
/// </summary>
public sealed class MatchmakingTests : ClientStartTest
{
    private readonly Dictionary<string, string> savedSettings = new Dictionary<string, string>();

    public MatchmakingTests()
    {
        ushort port = FindFreeUdpPort();
        Set("IXLETOR_API_BASE_URL", backend.BaseUrl);
        Set("IXLETOR_SERVER_REGISTRATION_TOKEN", "test-registration-token");
        Set("IXLETOR_PROVISIONING_REQUEST_ID", "127.0.0.1:" + port);
        Set("PORT", port.ToString());
        // The client start queues through the matchmaking proxy.
        Set("IXLETOR_ONLINE_MODE", "ProxyServer");
    }

    public override void Dispose()
    {
        base.Dispose();
        foreach (KeyValuePair<string, string> setting in savedSettings)
        {
            Environment.SetEnvironmentVariable(setting.Key, setting.Value);
        }
    }

    [Fact]
    public void TwoSignedInPlayersArePairedAndMeetOnTheRegisteredServer()
    {
        // Hosted (not direct) sessions start only in batch mode, as on the server machine.
        EngineLoop.CommandLine = new[] { "-batchmode" };
        // The server scene as the start loads it: built inactive and then woken, so each Awake finds the others.
        GameObject server = HostScenes.BuildServerScene();

        // The first device queues from its ranked hub as a player would.
        GameObject bottom = SignInToHome();
        NameOnTheBackend(bottom, "Ada");
        HostConsole.Execute("MatchFlowCoordinator.SelectVsOnline");
        HostConsole.Execute("click findOpponentButton");

        // The second device has no stored session, so it signs in as a player of its own.
        new PlayerPrefsAuthSessionRepository("your-development-project-ref").Clear();
        GameObject top = HostScenes.BuildClientScene();
        Assert.True(EngineLoop.RunUntil(() => top.GetComponentInChildren<ApplicationStateProvider>().IsReady, 10f));
        NameOnTheBackend(top, "Grace");
        List<NetworkTransportMessage> topMessages = new List<NetworkTransportMessage>();
        top.GetComponentInChildren<DirectTransportService>().MessageReceived += topMessages.Add;

        Task topFlow = QueueAndConnect(top);
        Assert.True(EngineLoop.RunUntil(() => IsInMatch(bottom) && IsInMatch(top), 30f), topFlow.Exception?.ToString());
        Assert.Equal(2, server.GetComponentInChildren<ServerHost>().ConnectedPlayerCount);

        IxleTorManager bottomManager = bottom.GetComponentInChildren<IxleTorManager>();
        Assert.True(EngineLoop.RunUntil(() => ServerTests.ServesAndShowsServerState(bottomManager, top, topMessages), 10f, 0.05f));


        // Played to its result, which the server reports to the proxy; back home, the ranked hub's history row names
        // both players on their sides (the first to queue sits at the bottom, on the azure side).
        Assert.True(EngineLoop.RunUntil(() =>
        {
            ServerTests.ServesAndShowsServerState(bottomManager, top, topMessages);
            return bottomManager.CurrentState == GameState.GameOver;
        }, 60f, 0.05f));
        Assert.True(EngineLoop.RunUntil(() => HostConsole.Execute("click gameOverPanel/homeButton") == string.Empty, 10f));
        HostConsole.Execute("MatchFlowCoordinator.SelectVsOnline");
        HostConsole.Execute("click historyTabButton");
        Assert.True(EngineLoop.RunUntil(() => HostConsole.Screen().Contains("azureIdentityView/playerNameText: Ada")
            && HostConsole.Screen().Contains("crimsonIdentityView/playerNameText: Grace"), 10f), HostConsole.Screen());
    }

    [Fact]
    public void ACancelledQueueReturnsToTheRankedPanelWithoutAnError()
    {
        SignInToHome();
        HostConsole.Execute("MatchFlowCoordinator.SelectVsOnline");
        HostConsole.Execute("click findOpponentButton");
        Assert.True(EngineLoop.RunUntil(() => HostConsole.Screen().Contains("matchmakingRoot/statusText: Looking for match..."), 10f));

        HostConsole.Execute("click cancelButton");

        // The queue's next status poll (a second apart) reads the ticket it cancelled.
        Assert.False(EngineLoop.RunUntil(() => HostConsole.Screen().Contains("onlineErrorText"), 3f), HostConsole.Screen());
        Assert.Contains("rankedPanelRoot/findOpponentButton", HostConsole.Screen());
    }

    /// <summary>
    /// What OnlineUIController's proxy flow does: ask the proxy for the server, then connect.
    /// </summary>
    private static async Task QueueAndConnect(GameObject client)
    {
        ProxyMatchmakingService matchmaking = client.GetComponentInChildren<ProxyMatchmakingService>();
        DedicatedServerConnectInfo connectInfo = await matchmaking.RequestDedicatedServerConnectInfoAsync();
        await client.GetComponentInChildren<DedicatedServerSessionCoordinator>().ConnectToDedicatedServerAsync(
            connectInfo,
            matchmaking.ServerConnectTimeoutSeconds);
    }

    /// <summary>The player's name, as set on another device before this match.</summary>
    private static void NameOnTheBackend(GameObject client, string displayName)
    {
        string apiBaseUrl = client.GetComponentInChildren<AppEnvironmentProvider>().Config.ApiBaseUrl;
        Run(new AccountClient(apiBaseUrl, new UnityWebRequestJsonHttpClient()).UpdateProfileAsync(
            client.GetComponentInChildren<ApplicationStateProvider>().Session, displayName, DateTimeOffset.UtcNow, CancellationToken.None));
    }

    private void Set(string name, string value)
    {
        savedSettings[name] = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
    }
}
