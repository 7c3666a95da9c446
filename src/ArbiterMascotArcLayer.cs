/*
 * Draws short-lived, fading LineRenderer arcs around a circular core, recycling the renderers from
 * a pool parented under arcRoot. Update passes each frame's delta to Tick, which eases
 * currentIntensity toward a target, counts down the pulse boost, fades and retires live arcs, then
 * emits a new batch when the spawn timer runs out. Public setters choose the target intensity
 * (from a state or directly) and the dominance that weights which of three materials each arc
 * gets. Emission only happens after BeginPresentation (called from OnEnable when playOnEnable is
 * set) and while effects are enabled. Each arc is either a perimeter arc hugging the shell or an
 * outward arc launched from it, with its size scaled by intensity and by an active pulse.
 */
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public sealed class ArbiterMascotArcLayer : MonoBehaviour
{
    [Header("Startup")]
    [SerializeField] private bool playOnEnable = true;

    [Header("References")]
    [SerializeField] private Transform arcRoot;

    [Header("Faction Materials")]
    [SerializeField] private Material redArcMaterial;
    [SerializeField] private Material violetArcMaterial;
    [SerializeField] private Material blueArcMaterial;

    [Header("Layering")]
    [SerializeField] private string sortingLayerName = "Gameboard";
    [SerializeField] private int sortingOrder = 6;
    [SerializeField] private bool useUnscaledTime;

    [Header("Bounds")]
    [SerializeField] private float coreRadiusLocal = 0.75f;
    [SerializeField] private float shellInset = 0.04f;

    [Header("Pool")]
    [SerializeField] private int poolSize = 10;

    [Header("Timing")]
    [SerializeField] private MinMaxFloat spawnIntervalByIntensity = new(0.75f, 0.06f);
    [SerializeField] private float spawnIntervalRandomOffset = 0.025f;

    [SerializeField] private MinMaxFloat lifetimeRange = new(0.045f, 0.095f);

    [SerializeField] private float stateBlendSpeed = 8f;

    [Header("Emission")]
    [SerializeField] private MinMaxInt arcCountRange = new(1, 3);

    [Header("Shared Shape")]
    [SerializeField] private MinMaxFloat widthRange = new(0.012f, 0.03f);
    [SerializeField] private float radialJitter = 0.05f;
    [SerializeField] private float tangentJitter = 0.09f;

    [SerializeField] private MinMaxInt pointCountRange = new(3, 5);

    [Header("Mixed Shape")]
    [SerializeField, Range(0.0f, 1.0f)] private float perimeterArcChance = 0.22f;

    [Header("Perimeter Arcs")]
    [SerializeField] private MinMaxFloat arcSpanRange = new(0.18f, 0.42f);
    [SerializeField] private MinMaxFloat perimeterRadiusOffsetRange = new(-0.06f, 0.08f);

    [Header("Outward Arcs")]
    [SerializeField] private MinMaxFloat outwardLengthRange = new(0.25f, 0.85f);
    [SerializeField] private MinMaxFloat startRadiusOffsetRange = new(-0.04f, 0.08f);
    [SerializeField] private MinMaxFloat bendAmountRange = new(-0.12f, 0.12f);
    [SerializeField, Range(0.0f, 1.0f)] private float outwardBias = 0.85f;

    [SerializeField] private MinMaxFloat launchAngleJitterRange = new(-22.0f, 22.0f);

    [Header("Pulse Boost")]
    [SerializeField] private float pulseBoostDuration = 0.12f;
    [SerializeField] private float pulseSpawnIntervalMultiplier = 0.45f;
    [SerializeField] private float pulseEmissionScale = 1.35f;
    [SerializeField] private float pulseOutwardLengthScale = 1.2f;

    /// <summary>
    /// Idle arcs ready for reuse. Together with activeArcs this holds every arc created, and an arc
    /// sits in exactly one of the two at a time.
    /// </summary>
    private readonly Queue<ArcInstance> pooledArcs = new();
    private readonly List<ArcInstance> activeArcs = new();

    private ArbiterState mascotState;
    private float currentIntensity;
    private float targetIntensity;
    private float spawnTimer;
    private float pulseBoostTimer;
    /// <summary>
    /// 0 gives only red arcs, 1 only blue, and 0.5 mostly violet; see SampleArcVisualFaction.
    /// </summary>
    private float dominance = 0.5f;
    private bool isPresentationActive;
    private bool effectsEnabled = true;

    private enum ArcVisualFaction : byte
    {
        Red = 0,
        Violet = 1,
        Blue = 2
    }

    private sealed class ArcInstance
    {
        public LineRenderer lineRenderer;

        public float lifetime;
        public float elapsed;
    }

    /// <summary>
    /// Builds the pool only when no arcs exist in either collection, so the calls from OnEnable and
    /// from every ambient tick do nothing after the first fill.
    /// </summary>
    private void EnsurePool()
    {
        if (!arcRoot)
        {
            arcRoot = transform;
        }

        // Still unset here only if the fallback to this component's own transform also failed.
        if (!arcRoot)
        {
            return;
        }

        if (pooledArcs.Count + activeArcs.Count > 0)
        {
            return;
        }

        for (var i = 0; i < poolSize; i++)
        {
            pooledArcs.Enqueue(CreateArcInstance(i));
        }
    }

    private ArcInstance CreateArcInstance(int index)
    {
        // Names are 1-based, so index 0 becomes "Arbiter Arc 1".
        var arcObject = new GameObject($"Arbiter Arc {index + 1}");
        arcObject.transform.SetParent(arcRoot, false);
        // Arcs created outside play mode get DontSaveInEditor so they are not written into the
        // scene asset.
        arcObject.hideFlags = IsRuntimeObject()
            ? HideFlags.None
            : HideFlags.DontSaveInEditor;

        var lineRenderer = arcObject.AddComponent<LineRenderer>();
        lineRenderer.enabled = false;
        // Local space with TransformZ alignment keeps the z = 0 positions from the builders in
        // arcRoot's XY plane, facing along its Z axis.
        lineRenderer.useWorldSpace = false;
        lineRenderer.loop = false;
        lineRenderer.textureMode = LineTextureMode.Stretch;
        lineRenderer.alignment = LineAlignment.TransformZ;
        lineRenderer.numCapVertices = 2;
        lineRenderer.numCornerVertices = 2;
        lineRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lineRenderer.receiveShadows = false;
        lineRenderer.sortingLayerName = sortingLayerName;
        lineRenderer.sortingOrder = sortingOrder;
        lineRenderer.widthMultiplier = 1.0f;

        return new ArcInstance
        {
            lineRenderer = lineRenderer,
            lifetime = 0.05f,
            elapsed = 0.0f
        };
    }

    /// <summary>
    /// emissionScale is 1 normally and pulseEmissionScale during a pulse; it lengthens lifetime and
    /// widens the line. Example: width sample 0.02 at intensity 1 gives 0.02 × 1.2 = 0.024, and
    /// with scale 1.35 the start width is 0.0324 and the end width is 0.0243.
    /// </summary>
    private void SpawnArc(float emissionScale)
    {
        // When the pool is empty a new arc is created, so poolSize is a starting count, not a cap.
        var arc = pooledArcs.Count > 0
            ? pooledArcs.Dequeue()
            : CreateArcInstance(activeArcs.Count + pooledArcs.Count);

        var arcMaterial = ResolveArcMaterial(SampleArcVisualFaction());
        // With no material assigned at all, the arc goes straight back to the pool and nothing is
        // drawn.
        if (!arcMaterial)
        {
            pooledArcs.Enqueue(arc);
            return;
        }

        var lifetime = lifetimeRange.RandomValue() * emissionScale;
        var width = widthRange.RandomValue() * Mathf.Lerp(0.95f, 1.2f, currentIntensity);
        var pointCount = pointCountRange.RandomValue();
        var positions = BuildMixedArcPositions(pointCount, emissionScale);

        arc.lifetime = lifetime;
        arc.elapsed = 0.0f;
        arc.lineRenderer.sharedMaterial = arcMaterial;
        arc.lineRenderer.positionCount = positions.Length;
        arc.lineRenderer.startWidth = width * emissionScale;
        arc.lineRenderer.endWidth = width * 0.75f * emissionScale;
        // Alpha starts at 1; UpdateActiveArcs lowers it on later ticks.
        arc.lineRenderer.startColor = Color.white;
        arc.lineRenderer.endColor = Color.white;
        arc.lineRenderer.SetPositions(positions);
        arc.lineRenderer.enabled = true;

        activeArcs.Add(arc);
    }

    private void ReleaseArc(ArcInstance arc)
    {
        arc.lineRenderer.enabled = false;
        arc.lineRenderer.positionCount = 0;
        pooledArcs.Enqueue(arc);
    }

    /// <summary>
    /// ReleaseArc does not remove from the list, so the list is cleared in one step afterwards.
    /// </summary>
    private void ClearArcs()
    {
        for (var i = activeArcs.Count - 1; i >= 0; i--)
        {
            ReleaseArc(activeArcs[i]);
        }

        activeArcs.Clear();
    }

    /// <summary>
    /// perimeterArcChance is the share of perimeter arcs; the rest are outward arcs.
    /// </summary>
    private Vector3[] BuildMixedArcPositions(int pointCount, float emissionScale)
    {
        if (Random.value < perimeterArcChance)
        {
            return BuildPerimeterArcPositions(pointCount);
        }

        return BuildOutwardArcPositions(pointCount, emissionScale);
    }

    /// <summary>
    /// Places points along a sector of a circle near the shell. The sampled span is an arc length,
    /// so dividing by radius turns it into radians. Example: radius 0.75 − 0.04 = 0.71 with zero
    /// offset, span 0.3 at intensity 0 gives 0.3 × 0.85 / 0.71 ≈ 0.36 rad centred on a random
    /// angle.
    /// </summary>
    private Vector3[] BuildPerimeterArcPositions(int pointCount)
    {
        var positions = new Vector3[pointCount];
        var radius = Mathf.Max(0.01f, coreRadiusLocal - shellInset)
            + perimeterRadiusOffsetRange.RandomValue();
        var centerAngle = Random.Range(0.0f, Mathf.PI * 2.0f);
        var sectorSpan = arcSpanRange.RandomValue()
            * Mathf.Lerp(0.85f, 1.1f, currentIntensity)
            / Mathf.Max(0.01f, radius);

        var startAngle = centerAngle - (sectorSpan * 0.5f);
        var endAngle = centerAngle + (sectorSpan * 0.5f);
        var radialVariation = Random.Range(-radialJitter, radialJitter)
            * Mathf.Lerp(0.35f, 1.0f, currentIntensity);

        for (var i = 0; i < pointCount; i++)
        {
            var alpha = i / (pointCount - 1.0f);
            var angle = Mathf.Lerp(startAngle, endAngle, alpha);
            var outerDirection = new Vector2(
                Mathf.Cos(angle),
                Mathf.Sin(angle));
            var tangent = new Vector2(-outerDirection.y, outerDirection.x);

            // First and last points get no tangent jitter, so the arc ends exactly on the sector
            // bounds.
            var localTangent = i == 0 || i == pointCount - 1
                ? 0.0f
                : Random.Range(-tangentJitter, tangentJitter);

            // The sine term shares one bulge across the arc, peaking at its middle; the added
            // per-point noise roughens it.
            var bulge = Mathf.Sin(alpha * Mathf.PI) * radialVariation;
            bulge += Random.Range(-radialJitter, radialJitter)
                * Mathf.Lerp(0.2f, 0.65f, currentIntensity);

            var local2D = (outerDirection * (radius + bulge))
                + (tangent * localTangent);

            positions[i] = new Vector3(local2D.x, local2D.y, 0.0f);
        }

        return positions;
    }

    /// <summary>
    /// Starts at a random point on the shell and runs along a launch direction that blends a random
    /// tangent (either sense) with the radial direction turned by up to the jitter angle. At
    /// outwardBias 0.85 the result points mostly outward, then is normalized.
    /// </summary>
    private Vector3[] BuildOutwardArcPositions(int pointCount, float emissionScale)
    {
        var positions = new Vector3[pointCount];
        var shellRadius = Mathf.Max(0.01f, coreRadiusLocal - shellInset);
        var initialAngle = Random.Range(0.0f, Mathf.PI * 2.0f);

        var radialDirection = new Vector2(
            Mathf.Cos(initialAngle),
            Mathf.Sin(initialAngle));

        var tangentDirection = new Vector2(
            -radialDirection.y,
            radialDirection.x);

        var startRadius = shellRadius + startRadiusOffsetRange.RandomValue();
        var startPoint = radialDirection * startRadius;

        var launchAngleRadians = launchAngleJitterRange.RandomValue() * Mathf.Deg2Rad;
        var rotatedRadial = Rotate(radialDirection, launchAngleRadians);

        var launchDirection =
            Vector2.Lerp(
                Random.value < 0.5f ? tangentDirection : -tangentDirection,
                rotatedRadial,
                outwardBias).normalized;

        // Perpendicular to the launch direction; used for the bend, the jitter and the drift.
        var outwardNormal = new Vector2(
            -launchDirection.y,
            launchDirection.x);

        var pulseLengthScale = pulseBoostTimer > 0.0f ? pulseOutwardLengthScale : 1.0f;
        var outwardLength = outwardLengthRange.RandomValue()
            * Mathf.Lerp(0.85f, 1.2f, currentIntensity)
            * pulseLengthScale;

        // A negative sample bends the arc to the other side of the launch line.
        var bendAmount = bendAmountRange.RandomValue()
            * Mathf.Lerp(0.6f, 1.25f, currentIntensity)
            * emissionScale;

        var tangentialDrift = Random.Range(-tangentJitter, tangentJitter)
            * Mathf.Lerp(0.2f, 0.8f, currentIntensity);

        for (var i = 0; i < pointCount; i++)
        {
            var alpha = i / (pointCount - 1.0f);

            var forwardPosition = startPoint + (launchDirection * (outwardLength * alpha));
            var bend = Mathf.Sin(alpha * Mathf.PI) * bendAmount;

            var position2D = forwardPosition + (outwardNormal * bend);

            // The first point gets no jitter, so every outward arc stays anchored at startPoint.
            var localTangent = i == 0
                ? 0.0f
                : Random.Range(-tangentJitter, tangentJitter);

            var localRadial = i == 0
                ? 0.0f
                : Random.Range(-radialJitter, radialJitter)
                  * Mathf.Lerp(0.35f, 1.0f, currentIntensity);

            position2D += outwardNormal * localTangent;
            position2D += launchDirection * localRadial;
            // Drift grows linearly from 0 at the start to the full tangentialDrift at the tip.
            position2D += outwardNormal * (tangentialDrift * alpha);

            positions[i] = new Vector3(position2D.x, position2D.y, 0.0f);
        }

        return positions;
    }

    /// <summary>
    /// Counter-clockwise 2D rotation by the given angle in radians.
    /// </summary>
    private Vector2 Rotate(Vector2 value, float radians)
    {
        var sine = Mathf.Sin(radians);
        var cosine = Mathf.Cos(radians);
        return new Vector2(
            (value.x * cosine) - (value.y * sine),
            (value.x * sine) + (value.y * cosine));
    }

    private float ResolveStateIntensity(ArbiterState requestedState)
    {
        // Any state not listed maps to 0.22.
        return requestedState switch
        {
            ArbiterState.Focused => 0.35f,
            ArbiterState.Excited => 0.65f,
            ArbiterState.MatchStart => 1.0f,
            ArbiterState.InMotion => 0.55f,
            ArbiterState.Victory => 0.7f,
            ArbiterState.Curious => 0.25f,
            ArbiterState.Disapproving => 0.15f,
            ArbiterState.Enraged => 1.0f,
            _ => 0.22f
        };
    }

    private bool IsRuntimeObject()
    {
        return Application.IsPlaying(gameObject);
    }

    private void Tick(float deltaTime)
    {
        // Intensity is updated first so this tick's fade and spawn read the eased value; pulse,
        // fade and spawn then follow in that order.
        UpdateIntensity(deltaTime);
        UpdatePulseBoost(deltaTime);
        UpdateActiveArcs(deltaTime);
        UpdateAmbientArcs(deltaTime);
    }

    private void UpdateIntensity(float deltaTime)
    {
        // Exponential easing that does not depend on frame rate. Example: speed 8 and delta 1/60
        // gives blend ≈ 1 − e^−0.133 ≈ 0.125, closing about an eighth of the gap each frame. A
        // speed of 0 freezes the intensity.
        var blend = 1.0f - Mathf.Exp(-stateBlendSpeed * deltaTime);
        currentIntensity = Mathf.Lerp(currentIntensity, targetIntensity, blend);
    }

    private void UpdatePulseBoost(float deltaTime)
    {
        if (pulseBoostTimer <= 0.0f)
        {
            return;
        }

        pulseBoostTimer = Mathf.Max(0.0f, pulseBoostTimer - deltaTime);
    }

    private void UpdateActiveArcs(float deltaTime)
    {
        // Walks backwards so RemoveAt does not skip the next element.
        for (var i = activeArcs.Count - 1; i >= 0; i--)
        {
            var arc = activeArcs[i];
            arc.elapsed += deltaTime;

            if (arc.elapsed >= arc.lifetime)
            {
                ReleaseArc(arc);
                activeArcs.RemoveAt(i);
                continue;
            }

            // Alpha falls linearly from 1 to 0 over the lifetime. Example: lifetime 0.08 with
            // elapsed 0.02 gives alpha 0.75.
            var normalized = 1.0f - (arc.elapsed / arc.lifetime);
            var color = new Color(1.0f, 1.0f, 1.0f, normalized);
            arc.lineRenderer.startColor = color;
            arc.lineRenderer.endColor = color;
        }
    }

    private void UpdateAmbientArcs(float deltaTime)
    {
        if (!effectsEnabled || !isPresentationActive)
        {
            return;
        }

        // Rebuilds the pool if it was never filled, for example when arcRoot could not be resolved
        // at enable time.
        EnsurePool();

        // A timer of 0 (after Begin, a pulse or a reset) emits on the next tick. At most one batch
        // is emitted per tick, however large the delta.
        spawnTimer -= deltaTime;
        if (spawnTimer > 0.0f)
        {
            return;
        }

        EmitAmbientArc();
        spawnTimer = SampleSpawnInterval();
    }

    private void EmitAmbientArc()
    {
        var arcCount = SampleArcCount();
        var emissionScale = pulseBoostTimer > 0.0f
            ? pulseEmissionScale
            : 1.0f;

        for (var i = 0; i < arcCount; i++)
        {
            SpawnArc(emissionScale);
        }
    }

    /// <summary>
    /// Picks a random count between the range minimum and the intensity-based target from
    /// LerpClamped, then rounds. Example: with min 1 and target 2, a roll of 0.5 gives 1.5, which
    /// rounds to 2.
    /// </summary>
    private int SampleArcCount()
    {
        var targetCount = arcCountRange.LerpClamped(currentIntensity);

        return Mathf.RoundToInt(
            Mathf.Lerp(
                arcCountRange.min,
                targetCount,
                Random.value));
    }

    private float SampleSpawnInterval()
    {
        var baseInterval = spawnIntervalByIntensity.LerpClampedDescending(currentIntensity);

        var offset = Random.Range(-spawnIntervalRandomOffset, spawnIntervalRandomOffset);
        // The 0.01 floor applies before the pulse multiplier, so a pulsed interval can fall below
        // it.
        baseInterval = Mathf.Max(0.01f, baseInterval + offset);

        if (pulseBoostTimer > 0.0f)
        {
            baseInterval *= pulseSpawnIntervalMultiplier;
        }

        return baseInterval;
    }

    /// <summary>
    /// Builds three weights from dominance and rolls once against their sum. Example: dominance
    /// 0.25 gives blend 0.5, so red 0.55, violet 0.4 and blue 0.05, total 1.0; a roll of 0.6 passes
    /// red (0.55) and lands on violet.
    /// </summary>
    private ArcVisualFaction SampleArcVisualFaction()
    {
        float redWeight;
        float violetWeight;
        float blueWeight;

        if (dominance <= 0.5f)
        {
            var blend = dominance / 0.5f;
            redWeight = Mathf.Lerp(1.0f, 0.1f, blend);
            violetWeight = Mathf.Lerp(0.0f, 0.8f, blend);
            blueWeight = Mathf.Lerp(0.0f, 0.1f, blend);
        }
        else
        {
            var blend = (dominance - 0.5f) / 0.5f;
            redWeight = Mathf.Lerp(0.1f, 0.0f, blend);
            violetWeight = Mathf.Lerp(0.8f, 0.0f, blend);
            blueWeight = Mathf.Lerp(0.1f, 1.0f, blend);
        }

        var totalWeight = redWeight + violetWeight + blueWeight;
        var randomRoll = Random.value * totalWeight;

        if (randomRoll < redWeight)
        {
            return ArcVisualFaction.Red;
        }

        randomRoll -= redWeight;
        if (randomRoll < violetWeight)
        {
            return ArcVisualFaction.Violet;
        }

        return ArcVisualFaction.Blue;
    }

    /// <summary>
    /// Returns the faction's material if assigned, else falls back to violet, then red, then blue.
    /// It can return null when none is set, which SpawnArc handles.
    /// </summary>
    private Material ResolveArcMaterial(ArcVisualFaction faction)
    {
        switch (faction)
        {
            case ArcVisualFaction.Red:
                if (redArcMaterial)
                {
                    return redArcMaterial;
                }

                break;

            case ArcVisualFaction.Blue:
                if (blueArcMaterial)
                {
                    return blueArcMaterial;
                }

                break;

            default:
                if (violetArcMaterial)
                {
                    return violetArcMaterial;
                }

                break;
        }

        if (violetArcMaterial)
        {
            return violetArcMaterial;
        }

        if (redArcMaterial)
        {
            return redArcMaterial;
        }

        return blueArcMaterial;
    }

    /// <summary>
    /// Lets inspector edits to the sorting layer or order reach arcs that already exist, whether
    /// live or pooled.
    /// </summary>
    private void ApplyLayeringToExistingArcs()
    {
        foreach (var arc in activeArcs)
        {
            ApplyLayering(arc.lineRenderer);
        }

        foreach (var arc in pooledArcs)
        {
            ApplyLayering(arc.lineRenderer);
        }
    }

    private void ApplyLayering(LineRenderer lineRenderer)
    {
        if (!lineRenderer)
        {
            return;
        }

        lineRenderer.sortingLayerName = sortingLayerName;
        lineRenderer.sortingOrder = sortingOrder;
    }

    /// <summary>
    /// Editor default when the component is added or reset.
    /// </summary>
    private void Reset()
    {
        arcRoot = transform;
    }

    /// <summary>
    /// Re-reads the player preferences on every enable, replacing any earlier SetEffectsEnabled
    /// value.
    /// </summary>
    private void OnEnable()
    {
        effectsEnabled = 
            PlayerSettingsPrefs.GetVfxEnabled() && 
            PlayerSettingsPrefs.GetElectricityEnabled();

        EnsurePool();

        if (playOnEnable)
        {
            BeginPresentation();
        }
    }

    private void Update()
    {
        // No ticking outside play mode.
        if (!Application.IsPlaying(gameObject))
        {
            return;
        }

        var deltaTime = useUnscaledTime
            ? Time.unscaledDeltaTime
            : Time.deltaTime;

        Tick(deltaTime);
    }

    /// <summary>
    /// Arcs return to the pool but their objects stay under arcRoot for reuse.
    /// </summary>
    private void OnDisable()
    {
        EndPresentation();
    }

    private void OnValidate()
    {
        poolSize = Mathf.Max(1, poolSize);
        coreRadiusLocal = Mathf.Max(0.01f, coreRadiusLocal);
        // Clamped after coreRadiusLocal so the limit uses the corrected radius; the inset stays
        // within 75% of the core.
        shellInset = Mathf.Clamp(shellInset, 0.0f, coreRadiusLocal * 0.75f);
        spawnIntervalRandomOffset = Mathf.Max(0.0f, spawnIntervalRandomOffset);
        stateBlendSpeed = Mathf.Max(0.0f, stateBlendSpeed);
        radialJitter = Mathf.Max(0.0f, radialJitter);
        tangentJitter = Mathf.Max(0.0f, tangentJitter);

        pulseBoostDuration = Mathf.Max(0.01f, pulseBoostDuration);
        // Keeps the pulse from ever slowing emission; the two scales below likewise never shrink
        // arcs.
        pulseSpawnIntervalMultiplier = Mathf.Clamp(
            pulseSpawnIntervalMultiplier,
            0.1f,
            1.0f);
        pulseEmissionScale = Mathf.Max(1.0f, pulseEmissionScale);
        pulseOutwardLengthScale = Mathf.Max(1.0f, pulseOutwardLengthScale);

        ApplyLayeringToExistingArcs();
    }

    /// <summary>
    /// Only changes the target; the visible intensity eases toward it over several frames.
    /// </summary>
    public void SetMascotState(ArbiterState nextState)
    {
        mascotState = nextState;
        targetIntensity = ResolveStateIntensity(mascotState);
    }

    public void SetIntensity(float normalizedIntensity)
    {
        // A later BeginPresentation or SetMascotState replaces this value with the state's
        // intensity.
        targetIntensity = Mathf.Clamp01(normalizedIntensity);
    }

    public void SetDominance(float normalizedDominance)
    {
        dominance = Mathf.Clamp01(normalizedDominance);
    }

    public void BeginPresentation()
    {
        isPresentationActive = true;
        // Recomputes the target from the stored state and fires a batch on the next tick.
        targetIntensity = ResolveStateIntensity(mascotState);
        spawnTimer = 0.0f;
    }

    public void EndPresentation()
    {
        isPresentationActive = false;
        pulseBoostTimer = 0.0f;
        spawnTimer = 0.0f;
        ClearArcs();
    }

    public void PlayPulseBoost()
    {
        if (!effectsEnabled)
        {
            return;
        }

        // Also restarts the spawn timer, so a boosted batch appears on the next tick.
        pulseBoostTimer = pulseBoostDuration;
        spawnTimer = 0.0f;
    }

    /// <summary>
    /// Turning effects back on does not start a presentation; turning them off stops the pulse and
    /// returns every live arc to the pool.
    /// </summary>
    public void SetEffectsEnabled(bool isEnabled)
    {
        effectsEnabled = isEnabled;

        if (effectsEnabled)
        {
            return;
        }

        pulseBoostTimer = 0.0f;
        spawnTimer = 0.0f;
        ClearArcs();
    }
}
