/*
 * Async account operations, each taking an AuthSession and a CancellationToken and returning a
 * Unity Awaitable. BootstrapAsync loads the account. Both profile updates send a display name with
 * a UTC timestamp, and the cosmetics version adds icon and border IDs. Deleting the account and
 * returning to guest each use a request call followed by a confirm call that carries an OTP.
 * Cancel and status calls are shared and take no action type.
 */
using System;
using System.Threading;
using IxleTor.Runtime;
using UnityEngine;

public interface IAccountClient
{
    Awaitable<AccountBootstrapResult> BootstrapAsync(
        AuthSession session,
        CancellationToken cancellationToken);

    Awaitable<AccountProfileUpdateResult> UpdateProfileAsync(
        AuthSession session,
        string displayName,
        DateTimeOffset displayNameUpdatedAtUtc,
        CancellationToken cancellationToken);

    Awaitable<AccountProfileUpdateResult> UpdateProfileCosmeticsAsync(
        AuthSession session,
        string displayName,
        string profileIconId,
        string profileBorderId,
        DateTimeOffset updatedAtUtc,
        CancellationToken cancellationToken);

    Awaitable<AccountDestructiveActionRequestResult> RequestDeleteAccountAsync(
        AuthSession session,
        CancellationToken cancellationToken);

    Awaitable<AccountDestructiveActionConfirmationResult> ConfirmDeleteAccountAsync(
        AuthSession session,
        string otp,
        CancellationToken cancellationToken);

    Awaitable<AccountDestructiveActionRequestResult> RequestReturnToGuestAsync(
        AuthSession session,
        CancellationToken cancellationToken);

    Awaitable<AccountDestructiveActionConfirmationResult> ConfirmReturnToGuestAsync(
        AuthSession session,
        string otp,
        CancellationToken cancellationToken);

    /// <summary>
    /// Returns the AccountDestructiveAction itself rather than a result wrapper.
    /// </summary>
    Awaitable<AccountDestructiveAction> CancelDestructiveActionAsync(
        AuthSession session,
        CancellationToken cancellationToken);

    Awaitable<AccountDestructiveActionStatusResult> GetDestructiveActionStatusAsync(
        AuthSession session,
        CancellationToken cancellationToken);
}
