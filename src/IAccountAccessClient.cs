/*
 * Email OTP flows that each take two steps, request then verify. Linking takes the current
 * AuthSession while login does not. Both verify calls return an AuthSession.
 */
using System.Threading;
using UnityEngine;

public interface IAccountAccessClient
{
    Awaitable RequestEmailLinkOtpAsync(
        AuthSession currentSession,
        string email,
        CancellationToken cancellationToken);

    Awaitable<AuthSession> VerifyEmailLinkOtpAsync(
        AuthSession currentSession,
        string email,
        string otp,
        CancellationToken cancellationToken);

    Awaitable RequestEmailLoginOtpAsync(
        string email,
        CancellationToken cancellationToken);

    Awaitable<AuthSession> VerifyEmailLoginOtpAsync(
        string email,
        string otp,
        CancellationToken cancellationToken);
}
