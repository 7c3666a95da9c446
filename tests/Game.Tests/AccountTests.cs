using System;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Xunit;

/// <summary>
/// Start-up sign-in on the host's client scene against the backend stand-in on loopback: a new guest, a stored session
/// restored, refreshed or replaced, and a start-up that could not reach the backend retried.
/// </summary>
public sealed class AccountTests : ClientStartTest
{
    [Fact]
    public void StartupSignsInAndBootstrapsThenRestoresTheStoredSession()
    {
        StartupHandshakeResult first = StartClient();
        Assert.Equal(AuthSessionResolution.CreatedAnonymous, first.InitialSessionResolution);
        Assert.True(first.Account.Created);
        Assert.Equal(first.Session.UserId, first.Account.Player.AuthUserId);

        // A relaunch reads the session back from the PlayerPrefs file.
        EngineLoop.Reset();
        StartupHandshakeResult second = StartClient();
        Assert.Equal(AuthSessionResolution.Restored, second.InitialSessionResolution);
        Assert.False(second.Account.Created);
        Assert.Equal(first.Account.Player.PlayerId, second.Account.Player.PlayerId);
    }

    [Fact]
    public void ExpiredStoredSessionIsRefreshedAndASpentOneReplaced()
    {
        AuthSession original = StartClient().Session;
        AuthSession expired = new AuthSession(original.AccessToken, original.RefreshToken, 1L, original.UserId, original.IsAnonymous);
        StoreSession(expired);

        EngineLoop.Reset();
        StartupHandshakeResult refreshed = StartClient();
        Assert.Equal(AuthSessionResolution.Refreshed, refreshed.InitialSessionResolution);
        Assert.Equal(original.UserId, refreshed.Session.UserId);
        Assert.False(refreshed.Session.IsExpired(DateTimeOffset.UtcNow));

        // The refresh spent that token, so offering it again makes the device start over as a new guest.
        StoreSession(expired);
        EngineLoop.Reset();
        StartupHandshakeResult replaced = StartClient();
        Assert.Equal(AuthSessionResolution.ReplacedRejectedSession, replaced.InitialSessionResolution);
        Assert.NotEqual(original.UserId, replaced.Session.UserId);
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
        ApplicationStateProvider state = HostScenes.BuildClientScene().GetComponentInChildren<ApplicationStateProvider>();
        // The home menu's panels take no tap before the privacy notice is accepted.
        Assert.StartsWith("no active button", HostConsole.Execute("click ShopPanelController/openButton"));
        HostConsole.Execute("click privacyContinueButton");

        Assert.True(EngineLoop.RunUntil(() => HostConsole.Screen().Contains("panel/statusText: Unable to connect."), 10f));
        Assert.Null(state.Session);
        Assert.Contains("startupScreenRoot/playerIdText: ---------", HostConsole.Screen());

        Environment.SetEnvironmentVariable("UNITY_HTTPS_REDIRECT", backend.BaseUrl);
        HostConsole.Execute("click StartupGatePanelController/panel/retryButton");

        Assert.True(EngineLoop.RunUntil(() => state.IsReady, 10f));
        Assert.DoesNotContain("panel/statusText", HostConsole.Screen());
        Assert.Contains("startupScreenRoot/playerIdText: #IX", HostConsole.Screen());
        HostConsole.Execute("click startButton");
        Assert.True(StartupScreenController.HasEnteredHome);
    }

    /// <summary>A (re)launch of the client start on the same PlayerPrefs file, up to the start-up handshake's result.</summary>
    private static StartupHandshakeResult StartClient()
    {
        return SignIn().GetComponentInChildren<StartupHandshakeProvider>().Result;
    }

    private static void StoreSession(AuthSession session)
    {
        new PlayerPrefsAuthSessionRepository("your-development-project-ref").Save(session);
    }
}
