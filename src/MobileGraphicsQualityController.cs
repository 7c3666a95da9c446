/*
 * Holds the active mobile graphics preset and stores it in PlayerSettingsPrefs. ApplySavedPreset
 * restores the stored preset silently. SetPreset saves first, then applies and raises
 * PresetChanged. Each apply records a fixed 60 fps target and the current screen size.
 */
using System;
using UnityEngine;

public static class MobileGraphicsQualityController
{
	public const int AndroidTargetFrameRate = 60;
	private const int LowShortSide = 640;
	private const int PerformanceShortSide = 720;
	private const int BalancedShortSide = 900;
	private const int QualityShortSide = 1080;

	public static event Action<MobileGraphicsPreset> PresetChanged;

	public static MobileGraphicsPreset ActivePreset { get; private set; } = MobileGraphicsPreset.Balanced;
	public static int CurrentTargetFrameRate { get; private set; } = AndroidTargetFrameRate;
	public static Vector2Int CurrentRenderResolution { get; private set; }

	public static void ApplySavedPreset()
	{
		ApplyPreset(PlayerSettingsPrefs.GetMobileGraphicsPreset(), notify: false);
	}

	public static void SetPreset(MobileGraphicsPreset preset)
	{
		PlayerSettingsPrefs.SetMobileGraphicsPreset(preset);
		ApplyPreset(preset, notify: true);
	}

	/// <summary>
	/// Native maps to 0, while Performance and any unlisted preset map to 720. ApplyPreset does not
	/// use this value.
	/// </summary>
	public static int GetShortSideResolution(MobileGraphicsPreset preset)
	{
		return preset switch
		{
			MobileGraphicsPreset.Low => LowShortSide,
			MobileGraphicsPreset.Balanced => BalancedShortSide,
			MobileGraphicsPreset.Quality => QualityShortSide,
			MobileGraphicsPreset.Native => 0,
			_ => PerformanceShortSide
		};
	}

	private static void ApplyPreset(MobileGraphicsPreset preset, bool notify)
	{
		ActivePreset = preset;
		CurrentTargetFrameRate = AndroidTargetFrameRate;
		// The screen size is recorded as it is, whatever the preset.
		CurrentRenderResolution = new Vector2Int(Screen.width, Screen.height);

		if (notify)
		{
			PresetChanged?.Invoke(ActivePreset);
		}
	}
}
