// Stand-in for the game's backend: the standalone start, on the port that BACKEND_PORT names (default 8080).
using System;
using System.Threading;

/// <summary>
/// Runs the backend stand-in until Ctrl+C.
/// </summary>
internal static class Program
{
    private const int DefaultPort = 8080;

    private static void Main()
    {
        int port = int.TryParse(Environment.GetEnvironmentVariable("BACKEND_PORT"), out int configuredPort)
            ? configuredPort
            : DefaultPort;
        using BackendServer server = BackendServer.Start(port);
        Console.WriteLine("[Program] Backend stand-in listening on " + server.BaseUrl + " (Ctrl+C stops it).");
        using ManualResetEventSlim stopped = new ManualResetEventSlim();
        Console.CancelKeyPress += (sender, eventArgs) =>
        {
            eventArgs.Cancel = true;
            stopped.Set();
        };
        stopped.Wait();
    }
}
