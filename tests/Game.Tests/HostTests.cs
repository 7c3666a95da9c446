using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Xunit;

/// <summary>
/// The host's two starts: the dedicated server scene taking two clients to a result, and the client scene reaching
/// the home menu signed in against the backend stand-in, also after a start-up that could not reach it.
/// </summary>
public sealed class HostTests : IDisposable
{
    private readonly string prefsPath = Path.Combine(Path.GetTempPath(), "host-tests-" + Guid.NewGuid().ToString("N") + ".json");

    public HostTests()
    {
        Environment.SetEnvironmentVariable("UNITY_PLAYERPREFS_PATH", prefsPath);
        EngineLoop.Reset();
        EngineLoop.Attach();
    }

    public void Dispose()
    {
        EngineLoop.Reset();
        EngineLoop.CommandLine = Environment.GetCommandLineArgs();
        Environment.SetEnvironmentVariable("IXLETOR_DIRECT_SESSION", null);
        Environment.SetEnvironmentVariable("PORT", null);
        Environment.SetEnvironmentVariable("UNITY_HTTPS_REDIRECT", null);
        File.Delete(prefsPath);
    }

    [Fact]
    public void DedicatedServerStartTakesTwoClientsToAMatchResult()
    {
        ushort port;
        using (UdpClient probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            port = (ushort)((IPEndPoint)probe.Client.LocalEndPoint).Port;
        }

        // What `-- -batchmode --direct-session` gives; a test cannot change its own command line, so the variable.
        EngineLoop.CommandLine = new[] { "host", "-batchmode" };
        Environment.SetEnvironmentVariable("IXLETOR_DIRECT_SESSION", "1");
        Environment.SetEnvironmentVariable("PORT", port.ToString());
        ServerHost server = HostScenes.BuildServerScene().GetComponentInChildren<ServerHost>();
        DedicatedServerSessionResult result = default;
        server.SessionCleaned += (sessionId, state, sessionResult) => result = sessionResult;
        Assert.True(EngineLoop.RunUntil(() => server.ActiveSessionCount == 1, 5f));

        GameObject bottom = Connect(port, "local-bottom");
        GameObject top = Connect(port, "local-top");
        Assert.True(EngineLoop.RunUntil(() => InMatch(bottom) && InMatch(top), 5f));
        UnityEngine.Object.Destroy(top);

        Assert.True(EngineLoop.RunUntil(() => result.winnerPlayerId != null, 5f));
        Assert.Equal("local-bottom", result.winnerPlayerId);
    }

    [Fact]
    public void ClientStartReachesTheHomeMenuSignedIn()
    {
        using BackendServer backend = BackendServer.Start();
        Environment.SetEnvironmentVariable("UNITY_HTTPS_REDIRECT", backend.BaseUrl);
        EngineLoop.CommandLine = new[] { "host" };
        ApplicationStateProvider state = HostScenes.BuildClientScene().GetComponentInChildren<ApplicationStateProvider>();

        // Sign-in waits for the privacy notice; the start button for the signed-in account.
        HostConsole.Execute("click privacyContinueButton");
        Assert.True(EngineLoop.RunUntil(() => state.IsReady, 10f));
        HostConsole.Execute("click startButton");

        Assert.True(StartupScreenController.HasEnteredHome);
        Assert.False(string.IsNullOrEmpty(state.Session.UserId));
    }

    [Fact]
    public void StartupGateRetrySignsInOnceTheBackendIsUp()
    {
        int closedPort;
        using (TcpListener probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            closedPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        }

        Environment.SetEnvironmentVariable("UNITY_HTTPS_REDIRECT", "http://127.0.0.1:" + closedPort);
        EngineLoop.CommandLine = new[] { "host" };
        ApplicationStateProvider state = HostScenes.BuildClientScene().GetComponentInChildren<ApplicationStateProvider>();
        HostConsole.Execute("click privacyContinueButton");

        Assert.True(EngineLoop.RunUntil(() => HostConsole.Screen().Contains("StartupGatePanelController/statusText: Unable to connect."), 10f));
        Assert.Null(state.Session);
        Assert.Contains("StartupScreenController/playerIdText: ---------", HostConsole.Screen());

        using BackendServer backend = BackendServer.Start();
        Environment.SetEnvironmentVariable("UNITY_HTTPS_REDIRECT", backend.BaseUrl);
        HostConsole.Execute("click StartupGatePanelController/retryButton");

        Assert.True(EngineLoop.RunUntil(() => state.IsReady, 10f));
        Assert.DoesNotContain("StartupGatePanelController/statusText", HostConsole.Screen());
        Assert.Contains("StartupScreenController/playerIdText: #IX", HostConsole.Screen());
        HostConsole.Execute("click startButton");
        Assert.True(StartupScreenController.HasEnteredHome);
    }

    private static GameObject Connect(ushort port, string playerId)
    {
        GameObject client = new GameObject(playerId);
        client.AddComponent<NetworkSessionController>();
        client.AddComponent<DirectTransportService>();
        DedicatedServerSessionCoordinator coordinator = client.AddComponent<DedicatedServerSessionCoordinator>();
        client.AddComponent<DedicatedServerOnlineSessionBridge>();
        _ = coordinator.ConnectToDedicatedServerAsync(new DedicatedServerConnectInfo
        {
            host = "127.0.0.1",
            port = port,
            sessionId = "local-session",
            playerId = playerId,
            playerToken = playerId + "-token"
        });
        return client;
    }

    private static bool InMatch(GameObject client)
    {
        return client.GetComponent<NetworkSessionController>().SessionState == NetworkSessionState.InMatch;
    }
}
