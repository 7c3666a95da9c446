/*
 * Runs boot-time housekeeping when its object wakes. It deletes listed obsolete PlayerPrefs keys,
 * applies saved graphics settings, and sets up the canvas scaler and version label. It then starts
 * a coroutine that fades a black panel to transparent and hides it. Each scene reference is
 * optional and is skipped when unassigned.
 */
using System.Collections;

using TMPro;

using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class ApplicationResolver : MonoBehaviour
{
    [Header("References"), SerializeField] private CanvasScaler canvasScaler;
    [SerializeField] private float fadeDuration = 1f;
    [SerializeField] private Image fadePanel;
    [SerializeField] private TMP_Text versionText;

    /// <summary>
    /// Prepended to Application.version for the version label.
    /// </summary>
    private const string VersionPrefix = "IxleTor Beta ";

    // PlayerPrefs keys pruned on boot.
    private static readonly string[] DeprecatedKeys =
    {
        "duel.profile.displayName",
        "duel.profile.iconId",
        "duel.profile.borderId",
        "duel.profile.rankId",
        "duel.settings.masterVolume",
        "duel.settings.bgmVolume",
        "duel.settings.sfxVolume",
        "duel.settings.connectivityEnabled",
        "duel.settings.vfxEnabled",
        "duel.settings.electricityEnabled",
        "duel.settings.damageUiEnabled",
        "duel.settings.ballTrailEnabled",
        "duel.settings.particlesEnabled",
        "profile.nameIndex",
        "profile.iconIndex",
        "profile.borderIndex",
        "profile.lastPlayerMode",
        "profile.lastGameType",
        "proxy.playerId"
    };

    private void Awake()
    {
        PruneStalePrefs();
        
        // Apply graphics settings on bootup for mobile optimization
        MobileGraphicsQualityController.ApplySavedPreset();
        BattleViewQualityController.Initialize();

        if (fadePanel != null)
        {
            // The panel is made active and fully opaque here, and FadeAway captures this colour as
            // its start, so the fade always begins from full black cover.
            fadePanel.gameObject.SetActive(true);
            fadePanel.color = Color.black;
        }

        if (canvasScaler != null)
        {
            // A match value of 1 makes the canvas scale follow screen height only.
            canvasScaler.matchWidthOrHeight = 1f;
        }

        if (versionText)
        {
            versionText.text = VersionPrefix + Application.version;
        }

        StartCoroutine(FadeAway());
    }

    private static void PruneStalePrefs()
    {
        // Keys that are absent are skipped, so the loop logs only keys that were actually deleted.
        foreach (string key in DeprecatedKeys)
        {
            if (PlayerPrefs.HasKey(key))
            {
                PlayerPrefs.DeleteKey(key);
                Debug.Log($"Pruned stale PlayerPrefs key: {key}");
            }
        }

        // Save runs even when no key was deleted, so prefs are flushed on every boot.
        PlayerPrefs.Save();
    }

    private IEnumerator FadeAway()
    {
        if (!fadePanel)
        {
            yield break;
        }

        float elapsed = 0f;
        Color startColor = fadePanel.color;
        // Alpha falls linearly from 1 to 0 over fadeDuration seconds of scaled time. With
        // fadeDuration 1 at 60 frames per second, each frame lowers alpha by about 0.017.
        // Mathf.Lerp clamps t, so an overshoot on the last frame still gives 0. With a
        // fadeDuration of zero or less the loop never runs. If Time.timeScale is zero, the fade
        // does not advance.
        while (elapsed < fadeDuration)
        {
            elapsed += Time.deltaTime;
            float t = elapsed / fadeDuration;
            Color c = startColor;
            c.a = Mathf.Lerp(1f, 0f, t);
            fadePanel.color = c;
            yield return null;
        }

        // Forces alpha to exactly 0 regardless of the last frame's step before the panel is
        // deactivated.
        Color finalColor = fadePanel.color;
        finalColor.a = 0f;
        fadePanel.color = finalColor;

        fadePanel.gameObject.SetActive(false);
    }
}
