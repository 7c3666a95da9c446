/*
 * Shows a wall's reaction to ball hits through one packed uint passed to the SpriteRenderer
 * shader. A collision turns the ball's damage into a strength, and PlayImpact records the hit
 * height and restarts the timer. Update ages the impact until MaxImpactElapsed and then switches
 * it off. ApplyVisualState packs mirror flag, height, strength and elapsed time, writing only when
 * the value changes.
 */
using UnityEngine;
using UnityEngine.U2D;

[RequireComponent(typeof(Collider2D), typeof(SpriteRenderer))]
public class Wall : MonoBehaviour
{
    [SerializeField] private Collider2D wallCollider;
    [SerializeField] private SpriteRenderer spriteRenderer;

    /// <summary>
    /// Normalized height along the wall, 0 at the bottom of the collider bounds and 1 at the top;
    /// 0.5 is the middle.
    /// </summary>
    float impactY = 0.5f;
    /// <summary>
    /// Starting at the maximum means no impact is showing.
    /// </summary>
    float impactElapsed = WallVisualStatePacker.MaxImpactElapsed;
    float impactStrength;
    bool impactActive;
    /// <summary>
    /// The packer uses only the low 25 bits, so this sentinel never matches an encoded value and
    /// forces the next write.
    /// </summary>
    uint appliedShaderUserValue = uint.MaxValue;

    public Collider2D WallCollider => wallCollider;

    void Awake()
    {
        CacheReferences();
        ApplyStaticProperties();
    }

    void OnEnable()
    {
        CacheReferences();
        // Re-enabling forgets the last written value so the renderer is updated again.
        appliedShaderUserValue = uint.MaxValue;
        ApplyStaticProperties();
    }

    void Update()
    {
        if (!impactActive)
        {
            return;
        }

        impactElapsed += Time.deltaTime;
        // Once two seconds have passed the impact ends and Update stops repacking.
        if (impactElapsed >= WallVisualStatePacker.MaxImpactElapsed)
        {
            impactElapsed = WallVisualStatePacker.MaxImpactElapsed;
            impactStrength = 0f;
            impactActive = false;
        }

        ApplyVisualState();
    }

    void OnValidate()
    {
        CacheReferences();

        if (!spriteRenderer)
        {
            return;
        }

        ApplyStaticProperties();
    }

    void OnCollisionEnter2D(Collision2D collision)
    {
        if (!collision.gameObject.TryGetComponent(out Ball ball))
        {
            return;
        }

        // Without contact points the ball's position stands in as the impact point.
        var contactPoint = collision.contactCount > 0
            ? collision.GetContact(0).point
            : (Vector2)collision.transform.position;

        var strength = BallDamageUtility.FullNormalize(ball.TotalDamage);
        PlayImpact(contactPoint, strength);
    }

    void PlayImpact(Vector2 impactWorldPoint, float normalizedImpactStrength)
    {
        if (!spriteRenderer || !wallCollider)
        {
            return;
        }

        impactY = WorldToNormalizedWallY(impactWorldPoint);
        impactStrength = Mathf.Clamp01(normalizedImpactStrength);
        impactElapsed = 0f;
        // A zero-strength hit is written once but not animated by Update.
        impactActive = impactStrength > 0f;

        ApplyVisualState();
    }

    void CacheReferences()
    {
        if (!wallCollider)
        {
            wallCollider = GetComponent<Collider2D>();
        }

        if (!spriteRenderer)
        {
            spriteRenderer = GetComponent<SpriteRenderer>();
        }
    }

    void ApplyStaticProperties()
    {
        if (!spriteRenderer)
        {
            return;
        }

        // In edit mode the value is always rewritten, so inspector changes show up.
        if (!Application.isPlaying)
        {
            appliedShaderUserValue = uint.MaxValue;
        }

        impactStrength = 0f;
        impactElapsed = WallVisualStatePacker.MaxImpactElapsed;
        impactActive = false;
        ApplyVisualState();
    }

    float ResolveMirrorX()
    {
        // Walls left of x = 0 are mirrored; this returns 1 or 0, which ApplyVisualState turns into
        // a bool.
        return transform.position.x < 0f ? 1f : 0f;
    }

    void ApplyVisualState()
    {
        if (!spriteRenderer)
        {
            return;
        }

        var packedState = WallVisualStatePacker.Encode(new WallVisualState(
            ResolveMirrorX() >= 0.5f,
            impactY,
            impactStrength,
            impactElapsed));
        if (packedState == appliedShaderUserValue)
        {
            return;
        }

        spriteRenderer.SetShaderUserValue(packedState);
        appliedShaderUserValue = packedState;
    }

    float WorldToNormalizedWallY(Vector2 worldPoint)
    {
        var bounds = wallCollider.bounds;
        // With bounds from -5 to 5 and y = 2.5 this gives 0.75; InverseLerp clamps to 0..1, and a
        // flat collider falls back to the middle.
        return bounds.size.y > Mathf.Epsilon ? Mathf.InverseLerp(bounds.min.y, bounds.max.y, worldPoint.y) : 0.5f;
    }
}
