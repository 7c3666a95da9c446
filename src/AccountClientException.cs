/*
 * Exception that carries a failure category, a numeric status code and an error code with its
 * message, so callers can branch on those details.
 */
using System;

public sealed class AccountClientException : Exception
{
    public AccountClientFailure Failure { get; }
    public long StatusCode { get; }
    public string ErrorCode { get; }

    public AccountClientException(
        AccountClientFailure failure,
        long statusCode,
        string errorCode,
        string message)
        : base(message)
    {
        Failure = failure;
        StatusCode = statusCode;
        // A null error code is stored as an empty string, so ErrorCode is never null.
        ErrorCode = errorCode ?? string.Empty;
    }
}
