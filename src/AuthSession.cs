/*
 * Holds an immutable auth session. Its constructor rejects blank tokens, a non-positive expiry and
 * a user ID that is not a hyphenated UUID. Expiry and refresh checks then compare a
 * caller-supplied clock in whole Unix seconds.
 */
using System;

public sealed class AuthSession
{
    public string AccessToken { get; }

    public string RefreshToken { get; }

    public long ExpiresAtUnixSeconds { get; }

    public string UserId { get; }

    public bool IsAnonymous { get; }

    public DateTimeOffset ExpiresAtUtc
        => DateTimeOffset.FromUnixTimeSeconds(ExpiresAtUnixSeconds);

    public AuthSession(
        string accessToken,
        string refreshToken,
        long expiresAtUnixSeconds,
        string userId,
        bool isAnonymous)
    {
        ValidateToken(accessToken, nameof(accessToken));
        ValidateToken(refreshToken, nameof(refreshToken));

        if (expiresAtUnixSeconds <= 0L)
        {
            throw new ArgumentOutOfRangeException(
                nameof(expiresAtUnixSeconds),
                expiresAtUnixSeconds,
                "Session expiry must be a positive Unix timestamp.");
        }

        // Format "D" accepts only 32 hex digits in hyphenated 8-4-4-4-12 groups, so braces,
        // missing hyphens or a null ID all fail here.
        if (!Guid.TryParseExact(userId, "D", out _))
        {
            throw new ArgumentException(
                "Session user ID must be a canonical UUID.",
                nameof(userId));
        }

        AccessToken = accessToken;
        RefreshToken = refreshToken;
        ExpiresAtUnixSeconds = expiresAtUnixSeconds;
        UserId = userId;
        IsAnonymous = isAnonymous;
    }

    public bool IsExpired(DateTimeOffset utcNow)
    {
        // The expiry second itself already counts as expired.
        return utcNow.ToUnixTimeSeconds() >= ExpiresAtUnixSeconds;
    }

    public bool RequiresRefresh(
        DateTimeOffset utcNow,
        TimeSpan refreshMargin)
    {
        if (refreshMargin < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(refreshMargin),
                refreshMargin,
                "Refresh margin cannot be negative.");
        }

        // Fractions of the margin are dropped: with expiry 1000 and a 60.9 second margin the
        // threshold is 940, so a clock at 940 already requires refresh.
        var thresholdUnixSeconds = ExpiresAtUnixSeconds
            - (long)refreshMargin.TotalSeconds;

        return utcNow.ToUnixTimeSeconds() >= thresholdUnixSeconds;
    }

    private static void ValidateToken(string token, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new ArgumentException(
                "Session token is missing.",
                parameterName);
        }
    }
}
