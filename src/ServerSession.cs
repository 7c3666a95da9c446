/*
 * Wraps one duel simulation with a lifecycle state and two player slots. Match start, input and
 * ticks are forwarded to the simulation only while the session is not Completed, Failed or
 * Disposed. Connection flags are set per slot. When connections are counted, bot slots always
 * count as connected, and when the config has assigned players, only slots with an assigned ticket
 * count. AreAllAssignedPlayersConnected compares that count with an expected count that never
 * drops below one. Initialize moves the session into Lobby, and Dispose disconnects both players,
 * disposes the simulation once and leaves the session Disposed.
 */
using System;
using UnityEngine;

public sealed class ServerSession : IDisposable
{
    private readonly IDuelSessionSimulation simulation;

    public ServerSession(ServerSessionConfig config, IDuelSessionSimulation simulation)
    {
        Config = config;
        this.simulation = simulation;
        State = ServerSessionState.Created;
        BottomPlayer = new ServerPlayer(NetworkPlayerSlot.Bottom);
        TopPlayer = new ServerPlayer(NetworkPlayerSlot.Top);
    }

    public ServerSessionConfig Config { get; }
    public ServerSessionState State { get; private set; }
    public ServerPlayer BottomPlayer { get; }
    public ServerPlayer TopPlayer { get; }
    /// <summary>
    /// Uses &gt;= against GetExpectedPlayerCount. For example, with maxPlayers 2 and no assigned
    /// tickets, two connected slots give 2 &gt;= 2.
    /// </summary>
    public bool AreAllAssignedPlayersConnected => ConnectedAssignedPlayerCount >= GetExpectedPlayerCount();
    public int ConnectedAssignedPlayerCount => GetConnectedAssignedPlayerCount();

    public void Initialize()
    {
        simulation.Initialize(Config);
        State = ServerSessionState.Lobby;
    }

    /// <summary>
    /// The Mark methods do nothing once the session is disposed, so a disposed session cannot
    /// return to an active state. Apart from that, they check no other state.
    /// </summary>
    public void MarkInMatch()
    {
        if (State == ServerSessionState.Disposed)
        {
            return;
        }

        State = ServerSessionState.InMatch;
    }

    /// <summary>
    /// StartMatch still reaches the simulation in the Created and Lobby states, not only in
    /// InMatch.
    /// </summary>
    public void StartMatch(ushort startTick)
    {
        if (State == ServerSessionState.Completed
            || State == ServerSessionState.Failed
            || State == ServerSessionState.Disposed)
        {
            return;
        }

        simulation.StartMatch(startTick);
    }

    public void QueueInput(NetworkPlayerSlot slot, NetworkInputSample input)
    {
        if (State == ServerSessionState.Completed
            || State == ServerSessionState.Failed
            || State == ServerSessionState.Disposed)
        {
            return;
        }

        simulation.QueueInput(slot, input);
    }

    public void Tick(ushort tick)
    {
        if (State == ServerSessionState.Completed
            || State == ServerSessionState.Failed
            || State == ServerSessionState.Disposed)
        {
            return;
        }

        simulation.Tick(tick);
    }

    /// <summary>
    /// Snapshots and result consumption are not gated by state and are forwarded in every state.
    /// </summary>
    public NetworkSnapshot BuildSnapshot(ushort tick)
    {
        return simulation.BuildSnapshot(tick);
    }

    public bool TryConsumeMatchResult(out BrickFaction winningFaction)
    {
        return simulation.TryConsumeMatchResult(out winningFaction);
    }

    /// <summary>
    /// Slot values other than Bottom and Top are ignored.
    /// </summary>
    public void SetPlayerConnected(NetworkPlayerSlot playerSlot, bool isConnected)
    {
        switch (playerSlot)
        {
            case NetworkPlayerSlot.Bottom:
                BottomPlayer.SetConnected(isConnected);
                break;
            case NetworkPlayerSlot.Top:
                TopPlayer.SetConnected(isConnected);
                break;
        }
    }

    public bool TryGetOnlyConnectedAssignedPlayerSlot(out NetworkPlayerSlot playerSlot)
    {
        bool bottomConnected = IsAssignedPlayerConnected(NetworkPlayerSlot.Bottom);
        bool topConnected = IsAssignedPlayerConnected(NetworkPlayerSlot.Top);
        // When both slots are connected or both are disconnected, the result is None and false.
        // Bot slots count as connected here, so a bot plus one connected human returns false.
        if (bottomConnected == topConnected)
        {
            playerSlot = NetworkPlayerSlot.None;
            return false;
        }

        playerSlot = bottomConnected ? NetworkPlayerSlot.Bottom : NetworkPlayerSlot.Top;
        return true;
    }

    public void MarkCompleted()
    {
        if (State == ServerSessionState.Disposed)
        {
            return;
        }

        State = ServerSessionState.Completed;
    }

    public void MarkFailed()
    {
        if (State == ServerSessionState.Disposed)
        {
            return;
        }

        State = ServerSessionState.Failed;
    }

    /// <summary>
    /// Repeat calls return early, so the simulation is disposed at most once.
    /// </summary>
    public void Dispose()
    {
        if (State == ServerSessionState.Disposed)
        {
            return;
        }

        BottomPlayer.SetConnected(false);
        TopPlayer.SetConnected(false);
        simulation.Dispose();
        State = ServerSessionState.Disposed;
    }

    private bool IsAssignedPlayerConnected(NetworkPlayerSlot playerSlot)
    {
        // A bot slot counts as connected even without an assigned ticket or a connected
        // ServerPlayer.
        if (Config.IsBotSlot(playerSlot))
        {
            return true;
        }

        return IsPlayerAssigned(playerSlot) && GetPlayer(playerSlot).IsConnected;
    }

    private bool IsPlayerAssigned(NetworkPlayerSlot playerSlot)
    {
        if (!Config.HasAssignedPlayers)
        {
            // Without assigned players, both real slots count as assigned, so connection alone
            // decides.
            return playerSlot == NetworkPlayerSlot.Bottom || playerSlot == NetworkPlayerSlot.Top;
        }

        return playerSlot switch
        {
            NetworkPlayerSlot.Bottom => Config.bottomPlayerTicket.IsAssigned,
            NetworkPlayerSlot.Top => Config.topPlayerTicket.IsAssigned,
            _ => false
        };
    }

    private ServerPlayer GetPlayer(NetworkPlayerSlot playerSlot)
    {
        // Any slot other than Bottom maps to TopPlayer. The one caller reaches this only after
        // IsPlayerAssigned has passed, which is true only for Bottom or Top.
        return playerSlot == NetworkPlayerSlot.Bottom
            ? BottomPlayer
            : TopPlayer;
    }

    private int GetConnectedAssignedPlayerCount()
    {
        int connectedCount = 0;
        if (IsAssignedPlayerConnected(NetworkPlayerSlot.Bottom))
        {
            connectedCount++;
        }

        if (IsAssignedPlayerConnected(NetworkPlayerSlot.Top))
        {
            connectedCount++;
        }

        return connectedCount;
    }

    private int GetExpectedPlayerCount()
    {
        if (Config.HasAssignedPlayers)
        {
            int expectedCount = 0;
            if (Config.bottomPlayerTicket.IsAssigned)
            {
                expectedCount++;
            }

            if (Config.topPlayerTicket.IsAssigned)
            {
                expectedCount++;
            }

            // With a floor of one, a config with no assigned ticket still expects one connected
            // slot, and a bot slot counts toward it.
            return Math.Max(expectedCount, 1);
        }

        // maxPlayers 0 also yields 1, while maxPlayers 2 yields 2.
        return Math.Max((int)Config.maxPlayers, 1);
    }
}
