/*
 * Shows a connection-quality readout, a millisecond text and a row of colored bars, for either the
 * local or the opposing player slot in an online PvP session. While enabled it listens to the
 * dedicated-session bridge's ConnectivityUpdated event and caches each snapshot. On each update it
 * checks the session controller, then picks a slot and renders that slot's packet interval. Bar
 * count and tint scale between the excellent and offline thresholds. Without a session controller,
 * an online PvP session or a snapshot, all of its child visuals are deactivated instead.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class ConnectivityIndicatorView : MonoBehaviour
{
    /// <summary>
    /// Chooses whose interval is shown; Remote is derived by flipping the local slot in
    /// ResolveRemoteSlot.
    /// </summary>
    private enum PlayerTarget : byte
    {
        Local,
        Remote,
    }

    /// <summary>
    /// Intervals below this draw every bar in excellentColor; from this value up to
    /// OfflineThresholdMilliseconds the bar count falls and the tint moves toward poorColor.
    /// </summary>
    private const ushort ExcellentThresholdMilliseconds = 51;
    private const ushort OfflineThresholdMilliseconds = 500;
    /// <summary>
    /// Only the first MaximumBars entries of bars can ever be lit; any extra entries always get
    /// inactiveBarColor.
    /// </summary>
    private const int MaximumBars = 6;

    [SerializeField] private NetworkSessionController sessionController;
    [SerializeField] private DedicatedServerOnlineSessionBridge dedicatedSessionBridge;
    [SerializeField] private PlayerTarget playerTarget = PlayerTarget.Local;
    [SerializeField] private TMP_Text latencyText;
    [SerializeField] private Image connectivityBackground;
    [SerializeField] private Graphic[] bars;
    [SerializeField] private Color excellentColor = new Color(1f, 1f, 1f, 0.35f);
    [SerializeField] private Color poorColor = new Color(1f, 0f, 0f, 1f);
    [SerializeField] private Color inactiveBarColor = Color.clear;

    /// <summary>
    /// hasSnapshot tells a received snapshot apart from the default value, so OnEnable can replay
    /// it.
    /// </summary>
    private NetworkConnectivitySnapshot latestSnapshot;
    private bool hasSnapshot;

    private void Awake()
    {
        ResolveReferences();
        // Stays hidden until the first snapshot or direct interval arrives.
        ApplyUnavailable();
    }

    private void OnEnable()
    {
        // Resolved again here so the bridge is known before subscribing; the unsubscribe in
        // OnDisable pairs with this.
        ResolveReferences();
        if (dedicatedSessionBridge)
            dedicatedSessionBridge.ConnectivityUpdated += HandleConnectivityUpdated;

        // Re-enabling replays the cached snapshot instead of waiting for the next event.
        if (hasSnapshot)
            Refresh();
        else
            ApplyUnavailable();
    }

    private void OnDisable()
    {
        if (dedicatedSessionBridge)
            dedicatedSessionBridge.ConnectivityUpdated -= HandleConnectivityUpdated;
    }

    private void OnValidate()
    {
        ResolveReferences();
    }

    /// <summary>
    /// Renders a given interval directly, skipping the online PvP checks and the snapshot cache
    /// that Refresh uses.
    /// </summary>
    public void ApplyPacketIntervalMilliseconds(ushort packetIntervalMilliseconds)
    {
        ApplyLatency(packetIntervalMilliseconds);
    }

    private void Refresh()
    {
        // A missing controller, an offline session or a non-PvP mode hides the indicator even when
        // a snapshot exists.
        if (!sessionController
            || !sessionController.IsOnline
            || sessionController.SessionConfig.playerMode != PlayerMode.OnlinePvP)
        {
            ApplyUnavailable();
            return;
        }

        NetworkPlayerSlot slot = ResolvePlayerSlot();
        ushort packetIntervalMilliseconds = latestSnapshot.GetPacketIntervalMilliseconds(slot);
        ApplyLatency(packetIntervalMilliseconds);
    }

    private void ApplyLatency(ushort packetIntervalMilliseconds)
    {
        // Made visible first because Awake or an earlier Refresh may have hidden the children.
        SetVisible(true);

        int barCount = CalculateBarCount(packetIntervalMilliseconds);
        Color color = CalculateConnectivityColor(packetIntervalMilliseconds);

        if (latencyText)
        {
            // ushort.MaxValue marks no measurable interval: the text shows "-- ms" and
            // CalculateConnectivityColor returns poorColor.
            latencyText.text = packetIntervalMilliseconds >= ushort.MaxValue
                ? "-- ms"
                : $"{packetIntervalMilliseconds} ms";
            latencyText.color = color;
        }

        if (bars == null)
            return;

        for (int i = 0; i < bars.Length; i++)
        {
            Graphic bar = bars[i];
            if (!bar)
                continue;

            // Example: 100 ms gives 5 bars, so indices 0 to 4 take the tint and the rest get
            // inactiveBarColor.
            bar.color = i < barCount ? color : inactiveBarColor;
        }
    }

    private void ApplyUnavailable()
    {
        SetVisible(false);
    }

    private static int CalculateBarCount(ushort packetIntervalMilliseconds)
    {
        if (packetIntervalMilliseconds < ExcellentThresholdMilliseconds)
            return MaximumBars;

        if (packetIntervalMilliseconds >= OfflineThresholdMilliseconds)
            return 0;

        // Example: 100 ms gives a ratio of 49/449 ≈ 0.109, times 6 ≈ 0.65, ceiling 1 inactive bar,
        // so 5 bars. 499 ms gives ≈ 5.99, ceiling 6, so 0 bars. Rounding up means any interval
        // above 51 loses at least one bar.
        float ratio = Mathf.InverseLerp(
            ExcellentThresholdMilliseconds,
            OfflineThresholdMilliseconds,
            packetIntervalMilliseconds);
        int inactiveBars = Mathf.CeilToInt(ratio * MaximumBars);
        return Mathf.Clamp(MaximumBars - inactiveBars, 0, MaximumBars);
    }

    private Color CalculateConnectivityColor(ushort packetIntervalMilliseconds)
    {
        if (packetIntervalMilliseconds >= ushort.MaxValue)
            return poorColor;

        float ratio = Mathf.InverseLerp(
            ExcellentThresholdMilliseconds,
            OfflineThresholdMilliseconds,
            packetIntervalMilliseconds);
        // Example: 51 ms or less yields excellentColor, 500 ms or more yields poorColor, and 275
        // ms lands about halfway.
        return Color.Lerp(excellentColor, poorColor, Mathf.Clamp01(ratio));
    }

    private NetworkPlayerSlot ResolvePlayerSlot()
    {
        NetworkPlayerSlot localSlot = sessionController
            ? sessionController.LocalPlayerSlot
            : NetworkPlayerSlot.None;

        // With no controller the local slot is None, and Remote then also resolves to None.
        return playerTarget switch
        {
            PlayerTarget.Local => localSlot,
            PlayerTarget.Remote => ResolveRemoteSlot(localSlot),
            _ => NetworkPlayerSlot.None,
        };
    }

    private static NetworkPlayerSlot ResolveRemoteSlot(NetworkPlayerSlot localSlot)
    {
        return localSlot switch
        {
            NetworkPlayerSlot.Bottom => NetworkPlayerSlot.Top,
            NetworkPlayerSlot.Top => NetworkPlayerSlot.Bottom,
            _ => NetworkPlayerSlot.None,
        };
    }

    /// <summary>
    /// Called from Awake, OnEnable and OnValidate, so both fields are resolved through
    /// ComponentResolver in the editor as well as at runtime.
    /// </summary>
    private void ResolveReferences()
    {
        sessionController = ComponentResolver.ResolveFromSelfOrParents(this, sessionController);
        dedicatedSessionBridge = ComponentResolver.ResolveFromSelfOrParents(this, dedicatedSessionBridge);
    }

    /// <summary>
    /// Toggles the child GameObjects only; this component stays enabled and keeps its event
    /// subscription.
    /// </summary>
    private void SetVisible(bool visible)
    {
        if (latencyText)
            latencyText.gameObject.SetActive(visible);

        if (connectivityBackground)
            connectivityBackground.gameObject.SetActive(visible);

        if (bars == null)
            return;

        foreach (Graphic bar in bars)
        {
            if (bar)
                bar.gameObject.SetActive(visible);
        }
    }

    /// <summary>
    /// Runs for every bridge update while enabled; the snapshot is cached even if Refresh then
    /// hides the view.
    /// </summary>
    private void HandleConnectivityUpdated(NetworkConnectivitySnapshot snapshot)
    {
        latestSnapshot = snapshot;
        hasSnapshot = true;
        Refresh();
    }
}
