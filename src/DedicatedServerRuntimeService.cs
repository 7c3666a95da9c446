/*
 * Registers this server process with a backend once, then, if registration returns both a server
 * id and a runtime token, sends heartbeats at a fixed interval until the component is disabled or
 * destroyed or the host process stops. Each successful heartbeat may carry assigned sessions.
 * These are started through the session coordinator and queued for a "ready" report, and queued
 * ids are retried on later heartbeats until the report succeeds. When the host raises
 * SessionCleaned, the end of that session is reported with a mapped status, and the id is dropped
 * from both shared sets. References are resolved from this object or its parents before use.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Runs the headless dedicated-server lifecycle on top of resolved runtime components.
/// </summary>
[DisallowMultipleComponent]
public sealed class DedicatedServerRuntimeService : MonoBehaviour
{
    [Header("References")]
    [SerializeField]
    private DedicatedServerRegistrationService dedicatedServerRegistrationService;

    [SerializeField]
    private DedicatedServerSessionCoordinator dedicatedServerSessionCoordinator;

    [SerializeField]
    private ServerHost serverHost;

    [Header("Heartbeat")]
    [SerializeField]
    private float heartbeatIntervalSeconds = 1f;

    [SerializeField]
    private bool autoHeartbeatAfterRegistration = true;

    /// <summary>
    /// Set on the first StartServerRuntime call and never cleared, so registration runs at most
    /// once per component instance.
    /// </summary>
    private bool hasStartedRuntime;
    /// <summary>
    /// Part of the heartbeat loop condition; set just before the loop starts and cleared when the
    /// loop exits for any reason.
    /// </summary>
    private bool isHeartbeatLoopRunning;
    /// <summary>
    /// Ids of sessions started here whose ready report has not yet succeeded. Ordinal comparison
    /// matches ids by exact characters.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> pendingReadyReportSessionIds = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Ids whose ready report is currently awaiting a response. TryReportPendingSessionsReadyAsync
    /// can be entered again while an earlier call is still awaiting, so these ids are skipped to
    /// avoid a second report for the same session.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> readyReportInFlightSessionIds = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);

    private void Awake()
    {
        ResolveReferences();
    }

    private void OnValidate()
    {
        ResolveReferences();
    }

    private void OnEnable()
    {
        // Without a host there is no subscription. Awake runs before the first OnEnable, so the
        // host has already been resolved once by then.
        if (serverHost == null)
        {
            return;
        }

        serverHost.SessionCleaned += HandleSessionCleaned;
    }

    private void OnDisable()
    {
        if (serverHost == null)
        {
            return;
        }

        serverHost.SessionCleaned -= HandleSessionCleaned;
    }

    /// <summary>
    /// Starts the one-time server registration flow.
    /// </summary>
    public void StartServerRuntime(DedicatedServerProcessConfig processConfig)
    {
        if (hasStartedRuntime)
        {
            return;
        }

        // Resolved again here because a caller may start the runtime before this component's Awake
        // has run.
        ResolveReferences();
        hasStartedRuntime = true;
        // The task is discarded, so this returns immediately while registration and heartbeats
        // continue across awaits on Unity's context.
        _ = RunServerRuntimeAsync(processConfig);
    }

    /// <summary>
    /// Resolves required dedicated-server references from the current runtime hierarchy.
    /// </summary>
    private void ResolveReferences()
    {
        dedicatedServerRegistrationService = ComponentResolver.ResolveFromSelfOrParents(
            this,
            dedicatedServerRegistrationService);
        dedicatedServerSessionCoordinator = ComponentResolver.ResolveFromSelfOrParents(
            this,
            dedicatedServerSessionCoordinator);
        serverHost = ComponentResolver.ResolveFromSelfOrParents(this, serverHost);
    }

    private async Task RunServerRuntimeAsync(DedicatedServerProcessConfig processConfig)
    {
        if (dedicatedServerRegistrationService == null)
        {
            Debug.LogWarning(
                "[DedicatedServerRuntimeService] Registration service is not set. Runtime registration is disabled.");
            return;
        }

        RegisterAvailableServerResult registerResult = await dedicatedServerRegistrationService.RegisterAvailableServerAsync(processConfig);
        if (!registerResult.success)
        {
            Debug.LogWarning(
                "[DedicatedServerRuntimeService] Runtime registration did not start heartbeat polling.");
            return;
        }

        // A successful registration without the auto flag or without either credential leaves the
        // server registered but not polling.
        if (!autoHeartbeatAfterRegistration
            || string.IsNullOrWhiteSpace(registerResult.serverId)
            || string.IsNullOrWhiteSpace(registerResult.serverRuntimeToken))
        {
            return;
        }

        isHeartbeatLoopRunning = true;
        await RunHeartbeatLoopAsync(registerResult.serverId, registerResult.serverRuntimeToken);
    }

    private async Task RunHeartbeatLoopAsync(string serverId, string serverRuntimeToken)
    {
        // Comparing this to null uses Unity's overloaded equality, so the loop ends once the
        // component is destroyed. A disable also ends it, and nothing here restarts it on
        // re-enable.
        while (isHeartbeatLoopRunning && this != null && isActiveAndEnabled)
        {
            // With no host, this check is skipped and heartbeats continue.
            if (serverHost != null && !serverHost.IsServerProcessActive)
            {
                break;
            }

            if (dedicatedServerRegistrationService != null)
            {
                DedicatedServerHeartbeatRequest heartbeatRequest = BuildHeartbeatRequest();
                HeartbeatResult heartbeatResult = await dedicatedServerRegistrationService.SendHeartbeatAsync(
                    serverId,
                    serverRuntimeToken,
                    heartbeatRequest);
                // A failed heartbeat is not retried immediately; the loop just waits for the next
                // interval.
                if (heartbeatResult.success)
                {
                    await TryStartAssignedSessionsAsync(serverId, serverRuntimeToken, heartbeatResult.assignedSessions);
                    // Retries reports that failed earlier or whose sessions the host did not yet
                    // hold, even when no new sessions were assigned.
                    await TryReportPendingSessionsReadyAsync(serverId, serverRuntimeToken);
                }
            }

            await DelayAsync(heartbeatIntervalSeconds);
        }

        isHeartbeatLoopRunning = false;
    }

    private DedicatedServerHeartbeatRequest BuildHeartbeatRequest()
    {
        string[] activeSessionIds = serverHost != null
            ? serverHost.ActiveSessionIds
            : Array.Empty<string>();
        int activeSessionCount = serverHost != null ? serverHost.ActiveSessionCount : 0;
        int currentPlayers = serverHost != null ? serverHost.ConnectedPlayerCount : 0;
        // For example, 2 active sessions gives "in_session" and 0 gives "available"; the player
        // count does not affect the status.
        string status = activeSessionCount > 0 ? "in_session" : "available";
        return new DedicatedServerHeartbeatRequest
        {
            status = status,
            activeSessions = activeSessionCount,
            currentPlayers = currentPlayers,
            currentSessionIds = activeSessionIds
        };
    }

    private async Task TryStartAssignedSessionsAsync(
        string serverId,
        string serverRuntimeToken,
        ServerSessionConfig[] assignedSessions)
    {
        if (assignedSessions == null || assignedSessions.Length == 0)
        {
            return;
        }

        for (int i = 0; i < assignedSessions.Length; i++)
        {
            ServerSessionConfig sessionConfig = assignedSessions[i];
            if (string.IsNullOrWhiteSpace(sessionConfig.sessionId))
            {
                continue;
            }

            // Skips an assignment when the host is inactive or full, or already holds a session
            // with that id. A repeated assignment in a later heartbeat is therefore not started
            // twice. With no host, none of these checks apply.
            if (serverHost != null
                && (!serverHost.IsServerProcessActive
                    || !serverHost.HasCapacity
                    || serverHost.TryGetSession(sessionConfig.sessionId, out _)))
            {
                continue;
            }

            if (dedicatedServerSessionCoordinator == null)
            {
                // Returns rather than continues because no remaining assignment can start without
                // a coordinator; the report step below is skipped too.
                return;
            }

            // Only sessions the coordinator reports as started are queued for a ready report.
            if (dedicatedServerSessionCoordinator.StartAssignedSession(sessionConfig))
            {
                pendingReadyReportSessionIds.Add(sessionConfig.sessionId);
            }
        }

        await TryReportPendingSessionsReadyAsync(serverId, serverRuntimeToken);
    }

    private async void HandleSessionCleaned(
        string sessionId,
        ServerSessionState finalState,
        DedicatedServerSessionResult sessionResult)
    {
        // Uses Unity's bool conversion, so a destroyed registration service also counts as
        // missing.
        if (!dedicatedServerRegistrationService || string.IsNullOrWhiteSpace(sessionId))
        {
            return;
        }

        RuntimeRegistrationState runtimeState = dedicatedServerRegistrationService.CurrentRuntimeState;
        // The end report needs the server id and token held by the registration state.
        if (!runtimeState.IsRegistered)
        {
            return;
        }

        await dedicatedServerRegistrationService.ReportSessionEndedAsync(
            runtimeState.serverId,
            runtimeState.serverRuntimeToken,
            sessionId,
            MapSessionStatus(finalState),
            sessionResult);
        // Removed only after the end report has been awaited, so a heartbeat running in between
        // may still report the session as ready.
        pendingReadyReportSessionIds.Remove(sessionId);
        readyReportInFlightSessionIds.Remove(sessionId);
    }

    private async Task TryReportPendingSessionsReadyAsync(string serverId, string serverRuntimeToken)
    {
        if (dedicatedServerRegistrationService == null
            || serverHost == null
            || pendingReadyReportSessionIds.Count == 0)
        {
            return;
        }

        // Candidates are copied first because the loop below awaits. During those awaits,
        // HandleSessionCleaned and this loop itself remove entries from the pending set, which
        // must not change while it is being enumerated.
        System.Collections.Generic.List<string> reportableSessionIds = new System.Collections.Generic.List<string>();
        foreach (string pendingSessionId in pendingReadyReportSessionIds)
        {
            // Sessions already being reported, or not (or no longer) held by the host, stay
            // pending for a later pass.
            if (readyReportInFlightSessionIds.Contains(pendingSessionId)
                || !serverHost.TryGetSession(pendingSessionId, out _))
            {
                continue;
            }

            reportableSessionIds.Add(pendingSessionId);
        }

        foreach (string sessionId in reportableSessionIds)
        {
            // Marked before the await and cleared after it, so another entry into this method
            // skips this id meanwhile.
            readyReportInFlightSessionIds.Add(sessionId);
            bool reported = await dedicatedServerRegistrationService.ReportSessionReadyAsync(
                serverId,
                serverRuntimeToken,
                sessionId);
            readyReportInFlightSessionIds.Remove(sessionId);

            // A failed report leaves the id pending, so the next heartbeat tries again.
            if (reported)
            {
                pendingReadyReportSessionIds.Remove(sessionId);
            }
        }
    }

    private static string MapSessionStatus(ServerSessionState finalState)
    {
        switch (finalState)
        {
            case ServerSessionState.Completed:
                return "completed";

            case ServerSessionState.Failed:
                return "failed";

            // Every state other than Completed and Failed is reported as "abandoned".
            default:
                return "abandoned";
        }
    }

    private static Task DelayAsync(float seconds)
    {
        // Converts seconds to milliseconds with a floor of 1, for example 1f gives 1000 ms, while
        // 0.0004f rounds to 0 and becomes 1 ms.
        return Task.Delay(Mathf.Max(1, Mathf.RoundToInt(seconds * 1000f)));
    }
}
