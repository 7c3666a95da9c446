/*
 * Performs a single HTTP exchange through UnityWebRequest. JsonHttpRequest checks and copies the
 * request data, UnityWebRequestJsonHttpClient sends it and awaits completion, and JsonHttpResponse
 * carries the status, transport result, body text and error back to the caller. A non-2xx status
 * is returned as a response rather than thrown, so callers test IsSuccess.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.Networking;

public sealed class JsonHttpRequest
{
    public string Url { get; }
    public string Method { get; }
    public string Body { get; }
    public int TimeoutSeconds { get; }
    public IReadOnlyDictionary<string, string> Headers { get; }

    public JsonHttpRequest(
        string url,
        string method,
        string body,
        int timeoutSeconds,
        IReadOnlyDictionary<string, string> headers)
    {
        // Checks run in the order URL, method, timeout, headers and then body, so when several
        // arguments are bad, the first one in that order decides which exception is thrown.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out _))
        {
            throw new ArgumentException("HTTP request URL must be absolute.", nameof(url));
        }

        if (string.IsNullOrWhiteSpace(method))
        {
            throw new ArgumentException("HTTP request method is missing.", nameof(method));
        }

        if (timeoutSeconds <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(timeoutSeconds), timeoutSeconds, "HTTP request timeout must be positive.");
        }

        if (headers == null)
        {
            throw new ArgumentNullException(nameof(headers));
        }

        Url = url;
        Method = method;
        // The body may be empty but not null; an empty body makes SendAsync attach no upload
        // handler.
        Body = body ?? throw new ArgumentNullException(nameof(body));
        TimeoutSeconds = timeoutSeconds;
        // The headers are copied, so later changes to the caller's dictionary do not reach the
        // request.
        Headers = new Dictionary<string, string>(headers);
    }
}

public sealed class JsonHttpResponse
{
    public long StatusCode { get; }
    public UnityWebRequest.Result Result { get; }
    public string Body { get; }
    public string SystemError { get; }

    /// <summary>
    /// Both conditions must hold: a status of 299 with a Success result passes, while 300 fails,
    /// and so does any result other than Success whatever its code.
    /// </summary>
    public bool IsSuccess =>
        Result == UnityWebRequest.Result.Success &&
        StatusCode >= 200 && StatusCode < 300;

    public JsonHttpResponse(
        long statusCode,
        UnityWebRequest.Result result,
        string body,
        string systemError)
    {
        StatusCode = statusCode;
        Result = result;
        // A null body or error becomes an empty string, so readers of the response need no null
        // checks.
        Body = body ?? string.Empty;
        SystemError = systemError ?? string.Empty;
    }
}

public sealed class UnityWebRequestJsonHttpClient : IJsonHttpClient
{
    public async Awaitable<JsonHttpResponse> SendAsync(JsonHttpRequest request, CancellationToken cancellationToken)
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        // Cancellation here throws before any UnityWebRequest exists, so there is nothing to
        // dispose.
        cancellationToken.ThrowIfCancellationRequested();
        var webRequest = new UnityWebRequest(request.Url, request.Method);
        try
        {
            if (!string.IsNullOrEmpty(request.Body))
            {
                webRequest.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(request.Body));
            }

            webRequest.downloadHandler = new DownloadHandlerBuffer();
            // UnityWebRequest.timeout is measured in seconds, which matches the positive value
            // checked in JsonHttpRequest.
            webRequest.timeout = request.TimeoutSeconds;
            foreach (var (headerName, headerValue) in request.Headers)
            {
                webRequest.SetRequestHeader(headerName, headerValue);
            }

            // The token is passed to the awaitable so cancellation can end the wait; the finally
            // block disposes the request after success, failure or cancellation.
            await Awaitable.FromAsyncOperation(webRequest.SendWebRequest(), cancellationToken);
            var body = string.Empty;
            if (webRequest.downloadHandler != null)
            {
                body = webRequest.downloadHandler.text;
            }

            return new JsonHttpResponse(
                webRequest.responseCode,
                webRequest.result,
                body,
                webRequest.error);
        }
        finally
        {
            webRequest.Dispose();
        }
    }
}
