/*
 * Moves the player's paddle horizontally from axis or pointer input each physics step and reports
 * the speed to the feedback system. When client prediction is on and a pending authoritative state
 * exists, it also eases the body toward the server's position. The eased correction may leave the
 * paddle a bounded distance ahead while it moves in the same direction as the server. Vertical
 * position and vertical velocity are taken from the authoritative state during reconciliation, and
 * in all other frames the vertical velocity is forced to zero.
 */
using UnityEngine;

[RequireComponent(typeof(Rigidbody2D))]
public class PlayerPaddle : Paddle
{
    private const float VelocityEpsilon = 0.01f;

    [SerializeField] private float pointerMoveThresholdPixels = 8f;
    [SerializeField] private float moveInputDeadZone = 0.05f;
    /// <summary>
    /// Fraction of the remaining X gap that is closed per fixed step during reconciliation.
    /// </summary>
    [SerializeField] private float reconciliationBlendFactor = 0.1f;
    [SerializeField] private float reconciliationSettleDistance = 0.01f;
    /// <summary>
    /// Base distance the local paddle may lead the server in its direction of motion, before the
    /// velocity-based extra lead is added.
    /// </summary>
    [SerializeField] private float reconciliationForwardSlack = 1.1f;
    [SerializeField] private float reconciliationVelocityLeadSeconds = 0.3f;

    private PlayerInputContext inputContext;
    private Camera mainCamera;
    private Transform cachedTransform;
    private bool isClientPredictionEnabled;
    private bool hasPendingAuthoritativeState;
    private Vector2 authoritativePosition;
    private Vector2 authoritativeVelocity;

    protected void Awake()
    {
        cachedTransform = transform;
        mainCamera = Camera.main;
    }

    public void Init(PlayerInputContext playerInputContext)
    {
        inputContext = playerInputContext;
        Init();
    }

    public override void Deinit()
    {
        base.Deinit();
        inputContext = null;
        isClientPredictionEnabled = false;
        hasPendingAuthoritativeState = false;
    }

    public void SetClientPredictionEnabled(bool isEnabled)
    {
        isClientPredictionEnabled = isEnabled;
        if (!isEnabled)
            hasPendingAuthoritativeState = false;
    }

    /// <summary>
    /// The local velocity is set first and reconciliation runs after it, so the correction adjusts
    /// position and vertical velocity without replacing the input-driven X velocity.
    /// </summary>
    private void FixedUpdate()
    {
        if (!isInitialized || !rb || inputContext == null || IsFrozen)
            return;

        var velocity = rb.linearVelocity;
        velocity.x = ResolveDesiredHorizontalVelocity();
        velocity.y = 0f;
        rb.linearVelocity = velocity;
        UpdateFeedbackMovementAmount(velocity.x);

        if (isClientPredictionEnabled)
            ReconcileTowardsAuthoritativeState(velocity.x);
    }

    /// <summary>
    /// Axis input beyond the dead zone takes priority. Pointer steering applies only while the
    /// pointer is pressed.
    /// </summary>
    private float ResolveDesiredHorizontalVelocity()
    {
        var moveInput = inputContext.MoveInput;
        if (Mathf.Abs(moveInput) > moveInputDeadZone)
            return moveInput * moveSpeed;

        if (!inputContext.PointerPressed)
            return 0f;

        return ResolvePointerVelocity();
    }

    /// <summary>
    /// Moves at full speed toward the pointer once it is more than the threshold in pixels away. A
    /// probe one world unit to the right reveals whether the camera flips screen X, which keeps the
    /// direction correct under a mirrored camera.
    /// </summary>
    private float ResolvePointerVelocity()
    {
        if (!mainCamera)
            return 0f;

        var paddleScreenPosition = mainCamera.WorldToScreenPoint(cachedTransform.position);
        var deltaScreenX = inputContext.PointerPosition.x - paddleScreenPosition.x;

        if (Mathf.Abs(deltaScreenX) <= pointerMoveThresholdPixels)
            return 0f;

        var rightProbeX = mainCamera.WorldToScreenPoint(cachedTransform.position + Vector3.right).x;
        var screenSpaceDirection = rightProbeX - paddleScreenPosition.x >= 0f ? 1f : -1f;
        return Mathf.Sign(deltaScreenX) * screenSpaceDirection * moveSpeed;
    }

    /// <summary>
    /// The pending state is cleared only once the remaining gap is within
    /// reconciliationSettleDistance. Until then, each step moves a further 10% of the way, with the
    /// default factor.
    /// </summary>
    private void ReconcileTowardsAuthoritativeState(float desiredXVelocity)
    {
        if (!hasPendingAuthoritativeState)
            return;

        var currentPosition = rb.position;
        var blendTargetX = ResolveReconciliationTargetX(desiredXVelocity);
        var correctedX = Mathf.Lerp(currentPosition.x, blendTargetX, reconciliationBlendFactor);
        rb.position = new Vector2(correctedX, authoritativePosition.y);

        if (Mathf.Abs(blendTargetX - correctedX) > reconciliationSettleDistance)
        {
            rb.linearVelocity = new Vector2(rb.linearVelocity.x, authoritativeVelocity.y);
            return;
        }

        hasPendingAuthoritativeState = false;
        rb.linearVelocity = new Vector2(rb.linearVelocity.x, authoritativeVelocity.y);
    }

    /// <summary>
    /// The target never lies ahead of the current X, so this path can only pull back. For example,
    /// with authoritative X 0, authoritative velocity 5, moving right and slack 1.1, the allowed
    /// lead is 1.1 + 1.5 = 2.6. At X 3 the target is 2.6; at X 2 the target is 2, so no correction
    /// is made and the state settles.
    /// </summary>
    private float ResolveReconciliationTargetX(float desiredXVelocity)
    {
        if (!ShouldPreserveForwardLead(desiredXVelocity))
            return authoritativePosition.x;

        var motionDirection = ResolveMotionDirectionSign(desiredXVelocity);
        var allowedLead = reconciliationForwardSlack
            + Mathf.Abs(authoritativeVelocity.x) * reconciliationVelocityLeadSeconds;
        var allowedTargetX = authoritativePosition.x + motionDirection * allowedLead;
        var currentX = rb.position.x;

        return motionDirection > 0f
            ? Mathf.Min(currentX, allowedTargetX)
            : Mathf.Max(currentX, allowedTargetX);
    }

    /// <summary>
    /// True only when the paddle is moving, the server is moving the same way or is idle, and the
    /// local paddle is already ahead of the authoritative X in that direction.
    /// </summary>
    private bool ShouldPreserveForwardLead(float desiredXVelocity)
    {
        var motionDirection = ResolveMotionDirectionSign(desiredXVelocity);
        if (Mathf.Approximately(motionDirection, 0f))
            return false;

        var authoritativeDirection = ResolveMotionDirectionSign(authoritativeVelocity.x);
        if (Mathf.Approximately(authoritativeDirection, 0f))
            authoritativeDirection = motionDirection;

        if (!Mathf.Approximately(authoritativeDirection, motionDirection))
            return false;

        var localDeltaX = authoritativePosition.x - rb.position.x;
        return localDeltaX * motionDirection < 0f;
    }

    /// <summary>
    /// Speeds within VelocityEpsilon count as stationary and return 0.
    /// </summary>
    private static float ResolveMotionDirectionSign(float horizontalVelocity)
    {
        return Mathf.Abs(horizontalVelocity) > VelocityEpsilon
            ? Mathf.Sign(horizontalVelocity)
            : 0f;
    }
}
