/*
 * Applies received snapshots to balls, paddles and bricks. On a non-local client-only session it
 * reconciles instead of overwriting: the local player's paddle keeps its own motion and takes only
 * its faction, and free balls keep their local position while they move along the host path at a
 * matching velocity. Bricks that differ locally are kept as predictions for a grace period before
 * the host state is forced. Otherwise the snapshot goes to the snapshot service, or to the static
 * builder when no service is set.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class NetworkSnapshotApplyDriver : MonoBehaviour
{
    /// <summary>
    /// At or below this speed a ball counts as stopped, and direction checks are skipped.
    /// </summary>
    private const float MinBallSpeedForPathCheck = 0.05f;

    [SerializeField] private NetworkSnapshotService snapshotService;
    [SerializeField] private NetworkSessionController sessionController;
    [SerializeField] private NetworkSimulationClock simulationClock;
    [SerializeField] private ServeCoordinator serveCoordinator;
    [Header("Ball Prediction")]
    [SerializeField] private float ballPathTolerance = 0.35f;
    [SerializeField] private float ballBehindTolerance = 0.25f;
    /// <summary>
    /// A cosine between the local and host velocity directions; 0.96 allows about 16 degrees.
    /// </summary>
    [SerializeField] private float ballVelocityDirectionDotThreshold = 0.96f;
    [SerializeField] private float ballSpeedTolerance = 0.75f;
    [SerializeField] private float ballNearHostPositionTolerance = 0.4f;
    [Header("Brick Prediction")]
    [SerializeField] private ushort brickPredictionGraceTicks = 4;
    [Header("Runtime Objects")]
    [SerializeField] private Ball[] balls;
    [SerializeField] private Paddle[] paddles;
    [SerializeField] private Brick[] bricks;

    /// <summary>
    /// At most one pending prediction per brick id. An entry is removed when host and prediction
    /// agree, when it expires, or when the brick already matches the host.
    /// </summary>
    private readonly Dictionary<byte, PredictedBrickState> pendingBrickPredictions = new();
    /// <summary>
    /// Passed to the snapshot service so both resolve the same object arrays.
    /// </summary>
    private NetworkSnapshotObjectBindings objectBindings = new();

    private void Awake()
    {
        ConfigureSnapshotService();
    }

    public void SetSnapshotService(NetworkSnapshotService updatedSnapshotService)
    {
        snapshotService = updatedSnapshotService;
        ConfigureSnapshotService();
    }

    /// <summary>
    /// Stores the arrays both in the serialized fields and in the current bindings, then
    /// re-attaches the bindings to the service.
    /// </summary>
    public void SetRuntimeObjects(Ball[] updatedBalls, Paddle[] updatedPaddles, Brick[] updatedBricks)
    {
        balls = updatedBalls;
        paddles = updatedPaddles;
        bricks = updatedBricks;
        objectBindings.balls = updatedBalls;
        objectBindings.paddles = updatedPaddles;
        objectBindings.bricks = updatedBricks;

        ConfigureSnapshotService();
    }

    public void AttachObjectBindings(NetworkSnapshotObjectBindings updatedObjectBindings)
    {
        objectBindings = updatedObjectBindings ?? new NetworkSnapshotObjectBindings();
        ConfigureSnapshotService();
    }

    private void ConfigureSnapshotService()
    {
        if (snapshotService == null)
        {
            return;
        }

        snapshotService.AttachObjectBindings(objectBindings);
    }

    /// <summary>
    /// The prediction path takes precedence, and it still publishes the snapshot through the
    /// service after applying it locally.
    /// </summary>
    public void ApplySnapshot(NetworkSnapshot snapshot)
    {
        if (ShouldUseLocalPaddlePrediction())
        {
            ApplySnapshotWithLocalPrediction(snapshot);
            return;
        }

        if (snapshotService != null)
        {
            snapshotService.ApplySnapshot(snapshot);
            return;
        }

        // Each binding array falls back to its serialized counterpart when null.
        NetworkSnapshotBuilder.ApplySnapshot(
            snapshot,
            objectBindings.balls ?? balls,
            objectBindings.paddles ?? paddles,
            objectBindings.bricks ?? bricks);
    }

    private bool ShouldUseLocalPaddlePrediction()
    {
        return sessionController != null &&
               sessionController.IsClientOnly &&
               sessionController.NetworkMode != NetworkMode.Local;
    }

    private void ApplySnapshotWithLocalPrediction(NetworkSnapshot snapshot)
    {
        ApplyBallStates(snapshot.balls);
        ApplyPaddleStatesWithReconciliation(snapshot.paddles);
        ApplyBrickStatesWithPrediction(snapshot.bricks, snapshot.tick);

        if (snapshotService != null)
        {
            snapshotService.PublishAppliedSnapshot(snapshot);
        }
    }

    private void ApplyBallStates(NetworkBallState[] states)
    {
        Ball[] activeBalls = objectBindings.balls ?? balls;
        if (states == null || activeBalls == null)
        {
            return;
        }

        foreach (NetworkBallState state in states)
        {
            // Ball ids index the ball array directly; ids past its end are skipped.
            if (state.ballId >= activeBalls.Length)
            {
                continue;
            }

            Ball ball = activeBalls[state.ballId];
            if (!ShouldUseLocalBallPrediction(ball, state))
            {
                NetworkBallSnapshotBuilder.ApplyState(ball, state);
                continue;
            }

            ApplyBallStateWithPrediction(ball, state);
        }
    }

    private void ApplyPaddleStatesWithReconciliation(NetworkPaddleState[] states)
    {
        Paddle[] activePaddles = objectBindings.paddles ?? paddles;
        if (states == null || activePaddles == null)
        {
            return;
        }

        // Paddles are matched to states by index, up to the shorter of the two arrays.
        int stateCount = states.Length < activePaddles.Length ? states.Length : activePaddles.Length;
        for (int i = 0; i < stateCount; i++)
        {
            Paddle paddle = activePaddles[i];
            NetworkPaddleState state = states[i];

            if (!IsLocallyPredictedPaddle(state, paddle))
            {
                NetworkPaddleSnapshotBuilder.ApplyState(paddle, state);
                continue;
            }

            // The local paddle keeps its own position and velocity; only its faction follows the
            // host.
            paddle.SetFaction(NetworkPacker.UnpackPaddleFaction(state.flags));
        }
    }

    private void ApplyBrickStatesWithPrediction(NetworkBrickState[] states, ushort snapshotTick)
    {
        Brick[] activeBricks = objectBindings.bricks ?? bricks;
        if (states == null || activeBricks == null)
        {
            return;
        }

        // Bricks are matched by grid location, not by array order, using a linear scan for each
        // state.
        foreach (NetworkBrickState state in states)
        {
            BrickLocation location = NetworkBrickSnapshotBuilder.GetLocation(state);
            Brick brick = FindBrickByLocation(location, activeBricks);
            if (brick == null)
            {
                continue;
            }

            if (!ShouldUseLocalBrickPrediction())
            {
                NetworkBrickSnapshotBuilder.ApplyState(brick, state);
                continue;
            }

            ApplyBrickStateWithPrediction(brick, state, snapshotTick);
        }
    }

    private bool IsLocallyPredictedPaddle(NetworkPaddleState state, Paddle paddle)
    {
        return paddle != null &&
               NetworkPaddleSnapshotBuilder.GetPlayerSlot(state) == sessionController.LocalPlayerSlot;
    }

    private bool ShouldUseLocalBrickPrediction()
    {
        return sessionController != null &&
               sessionController.IsClientOnly &&
               sessionController.NetworkMode != NetworkMode.Local;
    }

    private bool ShouldUseLocalBallPrediction(Ball ball, NetworkBallState state)
    {
        if (sessionController == null ||
            !sessionController.IsClientOnly ||
            sessionController.NetworkMode == NetworkMode.Local)
        {
            return false;
        }

        if (ball == null)
        {
            return false;
        }

        // A ball held for serve always takes the host state; only free balls are predicted.
        return !NetworkBallSnapshotBuilder.IsHeldForServe(state);
    }

    /// <summary>
    /// Keeps the local position when both the velocity and the position agree with the host, and
    /// adopts only the host velocity. Otherwise it snaps both position and velocity. Presentation
    /// fields are applied in either case, and a ball without a body just has its transform moved.
    /// </summary>
    private void ApplyBallStateWithPrediction(Ball ball, NetworkBallState state)
    {
        Vector3 authoritativePosition = NetworkBallSnapshotBuilder.GetPosition(ball, state);
        Vector2 authoritativeVelocity = NetworkBallSnapshotBuilder.GetVelocity(state);

        ApplyBallPresentationState(ball, state);

        if (ball.Body == null)
        {
            ball.transform.position = authoritativePosition;
            return;
        }

        Vector3 currentPosition = ball.transform.position;
        Vector2 currentVelocity = ball.Body.linearVelocity;
        bool matchesAuthoritativeVelocity = DoesBallVelocityMatch(currentVelocity, authoritativeVelocity);
        bool matchesAuthoritativePath = IsBallAlongAuthoritativeFuturePath(currentPosition, authoritativePosition, authoritativeVelocity);

        if (matchesAuthoritativeVelocity && matchesAuthoritativePath)
        {
            ball.Body.linearVelocity = authoritativeVelocity;
            return;
        }

        ball.transform.position = authoritativePosition;
        ball.Body.linearVelocity = authoritativeVelocity;
    }

    private void ApplyBallPresentationState(Ball ball, NetworkBallState state)
    {
        ball.faction = NetworkPacker.UnpackBallFaction(state.flags);
        ball.state = NetworkPacker.UnpackBallState(state.flags);
        ball.SetDamage(NetworkPacker.UnpackDamage(state.damage));
        ball.RefreshFactionColor();

        if (serveCoordinator == null)
        {
            return;
        }

        serveCoordinator.ApplyNetworkServeHoldState(
            ball,
            NetworkBallSnapshotBuilder.IsHeldForServe(state),
            NetworkBallSnapshotBuilder.GetServingPlayerSlot(state));
    }

    /// <summary>
    /// Both speeds at or below the threshold count as a match, while one stopped and one moving
    /// never does. Otherwise the directions must pass the dot threshold and the speeds must differ
    /// by at most ballSpeedTolerance: 10 and 10.5 match, 10 and 11 do not.
    /// </summary>
    private bool DoesBallVelocityMatch(Vector2 currentVelocity, Vector2 authoritativeVelocity)
    {
        float authoritativeSpeed = authoritativeVelocity.magnitude;
        float currentSpeed = currentVelocity.magnitude;
        if (authoritativeSpeed <= MinBallSpeedForPathCheck || currentSpeed <= MinBallSpeedForPathCheck)
        {
            return authoritativeSpeed <= MinBallSpeedForPathCheck && currentSpeed <= MinBallSpeedForPathCheck;
        }

        float directionDot = Vector2.Dot(currentVelocity / currentSpeed, authoritativeVelocity / authoritativeSpeed);
        if (directionDot < ballVelocityDirectionDotThreshold)
        {
            return false;
        }

        return Mathf.Abs(currentSpeed - authoritativeSpeed) <= ballSpeedTolerance;
    }

    /// <summary>
    /// Accepts a local position near the host's, or one lying ahead along the host velocity within
    /// the sideways tolerance and no more than ballBehindTolerance behind. Worked: host at the
    /// origin moving along +x, local at (1.0, 0.2) is 1.0 ahead and 0.2 aside, inside 0.35, so it
    /// passes. Local at (-0.5, 0) is 0.5 behind and fails.
    /// </summary>
    private bool IsBallAlongAuthoritativeFuturePath(Vector3 currentPosition, Vector3 authoritativePosition, Vector2 authoritativeVelocity)
    {
        Vector2 offset = currentPosition - authoritativePosition;
        if (offset.sqrMagnitude <= ballNearHostPositionTolerance * ballNearHostPositionTolerance)
        {
            return true;
        }

        float authoritativeSpeed = authoritativeVelocity.magnitude;
        if (authoritativeSpeed <= MinBallSpeedForPathCheck)
        {
            return false;
        }

        Vector2 direction = authoritativeVelocity / authoritativeSpeed;
        float alongVelocityDistance = Vector2.Dot(offset, direction);
        if (alongVelocityDistance < -ballBehindTolerance)
        {
            return false;
        }

        Vector2 distanceFromPath = offset - direction * alongVelocityDistance;
        return distanceFromPath.sqrMagnitude <= ballPathTolerance * ballPathTolerance;
    }

    /// <summary>
    /// Reconciles one brick. If the brick already matches the host, any prediction is cleared. A
    /// later snapshot that reaches the recorded prediction clears it without touching the brick.
    /// The local state is kept while it still equals the prediction and the grace period has not
    /// run out; otherwise the host state is applied and the prediction is dropped.
    /// </summary>
    private void ApplyBrickStateWithPrediction(Brick brick, NetworkBrickState authoritativeState, ushort snapshotTick)
    {
        byte brickId = authoritativeState.brickId;
        PredictedBrickState currentState = GetBrickRuntimeState(brick);
        PredictedBrickState authoritativeBrickState = GetBrickState(authoritativeState);

        if (StatesMatch(currentState, authoritativeBrickState))
        {
            pendingBrickPredictions.Remove(brickId);
            return;
        }

        if (pendingBrickPredictions.TryGetValue(brickId, out PredictedBrickState predictedState))
        {
            bool matchesPrediction = StatesMatch(currentState, predictedState);
            if (StatesMatch(authoritativeBrickState, predictedState))
            {
                pendingBrickPredictions.Remove(brickId);
                return;
            }

            // Worked: with a grace of 4, a prediction stamped at tick 100 holds through snapshot
            // 103 and is overwritten at 104, or sooner if the brick has changed locally since.
            if (matchesPrediction && !HasBrickPredictionExpired(snapshotTick, predictedState.PredictedTick))
            {
                return;
            }

            pendingBrickPredictions.Remove(brickId);
            NetworkBrickSnapshotBuilder.ApplyState(brick, authoritativeState);
            return;
        }

        // The first time a difference is seen, it is recorded as a local prediction, stamped with
        // the snapshot tick so that expiry is measured against the same host tick counter.
        pendingBrickPredictions[brickId] = new PredictedBrickState(
            snapshotTick,
            currentState.Faction,
            currentState.Tier,
            currentState.IsCrown,
            currentState.Health);
    }

    /// <summary>
    /// Unsigned subtraction keeps the age correct across rollover: 2 minus 65534 gives 4.
    /// </summary>
    private bool HasBrickPredictionExpired(ushort snapshotTick, ushort predictedTick)
    {
        ushort tickDelta = unchecked((ushort)(snapshotTick - predictedTick));
        return tickDelta >= brickPredictionGraceTicks;
    }

    /// <summary>
    /// The tick is zero because StatesMatch compares only faction, tier, crown and health.
    /// </summary>
    private static PredictedBrickState GetBrickRuntimeState(Brick brick)
    {
        return new PredictedBrickState(
            0,
            brick.Faction,
            brick.Tier,
            brick.IsCrown,
            brick.CurrentHealth);
    }

    private static PredictedBrickState GetBrickState(NetworkBrickState state)
    {
        return new PredictedBrickState(
            0,
            NetworkBrickSnapshotBuilder.GetFaction(state),
            NetworkBrickSnapshotBuilder.GetTier(state),
            NetworkBrickSnapshotBuilder.IsCrown(state),
            NetworkBrickSnapshotBuilder.GetHealth(state));
    }

    private static bool StatesMatch(PredictedBrickState a, PredictedBrickState b)
    {
        return a.Faction == b.Faction &&
               a.Tier == b.Tier &&
               a.IsCrown == b.IsCrown &&
               a.Health == b.Health;
    }

    /// <summary>
    /// Returns the first non-null brick at the location, or null.
    /// </summary>
    private Brick FindBrickByLocation(BrickLocation location, Brick[] activeBricks)
    {
        if (activeBricks == null)
        {
            return null;
        }

        foreach (Brick brick in activeBricks)
        {
            if (brick != null && brick.Location == location)
            {
                return brick;
            }
        }

        return null;
    }

    private readonly struct PredictedBrickState
    {
        public PredictedBrickState(
            ushort predictedTick,
            BrickFaction faction,
            BrickTier tier,
            bool isCrown,
            int health)
        {
            PredictedTick = predictedTick;
            Faction = faction;
            Tier = tier;
            IsCrown = isCrown;
            Health = health;
        }

        public ushort PredictedTick { get; }
        public BrickFaction Faction { get; }
        public BrickTier Tier { get; }
        public bool IsCrown { get; }
        public int Health { get; }
    }
}
