/*
 * A Unity 2D ball component that keeps a combo stack, damage value, faction and state, and sets
 * its rigidbody speed from the combo. Physical contacts go through OnCollisionEnter2D for walls,
 * paddles, other balls and other surfaces, and trigger contacts go through OnTriggerEnter2D for
 * bricks. Paddle and brick hits snapshot and then zero the velocity before raising their events,
 * so listeners can restore the motion later with ApplyLastValidSnapshot. In dual-ball mode, read
 * from the manager's GameType, damage follows the combo, clashing balls cancel their shared combo,
 * and hostile bricks reflect the ball with a per-brick cooldown. Outside that mode, damage is
 * spent and the ball turns neutral at zero. Visual and audio feedback go to optional controllers,
 * and travel effects are sent only when the moving state changes.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

[RequireComponent(typeof(CircleCollider2D))]
[RequireComponent(typeof(Rigidbody2D))]
public class Ball : MonoBehaviour
{
    /// <summary>
    /// With 10 per bounce, 30 bounces reach this cap, and GetCurrentSpeedMultiplier maps 0..300
    /// onto a 1x..2x speed multiplier.
    /// </summary>
    private const int MaxComboStack = 300;
    private const int ComboIncreasePerBounce = 10;
    private const float MaxSpeedMultiplier = 2f;
    /// <summary>
    /// A fourth wall hit in a row, with no other contact in between, hands the ball to the
    /// lifecycle coordinator as stalled.
    /// </summary>
    private const int ConsecutiveWallHitLimit = 4;
    /// <summary>
    /// Base sideways offset added to the unit velocity, scaled by the current speed multiplier in
    /// ApplyNonWallCollisionDrift.
    /// </summary>
    private const float NonWallCollisionBaseDriftX = 0.075f;
    public event HitEvent PaddleHit;
    public event HitEvent BrickHit;
    public event HitEvent FallOut;

    public delegate void HitEvent();

    [SerializeField]
    private UnityEngine.Collider2D ballCollider;
    [SerializeField]
    private SpriteRenderer spriteRenderer;
    [SerializeField]
    private Rigidbody2D rb;
    [SerializeField]
    private TMP_Text damageText;
    [SerializeField]
    private BallVisualController visualController;
    [SerializeField]
    private BallAudioController audioController;
    [SerializeField]
    private IxleTorManager ixleTorManager;
    [SerializeField]
    private MatchPresentationCoordinator presentationCoordinator;
    [SerializeField]
    private BallLifecycleCoordinator ballLifecycleCoordinator;
    [SerializeField]
    private ServeCoordinator serveCoordinator;

    [SerializeField]
    private float launchSpeed = 5f;
    [SerializeField]
    private float dualBallSpeedMultiplier = 0.8f;
    /// <summary>
    /// Seconds during which a brick that has just reflected this ball is ignored by
    /// ShouldResolveDualBallBrickReflection.
    /// </summary>
    [SerializeField]
    private float hostileBrickReflectCooldown = 0.05f;
    /// <summary>
    /// Extra gap left between the ball's and the brick's bounds after NudgeOutOfBrick repositions
    /// the ball.
    /// </summary>
    [SerializeField]
    private float hostileBrickReflectNudge = 0.02f;

    public BrickFaction faction;
    public BallState state;
    public int TotalDamage { get; private set; } = 100;

    private int comboStack;
    private int consecutiveWallHits;
    /// <summary>
    /// Last travel state sent to the controllers, so SyncTravelPresentation forwards only changes.
    /// </summary>
    private bool isTravelPresentationActive;
    /// <summary>
    /// A zero vector here means no snapshot, and ApplyLastValidSnapshot treats it as nothing to
    /// restore.
    /// </summary>
    private Vector2 lastLinearVelocitySnapshot;
    private float lastAngularVelocitySnapshot;
    /// <summary>
    /// Brick ids mapped to the Time.time before which they are ignored; this class overwrites
    /// entries and never removes them.
    /// </summary>
    private readonly Dictionary<EntityId, float> hostileBrickIgnoreUntil = new Dictionary<EntityId, float>();

    private void IncreaseComboStack()
    {
        // Example: a combo of 295 plus 10 clamps to 300. After the change, damage is resynced
        // (dual mode only) and the current velocity is rescaled to the new speed.
        comboStack = Mathf.Clamp(comboStack + ComboIncreasePerBounce, 0, MaxComboStack);
        SyncDamageFromComboIfNeeded();
        ApplyCurrentSpeed();
    }

    private void ResetComboStack()
    {
        comboStack = 0;
        SyncDamageFromComboIfNeeded();
        ApplyCurrentSpeed();
    }

    private void SyncDamageFromComboIfNeeded()
    {
        // Outside dual-ball mode, damage does not depend on the combo, so it is left alone.
        if (!IsDualBallMode()) return;

        state = BallState.Armed;
        TotalDamage = GetArmedDamage();
        RefreshDamageText();
        RefreshPresentationDamageState();
    }

    private void HandleWallCollision()
    {
        // Wall hits still raise the combo; only the streak count below distinguishes them from
        // other contacts.
        IncreaseComboStack();
        PlayWallCollisionPresentation();
        consecutiveWallHits++;
        if (consecutiveWallHits < ConsecutiveWallHitLimit) return;

        // The streak is cleared before the coordinator is called, so a further wall hit starts
        // counting from zero.
        ResetWallHitStreak();
        if (ballLifecycleCoordinator)
        {
            ballLifecycleCoordinator.HandleBallWallStall(this);
        }
    }

    private void ResetWallHitStreak()
    {
        consecutiveWallHits = 0;
    }

    private bool ShouldResolveDualBallClash(Collision2D collision, out Ball otherDuelBall)
    {
        otherDuelBall = null;
        if (!IsDualBallMode()) return false;

        if (!collision.gameObject.TryGetComponent(out otherDuelBall)) return false;
        // Both balls receive the collision, so only the one with the lower id resolves it. The out
        // value is still set for the other ball, which lets OnCollisionEnter2D skip its own drift
        // and combo gain.
        return GetEntityId() < otherDuelBall.GetEntityId();
    }

    private void ResolveDualBallClash(Ball otherDuelBall)
    {
        if (otherDuelBall == null) return;

        int currentComboOld = this.comboStack;
        int otherComboOld = otherDuelBall.comboStack;
        // Example: combos of 120 and 50 share 50, leaving 70 and 0. Both branches below amount to
        // subtracting the shared value, and nothing happens when either combo is zero.
        int sharedCombo = Mathf.Min(this.comboStack, otherDuelBall.comboStack);
        if (sharedCombo <= 0) return;

        if (currentComboOld == sharedCombo)
        {
            this.comboStack = 0;
        }
        else
        {
            this.comboStack = currentComboOld - sharedCombo;
        }

        if (otherComboOld == sharedCombo)
        {
            otherDuelBall.comboStack = 0;
        }
        else
        {
            otherDuelBall.comboStack = otherComboOld - sharedCombo;
        }
        this.SyncDamageFromComboIfNeeded();
        otherDuelBall.SyncDamageFromComboIfNeeded();
        // Speed is rescaled on both balls because each ball's speed comes from its own reduced
        // combo.
        ApplyCurrentSpeed();
        otherDuelBall.ApplyCurrentSpeed();
    }

    private bool ShouldResolveDualBallBrickReflection(Collider2D other, out Brick duelBrick)
    {
        duelBrick = null;
        if (!IsDualBallMode()) return false;
        if (!rb || !ballCollider) return false;
        if (!other.TryGetComponent(out duelBrick)) return false;
        // Bricks of the ball's own faction are never reflected here.
        if (duelBrick.Faction == faction) return false;

        EntityId hostileBrickId = other.GetEntityId();
        if (hostileBrickIgnoreUntil.TryGetValue(hostileBrickId, out float ignoreUntil) && Time.time < ignoreUntil)
        {
            return false;
        }

        return true;
    }

    private void TryReflectFromHostileBrick(Brick duelBrick)
    {
        Vector2 velocity = rb.linearVelocity;
        if (velocity.sqrMagnitude <= 0f) return;

        Vector2 normal = ResolveHostileBrickNormal(duelBrick, velocity);
        if (normal == Vector2.zero) return;
        // The ball reflects only while it moves into the brick along the chosen normal. When the
        // centres coincide, the normal points along the velocity and this check skips the
        // reflection.
        if (Vector2.Dot(velocity, normal) >= 0f) return;

        rb.linearVelocity = Vector2.Reflect(velocity, normal);
        NudgeOutOfBrick(duelBrick, normal);
        // The cooldown stops the same brick's trigger from reflecting the ball again on the next
        // frames while it is still overlapping.
        hostileBrickIgnoreUntil[duelBrick.BrickCollider.GetEntityId()] = Time.time + hostileBrickReflectCooldown;
    }

    private Vector2 ResolveHostileBrickNormal(Brick duelBrick, Vector2 velocity)
    {
        Bounds brickBounds = duelBrick.BrickCollider.bounds;
        Bounds ballBounds = ballCollider.bounds;

        Vector2 delta = ballBounds.center - brickBounds.center;
        // Each axis offset is divided by the brick's half-size on that axis. Example: extents (1,
        // 0.25) and delta (0.5, 0.2) give (0.5, 0.8), so the y face is chosen with normal (0, +1).
        Vector2 normalized = new Vector2(
            brickBounds.extents.x > 0f ? Mathf.Abs(delta.x) / brickBounds.extents.x : 0f,
            brickBounds.extents.y > 0f ? Mathf.Abs(delta.y) / brickBounds.extents.y : 0f);

        // On a corner tie, the axis the ball moves along most decides the face.
        if (Mathf.Approximately(normalized.x, normalized.y))
        {
            return Mathf.Abs(velocity.x) >= Mathf.Abs(velocity.y)
                ? new Vector2(Mathf.Sign(delta.x == 0f ? velocity.x : delta.x), 0f)
                : new Vector2(0f, Mathf.Sign(delta.y == 0f ? velocity.y : delta.y));
        }

        return normalized.x > normalized.y
            ? new Vector2(Mathf.Sign(delta.x == 0f ? velocity.x : delta.x), 0f)
            : new Vector2(0f, Mathf.Sign(delta.y == 0f ? velocity.y : delta.y));
    }

    private void NudgeOutOfBrick(Brick duelBrick, Vector2 normal)
    {
        Bounds brickBounds = duelBrick.BrickCollider.bounds;
        Bounds ballBounds = ballCollider.bounds;
        Vector3 worldPosition = transform.position;

        // Only the normal's axis is moved, to the brick edge plus the ball's half-size plus the
        // nudge. Example: brick centre x 2, extents 1, ball extents 0.25, nudge 0.02 and a -x
        // normal give x = 0.73.
        if (normal.x != 0f)
        {
            float requiredX = brickBounds.center.x + Mathf.Sign(normal.x) * (brickBounds.extents.x + ballBounds.extents.x + hostileBrickReflectNudge);
            worldPosition.x = requiredX;
        }
        else if (normal.y != 0f)
        {
            float requiredY = brickBounds.center.y + Mathf.Sign(normal.y) * (brickBounds.extents.y + ballBounds.extents.y + hostileBrickReflectNudge);
            worldPosition.y = requiredY;
        }

        transform.position = worldPosition;
    }

    public void SpendDamage(int amount)
    {
        // Zero or negative amounts change nothing and trigger no refresh.
        if (amount <= 0)
        {
            return;
        }

        TotalDamage = BallDamageUtility.Clamp(TotalDamage - amount);
        UpdateSingleBallPayloadState();
        RefreshDamageText();
        RefreshPresentationDamageState();
    }

    public void SetDamage(int amount)
    {
        TotalDamage = BallDamageUtility.Clamp(amount);
        UpdateSingleBallPayloadState();
        RefreshDamageText();
        RefreshPresentationDamageState();
    }

    public int GetArmedDamage()
    {
        return BallDamageUtility.ComboStackToDamage(comboStack);
    }

    /// <summary>
    /// Single-ball only: once damage reaches zero or below, the ball drops to neutral faction and
    /// state and is recoloured.
    /// </summary>
    private void UpdateSingleBallPayloadState()
    {
        if (IsDualBallMode()) return;
        if (TotalDamage > 0) return;
        faction = BrickFaction.Neutral;
        state = BallState.Neutral;
        RefreshFactionColor();
    }

    private void RefreshDamageText()
    {
        if (damageText)
        {
            damageText.text = TotalDamage.ToString();
        }
    }

    private void RefreshPresentationDamageState()
    {
        if (visualController)
        {
            visualController.SetDamage(TotalDamage);
        }

        if (audioController)
        {
            audioController.SetDamage(TotalDamage);
        }
    }

    public void NotifyFallOut()
    {
        PlayFalloutPresentation();
        FallOut?.Invoke();
    }

    private void RaisePaddleHit()
    {
        // The snapshot is taken before stopping, because StopMovement zeroes the velocity that the
        // snapshot needs.
        SnapshotVelocity();
        StopMovement();
        PaddleHit?.Invoke();
    }

    private void RaiseBrickHit()
    {
        SnapshotVelocity();
        StopMovement();
        BrickHit?.Invoke();
    }

    public void ResetBall(Vector3 position)
    {
        StopMovement();
        ClearVelocitySnapshot();
        // In dual mode this sets TotalDamage from a zero combo, which the branch below then
        // overwrites with 100.
        ResetComboStack();
        ResetWallHitStreak();
        if (visualController)
        {
            visualController.ResetTransientState();
        }

        transform.position = position;
        if (IsDualBallMode())
        {
            // Dual mode keeps the ball's faction and sets damage directly, without SetDamage's
            // neutral switch.
            state = BallState.Armed;
            TotalDamage = 100;
            RefreshDamageText();
        }
        else
        {
            faction = BrickFaction.Neutral;
            state = BallState.Neutral;
            SetDamage(100);
        }

        RefreshFactionColor();
        RefreshPresentationDamageState();
        SyncTravelPresentation();
    }

    public void StopMovement()
    {
        if (!rb)
        {
            return;
        }

        rb.linearVelocity = Vector2.zero;
        rb.angularVelocity = 0f;
        SyncTravelPresentation();
    }

    public void SnapshotVelocity()
    {
        // A stopped ball never overwrites a valid snapshot, so stopping twice still keeps the
        // motion from before the first stop.
        if (!rb || rb.linearVelocity == Vector2.zero)
        {
            return;
        }

        lastAngularVelocitySnapshot = rb.angularVelocity;
        lastLinearVelocitySnapshot = rb.linearVelocity;
    }

    public void ClearVelocitySnapshot()
    {
        lastAngularVelocitySnapshot = 0f;
        lastLinearVelocitySnapshot = Vector2.zero;
    }

    public void ApplyLastValidSnapshot()
    {
        // The snapshot is kept after restoring, so it can be applied again until
        // ClearVelocitySnapshot or a newer snapshot replaces it.
        if (!rb || lastLinearVelocitySnapshot == Vector2.zero)
        {
            return;
        }

        rb.angularVelocity = lastAngularVelocitySnapshot;
        rb.linearVelocity = lastLinearVelocitySnapshot;
        SyncTravelPresentation();
    }

    public void Launch()
    {
        if (!rb)
        {
            return;
        }

        ResetComboStack();
        ResetWallHitStreak();
        if (IsDualBallMode())
        {
            state = BallState.Armed;
        }
        // Random.Range(0, 2) with ints yields 0 or 1, so the direction is one of four diagonals.
        // After the combo reset the speed is launchSpeed, for example 5, or 4 in dual mode with
        // the 0.8 multiplier.
        Vector2 randomDirection = new Vector2(
            Random.Range(0, 2) == 0 ? -1f : 1f,
            Random.Range(0, 2) == 0 ? -1f : 1f)
            .normalized;
        rb.linearVelocity = randomDirection * GetCurrentSpeed();
        SyncTravelPresentation();
    }

    public void LaunchWithVerticalDirection(int yDirection)
    {
        // A zero direction is rejected because it gives no vertical sign to use.
        if (!rb || yDirection == 0)
        {
            return;
        }

        ResetComboStack();
        ResetWallHitStreak();
        if (IsDualBallMode())
        {
            state = BallState.Armed;
        }
        Vector2 randomDirection = new Vector2(
            Random.Range(0, 2) == 0 ? -1f : 1f,
            yDirection > 0 ? 1f : -1f)
            .normalized;
        rb.linearVelocity = randomDirection * GetCurrentSpeed();
        SyncTravelPresentation();
    }

    public void LaunchInDirection(Vector2 direction)
    {
        // A zero vector cannot be normalized into a direction, so the launch is skipped.
        if (!rb || direction.sqrMagnitude <= 0f)
        {
            return;
        }

        ResetComboStack();
        ResetWallHitStreak();
        if (IsDualBallMode())
        {
            state = BallState.Armed;
        }
        rb.linearVelocity = direction.normalized * GetCurrentSpeed();
        SyncTravelPresentation();
    }

    public static Vector2 ApplyNonWallCollisionDrift(Vector2 velocity, float worldPositionX, float speedMultiplier)
    {
        float speed = velocity.magnitude;
        if (speed <= 0f)
        {
            return velocity;
        }

        // The offset always pushes toward x = 0, and x = 0 itself drifts negative. Example:
        // velocity (0, 5) at x = -3 with multiplier 1 gives a unit (0.075, 1), which renormalizes
        // to about (0.075, 0.997) and scales to about (0.374, 4.986), so the speed stays 5.
        float xOffset = worldPositionX < 0f ? NonWallCollisionBaseDriftX : -NonWallCollisionBaseDriftX;
        xOffset *= speedMultiplier;

        Vector2 driftedVelocity = velocity / speed;
        driftedVelocity.x += xOffset;
        if (driftedVelocity.sqrMagnitude <= 0f)
        {
            return velocity;
        }

        return driftedVelocity.normalized * speed;
    }

    private void ApplyRuntimeNonWallCollisionDrift()
    {
        if (!rb)
        {
            return;
        }

        rb.linearVelocity = ApplyNonWallCollisionDrift(rb.linearVelocity, transform.position.x, GetCurrentSpeedMultiplier());
    }

    private void ApplyCurrentSpeed()
    {
        if (!rb)
        {
            return;
        }

        Vector2 currentVelocity = rb.linearVelocity;
        // A held or stopped ball stays stopped, so combo changes while it waits do not set it
        // moving.
        if (currentVelocity.sqrMagnitude <= 0f)
        {
            return;
        }

        rb.linearVelocity = currentVelocity.normalized * GetCurrentSpeed();
    }

    private float GetCurrentSpeed()
    {
        // Example: combo 300 in dual mode gives 5 * 2 * 0.8 = 8.
        float speed = launchSpeed * GetCurrentSpeedMultiplier();
        if (IsDualBallMode())
        {
            speed *= dualBallSpeedMultiplier;
        }

        return speed;
    }

    private float GetCurrentSpeedMultiplier()
    {
        float comboRatio = comboStack / (float)MaxComboStack;
        return Mathf.Lerp(1f, MaxSpeedMultiplier, comboRatio);
    }

    public void BeginMatchPresentation()
    {
        if (visualController)
        {
            visualController.BeginPresentation();
        }

        if (audioController)
        {
            audioController.BeginPresentation();
        }

        SyncTravelPresentation();
    }

    public void EndMatchPresentation()
    {
        // The flag is cleared without calling SetTravelActive, so the next SyncTravelPresentation
        // while moving sends travel-on again.
        isTravelPresentationActive = false;
        if (visualController)
        {
            visualController.EndPresentation();
        }

        if (audioController)
        {
            audioController.EndPresentation();
        }
    }

    public void RefreshFactionColor()
    {
        // When a visual controller exists, the sprite stays white and the controller handles the
        // faction look; otherwise the sprite is tinted with the coordinator's colour or the
        // default colour.
        if (visualController)
        {
            visualController.SetFaction(faction);
            if (spriteRenderer)
            {
                spriteRenderer.color = Color.white;
            }
            return;
        }

        if (!spriteRenderer) return;

        spriteRenderer.color = presentationCoordinator
            ? presentationCoordinator.GetFactionColor(faction)
            : MatchPresentationCoordinator.GetDefaultFactionColor(faction);
    }

    public void SetTextUpsideDown(bool upsideDown)
    {
        ApplyTextOrientation(upsideDown);
    }

    public void SetDamageTextVisible(bool visible)
    {
        if (!damageText)
        {
            return;
        }

        damageText.gameObject.SetActive(visible);
    }

    public void ApplyVisualMaps(BreakerVisualMap neutralMap, BreakerVisualMap blueMap, BreakerVisualMap redMap)
    {
        if (visualController)
        {
            visualController.ApplyVisualMaps(neutralMap, blueMap, redMap);
        }
    }

    public void ClearVisualMaps()
    {
        if (visualController)
        {
            visualController.ClearVisualMaps();
        }
    }

    private void ApplyTextOrientation(bool upsideDown)
    {
        if (!damageText)
        {
            return;
        }

        Canvas canvas = damageText.canvas;
        // The canvas, or the text's parent, is rotated rather than the text itself, and the text's
        // own local rotation is then reset so the two do not add up.
        Transform orientationRoot = canvas ? canvas.transform : damageText.rectTransform.parent;
        if (!orientationRoot)
        {
            return;
        }

        float zRotation = upsideDown ? 180f : 0f;
        orientationRoot.rotation = Quaternion.Euler(0f, 0f, zRotation);
        damageText.rectTransform.localRotation = Quaternion.identity;
    }

    private void SyncTravelPresentation()
    {
        // A squared speed threshold of 0.0001 means anything below 0.01 units per second counts as
        // stopped.
        bool shouldPresentTravel = rb && rb.linearVelocity.sqrMagnitude > 0.0001f;
        if (shouldPresentTravel == isTravelPresentationActive)
        {
            return;
        }

        isTravelPresentationActive = shouldPresentTravel;
        if (visualController)
        {
            visualController.SetTravelActive(shouldPresentTravel);
        }

        if (audioController)
        {
            audioController.SetTravelActive(shouldPresentTravel);
        }
    }

    private void PlayBouncePresentation()
    {
        if (visualController)
        {
            visualController.PlayDamagePulse();
        }

        if (audioController)
        {
            audioController.PlayTravelPulse();
        }
    }

    private void PlayWallCollisionPresentation()
    {
        if (visualController)
        {
            visualController.PlayDamagePulse();
        }

        if (audioController)
        {
            audioController.PlayWallCollision();
        }
    }

    private void PlayFalloutPresentation()
    {
        if (audioController)
        {
            audioController.PlayFallout();
        }
    }

    /// <summary>
    /// Replaces the serialized references at runtime; IsDualBallMode and the stall and serve calls
    /// read these fields.
    /// </summary>
    public void SetRuntimeServices(IxleTorManager manager, MatchPresentationCoordinator updatedPresentationCoordinator, BallLifecycleCoordinator updatedBallLifecycleCoordinator, ServeCoordinator updatedServeCoordinator)
    {
        ixleTorManager = manager;
        presentationCoordinator = updatedPresentationCoordinator;
        ballLifecycleCoordinator = updatedBallLifecycleCoordinator;
        serveCoordinator = updatedServeCoordinator;
    }

    public void ApplyNetworkServeHoldState(bool isHeldForServe, NetworkPlayerSlot servingPlayerSlot)
    {
        if (serveCoordinator)
        {
            serveCoordinator.ApplyNetworkServeHoldState(this, isHeldForServe, servingPlayerSlot);
        }
    }

    private bool IsDualBallMode()
    {
        return ixleTorManager && ixleTorManager.GameType == GameType.DualBall;
    }

    private void Awake()
    {
        RefreshFactionColor();
        RefreshDamageText();
        SetDamageTextVisible(PlayerSettingsPrefs.GetDamageUiEnabled());
        RefreshPresentationDamageState();
        // The ball starts with presentation ended until BeginMatchPresentation is called.
        EndMatchPresentation();
        SyncTravelPresentation();
    }

    private void OnValidate()
    {
        RefreshFactionColor();
        RefreshDamageText();
        RefreshPresentationDamageState();
    }

    private void Update()
    {
        SyncTravelPresentation();
    }

    private void OnCollisionEnter2D(Collision2D collision)
    {
        // Wall hits return before the streak reset below, which keeps consecutive wall hits
        // counting.
        if (collision.collider.TryGetComponent(out Wall _))
        {
            HandleWallCollision();
            return;
        }

        ResetWallHitStreak();
        PlayBouncePresentation();
        // A paddle is handled only when someone listens for PaddleHit; with no listener it falls
        // through and is treated as another surface.
        if (PaddleHit != null && collision.collider.TryGetComponent(out Paddle _))
        {
            RaisePaddleHit();
            return;
        }
        if (ShouldResolveDualBallClash(collision, out Ball otherDuelBall))
        {
            ResolveDualBallClash(otherDuelBall);
            return;
        }
        // This is the higher-id ball in a clash, which leaves the combo change to the other ball.
        // Outside dual mode, another ball is treated as an ordinary surface.
        if (otherDuelBall) return;

        // The drift is applied before the combo rises, and the combo rise then rescales the
        // drifted direction to the new speed.
        ApplyRuntimeNonWallCollisionDrift();
        IncreaseComboStack();
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        ResetWallHitStreak();
        // With a BrickHit listener, hostile bricks raise the event and never reach the reflection
        // path below.
        if (BrickHit != null && other.TryGetComponent(out Brick brick) && brick.Faction != faction)
        {
            RaiseBrickHit();
            return;
        }

        // Same-faction bricks, cooled-down bricks and non-brick triggers stop here.
        if (!ShouldResolveDualBallBrickReflection(other, out Brick duelBrick)) return;

        PlayBouncePresentation();
        TryReflectFromHostileBrick(duelBrick);
    }

    public Collider2D BallCollider => ballCollider;
    public Rigidbody2D Body => rb;
}
