/*
 * Turns the active mobile graphics preset into a battle view quality profile, switches a lite
 * shader keyword on battle materials to match it, and tells listeners when it changes. Initialize
 * subscribes once to MobileGraphicsQualityController.PresetChanged and applies the current preset
 * without raising ProfileChanged. Later preset changes go through the handler, which applies the
 * preset and does raise the event. Each material group is loaded from VisualAssetService on first
 * access and kept in a static array until cleared. ReleaseBattleVisualAssets clears only the brick
 * and paddle arrays.
 */
using System;
using UnityEngine;

public static class BattleViewQualityController
{
	/// <summary>
	/// Every cached material gets this keyword enabled when its group's lite flag is true and
	/// disabled otherwise.
	/// </summary>
	private const string LiteKeyword = "_DUEL_LITE";

	/// <summary>
	/// Guards the event subscription so repeated Initialize calls never add the handler twice,
	/// though each call still re-applies the active preset.
	/// </summary>
	private static bool _initialized;
	private static Material[] _backgroundMaterials;
	private static Material[] _brickMaterials;
	private static Material[] _ballMaterials;
	private static Material[] _paddleMaterials;
	private static Material[] _wallMaterials;

	public static event Action<BattleViewQualityProfile> ProfileChanged;

	public static BattleViewQualityProfile ActiveProfile { get; private set; }

	public static void Initialize()
	{
		if (!_initialized)
		{
			MobileGraphicsQualityController.PresetChanged += HandleMobileGraphicsPresetChanged;
			_initialized = true;
		}

		// Passing false means the first apply does not raise ProfileChanged, so early callers must
		// read ActiveProfile directly.
		ApplyMobileGraphicsPreset(MobileGraphicsQualityController.ActivePreset, false);
	}

	/// <summary>
	/// Low and Performance turn on all five lite flags and differ only in their multipliers, for
	/// example a ball arc spawn multiplier of 0.35 against 0.55. Balanced turns on the lite
	/// background only. Quality and Native share the full profile, with no lite flags and every
	/// multiplier at 1.
	/// </summary>
	public static BattleViewQualityProfile BuildProfile(MobileGraphicsPreset preset)
	{
		switch (preset)
		{
			case MobileGraphicsPreset.Low:
				return new BattleViewQualityProfile(
					BattleViewQualityLevel.Low,
					true,
					true,
					true,
					true,
					true,
					0.35f,
					0.35f,
					0.55f,
					0.75f);
			case MobileGraphicsPreset.Balanced:
				return new BattleViewQualityProfile(
					BattleViewQualityLevel.Balanced,
					true,
					false,
					false,
					false,
					false,
					0.75f,
					0.75f,
					0.85f,
					0.95f);
			case MobileGraphicsPreset.Quality:
				return BuildFullProfile(BattleViewQualityLevel.Quality);
			case MobileGraphicsPreset.Native:
				return BuildFullProfile(BattleViewQualityLevel.Native);
			// Performance lands here, along with any preset value not listed above.
			default:
				return new BattleViewQualityProfile(
					BattleViewQualityLevel.Performance,
					true,
					true,
					true,
					true,
					true,
					0.55f,
					0.55f,
					0.7f,
					0.85f);
		}
	}

	/// <summary>
	/// After this, the next keyword pass rebuilds both arrays through their getters with fresh
	/// lookups. The background, ball and wall arrays stay cached.
	/// </summary>
	public static void ReleaseBattleVisualAssets()
	{
		_brickMaterials = null;
		_paddleMaterials = null;
	}

	private static BattleViewQualityProfile BuildFullProfile(BattleViewQualityLevel qualityLevel)
	{
		return new BattleViewQualityProfile(
			qualityLevel,
			false,
			false,
			false,
			false,
			false,
			1f,
			1f,
			1f,
			1f);
	}

	/// <summary>
	/// ActiveProfile is assigned before the keywords and the event, so handlers see both the new
	/// profile and materials that already match it.
	/// </summary>
	private static void ApplyMobileGraphicsPreset(MobileGraphicsPreset preset, bool notify)
	{
		ActiveProfile = BuildProfile(preset);
		ApplyMaterialKeywords(ActiveProfile);
		if (notify)
		{
			ProfileChanged?.Invoke(ActiveProfile);
		}
	}

	private static void ApplyMaterialKeywords(BattleViewQualityProfile profile)
	{
		// Each getter loads its group on first use, so the first apply pulls in all five material
		// groups.
		ApplyKeyword(BackgroundMaterials, profile.useLiteBackground);
		ApplyKeyword(BrickMaterials, profile.useLiteBrickVisuals);
		ApplyKeyword(BallMaterials, profile.useLiteBallMaterial);
		ApplyKeyword(PaddleMaterials, profile.useLitePaddleMaterial);
		ApplyKeyword(WallMaterials, profile.useLiteWallMaterial);
	}

	/// <summary>
	/// The arrays are never null because LoadMaterials always returns one, but individual slots may
	/// be empty.
	/// </summary>
	private static void ApplyKeyword(Material[] materials, bool enabled)
	{
		for (int index = 0; index < materials.Length; index++)
		{
			Material material = materials[index];
			// The Unity bool conversion is false for null or destroyed materials, so slots whose
			// lookup yielded no live material are skipped.
			if (!material)
			{
				continue;
			}

			if (enabled)
			{
				material.EnableKeyword(LiteKeyword);
			}
			else
			{
				material.DisableKeyword(LiteKeyword);
			}
		}
	}

	private static Material[] BackgroundMaterials
	{
		get
		{
			if (_backgroundMaterials == null)
			{
				_backgroundMaterials = LoadMaterials(
					VisualAssetScope.BattleField,
					VisualAssetKeyBuilder.BuildBattleFieldMaterialKey(),
					VisualAssetKeyBuilder.BuildBattleFalloutMaterialKey(),
					VisualAssetKeyBuilder.BuildUiBackgroundVerticalMaterialKey(),
					VisualAssetKeyBuilder.BuildUiBackgroundDiagonalMaterialKey(),
					VisualAssetKeyBuilder.BuildUiBackgroundDominanceDiagonalMaterialKey(),
					VisualAssetKeyBuilder.BuildUiPanelMaterialKey());
			}

			return _backgroundMaterials;
		}
	}

	private static Material[] BrickMaterials
	{
		get
		{
			if (_brickMaterials == null)
			{
				_brickMaterials = LoadMaterials(
					VisualAssetScope.BattleBricks,
					VisualAssetKeyBuilder.BuildBattleBrickMaterialKey(BrickTier.Tier1),
					VisualAssetKeyBuilder.BuildBattleBrickMaterialKey(BrickTier.Tier2),
					VisualAssetKeyBuilder.BuildBattleBrickMaterialKey(BrickTier.Tier3));
			}

			return _brickMaterials;
		}
	}

	private static Material[] BallMaterials
	{
		get
		{
			if (_ballMaterials == null)
			{
				_ballMaterials = LoadMaterials(
					VisualAssetScope.BattleBall,
					VisualAssetKeyBuilder.BuildBattleBallPlasmaMaterialKey(),
					VisualAssetKeyBuilder.BuildBattleBallTrailMaterialKey());
			}

			return _ballMaterials;
		}
	}

	private static Material[] PaddleMaterials
	{
		get
		{
			if (_paddleMaterials == null)
			{
				_paddleMaterials = LoadMaterials(
					VisualAssetScope.BattlePaddle,
					VisualAssetKeyBuilder.BuildBattlePaddleBeamMaterialKey(),
					VisualAssetKeyBuilder.BuildBattlePaddleCapMaterialKey());
			}

			return _paddleMaterials;
		}
	}

	private static Material[] WallMaterials
	{
		get
		{
			if (_wallMaterials == null)
			{
				_wallMaterials = LoadMaterials(
					VisualAssetScope.BattleWall,
					VisualAssetKeyBuilder.BuildBattleWallMaterialKey());
			}

			return _wallMaterials;
		}
	}

	/// <summary>
	/// Results keep the order of the addresses, one slot each. A slot is kept even when the lookup
	/// gives nothing usable.
	/// </summary>
	private static Material[] LoadMaterials(VisualAssetScope scope, params string[] addresses)
	{
		Material[] materials = new Material[addresses.Length];
		for (int index = 0; index < addresses.Length; index++)
		{
			materials[index] = VisualAssetService.GetMaterial(addresses[index], scope);
		}

		return materials;
	}

	/// <summary>
	/// Subscribed by Initialize. Unlike the initial apply, this path always raises ProfileChanged.
	/// </summary>
	private static void HandleMobileGraphicsPresetChanged(MobileGraphicsPreset preset)
	{
		ApplyMobileGraphicsPreset(preset, true);
	}
}

/// <summary>
/// Immutable bundle of lite flags and multipliers. BuildProfile only ever fills the multipliers
/// with values from 0.35 to 1.
/// </summary>
public readonly struct BattleViewQualityProfile
{
	public readonly BattleViewQualityLevel qualityLevel;
	public readonly bool useLiteBackground;
	public readonly bool useLiteBrickVisuals;
	public readonly bool useLiteBallMaterial;
	public readonly bool useLitePaddleMaterial;
	public readonly bool useLiteWallMaterial;
	public readonly float ballArcSpawnMultiplier;
	public readonly float paddleArcSpawnMultiplier;
	public readonly float trailTimeMultiplier;
	public readonly float trailWidthMultiplier;

	public BattleViewQualityProfile(
		BattleViewQualityLevel qualityLevel,
		bool useLiteBackground,
		bool useLiteBrickVisuals,
		bool useLiteBallMaterial,
		bool useLitePaddleMaterial,
		bool useLiteWallMaterial,
		float ballArcSpawnMultiplier,
		float paddleArcSpawnMultiplier,
		float trailTimeMultiplier,
		float trailWidthMultiplier)
	{
		this.qualityLevel = qualityLevel;
		this.useLiteBackground = useLiteBackground;
		this.useLiteBrickVisuals = useLiteBrickVisuals;
		this.useLiteBallMaterial = useLiteBallMaterial;
		this.useLitePaddleMaterial = useLitePaddleMaterial;
		this.useLiteWallMaterial = useLiteWallMaterial;
		this.ballArcSpawnMultiplier = ballArcSpawnMultiplier;
		this.paddleArcSpawnMultiplier = paddleArcSpawnMultiplier;
		this.trailTimeMultiplier = trailTimeMultiplier;
		this.trailWidthMultiplier = trailWidthMultiplier;
	}
}
