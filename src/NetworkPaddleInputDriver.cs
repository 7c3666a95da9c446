/*
 * Drives the bottom and top paddles from network input samples. On a non-local authority, a sample
 * for any slot other than the host's own carries a proposed position and velocity. These are
 * clamped to the walls and the paddle's speed, checked against how far the paddle could have moved
 * since the last accepted sample, and applied only if they pass. Other samples set velocity from
 * the move input. Between samples, FixedUpdate lets an accepted remote paddle coast for a few host
 * ticks while its input direction is steady and the serve coordinator allows it, and otherwise
 * stops it.
 */
using UnityEngine;

public sealed class NetworkPaddleInputDriver : MonoBehaviour
{
    /// <summary>
    /// Move inputs at or below this magnitude count as no direction, both for tracking a steady
    /// direction and for allowing coasting.
    /// </summary>
    private const float VelocityEpsilon = 0.01f;
    private const float PositionTolerance = 0.1f;
    private const float VelocityTolerance = 0.25f;
    /// <summary>
    /// Limits how many host ticks a remote paddle may coast past its last accepted sample, and also
    /// caps the stable-direction sample count.
    /// </summary>
    private const byte MaximumContinuationTicks = 3;
    /// <summary>
    /// A remote paddle needs this many consecutive same-sign inputs before it is allowed to coast.
    /// </summary>
    private const byte MinimumStableDirectionSamples = 2;
    [SerializeField] private NetworkGameplayInputAdapter inputAdapter;
    [SerializeField] private NetworkSessionController sessionController;
    [SerializeField] private NetworkSimulationClock simulationClock;
    [SerializeField] private ServeCoordinator serveCoordinator;
    [SerializeField] private Paddle bottomPaddle;
    [SerializeField] private Paddle topPaddle;
    [SerializeField] private Collider2D[] wallColliders;

    /// <summary>
    /// One record per slot of the last accepted remote proposal; the default value means nothing
    /// has been accepted yet.
    /// </summary>
    private RemotePaddleAuthorityState bottomRemoteState;
    private RemotePaddleAuthorityState topRemoteState;
    /// <summary>
    /// Wall-derived horizontal limits per paddle, reused until paddles or walls are replaced or the
    /// paddle collider's width changes.
    /// </summary>
    private PaddleBoundsCache bottomBoundsCache;
    private PaddleBoundsCache topBoundsCache;

    private void OnEnable()
    {
        if (inputAdapter != null)
        {
            inputAdapter.InputSampleReceived += HandleInputSampleReceived;
        }
    }

    private void OnDisable()
    {
        if (inputAdapter != null)
        {
            inputAdapter.InputSampleReceived -= HandleInputSampleReceived;
        }
    }

    private void FixedUpdate()
    {
        // Coasting only runs on the authority, and it needs the clock to measure ticks since the
        // last sample.
        if (sessionController == null || !sessionController.IsAuthority || simulationClock == null)
        {
            return;
        }

        ExtrapolateRemotePaddle(NetworkPlayerSlot.Bottom, bottomPaddle, ref bottomRemoteState);
        ExtrapolateRemotePaddle(NetworkPlayerSlot.Top, topPaddle, ref topRemoteState);
    }

    /// <summary>
    /// Moves the subscription from the old adapter to the new one. It subscribes only while
    /// enabled, because OnEnable subscribes whatever adapter is set at that point.
    /// </summary>
    public void SetInputAdapter(NetworkGameplayInputAdapter updatedInputAdapter)
    {
        if (inputAdapter != null)
        {
            inputAdapter.InputSampleReceived -= HandleInputSampleReceived;
        }

        inputAdapter = updatedInputAdapter;
        if (isActiveAndEnabled && inputAdapter != null)
        {
            inputAdapter.InputSampleReceived += HandleInputSampleReceived;
        }
    }

    /// <summary>
    /// Both cached bounds and acceptance history refer to the previous paddle objects, so both are
    /// cleared.
    /// </summary>
    public void SetPaddles(Paddle updatedBottomPaddle, Paddle updatedTopPaddle)
    {
        bottomPaddle = updatedBottomPaddle;
        topPaddle = updatedTopPaddle;
        InvalidateBoundsCaches();
        ResetRemoteAuthorityState();
    }

    public void SetWallColliders(Collider2D[] updatedWallColliders)
    {
        wallColliders = updatedWallColliders;
        InvalidateBoundsCaches();
    }

    public void ResetRemoteAuthorityState()
    {
        bottomRemoteState = default;
        topRemoteState = default;
    }

    /// <summary>
    /// Sets horizontal velocity to moveInput times MoveSpeed and zeroes vertical velocity. For
    /// example, input -0.5 at speed 8 gives (-4, 0). A frozen paddle ignores input.
    /// </summary>
    public void ApplyMoveInput(NetworkPlayerSlot playerSlot, float moveInput)
    {
        Paddle paddle = ResolvePaddle(playerSlot);
        if (paddle == null || paddle.Body == null || paddle.IsFrozen)
        {
            return;
        }

        Vector2 velocity = paddle.Body.linearVelocity;
        velocity.x = moveInput * paddle.MoveSpeed;
        velocity.y = 0f;
        paddle.Body.linearVelocity = velocity;
        paddle.SyncFeedbackToHorizontalVelocity(velocity.x);
    }

    /// <summary>
    /// Remote slots on a shared authority go through validation; every other sample drives velocity
    /// directly from its move input.
    /// </summary>
    private void HandleInputSampleReceived(NetworkInputSample sample)
    {
        if (ShouldValidateRemotePaddleProposal(sample.playerSlot))
        {
            HandleRemotePaddleProposal(sample);
            return;
        }

        ApplyMoveInput(sample.playerSlot, sample.moveInput);
    }

    private void HandleRemotePaddleProposal(NetworkInputSample sample)
    {
        Paddle paddle = ResolvePaddle(sample.playerSlot);
        if (paddle == null || paddle.Body == null)
        {
            return;
        }

        ref RemotePaddleAuthorityState remoteState = ref ResolveRemoteState(sample.playerSlot);
        // Drops samples whose source tick is not newer than the last accepted one. The difference
        // is read as a signed 16-bit value so that rollover still counts as newer: source 2 after
        // 65534 gives (short)(-65532) = 4.
        if (remoteState.hasAcceptedSample && unchecked((short)(sample.sourceTick - remoteState.lastSourceTick)) <= 0)
        {
            return;
        }

        if (!TryValidateRemotePaddleProposal(paddle, sample, remoteState, out Vector2 acceptedPosition, out Vector2 acceptedVelocity))
        {
            return;
        }

        ApplyAuthoritativeRemotePaddleState(paddle, acceptedPosition, acceptedVelocity);
        UpdateRemoteAuthorityState(ref remoteState, sample, acceptedPosition, acceptedVelocity);
    }

    /// <summary>
    /// Clamps the proposed position to the wall range and the proposed velocity to MoveSpeed plus
    /// VelocityTolerance, keeping the paddle's current y. The first sample is accepted outright. A
    /// later sample passes only if the clamped position is within the distance the paddle could
    /// cover since the last accepted source tick, plus PositionTolerance. Worked: speed 10 over 3
    /// ticks at 1/60 s allows 0.5 + 0.1 = 0.6 units.
    /// </summary>
    private bool TryValidateRemotePaddleProposal(
        Paddle paddle,
        NetworkInputSample sample,
        RemotePaddleAuthorityState remoteState,
        out Vector2 acceptedPosition,
        out Vector2 acceptedVelocity)
    {
        acceptedPosition = Vector2.zero;
        acceptedVelocity = Vector2.zero;

        // If either side has no wall, the proposal is rejected instead of being left unbounded.
        if (!TryGetPaddleBounds(paddle, out float minX, out float maxX))
        {
            return false;
        }

        acceptedPosition = new Vector2(
            Mathf.Clamp(sample.paddlePositionX, minX, maxX),
            paddle.transform.position.y);
        acceptedVelocity = new Vector2(
            Mathf.Clamp(sample.paddleVelocityX, -paddle.MoveSpeed - VelocityTolerance, paddle.MoveSpeed + VelocityTolerance),
            0f);

        if (Mathf.Abs(acceptedVelocity.x) > paddle.MoveSpeed + VelocityTolerance)
        {
            return false;
        }

        if (!remoteState.hasAcceptedSample)
        {
            return true;
        }

        // Unsigned wrap gives the forward tick distance across rollover, which scales the allowed
        // displacement.
        ushort tickDelta = unchecked((ushort)(sample.sourceTick - remoteState.lastSourceTick));
        if (tickDelta == 0)
        {
            return false;
        }

        float maximumDisplacement = paddle.MoveSpeed * tickDelta * ResolveTickInterval() + PositionTolerance;
        float displacementFromAcceptedState = Mathf.Abs(acceptedPosition.x - remoteState.acceptedPosition.x);
        return displacementFromAcceptedState <= maximumDisplacement;
    }

    /// <summary>
    /// Makes the accepted sample the new baseline and restarts the coasting budget. It also counts
    /// consecutive samples pushing in one direction: a zero input clears the streak, a repeated
    /// sign adds one up to MaximumContinuationTicks, and a new sign restarts the count at 1.
    /// </summary>
    private void UpdateRemoteAuthorityState(
        ref RemotePaddleAuthorityState remoteState,
        NetworkInputSample sample,
        Vector2 acceptedPosition,
        Vector2 acceptedVelocity)
    {
        remoteState.hasAcceptedSample = true;
        // sample.tick is compared with the local clock when coasting, while sourceTick orders
        // samples and sizes the displacement limit.
        remoteState.lastHostTick = sample.tick;
        remoteState.continuationTicks = 0;
        remoteState.lastSourceTick = sample.sourceTick;
        remoteState.latestMoveInput = sample.moveInput;
        remoteState.acceptedPosition = acceptedPosition;
        remoteState.acceptedVelocity = acceptedVelocity;

        float updatedDirectionSign = Mathf.Abs(sample.moveInput) > VelocityEpsilon
            ? Mathf.Sign(sample.moveInput)
            : 0f;
        if (Mathf.Approximately(updatedDirectionSign, 0f))
        {
            remoteState.stableDirectionSign = 0f;
            remoteState.stableDirectionSamples = 0;
            return;
        }

        if (Mathf.Approximately(updatedDirectionSign, remoteState.stableDirectionSign))
        {
            remoteState.stableDirectionSamples = (byte)Mathf.Min(
                remoteState.stableDirectionSamples + 1,
                MaximumContinuationTicks);
            return;
        }

        remoteState.stableDirectionSign = updatedDirectionSign;
        remoteState.stableDirectionSamples = 1;
    }

    /// <summary>
    /// Writes the transform directly, keeping its z, then sets the body velocity and feedback to
    /// match.
    /// </summary>
    private void ApplyAuthoritativeRemotePaddleState(Paddle paddle, Vector2 position, Vector2 velocity)
    {
        paddle.transform.position = new Vector3(position.x, position.y, paddle.transform.position.z);
        paddle.Body.linearVelocity = velocity;
        paddle.SyncFeedbackToHorizontalVelocity(velocity.x);
    }

    /// <summary>
    /// Runs each fixed step once host ticks have passed since the last sample. Each call moves the
    /// remote paddle one tick interval along its accepted velocity, clamped to the walls. If the
    /// coasting budget would be exceeded, or coasting is not allowed, it zeroes the velocity
    /// instead.
    /// </summary>
    private void ExtrapolateRemotePaddle(
        NetworkPlayerSlot playerSlot,
        Paddle paddle,
        ref RemotePaddleAuthorityState remoteState)
    {
        if (!ShouldValidateRemotePaddleProposal(playerSlot) ||
            paddle == null ||
            paddle.Body == null ||
            !remoteState.hasAcceptedSample)
        {
            return;
        }

        // Zero or negative means no host tick has passed since the last accepted sample or
        // coasting step.
        int ticksSinceLastSample = simulationClock.CurrentTick - remoteState.lastHostTick;
        if (ticksSinceLastSample <= 0)
        {
            return;
        }

        // Worked: with a budget of 3, two ticks already coasted plus a gap of two more gives 4, so
        // the paddle stops. Stopping leaves continuationTicks and lastHostTick unchanged, so the
        // paddle stays stopped until a new sample is accepted.
        if (remoteState.continuationTicks + ticksSinceLastSample > MaximumContinuationTicks ||
            !CanContinueRemoteMotion(playerSlot, remoteState))
        {
            remoteState.acceptedVelocity = Vector2.zero;
            paddle.Body.linearVelocity = Vector2.zero;
            paddle.SyncFeedbackToHorizontalVelocity(0f);
            return;
        }

        float tickInterval = ResolveTickInterval();
        Vector2 extrapolatedPosition = remoteState.acceptedPosition + remoteState.acceptedVelocity * tickInterval;
        if (TryGetPaddleBounds(paddle, out float minX, out float maxX))
        {
            extrapolatedPosition.x = Mathf.Clamp(extrapolatedPosition.x, minX, maxX);
        }

        // Only x is carried forward; y is re-read from the transform.
        remoteState.acceptedPosition = new Vector2(extrapolatedPosition.x, paddle.transform.position.y);
        remoteState.continuationTicks += ticksSinceLastSample;
        remoteState.lastHostTick = simulationClock.CurrentTick;
        ApplyAuthoritativeRemotePaddleState(paddle, remoteState.acceptedPosition, remoteState.acceptedVelocity);
    }

    /// <summary>
    /// Coasting requires a serve coordinator, a non-zero last input and at least
    /// MinimumStableDirectionSamples same-sign inputs, and then defers to the coordinator's
    /// decision.
    /// </summary>
    private bool CanContinueRemoteMotion(NetworkPlayerSlot playerSlot, RemotePaddleAuthorityState remoteState)
    {
        if (serveCoordinator == null ||
            Mathf.Abs(remoteState.latestMoveInput) <= VelocityEpsilon ||
            remoteState.stableDirectionSamples < MinimumStableDirectionSamples)
        {
            return false;
        }

        return serveCoordinator.ShouldApplyInputContinuation(playerSlot, remoteState.latestMoveInput);
    }

    /// <summary>
    /// True for the Bottom or Top slot on a non-local authority, unless that slot is the host's
    /// own. When there is no local slot, both slots are validated.
    /// </summary>
    private bool ShouldValidateRemotePaddleProposal(NetworkPlayerSlot playerSlot)
    {
        bool isSharedAuthority = sessionController != null &&
                                 sessionController.IsAuthority &&
                                 sessionController.NetworkMode != NetworkMode.Local &&
                                 playerSlot is NetworkPlayerSlot.Bottom or NetworkPlayerSlot.Top;

        return isSharedAuthority &&
               (sessionController.LocalPlayerSlot == NetworkPlayerSlot.None ||
                playerSlot != sessionController.LocalPlayerSlot);
    }

    /// <summary>
    /// Any slot other than Top maps to the bottom state; the callers reach this only with Bottom or
    /// Top.
    /// </summary>
    private ref RemotePaddleAuthorityState ResolveRemoteState(NetworkPlayerSlot playerSlot)
    {
        switch (playerSlot)
        {
            case NetworkPlayerSlot.Top:
                return ref topRemoteState;
            default:
                return ref bottomRemoteState;
        }
    }

    /// <summary>
    /// Finds the innermost wall edge on each side of the paddle's current x and insets it by the
    /// collider half width, giving the legal range for the paddle centre. For example, walls ending
    /// at -5 and starting at 5 with half width 1 give -4 to 4. Returns false with infinite limits
    /// when a side has no wall, and false when the walls are closer together than the paddle.
    /// </summary>
    private bool TryGetPaddleBounds(Paddle paddle, out float minX, out float maxX)
    {
        minX = float.NegativeInfinity;
        maxX = float.PositiveInfinity;

        if (paddle == null || paddle.PaddleCollider == null)
        {
            return false;
        }

        ref PaddleBoundsCache cache = ref ResolveBoundsCache(paddle);
        float colliderHalfWidth = paddle.PaddleCollider.bounds.extents.x;
        // The cache is reused only for the same paddle and collider at the same half width, so a
        // resized paddle recomputes its limits.
        if (cache.isValid &&
            cache.paddle == paddle &&
            cache.paddleCollider == paddle.PaddleCollider &&
            Mathf.Approximately(cache.colliderHalfWidth, colliderHalfWidth))
        {
            minX = cache.minX;
            maxX = cache.maxX;
            return minX <= maxX;
        }

        if (wallColliders == null || wallColliders.Length == 0)
        {
            return false;
        }

        float leftWallMaxX = float.NegativeInfinity;
        float rightWallMinX = float.PositiveInfinity;
        foreach (Collider2D wallCollider in wallColliders)
        {
            if (wallCollider == null)
            {
                continue;
            }

            Bounds bounds = wallCollider.bounds;
            // A wall centred exactly at the paddle's x counts on both sides.
            if (bounds.center.x <= paddle.transform.position.x)
            {
                leftWallMaxX = Mathf.Max(leftWallMaxX, bounds.max.x);
            }

            if (bounds.center.x >= paddle.transform.position.x)
            {
                rightWallMinX = Mathf.Min(rightWallMinX, bounds.min.x);
            }
        }

        if (float.IsNegativeInfinity(leftWallMaxX) || float.IsPositiveInfinity(rightWallMinX))
        {
            return false;
        }

        minX = leftWallMaxX + colliderHalfWidth;
        maxX = rightWallMinX - colliderHalfWidth;

        cache.paddle = paddle;
        cache.paddleCollider = paddle.PaddleCollider;
        cache.colliderHalfWidth = colliderHalfWidth;
        cache.minX = minX;
        cache.maxX = maxX;
        cache.isValid = true;

        return minX <= maxX;
    }

    /// <summary>
    /// Any paddle other than the top one uses the bottom cache.
    /// </summary>
    private ref PaddleBoundsCache ResolveBoundsCache(Paddle paddle)
    {
        return ref paddle == topPaddle
            ? ref topBoundsCache
            : ref bottomBoundsCache;
    }

    private void InvalidateBoundsCaches()
    {
        bottomBoundsCache = default;
        topBoundsCache = default;
    }

    private Paddle ResolvePaddle(NetworkPlayerSlot playerSlot)
    {
        switch (playerSlot)
        {
            case NetworkPlayerSlot.Bottom:
                return bottomPaddle;
            case NetworkPlayerSlot.Top:
                return topPaddle;
            default:
                return null;
        }
    }

    /// <summary>
    /// Falls back to 60 ticks per second when no clock is assigned.
    /// </summary>
    private float ResolveTickInterval()
    {
        return simulationClock == null
            ? (1f / 60f)
            : simulationClock.TickInterval;
    }

    private struct PaddleBoundsCache
    {
        public Paddle paddle;
        public Collider2D paddleCollider;
        public float colliderHalfWidth;
        public float minX;
        public float maxX;
        public bool isValid;
    }

    /// <summary>
    /// lastHostTick and continuationTicks time the coasting; lastSourceTick and acceptedPosition
    /// bound the next proposal.
    /// </summary>
    private struct RemotePaddleAuthorityState
    {
        public bool hasAcceptedSample;
        public ushort lastHostTick;
        public int continuationTicks;
        public ushort lastSourceTick;
        public float latestMoveInput;
        public float stableDirectionSign;
        public byte stableDirectionSamples;
        public Vector2 acceptedPosition;
        public Vector2 acceptedVelocity;
    }
}
