/*
 * Maps PlayerSettingsSnapshot to PlayerPrefs under keys prefixed "settings.": volumes as floats,
 * toggles as ints 1 or 0, and the graphics preset as its int value. Load reads each key with the
 * snapshot's Default constants as fallbacks and returns a sanitized copy. Save sanitizes first,
 * then writes all twelve keys and flushes, so it never writes a volume outside 0 to 1.
 */
using UnityEngine;

public sealed class PlayerPrefsPlayerSettingsRepository : IPlayerSettingsRepository
{
    private const string MasterVolumeKey = "settings.masterVolume";
    private const string BgmVolumeKey = "settings.bgmVolume";
    private const string SfxVolumeKey = "settings.sfxVolume";
    private const string UIVolumeKey = "settings.uiVolume";
    private const string ConnectivityEnabledKey = "settings.connectivityEnabled";
    private const string VfxEnabledKey = "settings.vfxEnabled";
    private const string BallTrailEnabledKey = "settings.ballTrailEnabled";
    private const string ParticlesEnabledKey = "settings.particlesEnabled";
    private const string ElectricityEnabledKey = "settings.electricityEnabled";
    private const string DamageUiEnabledKey = "settings.damageUiEnabled";
    private const string AutoClaimMissionsOnClearKey = "settings.autoClaimMissionsOnClear";
    private const string MobileGraphicsPresetKey = "settings.mobileGraphicsPreset";

    public PlayerSettingsSnapshot Load()
    {
        // Arguments follow the constructor's order (master, bgm, ui, sfx), which differs from the
        // key declaration order. Swapping the ui and sfx lines would silently exchange the two
        // volumes.
        var snapshot = new PlayerSettingsSnapshot(
            PlayerPrefs.GetFloat(MasterVolumeKey, PlayerSettingsSnapshot.DefaultMasterVolume),
            PlayerPrefs.GetFloat(BgmVolumeKey, PlayerSettingsSnapshot.DefaultBgmVolume),
            PlayerPrefs.GetFloat(UIVolumeKey, PlayerSettingsSnapshot.DefaultUiVolume),
            PlayerPrefs.GetFloat(SfxVolumeKey, PlayerSettingsSnapshot.DefaultSfxVolume),
            LoadBool(ConnectivityEnabledKey, PlayerSettingsSnapshot.DefaultConnectivityEnabled),
            LoadBool(VfxEnabledKey, PlayerSettingsSnapshot.DefaultVfxEnabled),
            LoadBool(BallTrailEnabledKey, PlayerSettingsSnapshot.DefaultBallTrailEnabled),
            LoadBool(ParticlesEnabledKey, PlayerSettingsSnapshot.DefaultParticlesEnabled),
            LoadBool(ElectricityEnabledKey, PlayerSettingsSnapshot.DefaultElectricityEnabled),
            LoadBool(DamageUiEnabledKey, PlayerSettingsSnapshot.DefaultDamageUiEnabled),
            LoadBool(AutoClaimMissionsOnClearKey, PlayerSettingsSnapshot.DefaultAutoClaimMissionsOnClear),
            LoadMobileGraphicsPreset());
        // Sanitizing here also repairs out-of-range values already in storage; for example, a
        // stored master volume of 1.5 loads as 1.
        return snapshot.Sanitized();
    }

    public void Save(PlayerSettingsSnapshot settingsSnapshot)
    {
        var snapshot = settingsSnapshot.Sanitized();
        PlayerPrefs.SetFloat(MasterVolumeKey, snapshot.masterVolume);
        PlayerPrefs.SetFloat(BgmVolumeKey, snapshot.bgmVolume);
        PlayerPrefs.SetFloat(UIVolumeKey, snapshot.uiVolume);
        PlayerPrefs.SetFloat(SfxVolumeKey, snapshot.sfxVolume);
        SetBool(ConnectivityEnabledKey, snapshot.connectivityEnabled);
        SetBool(VfxEnabledKey, snapshot.vfxEnabled);
        SetBool(BallTrailEnabledKey, snapshot.ballTrailEnabled);
        SetBool(ParticlesEnabledKey, snapshot.particlesEnabled);
        SetBool(ElectricityEnabledKey, snapshot.electricityEnabled);
        SetBool(DamageUiEnabledKey, snapshot.damageUiEnabled);
        SetBool(AutoClaimMissionsOnClearKey, snapshot.autoClaimMissionsOnClear);
        // The enum is stored by its number, so renumbering MobileGraphicsPreset members would
        // change what existing saves load as.
        PlayerPrefs.SetInt(MobileGraphicsPresetKey, (int)snapshot.mobileGraphicsPreset);
        PlayerPrefs.Save();
    }

    private static bool LoadBool(string key, bool fallbackValue)
    {
        // Only an exact 1 reads as true; any other stored int, such as 2 or -1, reads as false. A
        // missing key uses the fallback, encoded as 1 or 0.
        return PlayerPrefs.GetInt(key, fallbackValue ? 1 : 0) == 1;
    }

    private static MobileGraphicsPreset LoadMobileGraphicsPreset()
    {
        // A missing key yields Balanced directly, which matches DefaultMobileGraphicsPreset.
        int value = PlayerPrefs.GetInt(MobileGraphicsPresetKey, (int)MobileGraphicsPreset.Balanced);
        // Stored ints outside Low..Native fall back to Balanced, so an unknown preset number
        // never becomes an undefined enum value.
        if (value >= (int)MobileGraphicsPreset.Low && value <= (int)MobileGraphicsPreset.Native)
        {
            return (MobileGraphicsPreset)value;
        }

        return MobileGraphicsPreset.Balanced;
    }

    private static void SetBool(string key, bool value)
    {
        // Writes exactly 1 or 0, the two values LoadBool distinguishes.
        PlayerPrefs.SetInt(key, value ? 1 : 0);
    }
}
