/*
 * Drives a brief hit flash and an outward pulse on a paddle beam sprite by packing the faction,
 * hit position and fading strengths into the renderer's shader user value. PlayImpact restarts two
 * timers with their start strengths, Update advances the timers, and ApplyProperties fades each
 * strength to zero over its duration and writes the packed value only when it changes. Visuals
 * come either from a sprite and material passed to ApplyVisuals or, when none are configured, from
 * a binder component given a scope and asset key. A shared white 4x4 sprite stands in when no
 * sprite is supplied.
 */
using UnityEngine;
using UnityEngine.U2D;

[DisallowMultipleComponent]
public sealed class PaddleBeamImpactController : MonoBehaviour
{
    /// <summary>
    /// Sliced draw mode stretches whatever sprite is assigned to exactly this width and height.
    /// </summary>
    private static readonly Vector2 BeamSpriteSize = new Vector2(1.2f, 0.15f);
    /// <summary>
    /// Static, so the fallback texture and sprite are built once and shared by every instance.
    /// </summary>
    private static Texture2D fallbackBeamTexture;
    private static Sprite fallbackBeamSprite;

    [SerializeField] private BrickFaction faction;
    [SerializeField] private SpriteRenderer beamRenderer;

    [Header("Hit Flash")]
    [SerializeField] private float hitFlashDuration = 0.06f;
    [SerializeField] private float defaultHitStrength = 1.35f;
    [SerializeField] private float nearCapHitStrengthMultiplier = 1.2f;
    [SerializeField] private float extremeCapHitStrengthMultiplier = 1.45f;

    [Header("Pulse Wave")]
    [SerializeField] private float pulseDuration = 0.12f;
    [SerializeField] private float defaultPulseStrength = 0.9f;
    [SerializeField] private float nearCapPulseStrengthMultiplier = 1.25f;
    [SerializeField] private float extremeCapPulseStrengthMultiplier = 1.5f;

    private float hitX = 0.5f;
    /// <summary>
    /// float.MaxValue marks the flash as finished: Update stops advancing it, and the clamped ratio
    /// of 1 gives zero strength.
    /// </summary>
    private float hitElapsed = float.MaxValue;
    private float hitStartStrength;
    private float pulseElapsed = float.MaxValue;
    private float pulseStartStrength;
    /// <summary>
    /// Normalized distance from the hit point to the farther beam end, which the pulse reaches when
    /// its timer completes.
    /// </summary>
    private float pulseTargetProgress;

    /// <summary>
    /// uint.MaxValue means nothing has been written yet, so the next ApplyProperties writes unless
    /// the encoding happens to produce that same value.
    /// </summary>
    private uint appliedShaderUserValue = uint.MaxValue;
    private bool effectsEnabled = true;
    private SpriteRendererMaterialBinder beamMaterialBinder;
    private Sprite configuredBeamSprite;
    private Material configuredBeamMaterial;
    private bool hasConfiguredVisuals;

    private void OnEnable()
    {
        ResolveReferences();
        ApplyVisualBindings();
        effectsEnabled = PlayerSettingsPrefs.GetVfxEnabled();
        // Forgets the last written value so the current state is pushed again after the component
        // is re-enabled.
        appliedShaderUserValue = uint.MaxValue;
        ApplyProperties();
    }

    private void Update()
    {
        var delta = Time.deltaTime;

        // Each timer stops once it reaches its duration; an idle controller then re-encodes an
        // unchanged value, which ApplyProperties skips writing.
        if (hitElapsed < hitFlashDuration)
        {
            hitElapsed += delta;
        }

        if (pulseElapsed < pulseDuration)
        {
            pulseElapsed += delta;
        }

        ApplyProperties();
    }

    private void OnDisable()
    {
        // Clearing timers and strengths before the final write leaves the renderer with no flash
        // or pulse while the component is disabled.
        hitElapsed = float.MaxValue;
        pulseElapsed = float.MaxValue;
        hitStartStrength = 0f;
        pulseStartStrength = 0f;
        ApplyProperties();
    }

    /// <summary>
    /// Triggers a hit flash at the specified position.
    /// </summary>
    /// <param name="hitNormalizedX">Normalized X position (0 = left edge, 0.5 = center, 1 = right edge).</param>
    /// <param name="impactKind">Paddle impact intensity bucket.</param>
    public void PlayImpact(float hitNormalizedX, PaddleImpactKind impactKind)
    {
        if (!effectsEnabled)
        {
            return;
        }

        // Example with defaults: ExtremeCap gives a hit strength of 1.35 × 1.45 = 1.9575 and a
        // pulse strength of 0.9 × 1.5 = 1.35. Any other kind uses a multiplier of 1.
        var hitMultiplier = ResolveHitMultiplier(impactKind);
        var pulseMultiplier = ResolvePulseMultiplier(impactKind);
        PlayImpact(
            hitNormalizedX,
            defaultHitStrength * hitMultiplier,
            defaultPulseStrength * pulseMultiplier);
    }

    public void PlayImpact(float hitNormalizedX, float hitStrength, float pulseStrength)
    {
        // Positions are clamped to 0–1, and negative strengths are raised to zero.
        hitX = Mathf.Clamp01(hitNormalizedX);
        hitElapsed = 0f;
        hitStartStrength = Mathf.Max(0f, hitStrength);
        pulseElapsed = 0f;
        pulseStartStrength = Mathf.Max(0f, pulseStrength);
        // Example: a hit at 0.2 gives a target of 0.8, the distance to the right end; a hit at 0.5
        // gives 0.5.
        pulseTargetProgress = Mathf.Max(hitX, 1f - hitX);
        ApplyProperties();
    }

    public void SetEffectsEnabled(bool isEnabled)
    {
        effectsEnabled = isEnabled;

        // Enabling leaves any running animation untouched; disabling stops it at once.
        if (effectsEnabled)
        {
            return;
        }

        hitElapsed = float.MaxValue;
        pulseElapsed = float.MaxValue;
        hitStartStrength = 0f;
        pulseStartStrength = 0f;
        ApplyProperties();
    }

    public void SetFaction(BrickFaction updatedFaction)
    {
        faction = updatedFaction;
        ApplyProperties();
    }

    public void ApplyVisuals(Sprite beamSprite, Material beamMaterial)
    {
        ResolveReferences();
        configuredBeamSprite = beamSprite;
        configuredBeamMaterial = beamMaterial;
        hasConfiguredVisuals = true;
        ApplyVisualBindings();
    }

    public void ClearVisuals()
    {
        // The renderer's sprite is cleared only when a configured sprite had been set, so a sprite
        // assigned by other means stays.
        if (configuredBeamSprite &&
            beamRenderer)
        {
            beamRenderer.sprite = null;
        }

        configuredBeamSprite = null;
        configuredBeamMaterial = null;
        hasConfiguredVisuals = false;

        if (beamMaterialBinder)
        {
            beamMaterialBinder.ClearRuntimeBinding();
        }
    }

    private float ResolveHitMultiplier(PaddleImpactKind impactKind)
    {
        return impactKind switch
        {
            PaddleImpactKind.NearCap => nearCapHitStrengthMultiplier,
            PaddleImpactKind.ExtremeCap => extremeCapHitStrengthMultiplier,
            _ => 1f
        };
    }

    private float ResolvePulseMultiplier(PaddleImpactKind impactKind)
    {
        return impactKind switch
        {
            PaddleImpactKind.NearCap => nearCapPulseStrengthMultiplier,
            PaddleImpactKind.ExtremeCap => extremeCapPulseStrengthMultiplier,
            _ => 1f
        };
    }

    private void ApplyProperties()
    {
        if (!beamRenderer)
        {
            return;
        }

        // Example: start strength 1.35, duration 0.06 and elapsed 0.03 give a ratio of 0.5 and a
        // strength of 0.675. A zero or negative duration yields 0 and avoids dividing by zero.
        var hitStrength = hitFlashDuration <= 0f
            ? 0f
            : Mathf.Lerp(hitStartStrength, 0f, Mathf.Clamp01(hitElapsed / hitFlashDuration));
        var pulseStrength = pulseDuration <= 0f
            ? 0f
            : Mathf.Lerp(pulseStartStrength, 0f, Mathf.Clamp01(pulseElapsed / pulseDuration));
        // Progress moves the other way from strength, growing from 0 to the target over the same
        // pulse duration.
        var pulseProgress = pulseDuration <= 0f
            ? 0f
            : Mathf.Lerp(0f, pulseTargetProgress, Mathf.Clamp01(pulseElapsed / pulseDuration));

        var packed = PaddleBeamVisualStatePacker.Encode(new PaddleBeamVisualState(
            faction,
            hitX,
            hitStrength,
            pulseProgress,
            pulseStrength
        ));

        if (packed == appliedShaderUserValue)
        {
            return;
        }

        beamRenderer.SetShaderUserValue(packed);
        appliedShaderUserValue = packed;
    }

    private void ApplyVisualBindings()
    {
        // The binder is looked up once, on the renderer's GameObject rather than on this one.
        if (!beamMaterialBinder)
        {
            beamMaterialBinder = beamRenderer ? beamRenderer.GetComponent<SpriteRendererMaterialBinder>() : null;
        }

        // Configured visuals take precedence over the addressed default. The sprite is applied
        // even when it is null, which falls back to the white sprite, while the material needs
        // both itself and a binder.
        if (hasConfiguredVisuals)
        {
            if (configuredBeamMaterial &&
                beamMaterialBinder)
            {
                beamMaterialBinder.SetMaterial(configuredBeamMaterial);
            }

            if (beamRenderer)
            {
                ApplyBeamSprite(configuredBeamSprite);
            }

            return;
        }

        if (!beamMaterialBinder)
        {
            return;
        }

        // The default path sets only the material scope and key; the renderer's sprite is left as
        // it is.
        beamMaterialBinder.SetScope(VisualAssetScope.BattlePaddle);
        beamMaterialBinder.SetAddress(VisualAssetKeyBuilder.BuildBattlePaddleBeamMaterialKey());
    }

    private void ApplyBeamSprite(Sprite sprite)
    {
        if (!beamRenderer)
        {
            return;
        }

        // Sliced mode is what lets the size assignment below take effect.
        beamRenderer.drawMode = SpriteDrawMode.Sliced;
        beamRenderer.sprite = sprite ? sprite : ResolveFallbackBeamSprite();
        beamRenderer.size = BeamSpriteSize;
    }

    private static Sprite ResolveFallbackBeamSprite()
    {
        if (fallbackBeamSprite)
        {
            return fallbackBeamSprite;
        }

        // HideAndDontSave keeps the generated texture out of the hierarchy and prevents it from
        // being saved with scenes.
        fallbackBeamTexture = new Texture2D(4, 4, TextureFormat.RGBA32, mipChain: false)
        {
            name = "Runtime Paddle Beam Texture",
            hideFlags = HideFlags.HideAndDontSave
        };

        var pixels = new Color32[16];
        for (var index = 0; index < pixels.Length; index++)
        {
            pixels[index] = new Color32(255, 255, 255, 255);
        }

        fallbackBeamTexture.SetPixels32(pixels);
        fallbackBeamTexture.Apply();

        var spriteRect = new Rect(0f, 0f, fallbackBeamTexture.width, fallbackBeamTexture.height);
        // A one-pixel border on each side of the 4x4 texture keeps the edges at a fixed size when
        // the sprite is sliced.
        fallbackBeamSprite = Sprite.Create(
            fallbackBeamTexture,
            spriteRect,
            new Vector2(0.5f, 0.5f),
            pixelsPerUnit: 100f,
            extrude: 0,
            meshType: SpriteMeshType.FullRect,
            border: Vector4.one);
        fallbackBeamSprite.name = "Runtime Paddle Beam";
        fallbackBeamSprite.hideFlags = HideFlags.HideAndDontSave;
        return fallbackBeamSprite;
    }

    private void ResolveReferences()
    {
        // Falls back to a SpriteRenderer on this GameObject when none is assigned in the
        // inspector.
        if (!beamRenderer)
        {
            beamRenderer = GetComponent<SpriteRenderer>();
        }
    }
}
