using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

/// <summary>
/// An online match through matchmaking: a hosted dedicated server registers with the backend
/// stand-in, two signed-in clients queue through the proxy, are paired and meet on that server, where the client
/// start's court follows the server's snapshots.
/// </summary>
public sealed class MatchmakingTests : IDisposable
{
    private const string SupabaseUrl = "https://your-development-project-ref.supabase.co";
    private const string ApiBaseUrl = "https://api.ixletor.test";

    private readonly BackendServer backend = BackendServer.Start();
    private readonly string prefsPath = Path.Combine(Path.GetTempPath(), "matchmaking-tests-" + Guid.NewGuid().ToString("N") + ".json");
    private readonly Dictionary<string, string> savedSettings = new Dictionary<string, string>();
    private readonly string[] savedCommandLine = EngineLoop.CommandLine;

    public MatchmakingTests()
    {
        ushort port = FindFreeUdpPort();
        Set("IXLETOR_API_BASE_URL", backend.BaseUrl);
        Set("IXLETOR_SERVER_REGISTRATION_TOKEN", "test-registration-token");
        Set("IXLETOR_PROVISIONING_REQUEST_ID", "127.0.0.1:" + port);
        Set("PORT", port.ToString());
        Set("UNITY_HTTPS_REDIRECT", backend.BaseUrl);
        Set("UNITY_PLAYERPREFS_PATH", prefsPath);
        EngineLoop.Reset();
        EngineLoop.Attach();
        // Hosted (not direct) sessions start only in batch mode, as on the server machine.
        EngineLoop.CommandLine = new[] { "-batchmode" };
        StartupPrivacyNoticePrefs.Acknowledge();
    }

    public void Dispose()
    {
        EngineLoop.Reset();
        EngineLoop.CommandLine = savedCommandLine;
        foreach (KeyValuePair<string, string> setting in savedSettings)
        {
            Environment.SetEnvironmentVariable(setting.Key, setting.Value);
        }

        backend.Dispose();
        File.Delete(prefsPath);
    }

    [Fact]
    public void TwoSignedInPlayersArePairedAndMeetOnTheRegisteredServer()
    {
        // The server scene as the start loads it: built inactive and then woken, so each Awake finds the others.
        GameObject server = HostScenes.BuildServerScene();

        // The first device is the client start, queueing from its ranked hub as a player would.
        Set("IXLETOR_ONLINE_MODE", "ProxyServer");
        GameObject bottom = HostScenes.BuildClientScene();
        Assert.True(EngineLoop.RunUntil(() => bottom.GetComponentInChildren<ApplicationStateProvider>().IsReady, 10f));
        foreach (string line in new[] { "click startButton", "MatchFlowCoordinator.SelectVsOnline", "click findOpponentButton" })
        {
            HostConsole.Execute(line);
        }

        // The second device has no stored session, so it signs in as a player of its own.
        new PlayerPrefsAuthSessionRepository("your-development-project-ref").Clear();
        GameObject top = StartClient("PlayerB");
        List<NetworkTransportMessage> topMessages = new List<NetworkTransportMessage>();
        top.GetComponent<DirectTransportService>().MessageReceived += topMessages.Add;

        Task topFlow = QueueAndConnect(top);
        Assert.True(EngineLoop.RunUntil(() => IsInMatch(bottom) && IsInMatch(top), 30f), topFlow.Exception?.ToString());
        Assert.Equal(2, server.GetComponentInChildren<ServerHost>().ConnectedPlayerCount);

        IxleTorManager bottomManager = bottom.GetComponentInChildren<IxleTorManager>();
        Assert.True(EngineLoop.RunUntil(() => ServerTests.ServesAndShowsServerState(bottomManager, top, topMessages), 10f, 0.05f));
    }

    [Fact]
    public void ACancelledQueueReturnsToTheRankedPanelWithoutAnError()
    {
        // The client scene as the start loads it, queueing through the matchmaking proxy.
        EngineLoop.CommandLine = new[] { "host" };
        Set("IXLETOR_ONLINE_MODE", "ProxyServer");
        ApplicationStateProvider state = HostScenes.BuildClientScene().GetComponentInChildren<ApplicationStateProvider>();
        Assert.True(EngineLoop.RunUntil(() => state.IsReady, 10f));
        HostConsole.Execute("click startButton");
        HostConsole.Execute("MatchFlowCoordinator.SelectVsOnline");
        HostConsole.Execute("click findOpponentButton");
        Assert.True(EngineLoop.RunUntil(() => HostConsole.Screen().Contains("MatchmakingPanelController/statusText: Looking for match..."), 10f));

        HostConsole.Execute("click cancelButton");

        // The queue's next status poll (a second apart) reads the ticket it cancelled.
        Assert.False(EngineLoop.RunUntil(() => HostConsole.Screen().Contains("onlineErrorText"), 3f), HostConsole.Screen());
        Assert.Contains("RankedPanelController/findOpponentButton", HostConsole.Screen());
    }

    /// <summary>
    /// What OnlineUIController's proxy flow does: ask the proxy for the server, then connect.
    /// </summary>
    private static async Task QueueAndConnect(GameObject client)
    {
        ProxyMatchmakingService matchmaking = client.GetComponent<ProxyMatchmakingService>();
        DedicatedServerConnectInfo connectInfo = await matchmaking.RequestDedicatedServerConnectInfoAsync();
        await client.GetComponent<DedicatedServerSessionCoordinator>().ConnectToDedicatedServerAsync(
            connectInfo,
            matchmaking.ServerConnectTimeoutSeconds);
    }

    /// <summary>
    /// One device's client scene, as the inspector wires it: start-up sign-in, then the online parts.
    /// </summary>
    private static GameObject StartClient(string name)
    {
        AppEnvironmentConfig config = ScriptableObject.CreateInstance<AppEnvironmentConfig>();
        SetField(config, "environment", AppEnvironment.Development);
        SetField(config, "supabaseUrl", SupabaseUrl);
        SetField(config, "supabasePublishableKey", "test-publishable-key");
        SetField(config, "apiBaseUrl", ApiBaseUrl);

        GameObject client = new GameObject(name);
        client.SetActive(false);
        AppEnvironmentProvider environment = client.AddComponent<AppEnvironmentProvider>();
        SetField(environment, "config", config);
        StartupHandshakeProvider startup = client.AddComponent<StartupHandshakeProvider>();
        SetField(startup, "environmentProvider", environment);
        ApplicationStateProvider state = client.AddComponent<ApplicationStateProvider>();
        SetField(state, "startupHandshakeProvider", startup);
        client.AddComponent<NetworkSessionController>();
        client.AddComponent<DirectTransportService>();
        client.AddComponent<DedicatedServerSessionCoordinator>();
        client.AddComponent<DedicatedServerOnlineSessionBridge>();
        ProxyMatchmakingService matchmaking = client.AddComponent<ProxyMatchmakingService>();
        SetField(matchmaking, "apiBaseUrl", ApiBaseUrl);
        SetField(matchmaking, "applicationStateProvider", state);
        client.SetActive(true);

        Assert.True(EngineLoop.RunUntil(() => state.IsReady, 10f), startup.Failure?.ToString());
        return client;
    }

    private void Set(string name, string value)
    {
        savedSettings[name] = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
    }

    private static bool IsInMatch(GameObject client)
    {
        return client.GetComponentInChildren<NetworkSessionController>().SessionState == NetworkSessionState.InMatch;
    }

    private static void SetField(object target, string field, object value)
    {
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
    }

    private static ushort FindFreeUdpPort()
    {
        using UdpClient probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return (ushort)((IPEndPoint)probe.Client.LocalEndPoint).Port;
    }
}
