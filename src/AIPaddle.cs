using UnityEngine;

/// <summary>
/// The computer's paddle in a local match. It follows one ball the way the server bot does: it
/// re-decides its target at an interval, chases a ball only once it comes into its half and after
/// a reaction delay, predicts where the ball will cross with an error, and drifts back toward the
/// centre otherwise. Serves are aimed at a hostile brick. Difficulty picks the tuning.
/// </summary>
[RequireComponent(typeof(Rigidbody2D))]
public class AIPaddle : Paddle
{
    private const float TargetReachedDistance = 0.01f;

    private Ball trackedBall;
    private IxleTorManager ixleTorManager;
    private ServerBotBehaviourSettings behaviour = ServerBotBehaviourSettings.CreateDefault();
    private float targetX;
    private float nextDecisionTime;
    private float inboundSinceTime = -1f;

    private bool hasServePlan;
    private float serveSetupX;
    private float serveSetupDeadline;
    private Vector2 serveDirection;

    private bool isAvoidingFallout;
    private float avoidLeftX;
    private float avoidRightX;
    private float leftWallX;
    private float rightWallX;

    public void SetDifficulty(AIDifficulty difficulty)
    {
        behaviour = ResolveBehaviour(difficulty);
    }

    public void Init(Ball ball, IxleTorManager manager)
    {
        trackedBall = ball;
        ixleTorManager = manager;
        targetX = transform.position.x;
        nextDecisionTime = 0f;
        inboundSinceTime = -1f;
        hasServePlan = false;
        Init();
    }

    public override void Deinit()
    {
        base.Deinit();
        trackedBall = null;
        ixleTorManager = null;
        hasServePlan = false;
        isAvoidingFallout = false;
    }

    /// <summary>
    /// Keeps the paddle out of the band between the two avoid x values (on the side it is already
    /// on, between that edge and the wall), so the tutorial ball falls out past it.
    /// </summary>
    public void BeginTutorialFalloutAvoidance(float avoidLeft, float avoidRight, float leftWall, float rightWall)
    {
        isAvoidingFallout = true;
        avoidLeftX = avoidLeft;
        avoidRightX = avoidRight;
        leftWallX = leftWall;
        rightWallX = rightWall;
        nextDecisionTime = 0f;
    }

    public void EndTutorialFalloutAvoidance()
    {
        isAvoidingFallout = false;
        nextDecisionTime = 0f;
    }

    /// <summary>
    /// Called each physics step while the serve waits: the first call picks a target brick and a
    /// setup x near it, and the paddle moves there. It returns true with the aimed direction once
    /// the paddle is within tolerance of the setup x or its patience has run out; false while it
    /// is still moving, or when there is no hostile brick to aim at.
    /// </summary>
    public bool TryResolveServeLaunchDirection(Ball ball, out Vector2 direction)
    {
        direction = Vector2.zero;
        if (!ball || !isInitialized)
        {
            return false;
        }

        if (!hasServePlan && !TryPlanServe(ball))
        {
            return false;
        }

        float tolerance = Mathf.Max(0.05f, behaviour.serveSetupToleranceWorldUnits);
        if (Mathf.Abs(transform.position.x - serveSetupX) > tolerance && Time.time < serveSetupDeadline)
        {
            return false;
        }

        hasServePlan = false;
        direction = serveDirection;
        return true;
    }

    private void FixedUpdate()
    {
        if (!isInitialized || !rb || IsFrozen)
        {
            return;
        }

        // A plan outlives its serve when the ball was launched some other way, e.g. the straight
        // fallback launch.
        if (hasServePlan && !IsHoldingServe())
        {
            hasServePlan = false;
        }

        if (Time.time >= nextDecisionTime)
        {
            targetX = ResolveTargetX();
            nextDecisionTime = Time.time + Mathf.Max(0f, behaviour.decisionIntervalSeconds);
        }

        // The speed multiplier is kept within 0.1 to 1, as for the server bot, so the computer
        // never outruns a human paddle. The last step is shortened so the paddle stops on the
        // target instead of overshooting it.
        float speed = moveSpeed * Mathf.Clamp(behaviour.moveSpeedMultiplier, 0.1f, 1f);
        float deltaX = targetX - rb.position.x;
        float velocityX = Mathf.Abs(deltaX) <= TargetReachedDistance
            ? 0f
            : Mathf.Sign(deltaX) * Mathf.Min(speed, Mathf.Abs(deltaX) / Mathf.Max(Time.fixedDeltaTime, 0.0001f));
        rb.linearVelocity = new Vector2(velocityX, 0f);
        UpdateFeedbackMovementAmount(velocityX);
    }

    private bool IsHoldingServe()
    {
        ServeCoordinator serveCoordinator = ixleTorManager ? ixleTorManager.ServeCoordinator : null;
        return serveCoordinator && serveCoordinator.TryGetHeldBallForPaddle(this, out _);
    }

    private float ResolveTargetX()
    {
        float currentX = transform.position.x;
        if (isAvoidingFallout)
        {
            return currentX < (avoidLeftX + avoidRightX) * 0.5f
                ? (leftWallX + avoidLeftX) * 0.5f
                : (avoidRightX + rightWallX) * 0.5f;
        }

        if (hasServePlan)
        {
            return serveSetupX;
        }

        if (TryPredictInterceptX(out float interceptX))
        {
            float error = Random.Range(-1f, 1f) * Mathf.Max(0f, behaviour.predictionErrorWorldUnits);
            return interceptX + error;
        }

        return Mathf.Lerp(currentX, 0f, Mathf.Clamp01(behaviour.recoveryBias));
    }

    /// <summary>
    /// The ball is chased only while it moves toward this paddle, once it has done so for the
    /// reaction delay, and once it is inside the reach band: a fraction of the paddle's distance
    /// from the centre line.
    /// </summary>
    private bool TryPredictInterceptX(out float interceptX)
    {
        interceptX = 0f;
        if (!trackedBall || !trackedBall.Body || !trackedBall.gameObject.activeInHierarchy)
        {
            inboundSinceTime = -1f;
            return false;
        }

        Vector2 ballPosition = trackedBall.transform.position;
        Vector2 ballVelocity = trackedBall.Body.linearVelocity;
        float paddleY = transform.position.y;
        float verticalGap = paddleY - ballPosition.y;
        bool isInbound = Mathf.Abs(ballVelocity.y) > Mathf.Epsilon
            && Mathf.Abs(verticalGap) > Mathf.Epsilon
            && Mathf.Sign(verticalGap) == Mathf.Sign(ballVelocity.y);
        if (!isInbound)
        {
            inboundSinceTime = -1f;
            return false;
        }

        if (inboundSinceTime < 0f)
        {
            inboundSinceTime = Time.time;
        }

        float reachBand = Mathf.Abs(paddleY) * Mathf.Clamp(behaviour.engageThresholdMultiplier, 0.25f, 2f);
        if (Time.time - inboundSinceTime < behaviour.reactionDelaySeconds || Mathf.Abs(verticalGap) > reachBand)
        {
            return false;
        }

        interceptX = ballPosition.x + ballVelocity.x * (verticalGap / ballVelocity.y);
        return true;
    }

    /// <summary>
    /// Picks the hostile brick the server bot would: deepest toward the opponent's back row, then
    /// nearest the centre column, a crown first; on a tie the one needing less movement. Lower
    /// targeting skill shifts the setup x by up to a brick's width, and the aim gets a random turn
    /// of up to the aim error.
    /// </summary>
    private bool TryPlanServe(Ball ball)
    {
        BrickGrid grid = ixleTorManager ? ixleTorManager.BrickGrid : null;
        if (!grid)
        {
            return false;
        }

        int aggressionRow = Faction == BrickFaction.Red ? 8 : 0;
        float currentX = transform.position.x;
        Brick bestBrick = null;
        int bestScore = int.MaxValue;
        float bestMoveDistance = float.MaxValue;
        foreach (Brick brick in grid.AuthoredBricks)
        {
            if (!brick || !brick.gameObject.activeInHierarchy || brick.Faction == Faction)
            {
                continue;
            }

            BrickLocation location = brick.Location;
            int score = Mathf.Abs((byte)location.Row - aggressionRow) * 10
                + Mathf.Abs((byte)location.Column - 2)
                - (brick.IsCrown ? 10 : 0);
            float moveDistance = Mathf.Abs(brick.transform.position.x - currentX);
            if (score > bestScore || (score == bestScore && moveDistance >= bestMoveDistance))
            {
                continue;
            }

            bestBrick = brick;
            bestScore = score;
            bestMoveDistance = moveDistance;
        }

        if (!bestBrick)
        {
            return false;
        }

        Vector2 target = bestBrick.transform.position;
        float brickWidth = bestBrick.BrickCollider ? bestBrick.BrickCollider.bounds.extents.x * 2f : 1f;
        float skill = Mathf.Clamp01(behaviour.serveTargetingSkill);
        float setupX = target.x + Random.Range(-1f, 1f) * (1f - skill) * brickWidth;

        // The ball rides on the paddle, so its offset from the paddle is kept at the setup x.
        Vector2 ballPosition = ball.transform.position;
        Vector2 servePosition = new Vector2(setupX + ballPosition.x - currentX, ballPosition.y);
        Vector2 toTarget = target - servePosition;
        float forwardSign = Faction == BrickFaction.Red ? -1f : 1f;
        if (toTarget.y * forwardSign <= 0f)
        {
            return false;
        }

        float aimError = Random.Range(-1f, 1f) * behaviour.serveAimErrorDegrees;
        Vector2 aimed = Quaternion.Euler(0f, 0f, aimError) * new Vector3(toTarget.x, toTarget.y, 0f);
        // A large error could turn the aim backward or flat, which the serve would refuse.
        serveDirection = aimed.y * forwardSign > 0f ? aimed.normalized : toTarget.normalized;
        serveSetupX = setupX;
        serveSetupDeadline = Time.time + Mathf.Max(0f, behaviour.serveSetupPatienceSeconds);
        hasServePlan = true;
        targetX = setupX;
        return true;
    }

    /// <summary>
    /// Normal is the server bot's default tuning; Easy reacts later, aims and predicts worse and
    /// moves slower; Hard the reverse.
    /// </summary>
    private static ServerBotBehaviourSettings ResolveBehaviour(AIDifficulty difficulty)
    {
        ServerBotBehaviourSettings settings = ServerBotBehaviourSettings.CreateDefault();
        switch (difficulty)
        {
            case AIDifficulty.Easy:
                settings.reactionDelaySeconds = 0.35f;
                settings.decisionIntervalSeconds = 0.24f;
                settings.predictionErrorWorldUnits = 0.6f;
                settings.moveSpeedMultiplier = 0.6f;
                settings.engageThresholdMultiplier = 0.7f;
                settings.serveAimErrorDegrees = 16f;
                settings.serveTargetingSkill = 0.35f;
                settings.recoveryBias = 0.35f;
                break;
            case AIDifficulty.Hard:
                settings.reactionDelaySeconds = 0.08f;
                settings.decisionIntervalSeconds = 0.07f;
                settings.predictionErrorWorldUnits = 0.08f;
                settings.moveSpeedMultiplier = 1f;
                settings.engageThresholdMultiplier = 1.4f;
                settings.serveAimErrorDegrees = 3f;
                settings.serveTargetingSkill = 0.9f;
                settings.recoveryBias = 0.75f;
                break;
        }

        return settings;
    }
}
