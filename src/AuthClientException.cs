/*
 * Carries a failure category, a numeric status code and an error code along with the message. One
 * constructor also wraps an inner exception.
 */
using System;

public sealed class AuthClientException : Exception
{
    public AuthClientFailure Failure { get; }

    public long StatusCode { get; }

    public string ErrorCode { get; }

    public AuthClientException(
        AuthClientFailure failure,
        long statusCode,
        string errorCode,
        string message)
        : base(message)
    {
        Failure = failure;
        StatusCode = statusCode;
        // A null error code becomes empty, so ErrorCode never holds null and readers can compare
        // it without a null check.
        ErrorCode = errorCode ?? string.Empty;
    }

    public AuthClientException(
        AuthClientFailure failure,
        long statusCode,
        string errorCode,
        string message,
        Exception innerException)
        : base(message, innerException)
    {
        Failure = failure;
        StatusCode = statusCode;
        ErrorCode = errorCode ?? string.Empty;
    }
}
