/*
 * Holds the visual settings for one battle paddle's cap and beam for a given warden and skin, as
 * an asset made in the editor. Matches lets callers pick the asset for a warden and skin pair. The
 * Resolve methods fetch sprites and template materials by address from VisualAssetService in the
 * BattlePaddle scope. The Apply methods write this asset's textures and numbers into a material
 * supplied by the caller. OnValidate keeps the ids and addresses trimmed and a few beam values
 * consistent whenever the asset is edited.
 */
using UnityEngine;

[CreateAssetMenu(
    fileName = "WardenPaddleVisualMap",
    menuName = "IxleTor/Visuals/Warden Paddle Visual Map")]
public sealed class WardenPaddleVisualMap : ScriptableObject
{
    /// <summary>
    /// Property IDs are looked up once when the class loads, so each Apply call sets values by
    /// integer ID instead of passing the property name string every time.
    /// </summary>
    private static readonly int MaskMapId = Shader.PropertyToID("_MaskMap");
    private static readonly int TintStrengthId = Shader.PropertyToID("_TintStrength");
    private static readonly int MaskThresholdId = Shader.PropertyToID("_MaskThreshold");
    private static readonly int EmissionStrengthId = Shader.PropertyToID("_EmissionStrength");
    private static readonly int NoiseMapId = Shader.PropertyToID("_NoiseMap");
    private static readonly int CoreIntensityId = Shader.PropertyToID("_CoreIntensity");
    private static readonly int CoreWidthId = Shader.PropertyToID("_CoreWidth");
    private static readonly int EdgeSoftnessId = Shader.PropertyToID("_EdgeSoftness");
    private static readonly int GlowIntensityId = Shader.PropertyToID("_GlowIntensity");
    private static readonly int GlowInnerId = Shader.PropertyToID("_GlowInner");
    private static readonly int GlowOuterId = Shader.PropertyToID("_GlowOuter");
    private static readonly int HitWidthId = Shader.PropertyToID("_HitWidth");
    private static readonly int NoiseScaleXId = Shader.PropertyToID("_NoiseScaleX");
    private static readonly int NoiseScaleYId = Shader.PropertyToID("_NoiseScaleY");
    private static readonly int NoiseScrollSpeedId = Shader.PropertyToID("_NoiseScrollSpeed");
    private static readonly int NoiseStrengthId = Shader.PropertyToID("_NoiseStrength");
    private static readonly int NoiseContrastId = Shader.PropertyToID("_NoiseContrast");
    private static readonly int FlickerSpeedId = Shader.PropertyToID("_FlickerSpeed");
    private static readonly int FlickerStrengthId = Shader.PropertyToID("_FlickerStrength");

    [Header("Identity")]
    [SerializeField]
    private string wardenId = "equalizer";

    [SerializeField]
    private string skinId = "default";

    [Header("Cap")]
    [SerializeField]
    private string capSpriteAddress;

    [SerializeField]
    private string capMaskAddress;

    [SerializeField]
    private string capMaterialTemplateAddress;

    [SerializeField]
    [Range(0f, 1f)]
    private float capTintStrength = 1f;

    [SerializeField]
    [Range(0f, 1f)]
    private float capMaskThreshold = 0.5f;

    [SerializeField]
    [Range(0f, 16f)]
    private float capEmissionStrength = 8f;

    [Header("Beam")]
    [SerializeField]
    private string beamSpriteAddress;

    [SerializeField]
    private string beamNoiseMapAddress;

    [SerializeField]
    private string beamMaterialTemplateAddress;

    [SerializeField]
    [Range(0f, 8f)]
    private float beamCoreIntensity = 8f;

    [SerializeField]
    [Range(0f, 0.5f)]
    private float beamCoreWidth = 0.045f;

    [SerializeField]
    [Range(0f, 1f)]
    private float beamEdgeSoftness = 0.131f;

    [SerializeField]
    [Range(0f, 8f)]
    private float beamGlowIntensity = 4.5f;

    [SerializeField]
    [Range(0f, 1f)]
    private float beamGlowInner = 0.1f;

    /// <summary>
    /// OnValidate raises this to at least beamGlowInner.
    /// </summary>
    [SerializeField]
    [Range(0f, 1f)]
    private float beamGlowOuter = 0.167f;

    [SerializeField]
    [Range(0.001f, 0.5f)]
    private float beamHitWidth = 0.1f;

    [SerializeField]
    [Range(0f, 16f)]
    private float beamNoiseScaleX = 3f;

    [SerializeField]
    [Range(0f, 16f)]
    private float beamNoiseScaleY = 3f;

    [SerializeField]
    [Range(-8f, 8f)]
    private float beamNoiseScrollSpeed = 3f;

    [SerializeField]
    [Range(0f, 1f)]
    private float beamNoiseStrength = 0.235f;

    [SerializeField]
    [Range(0.1f, 8f)]
    private float beamNoiseContrast = 2f;

    [SerializeField]
    [Range(0f, 64f)]
    private float beamFlickerSpeed = 8f;

    [SerializeField]
    [Range(0f, 1f)]
    private float beamFlickerStrength = 0.2f;

    public string WardenId => wardenId;
    public string SkinId => skinId;

    /// <summary>
    /// Both comparisons are ordinal and case-sensitive. The candidate skin is normalized first, so
    /// a null or whitespace skin matches a stored "default" and " gold " matches "gold". The
    /// candidate warden id is compared as given and is not trimmed, so " equalizer " does not match
    /// "equalizer".
    /// </summary>
    public bool Matches(string candidateWardenId, string? candidateSkinId)
    {
        return string.Equals(wardenId, candidateWardenId, System.StringComparison.Ordinal) &&
               string.Equals(skinId, NormalizeSkinId(candidateSkinId), System.StringComparison.Ordinal);
    }

    /// <summary>
    /// Each call looks the asset up again through VisualAssetService, because nothing is cached in
    /// this class.
    /// </summary>
    public Sprite? ResolveCapSprite()
    {
        return VisualAssetService.GetSprite(capSpriteAddress, VisualAssetScope.BattlePaddle);
    }

    public Sprite? ResolveBeamSprite()
    {
        return VisualAssetService.GetSprite(beamSpriteAddress, VisualAssetScope.BattlePaddle);
    }

    /// <summary>
    /// These return the shared templates. WardenPaddleVisualMaterialCache copies them before any
    /// Apply call, so the templates are not changed.
    /// </summary>
    public Material? ResolveCapMaterialTemplate()
    {
        return VisualAssetService.GetMaterial(capMaterialTemplateAddress, VisualAssetScope.BattlePaddle);
    }

    public Material? ResolveBeamMaterialTemplate()
    {
        return VisualAssetService.GetMaterial(beamMaterialTemplateAddress, VisualAssetScope.BattlePaddle);
    }

    /// <summary>
    /// A null material is ignored. The mask texture is assigned even when the lookup returns null,
    /// so a missing mask replaces whatever mask the material already had.
    /// </summary>
    public void ApplyCapMaterial(Material? material)
    {
        if (material == null)
        {
            return;
        }

        Texture2D? maskMap = VisualAssetService.GetTexture(capMaskAddress, VisualAssetScope.BattlePaddle);

        material.SetTexture(MaskMapId, maskMap);
        material.SetFloat(TintStrengthId, capTintStrength);
        material.SetFloat(MaskThresholdId, capMaskThreshold);
        material.SetFloat(EmissionStrengthId, capEmissionStrength);
    }

    /// <summary>
    /// The noise texture is set only when it is found, unlike the cap mask, so a missing noise map
    /// leaves the texture inherited from the template. All fourteen float settings are written
    /// after that.
    /// </summary>
    public void ApplyBeamMaterial(Material? material)
    {
        if (material == null)
        {
            return;
        }

        Texture2D? noiseMap = VisualAssetService.GetTexture(beamNoiseMapAddress, VisualAssetScope.BattlePaddle);

        if (noiseMap != null)
        {
            material.SetTexture(NoiseMapId, noiseMap);
        }

        material.SetFloat(CoreIntensityId, beamCoreIntensity);
        material.SetFloat(CoreWidthId, beamCoreWidth);
        material.SetFloat(EdgeSoftnessId, beamEdgeSoftness);
        material.SetFloat(GlowIntensityId, beamGlowIntensity);
        material.SetFloat(GlowInnerId, beamGlowInner);
        material.SetFloat(GlowOuterId, beamGlowOuter);
        material.SetFloat(HitWidthId, beamHitWidth);
        material.SetFloat(NoiseScaleXId, beamNoiseScaleX);
        material.SetFloat(NoiseScaleYId, beamNoiseScaleY);
        material.SetFloat(NoiseScrollSpeedId, beamNoiseScrollSpeed);
        material.SetFloat(NoiseStrengthId, beamNoiseStrength);
        material.SetFloat(NoiseContrastId, beamNoiseContrast);
        material.SetFloat(FlickerSpeedId, beamFlickerSpeed);
        material.SetFloat(FlickerStrengthId, beamFlickerStrength);
    }

    /// <summary>
    /// Unity calls this in the editor when the asset loads or a value changes in the inspector.
    /// Blank ids fall back to "equalizer" and "default".
    /// </summary>
    private void OnValidate()
    {
        wardenId = string.IsNullOrWhiteSpace(wardenId) ? "equalizer" : wardenId.Trim();
        skinId = NormalizeSkinId(skinId);
        capSpriteAddress = NormalizeAddress(capSpriteAddress);
        capMaskAddress = NormalizeAddress(capMaskAddress);
        capMaterialTemplateAddress = NormalizeAddress(capMaterialTemplateAddress);
        beamSpriteAddress = NormalizeAddress(beamSpriteAddress);
        beamNoiseMapAddress = NormalizeAddress(beamNoiseMapAddress);
        beamMaterialTemplateAddress = NormalizeAddress(beamMaterialTemplateAddress);
        // Keeps the outer glow no smaller than the inner glow. For example, inner 0.3 with outer
        // 0.2 becomes outer 0.3, while inner 0.1 with outer 0.167 is left as it is.
        beamGlowOuter = Mathf.Max(beamGlowInner, beamGlowOuter);
        // The slider allows 0, but a softness of 0 is stored as 0.001.
        beamEdgeSoftness = Mathf.Max(0.001f, beamEdgeSoftness);
    }

    /// <summary>
    /// Matches uses this same method, so stored and candidate skin ids are normalized the same way.
    /// WardenVisualLoadout uses the same "default" fallback.
    /// </summary>
    private static string NormalizeSkinId(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "default" : value.Trim();
    }

    /// <summary>
    /// Blank addresses become string.Empty rather than null, so a stored address is never
    /// whitespace-only.
    /// </summary>
    private static string NormalizeAddress(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }
}
