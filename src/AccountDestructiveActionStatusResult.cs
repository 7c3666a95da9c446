/*
 * Pairs the account's status with its destructive action; Action is not null-checked, so it may be
 * null.
 */
using System;

public sealed class AccountDestructiveActionStatusResult
{
    public AccountStatus AccountStatus { get; }
    public AccountDestructiveAction Action { get; }

    internal AccountDestructiveActionStatusResult(AccountStatus accountStatus, AccountDestructiveAction action)
    {
        AccountStatus = accountStatus;
        Action = action;
    }
}
