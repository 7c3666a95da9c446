/*
 * Describes one fallout skin: asset addresses resolved through VisualAssetService in the
 * BattleFallout scope, plus palette and shader values. ResolveMaterialTemplate supplies the
 * material the cache copies, and ApplyMaterial then writes this skin's textures and, if enabled,
 * its colors and floats onto that copy. OnValidate trims the addresses and keeps the skin id
 * non-empty.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "FalloutVisualMap", menuName = "IxleTor/Visuals/Fallout Visual Map")]
public sealed class FalloutVisualMap : ScriptableObject
{
    /// <summary>
    /// Shader property IDs are hashed once and shared by every map.
    /// </summary>
    static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
    static readonly int DetailsMapId = Shader.PropertyToID("_DetailsMap");
    static readonly int NoiseMapId = Shader.PropertyToID("_NoiseMap");
    static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    static readonly int EnergyColorId = Shader.PropertyToID("_EnergyColor");
    static readonly int BreakupColorId = Shader.PropertyToID("_BreakupColor");
    static readonly int EnergyAlphaId = Shader.PropertyToID("_EnergyAlpha");
    static readonly int EnergyEmissionId = Shader.PropertyToID("_EnergyEmission");
    static readonly int BreakupAlphaId = Shader.PropertyToID("_BreakupAlpha");
    static readonly int BreakupEmissionId = Shader.PropertyToID("_BreakupEmission");
    static readonly int NoiseScaleId = Shader.PropertyToID("_NoiseScale");
    static readonly int NoiseSpeedId = Shader.PropertyToID("_NoiseSpeed");
    static readonly int NoiseStrengthId = Shader.PropertyToID("_NoiseStrength");

    [Header("Identity")]
    [SerializeField] string skinId = "default";

    [Header("Assets")]
    [SerializeField] string previewSpriteAddress;
    [SerializeField] string baseMapAddress;
    [SerializeField] string detailsMapAddress;
    [SerializeField] string noiseMapAddress;
    [SerializeField] string materialTemplateAddress;

    [Header("Palette")]
    [SerializeField] Color baseColor = Color.white;
    [SerializeField] Color energyColor = Color.white;
    [SerializeField] Color breakupColor = Color.white;
    /// <summary>
    /// When false, ApplyMaterial sets only textures and the template keeps its own colors and
    /// floats.
    /// </summary>
    [SerializeField] bool overrideMaterialValues;

    [Header("Details")]
    [SerializeField, Range(0f, 1f)] float energyAlpha = 0.65f;
    [SerializeField, Range(0f, 8f)] float energyEmission = 1.5f;
    [SerializeField, Range(0f, 1f)] float breakupAlpha = 0.4f;
    [SerializeField, Range(0f, 8f)] float breakupEmission = 1.0f;

    [Header("Noise")]
    [SerializeField, Range(0.1f, 32f)] float noiseScale = 4f;
    /// <summary>
    /// Unlike the other values, noise speed has no inspector range and may be negative.
    /// </summary>
    [SerializeField] float noiseSpeed = 0.08f;
    [SerializeField, Range(0f, 1f)] float noiseStrength = 0.35f;

    public string SkinId => skinId;
    public string PreviewSpriteAddress => previewSpriteAddress;

    public Sprite ResolvePreviewSprite()
    {
        return VisualAssetService.GetSprite(previewSpriteAddress, VisualAssetScope.BattleFallout);
    }

    public Material ResolveMaterialTemplate()
    {
        return VisualAssetService.GetMaterial(materialTemplateAddress, VisualAssetScope.BattleFallout);
    }

    /// <summary>
    /// Each texture is set only when its address resolves, so a missing asset leaves the template's
    /// texture in place.
    /// </summary>
    public void ApplyMaterial(Material material)
    {
        if (material == null)
        {
            return;
        }

        var baseSprite = VisualAssetService.GetSprite(baseMapAddress, VisualAssetScope.BattleFallout);
        var detailsTexture = VisualAssetService.GetTexture(detailsMapAddress, VisualAssetScope.BattleFallout);
        var noiseTexture = VisualAssetService.GetTexture(noiseMapAddress, VisualAssetScope.BattleFallout);

        if (baseSprite)
        {
            // The base map takes the sprite's whole texture, not the sprite's rect within it.
            material.SetTexture(BaseMapId, baseSprite.texture);
        }

        if (detailsTexture)
        {
            material.SetTexture(DetailsMapId, detailsTexture);
        }

        if (noiseTexture)
        {
            material.SetTexture(NoiseMapId, noiseTexture);
        }

        if (!overrideMaterialValues)
        {
            return;
        }

        material.SetColor(BaseColorId, baseColor);
        material.SetColor(EnergyColorId, energyColor);
        material.SetColor(BreakupColorId, breakupColor);
        material.SetFloat(EnergyAlphaId, energyAlpha);
        material.SetFloat(EnergyEmissionId, energyEmission);
        material.SetFloat(BreakupAlphaId, breakupAlpha);
        material.SetFloat(BreakupEmissionId, breakupEmission);
        material.SetFloat(NoiseScaleId, noiseScale);
        material.SetFloat(NoiseSpeedId, noiseSpeed);
        material.SetFloat(NoiseStrengthId, noiseStrength);
    }

    /// <summary>
    /// Runs in the editor when values change, so stored addresses never carry stray whitespace.
    /// </summary>
    void OnValidate()
    {
        skinId = Normalize(skinId, "default");
        previewSpriteAddress = Normalize(previewSpriteAddress);
        baseMapAddress = Normalize(baseMapAddress);
        detailsMapAddress = Normalize(detailsMapAddress);
        noiseMapAddress = Normalize(noiseMapAddress);
        materialTemplateAddress = Normalize(materialTemplateAddress);
    }

    /// <summary>
    /// "  fx/noise " becomes "fx/noise"; null or whitespace-only becomes the fallback.
    /// </summary>
    static string Normalize(string value, string fallback = "")
    {
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }
}
