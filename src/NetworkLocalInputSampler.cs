/*
 * Each LateUpdate reads the local players' input contexts from the input router and turns each
 * into a NetworkInputSample stamped with the clock's current tick. Each sample then goes one of
 * two ways. When this peer is an in-match online client with a usable relay or dedicated-server
 * transport, the sample is serialized and sent to the remote side. Otherwise it is queued into
 * NetworkLocalLoop under the current tick. When a serve coordinator is assigned, it adds a paddle
 * proposal and, for keyboard-mouse client launches, a logical launch direction. The router's
 * per-frame trigger state is cleared only after all submissions for the frame.
 */
using UnityEngine;

// 职责: 把双端本地输入采样并混入当前本地 loop.
// 范围: 本地输入捕获与 tick 投递.
public sealed class NetworkLocalInputSampler : MonoBehaviour
{
    /// <summary>
    /// SetServices replaces only the router, clock and loop at runtime; the session controller,
    /// transports and serve coordinator keep their serialized values.
    /// </summary>
    [SerializeField] private LocalInputRouter localInputRouter;
    [SerializeField] private NetworkSimulationClock simulationClock;
    [SerializeField] private NetworkLocalLoop localLoop;
    [SerializeField] private NetworkSessionController sessionController;
    [SerializeField] private RelayTransportService relayTransportService;
    [SerializeField] private DirectTransportService directTransportService;
    [SerializeField] private ServeCoordinator serveCoordinator;

    private void LateUpdate()
    {
        // 说明: 这里的 LateUpdate() 是网络输入层的落点.
        // Unity 在 Update() 里先读取本地设备, 代码在 LateUpdate() 里把同一帧输入推进到当前 tick.
        // 这样做的目的, 是给当前逻辑 tick 一个稳定的输入采样时刻.

        // 如果关键服务没有准备好, 先不要向网络 loop 投喂输入, 避免残留一整帧无效数据.
        if (localInputRouter == null || simulationClock == null || localLoop == null)
        {
            return;
        }

        // CurrentTick 是当前已经进入 loop 的逻辑时刻.
        // 本地采样不会把键盘状态直接塞进表现层, 而是挂到这个 tick 上, 后面再一起结算.
        ushort currentTick = simulationClock.CurrentTick;
        NetworkPlayerSlot primarySlot = ResolvePrimaryPlayerSlot();
        // The online check reads the router's mode, while ResolvePrimaryPlayerSlot reads the
        // session config's mode. The primary submission is skipped only when both say OnlinePvP
        // and the local slot is neither Bottom nor Top, for example while the slot is still
        // unassigned.
        bool isOnline = localInputRouter.PlayerMode == PlayerMode.OnlinePvP;
        bool shouldSubmitPrimary = !isOnline
            || primarySlot == NetworkPlayerSlot.Bottom
            || primarySlot == NetworkPlayerSlot.Top;
        if (shouldSubmitPrimary)
        {
            // 在线模式只采样当前本地玩家自己的输入, 对方输入由远端消息补齐.
            // 其他模式把底部玩家输入提交到主槽位, 这样 Singleplayer 也能沿用同一套 tick 和样本缓冲.
            SubmitContext(
                currentTick,
                primarySlot,
                isOnline ? ResolvePrimaryInputContext(primarySlot) : localInputRouter.BottomPlayerInput);
        }

        // 只有本地双人模式需要额外提交顶部槽位.
        // 在线模式里顶部输入来自对端. 远端消息负责补齐
        if (localInputRouter.PlayerMode == PlayerMode.LocalPvP)
        {
            // In LocalPvP a frame normally yields two samples on the same tick: the bottom input
            // from the primary submission above and this top one.
            SubmitContext(currentTick, NetworkPlayerSlot.Top, localInputRouter.TopPlayerInput);
        }

        // clear the per-frame trigger state after sampling is complete
        // 这样下一帧不会把上一帧的按键状态重复写进下一批网络样本.
        localInputRouter.ClearFrameState();
    }

    public void SetServices(
        LocalInputRouter updatedLocalInputRouter,
        NetworkSimulationClock updatedSimulationClock,
        NetworkLocalLoop updatedLocalLoop)
    {
        // 这条方法把运行时真正使用的本地输入与逻辑时钟接上.
        // 组件自身开了序列化字段, 但最终连线仍以工厂注入结果为准.
        localInputRouter = updatedLocalInputRouter;
        simulationClock = updatedSimulationClock;
        localLoop = updatedLocalLoop;
    }

    /// <summary>
    /// Builds one sample and either sends it to the remote side (online client) or queues it in the
    /// local loop, never both. A null context drops that slot's input for this frame.
    /// </summary>
    private void SubmitContext(ushort tick, NetworkPlayerSlot playerSlot, PlayerInputContext inputContext)
    {
        if (inputContext == null)
        {
            return;
        }

        // 采样样本只给下一拍 pending snapshot 生成使用, 不能写进当前已经提交的 snapshot.
        NetworkInputSample inputSample = new NetworkInputSample
        {
            tick = tick,
            sourceTick = tick,
            playerSlot = playerSlot,
            moveInput = inputContext.MoveInput,
            aimInput = inputContext.AimInput,
            launchPressed = inputContext.LaunchTriggeredThisFrame,
            abilityPressed = inputContext.AbilityTriggeredThisFrame,
            pointerPressed = inputContext.PointerPressed,
            pointerPosition = inputContext.PointerPosition,
            swipeCompleted = inputContext.SwipeCompletedThisFrame,
            swipeVector = ResolveSwipeVector(inputContext),
            paddlePositionX = 0.0f,
            paddleVelocityX = 0.0f
        };

        // 这里携带的是“下一拍挡板目标”, authoritative tick 在 StartSimulationTick 统一应用.
        if (serveCoordinator != null && serveCoordinator.TryBuildPaddleNetworkProposal(
            playerSlot,
            inputContext.MoveInput,
            simulationClock.TickInterval,
            out Vector2 proposedPosition,
            out Vector2 proposedVelocity))
        {
            // Only the X components are carried. The paddle fields stay 0 when the coordinator is
            // absent or declines the proposal.
            inputSample.paddlePositionX = proposedPosition.x;
            inputSample.paddleVelocityX = proposedVelocity.x;
        }

        // The aim is rewritten only for an in-match online client using keyboard and mouse, on a
        // frame where launch triggered and the coordinator resolves a vector. In every other case
        // aimInput keeps the raw context value.
        if (ShouldSendOnlineClientInput() &&
            inputContext.InputSourceType == InputSourceType.KeyboardMouse &&
            inputContext.LaunchTriggeredThisFrame &&
            serveCoordinator != null &&
            serveCoordinator.TryResolveLocalLaunchVector(playerSlot, inputContext, out Vector2 resolvedLaunchVector))
        {
            // 键鼠 client 自己的指针坐标会随窗口变化, 发送点火样本时先统一成逻辑方向.
            // 如果不收敛, host 会把 client 侧的屏幕坐标公式当成 host 自己的坐标系来解释.
            inputSample.aimInput = resolvedLaunchVector;
        }

        // 统一把输入样本送进当前 tick 的输入桶
        // input packets are keyed to the tick being processed now
        if (ShouldSendOnlineClientInput())
        {
            // client 上传的是“本端逻辑意图”, 由 host 负责权威结算.
            serveCoordinator?.TryBeginLocalPredictedServeFreeze(playerSlot, inputContext);

            // The packet is built from the finished sample, including the paddle proposal and any
            // rewritten aim. The early return keeps the client from also queuing the sample
            // locally.
            byte[] payload = NetworkProtocolSerializer.SerializeInputPacket(NetworkInputBuilder.BuildPacket(inputSample));
            SendOnlineClientInput(payload);
            return;
        }

        // Offline, host and not-connected paths queue here. The loop adds the slot's input latency
        // to tick before choosing the bucket, so tick and sourceTick in the sample stay equal to
        // the sampling tick.
        localLoop.SubmitInputSample(inputSample, tick);
    }

    /// <summary>
    /// On the frame a swipe finishes, the completed vector is reported so it pairs with
    /// swipeCompleted being true; on other frames the in-progress vector is sent.
    /// </summary>
    private static Vector2 ResolveSwipeVector(PlayerInputContext inputContext)
    {
        if (inputContext.SwipeCompletedThisFrame)
        {
            return inputContext.LastCompletedSwipeVector;
        }

        return inputContext.CurrentSwipeVector;
    }

    /// <summary>
    /// Requires all of: a session controller, a client-only role, the InMatch state and a usable
    /// transport for the current network mode.
    /// </summary>
    private bool ShouldSendOnlineClientInput()
    {
        return sessionController != null
            && sessionController.IsClientOnly
            && sessionController.SessionState == NetworkSessionState.InMatch
            && HasOnlineTransportConnection();
    }

    private bool HasOnlineTransportConnection()
    {
        if (sessionController == null)
        {
            return false;
        }

        // Only Relay and DedicatedServer can report a connection; any other mode counts as not
        // connected, which routes samples into the local loop instead.
        return sessionController.NetworkMode switch
        {
            NetworkMode.Relay => relayTransportService != null && relayTransportService.CanSendToRemotePeer,
            NetworkMode.DedicatedServer => directTransportService != null && directTransportService.CanSendToServer,
            _ => false
        };
    }

    private void SendOnlineClientInput(byte[] payload)
    {
        if (sessionController == null)
        {
            return;
        }

        // Samples go out as InputSample messages with unreliable sequenced delivery. The send
        // result is ignored, so nothing is retried here.
        if (sessionController.NetworkMode == NetworkMode.Relay && relayTransportService != null)
        {
            relayTransportService.TrySendToRemotePeer(
                NetworkMessageType.InputSample,
                NetworkDeliveryType.UnreliableSequenced,
                payload);
            return;
        }

        if (sessionController.NetworkMode == NetworkMode.DedicatedServer && directTransportService != null)
        {
            directTransportService.TrySendToServer(
                NetworkMessageType.InputSample,
                NetworkDeliveryType.UnreliableSequenced,
                payload);
        }
    }

    /// <summary>
    /// Returns the slot the primary local input is submitted under: the assigned online slot, None
    /// while online without a Bottom or Top slot, and Bottom in every non-online mode.
    /// </summary>
    private NetworkPlayerSlot ResolvePrimaryPlayerSlot()
    {
        if (sessionController != null &&
            sessionController.SessionConfig.playerMode == PlayerMode.OnlinePvP)
        {
            NetworkPlayerSlot localSlot = sessionController.LocalPlayerSlot;
            // 只有明确拿到在线身份时才采样在线本地样本.
            // 连接中, 未分配槽位, 或无效槽位都不会往 loop 写样本.
            bool hasOnlineSlot = localSlot == NetworkPlayerSlot.Bottom || localSlot == NetworkPlayerSlot.Top;
            return hasOnlineSlot ? sessionController.LocalPlayerSlot : NetworkPlayerSlot.None;
        }

        // VS AI / Singleplayer 的对手是本地 AI, 所以这里仍提交底部玩家槽位.
        return NetworkPlayerSlot.Bottom;
    }

    /// <summary>
    /// Any slot other than Top, including None, maps to the bottom player's context.
    /// </summary>
    private PlayerInputContext ResolvePrimaryInputContext(NetworkPlayerSlot playerSlot)
    {
        // 根据槽位挑对应玩家的输入上下文.
        return playerSlot == NetworkPlayerSlot.Top ? localInputRouter.TopPlayerInput : localInputRouter.BottomPlayerInput;
    }
}
