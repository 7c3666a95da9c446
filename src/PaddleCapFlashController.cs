/*
 * Drives a short flash on the left and right cap sprites of a paddle by writing a packed
 * faction-and-strength value into each renderer's shader user value. PlayImpact picks a side and a
 * strength. Update then fades that side linearly to zero over flashDuration. Every write goes
 * through ApplyStrength, which skips the renderer call when the packed value has not changed.
 * Separately, the controller binds the cap sprite and material either from assets handed to
 * ApplyVisuals or from addressable keys, and forces both caps to a fixed sliced size.
 */
using UnityEngine;
using UnityEngine.U2D;

[DisallowMultipleComponent]
public sealed class PaddleCapFlashController : MonoBehaviour
{
    /// <summary>
    /// World-space size for the sliced cap sprites, reapplied whenever the bindings change.
    /// </summary>
    private static readonly Vector2 CapSpriteSize = new(0.2f, 0.2f);

    [Header("References")]
    [SerializeField] private BrickFaction faction = BrickFaction.Neutral;
    [SerializeField] private SpriteRenderer leftCapRenderer;
    [SerializeField] private SpriteRenderer rightCapRenderer;

    [Header("Timing")]
    [SerializeField] private float flashDuration = 0.08f;

    [Header("Strength")]
    [SerializeField] private bool flashCapOnBeamHit;
    [SerializeField] private float beamHitStrength = 0.45f;
    [SerializeField] private float nearCapStrength = 1.8f;
    [SerializeField] private float extremeCapStrength = 2.6f;

    /// <summary>
    /// float.MaxValue marks a side as idle. UpdateFlash exits while elapsed is at or past
    /// flashDuration, and PlayFlash restarts a side by setting elapsed to 0.
    /// </summary>
    private float leftElapsed = float.MaxValue;
    private float rightElapsed = float.MaxValue;
    private float leftStartStrength;
    private float rightStartStrength;
    /// <summary>
    /// uint.MaxValue cannot come out of PaddleCapVisualStatePacker.Encode, whose largest result
    /// fits in 10 bits, so this sentinel forces the next ApplyStrength to write.
    /// </summary>
    private uint appliedLeftShaderUserValue = uint.MaxValue;
    private uint appliedRightShaderUserValue = uint.MaxValue;
    private bool effectsEnabled = true;
    private SpriteRendererMaterialBinder leftCapMaterialBinder;
    private SpriteRendererMaterialBinder rightCapMaterialBinder;
    private SpriteRendererSpriteBinder leftCapSpriteBinder;
    private SpriteRendererSpriteBinder rightCapSpriteBinder;
    private Sprite configuredCapSprite;
    private Material configuredCapMaterial;
    private bool hasConfiguredVisuals;

    /// <summary>
    /// References are resolved before the bindings because the binders are looked up on the
    /// renderers. The applied values are reset to the sentinel so the idle value is written even if
    /// the cache already holds it.
    /// </summary>
    private void OnEnable()
    {
        ResolveReferences();
        ApplyVisualBindings();
        effectsEnabled = PlayerSettingsPrefs.GetVfxEnabled();
        ResetState();
        appliedLeftShaderUserValue = uint.MaxValue;
        appliedRightShaderUserValue = uint.MaxValue;
        ApplyStrength(leftCapRenderer, ref appliedLeftShaderUserValue, 0f);
        ApplyStrength(rightCapRenderer, ref appliedRightShaderUserValue, 0f);
    }

    private void Update()
    {
        UpdateFlash(leftCapRenderer, ref appliedLeftShaderUserValue, ref leftElapsed, leftStartStrength);
        UpdateFlash(rightCapRenderer, ref appliedRightShaderUserValue, ref rightElapsed, rightStartStrength);
    }

    /// <summary>
    /// Leaves both caps at zero strength so no half-faded flash stays visible while the component
    /// is disabled.
    /// </summary>
    private void OnDisable()
    {
        ResetState();
        ApplyStrength(leftCapRenderer, ref appliedLeftShaderUserValue, 0f);
        ApplyStrength(rightCapRenderer, ref appliedRightShaderUserValue, 0f);
    }

    /// <summary>
    /// Rewrites both caps at zero strength in the new faction. A flash that is still running
    /// resumes its fade on the next Update, now encoded with the new faction.
    /// </summary>
    public void SetFaction(BrickFaction updatedFaction)
    {
        faction = updatedFaction;
        ApplyIdleColors();
    }

    public void ApplyVisuals(Sprite capSprite, Material capMaterial)
    {
        ResolveReferences();
        configuredCapSprite = capSprite;
        configuredCapMaterial = capMaterial;
        hasConfiguredVisuals = true;
        ApplyVisualBindings();
    }

    /// <summary>
    /// Only clears the stored assets and the binders' runtime bindings. The next
    /// ApplyVisualBindings call, for example in OnEnable, then takes the address-key path.
    /// </summary>
    public void ClearVisuals()
    {
        configuredCapSprite = null;
        configuredCapMaterial = null;
        hasConfiguredVisuals = false;

        if (leftCapSpriteBinder)
            leftCapSpriteBinder.ClearRuntimeBinding();
        if (rightCapSpriteBinder)
            rightCapSpriteBinder.ClearRuntimeBinding();
        if (leftCapMaterialBinder)
            leftCapMaterialBinder.ClearRuntimeBinding();
        if (rightCapMaterialBinder)
            rightCapMaterialBinder.ClearRuntimeBinding();
    }

    /// <summary>
    /// Hits at or below 0.5 flash the left cap and hits above 0.5 flash the right cap. Beam-center
    /// hits are ignored unless flashCapOnBeamHit is set.
    /// </summary>
    public void PlayImpact(float hitNormalizedX, PaddleImpactKind impactKind)
    {
        if (!effectsEnabled)
            return;

        if (impactKind == PaddleImpactKind.Beam && !flashCapOnBeamHit)
            return;

        var side = hitNormalizedX <= 0.5f ? PaddleCapSide.Left : PaddleCapSide.Right;
        var strength = ResolveFlashStrength(impactKind);
        PlayFlash(side, strength);
    }

    /// <summary>
    /// Turning effects on changes nothing immediately. Turning them off stops both fades and writes
    /// zero strength.
    /// </summary>
    public void SetEffectsEnabled(bool isEnabled)
    {
        effectsEnabled = isEnabled;
        if (effectsEnabled)
            return;

        ResetState();
        ApplyIdleColors();
    }

    /// <summary>
    /// A new hit on a side that is already flashing restarts that side from full strength instead
    /// of adding to it.
    /// </summary>
    private void PlayFlash(PaddleCapSide side, float strength)
    {
        if (side == PaddleCapSide.Left)
        {
            leftElapsed = 0f;
            leftStartStrength = strength;
            ApplyStrength(leftCapRenderer, ref appliedLeftShaderUserValue, strength);
            return;
        }

        rightElapsed = 0f;
        rightStartStrength = strength;
        ApplyStrength(rightCapRenderer, ref appliedRightShaderUserValue, strength);
    }

    /// <summary>
    /// Linear fade from startStrength to 0. With flashDuration 0.08 and deltaTime 0.02, progress is
    /// 0.25, so a start strength of 1.8 becomes 1.35 on that frame.
    /// </summary>
    private void UpdateFlash(SpriteRenderer target, ref uint appliedShaderUserValue, ref float elapsed, float startStrength)
    {
        if (!target)
            return;

        if (elapsed >= flashDuration)
            return;

        elapsed += Time.deltaTime;
        var normalizedProgress = flashDuration > 0f
            ? Mathf.Clamp01(elapsed / flashDuration)
            : 1f;
        var remaining = Mathf.Lerp(startStrength, 0f, normalizedProgress);
        ApplyStrength(target, ref appliedShaderUserValue, remaining);
    }

    private void ApplyStrength(SpriteRenderer target, ref uint appliedShaderUserValue, float strength)
    {
        if (!target)
            return;

        // Strength above PaddleCapVisualStatePacker.MaxHitStrength (4) saturates during encoding,
        // so strengths between 4 and higher values look the same.
        var shaderUserValue = PaddleCapVisualStatePacker.Encode(new PaddleCapVisualState(faction, strength));
        if (shaderUserValue == appliedShaderUserValue)
            return;

        target.SetShaderUserValue(shaderUserValue);

        appliedShaderUserValue = shaderUserValue;
    }

    /// <summary>
    /// PaddleImpactKind.Beam and any other kind fall back to beamHitStrength.
    /// </summary>
    private float ResolveFlashStrength(PaddleImpactKind impactKind)
    {
        return impactKind switch
        {
            PaddleImpactKind.NearCap => nearCapStrength,
            PaddleImpactKind.ExtremeCap => extremeCapStrength,
            _ => beamHitStrength
        };
    }

    private void ApplyIdleColors()
    {
        ApplyStrength(leftCapRenderer, ref appliedLeftShaderUserValue, 0f);
        ApplyStrength(rightCapRenderer, ref appliedRightShaderUserValue, 0f);
    }

    /// <summary>
    /// Binders are fetched lazily from the renderers' own GameObjects and kept once found. Any
    /// binder that is missing is simply skipped.
    /// </summary>
    private void ApplyVisualBindings()
    {
        ApplyCapSize(leftCapRenderer);
        ApplyCapSize(rightCapRenderer);

        if (!leftCapMaterialBinder && leftCapRenderer)
            leftCapMaterialBinder = leftCapRenderer.GetComponent<SpriteRendererMaterialBinder>();
        if (!rightCapMaterialBinder && rightCapRenderer)
            rightCapMaterialBinder = rightCapRenderer.GetComponent<SpriteRendererMaterialBinder>();
        if (!leftCapSpriteBinder && leftCapRenderer)
            leftCapSpriteBinder = leftCapRenderer.GetComponent<SpriteRendererSpriteBinder>();
        if (!rightCapSpriteBinder && rightCapRenderer)
            rightCapSpriteBinder = rightCapRenderer.GetComponent<SpriteRendererSpriteBinder>();

        // Assets passed to ApplyVisuals take priority over the address keys. A null sprite or
        // material leaves that binder's current binding untouched.
        if (hasConfiguredVisuals)
        {
            if (configuredCapMaterial && leftCapMaterialBinder)
                leftCapMaterialBinder.SetMaterial(configuredCapMaterial);
            if (configuredCapMaterial && rightCapMaterialBinder)
                rightCapMaterialBinder.SetMaterial(configuredCapMaterial);
            if (configuredCapSprite && leftCapSpriteBinder)
                leftCapSpriteBinder.SetSprite(configuredCapSprite);
            if (configuredCapSprite && rightCapSpriteBinder)
                rightCapSpriteBinder.SetSprite(configuredCapSprite);
            // The sliced mode and size are written again after the binders have received their
            // sprite and material.
            ApplyCapSize(leftCapRenderer);
            ApplyCapSize(rightCapRenderer);
            return;
        }

        if (leftCapMaterialBinder)
        {
            leftCapMaterialBinder.SetScope(VisualAssetScope.BattlePaddle);
            leftCapMaterialBinder.SetAddress(VisualAssetKeyBuilder.BuildBattlePaddleCapMaterialKey());
        }
        if (rightCapMaterialBinder)
        {
            rightCapMaterialBinder.SetScope(VisualAssetScope.BattlePaddle);
            rightCapMaterialBinder.SetAddress(VisualAssetKeyBuilder.BuildBattlePaddleCapMaterialKey());
        }
        if (leftCapSpriteBinder)
        {
            leftCapSpriteBinder.SetScope(VisualAssetScope.BattlePaddle);
            leftCapSpriteBinder.SetAddress(VisualAssetKeyBuilder.BuildBattlePaddleCapSpriteKey());
        }
        if (rightCapSpriteBinder)
        {
            rightCapSpriteBinder.SetScope(VisualAssetScope.BattlePaddle);
            rightCapSpriteBinder.SetAddress(VisualAssetKeyBuilder.BuildBattlePaddleCapSpriteKey());
        }

        ApplyCapSize(leftCapRenderer);
        ApplyCapSize(rightCapRenderer);
    }

    private static void ApplyCapSize(SpriteRenderer capRenderer)
    {
        if (!capRenderer)
            return;

        capRenderer.drawMode = SpriteDrawMode.Sliced;
        capRenderer.size = CapSpriteSize;
    }

    /// <summary>
    /// Runs only when at least one cap is unassigned. It searches child renderers, including
    /// inactive ones, by case-insensitive name: the first name containing "left" fills the left cap
    /// and the first containing "right" fills the right. The continue stops one renderer from
    /// filling both.
    /// </summary>
    private void ResolveReferences()
    {
        if (leftCapRenderer && rightCapRenderer)
            return;

        var renderers = GetComponentsInChildren<SpriteRenderer>(true);
        foreach (var candidate in renderers)
        {
            if (!candidate)
                continue;

            var lowerName = candidate.name.ToLowerInvariant();
            if (!leftCapRenderer && lowerName.Contains("left"))
            {
                leftCapRenderer = candidate;
                continue;
            }

            if (!rightCapRenderer && lowerName.Contains("right"))
            {
                rightCapRenderer = candidate;
            }
        }
    }

    /// <summary>
    /// Only clears the timers and start strengths. Callers write the resulting zero strength to the
    /// renderers themselves.
    /// </summary>
    private void ResetState()
    {
        leftElapsed = float.MaxValue;
        rightElapsed = float.MaxValue;
        leftStartStrength = 0f;
        rightStartStrength = 0f;
    }
}
