/*
 * Client side of online matchmaking against an HTTP backend.
 * RequestDedicatedServerConnectInfoAsync enqueues a ticket carrying the player's profile and
 * loadout. It polls the ticket until a session id and player token both appear, raises MatchFound,
 * then polls the session's connect endpoint until it returns an address and positive port. It
 * returns those together with the session and player details. Cancellation is cooperative through
 * a shared version counter: a new request or CancelMatchmakingAsync bumps it, and a running
 * request throws OperationCanceledException at its next check. Every HTTP call goes through
 * SendJsonAsync, which adds headers and throws on transport failures and non-2xx responses.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Proxy-backed online matchmaking client for menu-driven PvP sessions.
/// </summary>
public sealed class ProxyMatchmakingService : MonoBehaviour
{
    private const GameType RankedGameType = GameType.SingleBall;
    private const string DefaultApiBaseUrl = "https://api.game-backend.example/ixletor";
    private const string DefaultBuildToken = "YOUR_BUILD_TOKEN";


    [Header("API")]
    [SerializeField]
    private string apiBaseUrl = DefaultApiBaseUrl;

    [SerializeField]
    private string buildToken = DefaultBuildToken;

    [SerializeField]
    private string preferredRegion = "auto";

    [Header("Polling")]
    [SerializeField]
    private float statusPollIntervalSeconds = 1f;

    [SerializeField]
    private float connectPollIntervalSeconds = 1f;

    [SerializeField]
    private float matchmakingTimeoutSeconds = 35f;

    [SerializeField]
    private float sessionJoinTimeoutSeconds = 60f;

    [SerializeField]
    private float serverConnectTimeoutSeconds = 20f;

    [SerializeField]
    private ProfileSnapshotProvider profileSnapshotProvider;

    [SerializeField]
    private ApplicationStateProvider applicationStateProvider;

    /// <summary>
    /// Ticket that CancelMatchmakingAsync will cancel on the server. It is set once a request is
    /// known to be current, and cleared on success, matchmaking timeout, or cancel.
    /// </summary>
    private string activeTicketId = string.Empty;
    /// <summary>
    /// Bumped by every new matchmaking request and every cancel. A running request captures its
    /// value and treats any later change as cancellation.
    /// </summary>
    private int matchmakingRequestVersion;

    public event Action<string> StatusChanged;
    public event Action<NetworkMatchDescriptor> MatchFound;

    /// <summary>
    /// Gets the configured connection timeout for matchmade direct servers.
    /// </summary>
    public float ServerConnectTimeoutSeconds
    {
        // Clamps to at least 0.1 seconds so a zero or negative inspector value is never handed to
        // callers.
        get { return Mathf.Max(0.1f, serverConnectTimeoutSeconds); }
    }

    /// <summary>
    /// Asks the backend to start warming up a server.
    /// </summary>
    public async Task RequestServerWarmupAsync()
    {
        string payload = JsonUtility.ToJson(new ServerWarmupRequest
        {
            region = preferredRegion,
            clientVersion = Application.version
        });
        // The response body is ignored, but a failed call still throws from SendJsonAsync.
        await SendJsonAsync<ServerWarmupResponse>(
            "POST",
            "/servers/start",
            payload,
            true);
    }

    /// <summary>
    /// Starts proxy matchmaking and returns the direct dedicated-server connection details.
    /// </summary>
    public async Task<DedicatedServerConnectInfo> RequestDedicatedServerConnectInfoAsync()
    {
        // A second concurrent call supersedes the first, which throws OperationCanceledException
        // at its next version check.
        int requestVersion = ++matchmakingRequestVersion;
        // These three calls throw InvalidOperationException before any network traffic when the
        // account session or player identity is missing.
        AuthSession session = ResolveActiveSession();
        string playerId = ResolveInternalPlayerId();
        PlayerProfileSnapshot localProfile = ResolveLocalProfile();
        EnqueueMatchmakingResponse enqueueResponse = await EnqueueAsync(session, RankedGameType, localProfile);
        string ticketId = enqueueResponse.ticketId ?? string.Empty;
        // The enqueue await may span a cancel. Because activeTicketId was not yet set, that cancel
        // could not reach this ticket, so it is cancelled here before giving up.
        if (requestVersion != matchmakingRequestVersion)
        {
            await CancelTicketAsync(session, ticketId);
            throw new OperationCanceledException();
        }

        activeTicketId = ticketId;

        // The enqueue response may already carry a session and token; in that case the polling
        // loop below does not run.
        string sessionId = enqueueResponse.sessionId ?? string.Empty;
        string playerToken = enqueueResponse.playerToken ?? string.Empty;
        NetworkMatchDescriptor descriptor = BuildMatchDescriptor(enqueueResponse);

        float matchmakingStartedAt = Time.realtimeSinceStartup;
        PublishStatus("Looking for match...");
        // Polls while either value is missing and time remains. Real time is used, so time scale
        // does not stretch the timeout. With the defaults of 35 s and a 1 s interval, at most
        // about 35 polls run, fewer when requests are slow.
        while ((string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(playerToken))
               && Time.realtimeSinceStartup - matchmakingStartedAt < matchmakingTimeoutSeconds)
        {
            await DelayAsync(statusPollIntervalSeconds);
            MatchmakingStatusResponse statusResponse = await GetStatusAsync(session, ticketId);
            // Checked after the status call, so a ticket this client cancelled ends as a cancel
            // rather than as a "Cancelled" status error.
            ThrowIfCancelled(requestVersion);
            // Throws for "Cancelled" or "Expired" ticket states, ending the request with an error.
            ValidateTicketStatus(statusResponse);
            sessionId = statusResponse.sessionId ?? string.Empty;
            playerToken = statusResponse.playerToken ?? string.Empty;
            // Rebuilt on every poll, so MatchFound receives the descriptor from the last response.
            descriptor = BuildMatchDescriptor(statusResponse);
        }

        if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(playerToken))
        {
            // Clears the shared ticket only if it still belongs to this request, since a newer
            // request may already have replaced it.
            if (activeTicketId == ticketId)
            {
                activeTicketId = string.Empty;
            }

            await CancelTicketAsync(session, ticketId);
            throw new InvalidOperationException("Timed out looking for a match.");
        }

        // Raised before any server is ready, so listeners get player identities and visuals while
        // the connect polling below continues.
        MatchFound?.Invoke(descriptor);

        float sessionJoinStartedAt = Time.realtimeSinceStartup;
        PublishStatus("Match found. Preparing session...");
        while (Time.realtimeSinceStartup - sessionJoinStartedAt < sessionJoinTimeoutSeconds)
        {
            // Checked before each connect call so a cancel stops polling without another request.
            ThrowIfCancelled(requestVersion);
            ConnectResponse connectResponse = await ConnectAsync(session, sessionId, ticketId, playerToken);
            // A 202 reply parses to a response without an address or port, so IsReady is false and
            // polling continues.
            if (connectResponse.IsReady)
            {
                // Cleared so a later cancel does not try to cancel a ticket that already has a
                // ready server.
                activeTicketId = string.Empty;
                PublishStatus("Connecting to match server...");
                return new DedicatedServerConnectInfo
                {
                    host = connectResponse.ip ?? string.Empty,
                    port = (ushort)Mathf.Clamp(connectResponse.port, 0, ushort.MaxValue),
                    sessionId = sessionId,
                    playerId = playerId,
                    playerToken = playerToken,
                    gameType = GameType.SingleBall
                };
            }

            await DelayAsync(connectPollIntervalSeconds);
        }

        throw new InvalidOperationException("Timed out waiting for the match server.");
    }

    /// <summary>
    /// Cancels the local caller's active online matchmaking ticket if one exists.
    /// </summary>
    public async Task CancelMatchmakingAsync()
    {
        // Bumped even when no ticket exists yet, so a request still awaiting its enqueue sees the
        // cancel and cancels its own ticket.
        matchmakingRequestVersion++;
        string ticketId = activeTicketId;
        activeTicketId = string.Empty;

        // With no stored ticket, no server call is made; the version bump above is the only
        // effect.
        if (string.IsNullOrWhiteSpace(ticketId))
        {
            return;
        }

        AuthSession session = ResolveActiveSession();
        await CancelTicketAsync(session, ticketId);
    }

    private async Task CancelTicketAsync(AuthSession session, string ticketId)
    {
        if (string.IsNullOrWhiteSpace(ticketId))
        {
            return;
        }

        CancelMatchmakingRequest request = new CancelMatchmakingRequest
        {
            ticketId = ticketId
        };

        // Sent with the build token and the account's bearer token; a 202 reply is not accepted
        // here.
        await SendJsonAsync<CancelMatchmakingResponse>(
            "POST",
            "/matchmaking/cancel",
            JsonUtility.ToJson(request),
            true,
            false,
            session);
    }

    private void ThrowIfCancelled(int requestVersion)
    {
        if (requestVersion != matchmakingRequestVersion)
        {
            throw new OperationCanceledException();
        }
    }

    private void PublishStatus(string status)
    {
        // Blank status text is dropped, so listeners only receive non-empty messages.
        if (!string.IsNullOrWhiteSpace(status))
        {
            StatusChanged?.Invoke(status);
        }
    }

    /// <summary>
    /// Submits the local duel request with the current account loadout.
    /// </summary>
    private async Task<EnqueueMatchmakingResponse> EnqueueAsync(
        AuthSession session,
        GameType gameType,
        PlayerProfileSnapshot profile)
    {
        // Mode and ranked flag are fixed for every enqueue; only region, version, profile and
        // loadout vary.
        EnqueueMatchmakingRequest request = new EnqueueMatchmakingRequest
        {
            mode = "duel",
            region = preferredRegion,
            clientVersion = Application.version,
            ranked = true,
            gameType = gameType,
            profile = profile,
            loadout = ResolveLocalLoadoutPayload()
        };

        string payload = JsonUtility.ToJson(request);
        return await SendJsonAsync<EnqueueMatchmakingResponse>(
            "POST",
            "/matchmaking/enqueue",
            payload,
            true,
            false,
            session);
    }

    /// <summary>
    /// Retrieves the current state for a matchmaking ticket.
    /// </summary>
    private async Task<MatchmakingStatusResponse> GetStatusAsync(AuthSession session, string ticketId)
    {
        // The ticket id is escaped so it stays a single path segment.
        string path = "/matchmaking/status/" + UnityWebRequest.EscapeURL(ticketId);
        return await SendJsonAsync<MatchmakingStatusResponse>("GET", path, null, true, false, session);
    }

    /// <summary>
    /// Requests connection details for a matched session.
    /// </summary>
    private async Task<ConnectResponse> ConnectAsync(
        AuthSession session,
        string sessionId,
        string ticketId,
        string playerToken)
    {
        // Each value is escaped separately so characters such as '&' or '=' in a token cannot
        // split the query string.
        string path =
            "/sessions/" + UnityWebRequest.EscapeURL(sessionId)
            + "/connect?ticketId=" + UnityWebRequest.EscapeURL(ticketId)
            + "&playerToken=" + UnityWebRequest.EscapeURL(playerToken);
        // Unlike the other calls, this one omits the build token and accepts a 202 pending reply.
        return await SendJsonAsync<ConnectResponse>("GET", path, null, false, true, session);
    }

    /// <summary>
    /// Sends a JSON request and parses the response payload.
    /// </summary>
    private async Task<TResponse> SendJsonAsync<TResponse>(
        string method,
        string relativePath,
        string payload,
        bool includeBuildToken,
        bool allowPendingResponse = false,
        AuthSession accountSession = null)
        where TResponse : class, new()
    {
        string url = BuildUrl(relativePath);
        using UnityWebRequest request = new UnityWebRequest(url, method);
        // DownloadHandlerBuffer keeps the body so it can be read as text after the request
        // completes; the using declaration disposes the request when this method returns.
        request.downloadHandler = new DownloadHandlerBuffer();
        request.SetRequestHeader("Accept", "application/json");

        if (includeBuildToken && !string.IsNullOrWhiteSpace(buildToken))
        {
            request.SetRequestHeader("X-Ixletor-Build-Token", buildToken);
        }

        if (accountSession != null && !string.IsNullOrWhiteSpace(accountSession.AccessToken))
        {
            request.SetRequestHeader("Authorization", "Bearer " + accountSession.AccessToken);
        }

        // A body and Content-Type header are added only for non-blank payloads; GET calls pass
        // null.
        if (!string.IsNullOrWhiteSpace(payload))
        {
            byte[] body = Encoding.UTF8.GetBytes(payload);
            request.uploadHandler = new UploadHandlerRaw(body);
            request.SetRequestHeader("Content-Type", "application/json");
        }

        await SendAsync(request);

        string responseText = request.downloadHandler != null ? request.downloadHandler.text : string.Empty;
        int statusCode = (int)request.responseCode;
        // Only transport-level results count as failures here. HTTP error statuses fall through to
        // the status-code checks, so the server's error message can be read from the body.
        bool failed =
            request.result == UnityWebRequest.Result.ConnectionError
            || request.result == UnityWebRequest.Result.DataProcessingError;

        if (failed)
        {
            throw new InvalidOperationException(request.error);
        }

        // When allowed, 202 is returned as a parsed body, or as an empty instance if parsing
        // yields null, instead of being treated as an error.
        if (allowPendingResponse && statusCode == 202)
        {
            TResponse pendingResponse = JsonUtility.FromJson<TResponse>(responseText);
            if (pendingResponse == null)
            {
                pendingResponse = new TResponse();
            }

            return pendingResponse;
        }

        // Any other code outside 200 to 299 throws, using the body's "message" field if present,
        // then the request error text, then a generic message.
        if (statusCode < 200 || statusCode >= 300)
        {
            throw new InvalidOperationException(ExtractErrorMessage(responseText, request.error));
        }

        // An empty successful body yields a default instance, which the new() constraint makes
        // possible.
        if (string.IsNullOrWhiteSpace(responseText))
        {
            return new TResponse();
        }

        TResponse response = JsonUtility.FromJson<TResponse>(responseText);
        if (response == null)
        {
            response = new TResponse();
        }
        return response;
    }

    private static Task SendAsync(UnityWebRequest request)
    {
        // Bridges Unity's async operation to a Task that completes when the request finishes.
        // TrySetResult tolerates a second completion signal.
        TaskCompletionSource<bool> completionSource = new TaskCompletionSource<bool>();
        UnityWebRequestAsyncOperation operation = request.SendWebRequest();
        operation.completed += _ => completionSource.TrySetResult(true);
        return completionSource.Task;
    }

    private static Task DelayAsync(float seconds)
    {
        // Same conversion as elsewhere: seconds to milliseconds, never below 1 ms.
        return Task.Delay(Mathf.Max(1, Mathf.RoundToInt(seconds * 1000f)));
    }

    private static string ExtractErrorMessage(string responseText, string fallbackMessage)
    {
        if (!string.IsNullOrWhiteSpace(responseText))
        {
            // JsonUtility fills only fields whose names match keys in the body; an error body
            // without "message" falls through to the fallback.
            ApiErrorResponse errorResponse = JsonUtility.FromJson<ApiErrorResponse>(responseText);
            if (!string.IsNullOrWhiteSpace(errorResponse.message))
            {
                return errorResponse.message;
            }
        }

        if (!string.IsNullOrWhiteSpace(fallbackMessage))
        {
            return fallbackMessage;
        }

        return "Request failed.";
    }

    private void ValidateTicketStatus(MatchmakingStatusResponse response)
    {
        if (response == null)
        {
            throw new InvalidOperationException("Matchmaking returned an empty status response.");
        }

        // Comparison is ordinal and case-sensitive, so only the exact spellings end the ticket;
        // any other status keeps polling.
        if (string.Equals(response.status, "Cancelled", StringComparison.Ordinal)
            || string.Equals(response.status, "Expired", StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "Matchmaking ticket ended with status '" + response.status + "'.");
        }
    }

    private PlayerProfileSnapshot ResolveLocalProfile()
    {
        if (!profileSnapshotProvider)
        {
            // Without a provider, the profile comes from PlayerProfilePrefs with fixed default
            // arguments.
            return PlayerProfilePrefs.Load("Player", string.Empty, string.Empty, "bronze_3");
        }

        return profileSnapshotProvider.GetSnapshot();
    }

    private MatchmakingLoadoutPayload ResolveLocalLoadoutPayload()
    {
        AccountLoadout loadout = null;
        // The Unity bool conversion treats a destroyed provider as absent; a null loadout later
        // falls back to the stored or default loadout.
        if (applicationStateProvider && applicationStateProvider.Account != null)
        {
            loadout = applicationStateProvider.Account.Loadout;
        }

        return MatchmakingLoadoutPayload.From(PlayerLoadoutPrefs.ResolveMostRecent(loadout));
    }

    private AuthSession ResolveActiveSession()
    {
        if (!applicationStateProvider)
        {
            throw new InvalidOperationException("Application state provider is required for online matchmaking.");
        }

        AuthSession session = applicationStateProvider.Session;
        if (session == null || string.IsNullOrWhiteSpace(session.AccessToken))
        {
            throw new InvalidOperationException("Online matchmaking requires an active account session.");
        }

        return session;
    }

    private string ResolveInternalPlayerId()
    {
        // Provider, account and player must all exist, and the player id must be non-blank, or
        // matchmaking cannot start.
        if (!applicationStateProvider || applicationStateProvider.Account == null || applicationStateProvider.Account.Player == null)
        {
            throw new InvalidOperationException("Online matchmaking requires a bootstrapped player account.");
        }

        string playerId = applicationStateProvider.Account.Player.PlayerId;
        if (string.IsNullOrWhiteSpace(playerId))
        {
            throw new InvalidOperationException("Online matchmaking requires a server player identity.");
        }

        return playerId;
    }

    private static NetworkMatchDescriptor BuildMatchDescriptor(MatchmakingStatusResponse response)
    {
        if (response == null)
        {
            // A null response gives a default descriptor rather than throwing.
            return default;
        }

        // Session state is Lobby while no session id is known and LoadingMatch once one is
        // assigned. Each visual loadout is left at its default when its id is blank.
        return new NetworkMatchDescriptor
        {
            matchId = response.sessionId ?? string.Empty,
            playerMode = PlayerMode.OnlinePvP,
            gameType = response.gameType,
            sessionState = string.IsNullOrWhiteSpace(response.sessionId)
                ? NetworkSessionState.Lobby
                : NetworkSessionState.LoadingMatch,
            connectedPlayers = response.connectedPlayers,
            maxPlayers = response.maxPlayers,
            bottomPlayerIdentity = response.bottomPlayerIdentity,
            topPlayerIdentity = response.topPlayerIdentity,
            bottomWardenVisuals = CreateWardenVisualLoadout(response.bottomWardenId, response.bottomWardenSkinId),
            topWardenVisuals = CreateWardenVisualLoadout(response.topWardenId, response.topWardenSkinId),
            bottomBrickVisuals = CreateBrickVisualLoadout(response.bottomBrickSkinId),
            topBrickVisuals = CreateBrickVisualLoadout(response.topBrickSkinId),
            bottomBreakerVisuals = CreateBreakerVisualLoadout(response.bottomBreakerSkinId),
            topBreakerVisuals = CreateBreakerVisualLoadout(response.topBreakerSkinId),
            bottomFalloutVisuals = CreateFalloutVisualLoadout(response.bottomFalloutSkinId),
            topFalloutVisuals = CreateFalloutVisualLoadout(response.topFalloutSkinId),
            bottomFieldVisuals = CreateFieldVisualLoadout(response.bottomFieldSkinId),
            topFieldVisuals = CreateFieldVisualLoadout(response.topFieldSkinId)
        };
    }

    private static WardenVisualLoadout CreateWardenVisualLoadout(string wardenId, string wardenSkinId)
    {
        // Only the warden id decides whether a loadout is built; a blank skin id is passed through
        // as it is.
        return string.IsNullOrWhiteSpace(wardenId)
            ? default
            : new WardenVisualLoadout(wardenId, wardenSkinId);
    }

    private static BrickVisualLoadout CreateBrickVisualLoadout(string brickSkinId)
    {
        return string.IsNullOrWhiteSpace(brickSkinId)
            ? default
            : new BrickVisualLoadout(brickSkinId);
    }

    private static FieldVisualLoadout CreateFieldVisualLoadout(string fieldSkinId)
    {
        return string.IsNullOrWhiteSpace(fieldSkinId)
            ? default
            : new FieldVisualLoadout(fieldSkinId);
    }

    private static BreakerVisualLoadout CreateBreakerVisualLoadout(string breakerSkinId)
    {
        return string.IsNullOrWhiteSpace(breakerSkinId)
            ? default
            : new BreakerVisualLoadout(breakerSkinId);
    }

    private static FalloutVisualLoadout CreateFalloutVisualLoadout(string falloutSkinId)
    {
        return string.IsNullOrWhiteSpace(falloutSkinId)
            ? default
            : new FalloutVisualLoadout(falloutSkinId);
    }

    /// <summary>
    /// Builds a full API URL from a relative path.
    /// </summary>
    private string BuildUrl(string relativePath)
    {
        string resolvedBaseUrl = string.IsNullOrWhiteSpace(apiBaseUrl) ? DefaultApiBaseUrl : apiBaseUrl;
        string baseUrl = resolvedBaseUrl.TrimEnd('/');
        string path = relativePath.StartsWith("/") ? relativePath : "/" + relativePath;
        return baseUrl + path;
    }

    /// <summary>
    /// JsonUtility writes public fields under their own names, so renaming a field in these request
    /// classes changes the JSON the backend receives.
    /// </summary>
    [Serializable]
    private sealed class EnqueueMatchmakingRequest
    {
        [UsedImplicitly]
        public string mode;

        [UsedImplicitly]
        public string region;

        [UsedImplicitly]
        public string clientVersion;

        [UsedImplicitly]
        public GameType gameType;

        [UsedImplicitly]
        public bool ranked;

        [UsedImplicitly]
        public PlayerProfileSnapshot profile;

        [UsedImplicitly]
        public MatchmakingLoadoutPayload loadout;
    }

    [Serializable]
    private sealed class MatchmakingLoadoutPayload
    {
        [UsedImplicitly]
        public string wardenId;

        [UsedImplicitly]
        public string wardenSkinId;

        [UsedImplicitly]
        public string breakerSkinId;

        [UsedImplicitly]
        public string brickSkinId;

        [UsedImplicitly]
        public string wallSkinId;

        [UsedImplicitly]
        public string falloutSkinId;

        [UsedImplicitly]
        public string fieldSkinId;

        /// <summary>
        /// Written as a round-trip "O" timestamp in UTC with invariant culture, so the output does
        /// not depend on the device locale.
        /// </summary>
        [UsedImplicitly]
        public string updatedAt;

        public static MatchmakingLoadoutPayload From(AccountLoadout loadout)
        {
            if (loadout == null)
            {
                // A null loadout is replaced by the default one, so every field is filled from
                // some loadout.
                loadout = PlayerLoadoutPrefs.CreateDefault();
            }

            return new MatchmakingLoadoutPayload
            {
                wardenId = loadout.WardenId,
                wardenSkinId = loadout.WardenSkinId,
                breakerSkinId = loadout.BreakerSkinId,
                brickSkinId = loadout.BrickSkinId,
                wallSkinId = loadout.WallSkinId,
                falloutSkinId = loadout.FalloutSkinId,
                fieldSkinId = loadout.FieldSkinId,
                updatedAt = loadout.UpdatedAtUtc.UtcDateTime.ToString(
                    "O",
                    System.Globalization.CultureInfo.InvariantCulture)
            };
        }
    }

    /// <summary>
    /// JsonUtility fills fields by matching key names; keys absent from the body leave strings null
    /// and numbers zero. Because the enqueue response inherits this shape, BuildMatchDescriptor
    /// accepts both.
    /// </summary>
    [Serializable]
    private class MatchmakingStatusResponse
    {
        public string ticketId;
        public string status;
        public string sessionId;
        public string playerToken;
        public GameType gameType;
        /// <summary>
        /// Player counts are bytes, so JSON values must fit 0 to 255.
        /// </summary>
        public byte connectedPlayers;
        public byte maxPlayers;
        public NetworkPlayerIdentity bottomPlayerIdentity;
        public NetworkPlayerIdentity topPlayerIdentity;
        public string bottomWardenId;
        public string bottomWardenSkinId;
        public string topWardenId;
        public string topWardenSkinId;
        public string bottomBrickSkinId;
        public string topBrickSkinId;
        public string bottomBreakerSkinId;
        public string topBreakerSkinId;
        public string bottomFalloutSkinId;
        public string topFalloutSkinId;
        public string bottomFieldSkinId;
        public string topFieldSkinId;
    }

    [Serializable]
    private sealed class EnqueueMatchmakingResponse : MatchmakingStatusResponse
    {
    }

    [Serializable]
    private sealed class CancelMatchmakingRequest
    {
        [UsedImplicitly]
        public string ticketId;
    }

    [Serializable]
    private sealed class CancelMatchmakingResponse
    {
        public string ticketId;
        public string status;
    }

    [Serializable]
    private sealed class ConnectResponse
    {
        public string sessionId;
        public string status;
        public string message;
        public string serverId;
        public string ip;
        public int port;
        public int playerSlot;
        public uint matchSeed;

        /// <summary>
        /// Ready means a non-blank address and a positive port, which a 202 or empty body never
        /// provides.
        /// </summary>
        public bool IsReady => !string.IsNullOrWhiteSpace(ip) && port > 0;
    }

    [Serializable]
    private sealed class ServerWarmupRequest
    {
        [UsedImplicitly]
        public string region;

        [UsedImplicitly]
        public string clientVersion;
    }

    [Serializable]
    private sealed class ServerWarmupResponse
    {
        public string requestId;
        public string status;
        public string message;
    }

    /// <summary>
    /// Parsed from error bodies by ExtractErrorMessage, which reads only the message field.
    /// </summary>
    [Serializable]
    private sealed class ApiErrorResponse
    {
        public string error;
        public string message;
    }
}
