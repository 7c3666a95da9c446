/*
 * Exception that tags its message with a coordinator failure category that callers can branch on.
 */
using System;

public sealed class AuthSessionCoordinatorException : Exception
{
    public AuthSessionCoordinatorFailure Failure { get; }

    public AuthSessionCoordinatorException(
        AuthSessionCoordinatorFailure failure,
        string message)
        : base(message)
    {
        Failure = failure;
    }
}
