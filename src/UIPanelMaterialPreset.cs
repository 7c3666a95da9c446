/*
 * Stores one full set of colour, strength, scroll-speed, state and pulse values for a UI panel
 * material as a Unity asset, and moves those values between the asset and a Material. Six
 * context-menu commands each build a PresetValues struct from hard-coded numbers and hand it to
 * ApplyValues, which overwrites every serialized field at once. ApplyTo pushes the stored values
 * onto a material under the keys in UIPanelShaderIds, and ApplyFrom reads the same keys back into
 * the fields, so the two mirror each other. The field list is repeated in the struct, ApplyValues,
 * each preset builder, ApplyTo and ApplyFrom, and a new property has to be added in all of them.
 */
using UnityEngine;

/// <summary>
/// CreateAssetMenu adds an entry to the editor's create menu that makes a new asset of this type
/// under the given default file name.
/// </summary>
[CreateAssetMenu(
    menuName = "IxleTor/UI Panel Material Preset",
    fileName = "UI_Panel_MaterialPreset")]
public sealed class UIPanelMaterialPreset : ScriptableObject
{
    /// <summary>
    /// The field initializers hold the same values as CreateGenericPanelValues, so a freshly
    /// created asset starts out equal to the generic preset; keep the two in step when changing
    /// either. Colours are declared as Color but written as Color32, which converts each byte by
    /// dividing by 255, so alpha 255 becomes 1.0.
    /// </summary>
    [Header("Core Colours")]
    [SerializeField]
    private Color frameColor = new Color32(17, 24, 35, 255);

    [SerializeField]
    private Color bracketColor = new Color32(14, 17, 20, 255);

    /// <summary>
    /// glassColor carries its own alpha (115/255 ≈ 0.45) apart from glassOpacity (0.35); both are
    /// sent to the material as separate properties, and this class never combines them.
    /// </summary>
    [SerializeField]
    private Color glassColor = new Color32(20, 38, 58, 115);

    [SerializeField]
    private Color detailColor = new Color32(140, 207, 255, 255);

    [SerializeField]
    private Color occlusionColor = new Color32(0, 0, 0, 255);

    /// <summary>
    /// warningGlowColor holds the same value in the field default and in all six presets, so only
    /// hand editing or ApplyFrom gives it anything else.
    /// </summary>
    [Header("Glow Colours")]
    [SerializeField]
    private Color innerGlowColor = new Color32(117, 232, 255, 255);

    [SerializeField]
    private Color outerGlowColor = new Color32(117, 232, 255, 255);

    [SerializeField]
    private Color bracketLightColor = new Color32(155, 92, 255, 255);

    [SerializeField]
    private Color warningGlowColor = new Color32(255, 184, 74, 255);

    /// <summary>
    /// Range attributes only limit the inspector sliders; ApplyValues and ApplyFrom assign whatever
    /// they are given, so a material holding 5.0 for frameStrength is stored here as 5.0 despite
    /// the 0 to 3 slider.
    /// </summary>
    [Header("Strengths")]
    [Range(0.0f, 3.0f)]
    [SerializeField]
    private float frameStrength = 1.0f;

    [Range(0.0f, 3.0f)]
    [SerializeField]
    private float bracketStrength = 1.0f;

    [Range(0.0f, 1.0f)]
    [SerializeField]
    private float glassOpacity = 0.35f;

    /// <summary>
    /// Glow and bracket-light strengths allow up to 8, while frame and bracket stop at 3 and
    /// glassOpacity at 1; the presets stay well inside these, the largest being innerGlowStrength
    /// 2.2 in the warning preset.
    /// </summary>
    [Range(0.0f, 8.0f)]
    [SerializeField]
    private float innerGlowStrength = 1.2f;

    [Range(0.0f, 8.0f)]
    [SerializeField]
    private float outerGlowStrength = 0.4f;

    [Range(0.0f, 8.0f)]
    [SerializeField]
    private float bracketLightStrength = 1.2f;

    [Range(0.0f, 4.0f)]
    [SerializeField]
    private float circuitStrength = 0.25f;

    [Range(0.0f, 4.0f)]
    [SerializeField]
    private float gridStrength = 0.18f;

    [Range(0.0f, 4.0f)]
    [SerializeField]
    private float scanlineStrength = 0.12f;

    [Range(0.0f, 4.0f)]
    [SerializeField]
    private float noiseStrength = 0.10f;

    [Range(0.0f, 2.0f)]
    [SerializeField]
    private float occlusionStrength = 0.65f;

    [Range(0.0f, 1.0f)]
    [SerializeField]
    private float alphaMultiplier = 1.0f;

    /// <summary>
    /// The scroll speeds have no Range, so negative values are accepted; the two circuit speeds
    /// start at 0 through the float default rather than an initializer.
    /// </summary>
    [Header("Animation")]
    [SerializeField]
    private float circuitScrollSpeedX;

    [SerializeField]
    private float circuitScrollSpeedY;

    [SerializeField]
    private float scanlineScrollSpeed = 0.025f;

    [SerializeField]
    private float noiseScrollSpeedX = 0.006f;

    [SerializeField]
    private float noiseScrollSpeedY = 0.003f;

    /// <summary>
    /// The state fields are 0 to 1 floats rather than booleans and are sent to the material
    /// unchanged; every preset leaves them at 0 except the warning preset, which sets warning to 1.
    /// </summary>
    [Header("State Baseline")]
    [Range(0.0f, 1.0f)]
    [SerializeField]
    private float selected;

    [Range(0.0f, 1.0f)]
    [SerializeField]
    private float pressed;

    [Range(0.0f, 1.0f)]
    [SerializeField]
    private float disabled;

    [Range(0.0f, 1.0f)]
    [SerializeField]
    private float warning;

    /// <summary>
    /// pulseStrength is 0 in the field default and in every preset, so pulseProgress and pulseWidth
    /// are stored and sent but paired with zero strength unless someone edits it.
    /// </summary>
    [Header("Pulse Baseline")]
    [Range(0.0f, 1.0f)]
    [SerializeField]
    private float pulseProgress;

    [Range(0.0f, 8.0f)]
    [SerializeField]
    private float pulseStrength;

    /// <summary>
    /// pulseWidth is the only field whose slider excludes 0 (minimum 0.001); a preset that left it
    /// out of its initializer would get the struct default of 0, below this range.
    /// </summary>
    [Range(0.001f, 0.5f)]
    [SerializeField]
    private float pulseWidth = 0.08f;

    /// <summary>
    /// Held as a bool here but carried as a float on the material: ApplyTo writes 1 or 0, and
    /// ApplyFrom treats anything above 0.5 as true.
    /// </summary>
    [Header("Sprite Alpha")]
    [SerializeField]
    private bool useSpriteAlpha;

    /// <summary>
    /// Each context-menu entry appears in the inspector menu for this asset and replaces all
    /// serialized fields with a fixed preset, overwriting current edits rather than merging with
    /// them.
    /// </summary>
    [ContextMenu("Load Generic Panel")]
    private void LoadGenericPanel()
    {
        // The builders are static and return a new struct on every call, so editing the asset
        // never changes what a later Load command writes.
        ApplyValues(CreateGenericPanelValues());
    }

    [ContextMenu("Load Pause Panel")]
    private void LoadPausePanel()
    {
        ApplyValues(CreatePausePanelValues());
    }

    [ContextMenu("Load Settings Panel")]
    private void LoadSettingsPanel()
    {
        ApplyValues(CreateSettingsPanelValues());
    }

    [ContextMenu("Load Warning Panel")]
    private void LoadWarningPanel()
    {
        ApplyValues(CreateWarningPanelValues());
    }

    [ContextMenu("Load HUD Strip")]
    private void LoadHudStrip()
    {
        ApplyValues(CreateHudStripValues());
    }

    [ContextMenu("Load Popup Panel")]
    private void LoadPopupPanel()
    {
        ApplyValues(CreatePopupPanelValues());
    }

    /// <summary>
    /// Copies every member of the struct into the serialized field of the same name, 34 in all, so
    /// a preset fully defines the asset and nothing from its earlier state survives. No assignment
    /// reads another field, so the order of these lines does not matter.
    /// </summary>
    private void ApplyValues(PresetValues values)
    {
        frameColor = values.frameColor;
        bracketColor = values.bracketColor;
        glassColor = values.glassColor;
        detailColor = values.detailColor;
        occlusionColor = values.occlusionColor;

        innerGlowColor = values.innerGlowColor;
        outerGlowColor = values.outerGlowColor;
        bracketLightColor = values.bracketLightColor;
        warningGlowColor = values.warningGlowColor;

        frameStrength = values.frameStrength;
        bracketStrength = values.bracketStrength;
        glassOpacity = values.glassOpacity;
        innerGlowStrength = values.innerGlowStrength;
        outerGlowStrength = values.outerGlowStrength;
        bracketLightStrength = values.bracketLightStrength;
        circuitStrength = values.circuitStrength;
        gridStrength = values.gridStrength;
        scanlineStrength = values.scanlineStrength;
        noiseStrength = values.noiseStrength;
        occlusionStrength = values.occlusionStrength;
        alphaMultiplier = values.alphaMultiplier;

        circuitScrollSpeedX = values.circuitScrollSpeedX;
        circuitScrollSpeedY = values.circuitScrollSpeedY;
        scanlineScrollSpeed = values.scanlineScrollSpeed;
        noiseScrollSpeedX = values.noiseScrollSpeedX;
        noiseScrollSpeedY = values.noiseScrollSpeedY;

        selected = values.selected;
        pressed = values.pressed;
        disabled = values.disabled;
        warning = values.warning;

        pulseProgress = values.pulseProgress;
        pulseStrength = values.pulseStrength;
        pulseWidth = values.pulseWidth;

        useSpriteAlpha = values.useSpriteAlpha;
    }

    /// <summary>
    /// Same numbers as the field initializers; the other builders vary from this baseline, for
    /// example Pause raises glassOpacity from 0.35 to 0.55 and glass alpha from 115 to 204 (0.8).
    /// </summary>
    private static PresetValues CreateGenericPanelValues()
    {
        return new PresetValues
        {
            frameColor = new Color32(17, 24, 35, 255),
            bracketColor = new Color32(14, 17, 20, 255),
            glassColor = new Color32(20, 38, 58, 115),
            detailColor = new Color32(140, 207, 255, 255),
            occlusionColor = new Color32(0, 0, 0, 255),

            innerGlowColor = new Color32(117, 232, 255, 255),
            outerGlowColor = new Color32(117, 232, 255, 255),
            bracketLightColor = new Color32(155, 92, 255, 255),
            warningGlowColor = new Color32(255, 184, 74, 255),

            frameStrength = 1.0f,
            bracketStrength = 1.0f,
            glassOpacity = 0.35f,
            innerGlowStrength = 1.2f,
            outerGlowStrength = 0.4f,
            bracketLightStrength = 1.2f,
            circuitStrength = 0.25f,
            gridStrength = 0.18f,
            scanlineStrength = 0.12f,
            noiseStrength = 0.10f,
            occlusionStrength = 0.65f,
            alphaMultiplier = 1.0f,

            circuitScrollSpeedX = 0.0f,
            circuitScrollSpeedY = 0.0f,
            scanlineScrollSpeed = 0.025f,
            noiseScrollSpeedX = 0.006f,
            noiseScrollSpeedY = 0.003f,

            selected = 0.0f,
            pressed = 0.0f,
            disabled = 0.0f,
            warning = 0.0f,

            pulseProgress = 0.0f,
            pulseStrength = 0.0f,
            pulseWidth = 0.08f,

            useSpriteAlpha = false
        };
    }

    /// <summary>
    /// Inner glow takes the value the generic set uses for bracketLightColor, glass is more opaque,
    /// and scanlines are both stronger (0.25 against 0.12) and faster (0.035 against 0.025) than in
    /// the generic set.
    /// </summary>
    private static PresetValues CreatePausePanelValues()
    {
        return new PresetValues
        {
            frameColor = new Color32(17, 24, 35, 255),
            bracketColor = new Color32(11, 14, 19, 255),
            glassColor = new Color32(16, 28, 46, 204),
            detailColor = new Color32(140, 207, 255, 255),
            occlusionColor = new Color32(0, 0, 0, 255),

            innerGlowColor = new Color32(155, 92, 255, 255),
            outerGlowColor = new Color32(117, 232, 255, 255),
            bracketLightColor = new Color32(192, 140, 255, 255),
            warningGlowColor = new Color32(255, 184, 74, 255),

            frameStrength = 1.1f,
            bracketStrength = 1.15f,
            glassOpacity = 0.55f,
            innerGlowStrength = 1.8f,
            outerGlowStrength = 0.8f,
            bracketLightStrength = 1.5f,
            circuitStrength = 0.20f,
            gridStrength = 0.12f,
            scanlineStrength = 0.25f,
            noiseStrength = 0.14f,
            occlusionStrength = 0.8f,
            alphaMultiplier = 1.0f,

            circuitScrollSpeedX = 0.0f,
            circuitScrollSpeedY = 0.0f,
            scanlineScrollSpeed = 0.035f,
            noiseScrollSpeedX = 0.004f,
            noiseScrollSpeedY = 0.002f,

            selected = 0.0f,
            pressed = 0.0f,
            disabled = 0.0f,
            warning = 0.0f,

            pulseProgress = 0.0f,
            pulseStrength = 0.0f,
            pulseWidth = 0.08f,

            useSpriteAlpha = false
        };
    }

    /// <summary>
    /// Keeps every generic colour except glass alpha, which rises to 153 (0.6), and mostly lowers
    /// strengths and scroll speeds, for example circuitStrength 0.15 against 0.25 and
    /// scanlineScrollSpeed 0.018 against 0.025.
    /// </summary>
    private static PresetValues CreateSettingsPanelValues()
    {
        return new PresetValues
        {
            frameColor = new Color32(17, 24, 35, 255),
            bracketColor = new Color32(14, 17, 20, 255),
            glassColor = new Color32(20, 38, 58, 153),
            detailColor = new Color32(140, 207, 255, 255),
            occlusionColor = new Color32(0, 0, 0, 255),

            innerGlowColor = new Color32(117, 232, 255, 255),
            outerGlowColor = new Color32(117, 232, 255, 255),
            bracketLightColor = new Color32(155, 92, 255, 255),
            warningGlowColor = new Color32(255, 184, 74, 255),

            frameStrength = 1.0f,
            bracketStrength = 1.0f,
            glassOpacity = 0.45f,
            innerGlowStrength = 1.1f,
            outerGlowStrength = 0.35f,
            bracketLightStrength = 1.0f,
            circuitStrength = 0.15f,
            gridStrength = 0.16f,
            scanlineStrength = 0.08f,
            noiseStrength = 0.10f,
            occlusionStrength = 0.65f,
            alphaMultiplier = 1.0f,

            circuitScrollSpeedX = 0.0f,
            circuitScrollSpeedY = 0.0f,
            scanlineScrollSpeed = 0.018f,
            noiseScrollSpeedX = 0.004f,
            noiseScrollSpeedY = 0.002f,

            selected = 0.0f,
            pressed = 0.0f,
            disabled = 0.0f,
            warning = 0.0f,

            pulseProgress = 0.0f,
            pulseStrength = 0.0f,
            pulseWidth = 0.08f,

            useSpriteAlpha = false
        };
    }

    /// <summary>
    /// The only builder that sets a non-zero state value (warning = 1). detailColor and all four
    /// glow colours share one value, which is also the warningGlowColor used by every other preset,
    /// and occlusionStrength reaches 0.9, the highest of the six.
    /// </summary>
    private static PresetValues CreateWarningPanelValues()
    {
        return new PresetValues
        {
            frameColor = new Color32(21, 17, 11, 255),
            bracketColor = new Color32(20, 16, 10, 255),
            glassColor = new Color32(36, 24, 15, 204),
            detailColor = new Color32(255, 184, 74, 255),
            occlusionColor = new Color32(0, 0, 0, 255),

            innerGlowColor = new Color32(255, 184, 74, 255),
            outerGlowColor = new Color32(255, 184, 74, 255),
            bracketLightColor = new Color32(255, 184, 74, 255),
            warningGlowColor = new Color32(255, 184, 74, 255),

            frameStrength = 1.2f,
            bracketStrength = 1.2f,
            glassOpacity = 0.55f,
            innerGlowStrength = 2.2f,
            outerGlowStrength = 0.9f,
            bracketLightStrength = 1.8f,
            circuitStrength = 0.10f,
            gridStrength = 0.08f,
            scanlineStrength = 0.15f,
            noiseStrength = 0.12f,
            occlusionStrength = 0.9f,
            alphaMultiplier = 1.0f,

            circuitScrollSpeedX = 0.0f,
            circuitScrollSpeedY = 0.0f,
            scanlineScrollSpeed = 0.03f,
            noiseScrollSpeedX = 0.005f,
            noiseScrollSpeedY = 0.002f,

            selected = 0.0f,
            pressed = 0.0f,
            disabled = 0.0f,
            warning = 1.0f,

            pulseProgress = 0.0f,
            pulseStrength = 0.0f,
            pulseWidth = 0.08f,

            useSpriteAlpha = false
        };
    }

    /// <summary>
    /// The only builder with a non-zero circuit scroll (0.006 on X) and with alphaMultiplier below
    /// 1 (0.9); glassOpacity drops to 0.22 and glass alpha to 102 (0.4), the lowest of the six on
    /// both counts.
    /// </summary>
    private static PresetValues CreateHudStripValues()
    {
        return new PresetValues
        {
            frameColor = new Color32(15, 23, 32, 255),
            bracketColor = new Color32(11, 14, 19, 255),
            glassColor = new Color32(16, 32, 51, 102),
            detailColor = new Color32(140, 207, 255, 255),
            occlusionColor = new Color32(0, 0, 0, 255),

            innerGlowColor = new Color32(117, 232, 255, 255),
            outerGlowColor = new Color32(117, 232, 255, 255),
            bracketLightColor = new Color32(155, 92, 255, 255),
            warningGlowColor = new Color32(255, 184, 74, 255),

            frameStrength = 0.90f,
            bracketStrength = 0.85f,
            glassOpacity = 0.22f,
            innerGlowStrength = 1.6f,
            outerGlowStrength = 0.25f,
            bracketLightStrength = 1.1f,
            circuitStrength = 0.35f,
            gridStrength = 0.12f,
            scanlineStrength = 0.05f,
            noiseStrength = 0.06f,
            occlusionStrength = 0.45f,
            alphaMultiplier = 0.9f,

            circuitScrollSpeedX = 0.006f,
            circuitScrollSpeedY = 0.0f,
            scanlineScrollSpeed = 0.012f,
            noiseScrollSpeedX = 0.003f,
            noiseScrollSpeedY = 0.001f,

            selected = 0.0f,
            pressed = 0.0f,
            disabled = 0.0f,
            warning = 0.0f,

            pulseProgress = 0.0f,
            pulseStrength = 0.0f,
            pulseWidth = 0.08f,

            useSpriteAlpha = false
        };
    }

    /// <summary>
    /// Inner glow keeps the generic value while outer glow takes the generic bracketLightColor
    /// value, and the bracket light reuses the Pause preset's bracket light value with strengths of
    /// 1.25 for brackets and 1.6 for their light.
    /// </summary>
    private static PresetValues CreatePopupPanelValues()
    {
        return new PresetValues
        {
            frameColor = new Color32(17, 24, 35, 255),
            bracketColor = new Color32(10, 13, 18, 255),
            glassColor = new Color32(16, 28, 46, 179),
            detailColor = new Color32(140, 207, 255, 255),
            occlusionColor = new Color32(0, 0, 0, 255),

            innerGlowColor = new Color32(117, 232, 255, 255),
            outerGlowColor = new Color32(155, 92, 255, 255),
            bracketLightColor = new Color32(192, 140, 255, 255),
            warningGlowColor = new Color32(255, 184, 74, 255),

            frameStrength = 1.15f,
            bracketStrength = 1.25f,
            glassOpacity = 0.5f,
            innerGlowStrength = 1.6f,
            outerGlowStrength = 0.65f,
            bracketLightStrength = 1.6f,
            circuitStrength = 0.12f,
            gridStrength = 0.10f,
            scanlineStrength = 0.10f,
            noiseStrength = 0.12f,
            occlusionStrength = 0.85f,
            alphaMultiplier = 1.0f,

            circuitScrollSpeedX = 0.0f,
            circuitScrollSpeedY = 0.0f,
            scanlineScrollSpeed = 0.02f,
            noiseScrollSpeedX = 0.004f,
            noiseScrollSpeedY = 0.002f,

            selected = 0.0f,
            pressed = 0.0f,
            disabled = 0.0f,
            warning = 0.0f,

            pulseProgress = 0.0f,
            pulseStrength = 0.0f,
            pulseWidth = 0.08f,

            useSpriteAlpha = false
        };
    }

    /// <summary>
    /// Writes all 34 stored values onto the given material under the UIPanelShaderIds keys, nine
    /// colours and then 25 floats. The changes land on that Material object, so every graphic or
    /// renderer drawing with the same instance shows them.
    /// </summary>
    public void ApplyTo(Material material)
    {
        // Unity's bool conversion for objects is false both for a null reference and for a
        // destroyed material, so either case returns before any property is set.
        if (!material)
        {
            return;
        }

        material.SetColor(
            UIPanelShaderIds.FrameColor,
            frameColor);

        material.SetColor(
            UIPanelShaderIds.BracketColor,
            bracketColor);

        material.SetColor(
            UIPanelShaderIds.GlassColor,
            glassColor);

        material.SetColor(
            UIPanelShaderIds.DetailColor,
            detailColor);

        material.SetColor(
            UIPanelShaderIds.OcclusionColor,
            occlusionColor);

        material.SetColor(
            UIPanelShaderIds.InnerGlowColor,
            innerGlowColor);

        material.SetColor(
            UIPanelShaderIds.OuterGlowColor,
            outerGlowColor);

        material.SetColor(
            UIPanelShaderIds.BracketLightColor,
            bracketLightColor);

        material.SetColor(
            UIPanelShaderIds.WarningGlowColor,
            warningGlowColor);

        // The floats follow in the same order as the fields: strengths, scroll speeds, state,
        // pulse and finally the flag; ApplyFrom reads them in that order too, which makes the two
        // methods easy to compare line by line, though neither depends on the order.
        material.SetFloat(
            UIPanelShaderIds.FrameStrength,
            frameStrength);

        material.SetFloat(
            UIPanelShaderIds.BracketStrength,
            bracketStrength);

        material.SetFloat(
            UIPanelShaderIds.GlassOpacity,
            glassOpacity);

        material.SetFloat(
            UIPanelShaderIds.InnerGlowStrength,
            innerGlowStrength);

        material.SetFloat(
            UIPanelShaderIds.OuterGlowStrength,
            outerGlowStrength);

        material.SetFloat(
            UIPanelShaderIds.BracketLightStrength,
            bracketLightStrength);

        material.SetFloat(
            UIPanelShaderIds.CircuitStrength,
            circuitStrength);

        material.SetFloat(
            UIPanelShaderIds.GridStrength,
            gridStrength);

        material.SetFloat(
            UIPanelShaderIds.ScanlineStrength,
            scanlineStrength);

        material.SetFloat(
            UIPanelShaderIds.NoiseStrength,
            noiseStrength);

        material.SetFloat(
            UIPanelShaderIds.OcclusionStrength,
            occlusionStrength);

        material.SetFloat(
            UIPanelShaderIds.AlphaMultiplier,
            alphaMultiplier);

        material.SetFloat(
            UIPanelShaderIds.CircuitScrollSpeedX,
            circuitScrollSpeedX);

        material.SetFloat(
            UIPanelShaderIds.CircuitScrollSpeedY,
            circuitScrollSpeedY);

        material.SetFloat(
            UIPanelShaderIds.ScanlineScrollSpeed,
            scanlineScrollSpeed);

        material.SetFloat(
            UIPanelShaderIds.NoiseScrollSpeedX,
            noiseScrollSpeedX);

        material.SetFloat(
            UIPanelShaderIds.NoiseScrollSpeedY,
            noiseScrollSpeedY);

        material.SetFloat(
            UIPanelShaderIds.Selected,
            selected);

        material.SetFloat(
            UIPanelShaderIds.Pressed,
            pressed);

        material.SetFloat(
            UIPanelShaderIds.Disabled,
            disabled);

        material.SetFloat(
            UIPanelShaderIds.Warning,
            warning);

        material.SetFloat(
            UIPanelShaderIds.PulseProgress,
            pulseProgress);

        material.SetFloat(
            UIPanelShaderIds.PulseStrength,
            pulseStrength);

        material.SetFloat(
            UIPanelShaderIds.PulseWidth,
            pulseWidth);

        // The flag is sent as 1.0 or 0.0, two values that ApplyFrom's 0.5 threshold maps back to
        // the same bool.
        material.SetFloat(
            UIPanelShaderIds.UseSpriteAlpha,
            useSpriteAlpha ? 1.0f : 0.0f);
    }

    /// <summary>
    /// The reverse of ApplyTo: overwrites every serialized field with what the material currently
    /// holds under the same keys, so values tuned on a material can be captured into this asset. No
    /// Range limits are applied here, so out-of-range material values are stored exactly as read.
    /// </summary>
    public void ApplyFrom(Material material)
    {
        // Same null-or-destroyed guard as ApplyTo; on that path the asset keeps all its current
        // values.
        if (!material)
        {
            return;
        }

        frameColor = material.GetColor(
            UIPanelShaderIds.FrameColor);

        bracketColor = material.GetColor(
            UIPanelShaderIds.BracketColor);

        glassColor = material.GetColor(
            UIPanelShaderIds.GlassColor);

        detailColor = material.GetColor(
            UIPanelShaderIds.DetailColor);

        occlusionColor = material.GetColor(
            UIPanelShaderIds.OcclusionColor);

        innerGlowColor = material.GetColor(
            UIPanelShaderIds.InnerGlowColor);

        outerGlowColor = material.GetColor(
            UIPanelShaderIds.OuterGlowColor);

        bracketLightColor = material.GetColor(
            UIPanelShaderIds.BracketLightColor);

        warningGlowColor = material.GetColor(
            UIPanelShaderIds.WarningGlowColor);

        frameStrength = material.GetFloat(
            UIPanelShaderIds.FrameStrength);

        bracketStrength = material.GetFloat(
            UIPanelShaderIds.BracketStrength);

        glassOpacity = material.GetFloat(
            UIPanelShaderIds.GlassOpacity);

        innerGlowStrength = material.GetFloat(
            UIPanelShaderIds.InnerGlowStrength);

        outerGlowStrength = material.GetFloat(
            UIPanelShaderIds.OuterGlowStrength);

        bracketLightStrength = material.GetFloat(
            UIPanelShaderIds.BracketLightStrength);

        circuitStrength = material.GetFloat(
            UIPanelShaderIds.CircuitStrength);

        gridStrength = material.GetFloat(
            UIPanelShaderIds.GridStrength);

        scanlineStrength = material.GetFloat(
            UIPanelShaderIds.ScanlineStrength);

        noiseStrength = material.GetFloat(
            UIPanelShaderIds.NoiseStrength);

        occlusionStrength = material.GetFloat(
            UIPanelShaderIds.OcclusionStrength);

        alphaMultiplier = material.GetFloat(
            UIPanelShaderIds.AlphaMultiplier);

        circuitScrollSpeedX = material.GetFloat(
            UIPanelShaderIds.CircuitScrollSpeedX);

        circuitScrollSpeedY = material.GetFloat(
            UIPanelShaderIds.CircuitScrollSpeedY);

        scanlineScrollSpeed = material.GetFloat(
            UIPanelShaderIds.ScanlineScrollSpeed);

        noiseScrollSpeedX = material.GetFloat(
            UIPanelShaderIds.NoiseScrollSpeedX);

        noiseScrollSpeedY = material.GetFloat(
            UIPanelShaderIds.NoiseScrollSpeedY);

        selected = material.GetFloat(
            UIPanelShaderIds.Selected);

        pressed = material.GetFloat(
            UIPanelShaderIds.Pressed);

        disabled = material.GetFloat(
            UIPanelShaderIds.Disabled);

        warning = material.GetFloat(
            UIPanelShaderIds.Warning);

        pulseProgress = material.GetFloat(
            UIPanelShaderIds.PulseProgress);

        pulseStrength = material.GetFloat(
            UIPanelShaderIds.PulseStrength);

        pulseWidth = material.GetFloat(
            UIPanelShaderIds.PulseWidth);

        // The 0.5 threshold returns any value written by ApplyTo to the same bool and rounds
        // others: 0.4 reads as false, 0.6 as true, and exactly 0.5 as false because the test is
        // strictly greater.
        useSpriteAlpha = material.GetFloat(
            UIPanelShaderIds.UseSpriteAlpha) > 0.5f;
    }

    /// <summary>
    /// Plain value type mirroring the serialized fields one for one, used only to carry a preset
    /// from a builder into ApplyValues. Any member left out of an object initializer takes its
    /// default of 0, a colour of all zeros including alpha, or false, so each builder lists every
    /// member explicitly.
    /// </summary>
    private struct PresetValues
    {
        public Color frameColor;
        public Color bracketColor;
        public Color glassColor;
        public Color detailColor;
        public Color occlusionColor;

        public Color innerGlowColor;
        public Color outerGlowColor;
        public Color bracketLightColor;
        public Color warningGlowColor;

        public float frameStrength;
        public float bracketStrength;
        public float glassOpacity;
        public float innerGlowStrength;
        public float outerGlowStrength;
        public float bracketLightStrength;
        public float circuitStrength;
        public float gridStrength;
        public float scanlineStrength;
        public float noiseStrength;
        public float occlusionStrength;
        public float alphaMultiplier;

        public float circuitScrollSpeedX;
        public float circuitScrollSpeedY;
        public float scanlineScrollSpeed;
        public float noiseScrollSpeedX;
        public float noiseScrollSpeedY;

        public float selected;
        public float pressed;
        public float disabled;
        public float warning;

        public float pulseProgress;
        public float pulseStrength;
        public float pulseWidth;
        public bool useSpriteAlpha;
    }
}
