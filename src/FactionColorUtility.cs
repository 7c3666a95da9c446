/*
 * Provides a fixed colour palette per brick faction: a base colour and three HDR colours, all
 * built once in static fields. Primary and highlight are colours scaled by an intensity. Secondary
 * lies 45% of the way from primary to highlight. Blue and Red have their own palettes, and every
 * other faction gets the neutral one.
 */
using UnityEngine;

public readonly struct FactionColorPalette
{
	public Color BaseColor { get; }
	public Color SecondaryHdrColor { get; }
	public Color PrimaryHdrColor { get; }
	public Color HighlightHdrColor { get; }

	public FactionColorPalette(
		Color baseColor,
		Color secondaryHdrColor,
		Color primaryHdrColor,
		Color highlightHdrColor)
	{
		BaseColor = baseColor;
		SecondaryHdrColor = secondaryHdrColor;
		PrimaryHdrColor = primaryHdrColor;
		HighlightHdrColor = highlightHdrColor;
	}
}

public static class FactionColorUtility
{
	/// <summary>
	/// Blend factor for the secondary colour. For the blue red channel, primary is 0.1255 × 2 ≈
	/// 0.251 and highlight is 0.7843 × 2.5 ≈ 1.961, so secondary is 0.251 + 0.45 × 1.710 ≈ 1.020.
	/// </summary>
	private const float SecondaryHdrBlend = 0.45f;

	private static readonly FactionColorPalette BluePalette = new FactionColorPalette(
		new Color(0.1f, 0.45f, 1f, 1f),
		BlendHdr(
			ScaleHdr(new Color(0.1254902f, 0.3431374f, 1f, 1f), 2f),
			ScaleHdr(new Color(0.78431374f, 0.9647059f, 1f, 1f), 2.5f),
			SecondaryHdrBlend),
		ScaleHdr(new Color(0.1254902f, 0.3431374f, 1f, 1f), 2f),
		ScaleHdr(new Color(0.78431374f, 0.9647059f, 1f, 1f), 2.5f));
	private static readonly FactionColorPalette RedPalette = new FactionColorPalette(
		new Color(1f, 0.25f, 0.15f, 1f),
		BlendHdr(
			ScaleHdr(new Color(1f, 0.2901961f, 0.18039216f, 1f), 2f),
			ScaleHdr(new Color(1f, 0.81960785f, 0.72156864f, 1f), 2.5f),
			SecondaryHdrBlend),
		ScaleHdr(new Color(1f, 0.2901961f, 0.18039216f, 1f), 2f),
		ScaleHdr(new Color(1f, 0.81960785f, 0.72156864f, 1f), 2.5f));
	/// <summary>
	/// For neutral, the secondary's start colour is the base scaled by 1.5, not the dark primary.
	/// Its inputs also exceed 1 before any scaling.
	/// </summary>
	private static readonly FactionColorPalette NeutralPalette = new FactionColorPalette(
		new Color(0.72f, 0.2f, 0.95f, 1f),
		BlendHdr(
			ScaleHdr(new Color(0.72f, 0.2f, 0.95f, 1f), 1.5f),
			ScaleHdr(new Color(1.12f, 0.6f, 1.12f, 1f), 2f),
			SecondaryHdrBlend),
		ScaleHdr(new Color(0.105f, 0f, 0.15f, 1f), 1.5f),
		ScaleHdr(new Color(1.84f, 1.5f, 2f, 1f), 2f));

	/// <summary>
	/// Undefined enum values fall to the neutral palette as well.
	/// </summary>
	public static FactionColorPalette GetPalette(BrickFaction faction)
	{
		return faction switch
		{
			BrickFaction.Blue => BluePalette,
			BrickFaction.Red => RedPalette,
			_ => NeutralPalette
		};
	}

	public static Color GetBaseColor(BrickFaction faction)
	{
		return GetPalette(faction).BaseColor;
	}

	public static Color GetSecondaryHdrColor(BrickFaction faction)
	{
		return GetPalette(faction).SecondaryHdrColor;
	}

	public static Color GetPrimaryHdrColor(BrickFaction faction)
	{
		return GetPalette(faction).PrimaryHdrColor;
	}

	public static Color GetHighlightHdrColor(BrickFaction faction)
	{
		return GetPalette(faction).HighlightHdrColor;
	}

	/// <summary>
	/// Only RGB is scaled, and the results may exceed 1 as HDR values. Alpha stays as given.
	/// </summary>
	private static Color ScaleHdr(Color color, float intensity)
	{
		return new Color(color.r * intensity, color.g * intensity, color.b * intensity, color.a);
	}

	private static Color BlendHdr(Color from, Color to, float t)
	{
		// Only t is clamped to 0..1. The colour components are not clamped, so HDR values above 1
		// pass through.
		return Color.LerpUnclamped(from, to, Mathf.Clamp01(t));
	}
}
