// Stand-in for the game's backend: one small HTTP server on loopback for sign-in (Supabase auth), the game's API, the matchmaking proxy and the server registry, its state in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

/// <summary>
/// The backend the game's clients talk to. Routes are matched on the end of the path, so they
/// answer under any base path that the game's API address carries (e.g. /ixletor). Every handler
/// runs under one lock: the state is small and the calls are short.
/// </summary>
public sealed partial class BackendServer : IDisposable
{
    private const string IsoFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";

    private readonly HttpListener listener;
    private readonly object gate = new object();
    private readonly List<Route> routes = new List<Route>();

    private BackendServer(HttpListener listener, int port)
    {
        this.listener = listener;
        Port = port;
        AddAuthRoutes();
        AddAccountRoutes();
        AddContentRoutes();
        AddRankedRoutes();
        AddMatchmakingRoutes();
        // Longest patterns first, so no route is shadowed by a shorter one ending the same way.
        routes.Sort((first, second) => second.Segments.Length.CompareTo(first.Segments.Length));
    }

    public int Port { get; }

    public string BaseUrl => "http://127.0.0.1:" + Port;

    /// <summary>
    /// Listens on 127.0.0.1 at the given port; 0 picks a free one.
    /// </summary>
    public static BackendServer Start(int port = 0)
    {
        if (port == 0)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        BackendServer server = new BackendServer(listener, port);
        _ = server.AcceptLoopAsync();
        return server;
    }

    public void Dispose()
    {
        listener.Close();
    }

    private async Task AcceptLoopAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (!listener.IsListening)
            {
                return;
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            _ = Task.Run(() => Serve(context));
        }
    }

    private void Serve(HttpListenerContext context)
    {
        Reply reply;
        try
        {
            reply = Dispatch(context.Request);
        }
        catch (JsonException)
        {
            reply = Error(400, "invalid_json", "The request body is not a JSON object.");
        }
        catch (Exception exception)
        {
            Console.WriteLine("[BackendServer] " + context.Request.HttpMethod + " " + context.Request.Url + " failed: " + exception);
            reply = Error(500, "internal_error", exception.Message);
        }

        try
        {
            byte[] body = reply.Body == null ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(reply.Body.ToJsonString());
            context.Response.StatusCode = reply.Status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
        catch (Exception) when (!listener.IsListening)
        {
            // The server was stopped while answering; the caller sees a dropped connection.
        }
    }

    private Reply Dispatch(HttpListenerRequest raw)
    {
        string[] segments = raw.Url.AbsolutePath
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(Uri.UnescapeDataString)
            .ToArray();
        bool pathKnown = false;
        foreach (Route route in routes)
        {
            if (!route.TryMatch(segments, out string[] arguments))
            {
                continue;
            }

            pathKnown = true;
            if (!string.Equals(route.Method, raw.HttpMethod, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            Request request = new Request(raw, arguments, ReadBody(raw));
            lock (gate)
            {
                return route.Handler(request);
            }
        }

        return pathKnown
            ? Error(405, "method_not_allowed", "This route does not take " + raw.HttpMethod + ".")
            : Error(404, "not_found", "No route " + raw.Url.AbsolutePath + ".");
    }

    private static JsonObject ReadBody(HttpListenerRequest raw)
    {
        using StreamReader reader = new StreamReader(raw.InputStream, Encoding.UTF8);
        string text = reader.ReadToEnd();
        if (string.IsNullOrWhiteSpace(text))
        {
            return new JsonObject();
        }

        return JsonNode.Parse(text) as JsonObject ?? throw new JsonException("Not an object.");
    }

    private void Map(string method, string pattern, Func<Request, Reply> handler)
    {
        routes.Add(new Route(method, pattern.Split('/', StringSplitOptions.RemoveEmptyEntries), handler));
    }

    private static Reply Ok(JsonNode body)
    {
        return new Reply(200, body);
    }

    private static Reply Error(int status, string error, string message)
    {
        return new Reply(status, new JsonObject { ["error"] = error, ["message"] = message });
    }

    private static string Text(JsonObject body, string name)
    {
        return body[name] is JsonValue value && value.TryGetValue(out string text) ? text : null;
    }

    private static int Number(JsonObject body, string name)
    {
        return body[name] is JsonValue value && value.TryGetValue(out int number) ? number : 0;
    }

    private static string Iso(DateTimeOffset? time)
    {
        return time.HasValue ? time.Value.UtcDateTime.ToString(IsoFormat, CultureInfo.InvariantCulture) : null;
    }

    private static string NewToken()
    {
        return Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    }

    private static string NewCode()
    {
        return RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// One HTTP route; "{}" in the pattern takes any one segment and hands it to the handler.
    /// </summary>
    private sealed class Route
    {
        public Route(string method, string[] segments, Func<Request, Reply> handler)
        {
            Method = method;
            Segments = segments;
            Handler = handler;
        }

        public string Method { get; }
        public string[] Segments { get; }
        public Func<Request, Reply> Handler { get; }

        public bool TryMatch(string[] path, out string[] arguments)
        {
            arguments = null;
            int offset = path.Length - Segments.Length;
            if (offset < 0)
            {
                return false;
            }

            List<string> captured = new List<string>();
            for (int index = 0; index < Segments.Length; index++)
            {
                if (Segments[index] == "{}")
                {
                    captured.Add(path[offset + index]);
                }
                else if (!string.Equals(Segments[index], path[offset + index], StringComparison.Ordinal))
                {
                    return false;
                }
            }

            arguments = captured.ToArray();
            return true;
        }
    }

    /// <summary>
    /// A matched request: the route's captured segments and the JSON body (empty when none).
    /// </summary>
    private sealed class Request
    {
        private readonly HttpListenerRequest raw;

        public Request(HttpListenerRequest raw, string[] arguments, JsonObject body)
        {
            this.raw = raw;
            Arguments = arguments;
            Body = body;
        }

        public string[] Arguments { get; }
        public JsonObject Body { get; }

        public string Header(string name)
        {
            return raw.Headers[name];
        }

        public string Query(string name)
        {
            return raw.QueryString[name];
        }
    }

    /// <summary>
    /// Status and JSON body of an answer.
    /// </summary>
    private sealed record Reply(int Status, JsonNode Body);
}
