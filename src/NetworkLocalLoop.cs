/*
 * Hosts the per-tick network pipeline: it listens to the simulation clock's TickProcessed event
 * and, while tick processing is enabled, runs ProcessTick for that tick. Input samples are
 * bucketed by tick and shifted by optional per-slot latency. When their tick comes, they are
 * raised as an event and, if a data simulation is configured, queued into it before it steps and
 * builds the snapshot. Without a simulation, the snapshot service builds the snapshot from
 * committed state. Each snapshot is stored, then scheduled for separate delayed delivery to the
 * bottom and top slots. The buffers and the delivery table live in a NetworkLoopRuntimeState that
 * AttachRuntimeState can replace.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// 职责: 作为网络 tick 的宿主, 决定何时处理输入 snapshot 和延迟投递.
// 范围: tick 驱动, 延迟模拟, snapshot 生命周期.
public sealed class NetworkLocalLoop : MonoBehaviour
{
    [Header("Services")]
    [SerializeField] private NetworkSimulationClock simulationClock;
    [SerializeField] private NetworkSnapshotService snapshotService;
    [SerializeField] private NetworkAbilityProjectilePresenter projectilePresenter;
    // 这组字段只做开发期实验入口, 不替代真正的网络协议.

    [Header("Latency Simulation")]
    [SerializeField] private ushort bottomInputLatencyTicks;
    [SerializeField] private ushort topInputLatencyTicks;
    [SerializeField] private ushort bottomSnapshotLatencyTicks;
    [SerializeField] private ushort topSnapshotLatencyTicks;
    /// <summary>
    /// Starts true, but ClearAuthoritativeSimulation sets it false. Only
    /// ConfigureAuthoritativeSimulation or SetTickProcessingEnabled turns it back on, and while it
    /// is false clock ticks are ignored.
    /// </summary>
    [SerializeField] private bool tickProcessingEnabled = true;

    /// <summary>
    /// Every buffer accessor reads through this reference. After AttachRuntimeState, all queued
    /// inputs, stored snapshots and pending deliveries come from the attached object.
    /// </summary>
    private NetworkLoopRuntimeState runtimeState = new NetworkLoopRuntimeState();
    /// <summary>
    /// Non-null only between ConfigureAuthoritativeSimulation and the next clear. While it is null,
    /// ProcessTick falls back to the snapshot service's own BuildSnapshot.
    /// </summary>
    private IDuelSessionSimulation authoritativeSimulation;
    public event Action<ushort> TickProcessed;
    public event Action<NetworkInputSample> InputSampleSubmitted;
    public event Action<ushort, IReadOnlyList<NetworkInputSample>> InputSamplesReady;
    public event Action<NetworkSnapshot> SnapshotStored;
    public event Action<ushort, NetworkPlayerSlot, NetworkSnapshot> SnapshotReadyForDelivery;

    public NetworkSimulationClock SimulationClock => simulationClock;
    public NetworkSnapshotService SnapshotService => snapshotService;
    public NetworkInputBuffer InputBuffer => runtimeState.InputBuffer;
    public NetworkSnapshotBuffer SnapshotBuffer => runtimeState.SnapshotBuffer;
    public bool IsUsingDataOnlySimulation => authoritativeSimulation is DataSessionSimulation;

    /// <summary>
    /// Subscription follows the enabled state, so a disabled loop receives no clock ticks.
    /// </summary>
    private void OnEnable()
    {
        if (simulationClock != null)
        {
            simulationClock.TickProcessed += HandleTickProcessed;
        }
    }

    private void OnDisable()
    {
        if (simulationClock != null)
        {
            simulationClock.TickProcessed -= HandleTickProcessed;
        }
    }

    /// <summary>
    /// Destruction runs the full clear, which also disposes the simulation and publishes an empty
    /// snapshot if a snapshot service is still assigned.
    /// </summary>
    private void OnDestroy()
    {
        ClearAuthoritativeSimulation();
    }

    public void SetServices(
        NetworkSimulationClock updatedSimulationClock,
        NetworkSnapshotService updatedSnapshotService)
    {
        // 这条方法把运行时装配好的逻辑时钟和快照服务交给本地 loop.
        // 由 Factory 在场景背景准备好后统一调用.
        if (simulationClock)
        {
            // 处理 tick 要以真实 clock 为准.
            // 如果名字一样但实例不同, 一定要先把旧订阅收干净, 否则同一个 tick 会被重复处理.
            simulationClock.TickProcessed -= HandleTickProcessed;
        }

        simulationClock = updatedSimulationClock;
        snapshotService = updatedSnapshotService;

        // An inactive loop does not subscribe here, because OnEnable subscribes to the new clock
        // once it is enabled; subscribing in both places would process each tick twice.
        if (isActiveAndEnabled && simulationClock)
        {
            simulationClock.TickProcessed += HandleTickProcessed;
        }
    }

    public void SetProjectilePresenter(
        NetworkAbilityProjectilePresenter updatedProjectilePresenter)
    {
        projectilePresenter = updatedProjectilePresenter;
    }

    public void AttachRuntimeState(NetworkLoopRuntimeState updatedRuntimeState)
    {
        // A null argument installs a fresh empty state, so the buffer properties never dereference
        // null.
        runtimeState = updatedRuntimeState ?? new NetworkLoopRuntimeState();
    }

    public ushort BottomInputLatencyTicks => bottomInputLatencyTicks;
    public ushort TopInputLatencyTicks => topInputLatencyTicks;
    public ushort BottomSnapshotLatencyTicks => bottomSnapshotLatencyTicks;
    public ushort TopSnapshotLatencyTicks => topSnapshotLatencyTicks;

    public void SetInputLatencyTicks(ushort bottomTicks, ushort topTicks)
    {
        bottomInputLatencyTicks = bottomTicks;
        topInputLatencyTicks = topTicks;
    }

    public void SetSnapshotLatencyTicks(ushort bottomTicks, ushort topTicks)
    {
        bottomSnapshotLatencyTicks = bottomTicks;
        topSnapshotLatencyTicks = topTicks;
    }

    public void SetTickProcessingEnabled(bool shouldProcessTicks)
    {
        tickProcessingEnabled = shouldProcessTicks;
    }

    public void ConfigureAuthoritativeSimulation(ServerSessionConfig config, ushort startTick)
    {
        // Clearing first disposes any earlier simulation and empties the buffers and delivery
        // table, so inputs and deliveries from a previous match cannot reach the new one.
        // Processing is re-enabled only after StartMatch.
        ClearAuthoritativeSimulation();
        authoritativeSimulation = new DataSessionSimulation();
        authoritativeSimulation.Initialize(config);
        authoritativeSimulation.StartMatch(startTick);
        tickProcessingEnabled = true;
    }

    /// <summary>The data simulation's winner once its match has ended; outside a server nothing else reads it.</summary>
    public bool TryConsumeMatchResult(out BrickFaction winningFaction)
    {
        // Without a configured simulation this returns false, with Neutral as the winner.
        winningFaction = BrickFaction.Neutral;
        return authoritativeSimulation != null && authoritativeSimulation.TryConsumeMatchResult(out winningFaction);
    }

    public void ClearAuthoritativeSimulation()
    {
        tickProcessingEnabled = false;
        InputBuffer.ClearAll();
        SnapshotBuffer.ClearAll();
        runtimeState.DelayedSnapshotsByTick.Clear();

        if (authoritativeSimulation is DataSessionSimulation dataSessionSimulation)
        {
            dataSessionSimulation.ClearAbilityProjectiles();
        }

        if (projectilePresenter)
        {
            projectilePresenter.ClearPresentation();
        }

        if (snapshotService)
        {
            // 离开或重开本地循环时, 先把 snapshot 读面恢复到空白状态.
            // 这样旧对局最后一张 snapshot 不会残留给下一轮逻辑或表现层误用.
            snapshotService.PublishAppliedSnapshot(NetworkSnapshot.CreateEmpty(snapshotService.CurrentTick));
        }

        authoritativeSimulation?.Dispose();
        authoritativeSimulation = null;
    }

    /// <summary>
    /// Samples whose slot is neither Bottom nor Top get no latency. Example: a Top sample for tick
    /// 65534 with topInputLatencyTicks 3 lands in bucket 1 after wraparound, so it is only read
    /// when ProcessTick(1) runs.
    /// </summary>
    public void SubmitInputSample(NetworkInputSample sample, ushort processingTick)
    {
        // 这里支持把输入样本额外延迟到未来 tick.
        ushort bucketTick = AddTicks(processingTick, GetInputLatencyTicks(sample.playerSlot));
        // 样本按 processing tick 入桶. 这里做 latency 模拟
        InputBuffer.AddSample(bucketTick, sample);
        // The event carries the sample, not bucketTick, so listeners cannot tell how far it was
        // delayed.
        InputSampleSubmitted?.Invoke(sample);
    }

    public void SubmitInputSample(NetworkInputSample sample)
    {
        // 便捷重载: 默认按样本自己携带的 tick 投递
        SubmitInputSample(sample, sample.tick);
    }

    public bool TryGetInputSamples(ushort tick, out IReadOnlyList<NetworkInputSample> samples)
    {
        return InputBuffer.TryGetSamples(tick, out samples);
    }

    public void ClearInputSamples(ushort tick)
    {
        InputBuffer.ClearTick(tick);
    }

    public void ClearAllInputPackets()
    {
        InputBuffer.ClearAll();
    }

    /// <summary>
    /// Callers can use this directly; only HandleTickProcessed applies the tickProcessingEnabled
    /// gate.
    /// </summary>
    public void ProcessTick(ushort tick)
    {
        // 每个 tick 的处理顺序:
        // 1. 读取输入桶
        // 2. 基于上一已提交拍生成 pending snapshot
        // 3. 保存并投递快照
        if (InputBuffer.TryGetSamples(tick, out IReadOnlyList<NetworkInputSample> samples))
        {
            // Fires only when the bucket has samples, and before the simulation receives them.
            InputSamplesReady?.Invoke(tick, samples);
            if (authoritativeSimulation != null)
            {
                // 数据层 authoritative simulation 只队列本拍采样, 真正执行由
                // StartSimulationTick 在系统更新前统一开启.
                foreach (NetworkInputSample sample in samples)
                {
                    authoritativeSimulation.QueueInput(sample.playerSlot, sample);
                }
            }
        }

        // With no snapshot service, the simulation does not step and no snapshot is stored or
        // scheduled. Samples are still queued into the simulation and due deliveries still go out.
        if (snapshotService)
        {
            NetworkSnapshot snapshot;
            if (authoritativeSimulation != null)
            {
                // The service is moved to this tick before the simulation steps, and the snapshot
                // built for the same tick is then applied to it.
                snapshotService.SetTick(tick);
                authoritativeSimulation.Tick(tick);
                snapshot = authoritativeSimulation.BuildSnapshot(tick);
                snapshotService.ApplySnapshot(snapshot);
            }
            else
            {
                // 没有数据层 simulation 时保留原有 committed-state 读取路径, 方便 fallback 路径
                snapshotService.SetTick(tick);
                snapshot = snapshotService.BuildSnapshot();
            }

            SnapshotBuffer.StoreSnapshot(snapshot);
            SnapshotStored?.Invoke(snapshot);
            QueueSnapshotDeliveries(snapshot);
        }

        // Delivery runs after scheduling, so a slot with 0 snapshot latency receives this tick's
        // snapshot in the same call. Example: at tick 100, with bottom latency 0 and top latency
        // 2, the bottom copy is delivered now and the top copy during ProcessTick(102).
        DeliverSnapshots(tick);
        TickProcessed?.Invoke(tick);
    }

    private void HandleTickProcessed(ushort tick)
    {
        if (!tickProcessingEnabled)
        {
            return;
        }

        ProcessTick(tick);
    }

    public bool TryGetSnapshot(ushort tick, out NetworkSnapshot snapshot)
    {
        return SnapshotBuffer.TryGetSnapshot(tick, out snapshot);
    }

    public void ClearSnapshots()
    {
        SnapshotBuffer.ClearAll();
        runtimeState.DelayedSnapshotsByTick.Clear();
    }

    /// <summary>
    /// Each snapshot is scheduled twice, once per slot, keyed by snapshot.tick rather than by the
    /// processing tick.
    /// </summary>
    private void QueueSnapshotDeliveries(NetworkSnapshot snapshot)
    {
        // 双方快照可以拥有各自不同的延迟.
        QueueSnapshotDelivery(AddTicks(snapshot.tick, bottomSnapshotLatencyTicks), NetworkPlayerSlot.Bottom, snapshot);
        QueueSnapshotDelivery(AddTicks(snapshot.tick, topSnapshotLatencyTicks), NetworkPlayerSlot.Top, snapshot);
    }

    private void QueueSnapshotDelivery(
        ushort deliveryTick,
        NetworkPlayerSlot playerSlot,
        NetworkSnapshot snapshot)
    {
        // 同一个 delivery tick 允许同时挂多个玩家的快照.
        if (!runtimeState.DelayedSnapshotsByTick.TryGetValue(deliveryTick, out List<DelayedSnapshotDelivery> deliveries))
        {
            deliveries = new List<DelayedSnapshotDelivery>();
            runtimeState.DelayedSnapshotsByTick.Add(deliveryTick, deliveries);
        }

        deliveries.Add(new DelayedSnapshotDelivery(playerSlot, snapshot));
    }

    /// <summary>
    /// A delivery fires only when a tick with exactly its key is processed. Within a key, listeners
    /// get entries in queue order, which puts bottom before top for the same snapshot.
    /// </summary>
    private void DeliverSnapshots(ushort tick)
    {
        if (!runtimeState.DelayedSnapshotsByTick.TryGetValue(tick, out List<DelayedSnapshotDelivery> deliveries))
        {
            return;
        }

        foreach (DelayedSnapshotDelivery delivery in deliveries)
        {
            SnapshotReadyForDelivery?.Invoke(tick, delivery.PlayerSlot, delivery.Snapshot);
        }

        // 投递完成后立即移除, 避免同一 tick 被重复展示.
        runtimeState.DelayedSnapshotsByTick.Remove(tick);
    }

    private ushort GetInputLatencyTicks(NetworkPlayerSlot playerSlot)
    {
        // 输入延迟只挂在样本上. 等这一拍结算时再决定它影响哪一拍未来 snapshot.
        return playerSlot switch
        {
            NetworkPlayerSlot.Bottom => bottomInputLatencyTicks,
            NetworkPlayerSlot.Top => topInputLatencyTicks,
            _ => 0
        };
    }

    /// <summary>
    /// Addition is modulo 65536, so tick 65535 with offset 2 gives 1, matching the ushort tick
    /// counter.
    /// </summary>
    private static ushort AddTicks(ushort tick, ushort offset)
    {
        // 这里故意直接回绕, 让测试延迟设置更轻量.
        return unchecked((ushort)(tick + offset));
    }
}

/// <summary>
/// Groups the mutable collections NetworkLocalLoop works on, so AttachRuntimeState can replace them
/// together.
/// </summary>
public sealed class NetworkLoopRuntimeState
{
    /// <summary>
    /// Maps a delivery tick to the per-slot snapshots due on that tick. Entries are removed once
    /// delivered, or when the loop clears snapshots or the simulation.
    /// </summary>
    public Dictionary<ushort, List<DelayedSnapshotDelivery>> DelayedSnapshotsByTick { get; } =
        new Dictionary<ushort, List<DelayedSnapshotDelivery>>();

    public NetworkInputBuffer InputBuffer { get; } = new NetworkInputBuffer();

    public NetworkSnapshotBuffer SnapshotBuffer { get; } = new NetworkSnapshotBuffer();
}
