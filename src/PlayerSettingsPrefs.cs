/*
 * Static per-setting accessors over one swappable IPlayerSettingsRepository, by default the
 * PlayerPrefs implementation. Every getter performs a full Load and picks one field. Every setter
 * loads the whole snapshot, changes one field and saves it back, so other settings keep their
 * stored values. Setting several values therefore means several complete load-and-save round
 * trips, and with the default repository each one flushes to disk.
 */
using System;
using UnityEngine;

public static class PlayerSettingsPrefs
{
    private static IPlayerSettingsRepository repository = new PlayerPrefsPlayerSettingsRepository();

    public static IPlayerSettingsRepository Repository
    {
        get => repository;
        // Null is rejected; UseDefaultRepository is the way back to PlayerPrefs storage.
        set => repository = value ?? throw new ArgumentNullException(nameof(value));
    }

    public static void UseDefaultRepository()
    {
        repository = new PlayerPrefsPlayerSettingsRepository();
    }

    public static float GetMasterVolume()
    {
        // The default repository's Load already sanitizes, so volumes read through it lie in 0 to
        // 1.
        return repository.Load().masterVolume;
    }

    public static void SetMasterVolume(float value)
    {
        // PlayerSettingsSnapshot is a struct, so this is a local copy; the change reaches storage
        // only through the Save call below.
        var snapshot = repository.Load();
        // Clamped before saving so that any repository receives an in-range value; for example,
        // 1.3 is stored as 1 and -0.5 as 0.
        snapshot.masterVolume = Mathf.Clamp01(value);
        repository.Save(snapshot);
    }

    public static float GetBgmVolume()
    {
        return repository.Load().bgmVolume;
    }

    public static void SetBgmVolume(float value)
    {
        var snapshot = repository.Load();
        // Same load, clamp and save sequence as SetMasterVolume, touching only the bgm field.
        snapshot.bgmVolume = Mathf.Clamp01(value);
        repository.Save(snapshot);
    }

    public static float GetUIVolume()
    {
        return repository.Load().uiVolume;
    }

    public static void SetUIVolume(float value)
    {
        var snapshot = repository.Load();
        snapshot.uiVolume = Mathf.Clamp01(value);
        repository.Save(snapshot);
    }

    public static float GetSfxVolume()
    {
        return repository.Load().sfxVolume;
    }

    public static void SetSfxVolume(float value)
    {
        var snapshot = repository.Load();
        snapshot.sfxVolume = Mathf.Clamp01(value);
        repository.Save(snapshot);
    }

    public static bool GetConnectivityEnabled()
    {
        return repository.Load().connectivityEnabled;
    }

    public static void SetConnectivityEnabled(bool enabled)
    {
        var snapshot = repository.Load();
        // Toggles need no clamping and are written back as given.
        snapshot.connectivityEnabled = enabled;
        repository.Save(snapshot);
    }

    public static bool GetVfxEnabled()
    {
        return repository.Load().vfxEnabled;
    }

    public static void SetVfxEnabled(bool enabled)
    {
        var snapshot = repository.Load();
        snapshot.vfxEnabled = enabled;
        repository.Save(snapshot);
    }

    public static bool GetBallTrailEnabled()
    {
        return repository.Load().ballTrailEnabled;
    }

    public static void SetBallTrailEnabled(bool enabled)
    {
        var snapshot = repository.Load();
        snapshot.ballTrailEnabled = enabled;
        repository.Save(snapshot);
    }

    public static bool GetParticlesEnabled()
    {
        return repository.Load().particlesEnabled;
    }

    public static void SetParticlesEnabled(bool enabled)
    {
        var snapshot = repository.Load();
        snapshot.particlesEnabled = enabled;
        repository.Save(snapshot);
    }

    public static bool GetElectricityEnabled()
    {
        return repository.Load().electricityEnabled;
    }

    public static void SetElectricityEnabled(bool enabled)
    {
        var snapshot = repository.Load();
        snapshot.electricityEnabled = enabled;
        repository.Save(snapshot);
    }

    public static bool GetDamageUiEnabled()
    {
        return repository.Load().damageUiEnabled;
    }

    public static void SetDamageUiEnabled(bool enabled)
    {
        var snapshot = repository.Load();
        snapshot.damageUiEnabled = enabled;
        repository.Save(snapshot);
    }

    public static bool GetAutoClaimMissionsOnClear()
    {
        return repository.Load().autoClaimMissionsOnClear;
    }

    public static void SetAutoClaimMissionsOnClear(bool enabled)
    {
        var snapshot = repository.Load();
        snapshot.autoClaimMissionsOnClear = enabled;
        repository.Save(snapshot);
    }

    public static MobileGraphicsPreset GetMobileGraphicsPreset()
    {
        return repository.Load().mobileGraphicsPreset;
    }

    public static void SetMobileGraphicsPreset(MobileGraphicsPreset preset)
    {
        var snapshot = repository.Load();
        // Passed through unchecked; the default repository's Save turns an out-of-range preset
        // into Balanced before storing it.
        snapshot.mobileGraphicsPreset = preset;
        repository.Save(snapshot);
    }
}
