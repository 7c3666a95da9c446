using System;
using UnityEngine;

/// <summary>
/// Base of the player and computer paddles: a horizontally moving body that serves, returns
/// balls for its faction and drives its beam, cap, arc and audio feedback through
/// PaddleFeedbackIntegrator. Subclasses decide how it moves.
/// </summary>
[RequireComponent(typeof(Rigidbody2D))]
public abstract class Paddle : MonoBehaviour
{
    [SerializeField] protected float moveSpeed = 5f;
    [SerializeField] protected Rigidbody2D rb;
    [SerializeField] private Collider2D paddleCollider;
    [SerializeField] private Transform ballResetTransform;
    [SerializeField] private PaddleFeedbackIntegrator feedback;
    [SerializeField] private BrickFaction faction = BrickFaction.Neutral;

    protected bool isInitialized;
    private bool isFrozen;

    /// <summary>
    /// Raised for every ball a paddle sends back, with the hit point across the paddle from 0
    /// (left end) to 1 (right end).
    /// </summary>
    public static event Action<Paddle, Ball, float> BallReturned;

    public BrickFaction Faction => faction;
    public Rigidbody2D Body => rb;
    public Collider2D PaddleCollider => paddleCollider;
    public float MoveSpeed => moveSpeed;
    public bool IsInitialized => isInitialized;
    public bool IsFrozen => isFrozen;
    public Transform BallResetTransform => ballResetTransform;

    /// <summary>
    /// Starts taking part in the match; references the scene left unset are taken from this
    /// object.
    /// </summary>
    protected void Init()
    {
        if (!rb)
        {
            rb = GetComponent<Rigidbody2D>();
        }

        if (!paddleCollider)
        {
            paddleCollider = GetComponent<Collider2D>();
        }

        if (!feedback)
        {
            feedback = GetComponentInChildren<PaddleFeedbackIntegrator>(true);
        }

        isInitialized = true;
        if (feedback)
        {
            feedback.SetFaction(faction);
            feedback.StartHum();
        }
    }

    public virtual void Deinit()
    {
        isInitialized = false;
        isFrozen = false;
        StopBody();
        if (feedback)
        {
            feedback.SetServeChargeState(false);
            feedback.StopHum();
        }
    }

    public void SetFaction(BrickFaction updatedFaction)
    {
        // Snapshots set the faction every tick, so an unchanged value is not passed on.
        if (faction == updatedFaction)
        {
            return;
        }

        faction = updatedFaction;
        if (feedback)
        {
            feedback.SetFaction(faction);
        }
    }

    public void SetBallResetLocalPosition(Vector3 localPosition)
    {
        if (ballResetTransform)
        {
            ballResetTransform.localPosition = localPosition;
        }
    }

    public void ApplyVisualMap(WardenPaddleVisualMap visualMap)
    {
        if (feedback)
        {
            feedback.ApplyVisualMap(visualMap);
        }
    }

    public void ClearVisuals()
    {
        if (feedback)
        {
            feedback.ClearVisuals();
        }
    }

    /// <summary>
    /// Holds the paddle still; moving subclasses skip their drive while frozen.
    /// </summary>
    public void Freeze()
    {
        isFrozen = true;
        StopBody();
    }

    public void Unfreeze()
    {
        isFrozen = false;
    }

    public void ResetHorizontalState(float positionX)
    {
        Vector3 position = transform.position;
        position.x = positionX;
        transform.position = position;
        StopBody();
    }

    public void SetServeChargeState(bool isCharged)
    {
        if (feedback)
        {
            feedback.SetServeChargeState(isCharged);
        }
    }

    public void PlayServeLaunchFeedback()
    {
        if (feedback)
        {
            feedback.PlayServeLaunch();
        }
    }

    public void SyncFeedbackToHorizontalVelocity(float horizontalVelocity)
    {
        UpdateFeedbackMovementAmount(horizontalVelocity);
    }

    protected void UpdateFeedbackMovementAmount(float horizontalVelocity)
    {
        if (!feedback)
        {
            return;
        }

        float amount = moveSpeed > 0f ? Mathf.Clamp01(Mathf.Abs(horizontalVelocity) / moveSpeed) : 0f;
        feedback.SetMovementAmount(amount);
    }

    private void StopBody()
    {
        if (rb)
        {
            rb.linearVelocity = Vector2.zero;
        }

        UpdateFeedbackMovementAmount(0f);
    }

    /// <summary>
    /// A returned ball becomes this paddle's: it takes the faction, is armed, and carries at least
    /// the base 100 damage, as in the data simulation's paddle bounce.
    /// </summary>
    private void OnCollisionEnter2D(Collision2D collision)
    {
        if (!collision.gameObject.TryGetComponent(out Ball ball))
        {
            return;
        }

        float normalizedImpactX = ResolveNormalizedImpactX(ball.transform.position.x);
        ball.faction = faction;
        ball.state = BallState.Armed;
        ball.SetDamage(Mathf.Max(100, ball.GetArmedDamage()));
        ball.RefreshFactionColor();

        if (feedback)
        {
            feedback.PlayPaddleImpact(normalizedImpactX);
        }

        BallReturned?.Invoke(this, ball, normalizedImpactX);
    }

    private float ResolveNormalizedImpactX(float worldX)
    {
        if (!paddleCollider)
        {
            return 0.5f;
        }

        Bounds bounds = paddleCollider.bounds;
        if (bounds.extents.x <= 0f)
        {
            return 0.5f;
        }

        return Mathf.Clamp01((worldX - bounds.center.x) / (bounds.extents.x * 2f) + 0.5f);
    }
}
