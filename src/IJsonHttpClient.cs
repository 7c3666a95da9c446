/*
 * Sends one JsonHttpRequest asynchronously and yields its JsonHttpResponse, with cancellation.
 */
using System.Threading;
using UnityEngine;

public interface IJsonHttpClient
{
    Awaitable<JsonHttpResponse> SendAsync(
        JsonHttpRequest request,
        CancellationToken cancellationToken);
}
