/*
 * Value type holding every player setting, with Default constants, a constructor that takes all
 * twelve fields, a factory for the default set, and Sanitized, which returns a corrected copy.
 * Because it is a struct, each Load returns an independent copy, and edits stay local until saved.
 */
using UnityEngine;

public struct PlayerSettingsSnapshot
{
    /// <summary>
    /// Code that builds defaults uses these constants, the settings repository's Load among it.
    /// </summary>
    public const float DefaultMasterVolume = 1f;
    /// <summary>
    /// Volumes are fractions in 0 to 1, the range Sanitized enforces.
    /// </summary>
    public const float DefaultBgmVolume = 0.8f;
    public const float DefaultUiVolume = 0.8f;
    public const float DefaultSfxVolume = 0.9f;
    public const bool DefaultConnectivityEnabled = true;
    public const bool DefaultVfxEnabled = true;
    public const bool DefaultBallTrailEnabled = true;
    public const bool DefaultParticlesEnabled = true;
    public const bool DefaultElectricityEnabled = true;
    public const bool DefaultDamageUiEnabled = true;
    public const bool DefaultAutoClaimMissionsOnClear = true;
    public const MobileGraphicsPreset DefaultMobileGraphicsPreset = MobileGraphicsPreset.Balanced;

    public float masterVolume;
    public float bgmVolume;
    public float uiVolume;
    public float sfxVolume;
    public bool connectivityEnabled;
    public bool vfxEnabled;
    public bool ballTrailEnabled;
    public bool particlesEnabled;
    public bool electricityEnabled;
    public bool damageUiEnabled;
    public bool autoClaimMissionsOnClear;
    public MobileGraphicsPreset mobileGraphicsPreset;

    /// <summary>
    /// The parameter order is master, bgm, ui, sfx, then the seven toggles and the preset. Callers
    /// pass arguments by position, so swapped arguments of the same type compile without error.
    /// </summary>
    public PlayerSettingsSnapshot(float masterVolume, float bgmVolume, float uiVolume, float sfxVolume, bool connectivityEnabled, bool vfxEnabled, bool ballTrailEnabled, bool particlesEnabled, bool electricityEnabled, bool damageUiEnabled, bool autoClaimMissionsOnClear, MobileGraphicsPreset mobileGraphicsPreset)
    {
        this.masterVolume = masterVolume;
        this.bgmVolume = bgmVolume;
        this.uiVolume = uiVolume;
        this.sfxVolume = sfxVolume;
        this.connectivityEnabled = connectivityEnabled;
        this.vfxEnabled = vfxEnabled;
        this.ballTrailEnabled = ballTrailEnabled;
        this.particlesEnabled = particlesEnabled;
        this.electricityEnabled = electricityEnabled;
        this.damageUiEnabled = damageUiEnabled;
        this.autoClaimMissionsOnClear = autoClaimMissionsOnClear;
        this.mobileGraphicsPreset = mobileGraphicsPreset;
    }

    /// <summary>
    /// Builds the same values the settings repository uses for missing keys, since both read these
    /// constants.
    /// </summary>
    public static PlayerSettingsSnapshot CreateDefault()
    {
        return new PlayerSettingsSnapshot(
            DefaultMasterVolume,
            DefaultBgmVolume,
            DefaultUiVolume,
            DefaultSfxVolume,
            DefaultConnectivityEnabled,
            DefaultVfxEnabled,
            DefaultBallTrailEnabled,
            DefaultParticlesEnabled,
            DefaultElectricityEnabled,
            DefaultDamageUiEnabled,
            DefaultAutoClaimMissionsOnClear,
            DefaultMobileGraphicsPreset);
    }

    /// <summary>
    /// Returns a new snapshot and leaves this one unchanged. Volumes clamp to 0 to 1 (1.2 becomes
    /// 1, -0.1 becomes 0), toggles are copied as is, and an out-of-range preset becomes Balanced.
    /// </summary>
    public PlayerSettingsSnapshot Sanitized()
    {
        return new PlayerSettingsSnapshot(
            Mathf.Clamp01(masterVolume),
            Mathf.Clamp01(bgmVolume),
            Mathf.Clamp01(uiVolume),
            Mathf.Clamp01(sfxVolume),
            connectivityEnabled,
            vfxEnabled,
            ballTrailEnabled,
            particlesEnabled,
            electricityEnabled,
            damageUiEnabled,
            autoClaimMissionsOnClear,
            SanitizeMobileGraphicsPreset(mobileGraphicsPreset));
    }

    /// <summary>
    /// Mirrors the range check in the repository's LoadMobileGraphicsPreset, which applies to
    /// stored values before they reach this struct.
    /// </summary>
    private static MobileGraphicsPreset SanitizeMobileGraphicsPreset(MobileGraphicsPreset preset)
    {
        // The check relies on Low and Native being the lowest and highest values and on no gaps
        // between them.
        return preset >= MobileGraphicsPreset.Low && preset <= MobileGraphicsPreset.Native
            ? preset
            : MobileGraphicsPreset.Balanced;
    }
}
