/*
 * Drives three shader floats on a sprite's material from gameplay events: a ball-launch pulse, a
 * match-end "court break" pulse, and short random glitches while a match is active. Event handlers
 * and the public Play methods set a value to its peak and push it to the renderer at once. Update
 * then fades each value toward zero and rewrites the property block only when something changed.
 * Subscriptions follow OnEnable/OnDisable, and all values are zeroed on both so a re-enabled
 * sprite starts clean.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(SpriteRenderer))]
public sealed class CourtVisualEventDriver : MonoBehaviour
{
    private static readonly int LaunchPulseId = Shader.PropertyToID("_LaunchPulse");
    private static readonly int CourtBreakPulseId = Shader.PropertyToID("_CourtBreakPulse");
    private static readonly int GlitchBoostId = Shader.PropertyToID("_GlitchBoost");

    [Header("Dependencies")]
    [SerializeField] private SpriteRenderer targetRenderer;
    [SerializeField] private IxleTorManager ixleTorManager;
    [SerializeField] private ServeCoordinator serveCoordinator;

    [Header("Launch")]
    [SerializeField, Min(0.01f)] private float launchPulseDuration = 0.65f;
    [SerializeField, Range(0f, 1f)] private float launchPulseIntensity = 1f;

    [Header("Court Break")]
    [SerializeField, Min(0.01f)] private float courtBreakPulseDuration = 1.25f;
    [SerializeField, Range(0f, 1f)] private float courtBreakPulseIntensity = 1f;

    [Header("Ambient Glitch")]
    [SerializeField] private Vector2 glitchIntervalRange = new(6f, 14f);
    [SerializeField] private Vector2 glitchDurationRange = new(0.08f, 0.22f);
    [SerializeField] private Vector2 glitchIntensityRange = new(0.2f, 0.65f);

    private MaterialPropertyBlock propertyBlock;
    private System.Random random;
    private float launchPulse;
    private float courtBreakPulse;
    private float glitchBoost;
    /// <summary>
    /// Seconds left in the glitch now playing; while this is above zero the ambient countdown is
    /// paused.
    /// </summary>
    private float glitchTimeRemaining;
    private float glitchDelayRemaining;

    private void Reset()
    {
        targetRenderer = GetComponent<SpriteRenderer>();
        ResolveEventSources();
    }

    private void Awake()
    {
        ResolveReferences();
        // The seed mixes the start tick with an instance hash so drivers woken in the same tick
        // don't draw the same glitch timing.
        random = new System.Random(System.Environment.TickCount * 31 + GetEntityId().GetHashCode());
        ScheduleNextGlitch();
    }

    private void OnEnable()
    {
        ResolveReferences();
        Subscribe();
        // Zeroing here drops any pulse left over from before the component was disabled and writes
        // the zeros to the renderer.
        ResetShaderEvents();
    }

    private void OnDisable()
    {
        Unsubscribe();
        ResetShaderEvents();
    }

    private void OnValidate()
    {
        ResolveReferences();
        SanitizeRanges();
    }

    private void Update()
    {
        float deltaTime = Time.deltaTime;
        bool dirty = UpdatePulses(deltaTime);

        if (ixleTorManager && ixleTorManager.IsMatchActive)
            dirty |= UpdateAmbientGlitch(deltaTime);

        // Skipping the write when nothing changed means a resting sprite costs no property-block
        // updates.
        if (dirty)
            ApplyShaderEvents();
    }

    public void PlayLaunchPulse()
    {
        launchPulse = launchPulseIntensity;
        ApplyShaderEvents();
    }

    public void PlayCourtBreakPulse()
    {
        courtBreakPulse = courtBreakPulseIntensity;
        ApplyShaderEvents();
    }

    public void PlayGlitch(float intensity, float duration)
    {
        glitchBoost = Mathf.Clamp01(intensity);
        // The 0.01 floor keeps glitchTimeRemaining positive, so UpdatePulses fades the boost
        // instead of zeroing it on the next frame.
        glitchTimeRemaining = Mathf.Max(0.01f, duration);
        ApplyShaderEvents();
    }

    private void Subscribe()
    {
        if (serveCoordinator)
            serveCoordinator.BallLaunched += HandleBallLaunched;

        if (ixleTorManager)
            ixleTorManager.MatchEnded += HandleMatchEnded;
    }

    private void Unsubscribe()
    {
        if (serveCoordinator)
            serveCoordinator.BallLaunched -= HandleBallLaunched;

        if (ixleTorManager)
            ixleTorManager.MatchEnded -= HandleMatchEnded;
    }

    private void HandleBallLaunched(Ball _)
    {
        PlayLaunchPulse();
    }

    private void HandleMatchEnded(BrickFaction _)
    {
        PlayCourtBreakPulse();
    }

    private bool UpdatePulses(float deltaTime)
    {
        float previousLaunchPulse = launchPulse;
        float previousCourtBreakPulse = courtBreakPulse;
        float previousGlitchBoost = glitchBoost;

        // The rate is peak/duration per second, so a full pulse reaches zero after the configured
        // duration: with intensity 1 and duration 0.65, a 0.016 s frame removes about 0.025.
        launchPulse = Mathf.MoveTowards(
            launchPulse,
            0f,
            deltaTime * launchPulseIntensity / launchPulseDuration);

        courtBreakPulse = Mathf.MoveTowards(
            courtBreakPulse,
            0f,
            deltaTime * courtBreakPulseIntensity / courtBreakPulseDuration);

        if (glitchTimeRemaining > 0f)
        {
            glitchTimeRemaining = Mathf.Max(0f, glitchTimeRemaining - deltaTime);
            // Multiplying by remaining/(remaining + deltaTime) each frame telescopes to initial ×
            // remaining / duration, a near-linear fade: boost 0.5 with 0.2 s left and a 0.1 s
            // frame becomes 0.25, then 0 on the next frame.
            glitchBoost *= glitchTimeRemaining / Mathf.Max(glitchTimeRemaining + deltaTime, 0.01f);
        }
        else
        {
            glitchBoost = 0f;
        }

        return !Mathf.Approximately(previousLaunchPulse, launchPulse)
            || !Mathf.Approximately(previousCourtBreakPulse, courtBreakPulse)
            || !Mathf.Approximately(previousGlitchBoost, glitchBoost);
    }

    private bool UpdateAmbientGlitch(float deltaTime)
    {
        // A glitch already playing, whether started here or through PlayGlitch, holds the
        // countdown, so each interval is measured from the end of the previous glitch.
        if (glitchTimeRemaining > 0f)
            return false;

        glitchDelayRemaining -= deltaTime;
        if (glitchDelayRemaining > 0f)
            return false;

        PlayGlitch(NextRandom(glitchIntensityRange), NextRandom(glitchDurationRange));
        ScheduleNextGlitch();
        return true;
    }

    private void ScheduleNextGlitch()
    {
        glitchDelayRemaining = NextRandom(glitchIntervalRange);
    }

    private float NextRandom(Vector2 range)
    {
        // Falls back to the range's lower bound if called before Awake has created the generator.
        if (random == null)
            return range.x;

        return Mathf.Lerp(range.x, range.y, (float)random.NextDouble());
    }

    private void ApplyShaderEvents()
    {
        if (!targetRenderer)
            return;

        propertyBlock ??= new MaterialPropertyBlock();
        // Reading the renderer's current block first keeps other properties already set on it,
        // instead of replacing them with an empty block.
        targetRenderer.GetPropertyBlock(propertyBlock);

        propertyBlock.SetFloat(LaunchPulseId, launchPulse);
        propertyBlock.SetFloat(CourtBreakPulseId, courtBreakPulse);
        propertyBlock.SetFloat(GlitchBoostId, glitchBoost);

        targetRenderer.SetPropertyBlock(propertyBlock);
    }

    private void ResetShaderEvents()
    {
        launchPulse = 0f;
        courtBreakPulse = 0f;
        glitchBoost = 0f;
        // glitchDelayRemaining is left as is, so the ambient schedule continues where it stopped.
        glitchTimeRemaining = 0f;
        ApplyShaderEvents();
    }

    private void ResolveReferences()
    {
        if (!targetRenderer)
            targetRenderer = GetComponent<SpriteRenderer>();

        ResolveEventSources();
        SanitizeRanges();
    }

    private void ResolveEventSources()
    {
        if (!ixleTorManager)
            ixleTorManager = FindAnyObjectByType<IxleTorManager>();

        if (!serveCoordinator && ixleTorManager)
            serveCoordinator = ixleTorManager.ServeCoordinator;
    }

    private void SanitizeRanges()
    {
        glitchIntervalRange = SanitizeRange(glitchIntervalRange, 0.01f);
        glitchDurationRange = SanitizeRange(glitchDurationRange, 0.01f);

        glitchIntensityRange = SanitizeRange(glitchIntensityRange, 0f);
        // The top of the intensity range is capped at 1; PlayGlitch also clamps each picked value
        // to 0..1.
        glitchIntensityRange.y = Mathf.Min(glitchIntensityRange.y, 1f);
    }

    private static Vector2 SanitizeRange(Vector2 range, float minimum)
    {
        range.x = Mathf.Max(minimum, range.x);
        // Raises x to the minimum, then lifts y to at least x: (0, -3) with minimum 0.01 becomes
        // (0.01, 0.01).
        range.y = Mathf.Max(range.x, range.y);
        return range;
    }
}
