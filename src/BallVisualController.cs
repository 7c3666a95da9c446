/*
 * Drives the ball's look: a faction sprite and material, a packed shader value holding faction,
 * charge, pulse and a seed, a trail scaled by charge, and the arc controller it forwards faction,
 * charge, settings and quality to. Awake and OnEnable load the quality profile and saved settings,
 * find the material binders and reapply state. Callers then drive it through SetFaction,
 * SetDamage, SetTravelActive and the presentation and pulse methods. Update only fades a pulse
 * back to zero.
 */
using UnityEngine;
using UnityEngine.U2D;

[DisallowMultipleComponent]
[RequireComponent(typeof(SpriteRenderer))]
public sealed class BallVisualController : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private SpriteRenderer ballRenderer;
    [SerializeField] private TrailRenderer trailRenderer;
    [SerializeField] private BallArcController arcController;

    [Header("Pulse")]
    [SerializeField] private float pulseDecaySpeed = 8f;

    [Header("Trail")]
    [SerializeField] private float minimumTrailTime = 0.10f;
    [SerializeField] private float maximumTrailTime = 0.25f;
    [SerializeField] private float trailWidth = 2f;

    /// <summary>
    /// Applied with every sprite; it works together with the sliced draw mode.
    /// </summary>
    private static readonly Vector2 BreakerSpriteSize = new Vector2(0.25f, 0.25f);

    private BrickFaction faction;
    private Color coreColor = Color.white;
    private Color rimColor = Color.white;
    private Color hotColor = Color.white;
    private float chargeNormalized;
    private float pulseAmount;
    private float pulseDirection = 1f;
    /// <summary>
    /// Last value sent to the shader; resetting it to uint.MaxValue forces the next send unless the
    /// encoding equals that value.
    /// </summary>
    private uint appliedShaderUserValue = uint.MaxValue;
    private bool trailEffectsEnabled = true;
    private bool electricityEffectsEnabled = true;
    private float trailTimeQualityMultiplier = 1f;
    private float trailWidthQualityMultiplier = 1f;
    private byte animationSeed;
    private bool isPresentationActive;
    private bool isTravelActive;
    private SpriteRendererMaterialBinder ballMaterialBinder;
    private TrailRendererMaterialBinder trailMaterialBinder;
    private Sprite fallbackSprite;
    private BreakerVisualMap neutralVisualMap;
    private BreakerVisualMap blueVisualMap;
    private BreakerVisualMap redVisualMap;
    /// <summary>
    /// Last map actually applied; setting it to null makes ApplySelectedVisualMap apply again even
    /// for the same map.
    /// </summary>
    private BreakerVisualMap appliedVisualMap;

    private void Awake()
    {
        BattleViewQualityController.Initialize();
        ApplyBattleViewQuality(BattleViewQualityController.ActiveProfile);
        ApplySavedSettings();
        ResolveBinders();
        // Keeps the renderer's starting sprite so ClearVisualMaps can restore it.
        fallbackSprite = ballRenderer ? ballRenderer.sprite : null;
        ApplyVisualBindings();
        // Masking with 15 keeps the low four bits, giving 0..15; a hash of 37 yields 5.
        animationSeed = (byte)(Mathf.Abs(GetEntityId().GetHashCode()) & 15);
        ApplyVisualState();
    }

    private void OnEnable()
    {
        BattleViewQualityController.Initialize();
        BattleViewQualityController.ProfileChanged += ApplyBattleViewQuality;
        ApplyBattleViewQuality(BattleViewQualityController.ActiveProfile);
        ApplySavedSettings();
        ResolveBinders();
        ApplyVisualBindings();
        // Clearing both caches makes the re-enabled renderer receive its map and shader value
        // again.
        appliedVisualMap = null;
        ApplySelectedVisualMap();
        appliedShaderUserValue = uint.MaxValue;
        ApplyVisualState();
    }

    private void OnDisable()
    {
        BattleViewQualityController.ProfileChanged -= ApplyBattleViewQuality;
    }

    private void Update()
    {
        if (pulseAmount <= 0f)
        {
            return;
        }

        // At the default speed of 8 per second, a full pulse of 1 is gone in 0.125 seconds.
        pulseAmount = Mathf.MoveTowards(
            pulseAmount,
            0f,
            pulseDecaySpeed * Time.deltaTime);
        ApplyShaderProperties();
    }

    private void OnValidate()
    {
        pulseDecaySpeed = Mathf.Max(0.01f, pulseDecaySpeed);
        minimumTrailTime = Mathf.Max(0f, minimumTrailTime);
        // Keeps the maximum trail time at or above the minimum.
        maximumTrailTime = Mathf.Max(minimumTrailTime, maximumTrailTime);
        trailWidth = Mathf.Max(0.001f, trailWidth);
        if (!Application.isPlaying)
        {
            ApplyVisualState();
        }
    }

    public void SetFaction(BrickFaction faction)
    {
        // Set before ApplySelectedVisualMap, which switches on this field.
        this.faction = faction;
        FactionColorPalette palette = FactionColorUtility.GetPalette(faction);
        coreColor = palette.BaseColor;
        rimColor = palette.SecondaryHdrColor;
        hotColor = palette.HighlightHdrColor;

        if (arcController)
        {
            arcController.SetFaction(faction);
            arcController.Configure(
                palette.PrimaryHdrColor,
                palette.SecondaryHdrColor,
                palette.HighlightHdrColor);
        }

        ApplySelectedVisualMap();
        ApplyVisualState();
    }

    public void SetDamage(float currentDamage)
    {
        // Damage 100 maps to 0 and 400 to 1, so 250 gives 0.5; anything below 100 gives 0.
        chargeNormalized = BallDamageUtility.Normalize(currentDamage);
        if (arcController)
        {
            arcController.SetIntensity(chargeNormalized);
        }

        ApplyVisualState();
    }

    public void SetTravelActive(bool traveling)
    {
        isTravelActive = traveling;
        if (trailRenderer)
        {
            // Changes only emission; trail time and gradient stay as they were.
            trailRenderer.emitting = CanEmitTrail();
        }
    }

    public void BeginPresentation()
    {
        isPresentationActive = true;
        arcController?.BeginPresentation();
        ApplyVisualState();
    }

    public void EndPresentation()
    {
        isPresentationActive = false;
        pulseAmount = 0f;
        // Also stops and clears the trail so no stale segment remains at the next presentation.
        arcController?.EndPresentation();
        ApplyShaderProperties();

        if (!trailRenderer)
        {
            return;
        }

        trailRenderer.emitting = false;
        trailRenderer.Clear();
    }

    public void PlayDamagePulse()
    {
        PlayPulse(1f);
    }

    public void PlayHealingPulse()
    {
        // Negative direction marks a healing pulse; only damage pulses boost the arcs.
        PlayPulse(-1f);
    }

    public void ApplySettings(bool trailEnabled, bool electricityEnabled)
    {
        trailEffectsEnabled = trailEnabled;
        electricityEffectsEnabled = electricityEnabled;

        if (arcController)
        {
            // The arc controller hides its live arcs when this is false.
            arcController.SetEffectsEnabled(electricityEffectsEnabled);
        }

        ApplyVisualState();
    }

    public void ApplyVisualMaps(
        BreakerVisualMap neutralMap,
        BreakerVisualMap blueMap,
        BreakerVisualMap redMap)
    {
        neutralVisualMap = neutralMap;
        blueVisualMap = blueMap;
        redVisualMap = redMap;
        // Forces the new set to apply even if the chosen map instance is unchanged.
        appliedVisualMap = null;
        ApplySelectedVisualMap();
    }

    public void ClearVisualMaps()
    {
        neutralVisualMap = null;
        blueVisualMap = null;
        redVisualMap = null;
        appliedVisualMap = null;
        if (ballRenderer)
        {
            ApplyBreakerSprite(fallbackSprite);
        }

        if (ballMaterialBinder)
        {
            ballMaterialBinder.SetScope(VisualAssetScope.BattleBall);
            // Restores the default plasma material address that ApplyVisualBindings uses.
            ballMaterialBinder.SetAddress(
                VisualAssetKeyBuilder.BuildBattleBallPlasmaMaterialKey());
        }
    }

    public void ResetTransientState()
    {
        pulseAmount = 0f;
        pulseDirection = 1f;
        ApplyShaderProperties();
    }

    private void ApplyBattleViewQuality(BattleViewQualityProfile profile)
    {
        // Clamped to 0..1, so quality settings can only shorten or narrow the trail.
        trailTimeQualityMultiplier = Mathf.Clamp01(profile.trailTimeMultiplier);
        trailWidthQualityMultiplier = Mathf.Clamp01(profile.trailWidthMultiplier);
        if (arcController)
        {
            arcController.ApplyBattleViewQuality(profile);
        }

        ApplyTrailProperties();
    }

    private void ResolveBinders()
    {
        if (!ballRenderer)
        {
            ballRenderer = GetComponent<SpriteRenderer>();
        }

        if (!ballMaterialBinder && ballRenderer)
        {
            // Binders are looked up on their renderer's object, and only when not already set.
            ballMaterialBinder =
                ballRenderer.GetComponent<SpriteRendererMaterialBinder>();
        }

        if (!trailMaterialBinder && trailRenderer)
        {
            trailMaterialBinder =
                trailRenderer.GetComponent<TrailRendererMaterialBinder>();
        }
    }

    private void ApplyVisualBindings()
    {
        if (ballMaterialBinder)
        {
            ballMaterialBinder.SetScope(VisualAssetScope.BattleBall);
            ballMaterialBinder.SetAddress(
                VisualAssetKeyBuilder.BuildBattleBallPlasmaMaterialKey());
        }

        if (trailMaterialBinder)
        {
            trailMaterialBinder.SetScope(VisualAssetScope.BattleBall);
            trailMaterialBinder.SetAddress(
                VisualAssetKeyBuilder.BuildBattleBallTrailMaterialKey());
        }
    }

    private void PlayPulse(float direction)
    {
        pulseDirection = direction >= 0f ? 1f : -1f;
        pulseAmount = 1f;

        // Arcs get a boost only for damage pulses during presentation while electricity is
        // enabled.
        if (electricityEffectsEnabled
            && isPresentationActive
            && direction > 0f
            && arcController != null)
        {
            arcController.PlayPulseBoost();
        }

        ApplyShaderProperties();
    }

    private void ApplyVisualState()
    {
        ApplyShaderProperties();
        ApplyTrailProperties();
    }

    private void ApplyShaderProperties()
    {
        if (!ballRenderer)
        {
            return;
        }

        // Tint is held at white; the per-ball state goes through the shader user value.
        ballRenderer.color = Color.white;

        var state = new BreakerVisualState(
            faction,
            chargeNormalized,
            pulseAmount,
            pulseDirection > 0f,
            animationSeed
        );

        uint encoded = BreakerVisualStatePacker.Encode(state);
        // Skips the renderer call when the packed state has not changed.
        if (encoded == appliedShaderUserValue)
        {
            return;
        }

        ballRenderer.SetShaderUserValue(encoded);
        appliedShaderUserValue = encoded;
    }

    private void ApplySelectedVisualMap()
    {
        if (!ballRenderer)
        {
            return;
        }

        // A faction without its own map falls back to the neutral map.
        BreakerVisualMap map = faction switch
        {
            BrickFaction.Blue => blueVisualMap ? blueVisualMap : neutralVisualMap,
            BrickFaction.Red => redVisualMap ? redVisualMap : neutralVisualMap,
            _ => neutralVisualMap
        };

        // Returning early on a missing material or sprite leaves appliedVisualMap unchanged, so a
        // later call tries again.
        if (!map || map == appliedVisualMap)
        {
            return;
        }

        if (!BreakerVisualMaterialCache.TryResolve(map, out Material material))
        {
            return;
        }

        Sprite sprite = map.ResolveSprite();
        if (!sprite)
        {
            return;
        }

        ApplyBreakerSprite(sprite);

        if (ballMaterialBinder)
        {
            ballMaterialBinder.SetMaterial(material);
        }
        else
        {
            ballRenderer.sharedMaterial = material;
        }

        appliedVisualMap = map;
    }

    private void ApplyBreakerSprite(Sprite sprite)
    {
        // Size only applies in sliced or tiled draw mode, so the mode is set first.
        ballRenderer.drawMode = SpriteDrawMode.Sliced;
        ballRenderer.sprite = sprite;
        ballRenderer.size = BreakerSpriteSize;
    }

    private void ApplyTrailProperties()
    {
        if (!trailRenderer)
        {
            return;
        }

        // At charge 0.5 with defaults the time is 0.175 seconds before the quality multiplier.
        trailRenderer.time =
            Mathf.Lerp(minimumTrailTime, maximumTrailTime, chargeNormalized)
            * trailTimeQualityMultiplier;
        trailRenderer.widthMultiplier = trailWidth * trailWidthQualityMultiplier;
        trailRenderer.emitting = CanEmitTrail();

        Gradient gradient = new Gradient();
        // The trail starts 65% of the way from core to rim, with alpha rising from 0.18 to 0.55
        // with charge, and fades to zero alpha at the hot-colored tail.
        Color startColor = Color.Lerp(coreColor, rimColor, 0.65f);
        Color endColor = hotColor;
        startColor.a = Mathf.Lerp(0.18f, 0.55f, chargeNormalized);
        endColor.a = 0f;

        gradient.SetKeys(
            new[]
            {
                new GradientColorKey(startColor, 0f),
                new GradientColorKey(Color.Lerp(rimColor, hotColor, 0.35f), 0.35f),
                new GradientColorKey(endColor, 1f)
            },
            new[]
            {
                new GradientAlphaKey(startColor.a, 0f),
                new GradientAlphaKey(
                    Mathf.Lerp(0.1f, 0.3f, chargeNormalized),
                    0.4f),
                new GradientAlphaKey(0f, 1f)
            }
        );

        trailRenderer.colorGradient = gradient;
    }

    private bool CanEmitTrail()
    {
        return trailEffectsEnabled && isPresentationActive && isTravelActive;
    }

    private void ApplySavedSettings()
    {
        // The master VFX switch gates both trail and electricity on top of their own settings.
        bool vfxEnabled = PlayerSettingsPrefs.GetVfxEnabled();
        ApplySettings(
            vfxEnabled && PlayerSettingsPrefs.GetBallTrailEnabled(),
            vfxEnabled && PlayerSettingsPrefs.GetElectricityEnabled()
        );
    }
}
