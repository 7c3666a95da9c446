/*
 * Keeps the settings panel's sliders, toggles and graphics dropdown in step with
 * PlayerSettingsPrefs, and pushes the stored values out to the audio mixer, scene objects and
 * graphics quality. On Start it fills the dropdown, copies the stored values into the controls
 * without firing their events, and applies every setting once. Listeners are added in OnEnable.
 * After that, each user change to a volume or toggle writes the new value to PlayerSettingsPrefs
 * and re-applies the affected group. For audio and visuals, that means reading all related values
 * back from the prefs.
 */
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;
using TMPro;

[DisallowMultipleComponent]
public sealed class PlayerSettingsController : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private IxleTorManager ixleTorManager;
    [SerializeField] private AudioMixer gameAudioMixer;

    [Header("Panel Roots")]
    [SerializeField] private GameObject settingsPanel;

    [Header("Audio")]
    [SerializeField] private Slider masterVolumeSlider;
    [SerializeField] private Slider bgmVolumeSlider;
    [SerializeField] private Slider sfxVolumeSlider;
    [SerializeField] private Slider uiVolumeSlider;

    [Header("Volume Tuning Per Group")]
    [SerializeField] private float masterTune = 1f;
    [SerializeField] private float bgmTune = 0.125f;    
    [SerializeField] private float sfxTune = 0.25f;
    [SerializeField] private float uiTune = 0.5f;

    [Header("Toggles")]
    [SerializeField] private UICustomToggle connectivityToggle;
    [SerializeField] private UICustomToggle vfxToggle;
    [SerializeField] private UICustomToggle electricityToggle;
    [SerializeField] private UICustomToggle damageUiToggle;
    [SerializeField] private UICustomToggle ballTrailToggle;
    [SerializeField] private UICustomToggle particlesToggle;
    [SerializeField] private UICustomToggle autoClaimMissionsToggle;

    [Header("Graphics")]
    [SerializeField] private TMP_Dropdown graphicsPresetDropdown;

    [Header("Runtime Targets")]
    [SerializeField] private GameObject[] connectivityIndicators;

    /// <summary>
    /// Dropdown index i selects GraphicsPresetOptions[i] and shows GraphicsPresetLabels[i], so both
    /// lists must keep the same order and length.
    /// </summary>
    private static readonly MobileGraphicsPreset[] GraphicsPresetOptions =
    {
        MobileGraphicsPreset.Low,
        MobileGraphicsPreset.Performance,
        MobileGraphicsPreset.Balanced,
        MobileGraphicsPreset.Quality,
        MobileGraphicsPreset.Native
    };

    /// <summary>
    /// Passed to AddOptions as the dropdown's option texts, in the same order as
    /// GraphicsPresetOptions.
    /// </summary>
    private static readonly System.Collections.Generic.List<string> GraphicsPresetLabels =
        new System.Collections.Generic.List<string>
        {
            "Low",
            "Performance",
            "Balanced",
            "Quality",
            "Native"
        };

    private void Start()
    {
        // The options must exist before LoadIntoControls sets the dropdown's index, so that the
        // index points at a listed label.
        ConfigureGraphicsPresetDropdown();
        // OnEnable runs before Start, so listeners are already attached here. LoadIntoControls
        // uses the WithoutNotify setters so that loading does not run the handlers and write the
        // values straight back.
        LoadIntoControls();
        // The handlers only run on later user edits, so the stored values have to be applied once
        // here.
        ApplyAllSettings();
    }

    private void OnEnable()
    {
        RegisterListeners();
    }

    /// <summary>
    /// Listeners are added in OnEnable and removed here, so a disable and re-enable restores the
    /// controls' handlers.
    /// </summary>
    private void OnDisable()
    {
        UnregisterListeners();
    }

    private void RegisterListeners()
    {
        // Each control is optional; a missing reference just leaves that setting without a
        // handler.
        if (masterVolumeSlider)
        {
            masterVolumeSlider.onValueChanged.AddListener(HandleMasterVolumeChanged);
        }

        if (bgmVolumeSlider)
        {
            bgmVolumeSlider.onValueChanged.AddListener(HandleBgmVolumeChanged);
        }

        if (sfxVolumeSlider)
        {
            sfxVolumeSlider.onValueChanged.AddListener(HandleSfxVolumeChanged);
        }

        if (uiVolumeSlider)
        {
            uiVolumeSlider.onValueChanged.AddListener(HandleUIVolumeChanged);
        }

        if (connectivityToggle)
        {
            connectivityToggle.AddValueChangedListener(HandleConnectivityChanged);
        }

        if (vfxToggle)
        {
            vfxToggle.AddValueChangedListener(HandleVfxChanged);
        }

        if (electricityToggle)
        {
            electricityToggle.AddValueChangedListener(HandleElectricityChanged);
        }

        if (damageUiToggle)
        {
            damageUiToggle.AddValueChangedListener(HandleDamageUiChanged);
        }

        if (ballTrailToggle)
        {
            ballTrailToggle.AddValueChangedListener(HandleBallTrailChanged);
        }

        if (particlesToggle)
        {
            particlesToggle.AddValueChangedListener(HandleParticlesChanged);
        }

        if (autoClaimMissionsToggle)
        {
            autoClaimMissionsToggle.AddValueChangedListener(HandleAutoClaimMissionsChanged);
        }

        if (graphicsPresetDropdown)
        {
            graphicsPresetDropdown.onValueChanged.AddListener(HandleGraphicsPresetChanged);
        }
    }

    /// <summary>
    /// Removes exactly the delegates RegisterListeners adds. The two methods must stay in step, or
    /// repeated disable and enable cycles would stack duplicate handlers.
    /// </summary>
    private void UnregisterListeners()
    {
        if (masterVolumeSlider)
        {
            masterVolumeSlider.onValueChanged.RemoveListener(HandleMasterVolumeChanged);
        }

        if (bgmVolumeSlider)
        {
            bgmVolumeSlider.onValueChanged.RemoveListener(HandleBgmVolumeChanged);
        }

        if (sfxVolumeSlider)
        {
            sfxVolumeSlider.onValueChanged.RemoveListener(HandleSfxVolumeChanged);
        }

        if (uiVolumeSlider)
        {
            uiVolumeSlider.onValueChanged.RemoveListener(HandleUIVolumeChanged);
        }

        if (connectivityToggle)
        {
            connectivityToggle.RemoveValueChangedListener(HandleConnectivityChanged);
        }

        if (vfxToggle)
        {
            vfxToggle.RemoveValueChangedListener(HandleVfxChanged);
        }

        if (electricityToggle)
        {
            electricityToggle.RemoveValueChangedListener(HandleElectricityChanged);
        }

        if (damageUiToggle)
        {
            damageUiToggle.RemoveValueChangedListener(HandleDamageUiChanged);
        }

        if (ballTrailToggle)
        {
            ballTrailToggle.RemoveValueChangedListener(HandleBallTrailChanged);
        }

        if (particlesToggle)
        {
            particlesToggle.RemoveValueChangedListener(HandleParticlesChanged);
        }

        if (autoClaimMissionsToggle)
        {
            autoClaimMissionsToggle.RemoveValueChangedListener(HandleAutoClaimMissionsChanged);
        }

        if (graphicsPresetDropdown)
        {
            graphicsPresetDropdown.onValueChanged.RemoveListener(HandleGraphicsPresetChanged);
        }
    }

    private void ConfigureGraphicsPresetDropdown()
    {
        if (!graphicsPresetDropdown)
        {
            return;
        }

        // Clearing first makes repeated calls replace the options instead of appending a second
        // set.
        graphicsPresetDropdown.ClearOptions();
        graphicsPresetDropdown.AddOptions(GraphicsPresetLabels);
    }

    private void LoadIntoControls()
    {
        if (masterVolumeSlider)
        {
            masterVolumeSlider.SetValueWithoutNotify(PlayerSettingsPrefs.GetMasterVolume());
        }

        if (bgmVolumeSlider)
        {
            bgmVolumeSlider.SetValueWithoutNotify(PlayerSettingsPrefs.GetBgmVolume());
        }

        if (sfxVolumeSlider)
        {
            sfxVolumeSlider.SetValueWithoutNotify(PlayerSettingsPrefs.GetSfxVolume());
        }

        if (uiVolumeSlider)
        {
            uiVolumeSlider.SetValueWithoutNotify(PlayerSettingsPrefs.GetUIVolume());
        }

        if (connectivityToggle)
        {
            connectivityToggle.SetIsOnWithoutNotify(PlayerSettingsPrefs.GetConnectivityEnabled());
        }

        if (vfxToggle)
        {
            vfxToggle.SetIsOnWithoutNotify(PlayerSettingsPrefs.GetVfxEnabled());
        }

        if (electricityToggle)
        {
            electricityToggle.SetIsOnWithoutNotify(PlayerSettingsPrefs.GetElectricityEnabled());
        }

        if (damageUiToggle)
        {
            damageUiToggle.SetIsOnWithoutNotify(PlayerSettingsPrefs.GetDamageUiEnabled());
        }

        if (ballTrailToggle)
        {
            ballTrailToggle.SetIsOnWithoutNotify(PlayerSettingsPrefs.GetBallTrailEnabled());
        }

        if (particlesToggle)
        {
            particlesToggle.SetIsOnWithoutNotify(PlayerSettingsPrefs.GetParticlesEnabled());
        }

        if (autoClaimMissionsToggle)
        {
            autoClaimMissionsToggle.SetIsOnWithoutNotify(PlayerSettingsPrefs.GetAutoClaimMissionsOnClear());
        }

        if (graphicsPresetDropdown)
        {
            // GetGraphicsPresetIndex shows a stored preset that is missing from
            // GraphicsPresetOptions as Balanced.
            graphicsPresetDropdown.SetValueWithoutNotify(GetGraphicsPresetIndex(PlayerSettingsPrefs.GetMobileGraphicsPreset()));
        }
    }

    /// <summary>
    /// Only activates the panel object; the controls keep whatever LoadIntoControls or the user
    /// last set.
    /// </summary>
    public void OpenSettingsPanel()
    {
        if (settingsPanel)
        {
            settingsPanel.SetActive(true);
        }
    }

    public void CloseSettingsPanel()
    {
        if (settingsPanel)
        {
            settingsPanel.SetActive(false);
        }
    }

    private void HandleMasterVolumeChanged(float value)
    {
        PlayerSettingsPrefs.SetMasterVolume(value);
        // Rewrites all four mixer groups, not just the master, because ApplyAudioSettings reads
        // every volume from the prefs.
        ApplyAudioSettings();
    }

    private void HandleBgmVolumeChanged(float value)
    {
        PlayerSettingsPrefs.SetBgmVolume(value);
        ApplyAudioSettings();
    }

    private void HandleUIVolumeChanged(float value)
    {
        PlayerSettingsPrefs.SetUIVolume(value);
        ApplyAudioSettings();
    }

    private void HandleSfxVolumeChanged(float value)
    {
        PlayerSettingsPrefs.SetSfxVolume(value);
        ApplyAudioSettings();
    }

    private void HandleConnectivityChanged(bool value)
    {
        PlayerSettingsPrefs.SetConnectivityEnabled(value);
        // Uses the new value directly instead of reading it back from the prefs.
        ApplyConnectivitySettings(value);
    }

    private void HandleVfxChanged(bool value)
    {
        PlayerSettingsPrefs.SetVfxEnabled(value);
        ApplyVisualSettings();
    }

    private void HandleElectricityChanged(bool value)
    {
        PlayerSettingsPrefs.SetElectricityEnabled(value);
        ApplyVisualSettings();
    }

    private void HandleDamageUiChanged(bool value)
    {
        PlayerSettingsPrefs.SetDamageUiEnabled(value);
        ApplyDamageUiSettings();
    }

    private void HandleBallTrailChanged(bool value)
    {
        PlayerSettingsPrefs.SetBallTrailEnabled(value);
        ApplyVisualSettings();
    }

    private void HandleParticlesChanged(bool value)
    {
        PlayerSettingsPrefs.SetParticlesEnabled(value);
        ApplyVisualSettings();
    }

    private void HandleAutoClaimMissionsChanged(bool value)
    {
        // Only stores the choice; nothing in this class applies it.
        PlayerSettingsPrefs.SetAutoClaimMissionsOnClear(value);
    }

    private void HandleGraphicsPresetChanged(int value)
    {
        // GetGraphicsPreset turns an out-of-range index into Balanced, and the result goes
        // straight to MobileGraphicsQualityController.
        MobileGraphicsQualityController.SetPreset(GetGraphicsPreset(value));
    }

    private void ApplyAllSettings()
    {
        ApplyAudioSettings();
        ApplyConnectivitySettings(PlayerSettingsPrefs.GetConnectivityEnabled());
        ApplyVisualSettings();
        ApplyDamageUiSettings();
        ApplyGraphicsSettings();
    }

    private void ApplyAudioSettings()
    {
        float master = PlayerSettingsPrefs.GetMasterVolume();
        float bgm = PlayerSettingsPrefs.GetBgmVolume();
        float sfx = PlayerSettingsPrefs.GetSfxVolume();
        float ui  = PlayerSettingsPrefs.GetUIVolume(); 

        // These names must match exposed parameters in the mixer asset; AudioMixer.SetFloat
        // returns false and changes nothing for a name that is not exposed.
        gameAudioMixer.SetFloat("Master", ToDecibel(master, masterTune));
        gameAudioMixer.SetFloat("BGM",    ToDecibel(bgm, bgmTune));
        gameAudioMixer.SetFloat("SFX",    ToDecibel(sfx, sfxTune));
        gameAudioMixer.SetFloat("UI",     ToDecibel(ui, uiTune));
    }

    /// <summary>
    /// Maps a slider value onto a log curve from -80 dB up to the group's ceiling. The curve rises
    /// fast at first: linear 0.1 already gives mapped ≈ 0.36. Example with bgmTune 0.125 and linear
    /// 0.5: ceiling = -70, mapped = log10(11)/log10(21) ≈ 0.788, result ≈ -80 + 10 * 0.788 ≈ -72.1
    /// dB. With masterTune 1 the same 0.5 gives ≈ -17.0 dB.
    /// </summary>
    private static float ToDecibel(float linear, float tuning)
    {
        // Zero or negative input returns the -80 dB floor without taking a logarithm.
        if (linear <= 0.0f) return -80f; 
        // Capping at 1 keeps the result from exceeding the group's ceiling.
        if (linear > 1.0f) linear = 1.0f;
        
        tuning = Mathf.Clamp01(tuning);
        float ceilingDb = -80.0f + (80.0f * tuning);
        // 1 + 20 * linear runs from 1 to 21, so dividing by log10(21) maps it onto 0..1, and
        // linear 1 reaches the ceiling exactly.
        float mapped = Mathf.Log10(1f + 20f * linear) / Mathf.Log10(21f);

        return -80f + ((ceilingDb + 80f) * mapped);
    }

    private void ApplyConnectivitySettings(bool visible)
    {
        // A null array leaves every indicator untouched.
        if (connectivityIndicators == null)
        {
            return;
        }

        for (int i = 0; i < connectivityIndicators.Length; i++)
        {
            GameObject target = connectivityIndicators[i];
            if (!target)
            {
                continue;
            }

            target.SetActive(visible);
        }
    }

    private void ApplyVisualSettings()
    {
        // Electricity, ball trail and particles only take effect while VFX is on. Turning VFX off
        // suppresses all three without changing their stored values.
        bool vfxEnabled = PlayerSettingsPrefs.GetVfxEnabled();
        bool electricityEnabled = PlayerSettingsPrefs.GetElectricityEnabled();
        bool ballTrailEnabled = PlayerSettingsPrefs.GetBallTrailEnabled();
        bool particlesEnabled = PlayerSettingsPrefs.GetParticlesEnabled();

        // Searches the loaded scenes, inactive objects included, on every call. Objects created
        // afterwards keep their own state until the next apply.
        BallVisualController[] visuals = FindObjectsByType<BallVisualController>(FindObjectsInactive.Include);
        for (int i = 0; i < visuals.Length; i++)
        {
            visuals[i].ApplySettings(vfxEnabled && ballTrailEnabled, vfxEnabled && electricityEnabled);
        }

        PaddleFeedbackIntegrator[] paddleIntegrators = FindObjectsByType<PaddleFeedbackIntegrator>(FindObjectsInactive.Include);
        for (int i = 0; i < paddleIntegrators.Length; i++)
        {
            // Paddles receive the two flags separately, whereas each ball gets them already
            // combined with the VFX flag.
            paddleIntegrators[i].ApplySettings(vfxEnabled, electricityEnabled);
        }

        // This covers every ParticleSystem found, not only those on balls or paddles.
        ParticleSystem[] particleSystems = FindObjectsByType<ParticleSystem>(FindObjectsInactive.Include);
        for (int i = 0; i < particleSystems.Length; i++)
        {
            ParticleSystem particleSystem = particleSystems[i];
            var emission = particleSystem.emission;
            emission.enabled = vfxEnabled && particlesEnabled;
            if (!emission.enabled)
            {
                // Disabling emission only stops new particles; Clear also removes the ones already
                // alive so they vanish at once.
                particleSystem.Clear();
            }
        }
    }

    private void ApplyDamageUiSettings()
    {
        // One stored flag drives both the ball damage text and the brick health text.
        bool visible = PlayerSettingsPrefs.GetDamageUiEnabled();

        Ball[] balls = FindObjectsByType<Ball>(FindObjectsInactive.Include);
        for (int i = 0; i < balls.Length; i++)
        {
            balls[i].SetDamageTextVisible(visible);
        }

        Brick[] bricks = FindObjectsByType<Brick>(FindObjectsInactive.Include);
        for (int i = 0; i < bricks.Length; i++)
        {
            bricks[i].SetHealthTextVisible(visible);
        }
    }

    private static void ApplyGraphicsSettings()
    {
        MobileGraphicsQualityController.SetPreset(PlayerSettingsPrefs.GetMobileGraphicsPreset());
    }

    private static MobileGraphicsPreset GetGraphicsPreset(int index)
    {
        // Any index outside the list, such as -1 from an empty dropdown, falls back to Balanced.
        if (index < 0 || index >= GraphicsPresetOptions.Length)
        {
            return MobileGraphicsPreset.Balanced;
        }

        return GraphicsPresetOptions[index];
    }

    private static int GetGraphicsPresetIndex(MobileGraphicsPreset preset)
    {
        for (int i = 0; i < GraphicsPresetOptions.Length; i++)
        {
            if (GraphicsPresetOptions[i] == preset)
            {
                return i;
            }
        }

        // Falls back to Balanced's index, 2. The recursion ends only because Balanced is present
        // in GraphicsPresetOptions.
        return GetGraphicsPresetIndex(MobileGraphicsPreset.Balanced);
    }
}
