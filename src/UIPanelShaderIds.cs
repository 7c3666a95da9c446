/*
 * Caches the integer ids of UI panel shader properties, so code setting them on materials or
 * property blocks can pass an int instead of the property name string.
 */
using UnityEngine;

/// <summary>
/// Each field is initialized once, when the class is first used; Shader.PropertyToID returns the
/// same id for the same name throughout a run.
/// </summary>
internal static class UIPanelShaderIds
{
    /// <summary>
    /// Each string must match the shader's property name exactly, since a misspelled name still
    /// yields a valid id that simply matches nothing.
    /// </summary>
    internal static readonly int CoreMaskPackTex = Shader.PropertyToID("_CoreMaskPackTex");
    internal static readonly int EffectsMaskPackTex = Shader.PropertyToID("_EffectsMaskPackTex");
    internal static readonly int CircuitLinesTex = Shader.PropertyToID("_CircuitLinesTex");
    internal static readonly int GridDotsTex = Shader.PropertyToID("_GridDotsTex");
    internal static readonly int ScanlinesTex = Shader.PropertyToID("_ScanlinesTex");
    internal static readonly int GlassNoiseTex = Shader.PropertyToID("_GlassNoiseTex");
    /// <summary>
    /// The type each property expects is set by the shader, not here, so callers must use the
    /// setter that matches it.
    /// </summary>
    internal static readonly int FrameColor = Shader.PropertyToID("_FrameColor");
    internal static readonly int BracketColor = Shader.PropertyToID("_BracketColor");
    internal static readonly int GlassColor = Shader.PropertyToID("_GlassColor");
    internal static readonly int DetailColor = Shader.PropertyToID("_DetailColor");
    internal static readonly int OcclusionColor = Shader.PropertyToID("_OcclusionColor");
    internal static readonly int InnerGlowColor = Shader.PropertyToID("_InnerGlowColor");
    internal static readonly int OuterGlowColor = Shader.PropertyToID("_OuterGlowColor");
    internal static readonly int BracketLightColor = Shader.PropertyToID("_BracketLightColor");
    internal static readonly int WarningGlowColor = Shader.PropertyToID("_WarningGlowColor");
    internal static readonly int FrameStrength = Shader.PropertyToID("_FrameStrength");
    internal static readonly int BracketStrength = Shader.PropertyToID("_BracketStrength");
    internal static readonly int GlassOpacity = Shader.PropertyToID("_GlassOpacity");
    internal static readonly int InnerGlowStrength = Shader.PropertyToID("_InnerGlowStrength");
    internal static readonly int OuterGlowStrength = Shader.PropertyToID("_OuterGlowStrength");
    internal static readonly int BracketLightStrength = Shader.PropertyToID("_BracketLightStrength");
    internal static readonly int CircuitStrength = Shader.PropertyToID("_CircuitStrength");
    internal static readonly int GridStrength = Shader.PropertyToID("_GridStrength");
    internal static readonly int ScanlineStrength = Shader.PropertyToID("_ScanlineStrength");
    internal static readonly int NoiseStrength = Shader.PropertyToID("_NoiseStrength");
    internal static readonly int OcclusionStrength = Shader.PropertyToID("_OcclusionStrength");
    internal static readonly int AlphaMultiplier = Shader.PropertyToID("_AlphaMultiplier");
    /// <summary>
    /// Scroll speeds are split into separate X and Y properties, except the scanline speed, which
    /// is a single property.
    /// </summary>
    internal static readonly int CircuitScrollSpeedX = Shader.PropertyToID("_CircuitScrollSpeedX");
    internal static readonly int CircuitScrollSpeedY = Shader.PropertyToID("_CircuitScrollSpeedY");
    internal static readonly int ScanlineScrollSpeed = Shader.PropertyToID("_ScanlineScrollSpeed");
    internal static readonly int NoiseScrollSpeedX = Shader.PropertyToID("_NoiseScrollSpeedX");
    internal static readonly int NoiseScrollSpeedY = Shader.PropertyToID("_NoiseScrollSpeedY");
    internal static readonly int Selected = Shader.PropertyToID("_Selected");
    internal static readonly int Pressed = Shader.PropertyToID("_Pressed");
    internal static readonly int Disabled = Shader.PropertyToID("_Disabled");
    internal static readonly int Warning = Shader.PropertyToID("_Warning");
    internal static readonly int PulseProgress = Shader.PropertyToID("_PulseProgress");
    internal static readonly int PulseStrength = Shader.PropertyToID("_PulseStrength");
    internal static readonly int PulseWidth = Shader.PropertyToID("_PulseWidth");
    internal static readonly int UseSpriteAlpha = Shader.PropertyToID("_UseSpriteAlpha");
}
