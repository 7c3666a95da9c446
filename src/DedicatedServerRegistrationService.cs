/*
 * Registers a dedicated server process with a backend HTTP API, then carries its later calls:
 * heartbeat, session-ready and session-ended. Registration only runs when a provisioning request
 * id and a registration token are in the environment. It sends identity and capacity from the
 * process config, the environment or the inspector, and retries transient failures after a fixed
 * delay. A success stores a RuntimeRegistrationState; its server id and runtime token are what the
 * other calls take as arguments and send in a runtime-token header. Each request goes through
 * UnityWebRequest wrapped in a Task, with JSON through JsonUtility.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.Networking;

[DisallowMultipleComponent]
public sealed class DedicatedServerRegistrationService : MonoBehaviour
{
    /// <summary>
    /// Last fallback for the API base, used only when both the environment variable and the
    /// inspector field are blank.
    /// </summary>
    private const string DefaultApiBaseUrl = "https://api.game-backend.example/ixletor";
    /// <summary>
    /// Environment variables are read again on every call through ResolveEnvironmentValue rather
    /// than cached, so a changed value takes effect on the next request.
    /// </summary>
    private const string ApiBaseUrlEnvironmentVariable = "IXLETOR_API_BASE_URL";
    private const string ProvisioningRequestIdEnvironmentVariable = "IXLETOR_PROVISIONING_REQUEST_ID";
    private const string ServerRegistrationTokenEnvironmentVariable = "IXLETOR_SERVER_REGISTRATION_TOKEN";
    private const string ServerNameEnvironmentVariable = "IXLETOR_SERVER_NAME";
    private const string ServerProviderEnvironmentVariable = "IXLETOR_PROVIDER";
    private const string ServerRegionEnvironmentVariable = "IXLETOR_REGION";

    [Header("Defaults")]
    [SerializeField]
    private string fallbackApiBaseUrl = DefaultApiBaseUrl;

    [SerializeField]
    private string fallbackRegion = "south-africa";

    [SerializeField]
    private string fallbackProvider = "playflow";

    /// <summary>
    /// A generated id is this prefix followed by the 32 hex digits of a new Guid. It is used only
    /// when neither the process config nor the server-name variable supplies an id.
    /// </summary>
    [SerializeField]
    private string fallbackServerIdPrefix = "arbiter-";

    /// <summary>
    /// Used only when the process config gives zero or less, and the result is raised to at least 1
    /// either way.
    /// </summary>
    [Header("Capacity")]
    [SerializeField]
    private int maxSessions = 1;

    [SerializeField]
    private int maxPlayers = 2;

    /// <summary>
    /// With the defaults, registration makes up to 60 attempts about one second apart, plus the
    /// time each request takes. Values below 1 still give one attempt.
    /// </summary>
    [Header("Retry")]
    [SerializeField]
    private int maxRegistrationAttempts = 60;

    [SerializeField]
    private float retryDelaySeconds = 1f;

    /// <summary>
    /// Stays at its default until a registration succeeds, so IsRegistered reports false before
    /// then and after a failed or skipped registration.
    /// </summary>
    private RuntimeRegistrationState currentRuntimeState;

    public RuntimeRegistrationState CurrentRuntimeState => currentRuntimeState;

    public async Task<RegisterAvailableServerResult> RegisterAvailableServerAsync(DedicatedServerProcessConfig processConfig)
    {
        string provisioningRequestId = ResolveEnvironmentValue(ProvisioningRequestIdEnvironmentVariable);
        string registrationToken = ResolveEnvironmentValue(ServerRegistrationTokenEnvironmentVariable);
        // Without both values no request is sent. The result has success false and the fixed
        // skipped message, which callers can tell from a failure only by its text.
        if (string.IsNullOrWhiteSpace(provisioningRequestId) || string.IsNullOrWhiteSpace(registrationToken))
        {
            Debug.Log("Dedicated server registration skipped because provisioning env vars are missing.");
            return RegisterAvailableServerResult.Skipped();
        }

        var request = new RegisterServerRequest
        {
            serverId = ResolveServerId(processConfig.serverId),
            region = ResolveRegion(processConfig.region),
            provider = ResolveProvider(processConfig.provider),
            provisioningRequestId = provisioningRequestId,
            maxSessions = Mathf.Max(1, processConfig.maxSessions > 0 ? processConfig.maxSessions : maxSessions),
            maxPlayers = Mathf.Max(1, processConfig.maxPlayers > 0 ? processConfig.maxPlayers : maxPlayers)
        };

        int attempts = Mathf.Max(1, maxRegistrationAttempts);
        for (int attempt = 1; attempt <= attempts; attempt++)
        {
            RegisterAttemptResult attemptResult = await TryRegisterOnceAsync(request, registrationToken);
            if (attemptResult.success)
            {
                // The server id in the response wins when it is non-blank. Otherwise the id that
                // was sent is kept, so the stored state always has some id.
                currentRuntimeState = new RuntimeRegistrationState(
                    true,
                    string.IsNullOrWhiteSpace(attemptResult.response.serverId) ? request.serverId : attemptResult.response.serverId,
                    attemptResult.response.serverRuntimeToken,
                    attemptResult.response.serverToken);
                Debug.Log($"Dedicated server registered with proxy as '{request.serverId}' on attempt {attempt}.");
                return RegisterAvailableServerResult.Success(
                    currentRuntimeState.serverId,
                    currentRuntimeState.serverRuntimeToken,
                    currentRuntimeState.serverToken);
            }

            // A non-retryable answer, such as a 4xx other than 408 or 429, ends the loop at once
            // without waiting.
            if (!attemptResult.retryable)
            {
                Debug.LogError($"Dedicated server registration failed: {attemptResult.message}");
                return RegisterAvailableServerResult.Failed(attemptResult.message);
            }

            Debug.LogWarning($"Dedicated server registration pending: {attemptResult.message} Retrying {attempt}/{attempts}.");
            // The delay also runs after the last failed attempt, just before the loop exits with
            // the all-attempts failure.
            await DelayAsync(retryDelaySeconds);
        }

        Debug.LogError("Dedicated server registration failed after all retry attempts.");
        return RegisterAvailableServerResult.Failed("Dedicated server registration failed after all retry attempts.");
    }

    /// <summary>
    /// Returns a failure without any request when the id or token is blank. On success, a null
    /// parsed body is replaced by an empty one, so HeartbeatResult gets a non-null response to
    /// convert.
    /// </summary>
    public async Task<HeartbeatResult> SendHeartbeatAsync(string serverId, string serverRuntimeToken, DedicatedServerHeartbeatRequest body)
    {
        if (string.IsNullOrWhiteSpace(serverId) || string.IsNullOrWhiteSpace(serverRuntimeToken))
        {
            return HeartbeatResult.Failed("Missing server runtime identity.");
        }

        string payload = JsonUtility.ToJson(body);
        // The server id is URL-escaped so characters such as '/' or spaces stay inside a single
        // path segment.
        ServerApiCallResult<HeartbeatResponse> result = await SendServerJsonAsync<HeartbeatResponse>(
            "POST",
            $"/servers/{UnityWebRequest.EscapeURL(serverId)}/heartbeat",
            payload,
            serverRuntimeToken);

        return result.success
            ? HeartbeatResult.Success(result.response ?? new HeartbeatResponse())
            : HeartbeatResult.Failed(result.message);
    }

    /// <summary>
    /// True only when the call returns 2xx. Any blank argument returns false without a request, and
    /// the parsed body is not looked at.
    /// </summary>
    public async Task<bool> ReportSessionReadyAsync(string serverId, string serverRuntimeToken, string sessionId)
    {
        if (string.IsNullOrWhiteSpace(serverId) || string.IsNullOrWhiteSpace(serverRuntimeToken) || string.IsNullOrWhiteSpace(sessionId))
        {
            return false;
        }

        string payload = JsonUtility.ToJson(new SessionStatusRequest
        {
            sessionId = sessionId,
            status = "ready"
        });

        ServerApiCallResult<ApiErrorResponse> result = await SendServerJsonAsync<ApiErrorResponse>(
            "POST",
            $"/servers/{UnityWebRequest.EscapeURL(serverId)}/session-ready",
            payload,
            serverRuntimeToken);

        return result.success;
    }

    /// <summary>
    /// The status string is sent as given, and the outcome of the call is discarded, so a failed
    /// report is neither logged nor returned here.
    /// </summary>
    public async Task ReportSessionEndedAsync(
        string serverId,
        string serverRuntimeToken,
        string sessionId,
        string status,
        DedicatedServerSessionResult sessionResult = default)
    {
        if (string.IsNullOrWhiteSpace(serverId) || string.IsNullOrWhiteSpace(serverRuntimeToken) || string.IsNullOrWhiteSpace(sessionId))
        {
            return;
        }

        var requestBody = new SessionStatusRequest
        {
            sessionId = sessionId,
            status = status
        };

        // Winner and reason are added only when at least one of them is non-blank; a default
        // DedicatedServerSessionResult leaves both unset.
        if (sessionResult.HasResult)
        {
            requestBody.winnerPlayerId = sessionResult.winnerPlayerId;
            requestBody.reason = sessionResult.reason;
        }

        string payload = JsonUtility.ToJson(requestBody);

        await SendServerJsonAsync<ApiErrorResponse>(
            "POST",
            $"/servers/{UnityWebRequest.EscapeURL(serverId)}/session-ended",
            payload,
            serverRuntimeToken);
    }

    /// <summary>
    /// Sorts one registration call into success, retry or fail. The loop in
    /// RegisterAvailableServerAsync decides from that whether to stop or wait and try again.
    /// </summary>
    private async Task<RegisterAttemptResult> TryRegisterOnceAsync(RegisterServerRequest body, string registrationToken)
    {
        string payload = JsonUtility.ToJson(body);
        string url = BuildUrl("/servers/register");
        using UnityWebRequest request = new UnityWebRequest(url, UnityWebRequest.kHttpVerbPOST);
        request.downloadHandler = new DownloadHandlerBuffer();
        request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(payload));
        request.SetRequestHeader("Accept", "application/json");
        request.SetRequestHeader("Content-Type", "application/json");
        // Registration authenticates with the registration token. Every later call instead sends
        // the runtime token returned here under a different header.
        request.SetRequestHeader("X-Ixletor-Server-Registration-Token", registrationToken);

        try
        {
            await SendAsync(request);
        }
        catch (Exception exception)
        {
            // Any exception while sending counts as transient and is retried.
            return RegisterAttemptResult.Retry($"Network error: {exception.Message}");
        }

        string responseText = request.downloadHandler != null ? request.downloadHandler.text : string.Empty;
        int statusCode = (int)request.responseCode;
        // Connection and data-processing errors are retried. Protocol errors fall through to the
        // status-code checks below.
        if (request.result == UnityWebRequest.Result.ConnectionError || request.result == UnityWebRequest.Result.DataProcessingError)
        {
            return RegisterAttemptResult.Retry(request.error);
        }

        // An empty or null-parsing 2xx body still counts as success, with all response fields
        // null; the caller then falls back to the requested server id.
        if (statusCode >= 200 && statusCode < 300)
        {
            RegisterServerResponse response = string.IsNullOrWhiteSpace(responseText)
                ? new RegisterServerResponse()
                : JsonUtility.FromJson<RegisterServerResponse>(responseText) ?? new RegisterServerResponse();
            return RegisterAttemptResult.Success(response);
        }

        ApiErrorResponse apiError = ExtractError(responseText, request.error);
        // Because && binds tighter than ||, this reads as (503 with that error) or 408 or 429 or
        // any status of 500 and above. Since 503 is already at least 500, every 503 retries
        // whatever its error code. For example, 404 fails at once while 502 retries.
        if (statusCode == 503 && string.Equals(apiError.error, "server_endpoint_not_ready", StringComparison.Ordinal) ||
            statusCode == 408 || statusCode == 429 || statusCode >= 500)
        {
            return RegisterAttemptResult.Retry(apiError.message);
        }

        return RegisterAttemptResult.Fail(apiError.message);
    }

    /// <summary>
    /// Makes a single attempt with no retry. Every failure path carries a message and a new
    /// TResponse, so callers never see a null response.
    /// </summary>
    private async Task<ServerApiCallResult<TResponse>> SendServerJsonAsync<TResponse>(
        string method,
        string relativePath,
        string payload,
        string serverRuntimeToken)
        where TResponse : class, new()
    {
        string url = BuildUrl(relativePath);
        using UnityWebRequest request = new UnityWebRequest(url, method);
        request.downloadHandler = new DownloadHandlerBuffer();
        request.SetRequestHeader("Accept", "application/json");
        request.SetRequestHeader("X-Ixletor-Server-Runtime-Token", serverRuntimeToken);
        // A blank payload sends no body and no Content-Type header.
        if (!string.IsNullOrWhiteSpace(payload))
        {
            request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(payload));
            request.SetRequestHeader("Content-Type", "application/json");
        }

        try
        {
            await SendAsync(request);
        }
        catch (Exception exception)
        {
            return ServerApiCallResult<TResponse>.Failed(exception.Message);
        }

        string responseText = request.downloadHandler != null ? request.downloadHandler.text : string.Empty;
        int statusCode = (int)request.responseCode;
        if (request.result == UnityWebRequest.Result.ConnectionError || request.result == UnityWebRequest.Result.DataProcessingError)
        {
            return ServerApiCallResult<TResponse>.Failed(request.error);
        }

        // The failure message comes from the body's message field if it has one, else the request
        // error, else "Request failed.".
        if (statusCode < 200 || statusCode >= 300)
        {
            ApiErrorResponse error = ExtractError(responseText, request.error);
            return ServerApiCallResult<TResponse>.Failed(error.message);
        }

        // An empty 2xx body becomes a fresh TResponse, so bodyless success replies still parse as
        // success.
        if (string.IsNullOrWhiteSpace(responseText))
        {
            return ServerApiCallResult<TResponse>.Success(new TResponse());
        }

        TResponse response = JsonUtility.FromJson<TResponse>(responseText) ?? new TResponse();
        return ServerApiCallResult<TResponse>.Success(response);
    }

    /// <summary>
    /// Order is process config, then the server-name variable, then a generated id. A new Guid is
    /// made on each call, so a generated id differs between calls.
    /// </summary>
    private string ResolveServerId(string processServerId)
    {
        if (!string.IsNullOrWhiteSpace(processServerId))
        {
            return processServerId;
        }

        string fromEnvironment = ResolveEnvironmentValue(ServerNameEnvironmentVariable);
        return string.IsNullOrWhiteSpace(fromEnvironment)
            ? $"{fallbackServerIdPrefix}{Guid.NewGuid():N}"
            : fromEnvironment;
    }

    /// <summary>
    /// Same order as the server id: process config, then the region variable, then the inspector
    /// fallback.
    /// </summary>
    private string ResolveRegion(string processRegion)
    {
        if (!string.IsNullOrWhiteSpace(processRegion))
        {
            return processRegion;
        }

        string fromEnvironment = ResolveEnvironmentValue(ServerRegionEnvironmentVariable);
        return string.IsNullOrWhiteSpace(fromEnvironment) ? fallbackRegion : fromEnvironment;
    }

    /// <summary>
    /// Same order: process config, then the provider variable, then the inspector fallback.
    /// </summary>
    private string ResolveProvider(string processProvider)
    {
        if (!string.IsNullOrWhiteSpace(processProvider))
        {
            return processProvider;
        }

        string fromEnvironment = ResolveEnvironmentValue(ServerProviderEnvironmentVariable);
        return string.IsNullOrWhiteSpace(fromEnvironment) ? fallbackProvider : fromEnvironment;
    }

    /// <summary>
    /// Removes all trailing slashes from the base and makes sure the path starts with one. For
    /// example, a base ending in "api//" and the path "servers/register" join as
    /// "api/servers/register".
    /// </summary>
    private string BuildUrl(string relativePath)
    {
        string baseUrl = ResolveEnvironmentValue(ApiBaseUrlEnvironmentVariable);
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            baseUrl = string.IsNullOrWhiteSpace(fallbackApiBaseUrl) ? DefaultApiBaseUrl : fallbackApiBaseUrl;
        }

        string normalizedBase = baseUrl.TrimEnd('/');
        string normalizedPath = relativePath.StartsWith("/") ? relativePath : "/" + relativePath;
        return normalizedBase + normalizedPath;
    }

    /// <summary>
    /// Always returns a non-null error with a non-blank message. Error is empty unless a JSON body
    /// supplied one, and a parsed body with a blank message gets the fallback or "Request failed.".
    /// </summary>
    private static ApiErrorResponse ExtractError(string responseText, string fallbackMessage)
    {
        if (!string.IsNullOrWhiteSpace(responseText))
        {
            ApiErrorResponse parsed = null;
            try
            {
                parsed = JsonUtility.FromJson<ApiErrorResponse>(responseText);
            }
            catch (ArgumentException)
            {
                // A body that is not JSON uses the fallback message below.
            }

            if (parsed != null)
            {
                if (string.IsNullOrWhiteSpace(parsed.message))
                {
                    parsed.message = string.IsNullOrWhiteSpace(fallbackMessage) ? "Request failed." : fallbackMessage;
                }

                return parsed;
            }
        }

        return new ApiErrorResponse
        {
            error = string.Empty,
            message = string.IsNullOrWhiteSpace(fallbackMessage) ? "Request failed." : fallbackMessage
        };
    }

    /// <summary>
    /// Turns an unset variable into an empty string, so callers only need whitespace checks.
    /// </summary>
    private static string ResolveEnvironmentValue(string variableName)
    {
        return Environment.GetEnvironmentVariable(variableName) ?? string.Empty;
    }

    /// <summary>
    /// The task completes when the operation finishes, whatever the HTTP outcome, so callers must
    /// inspect result and responseCode. Callers await it inside their using blocks, so the request
    /// is disposed only after completion.
    /// </summary>
    private static Task SendAsync(UnityWebRequest request)
    {
        TaskCompletionSource<bool> completionSource = new TaskCompletionSource<bool>();
        request.SendWebRequest().completed += _ => completionSource.TrySetResult(true);
        return completionSource.Task;
    }

    /// <summary>
    /// Seconds are rounded to whole milliseconds with a floor of 1. For example, 1f waits 1000 ms,
    /// and 0 or a negative value waits 1 ms.
    /// </summary>
    private static Task DelayAsync(float seconds)
    {
        return Task.Delay(Mathf.Max(1, Mathf.RoundToInt(seconds * 1000f)));
    }

    /// <summary>
    /// Field names are the JSON keys JsonUtility writes, so renaming a field changes what the API
    /// receives.
    /// </summary>
    [Serializable]
    private sealed class RegisterServerRequest
    {
        public string serverId;

        [UsedImplicitly]
        public string region;

        [UsedImplicitly]
        public string provider;

        [UsedImplicitly]
        public string provisioningRequestId;

        [UsedImplicitly]
        public int maxSessions;

        [UsedImplicitly]
        public int maxPlayers;
    }

    /// <summary>
    /// Filled by name from the registration reply; keys absent from the reply leave their fields
    /// null.
    /// </summary>
    [Serializable]
    private sealed class RegisterServerResponse
    {
        public string serverId;
        public string serverToken;
        public string serverRuntimeToken;
    }

    /// <summary>
    /// Shared by session-ready and session-ended. Only session-ended ever sets winnerPlayerId and
    /// reason.
    /// </summary>
    [Serializable]
    private sealed class SessionStatusRequest
    {
        [UsedImplicitly]
        public string sessionId;

        [UsedImplicitly]
        public string status;

        [UsedImplicitly]
        public string winnerPlayerId;

        [UsedImplicitly]
        public string reason;
    }

    /// <summary>
    /// Parses error bodies, and also serves as the response type for the session calls, whose
    /// success bodies are not read.
    /// </summary>
    [Serializable]
    private sealed class ApiErrorResponse
    {
        public string error;
        public string message;
    }

    /// <summary>
    /// Success carries an empty message; Failed carries a new TResponse instead of null.
    /// </summary>
    private readonly struct ServerApiCallResult<TResponse>
        where TResponse : class, new()
    {
        public readonly bool success;
        public readonly string message;
        public readonly TResponse response;

        private ServerApiCallResult(bool success, string message, TResponse response)
        {
            this.success = success;
            this.message = message;
            this.response = response;
        }

        public static ServerApiCallResult<TResponse> Success(TResponse response)
        {
            return new ServerApiCallResult<TResponse>(true, string.Empty, response);
        }

        public static ServerApiCallResult<TResponse> Failed(string message)
        {
            return new ServerApiCallResult<TResponse>(false, message, new TResponse());
        }
    }

    /// <summary>
    /// Success is never marked retryable, and both failure kinds carry an empty response, so
    /// callers check success first and then retryable.
    /// </summary>
    private readonly struct RegisterAttemptResult
    {
        public readonly bool success;
        public readonly bool retryable;
        public readonly string message;
        public readonly RegisterServerResponse response;

        private RegisterAttemptResult(bool success, bool retryable, string message, RegisterServerResponse response)
        {
            this.success = success;
            this.retryable = retryable;
            this.message = message;
            this.response = response;
        }

        public static RegisterAttemptResult Success(RegisterServerResponse response)
        {
            return new RegisterAttemptResult(true, false, string.Empty, response);
        }

        public static RegisterAttemptResult Retry(string message)
        {
            return new RegisterAttemptResult(false, true, message, new RegisterServerResponse());
        }

        public static RegisterAttemptResult Fail(string message)
        {
            return new RegisterAttemptResult(false, false, message, new RegisterServerResponse());
        }
    }
}
