// Stand-in for the game's backend: sign-in, as Supabase auth answers SupabaseAuthClient, and e-mail link and login with one-time codes (AccountAccessClient).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

/// <summary>
/// Users, their tokens and the one-time codes. Access tokens are the bearer tokens of the game's
/// API; refresh tokens are single-use.
/// </summary>
public sealed partial class BackendServer
{
    private const int AccessTokenLifetimeSeconds = 3600;
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);

    private readonly Dictionary<string, AuthUser> users = new Dictionary<string, AuthUser>();
    private readonly Dictionary<string, AccessGrant> accessTokens = new Dictionary<string, AccessGrant>();
    private readonly Dictionary<string, string> refreshTokens = new Dictionary<string, string>();
    private readonly Dictionary<string, OneTimeCode> codes = new Dictionary<string, OneTimeCode>();

    private void AddAuthRoutes()
    {
        // The request body is never read here, so every signup creates a new anonymous user.
        // Supabase's signup with an email and password in the body creates a user with that email
        // instead.
        Map("POST", "/auth/v1/signup", request => WithApiKey(request, () => SupabaseSession(NewUser())));
        Map("POST", "/auth/v1/token", request => WithApiKey(request, () => RefreshSession(request)));
        Map("POST", "/account/email/link/request", request => WithUser(request, user => RequestLinkCode(user, request.Body)));
        Map("POST", "/account/email/link/verify", request => WithUser(request, user => VerifyLinkCode(user, request.Body)));
        Map("POST", "/account/email/login/request", request => RequestLoginCode(request.Body));
        Map("POST", "/account/email/login/verify", request => VerifyLoginCode(request.Body));
    }

    private static Reply WithApiKey(Request request, Func<Reply> action)
    {
        // Any non-blank apikey header is accepted here. Supabase also rejects a key that is not
        // the project's own.
        if (string.IsNullOrWhiteSpace(request.Header("apikey")))
        {
            return new Reply(401, new JsonObject { ["message"] = "No API key found in request" });
        }

        return action();
    }

    private Reply WithUser(Request request, Func<AuthUser, Reply> action)
    {
        string authorization = request.Header("Authorization") ?? string.Empty;
        const string prefix = "Bearer ";
        if (!authorization.StartsWith(prefix, StringComparison.Ordinal) ||
            !accessTokens.TryGetValue(authorization.Substring(prefix.Length).Trim(), out AccessGrant grant) ||
            grant.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            return Error(401, "unauthorized", "A valid bearer token is required.");
        }

        return action(users[grant.UserId]);
    }

    private AuthUser NewUser()
    {
        AuthUser user = new AuthUser { Id = Guid.NewGuid().ToString("D"), IsAnonymous = true };
        users[user.Id] = user;
        return user;
    }

    private Reply RefreshSession(Request request)
    {
        // Only the refresh_token grant is served here. Supabase's token endpoint also accepts
        // other grant types, such as password.
        if (request.Query("grant_type") != "refresh_token")
        {
            return new Reply(400, new JsonObject { ["code"] = 400, ["error_code"] = "unsupported_grant_type", ["msg"] = "Unsupported grant type" });
        }

        // Remove spends the token: a second use of it is refused like an unknown one.
        string refreshToken = Text(request.Body, "refresh_token") ?? string.Empty;
        if (!refreshTokens.Remove(refreshToken, out string userId))
        {
            return new Reply(400, new JsonObject { ["code"] = 400, ["error_code"] = "refresh_token_not_found", ["msg"] = "Invalid Refresh Token" });
        }

        return SupabaseSession(users[userId]);
    }

    private Reply SupabaseSession(AuthUser user)
    {
        (string accessToken, string refreshToken, DateTimeOffset expiresAt) = IssueTokens(user);
        return Ok(new JsonObject
        {
            ["access_token"] = accessToken,
            ["token_type"] = "bearer",
            ["expires_in"] = AccessTokenLifetimeSeconds,
            ["expires_at"] = expiresAt.ToUnixTimeSeconds(),
            ["refresh_token"] = refreshToken,
            ["user"] = new JsonObject { ["id"] = user.Id, ["is_anonymous"] = user.IsAnonymous, ["email"] = user.Email },
        });
    }

    /// <summary>
    /// The session shape of the game's own API (AccountAccessClient, return to guest).
    /// </summary>
    private JsonObject GameSession(AuthUser user)
    {
        (string accessToken, string refreshToken, DateTimeOffset expiresAt) = IssueTokens(user);
        return new JsonObject
        {
            ["accessToken"] = accessToken,
            ["refreshToken"] = refreshToken,
            ["expiresAt"] = Iso(expiresAt),
            ["userId"] = user.Id,
            ["isAnonymous"] = user.IsAnonymous,
        };
    }

    private (string, string, DateTimeOffset) IssueTokens(AuthUser user)
    {
        string accessToken = NewToken();
        string refreshToken = NewToken();
        DateTimeOffset expiresAt = DateTimeOffset.UtcNow.AddSeconds(AccessTokenLifetimeSeconds);
        accessTokens[accessToken] = new AccessGrant { UserId = user.Id, ExpiresAt = expiresAt };
        refreshTokens[refreshToken] = user.Id;
        return (accessToken, refreshToken, expiresAt);
    }

    private Reply RequestLinkCode(AuthUser user, JsonObject body)
    {
        string email = NormalizeEmail(Text(body, "email"));
        if (email == null)
        {
            return Error(400, "invalid_email", "A valid e-mail address is required.");
        }

        if (FindUserByEmail(email) is AuthUser owner && owner != user)
        {
            return Error(409, "email_in_use", "This e-mail belongs to another account.");
        }

        SendCode("link:" + email, user, email);
        return new Reply(202, new JsonObject { ["accepted"] = true });
    }

    private Reply VerifyLinkCode(AuthUser user, JsonObject body)
    {
        string email = NormalizeEmail(Text(body, "email"));
        if (email == null || !TakeCode("link:" + email, Text(body, "otp"), out AuthUser codeUser) || codeUser != user)
        {
            return Error(400, "invalid_otp", "The code is wrong or no longer valid.");
        }

        if (FindUserByEmail(email) is AuthUser owner && owner != user)
        {
            return Error(409, "email_in_use", "This e-mail belongs to another account.");
        }

        if (user.Email != null && user.Email != email)
        {
            user.PreviousEmail = user.Email;
            user.EmailChangedAt = DateTimeOffset.UtcNow;
        }

        user.Email = email;
        user.IsAnonymous = false;
        return Ok(new JsonObject { ["session"] = GameSession(user) });
    }

    /// <summary>
    /// Answers alike whether or not an account holds the address, so the reply tells nothing;
    /// a code is sent only when one does.
    /// </summary>
    private Reply RequestLoginCode(JsonObject body)
    {
        string email = NormalizeEmail(Text(body, "email"));
        if (email == null)
        {
            return Error(400, "invalid_email", "A valid e-mail address is required.");
        }

        if (FindUserByEmail(email) is AuthUser owner)
        {
            SendCode("login:" + email, owner, email);
        }

        return new Reply(202, new JsonObject { ["accepted"] = true });
    }

    private Reply VerifyLoginCode(JsonObject body)
    {
        string email = NormalizeEmail(Text(body, "email"));
        if (email == null || !TakeCode("login:" + email, Text(body, "otp"), out AuthUser user) || user.Email != email)
        {
            return Error(400, "invalid_otp", "The code is wrong or no longer valid.");
        }

        return Ok(new JsonObject { ["session"] = GameSession(user) });
    }

    private AuthUser FindUserByEmail(string email)
    {
        return users.Values.FirstOrDefault(user => user.Email == email);
    }

    private static string NormalizeEmail(string email)
    {
        string normalized = (email ?? string.Empty).Trim().ToLowerInvariant();
        return normalized.Length > 2 && normalized.Contains('@') ? normalized : null;
    }

    /// <summary>
    /// "Sends" a code by printing it; a new code replaces the one before it for the same purpose.
    /// </summary>
    private void SendCode(string purpose, AuthUser user, string email)
    {
        string code = NewCode();
        codes[purpose] = new OneTimeCode { Code = code, User = user, ExpiresAt = DateTimeOffset.UtcNow + CodeLifetime };
        Console.WriteLine("[BackendServer] One-time code for " + email + " (" + purpose.Split(':')[0] + "): " + code);
    }

    /// <summary>
    /// A right, fresh code is spent on use; a wrong one leaves it for another try.
    /// </summary>
    private bool TakeCode(string purpose, string otp, out AuthUser user)
    {
        user = null;
        if (!codes.TryGetValue(purpose, out OneTimeCode code) || code.Code != (otp ?? string.Empty).Trim())
        {
            return false;
        }

        codes.Remove(purpose);
        user = code.User;
        return code.ExpiresAt > DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// A signed-in identity, anonymous until an e-mail is linked.
    /// </summary>
    private sealed class AuthUser
    {
        public string Id;
        public bool IsAnonymous;
        public string Email;
        public string PreviousEmail;
        public DateTimeOffset? EmailChangedAt;
    }

    /// <summary>
    /// Whose an access token is and until when.
    /// </summary>
    private sealed class AccessGrant
    {
        public string UserId;
        public DateTimeOffset ExpiresAt;
    }

    /// <summary>
    /// A code sent for one purpose to one user.
    /// </summary>
    private sealed class OneTimeCode
    {
        public string Code;
        public AuthUser User;
        public DateTimeOffset ExpiresAt;
    }
}
