/*
 * Asks the proxy matchmaking service for a server warmup once, after a short delay on Start.
 * Failures are logged as warnings rather than thrown. The service reference comes from this object
 * or its parents in Awake and OnValidate. Batch-mode runs, disabled auto-warmup or an earlier
 * attempt skip the request.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Asks the proxy to warm up a server shortly after frontend startup.
/// </summary>
[DisallowMultipleComponent]
public sealed class ProxyServerWarmupService : MonoBehaviour
{
    [Header("Warmup")]
    [SerializeField]
    private bool autoWarmupOnStart = true;

    [SerializeField]
    private float startupDelaySeconds = 0.25f;

    [Header("References")]
    [SerializeField]
    private ProxyMatchmakingService proxyMatchmakingService;

    private bool hasStartedWarmupAttempt;

    private void Awake()
    {
        ResolveReferences();
    }

    private void OnValidate()
    {
        ResolveReferences();
    }

    /// <summary>
    /// The flag is set before the first await, so a repeat Start cannot start a second attempt.
    /// Only the warmup call itself is inside the try.
    /// </summary>
    private async void Start()
    {
        if (!autoWarmupOnStart || hasStartedWarmupAttempt || Application.isBatchMode)
        {
            return;
        }

        hasStartedWarmupAttempt = true;
        if (startupDelaySeconds > 0f)
        {
            await DelayAsync(startupDelaySeconds);
        }

        // The null check comes after the delay, so the reference is read as it stands once the
        // wait is over.
        if (proxyMatchmakingService == null)
        {
            Debug.LogWarning("[ProxyServerWarmupService] Proxy matchmaking service is not set. Warmup was skipped.");
            return;
        }

        try
        {
            await proxyMatchmakingService.RequestServerWarmupAsync();
        }
        catch (Exception exception)
        {
            Debug.LogWarning($"[ProxyServerWarmupService] Proxy warmup failed: {exception.Message}");
        }
    }

    private void ResolveReferences()
    {
        proxyMatchmakingService = ComponentResolver.ResolveFromSelfOrParents(this, proxyMatchmakingService);
    }

    private static Task DelayAsync(float seconds)
    {
        // Rounds to whole milliseconds with a floor of 1. For example, the default 0.25 s gives
        // 250 ms.
        return Task.Delay(Mathf.Max(1, Mathf.RoundToInt(seconds * 1000f)));
    }
}
