/*
 * Draws one ability's snapshot state through two runtime material copies, a liquid fill and a
 * frame, and optionally exposes a button that asks the local input router to trigger that slot's
 * ability. Each snapshot sets the fill level and colours and decides whether a transition pulse or
 * an Equaliser ripple should start, comparing against the previously stored state. Update then
 * feeds time-based pulse progress to the materials every frame, in the editor as well, so effects
 * animate between snapshots. Button and on-screen-button interactivity is recomputed whenever the
 * binding inputs change.
 */
using UnityEngine;
using UnityEngine.InputSystem.OnScreen;
using UnityEngine.Serialization;
using UnityEngine.UI;

/// <summary>
/// Property IDs are resolved once and reused, so the per-frame material updates do not look
/// properties up by name.
/// </summary>
internal static class WardenAbilityIndicatorShaderIds
{
    internal static readonly int LiquidColor = Shader.PropertyToID("_LiquidColor");
    internal static readonly int FrameColor = Shader.PropertyToID("_FrameColor");
    internal static readonly int EmptyColor = Shader.PropertyToID("_EmptyColor");
    internal static readonly int AccentColor = Shader.PropertyToID("_AccentColor");
    internal static readonly int FillAmount = Shader.PropertyToID("_FillAmount");
    internal static readonly int ContinuousPulseStrength = Shader.PropertyToID("_ContinuousPulseStrength");
    internal static readonly int TransitionPulseProgress = Shader.PropertyToID("_TransitionPulseProgress");
    internal static readonly int TransitionPulseStrength = Shader.PropertyToID("_TransitionPulseStrength");
    internal static readonly int RippleProgress = Shader.PropertyToID("_RippleProgress");
    internal static readonly int RippleStrength = Shader.PropertyToID("_RippleStrength");
    internal static readonly int PulsePhaseOffset = Shader.PropertyToID("_PulsePhaseOffset");
    internal static readonly int AlphaMultiplier = Shader.PropertyToID("_AlphaMultiplier");
    internal static readonly int UseSpriteAlpha = Shader.PropertyToID("_UseSpriteAlpha");
}

/// <summary>
/// Presentation-only HUD component showing one player's ability state from authoritative snapshots,
/// optionally forwarding local activation requests through the local input router.
/// </summary>
[ExecuteAlways]
[DisallowMultipleComponent]
public sealed class WardenAbilityIndicatorView : MonoBehaviour
{
    private const string FillShaderName = "IxleTor/UI Ability Indicator Fill";
    private const string FrameShaderName = "IxleTor/UI Ability Indicator Frame";
    /// <summary>
    /// Both durations are seconds of unscaled time, so the effects run at the same speed whatever
    /// Time.timeScale is.
    /// </summary>
    private const float TransitionPulseDuration = 0.42f;
    private const float RippleDuration = 0.35f;
    /// <summary>
    /// The minimum change in fill between consecutive snapshots that restarts the Equaliser ripple.
    /// </summary>
    private const float FillRippleThreshold = 0.015f;

    [Header("Binding")]
    [SerializeField] private PlayerSlot playerSlot = PlayerSlot.Bottom;
    [SerializeField] private WardenAbilityKind abilityKind = WardenAbilityKind.Missile;
    [SerializeField] private bool bindActivationButton = true;
    [FormerlySerializedAs("orbImage")]
    [SerializeField] private Image fillImage;
    [SerializeField] private Image frameImage;
    [SerializeField] private Image iconImage;
    [SerializeField] private Button activationButton;
    [SerializeField] private OnScreenButton activationOnScreenButton;
    [SerializeField] private LocalInputRouter localInputRouter;

    [Header("Colours")]
    [SerializeField] private Color cooldownColor = new Color(0.31f, 0.35f, 0.39f, 1f);
    [SerializeField] private Color readyColor = new Color(1f, 0.48f, 0.12f, 1f);
    [SerializeField] private Color activeColor = new Color(1f, 0.86f, 0.16f, 1f);
    [SerializeField] private Color emptyColor = new Color(0.08f, 0.1f, 0.12f, 0.82f);
    [SerializeField] private Color accentColor = new Color(1f, 0.97f, 0.65f, 1f);

    [Header("Pulse")]
    [SerializeField, Range(0f, 1.5f)] private float cooldownPulseStrength = 0.08f;
    [SerializeField, Range(0f, 1.5f)] private float readyPulseStrength = 0.75f;
    [SerializeField, Range(0f, 1.5f)] private float activePulseStrength = 0.45f;
    [SerializeField, Range(0f, 1.5f)] private float transitionPulseStrength = 0.95f;
    [SerializeField, Range(0f, 1.5f)] private float equaliserRippleStrength = 0.35f;

    private Material runtimeFillMaterial;
    private Material runtimeFrameMaterial;
    /// <summary>
    /// lastState, hasState and lastFillAmount hold the previous snapshot, so the next one can be
    /// compared against it.
    /// </summary>
    private WardenAbilityState lastState;
    private bool hasState;
    private float lastFillAmount;
    /// <summary>
    /// A negative start time makes ResolveTimedProgress return 1, so no pulse or ripple plays until
    /// one is actually started.
    /// </summary>
    private float transitionPulseStartTime = -100f;
    private float rippleStartTime = -100f;
    private float currentContinuousPulseStrength;
    private bool localActivationAllowed = true;

    public PlayerSlot PlayerSlot => playerSlot;
    public WardenAbilityKind AbilityKind => abilityKind;

    private void Reset()
    {
        // Editor default: the fill image and button are taken from the same GameObject.
        fillImage = GetComponent<Image>();
        activationButton = GetComponent<Button>();
    }

    /// <summary>
    /// Missing references are filled from the same GameObject and the binding is refreshed, so
    /// inspector edits take effect at once.
    /// </summary>
    private void OnValidate()
    {
        if (!fillImage)
        {
            fillImage = GetComponent<Image>();
        }

        if (!activationButton)
        {
            activationButton = GetComponent<Button>();
        }

        if (!activationOnScreenButton)
        {
            activationOnScreenButton = GetComponent<OnScreenButton>();
        }

        RefreshActivationBinding();
    }

    private void OnEnable()
    {
        // Materials must exist before ApplyMissingState writes to them; the indicator starts empty
        // until a snapshot arrives.
        EnsureRuntimeMaterials();
        RefreshActivationBinding();
        ApplyMissingState();
    }

    private void OnDisable()
    {
        if (activationButton)
        {
            // RefreshActivationBinding adds the listener back in OnEnable.
            activationButton.onClick.RemoveListener(HandleActivationClicked);
        }
    }

    private void OnDestroy()
    {
        // The runtime materials are per-instance copies created by this component, so it destroys
        // them.
        DestroyRuntimeMaterial(runtimeFillMaterial);
        DestroyRuntimeMaterial(runtimeFrameMaterial);
    }

    private void Update()
    {
        // Pulse effects depend on elapsed time, so they are updated every frame even when no new
        // snapshot arrives.
        ApplyPulseProperties();
    }

    public void SetDependencies(LocalInputRouter updatedLocalInputRouter)
    {
        localInputRouter = updatedLocalInputRouter;
        RefreshActivationBinding();
    }

    public void SetIconSprite(Sprite iconSprite)
    {
        // A null sprite keeps the current one.
        if (!iconImage || !iconSprite)
        {
            return;
        }

        iconImage.sprite = iconSprite;
        iconImage.preserveAspect = true;
    }

    public void SetLocalActivationAllowed(bool isAllowed)
    {
        localActivationAllowed = isAllowed;
        RefreshActivationBinding();
    }

    public void Configure(PlayerSlot updatedPlayerSlot, WardenAbilityKind updatedAbilityKind)
    {
        playerSlot = updatedPlayerSlot;
        abilityKind = updatedAbilityKind;
        // Clearing hasState stops the first snapshot after a reconfigure from triggering a
        // transition pulse or ripple against the old ability's state.
        hasState = false;
        RefreshActivationBinding();
        ApplyMissingState();
    }

    public void ApplySnapshot(NetworkWardenAbilityState abilityState, DataSessionRules rules)
    {
        EnsureRuntimeMaterials();

        var state = (WardenAbilityState)abilityState.state;
        float fillAmount = WardenAbilityPresentationUtility.ResolveFillAmount(abilityState, rules);
        Color liquidColor = ResolveLiquidColor(state);
        Color frameColor = ResolveFrameColor(liquidColor);

        // The pulse and ripple checks compare against lastState and lastFillAmount, so they must
        // run before those fields are overwritten below.
        ApplyStateChangePulse(state);
        ApplyEqualiserRipple(fillAmount, state);
        currentContinuousPulseStrength = ResolveContinuousPulseStrength(state);

        SetMaterialState(fillAmount, liquidColor, frameColor);
        SetIconState(state);
        lastState = state;
        lastFillAmount = fillAmount;
        hasState = true;
    }

    /// <summary>
    /// lastState is left as it is, but with hasState false the next snapshot will not pulse on a
    /// state change.
    /// </summary>
    public void ApplyMissingState()
    {
        EnsureRuntimeMaterials();

        currentContinuousPulseStrength = 0f;
        SetMaterialState(0f, cooldownColor, ResolveFrameColor(cooldownColor));
        SetIconState(WardenAbilityState.Inactive);
        hasState = false;
        lastFillAmount = 0f;
    }

    private void SetMaterialState(float fillAmount, Color liquidColor, Color frameColor)
    {
        // The materials are written fully transparent when the component is not active and enabled
        // at the moment of the call.
        float alphaMultiplier = isActiveAndEnabled ? 1f : 0f;

        if (runtimeFillMaterial)
        {
            runtimeFillMaterial.SetFloat(WardenAbilityIndicatorShaderIds.FillAmount, Mathf.Clamp01(fillAmount));
            runtimeFillMaterial.SetColor(WardenAbilityIndicatorShaderIds.LiquidColor, liquidColor);
            runtimeFillMaterial.SetColor(WardenAbilityIndicatorShaderIds.EmptyColor, emptyColor);
            runtimeFillMaterial.SetColor(WardenAbilityIndicatorShaderIds.AccentColor, accentColor);
            runtimeFillMaterial.SetFloat(WardenAbilityIndicatorShaderIds.AlphaMultiplier, alphaMultiplier);
            runtimeFillMaterial.SetFloat(WardenAbilityIndicatorShaderIds.UseSpriteAlpha, 1f);
        }

        if (!runtimeFrameMaterial)
        {
            return;
        }

        runtimeFrameMaterial.SetColor(WardenAbilityIndicatorShaderIds.FrameColor, frameColor);
        runtimeFrameMaterial.SetColor(WardenAbilityIndicatorShaderIds.AccentColor, accentColor);
        runtimeFrameMaterial.SetFloat(WardenAbilityIndicatorShaderIds.AlphaMultiplier, alphaMultiplier);
        runtimeFrameMaterial.SetFloat(WardenAbilityIndicatorShaderIds.UseSpriteAlpha, 1f);
        runtimeFrameMaterial.SetFloat(WardenAbilityIndicatorShaderIds.PulsePhaseOffset, 0.17f);
    }

    private void SetIconState(WardenAbilityState state)
    {
        if (!iconImage)
        {
            return;
        }

        // Ready shows a white icon, Active uses activeColor, and any other state gets a fixed
        // muted grey-blue.
        Color iconColor = state switch
        {
            WardenAbilityState.Ready => Color.white,
            WardenAbilityState.Active => activeColor,
            _ => new Color(0.62f, 0.68f, 0.74f, 0.88f)
        };

        iconImage.color = iconColor;
    }

    private Color ResolveLiquidColor(WardenAbilityState state)
    {
        // Equaliser has no distinct ready colour: it shows activeColor only while Active and
        // cooldownColor otherwise.
        if (abilityKind == WardenAbilityKind.Equaliser)
        {
            return state == WardenAbilityState.Active ? activeColor : cooldownColor;
        }

        return state switch
        {
            WardenAbilityState.Ready => readyColor,
            WardenAbilityState.Active => activeColor,
            _ => cooldownColor
        };
    }

    private Color ResolveFrameColor(Color liquidColor)
    {
        // The frame sits 45% of the way from near-black to the liquid colour, keeping the liquid's
        // alpha; with the default readyColor this gives about (0.46, 0.23, 0.07, 1).
        Color darkFrame = new Color(0.02f, 0.025f, 0.03f, liquidColor.a);
        return Color.Lerp(darkFrame, liquidColor, 0.45f);
    }

    private float ResolveContinuousPulseStrength(WardenAbilityState state)
    {
        if (abilityKind == WardenAbilityKind.Equaliser)
        {
            // Equaliser pulses only while Active, at 55% of activePulseStrength, which is about
            // 0.25 with the default 0.45.
            return state == WardenAbilityState.Active ? activePulseStrength * 0.55f : 0f;
        }

        return state switch
        {
            WardenAbilityState.Active => activePulseStrength,
            WardenAbilityState.Ready => readyPulseStrength,
            WardenAbilityState.Cooldown => cooldownPulseStrength,
            _ => 0f
        };
    }

    private void ApplyStateChangePulse(WardenAbilityState state)
    {
        // A pulse starts only when a state change is seen between two consecutive snapshots, never
        // on the first snapshot after a missing state or a reconfigure.
        if (!hasState || state == lastState)
        {
            return;
        }

        transitionPulseStartTime = Time.unscaledTime;
    }

    private void ApplyEqualiserRipple(float fillAmount, WardenAbilityState state)
    {
        if (!hasState || abilityKind != WardenAbilityKind.Equaliser || state != WardenAbilityState.Active)
        {
            return;
        }

        // A fill change from 0.40 to 0.42 (0.02) restarts the ripple, but a change from 0.40 to
        // 0.41 (0.01) does not.
        if (Mathf.Abs(fillAmount - lastFillAmount) >= FillRippleThreshold)
        {
            rippleStartTime = Time.unscaledTime;
        }
    }

    private void ApplyPulseProperties()
    {
        if (!runtimeFillMaterial && !runtimeFrameMaterial)
        {
            return;
        }

        float transitionPulseProgress = ResolveTimedProgress(transitionPulseStartTime, TransitionPulseDuration);
        float rippleProgress = ResolveTimedProgress(rippleStartTime, RippleDuration);

        if (runtimeFillMaterial)
        {
            runtimeFillMaterial.SetFloat(WardenAbilityIndicatorShaderIds.ContinuousPulseStrength, currentContinuousPulseStrength);
            runtimeFillMaterial.SetFloat(WardenAbilityIndicatorShaderIds.RippleProgress, rippleProgress);
            // Each effect's strength is zeroed once its progress reaches 1, so a finished effect
            // leaves nothing on screen.
            runtimeFillMaterial.SetFloat(WardenAbilityIndicatorShaderIds.RippleStrength, rippleProgress < 1f ? equaliserRippleStrength : 0f);
        }

        if (!runtimeFrameMaterial)
        {
            return;
        }

        // The frame carries a slightly weaker continuous pulse, at 85% of the fill's strength.
        runtimeFrameMaterial.SetFloat(WardenAbilityIndicatorShaderIds.ContinuousPulseStrength, currentContinuousPulseStrength * 0.85f);
        runtimeFrameMaterial.SetFloat(WardenAbilityIndicatorShaderIds.TransitionPulseProgress, transitionPulseProgress);
        runtimeFrameMaterial.SetFloat(WardenAbilityIndicatorShaderIds.TransitionPulseStrength, transitionPulseProgress < 1f ? transitionPulseStrength : 0f);
    }

    /// <summary>
    /// Returns elapsed unscaled time as a fraction of the duration, clamped to 0..1. For example, a
    /// start at 10.0 s read at 10.21 s with a duration of 0.42 gives 0.5. A negative start time or
    /// a non-positive duration returns 1, which means finished.
    /// </summary>
    private static float ResolveTimedProgress(float startTime, float duration)
    {
        if (startTime < 0f || duration <= 0f)
        {
            return 1f;
        }

        return Mathf.Clamp01((Time.unscaledTime - startTime) / duration);
    }

    private void EnsureRuntimeMaterials()
    {
        runtimeFillMaterial = EnsureRuntimeMaterial(fillImage, runtimeFillMaterial, FillShaderName, "Fill");
        runtimeFrameMaterial = EnsureRuntimeMaterial(frameImage, runtimeFrameMaterial, FrameShaderName, "Frame");
    }

    /// <summary>
    /// An existing material is returned unchanged, and so is null when there is no image. If the
    /// image's current material already uses the requested shader, it is cloned so its settings are
    /// kept; otherwise a new material is built from Shader.Find. If the shader cannot be found, the
    /// image is left untouched and later calls try again.
    /// </summary>
    private Material EnsureRuntimeMaterial(Image targetImage, Material currentMaterial, string shaderName, string materialSuffix)
    {
        if (currentMaterial || !targetImage)
        {
            return currentMaterial;
        }

        Material sourceMaterial = targetImage.material;
        Material runtimeMaterial;
        if (sourceMaterial && sourceMaterial.shader && sourceMaterial.shader.name == shaderName)
        {
            runtimeMaterial = new Material(sourceMaterial);
        }
        else
        {
            Shader shader = Shader.Find(shaderName);
            if (!shader)
            {
                return currentMaterial;
            }

            runtimeMaterial = new Material(shader);
        }

        runtimeMaterial.name = name + " Ability Indicator " + materialSuffix + " Material";
        // DontSave keeps the runtime copy out of saved scenes, and assigning it to the image means
        // property changes never reach the shared material asset.
        runtimeMaterial.hideFlags = HideFlags.DontSave;
        targetImage.material = runtimeMaterial;
        return runtimeMaterial;
    }

    private static void DestroyRuntimeMaterial(Material material)
    {
        if (!material)
        {
            return;
        }

        // Destroy cannot be used in edit mode, where this component also runs, so DestroyImmediate
        // is used there.
        if (Application.isPlaying)
        {
            Destroy(material);
        }
        else
        {
            DestroyImmediate(material);
        }
    }

    private void RefreshActivationBinding()
    {
        if (activationButton)
        {
            // The listener is always removed first, so repeated refreshes never register it twice;
            // it is added back only when activation is allowed.
            activationButton.onClick.RemoveListener(HandleActivationClicked);
        }

        bool canActivate = CanRequestActivation();
        if (activationButton)
        {
            activationButton.interactable = canActivate;
            if (canActivate)
            {
                activationButton.onClick.AddListener(HandleActivationClicked);
            }
        }

        if (activationOnScreenButton)
        {
            activationOnScreenButton.enabled = canActivate;
        }
    }

    private void HandleActivationClicked()
    {
        // The check is repeated here because the router may be unset, and allowance may change
        // between binding and the click.
        if (!localInputRouter || !CanRequestActivation())
        {
            return;
        }

        localInputRouter.TriggerAbility(playerSlot);
    }

    private bool CanRequestActivation()
    {
        // None and Equaliser can never be requested, whatever the flags say.
        return bindActivationButton
            && localActivationAllowed
            && abilityKind != WardenAbilityKind.None
            && abilityKind != WardenAbilityKind.Equaliser;
    }
}
