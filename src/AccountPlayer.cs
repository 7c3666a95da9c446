/*
 * Holds a player's account record and resolves the ids shown for the current player. The resolver
 * reads the player from the provider's Account. When the provider or the player is missing, the
 * raw id and the code come back as empty strings, and the display id comes back as a placeholder.
 */
using System;
using UnityEngine;

public sealed class AccountPlayer
{
    public string PlayerId { get; }
    public string PlayerCode { get; }
    public string AuthUserId { get; }
    public string Email { get; }
    public string PreviousEmail { get; }
    public DateTimeOffset? EmailChangedAtUtc { get; }
    public string DisplayName { get; }
    public DateTimeOffset? DisplayNameUpdatedAtUtc { get; }
    public bool IsAnonymous { get; }
    public AccountStatus Status { get; }
    public DateTimeOffset LastSeenAtUtc { get; }
    public DateTimeOffset CreatedAtUtc { get; }
    public DateTimeOffset UpdatedAtUtc { get; }

    internal AccountPlayer(
        string playerId,
        string playerCode,
        string authUserId,
        string email,
        string previousEmail,
        DateTimeOffset? emailChangedAtUtc,
        string displayName,
        DateTimeOffset? displayNameUpdatedAtUtc,
        bool isAnonymous,
        AccountStatus status,
        DateTimeOffset lastSeenAtUtc,
        DateTimeOffset createdAtUtc,
        DateTimeOffset updatedAtUtc)
    {
        PlayerId = playerId;
        PlayerCode = playerCode;
        AuthUserId = authUserId;
        Email = email;
        PreviousEmail = previousEmail;
        EmailChangedAtUtc = emailChangedAtUtc;
        DisplayName = displayName;
        DisplayNameUpdatedAtUtc = displayNameUpdatedAtUtc;
        IsAnonymous = isAnonymous;
        Status = status;
        LastSeenAtUtc = lastSeenAtUtc;
        CreatedAtUtc = createdAtUtc;
        UpdatedAtUtc = updatedAtUtc;
    }
}

public static class AccountPlayerCodeResolver
{
    /// <summary>
    /// Placeholder display id used when there is no player or the player's code is blank.
    /// </summary>
    public const string UnlinkedDisplayPlayerId = "---------";

    public static string ResolveInternalPlayerId(ApplicationStateProvider applicationStateProvider)
    {
        // The provider is tested with Unity's object bool conversion, so a destroyed provider
        // counts as absent; a null Account also yields a null player.
        var player = applicationStateProvider
            ? applicationStateProvider.Account?.Player
            : null;
        // Returns an empty string rather than null when no player is known.
        return player == null ? string.Empty : player.PlayerId;
    }

    public static string ResolveDisplayPlayerCode(ApplicationStateProvider applicationStateProvider = null)
    {
        var player = applicationStateProvider
            ? applicationStateProvider.Account?.Player
            : null;
        return player == null ? string.Empty : player.PlayerCode;
    }

    public static string ResolveDisplayPlayerId(ApplicationStateProvider applicationStateProvider = null)
    {
        var player = applicationStateProvider
            ? applicationStateProvider.Account?.Player
            : null;
        return ResolveDisplayPlayerId(player);
    }

    public static string ResolveDisplayPlayerId(AccountPlayer player)
    {
        // For example code "AB12" gives "#AB12", while a null player or a whitespace code gives
        // the placeholder; the code is not trimmed.
        return player == null || string.IsNullOrWhiteSpace(player.PlayerCode)
            ? UnlinkedDisplayPlayerId
            : "#" + player.PlayerCode;
    }
}
