/*
 * Describes one field skin as asset addresses plus tuning values and writes them onto a material.
 * TryResolve loads the court sprite and material template. ApplyMaterial then binds the court
 * texture, dynamics mask and noise textures to a material copied from that template. The colors
 * and dynamics are pushed only when overrideMaterialValues is set; otherwise the template's own
 * values stay. OnValidate keeps the id and addresses trimmed, so lookups never see stray
 * whitespace.
 */
using System;
using UnityEngine;

[CreateAssetMenu(
    fileName = "FieldVisualMap",
    menuName = "IxleTor/Visuals/Field Visual Map")]
public sealed class FieldVisualMap : ScriptableObject
{
    /// <summary>
    /// Property ids are computed once per type load, so each apply avoids string lookups.
    /// </summary>
    private static readonly int CourtBaseMaskId = Shader.PropertyToID("_CourtBaseMask");
    private static readonly int DynamicsMaskPackId = Shader.PropertyToID("_DynamicsMaskPack");
    private static readonly int NoiseTexId = Shader.PropertyToID("_NoiseTex");
    private static readonly int UseAuthoredBaseColorId = Shader.PropertyToID("_UseAuthoredBaseColor");
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int NeutralColorId = Shader.PropertyToID("_NeutralColor");
    private static readonly int AzureColorId = Shader.PropertyToID("_AzureColor");
    private static readonly int CrimsonColorId = Shader.PropertyToID("_CrimsonColor");
    private static readonly int HighlightColorId = Shader.PropertyToID("_HighlightColor");
    private static readonly int FlowColorId = Shader.PropertyToID("_FlowColor");
    private static readonly int CircuitStrengthId = Shader.PropertyToID("_CircuitStrength");
    private static readonly int NodeStrengthId = Shader.PropertyToID("_NodeStrength");
    private static readonly int FlowStrengthId = Shader.PropertyToID("_FlowStrength");
    private static readonly int ScanlineSpeedId = Shader.PropertyToID("_ScanlineSpeed");
    private static readonly int ShimmerStrengthId = Shader.PropertyToID("_ShimmerStrength");
    private static readonly int DistortionAmountId = Shader.PropertyToID("_DistortionAmount");
    private static readonly int GlobalBrightnessId = Shader.PropertyToID("_GlobalBrightness");

    [Header("Identity")]
    [SerializeField] private string skinId = "default";

    [Header("Assets")]
    [SerializeField] private string courtSpriteAddress;
    [SerializeField] private string dynamicsMaskAddress;
    [SerializeField] private string noiseTextureAddress;
    [SerializeField] private string materialTemplateAddress;

    [Header("Colors")]
    [SerializeField] private Color baseColor = new Color(0.025f, 0.02f, 0.04f, 1f);
    [SerializeField] private Color circuitColorTop = new Color(0.05f, 0.68f, 1.35f, 1f);
    [SerializeField] private Color circuitColorBottom = new Color(1.25f, 0.08f, 0.18f, 1f);
    [SerializeField] private Color nodeColor = new Color(0.82f, 0.95f, 1.35f, 1f);
    [SerializeField] private Color flowColor = new Color(0.68f, 0.82f, 1.2f, 1f);

    [Header("Dynamics")]
    [SerializeField, Range(0f, 8f)] private float circuitStrength = 2f;
    [SerializeField, Range(0f, 10f)] private float nodeStrength = 2.5f;
    [SerializeField, Range(0f, 6f)] private float flowStrength = 0.8f;
    [SerializeField, Range(-5f, 5f)] private float flowSpeed = 0.35f;
    [SerializeField, Range(0f, 1f)] private float shimmerStrength = 0.1f;
    [SerializeField, Range(0f, 0.05f)] private float distortionAmount = 0.01f;
    [SerializeField, Range(0f, 1f)] private float globalBrightness = 1f;

    [Header("Authored Base")]
    [SerializeField] private bool useAuthoredBaseColor;

    /// <summary>
    /// When false, ApplyMaterial stops after the textures and the authored-base flag, keeping every
    /// color and strength from the material template.
    /// </summary>
    [SerializeField] private bool overrideMaterialValues;

    public string SkinId => skinId;
    public string PreviewSpriteAddress => courtSpriteAddress;

    /// <summary>
    /// Returns true only when both assets loaded; either out value can still be set when the result
    /// is false.
    /// </summary>
    public bool TryResolve(out Sprite sprite, out Material materialTemplate)
    {
        sprite = VisualAssetService.GetSprite(courtSpriteAddress, VisualAssetScope.BattleFieldSkin);
        materialTemplate = VisualAssetService.GetMaterial(materialTemplateAddress, VisualAssetScope.BattleFieldSkin);
        return sprite && materialTemplate;
    }

    /// <summary>
    /// Does nothing for a missing material; the court texture comes from the caller, which passes
    /// the resolved sprite's texture.
    /// </summary>
    public void ApplyMaterial(Material material, Texture courtBase)
    {
        if (!material)
            return;

        // These textures are looked up again on every call rather than kept on the asset.
        Texture2D dynamicsMask = VisualAssetService.GetTexture(dynamicsMaskAddress, VisualAssetScope.BattleFieldSkin);
        Texture2D noise = VisualAssetService.GetTexture(noiseTextureAddress, VisualAssetScope.BattleFieldSkin);
        material.SetTexture(CourtBaseMaskId, courtBase);
        material.SetTexture(DynamicsMaskPackId, dynamicsMask);
        material.SetTexture(NoiseTexId, noise);
        material.SetFloat(UseAuthoredBaseColorId, useAuthoredBaseColor ? 1f : 0f);

        if (!overrideMaterialValues) {
            return;
        }

        material.SetColor(BaseColorId, baseColor);
        // The neutral color is the midpoint of the two circuit colors; with the defaults, (0.05,
        // 0.68, 1.35) and (1.25, 0.08, 0.18) give (0.65, 0.38, 0.765) with alpha 1.
        material.SetColor(NeutralColorId, Color.Lerp(circuitColorTop, circuitColorBottom, 0.5f));
        material.SetColor(AzureColorId, circuitColorTop);
        material.SetColor(CrimsonColorId, circuitColorBottom);
        material.SetColor(HighlightColorId, nodeColor);
        material.SetColor(FlowColorId, flowColor);
        material.SetFloat(CircuitStrengthId, circuitStrength);
        material.SetFloat(NodeStrengthId, nodeStrength);
        material.SetFloat(FlowStrengthId, flowStrength);
        // The flow speed field drives the _ScanlineSpeed property.
        material.SetFloat(ScanlineSpeedId, flowSpeed);
        material.SetFloat(ShimmerStrengthId, shimmerStrength);
        material.SetFloat(DistortionAmountId, distortionAmount);
        material.SetFloat(GlobalBrightnessId, globalBrightness);
    }

    private void OnValidate()
    {
        // A blank skin id falls back to "default", and blank addresses become empty strings.
        skinId = Normalize(skinId, "default");
        courtSpriteAddress = Normalize(courtSpriteAddress);
        dynamicsMaskAddress = Normalize(dynamicsMaskAddress);
        noiseTextureAddress = Normalize(noiseTextureAddress);
        materialTemplateAddress = Normalize(materialTemplateAddress);
    }

    private static string Normalize(string value, string fallback = "")
        => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
}
