/*
 * Immutable pairing of an authentication session with an account bootstrap result, which can only
 * be built when the two agree. Both must be non-null, the account must have a player, the player's
 * auth user id must match the session user id ignoring case, and both must report the same
 * anonymous state. The derived properties read Session and Account.Player without null checks
 * because the constructor guarantees both exist.
 */
using System;
using IxleTor.Runtime;

public sealed class ApplicationStateSnapshot
{
    public AuthSession Session { get; }
    public AccountBootstrapResult Account { get; }
    public string AuthUserId => Session.UserId;
    public string PlayerId => Account.Player.PlayerId;
    public bool IsAnonymous => Session.IsAnonymous;

    internal ApplicationStateSnapshot(AuthSession session, AccountBootstrapResult account)
    {
        Session = session ?? throw new ArgumentNullException(nameof(session));
        Account = account ?? throw new ArgumentNullException(nameof(account));
        if (Account.Player == null)
        {
            throw new ArgumentException("Account player is missing.", nameof(account));
        }

        // Ordinal comparison ignoring case, so "ABC" and "abc" match; a mismatch throws
        // ArgumentException naming account.
        if (!string.Equals(Session.UserId, Account.Player.AuthUserId, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                "Authentication session and account belong to different users.",
                nameof(account));
        }

        if (Session.IsAnonymous != Account.Player.IsAnonymous)
        {
            throw new ArgumentException(
                "Authentication session and account anonymous states do not match.",
                nameof(account));
        }
    }
}
