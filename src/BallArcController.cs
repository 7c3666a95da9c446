/*
 * Draws brief electric arcs around a ball from a pool of hidden child LineRenderers. While
 * presentation is active and effects are enabled, Update counts a spawn timer down and, when it
 * runs out, emits a batch of arcs whose count, interval, width and span scale with the charge
 * given to SetIntensity. A pulse boost briefly shortens the interval and enlarges arcs. Each live
 * arc fades its alpha over its lifetime and then goes back to the pool queue. The quality profile
 * scales the spawn budget, and the faction picks the material; with no material, no arcs appear.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

[DisallowMultipleComponent]
public sealed class BallArcController : MonoBehaviour
{
    [Header("Faction")]
    [SerializeField] private BrickFaction faction = BrickFaction.Neutral;

    [Header("References")]
    [SerializeField] private Material blueArcMaterial;
    [SerializeField] private Material redArcMaterial;
    [SerializeField] private Material neutralArcMaterial;

    [Header("Layering")]
    [SerializeField] private string sortingLayerName = "Gameboard";
    [SerializeField] private int sortingOrder = 2;

    [Header("Bounds")]
    [SerializeField] private float orbRadiusLocal = 0.15f;
    [SerializeField] private float shellInset = 0.015f;

    [Header("Pool")]
    [SerializeField] private int poolSize = 8;

    [Header("Timing")]
    [Tooltip("X/min is the spawn interval at charge 0. Y/max is the spawn interval at charge 1. It is valid for max to be lower than min.")]
    [SerializeField] private MinMaxFloat spawnIntervalByCharge = new MinMaxFloat(0.75f, 0.06f);
    /// <summary>
    /// Uniform jitter in plus or minus this many seconds, added to the charge-based interval before
    /// the 0.01 second floor.
    /// </summary>
    [SerializeField] private float spawnIntervalRandomOffset = 0.025f;
    /// <summary>
    /// Seconds an arc stays visible; multiplied by pulseEmissionScale while a boost is running.
    /// </summary>
    [SerializeField] private MinMaxFloat lifetimeRange = new MinMaxFloat(0.04f, 0.09f);

    [Header("Emission")]
    [SerializeField] private MinMaxInt arcCountRange = new MinMaxInt(1, 3);

    [Header("Shape")]
    [SerializeField] private MinMaxFloat widthRange = new MinMaxFloat(0.005f, 0.011f);
    [SerializeField] private MinMaxFloat arcSpanRange = new MinMaxFloat(0.05f, 0.12f);
    /// <summary>
    /// Local-space offsets; tangent jitter skips the two endpoints, and radial jitter is scaled
    /// from 40% to 100% by charge.
    /// </summary>
    [SerializeField] private float radialJitter = 0.018f;
    [SerializeField] private float tangentJitter = 0.028f;
    /// <summary>
    /// Also sizes each instance's initial position buffer, which is never smaller than three
    /// points.
    /// </summary>
    [SerializeField] private MinMaxInt pointCountRange = new MinMaxInt(3, 5);

    [Header("Pulse Boost")]
    [SerializeField] private float pulseBoostDuration = 0.12f;
    /// <summary>
    /// While the boost timer is positive, the sampled interval is multiplied by this; OnValidate
    /// keeps it within 0.1 to 1.
    /// </summary>
    [SerializeField] private float pulseSpawnIntervalMultiplier = 0.45f;
    /// <summary>
    /// Multiplies both lifetime and width of every arc in a boosted batch.
    /// </summary>
    [SerializeField] private float pulseEmissionScale = 1.35f;

    [Header("Color")]
    [SerializeField, Range(0f, 1f)] private float highlightBlend = 0.55f;
    [SerializeField, Range(0f, 1f)] private float whiteBlend = 0.22f;

    /// <summary>
    /// Each instance sits in exactly one of these two collections: the queue holds hidden arcs, and
    /// the list holds visible ones being faded.
    /// </summary>
    private readonly Queue<ArcInstance> pooledArcs = new Queue<ArcInstance>();
    private readonly List<ArcInstance> activeArcs = new List<ArcInstance>();

    private Color secondaryColor = Color.white;
    private Color highlightColor = Color.white;
    private float chargeNormalized;
    private float spawnTimer;
    private float pulseBoostTimer;
    /// <summary>
    /// Clamped to 0.05..1; it divides the spawn interval and multiplies the arc count, so 0.5
    /// doubles the wait and halves each batch.
    /// </summary>
    private float arcSpawnBudgetMultiplier = 1f;
    /// <summary>
    /// Gates only new spawns; arcs already alive keep fading when this goes false.
    /// </summary>
    private bool isPresentationActive;
    private bool effectsEnabled = true;

    private void OnEnable()
    {
        BattleViewQualityController.Initialize();
        BattleViewQualityController.ProfileChanged += ApplyBattleViewQuality;
        // Applied at once so the budget is current before the first tick, not only after the next
        // profile change.
        ApplyBattleViewQuality(BattleViewQualityController.ActiveProfile);
        effectsEnabled = PlayerSettingsPrefs.GetVfxEnabled()
            && PlayerSettingsPrefs.GetElectricityEnabled();
        // On a re-enable the existing pool is kept, because EnsurePool builds only when both
        // collections are empty.
        EnsurePool();
    }

    private void Update()
    {
        // Application.IsPlaying(gameObject) is false in edit mode, so arcs never animate or spawn
        // there.
        if (!IsRuntimeObject())
        {
            return;
        }

        Tick(Time.deltaTime);
    }

    private void OnDisable()
    {
        // Unsubscribing keeps the static event from calling into a disabled component; the arcs
        // are hidden and returned to the pool.
        BattleViewQualityController.ProfileChanged -= ApplyBattleViewQuality;
        ClearArcs();
    }

    private void OnValidate()
    {
        poolSize = Mathf.Max(1, poolSize);
        orbRadiusLocal = Mathf.Max(0.01f, orbRadiusLocal);
        // Inset is capped at 75% of the radius so the orbit radius in BuildArcPositions stays
        // positive.
        shellInset = Mathf.Clamp(shellInset, 0f, orbRadiusLocal * 0.75f);
        spawnIntervalRandomOffset = Mathf.Max(0f, spawnIntervalRandomOffset);
        radialJitter = Mathf.Max(0f, radialJitter);
        tangentJitter = Mathf.Max(0f, tangentJitter);
        pulseBoostDuration = Mathf.Max(0.01f, pulseBoostDuration);
        pulseSpawnIntervalMultiplier = Mathf.Clamp(pulseSpawnIntervalMultiplier, 0.1f, 1f);
        pulseEmissionScale = Mathf.Max(1f, pulseEmissionScale);
        // Sorting fields may have just changed in the inspector, so renderers that already exist
        // are updated too.
        ApplyLayeringToExistingArcs();
    }

    /// <summary>
    /// Stores the secondary and highlight colors that ResolveArcColor blends for later batches;
    /// arcs already alive keep the color they spawned with.
    /// </summary>
    public void Configure(Color primaryHdrColor, Color secondaryHdrColor, Color highlightHdrColor)
    {
        secondaryColor = secondaryHdrColor;
        highlightColor = highlightHdrColor;
    }

    public void SetFaction(BrickFaction updatedFaction)
    {
        // Takes effect at the next emission, when TryResolveArcMaterial picks the material.
        faction = updatedFaction;
    }

    public void ConfigureMaterials(
        Material blueMaterial,
        Material redMaterial,
        Material neutralMaterial)
    {
        blueArcMaterial = blueMaterial;
        redArcMaterial = redMaterial;
        neutralArcMaterial = neutralMaterial;
    }

    public void SetIntensity(float normalizedCharge)
    {
        chargeNormalized = Mathf.Clamp01(normalizedCharge);
    }

    public void BeginPresentation()
    {
        isPresentationActive = true;
        // A zero timer makes the first batch spawn on the next tick.
        spawnTimer = 0f;
    }

    public void EndPresentation()
    {
        isPresentationActive = false;
        pulseBoostTimer = 0f;
        spawnTimer = 0f;
        ClearArcs();
    }

    public void PlayPulseBoost()
    {
        if (!effectsEnabled)
        {
            return;
        }

        // Restarting the timer and zeroing spawnTimer makes a boosted batch spawn on the next
        // tick, if presentation is active.
        pulseBoostTimer = pulseBoostDuration;
        spawnTimer = 0f;
    }

    public void SetEffectsEnabled(bool isEnabled)
    {
        effectsEnabled = isEnabled;
        // Enabling only flips the flag; disabling also drops any boost and hides every live arc.
        if (effectsEnabled)
        {
            return;
        }

        pulseBoostTimer = 0f;
        spawnTimer = 0f;
        ClearArcs();
    }

    public void ApplyBattleViewQuality(BattleViewQualityProfile profile)
    {
        arcSpawnBudgetMultiplier = Mathf.Clamp(profile.ballArcSpawnMultiplier, 0.05f, 1f);
    }

    private void Tick(float deltaTime)
    {
        // Boost decays first so this frame's spawn sees the current boost state; live arcs age
        // before new ones are added, so new arcs start at zero elapsed time.
        UpdatePulseBoost(deltaTime);
        UpdateActiveArcs(deltaTime);
        UpdateAmbientArcs(deltaTime);
    }

    private void UpdatePulseBoost(float deltaTime)
    {
        if (pulseBoostTimer <= 0f)
        {
            return;
        }

        pulseBoostTimer = Mathf.Max(0f, pulseBoostTimer - deltaTime);
    }

    private void UpdateActiveArcs(float deltaTime)
    {
        // Iterates backwards so RemoveAt does not shift arcs that have not been visited yet.
        for (int index = activeArcs.Count - 1; index >= 0; index--)
        {
            ArcInstance arc = activeArcs[index];
            arc.elapsed += deltaTime;

            if (arc.elapsed >= arc.lifetime)
            {
                ReleaseArc(arc);
                activeArcs.RemoveAt(index);
                continue;
            }

            // Alpha falls linearly from 1 to 0; with lifetime 0.06 and elapsed 0.03 it is 0.5.
            float remaining = 1f - (arc.elapsed / arc.lifetime);
            Color fadedColor = new Color(arc.color.r, arc.color.g, arc.color.b, remaining);
            arc.lineRenderer.startColor = fadedColor;
            arc.lineRenderer.endColor = fadedColor;
        }
    }

    private void UpdateAmbientArcs(float deltaTime)
    {
        if (!effectsEnabled || !isPresentationActive)
        {
            return;
        }

        // Cheap once built; it rebuilds only if both collections are empty.
        EnsurePool();
        spawnTimer -= deltaTime;
        if (spawnTimer > 0f)
        {
            return;
        }

        // A frame emits at most one batch however far the timer overshoots, because the timer is
        // reset rather than carried over.
        EmitAmbientArc();
        spawnTimer = SampleSpawnInterval();
    }

    private void EmitAmbientArc()
    {
        // With no material for the faction nothing spawns, but the caller still resets the timer.
        if (!TryResolveArcMaterial(out Material arcMaterial))
        {
            return;
        }

        int arcCount = SampleArcCount();
        // Chosen once per batch so all arcs in it share the boost state.
        float emissionScale = pulseBoostTimer > 0f ? pulseEmissionScale : 1f;
        Color arcColor = ResolveArcColor();

        for (int i = 0; i < arcCount; i++)
        {
            SpawnArc(
                arcMaterial,
                arcColor,
                emissionScale
            );
        }
    }

    private int SampleArcCount()
    {
        int maximumForCharge = arcCountRange.LerpClamped(chargeNormalized);
        int sampled = Mathf.RoundToInt(
            Mathf.Lerp(arcCountRange.min, maximumForCharge, UnityEngine.Random.value));
        // With min 1, a charge maximum of 3, Random.value 0.6 and budget 0.5: Lerp gives 2.2,
        // which rounds to 2, and times 0.5 is 1; Max keeps at least one arc.
        return Mathf.Max(1, Mathf.RoundToInt(sampled * arcSpawnBudgetMultiplier));
    }

    private float SampleSpawnInterval()
    {
        float baseInterval = spawnIntervalByCharge.LerpClampedDescending(chargeNormalized);
        float jitter = UnityEngine.Random.Range(
            -spawnIntervalRandomOffset,
            spawnIntervalRandomOffset);
        // Example: base 0.4 plus jitter 0.02 is 0.42; a boost at 0.45 gives 0.189; budget 0.5
        // gives 0.378 seconds. The 0.01 floor applies before boost and budget scaling.
        baseInterval = Mathf.Max(0.01f, baseInterval + jitter);

        if (pulseBoostTimer > 0f)
        {
            baseInterval *= pulseSpawnIntervalMultiplier;
        }

        return baseInterval / arcSpawnBudgetMultiplier;
    }

    private void EnsurePool()
    {
        // Skips building whenever any instance exists, live or pooled.
        if (pooledArcs.Count + activeArcs.Count > 0)
        {
            return;
        }

        for (int i = 0; i < poolSize; i++)
        {
            pooledArcs.Enqueue(CreateArcInstance(i));
        }
    }

    private ArcInstance CreateArcInstance(int index)
    {
        GameObject arcObject = new GameObject($"Ball Arc {index + 1}");
        arcObject.transform.SetParent(transform, false);
        // Outside play mode the objects are marked so the editor does not save them into the
        // scene.
        arcObject.hideFlags = IsRuntimeObject()
            ? HideFlags.None
            : HideFlags.DontSaveInEditor;

        LineRenderer lineRenderer = arcObject.AddComponent<LineRenderer>();
        // Starts hidden; SpawnArc enables it.
        lineRenderer.enabled = false;
        // Positions are local, so arcs follow the ball's transform as it moves.
        lineRenderer.useWorldSpace = false;
        lineRenderer.loop = false;
        lineRenderer.textureMode = LineTextureMode.Stretch;
        lineRenderer.alignment = LineAlignment.TransformZ;
        lineRenderer.numCapVertices = 2;
        lineRenderer.numCornerVertices = 2;
        lineRenderer.shadowCastingMode = ShadowCastingMode.Off;
        lineRenderer.receiveShadows = false;
        lineRenderer.sortingLayerName = sortingLayerName;
        lineRenderer.sortingOrder = sortingOrder;
        lineRenderer.widthMultiplier = 1f;

        return new ArcInstance
        {
            lineRenderer = lineRenderer,
            positions = new Vector3[GetPositionBufferSize()],
            lifetime = 0.05f,
            elapsed = 0f,
            color = Color.white
        };
    }

    private void SpawnArc(
        Material arcMaterial,
        Color arcColor,
        float emissionScale)
    {
        ArcInstance arc = pooledArcs.Count > 0
            ? pooledArcs.Dequeue()
            : CreateArcInstance(activeArcs.Count + pooledArcs.Count);
        float lifetime = lifetimeRange.RandomValue() * emissionScale;
        // Charge widens arcs from 95% to 120% and lengthens them from 85% to 110% of the sampled
        // values.
        float width = widthRange.RandomValue() * Mathf.Lerp(0.95f, 1.2f, chargeNormalized);
        float span = arcSpanRange.RandomValue() * Mathf.Lerp(0.85f, 1.1f, chargeNormalized);
        int pointCount = pointCountRange.RandomValue();
        // Grows the buffer if pointCountRange was raised after this instance was created.
        Vector3[] positions = EnsurePositionBuffer(arc, pointCount);
        BuildArcPositions(positions, span, pointCount);

        arc.lifetime = lifetime;
        arc.elapsed = 0f;
        arc.color = arcColor;
        arc.lineRenderer.sharedMaterial = arcMaterial;
        // Set before ApplyArcPositions, because SetPosition indices must lie within positionCount.
        arc.lineRenderer.positionCount = pointCount;
        arc.lineRenderer.startWidth = width * emissionScale;
        // Tapers the arc to 75% of its start width.
        arc.lineRenderer.endWidth = width * 0.75f * emissionScale;
        arc.lineRenderer.startColor = arcColor;
        arc.lineRenderer.endColor = arcColor;
        ApplyArcPositions(arc.lineRenderer, positions, pointCount);
        arc.lineRenderer.enabled = true;
        activeArcs.Add(arc);
    }

    private void ReleaseArc(ArcInstance arc)
    {
        // Hides the arc and empties the line; removing it from activeArcs is left to the caller.
        arc.lineRenderer.enabled = false;
        arc.lineRenderer.positionCount = 0;
        pooledArcs.Enqueue(arc);
    }

    private void ClearArcs()
    {
        for (int index = activeArcs.Count - 1; index >= 0; index--)
        {
            ReleaseArc(activeArcs[index]);
        }

        // Clearing after the loop keeps the list's indices stable while arcs are released.
        activeArcs.Clear();
    }

    private static Vector3[] EnsurePositionBuffer(ArcInstance arc, int pointCount)
    {
        // The buffer only grows; a longer buffer is reused, and only its first pointCount entries
        // are used.
        if (arc.positions == null || arc.positions.Length < pointCount)
        {
            arc.positions = new Vector3[pointCount];
        }

        return arc.positions;
    }

    private int GetPositionBufferSize()
    {
        return Mathf.Max(
            3,
            Mathf.Max(pointCountRange.min, pointCountRange.max));
    }

    private void BuildArcPositions(Vector3[] positions, float span, int pointCount)
    {
        // With radius 0.15 and inset 0.015 the orbit is 0.135; a span of 0.08 then covers about
        // 0.59 radians centred on a random angle.
        float orbitRadius = Mathf.Max(0.01f, orbRadiusLocal - shellInset);
        float centerAngle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
        float angularExtent = span / orbitRadius;
        float startAngle = centerAngle - (angularExtent * 0.5f);
        float endAngle = centerAngle + (angularExtent * 0.5f);

        for (int pointIndex = 0; pointIndex < pointCount; pointIndex++)
        {
            // Runs from 0 at the first point to 1 at the last, spacing points evenly in angle.
            float normalized = pointIndex / (pointCount - 1f);
            float angle = Mathf.Lerp(startAngle, endAngle, normalized);
            Vector2 radial = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            // The radial vector rotated 90 degrees, so tangent offsets slide a point along the
            // circle.
            Vector2 tangent = new Vector2(-radial.y, radial.x);

            // Endpoints keep no tangent offset, so the arc starts and ends exactly on its angular
            // limits.
            bool isEndpoint = pointIndex == 0 || pointIndex == pointCount - 1;
            float tangentOffset = isEndpoint
                ? 0f
                : UnityEngine.Random.Range(-tangentJitter, tangentJitter);
            float radialOffset = UnityEngine.Random.Range(-radialJitter, radialJitter)
                * Mathf.Lerp(0.4f, 1f, chargeNormalized);

            Vector2 point = (radial * (orbitRadius + radialOffset)) + (tangent * tangentOffset);
            positions[pointIndex] = new Vector3(point.x, point.y, 0f);
        }
    }

    private static void ApplyArcPositions(
        LineRenderer lineRenderer,
        Vector3[] positions,
        int pointCount)
    {
        for (int pointIndex = 0; pointIndex < pointCount; pointIndex++)
        {
            lineRenderer.SetPosition(pointIndex, positions[pointIndex]);
        }
    }

    private bool TryResolveArcMaterial(out Material material)
    {
        // Any faction other than Blue or Red uses the neutral material.
        material = faction switch
        {
            BrickFaction.Blue => blueArcMaterial,
            BrickFaction.Red => redArcMaterial,
            _ => neutralArcMaterial
        };

        // Unity's implicit bool on Object is false for a null or destroyed material.
        return material;
    }

    private Color ResolveArcColor()
    {
        // The color moves 55% (default) from secondary toward highlight, then 22% of the way
        // toward white.
        Color palette = Color.Lerp(secondaryColor, highlightColor, highlightBlend);
        return Color.Lerp(palette, Color.white, whiteBlend);
    }

    private void ApplyLayeringToExistingArcs()
    {
        foreach (ArcInstance arc in activeArcs)
        {
            ApplyLayering(arc.lineRenderer);
        }

        foreach (ArcInstance arc in pooledArcs)
        {
            ApplyLayering(arc.lineRenderer);
        }
    }

    private void ApplyLayering(LineRenderer lineRenderer)
    {
        // Covers renderers that Unity has already destroyed.
        if (lineRenderer == null)
        {
            return;
        }

        lineRenderer.sortingLayerName = sortingLayerName;
        lineRenderer.sortingOrder = sortingOrder;
    }

    private bool IsRuntimeObject()
    {
        return Application.IsPlaying(gameObject);
    }

    /// <summary>
    /// A reference type, so changes made through the list or queue act on the shared instance.
    /// </summary>
    private sealed class ArcInstance
    {
        public LineRenderer lineRenderer;
        public Vector3[] positions;
        public float lifetime;
        public float elapsed;
        public Color color;
    }
}
