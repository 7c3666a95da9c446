using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Xunit;

/// <summary>
/// What the test classes that start the host's scenes share: the backend stand-in on loopback, which the client's
/// https calls reach, a fresh PlayerPrefs file and the engine loop on the test's thread with the client start's command
/// line, all undone on Dispose; and the steps and helpers they have in common.
/// </summary>
public abstract class ClientStartTest : IDisposable
{
    protected readonly BackendServer backend = BackendServer.Start();
    private readonly string prefsPath = Path.Combine(Path.GetTempPath(), "client-start-tests-" + Guid.NewGuid().ToString("N") + ".json");

    protected ClientStartTest()
    {
        Environment.SetEnvironmentVariable("UNITY_HTTPS_REDIRECT", backend.BaseUrl);
        Environment.SetEnvironmentVariable("UNITY_PLAYERPREFS_PATH", prefsPath);
        EngineLoop.Reset();
        EngineLoop.Attach();
        EngineLoop.CommandLine = new[] { "host" };
    }

    public virtual void Dispose()
    {
        EngineLoop.Reset();
        EngineLoop.CommandLine = Environment.GetCommandLineArgs();
        Environment.SetEnvironmentVariable("UNITY_HTTPS_REDIRECT", null);
        Environment.SetEnvironmentVariable("UNITY_PLAYERPREFS_PATH", null);
        backend.Dispose();
        File.Delete(prefsPath);
    }

    /// <summary>The client start signed in: sign-in waits for the privacy notice (passed once per PlayerPrefs file).</summary>
    protected static GameObject SignIn()
    {
        GameObject scene = HostScenes.BuildClientScene();
        ApplicationStateProvider state = scene.GetComponentInChildren<ApplicationStateProvider>();
        HostConsole.Execute("click privacyContinueButton");
        Assert.True(EngineLoop.RunUntil(() => state.IsReady, 10f));
        return scene;
    }

    /// <summary>The client start signed in and on the home menu, whose start button waits for the signed-in account.</summary>
    protected static GameObject SignInToHome()
    {
        GameObject scene = SignIn();
        HostConsole.Execute("click startButton");
        EngineLoop.Step(1f / 60f);
        return scene;
    }

    /// <summary>Runs frames until the awaitable is done and returns its result.</summary>
    protected static T Run<T>(Awaitable<T> awaitable)
    {
        Awaitable<T>.Awaiter awaiter = awaitable.GetAwaiter();
        Assert.True(EngineLoop.RunUntil(() => awaiter.IsCompleted, 10f));
        return awaiter.GetResult();
    }

    protected static ushort FindFreeUdpPort()
    {
        using UdpClient probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return (ushort)((IPEndPoint)probe.Client.LocalEndPoint).Port;
    }

    protected static bool IsInMatch(GameObject client)
    {
        return client.GetComponentInChildren<NetworkSessionController>().SessionState == NetworkSessionState.InMatch;
    }
}
