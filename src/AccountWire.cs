/*
 * Holds the plumbing both account clients share. Endpoint sends one request and turns the
 * following into the owning client's exception through its FailureFactory: transport errors, error
 * statuses, blank or oversized bodies and unparseable replies. Only a parsed wire object reaches
 * the caller's converter. The converters check that required objects have their identifying field,
 * parse enum names and timestamps, and throw FormatException on anything else, which Endpoint
 * reports as InvalidResponse. CreateProtocolFailure maps an error status to a failure category,
 * and FormatTimestamp writes request timestamps in UTC.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using UnityEngine;

/// <summary>
/// What AccountClient and AccountContentClient share: the endpoint and its send, the failure
/// mapping (SupabaseAuthClient's too) and the JsonUtility wire types of the account API with their
/// conversion to the result types.
/// </summary>
internal static class AccountWire
{
    /// <summary>
    /// Used by both clients' constructors when no timeout is given; Endpoint refuses zero or
    /// negative values.
    /// </summary>
    public const int DefaultTimeoutSeconds = 15;
    /// <summary>
    /// A limit in characters, not bytes: 256 * 1024 = 262144. Longer success bodies are refused as
    /// InvalidResponse, and longer error bodies yield no error code.
    /// </summary>
    private const int MaxResponseLength = 256 * 1024;

    /// <summary>
    /// Each client raises its own exception type for the same failure categories.
    /// </summary>
    public delegate Exception FailureFactory(AccountClientFailure failure, long statusCode, string errorCode, string message);

    /// <summary>
    /// One API address with its HTTP client, timeout and the owning client's exception type: what
    /// each account client holds, and the send that maps its failures.
    /// </summary>
    public sealed class Endpoint
    {
        /// <summary>
        /// Stored trimmed and without trailing slashes, so joining it with a path that starts with
        /// '/' leaves a single slash between them.
        /// </summary>
        private readonly string baseUrl;
        private readonly IJsonHttpClient httpClient;
        private readonly int timeoutSeconds;
        private readonly FailureFactory createFailure;

        public Endpoint(string apiBaseUrl, IJsonHttpClient httpClient, int timeoutSeconds, FailureFactory createFailure)
        {
            // The URL must parse as absolute after trimming. Blank text or a relative path throws
            // ArgumentException before the timeout and client are checked.
            if (string.IsNullOrWhiteSpace(apiBaseUrl) || !Uri.TryCreate(apiBaseUrl.Trim(), UriKind.Absolute, out _))
            {
                throw new ArgumentException("API base URL is invalid.", nameof(apiBaseUrl));
            }

            if (timeoutSeconds <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(timeoutSeconds), timeoutSeconds, "Account timeout must be positive.");
            }

            // TrimEnd removes every trailing slash, so a base ending in "//" loses both.
            baseUrl = apiBaseUrl.Trim().TrimEnd('/');
            this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            this.timeoutSeconds = timeoutSeconds;
            this.createFailure = createFailure;
        }

        /// <summary>
        /// A null body sends a GET; anything else is POSTed as JSON. A null session sends no bearer
        /// token, as the public catalogue routes need none.
        /// </summary>
        public async Awaitable<TResult> SendAsync<TWire, TResult>(
            string path,
            AuthSession session,
            object body,
            Func<TWire, TResult> convert,
            CancellationToken cancellationToken)
            where TWire : class
        {
            // A new header dictionary per call keeps one call's bearer token out of the next,
            // including the anonymous catalogue reads.
            Dictionary<string, string> headers = new Dictionary<string, string>
            {
                { "Accept", "application/json" },
            };
            if (session != null)
            {
                // The access token is sent as the session holds it, with no expiry check here.
                headers["Authorization"] = "Bearer " + session.AccessToken;
            }

            if (body != null)
            {
                // Content-Type is set only for POSTs, since a GET carries no body.
                headers["Content-Type"] = "application/json";
            }

            // JsonUtility.ToJson writes the public fields of a [Serializable] class, so a body
            // must be one of the wire classes rather than an anonymous object or dictionary; an
            // EmptyRequest writes "{}".
            JsonHttpRequest request = body == null
                ? new JsonHttpRequest(baseUrl + path, "GET", string.Empty, timeoutSeconds, headers)
                : new JsonHttpRequest(baseUrl + path, "POST", JsonUtility.ToJson(body), timeoutSeconds, headers);
            JsonHttpResponse response;
            // Cancellation is rethrown as is, so callers can tell it apart from a failure. Every
            // other transport exception becomes a Network failure with status 0, and its own
            // message is dropped.
            try
            {
                response = await httpClient.SendAsync(request, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                throw createFailure(AccountClientFailure.Network, 0L, string.Empty, "Account service transport failed.");
            }

            // With no status to report, a null response is InvalidResponse with status 0.
            if (response == null)
            {
                throw createFailure(AccountClientFailure.InvalidResponse, 0L, string.Empty, "Account service returned no response.");
            }

            // Error statuses go through CreateProtocolFailure with the service name "Account", so
            // messages read like "Account request was rate limited."
            if (!response.IsSuccess)
            {
                throw CreateProtocolFailure(response, "Account", createFailure);
            }

            // Even a success needs a body. A blank one, or one over MaxResponseLength, fails, and
            // the real status code is kept in the exception.
            if (string.IsNullOrWhiteSpace(response.Body) || response.Body.Length > MaxResponseLength)
            {
                throw createFailure(AccountClientFailure.InvalidResponse, response.StatusCode, string.Empty, "Account service returned an invalid response.");
            }

            // JsonUtility.FromJson throws ArgumentException on malformed JSON, the converters
            // throw FormatException, and AuthSession's checks throw ArgumentException. Only these
            // two types, and subclasses such as ArgumentNullException, become InvalidResponse,
            // with their message appended: "Account service returned invalid data: Response has no
            // valid loadout."
            try
            {
                TWire wire = JsonUtility.FromJson<TWire>(response.Body);
                if (wire == null)
                {
                    throw new FormatException("Response body is empty.");
                }

                return convert(wire);
            }
            catch (Exception exception) when (exception is ArgumentException || exception is FormatException)
            {
                throw createFailure(AccountClientFailure.InvalidResponse, response.StatusCode, string.Empty, "Account service returned invalid data: " + exception.Message);
            }
        }
    }

    /// <summary>
    /// A missing session is a caller error, so it throws ArgumentNullException rather than one of
    /// the clients' failure types.
    /// </summary>
    public static AuthSession RequireSession(AuthSession session)
    {
        return session ?? throw new ArgumentNullException(nameof(session));
    }

    /// <summary>
    /// The failure an error status stands for, for the account clients and the auth client alike
    /// (service names which, in the message).
    /// </summary>
    public static Exception CreateProtocolFailure(JsonHttpResponse response, string service, FailureFactory createFailure)
    {
        // The error code is read before branching, so every category carries it; ReadErrorCode
        // gives empty rather than null when the body has none.
        long statusCode = response.StatusCode;
        string errorCode = ReadErrorCode(response.Body);
        // Every status from 500 up is Server whatever the body says; 503 gives "Account service
        // failed."
        if (statusCode >= 500)
        {
            return createFailure(AccountClientFailure.Server, statusCode, errorCode, service + " service failed.");
        }

        switch (statusCode)
        {
            case 401:
                // Callers branch on "unauthorized" whether or not the server named it.
                return createFailure(AccountClientFailure.Unauthorized, statusCode, errorCode.Length == 0 ? "unauthorized" : errorCode, service + " authentication was rejected.");
            // These five statuses become Rejected, with the code both on the exception and in the
            // message: a 409 whose body has error "x" gives "Account request was rejected (x)."
            case 400:
            case 403:
            case 404:
            case 409:
            case 422:
                return createFailure(AccountClientFailure.Rejected, statusCode, errorCode, service + " request was rejected (" + errorCode + ").");
            case 429:
                return createFailure(AccountClientFailure.RateLimited, statusCode, errorCode, service + " request was rate limited.");
            // Any other status that is not a success, such as 402, 405 or a 3xx, falls through to
            // InvalidResponse.
            default:
                return createFailure(AccountClientFailure.InvalidResponse, statusCode, errorCode, service + " service returned an unexpected response.");
        }
    }

    /// <summary>Newer auth servers send error_code; older ones, and the account API, only error.</summary>
    private static string ReadErrorCode(string body)
    {
        // A blank or oversized body is not parsed at all.
        if (string.IsNullOrWhiteSpace(body) || body.Length > MaxResponseLength)
        {
            return string.Empty;
        }

        try
        {
            ErrorData error = JsonUtility.FromJson<ErrorData>(body);
            if (error == null)
            {
                return string.Empty;
            }

            // error_code wins when it has text; otherwise error is used, and a missing error
            // becomes empty. With error_code blank and error "x", the result is "x".
            return string.IsNullOrWhiteSpace(error.error_code) ? error.error ?? string.Empty : error.error_code;
        }
        catch (ArgumentException)
        {
            // A body that is not JSON, such as an HTML error page, gives no code instead of
            // replacing the status failure with a parse error.
            return string.Empty;
        }
    }

    public static AccountPlayer ToPlayer(PlayerData data)
    {
        // Only the player id marks presence. emailChangedAt and displayNameUpdatedAt may be blank,
        // while status and the last-seen, created and updated times must parse or the whole reply
        // is invalid.
        Require(data != null && !string.IsNullOrWhiteSpace(data.playerId), "player");
        return new AccountPlayer(
            data.playerId,
            data.playerCode,
            data.authUserId,
            data.email,
            data.previousEmail,
            ParseOptionalTimestamp(data.emailChangedAt),
            data.displayName,
            ParseOptionalTimestamp(data.displayNameUpdatedAt),
            data.isAnonymous,
            ParseEnum<AccountStatus>(data.status),
            ParseTimestamp(data.lastSeenAt),
            ParseTimestamp(data.createdAt),
            ParseTimestamp(data.updatedAt));
    }

    /// <summary>
    /// JsonUtility fills an absent or null nested object with defaults, so presence is judged by
    /// the player id.
    /// </summary>
    public static AccountPlayer ToOptionalPlayer(PlayerData data)
    {
        return data == null || string.IsNullOrWhiteSpace(data.playerId) ? null : ToPlayer(data);
    }

    public static AccountInventoryResult ToInventory(InventoryData data)
    {
        // Null wallet or entitlement arrays give empty lists, but the loadout is required through
        // ToLoadout's warden-id check.
        Require(data != null, "inventory");
        return new AccountInventoryResult(ToWallets(data.wallets), ToEntitlements(data.entitlements), ToLoadout(data.loadout));
    }

    public static AccountWalletBalance[] ToWallets(WalletData[] data)
    {
        // Every entry must be non-null with a currency id; one bad entry fails the whole array
        // rather than being skipped.
        WalletData[] source = data ?? Array.Empty<WalletData>();
        AccountWalletBalance[] wallets = new AccountWalletBalance[source.Length];
        for (int index = 0; index < source.Length; index++)
        {
            WalletData wallet = source[index];
            Require(wallet != null && !string.IsNullOrWhiteSpace(wallet.currencyId), "wallet");
            wallets[index] = new AccountWalletBalance(wallet.playerId, wallet.currencyId, wallet.balance, ParseTimestamp(wallet.updatedAt));
        }

        return wallets;
    }

    public static AccountEntitlement[] ToEntitlements(EntitlementData[] data)
    {
        EntitlementData[] source = data ?? Array.Empty<EntitlementData>();
        AccountEntitlement[] entitlements = new AccountEntitlement[source.Length];
        for (int index = 0; index < source.Length; index++)
        {
            EntitlementData entitlement = source[index];
            // The item id marks presence, itemType must be a known enum name and grantedAt must
            // parse.
            Require(entitlement != null && !string.IsNullOrWhiteSpace(entitlement.itemId), "entitlement");
            entitlements[index] = new AccountEntitlement(
                entitlement.entitlementId,
                entitlement.playerId,
                ParseEnum<AccountEntitlementItemType>(entitlement.itemType),
                entitlement.itemId,
                entitlement.source,
                ParseTimestamp(entitlement.grantedAt));
        }

        return entitlements;
    }

    public static AccountLoadout ToLoadout(LoadoutData data)
    {
        // A loadout without a warden id counts as missing. The six skin ids are copied as sent,
        // and updatedAt must parse.
        Require(data != null && !string.IsNullOrWhiteSpace(data.wardenId), "loadout");
        return new AccountLoadout(
            data.playerId,
            data.wardenId,
            data.wardenSkinId,
            data.breakerSkinId,
            data.brickSkinId,
            data.wallSkinId,
            data.falloutSkinId,
            data.fieldSkinId,
            ParseTimestamp(data.updatedAt));
    }

    /// <summary>
    /// The inverse of ToLoadout for requests. It reads its argument without a null check, and
    /// UpdateLoadoutAsync refuses null before calling it.
    /// </summary>
    public static LoadoutData FromLoadout(AccountLoadout loadout)
    {
        return new LoadoutData
        {
            playerId = loadout.PlayerId,
            wardenId = loadout.WardenId,
            wardenSkinId = loadout.WardenSkinId,
            breakerSkinId = loadout.BreakerSkinId,
            brickSkinId = loadout.BrickSkinId,
            wallSkinId = loadout.WallSkinId,
            falloutSkinId = loadout.FalloutSkinId,
            fieldSkinId = loadout.FieldSkinId,
            updatedAt = FormatTimestamp(loadout.UpdatedAtUtc),
        };
    }

    public static AccountRankState ToRankState(RankStateData data)
    {
        // rankId marks presence; the counters and onboarding flag are copied as sent, and both
        // timestamps must parse.
        Require(data != null && !string.IsNullOrWhiteSpace(data.rankId), "rank state");
        return new AccountRankState(
            data.playerId,
            data.seasonId,
            data.rankId,
            data.rankProgress,
            data.winStreak,
            data.lossStreak,
            data.crownPromotionWins,
            data.crownLossStreak,
            data.bronzeOnboardingComplete,
            ParseTimestamp(data.createdAt),
            ParseTimestamp(data.updatedAt));
    }

    public static AccountMission ToMission(MissionData data)
    {
        // A mission needs an assignment id and a definition object. The definition's fields are
        // copied as sent, start and end times must parse, and completion and claim times may be
        // blank.
        Require(data != null && !string.IsNullOrWhiteSpace(data.assignmentId) && data.definition != null, "mission");
        CachedMissionDefinitionData definition = data.definition;
        return new AccountMission(
            data.assignmentId,
            new AccountMissionDefinition(
                definition.id,
                definition.catalogVersion,
                definition.periodKind,
                definition.family,
                definition.tier,
                definition.metric,
                definition.target,
                definition.rewardCurrencyId,
                definition.rewardAmount,
                definition.sortOrder),
            ParseTimestamp(data.startsAt),
            ParseTimestamp(data.endsAt),
            data.progress,
            data.target,
            ParseOptionalTimestamp(data.completedAt),
            ParseOptionalTimestamp(data.claimedAt));
    }

    public static AccountDestructiveAction ToOptionalAction(ActionData data)
    {
        // Same presence rule as ToOptionalPlayer, keyed on the action id. Once present, type and
        // status must be known names, and executeAfter, createdAt and updatedAt must parse.
        if (data == null || string.IsNullOrWhiteSpace(data.actionId))
        {
            return null;
        }

        return new AccountDestructiveAction(
            data.actionId,
            data.playerId,
            ParseEnum<AccountDestructiveActionType>(data.actionType),
            ParseEnum<AccountDestructiveActionStatus>(data.status),
            ParseTimestamp(data.executeAfter),
            data.attemptCount,
            data.lastError,
            ParseTimestamp(data.createdAt),
            ParseTimestamp(data.updatedAt),
            ParseOptionalTimestamp(data.completedAt));
    }

    /// <summary>
    /// AuthSession's own checks (tokens, expiry, UUID) reject a malformed session as an
    /// ArgumentException, which the send maps to InvalidResponse.
    /// </summary>
    public static AuthSession ToOptionalSession(SessionData data)
    {
        if (data == null || string.IsNullOrWhiteSpace(data.accessToken))
        {
            return null;
        }

        // expiresAt arrives as a timestamp and becomes Unix seconds. The offset is folded in, so
        // the same instant gives the same number. A session present by token but without a
        // parsable expiry fails the reply.
        return new AuthSession(data.accessToken, data.refreshToken, ParseTimestamp(data.expiresAt).ToUnixTimeSeconds(), data.userId, data.isAnonymous);
    }

    public static string FormatTimestamp(DateTimeOffset timestamp)
    {
        // Converted to UTC first, so the "O" round-trip form ends in +00:00 with seven
        // fractional-second digits, and local offsets do not reach requests.
        return timestamp.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
    }

    public static TEnum ParseEnum<TEnum>(string value)
        where TEnum : struct, Enum
    {
        // Wire values are snake_case names, e.g. "warden_skin" for WardenSkin; numbers are refused.
        string name = value == null ? string.Empty : value.Replace("_", string.Empty);
        // The leading-digit test refuses text like "3", which Enum.TryParse would accept as a
        // number. Case is ignored, so "WARDEN_SKIN" parses too. Null, empty or underscore-only
        // text becomes an empty name and throws.
        if (name.Length == 0 || char.IsDigit(name[0]) || !Enum.TryParse(name, true, out TEnum parsed))
        {
            throw new FormatException($"Unknown {typeof(TEnum).Name} value '{value}'.");
        }

        return parsed;
    }

    private static DateTimeOffset ParseTimestamp(string value)
    {
        // AssumeUniversal reads text without an offset as UTC, and AdjustToUniversal moves an
        // offset value to UTC. A time given at +02:00 thus comes back with its clock two hours
        // earlier at offset zero, the same instant. Null or unparsable text throws
        // FormatException.
        if (!DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTimeOffset timestamp))
        {
            throw new FormatException($"Invalid timestamp '{value}'.");
        }

        return timestamp;
    }

    public static DateTimeOffset? ParseOptionalTimestamp(string value)
    {
        // Only blank text means absent; text that is present but not a timestamp still throws.
        return string.IsNullOrWhiteSpace(value) ? (DateTimeOffset?)null : ParseTimestamp(value);
    }

    private static void Require(bool condition, string what)
    {
        if (!condition)
        {
            // The message names the part, e.g. "Response has no valid wallet.", and the send
            // appends it to its InvalidResponse message.
            throw new FormatException($"Response has no valid {what}.");
        }
    }

    [Serializable]
    public sealed class ErrorData
    {
        /// <summary>
        /// Field names mirror the error body's snake_case keys.
        /// </summary>
        public string error_code;
        public string error;
        public string message;
    }

    /// <summary>
    /// Serializes to "{}" and lets a body-less call still be a POST, since only a null body makes
    /// SendAsync use GET.
    /// </summary>
    [Serializable]
    public sealed class EmptyRequest
    {
    }

    /// <summary>
    /// Timestamps stay strings on the wire; the converters parse them and decide which may be
    /// blank.
    /// </summary>
    [Serializable]
    public sealed class PlayerData
    {
        public string playerId;
        public string playerCode;
        public string authUserId;
        public string email;
        public string previousEmail;
        public string emailChangedAt;
        public string displayName;
        public string displayNameUpdatedAt;
        public bool isAnonymous;
        public string status;
        public string lastSeenAt;
        public string createdAt;
        public string updatedAt;
    }

    [Serializable]
    public sealed class WalletData
    {
        public string playerId;
        public string currencyId;
        public int balance;
        public string updatedAt;
    }

    [Serializable]
    public sealed class EntitlementData
    {
        public string entitlementId;
        public string playerId;
        public string itemType;
        public string itemId;
        public string source;
        public string grantedAt;
    }

    [Serializable]
    public sealed class LoadoutData
    {
        public string playerId;
        public string wardenId;
        public string wardenSkinId;
        public string breakerSkinId;
        public string brickSkinId;
        public string wallSkinId;
        public string falloutSkinId;
        public string fieldSkinId;
        public string updatedAt;
    }

    [Serializable]
    public sealed class RankStateData
    {
        public string playerId;
        public string seasonId;
        public string rankId;
        public int rankProgress;
        public int winStreak;
        public int lossStreak;
        public int crownPromotionWins;
        public int crownLossStreak;
        public bool bronzeOnboardingComplete;
        public string createdAt;
        public string updatedAt;
    }

    [Serializable]
    public sealed class InventoryData
    {
        public WalletData[] wallets;
        public EntitlementData[] entitlements;
        public LoadoutData loadout;
    }

    [Serializable]
    public sealed class MissionData
    {
        public string assignmentId;
        public CachedMissionDefinitionData definition;
        public string startsAt;
        public string endsAt;
        public int progress;
        public int target;
        public string completedAt;
        public string claimedAt;
    }

    [Serializable]
    public sealed class ActionData
    {
        public string actionId;
        public string playerId;
        public string actionType;
        public string status;
        public string executeAfter;
        public int attemptCount;
        public string lastError;
        public string createdAt;
        public string updatedAt;
        public string completedAt;
    }

    [Serializable]
    public sealed class SessionData
    {
        public string accessToken;
        public string refreshToken;
        /// <summary>
        /// A timestamp string, not Unix seconds; ToOptionalSession does the conversion.
        /// </summary>
        public string expiresAt;
        public string userId;
        public bool isAnonymous;
    }
}
