/*
 * Handles a ball falling out past a court edge and drives that edge's pulse effect on the sprite.
 * When a Ball enters the collider, it reads where across the edge the ball crossed, notifies the
 * ball and the lifecycle coordinator, and starts a coroutine that animates a break pulse and a
 * ripple. Every visual update packs faction, top-or-bottom edge, impact position, pulse and ripple
 * into one uint and passes it to the sprite renderer as its shader user value. ConfigureTrigger
 * fills in any missing component references, so it runs before the methods that read those fields.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.U2D;

[DisallowMultipleComponent]
[RequireComponent(typeof(BoxCollider2D))]
[RequireComponent(typeof(SpriteRenderer))]
public sealed class BallFalloutTrigger : MonoBehaviour
{
    [SerializeField]
    private BrickFaction faction;

    [SerializeField]
    private BallLifecycleCoordinator ballLifecycleCoordinator;

    [SerializeField]
    private BoxCollider2D triggerCollider;

    [SerializeField]
    private SpriteRenderer spriteRenderer;

    [SerializeField]
    private SpriteRendererMaterialBinder materialBinder;

    [Header("Pulse")]
    [SerializeField, Min(0.01f)]
    private float pulseDuration = 0.22f;

    [SerializeField, Min(0.01f)]
    private float rippleDuration = 0.32f;

    [SerializeField, Min(0f)]
    private float rippleMaxProgress = 1f;

    private Coroutine pulseRoutine;
    /// <summary>
    /// Last packed value sent to the renderer, used to skip repeated writes. uint.MaxValue marks
    /// that nothing has been sent yet.
    /// </summary>
    private uint appliedShaderUserValue = uint.MaxValue;

    public BrickFaction Faction => faction;

    private void Awake()
    {
        // Awake and OnEnable both reset to the idle look, so re-enabling the object also clears
        // any leftover pulse state from the shader value.
        ConfigureTrigger();
        ApplyIdleProperties();
    }

    private void OnEnable()
    {
        ConfigureTrigger();
        ApplyIdleProperties();
    }

    private void OnValidate()
    {
        ConfigureTrigger();

        // Outside play mode this refreshes the editor preview. During play, validation only
        // rewires references and leaves the running pulse alone.
        if (!Application.isPlaying)
        {
            ApplyIdleProperties();
        }
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        if (!other.TryGetComponent(out Ball ball))
        {
            return;
        }

        // The impact position is captured as a number before the ball and the coordinator are
        // notified, so the pulse uses where the ball was on entering the trigger.
        float impactX = GetImpactX(ball.transform.position);
        ball.NotifyFallOut();

        // The coordinator is optional. Without it, the fallout still plays its pulse but nothing
        // else handles the ball.
        if (ballLifecycleCoordinator)
        {
            ballLifecycleCoordinator.HandleBallFallout(ball, faction);
        }

        PlayBreakPulse(impactX);
    }

    private void ConfigureTrigger()
    {
        if (!triggerCollider)
        {
            triggerCollider = GetComponent<BoxCollider2D>();
        }

        if (!spriteRenderer)
        {
            spriteRenderer = GetComponent<SpriteRenderer>();
        }

        if (!materialBinder)
        {
            materialBinder = GetComponent<SpriteRendererMaterialBinder>();
        }

        if (!triggerCollider)
        {
            return;
        }

        // Forcing trigger mode makes OnTriggerEnter2D fire instead of a physical collision.
        triggerCollider.isTrigger = true;
    }

    private void ApplyIdleProperties()
    {
        if (!spriteRenderer)
        {
            return;
        }

        // Resetting the cache makes the following ApplyState write its value, unless Encode
        // returns exactly uint.MaxValue.
        appliedShaderUserValue = uint.MaxValue;
        // The idle state centres the impact at 0.5 with no pulse and no ripple.
        ApplyState(impactX: 0.5f, breakPulse: 0f, rippleProgress: 0f);
    }

    /// <summary>
    /// Returns false and leaves the material unchanged when there is no renderer or the cache
    /// cannot resolve the map. A binder, when present, takes precedence over setting sharedMaterial
    /// directly.
    /// </summary>
    public bool ApplyVisualMap(FalloutVisualMap visualMap)
    {
        ConfigureTrigger();

        if (!spriteRenderer ||
            !FalloutVisualMaterialCache.TryResolve(visualMap, out Material material))
        {
            return false;
        }

        if (materialBinder)
        {
            materialBinder.SetMaterial(material);
        }
        else
        {
            spriteRenderer.sharedMaterial = material;
        }

        return true;
    }

    public void ClearVisuals()
    {
        if (materialBinder)
        {
            materialBinder.ClearRuntimeBinding();
            return;
        }

        if (spriteRenderer)
        {
            spriteRenderer.sharedMaterial = null;
        }
    }

    private void PlayBreakPulse(float impactX)
    {
        // A new fallout cancels any pulse still running, so only one routine writes the shader
        // value at a time.
        if (pulseRoutine != null)
        {
            StopCoroutine(pulseRoutine);
        }

        pulseRoutine = StartCoroutine(PlayBreakPulseRoutine(impactX));
    }

    private IEnumerator PlayBreakPulseRoutine(float impactX)
    {
        float elapsedTime = 0f;
        // Runs for the longer of the two durations. With 0.22 and 0.32, the loop lasts about 0.32
        // s: the break pulse reaches 0 at 0.22 s while the ripple keeps spreading.
        float duration = Mathf.Max(pulseDuration, rippleDuration, 0.01f);

        while (elapsedTime < duration)
        {
            elapsedTime += Time.deltaTime;

            float breakT = Mathf.Clamp01(elapsedTime / pulseDuration);
            float rippleT = Mathf.Clamp01(elapsedTime / rippleDuration);

            // The break pulse eases from 1 down to 0, and the ripple eases from 0 up to
            // rippleMaxProgress. At 0.11 s with pulseDuration 0.22, breakT is 0.5, Smooth01 gives
            // 0.5, and breakPulse is 0.5.
            float breakPulse = 1f - Smooth01(breakT);
            float rippleProgress = Mathf.Lerp(
                0f,
                rippleMaxProgress,
                Smooth01(rippleT));

            ApplyPulseProperties(
                impactX,
                breakPulse,
                rippleProgress);

            yield return null;
        }

        // The end state keeps the ripple at its maximum with no pulse. It stays that way until
        // ApplyIdleProperties runs again.
        ApplyPulseProperties(
            impactX,
            breakPulse: 0f,
            rippleProgress: rippleMaxProgress);

        // Clearing the handle means PlayBreakPulse does not try to stop a routine that has already
        // finished.
        pulseRoutine = null;
    }

    private void ApplyPulseProperties(
        float impactX,
        float breakPulse,
        float rippleProgress)
    {
        if (!spriteRenderer)
        {
            return;
        }

        ApplyState(
            impactX,
            breakPulse,
            rippleProgress);
    }

    private void ApplyState(
        float impactX,
        float breakPulse,
        float rippleProgress)
    {
        // The edge side comes only from world Y: above zero counts as the top edge, and zero or
        // below counts as the bottom.
        bool isTopEdge = transform.position.y > 0f;

        FalloutLineVisualState state =
            new FalloutLineVisualState(
                faction,
                isTopEdge,
                impactX,
                breakPulse,
                rippleProgress);

        uint packedValue = FalloutLineVisualStatePacker.Encode(state);

        // Identical packed values skip SetShaderUserValue. Many frames of an idle or settled edge
        // therefore cost no renderer call.
        if (packedValue == appliedShaderUserValue)
        {
            return;
        }

        spriteRenderer.SetShaderUserValue(packedValue);
        appliedShaderUserValue = packedValue;
    }

    private float GetImpactX(Vector3 worldPosition)
    {
        // This relies on triggerCollider having been filled by ConfigureTrigger. For bounds -4 to
        // 4 and a ball at x = 2, InverseLerp gives 0.75. Positions outside the bounds clamp to 0
        // or 1.
        Bounds bounds = triggerCollider.bounds;

        // A zero-width collider cannot be interpolated, so it falls back to the centre, 0.5.
        if (bounds.size.x <= 0f)
        {
            return 0.5f;
        }

        return Mathf.Clamp01(
            Mathf.InverseLerp(
                bounds.min.x,
                bounds.max.x,
                worldPosition.x));
    }

    /// <summary>
    /// Smoothstep curve 3v² − 2v³. It maps 0 to 0, 0.5 to 0.5 and 1 to 1, with zero slope at both
    /// ends so the motion eases in and out.
    /// </summary>
    private static float Smooth01(float value)
    {
        value = Mathf.Clamp01(value);

        return value * value * (3f - 2f * value);
    }
}
