/*
 * Outcome of confirming a destructive action: the action, whether it ran, and the accompanying
 * player and session, all stored without null checks, so Player and Session may be null.
 */
using System;

public sealed class AccountDestructiveActionConfirmationResult
{
    public AccountDestructiveAction Action { get; }
    public bool Executed { get; }
    public AccountPlayer Player { get; }
    public AuthSession Session { get; }

    internal AccountDestructiveActionConfirmationResult(
        AccountDestructiveAction action,
        bool executed,
        AccountPlayer player,
        AuthSession session)
    {
        Action = action;
        Executed = executed;
        Player = player;
        Session = session;
    }
}
