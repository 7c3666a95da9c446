/*
 * Describes one breaker skin as an asset: addresses for its preview sprite, two textures and a
 * material template, plus palette, energy, rim, halo and noise tuning. BreakerVisualMaterialCache
 * copies the template and passes the copy to ApplyMaterial. ApplyMaterial loads both textures
 * through the asset service and, only when overrideMaterialValues is set, writes every stored
 * value into the material. Shader property IDs are computed once per class, so each apply avoids
 * string lookups.
 */
using UnityEngine;
[CreateAssetMenu(
    fileName = "BreakerVisualMap",
    menuName = "IxleTor/Visuals/Breaker Visual Map")]
public sealed class BreakerVisualMap : ScriptableObject
{
    /// <summary>
    /// Shader.PropertyToID gives an integer that stays fixed for the session, so these statics are
    /// shared by every map instance. The names must match the shader's property names; otherwise
    /// the Set calls store values the shader never reads.
    /// </summary>
    private static readonly int BreakerMapId = Shader.PropertyToID("_BreakerMap");
    private static readonly int NoiseMapId = Shader.PropertyToID("_NoiseMap");
    private static readonly int BodyShadowColorId = Shader.PropertyToID("_BodyShadowColor");
    private static readonly int BodyColorId = Shader.PropertyToID("_BodyColor");
    private static readonly int BodyHighlightColorId = Shader.PropertyToID("_BodyHighlightColor");
    private static readonly int AccentColorId = Shader.PropertyToID("_AccentColor");
    private static readonly int HotColorId = Shader.PropertyToID("_HotColor");
    private static readonly int FactionTintStrengthId = Shader.PropertyToID("_FactionTintStrength");
    private static readonly int FactionEmissionId = Shader.PropertyToID("_FactionEmission");
    private static readonly int IdleEmissionId = Shader.PropertyToID("_IdleEmission");
    private static readonly int ChargeEmissionId = Shader.PropertyToID("_ChargeEmission");
    private static readonly int HotStrengthId = Shader.PropertyToID("_HotStrength");
    private static readonly int ChargeCurveId = Shader.PropertyToID("_ChargeCurve");
    private static readonly int RimWidthId = Shader.PropertyToID("_RimWidth");
    private static readonly int RimIntensityId = Shader.PropertyToID("_RimIntensity");
    private static readonly int ChargeRimBoostId = Shader.PropertyToID("_ChargeRimBoost");
    private static readonly int PulseRimBoostId = Shader.PropertyToID("_PulseRimBoost");
    private static readonly int HaloWidthId = Shader.PropertyToID("_HaloWidth");
    private static readonly int HaloOpacityId = Shader.PropertyToID("_HaloOpacity");
    private static readonly int HaloIntensityId = Shader.PropertyToID("_HaloIntensity");
    private static readonly int ChargeHaloBoostId = Shader.PropertyToID("_ChargeHaloBoost");
    private static readonly int PulseHaloBoostId = Shader.PropertyToID("_PulseHaloBoost");
    private static readonly int NoiseScaleId = Shader.PropertyToID("_NoiseScale");
    private static readonly int NoiseSpeedId = Shader.PropertyToID("_NoiseSpeed");
    private static readonly int NoiseStrengthId = Shader.PropertyToID("_NoiseStrength");
    private static readonly int NoiseContrastId = Shader.PropertyToID("_NoiseContrast");
    private static readonly int ChargeNoiseBoostId = Shader.PropertyToID("_ChargeNoiseBoost");
    private static readonly int InteriorOpacityId = Shader.PropertyToID("_InteriorOpacity");

    [Header("Identity")]
    [SerializeField] private string skinId = "default";

    [Header("Assets")]
    [SerializeField] private string previewSpriteAddress;
    [SerializeField] private string breakerMapAddress;
    [SerializeField] private string noiseMapAddress;
    [SerializeField] private string materialTemplateAddress;
    /// <summary>
    /// When false, ApplyMaterial sets only the two textures and keeps every palette and float value
    /// from the template.
    /// </summary>
    [SerializeField] private bool overrideMaterialValues;

    [Header("Body Palette")]
    [SerializeField] private Color bodyShadowColor = new(0.025f, 0.015f, 0.045f, 1f);
    [SerializeField] private Color bodyColor = new(0.22f, 0.07f, 0.34f, 1f);
    [SerializeField] private Color bodyHighlightColor = new(0.85f, 0.48f, 1.1f, 1f);
    [SerializeField] private Color accentColor = new(0.65f, 0.16f, 1.2f, 1f);
    [SerializeField] private Color hotColor = new(1.8f, 1.45f, 2f, 1f);

    [Header("Faction and Energy")]
    [SerializeField, Range(0f, 1f)] private float factionTintStrength = 0.85f;
    [SerializeField, Range(0f, 4f)] private float factionEmission = 0.35f;
    [SerializeField, Range(0f, 8f)] private float idleEmission = 0.75f;
    [SerializeField, Range(0f, 12f)] private float chargeEmission = 3f;
    [SerializeField, Range(0f, 2f)] private float hotStrength = 1f;
    [SerializeField, Range(0.25f, 4f)] private float chargeCurve = 1.4f;

    [Header("Rim and Halo")]
    [SerializeField, Range(0.015f, 0.1f)] private float rimWidth = 0.055f;
    [SerializeField, Range(0f, 8f)] private float rimIntensity = 1.25f;
    [SerializeField, Range(0f, 8f)] private float chargeRimBoost = 2f;
    [SerializeField, Range(0f, 8f)] private float pulseRimBoost = 1.5f;
    [SerializeField, Range(0.005f, 0.04f)] private float haloWidth = 0.032f;
    [SerializeField, Range(0f, 1f)] private float haloOpacity = 0.35f;
    [SerializeField, Range(0f, 8f)] private float haloIntensity = 1.1f;
    [SerializeField, Range(0f, 8f)] private float chargeHaloBoost = 1.7f;
    [SerializeField, Range(0f, 8f)] private float pulseHaloBoost = 1.1f;

    [Header("Motion")]
    [SerializeField, Range(1f, 24f)] private float noiseScale = 7f;
    [SerializeField, Range(0f, 8f)] private float noiseSpeed = 1.8f;
    [SerializeField, Range(0f, 1f)] private float noiseStrength = 0.28f;
    [SerializeField, Range(0.25f, 4f)] private float noiseContrast = 1.4f;
    [SerializeField, Range(0f, 2f)] private float chargeNoiseBoost = 0.65f;
    [SerializeField, Range(0.7f, 1f)] private float interiorOpacity = 1f;

    public string SkinId => skinId;
    public string PreviewSpriteAddress => previewSpriteAddress;

    public Sprite ResolveSprite()
    {
        return VisualAssetService.GetSprite(
            previewSpriteAddress,
            VisualAssetScope.BattleBall);
    }

    public Material ResolveMaterialTemplate()
    {
        return VisualAssetService.GetMaterial(
            materialTemplateAddress,
            VisualAssetScope.BattleBall);
    }

    /// <summary>
    /// A null material is ignored. Each texture is set only when the service returns one, so a
    /// missing or blank address leaves the template's own texture in place instead of clearing it.
    /// </summary>
    public void ApplyMaterial(Material material)
    {
        if (material == null)
        {
            return;
        }

        var breakerMap = VisualAssetService.GetTexture(
            breakerMapAddress,
            VisualAssetScope.BattleBall);
        var noiseMap = VisualAssetService.GetTexture(
            noiseMapAddress,
            VisualAssetScope.BattleBall);

        if (breakerMap != null)
        {
            material.SetTexture(BreakerMapId, breakerMap);
        }

        if (noiseMap != null)
        {
            material.SetTexture(NoiseMapId, noiseMap);
        }

        if (!overrideMaterialValues)
        {
            return;
        }

        // Writes every palette, energy, rim, halo and motion value over the template's. After one
        // call with the flag on, the material's look depends only on this asset and the two
        // textures.
        material.SetColor(BodyShadowColorId, bodyShadowColor);
        material.SetColor(BodyColorId, bodyColor);
        material.SetColor(BodyHighlightColorId, bodyHighlightColor);
        material.SetColor(AccentColorId, accentColor);
        material.SetColor(HotColorId, hotColor);

        material.SetFloat(FactionTintStrengthId, factionTintStrength);
        material.SetFloat(FactionEmissionId, factionEmission);
        material.SetFloat(IdleEmissionId, idleEmission);
        material.SetFloat(ChargeEmissionId, chargeEmission);
        material.SetFloat(HotStrengthId, hotStrength);
        material.SetFloat(ChargeCurveId, chargeCurve);

        material.SetFloat(RimWidthId, rimWidth);
        material.SetFloat(RimIntensityId, rimIntensity);
        material.SetFloat(ChargeRimBoostId, chargeRimBoost);
        material.SetFloat(PulseRimBoostId, pulseRimBoost);

        material.SetFloat(HaloWidthId, haloWidth);
        material.SetFloat(HaloOpacityId, haloOpacity);
        material.SetFloat(HaloIntensityId, haloIntensity);
        material.SetFloat(ChargeHaloBoostId, chargeHaloBoost);
        material.SetFloat(PulseHaloBoostId, pulseHaloBoost);

        material.SetFloat(NoiseScaleId, noiseScale);
        material.SetFloat(NoiseSpeedId, noiseSpeed);
        material.SetFloat(NoiseStrengthId, noiseStrength);
        material.SetFloat(NoiseContrastId, noiseContrast);
        material.SetFloat(ChargeNoiseBoostId, chargeNoiseBoost);
        material.SetFloat(InteriorOpacityId, interiorOpacity);
    }

    /// <summary>
    /// Unity calls this in the editor when the asset loads or an inspector value changes. It trims
    /// the id and every address so stray spaces never reach the lookups, and it keeps skinId
    /// non-empty.
    /// </summary>
    private void OnValidate()
    {
        skinId = Normalize(skinId, "default");
        previewSpriteAddress = Normalize(previewSpriteAddress);
        breakerMapAddress = Normalize(breakerMapAddress);
        noiseMapAddress = Normalize(noiseMapAddress);
        materialTemplateAddress = Normalize(materialTemplateAddress);
    }

    /// <summary>
    /// Null or whitespace becomes the fallback, an empty string unless one is given; anything else
    /// is trimmed, so " tex/ball " becomes "tex/ball".
    /// </summary>
    private static string Normalize(string value, string fallback = "")
    {
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }
}
