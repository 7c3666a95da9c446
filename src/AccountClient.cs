/*
 * Wraps the account HTTP routes for a signed-in player. Each public method builds a small
 * JsonUtility request object and hands it, with the bearer session, to one shared
 * AccountWire.Endpoint. The parsed reply becomes a result type through AccountWire's converters.
 * Every route except status is a POST, including those with an empty body. Deleting the account
 * and returning to guest share a two-step flow: a request call reports whether a one-time code is
 * needed, then the matching confirm call carries it. An outstanding action can be read through the
 * status route or cancelled.
 */
using System;
using System.Threading;
using IxleTor.Runtime;
using UnityEngine;

/// <summary>
/// Account API calls made with the signed-in session: bootstrap, profile edits and the
/// request-then-confirm destructive actions. Failures surface as AccountClientException.
/// </summary>
public sealed class AccountClient : IAccountClient
{
    /// <summary>
    /// Shared by every call; it carries the base URL, client and timeout, plus the factory that
    /// turns each mapped failure into an AccountClientException.
    /// </summary>
    private readonly AccountWire.Endpoint endpoint;

    /// <summary>
    /// Endpoint's constructor checks the URL, timeout and HTTP client, so a bad argument throws
    /// here rather than on the first call.
    /// </summary>
    public AccountClient(string apiBaseUrl, IJsonHttpClient httpClient, int timeoutSeconds = AccountWire.DefaultTimeoutSeconds)
    {
        endpoint = new AccountWire.Endpoint(
            apiBaseUrl,
            httpClient,
            timeoutSeconds,
            (failure, statusCode, errorCode, message) => new AccountClientException(failure, statusCode, errorCode, message));
    }

    /// <summary>
    /// Creates the player on first call for this auth user; later calls return it with
    /// Created false.
    /// </summary>
    public Awaitable<AccountBootstrapResult> BootstrapAsync(AuthSession session, CancellationToken cancellationToken)
    {
        // RequireSession runs while the arguments are built, so a null session throws
        // ArgumentNullException straight out of this method, before any request and outside the
        // AccountClientException mapping. Each converter throws FormatException when its part is
        // missing, for example a loadout without a warden id. The send turns that into one
        // InvalidResponse failure for the whole bootstrap.
        return endpoint.SendAsync<BootstrapData, AccountBootstrapResult>(
            "/account/bootstrap",
            AccountWire.RequireSession(session),
            new AccountWire.EmptyRequest(),
            data => new AccountBootstrapResult(
                data.created,
                AccountWire.ToPlayer(data.player),
                AccountWire.ToWallets(data.wallets),
                AccountWire.ToEntitlements(data.entitlements),
                AccountWire.ToRankState(data.rankState),
                AccountWire.ToLoadout(data.loadout)),
            cancellationToken);
    }

    public Awaitable<AccountProfileUpdateResult> UpdateProfileAsync(
        AuthSession session,
        string displayName,
        DateTimeOffset displayNameUpdatedAtUtc,
        CancellationToken cancellationToken)
    {
        // A null display name is sent as an empty string, and the timestamp goes out in UTC
        // round-trip form. The reply must hold a player with an id, or the call fails as
        // InvalidResponse.
        ProfileRequest body = new ProfileRequest
        {
            displayName = displayName ?? string.Empty,
            displayNameUpdatedAt = AccountWire.FormatTimestamp(displayNameUpdatedAtUtc),
        };
        return endpoint.SendAsync<PlayerEnvelope, AccountProfileUpdateResult>(
            "/account/profile",
            AccountWire.RequireSession(session),
            body,
            data => new AccountProfileUpdateResult(AccountWire.ToPlayer(data.player)),
            cancellationToken);
    }

    public Awaitable<AccountProfileUpdateResult> UpdateProfileCosmeticsAsync(
        AuthSession session,
        string displayName,
        string profileIconId,
        string profileBorderId,
        DateTimeOffset updatedAtUtc,
        CancellationToken cancellationToken)
    {
        // Null icon, border or name values are sent as empty strings, and one updatedAt covers the
        // whole change.
        CosmeticsRequest body = new CosmeticsRequest
        {
            displayName = displayName ?? string.Empty,
            profileIconId = profileIconId ?? string.Empty,
            profileBorderId = profileBorderId ?? string.Empty,
            updatedAt = AccountWire.FormatTimestamp(updatedAtUtc),
        };
        return endpoint.SendAsync<PlayerEnvelope, AccountProfileUpdateResult>(
            "/account/profile/cosmetics",
            AccountWire.RequireSession(session),
            body,
            data => new AccountProfileUpdateResult(AccountWire.ToPlayer(data.player)),
            cancellationToken);
    }

    /// <summary>
    /// Deletion and return-to-guest differ only in their routes; both go through the shared request
    /// and confirm helpers below.
    /// </summary>
    public Awaitable<AccountDestructiveActionRequestResult> RequestDeleteAccountAsync(AuthSession session, CancellationToken cancellationToken)
    {
        return RequestActionAsync("/account/delete/request", session, cancellationToken);
    }

    public Awaitable<AccountDestructiveActionConfirmationResult> ConfirmDeleteAccountAsync(AuthSession session, string otp, CancellationToken cancellationToken)
    {
        return ConfirmActionAsync("/account/delete/confirm", session, otp, cancellationToken);
    }

    public Awaitable<AccountDestructiveActionRequestResult> RequestReturnToGuestAsync(AuthSession session, CancellationToken cancellationToken)
    {
        return RequestActionAsync("/account/return-to-guest/request", session, cancellationToken);
    }

    public Awaitable<AccountDestructiveActionConfirmationResult> ConfirmReturnToGuestAsync(AuthSession session, string otp, CancellationToken cancellationToken)
    {
        return ConfirmActionAsync("/account/return-to-guest/confirm", session, otp, cancellationToken);
    }

    public Awaitable<AccountDestructiveAction> CancelDestructiveActionAsync(AuthSession session, CancellationToken cancellationToken)
    {
        // The reply must carry an action with an id. Otherwise ToOptionalAction yields null, and
        // the FormatException thrown here is reported as InvalidResponse because the send wraps
        // the converter.
        return endpoint.SendAsync<ActionEnvelope, AccountDestructiveAction>(
            "/account/destructive-action/cancel",
            AccountWire.RequireSession(session),
            new AccountWire.EmptyRequest(),
            data => AccountWire.ToOptionalAction(data.action) ?? throw new FormatException("Response has no action."),
            cancellationToken);
    }

    /// <summary>
    /// With nothing outstanding the action comes back null, since an action without an id counts as
    /// absent. An unknown accountStatus name fails the call.
    /// </summary>
    public Awaitable<AccountDestructiveActionStatusResult> GetDestructiveActionStatusAsync(AuthSession session, CancellationToken cancellationToken)
    {
        // A null body makes this a GET; the status has no side effect.
        return endpoint.SendAsync<StatusData, AccountDestructiveActionStatusResult>(
            "/account/destructive-action/status",
            AccountWire.RequireSession(session),
            null,
            data => new AccountDestructiveActionStatusResult(
                AccountWire.ParseEnum<AccountStatus>(data.accountStatus),
                AccountWire.ToOptionalAction(data.action)),
            cancellationToken);
    }

    /// <summary>
    /// Sends an empty POST and copies the three reply values as they came; requiresOtp tells the
    /// caller whether the confirm step needs a code.
    /// </summary>
    private Awaitable<AccountDestructiveActionRequestResult> RequestActionAsync(string path, AuthSession session, CancellationToken cancellationToken)
    {
        return endpoint.SendAsync<ActionRequestData, AccountDestructiveActionRequestResult>(
            path,
            AccountWire.RequireSession(session),
            new AccountWire.EmptyRequest(),
            data => new AccountDestructiveActionRequestResult(data.accepted, data.requiresOtp, data.email),
            cancellationToken);
    }

    /// <summary>
    /// Surrounding whitespace is stripped from the code, and null becomes empty. Action, player and
    /// session in the reply are each optional and come back null when their id or token is blank,
    /// so callers see null for whatever the reply left out.
    /// </summary>
    private Awaitable<AccountDestructiveActionConfirmationResult> ConfirmActionAsync(
        string path,
        AuthSession session,
        string otp,
        CancellationToken cancellationToken)
    {
        // The code may be blank when the request step said none was needed; the server decides.
        return endpoint.SendAsync<ConfirmationData, AccountDestructiveActionConfirmationResult>(
            path,
            AccountWire.RequireSession(session),
            new OtpRequest { otp = otp == null ? string.Empty : otp.Trim() },
            data => new AccountDestructiveActionConfirmationResult(
                AccountWire.ToOptionalAction(data.action),
                data.executed,
                AccountWire.ToOptionalPlayer(data.player),
                AccountWire.ToOptionalSession(data.session)),
            cancellationToken);
    }

    /// <summary>
    /// JsonUtility reads and writes these public fields by name and leaves a missing key at its
    /// default, so each field name must match the server's JSON key exactly.
    /// </summary>
    [Serializable]
    private sealed class BootstrapData
    {
        public bool created;
        public AccountWire.PlayerData player;
        public AccountWire.WalletData[] wallets;
        public AccountWire.EntitlementData[] entitlements;
        public AccountWire.RankStateData rankState;
        public AccountWire.LoadoutData loadout;
    }

    [Serializable]
    private sealed class PlayerEnvelope
    {
        public AccountWire.PlayerData player;
    }

    [Serializable]
    private sealed class ProfileRequest
    {
        public string displayName;
        public string displayNameUpdatedAt;
    }

    [Serializable]
    private sealed class CosmeticsRequest
    {
        public string displayName;
        public string profileIconId;
        public string profileBorderId;
        public string updatedAt;
    }

    [Serializable]
    private sealed class OtpRequest
    {
        public string otp;
    }

    [Serializable]
    private sealed class ActionRequestData
    {
        /// <summary>
        /// A reply without these keys reads as false.
        /// </summary>
        public bool accepted;
        public bool requiresOtp;
        public string email;
    }

    [Serializable]
    private sealed class ConfirmationData
    {
        public AccountWire.ActionData action;
        public bool executed;
        public AccountWire.PlayerData player;
        public AccountWire.SessionData session;
    }

    [Serializable]
    private sealed class ActionEnvelope
    {
        public AccountWire.ActionData action;
    }

    [Serializable]
    private sealed class StatusData
    {
        public string accountStatus;
        public AccountWire.ActionData action;
    }
}
