/*
 * Runs the startup handshake asynchronously and returns a StartupHandshakeResult.
 */
using System.Threading;
using UnityEngine;

public interface IStartupHandshake
{
    Awaitable<StartupHandshakeResult> ExecuteAsync(CancellationToken cancellationToken);
}
