/*
 * Builds the sign-up and refresh-token URLs once from the project URL, then both public calls post
 * JSON with the publishable key through the injected HTTP client via SendAsync. SendAsync lets
 * cancellation through unchanged, wraps any other transport exception as a Network failure, turns
 * a null reply into InvalidResponse and a non-success status into a protocol failure. A successful
 * body is parsed into an AuthSession, and argument errors from that parse become InvalidResponse
 * failures.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

/// <summary>
/// Calls the Supabase auth REST API of one project: anonymous sign-up and the refresh-token grant.
/// </summary>
public sealed class SupabaseAuthClient : IAuthClient
{
    private const int TimeoutSeconds = 15;
    /// <summary>
    /// ParseSession rejects a body that is blank or longer than this, 64 × 1024 = 65,536
    /// characters, before handing it to the JSON parser.
    /// </summary>
    private const int MaxResponseLength = 64 * 1024;

    private readonly IJsonHttpClient httpClient;
    private readonly string publishableKey;
    private readonly string signUpUrl;
    private readonly string refreshUrl;

    public SupabaseAuthClient(string supabaseUrl, string publishableKey, IJsonHttpClient httpClient)
    {
        // Only an absolute URI passes, so a bare host name without a scheme is refused here rather
        // than failing at request time.
        if (string.IsNullOrWhiteSpace(supabaseUrl) || !Uri.TryCreate(supabaseUrl, UriKind.Absolute, out _))
        {
            throw new ArgumentException("Supabase URL is invalid.", nameof(supabaseUrl));
        }

        if (string.IsNullOrWhiteSpace(publishableKey))
        {
            throw new ArgumentException("Supabase publishable key is missing.", nameof(publishableKey));
        }

        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        this.publishableKey = publishableKey.Trim();
        // Trailing slashes are trimmed first so joining the path never yields a double slash
        // before auth/v1.
        string authBaseUrl = supabaseUrl.Trim().TrimEnd('/') + "/auth/v1";
        signUpUrl = authBaseUrl + "/signup";
        refreshUrl = authBaseUrl + "/token?grant_type=refresh_token";
    }

    public Awaitable<AuthSession> SignInAnonymouslyAsync(CancellationToken cancellationToken)
    {
        // A sign-up with neither e-mail nor phone is what makes the auth service create an
        // anonymous user.
        return SendAsync(signUpUrl, "{}", cancellationToken);
    }

    public Awaitable<AuthSession> RefreshSessionAsync(string refreshToken, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            throw new ArgumentException("Refresh token is missing.", nameof(refreshToken));
        }

        // JsonUtility writes the field under its own name, giving a body with a single
        // refresh_token member.
        return SendAsync(refreshUrl, JsonUtility.ToJson(new RefreshRequest { refresh_token = refreshToken }), cancellationToken);
    }

    private async Awaitable<AuthSession> SendAsync(string url, string body, CancellationToken cancellationToken)
    {
        // The apikey header carries the publishable key on every request, sign-up and refresh
        // alike.
        Dictionary<string, string> headers = new Dictionary<string, string>
        {
            { "apikey", publishableKey },
            { "Content-Type", "application/json" },
            { "Accept", "application/json" },
        };
        JsonHttpResponse response;
        try
        {
            response = await httpClient.SendAsync(new JsonHttpRequest(url, "POST", body, TimeoutSeconds, headers), cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Without this clause the general catch below would wrap cancellation as a Network
            // failure, and callers could no longer tell a cancel from a transport error.
            throw;
        }
        catch (Exception exception)
        {
            throw new AuthClientException(AuthClientFailure.Network, 0L, string.Empty, "Auth transport failed.", exception);
        }

        // A null reply carries no status, so 0 is reported in its place.
        if (response == null)
        {
            throw new AuthClientException(AuthClientFailure.InvalidResponse, 0L, string.Empty, "Auth service returned no response.");
        }

        if (!response.IsSuccess)
        {
            throw CreateProtocolException(response);
        }

        return ParseSession(response);
    }

    private static AuthSession ParseSession(JsonHttpResponse response)
    {
        if (string.IsNullOrWhiteSpace(response.Body) || response.Body.Length > MaxResponseLength)
        {
            throw CreateInvalidResponseException(response.StatusCode);
        }

        try
        {
            // JsonUtility matches fields by name, so the DTO fields below keep the service's
            // snake_case spelling; members missing from the body stay at their defaults.
            TokenResponse token = JsonUtility.FromJson<TokenResponse>(response.Body);
            if (token == null || token.user == null)
            {
                throw CreateInvalidResponseException(response.StatusCode);
            }

            // expires_at is absolute; older replies carry only expires_in, counted from now.
            long expiresAt = token.expires_at > 0L
                ? token.expires_at
                : DateTimeOffset.UtcNow.ToUnixTimeSeconds() + token.expires_in;
            // AuthSession rejects blank tokens, a non-positive expiry and a non-UUID user id.
            return new AuthSession(token.access_token, token.refresh_token, expiresAt, token.user.id, token.user.is_anonymous);
        }
        catch (ArgumentException exception)
        {
            // The status code and the inner exception are kept so the failure still shows which
            // session field was rejected.
            throw new AuthClientException(AuthClientFailure.InvalidResponse, response.StatusCode, string.Empty, "Auth service returned invalid session data.", exception);
        }
    }

    /// <summary>
    /// The account API's mapping; a spent or unknown refresh token comes back as 400 or 401, which
    /// the coordinator, on Rejected, replaces with a new session.
    /// </summary>
    private static AuthClientException CreateProtocolException(JsonHttpResponse response)
    {
        // Unauthorized becomes Rejected; every other AccountClientFailure is mapped by name, so
        // AuthClientFailure needs a member of each such name or Enum.Parse throws.
        return (AuthClientException)AccountWire.CreateProtocolFailure(
            response,
            "Auth",
            (failure, statusCode, errorCode, message) => new AuthClientException(
                failure == AccountClientFailure.Unauthorized ? AuthClientFailure.Rejected : Enum.Parse<AuthClientFailure>(failure.ToString()),
                statusCode,
                errorCode,
                message));
    }

    private static AuthClientException CreateInvalidResponseException(long statusCode)
    {
        return new AuthClientException(AuthClientFailure.InvalidResponse, statusCode, string.Empty, "Auth service returned invalid session data.");
    }

    [Serializable]
    private sealed class RefreshRequest
    {
        public string refresh_token;
    }

    [Serializable]
    private sealed class TokenResponse
    {
        public string access_token;
        public string refresh_token;
        /// <summary>
        /// Seconds from now; used only when expires_at is absent and therefore 0.
        /// </summary>
        public long expires_in;
        /// <summary>
        /// Absolute Unix time in seconds.
        /// </summary>
        public long expires_at;
        public TokenUser user;
    }

    [Serializable]
    private sealed class TokenUser
    {
        public string id;
        /// <summary>
        /// False when the reply omits the field.
        /// </summary>
        public bool is_anonymous;
    }
}
