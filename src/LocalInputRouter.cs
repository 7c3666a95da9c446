/*
 * Routes input from an InputManager into two per-player contexts, one for the bottom slot and one
 * for the top slot. Event handlers for launch, ability and touch start/end record short-lived
 * flags and touch assignments between frames. Update then fills the contexts according to
 * PlayerMode: one primary input feeds a single player in PvAI and online play, while local PvP
 * splits touches, gamepads and keyboard/mouse across both players. Online input is mirrored when
 * the local player holds the top seat. Per-frame flags such as SwipeCompletedThisFrame persist
 * until ClearFrameState runs, because Update clears only the launch flag.
 */
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Holds one player's routed input: continuous state such as movement, pointer and swipe, plus
/// one-frame event flags that ClearFrameState drops.
/// </summary>
public sealed class PlayerInputContext
{
    public PlayerInputContext(PlayerSlot playerSlot)
    {
        PlayerSlot = playerSlot;
        InputSourceType = InputSourceType.None;
    }

    public PlayerSlot PlayerSlot { get; }

    public InputSourceType InputSourceType { get; internal set; }

    public float MoveInput { get; internal set; }

    public Vector2 PointerPosition { get; internal set; }

    public bool PointerPressed { get; internal set; }

    public Vector2 AimInput { get; internal set; }

    public bool IsTouchActive { get; internal set; }

    public Vector2 CurrentSwipeVector { get; internal set; }

    /// <summary>
    /// Set when a touch ends and kept until ClearFrameState or Reset, so a released swipe stays
    /// readable after the finger has lifted.
    /// </summary>
    public Vector2 LastCompletedSwipeVector { get; internal set; }

    public bool SwipeCompletedThisFrame { get; internal set; }

    public bool LaunchTriggeredThisFrame { get; internal set; }

    public bool AbilityTriggeredThisFrame { get; internal set; }

    /// <summary>
    /// Clears only the one-frame results and keeps continuous state such as MoveInput,
    /// PointerPosition and CurrentSwipeVector, so a held touch or stick survives the clear.
    /// </summary>
    public void ClearFrameState()
    {
        LastCompletedSwipeVector = Vector2.zero;
        SwipeCompletedThisFrame = false;
        LaunchTriggeredThisFrame = false;
        AbilityTriggeredThisFrame = false;
    }

    public void Reset()
    {
        InputSourceType = InputSourceType.None;
        MoveInput = 0f;
        PointerPosition = Vector2.zero;
        PointerPressed = false;
        AimInput = Vector2.zero;
        IsTouchActive = false;
        CurrentSwipeVector = Vector2.zero;
        LastCompletedSwipeVector = Vector2.zero;
        SwipeCompletedThisFrame = false;
        LaunchTriggeredThisFrame = false;
        AbilityTriggeredThisFrame = false;
    }
}

public class LocalInputRouter : MonoBehaviour
{
    [SerializeField] InputManager inputManager;
    [SerializeField] NetworkSessionController sessionController;

    PlayerInputContext bottomPlayerInput;
    PlayerInputContext topPlayerInput;

    /// <summary>
    /// A default TouchAssignment has isActive false and counts as no finger; primary and secondary
    /// map to the first and second touch reported by InputManager.
    /// </summary>
    TouchAssignment primaryTouchAssignment;
    TouchAssignment secondaryTouchAssignment;
    /// <summary>
    /// Set by the launch event, copied into a context during Update, then cleared at the end of
    /// that Update so one event counts for one frame.
    /// </summary>
    bool primaryLaunchTriggeredThisFrame;
    /// <summary>
    /// Unlike the launch flag, these stay set across Updates until ClearFrameState, ResetContexts
    /// or Configure clears them.
    /// </summary>
    bool bottomAbilityTriggeredThisFrame;
    bool topAbilityTriggeredThisFrame;

    /// <summary>
    /// Created lazily so the contexts exist even when read before Awake has run.
    /// </summary>
    public PlayerInputContext BottomPlayerInput => bottomPlayerInput ??= new PlayerInputContext(PlayerSlot.Bottom);
    public PlayerInputContext TopPlayerInput => topPlayerInput ??= new PlayerInputContext(PlayerSlot.Top);

    public PlayerMode PlayerMode { get; private set; }
    public GameType GameType { get; private set; }

    void Awake()
    {
        EnsureContexts();
    }

    void OnEnable()
    {
        // Events are subscribed only if inputManager is assigned at enable time; a manager
        // supplied later through SetDependencies is not subscribed until the component is enabled
        // again.
        if (inputManager == null)
            return;

        inputManager.OnLaunchTriggered += HandleLaunchTriggered;
        inputManager.OnAbilityActivationTriggered += HandleAbilityActivationTriggered;
        inputManager.OnStartTouch += HandleTouchStarted;
        inputManager.OnEndTouch += HandleTouchEnded;
    }

    void OnDisable()
    {
        if (inputManager == null)
            return;

        inputManager.OnLaunchTriggered -= HandleLaunchTriggered;
        inputManager.OnAbilityActivationTriggered -= HandleAbilityActivationTriggered;
        inputManager.OnStartTouch -= HandleTouchStarted;
        inputManager.OnEndTouch -= HandleTouchEnded;
    }

    void OnValidate()
    {
        EnsureContexts();
    }

    public void SetDependencies(InputManager updatedInputManager, NetworkSessionController updatedSessionController)
    {
        inputManager = updatedInputManager;
        sessionController = updatedSessionController;
    }

    /// <summary>
    /// Drops active touch assignments and pending flags as well as context values, so no touch or
    /// event carries over into the new mode.
    /// </summary>
    public void Configure(PlayerMode configuredPlayerMode, GameType configuredGameType)
    {
        PlayerMode = configuredPlayerMode;
        GameType = configuredGameType;
        ResetAssignments();
        ResetContexts();
    }

    public void ResetContexts()
    {
        EnsureContexts();
        BottomPlayerInput.Reset();
        TopPlayerInput.Reset();
        bottomAbilityTriggeredThisFrame = false;
        topAbilityTriggeredThisFrame = false;
    }

    public void ClearFrameState()
    {
        EnsureContexts();
        BottomPlayerInput.ClearFrameState();
        TopPlayerInput.ClearFrameState();
        bottomAbilityTriggeredThisFrame = false;
        topAbilityTriggeredThisFrame = false;
    }

    /// <summary>
    /// Sets both the router flag and the context flag; the update paths overwrite the context flag
    /// from the router flag, so without the router flag the trigger would be lost on the next
    /// Update.
    /// </summary>
    public void TriggerAbility(PlayerSlot playerSlot)
    {
        EnsureContexts();

        var inputContext = playerSlot == PlayerSlot.Top ? TopPlayerInput : BottomPlayerInput;
        if (playerSlot == PlayerSlot.Top)
            topAbilityTriggeredThisFrame = true;
        else
            bottomAbilityTriggeredThisFrame = true;

        inputContext.AbilityTriggeredThisFrame = true;
        inputContext.InputSourceType = InputSourceType.Touch;
    }

    void Update()
    {
        EnsureContexts();
        // Uses Unity's object truth check, so a destroyed InputManager also stops routing.
        if (!inputManager)
            return;

        switch (PlayerMode)
        {
            case PlayerMode.PvAI:
                UpdateBottomPlayerFromPrimaryInput();
                // In PvAI the top context is reset every frame, so it never carries human input.
                TopPlayerInput.Reset();
                break;
            case PlayerMode.OnlinePvP:
                UpdateOnlinePrimaryPlayerInput();
                break;
            default:
                UpdateLocalPvPInputs();
                break;
        }

        // Cleared after all routing so the launch event is seen exactly once by whichever context
        // reads it this frame.
        primaryLaunchTriggeredThisFrame = false;
    }

    void EnsureContexts()
    {
        bottomPlayerInput ??= new PlayerInputContext(PlayerSlot.Bottom);
        topPlayerInput ??= new PlayerInputContext(PlayerSlot.Top);
    }

    void ResetAssignments()
    {
        primaryTouchAssignment = default;
        secondaryTouchAssignment = default;
        primaryLaunchTriggeredThisFrame = false;
        bottomAbilityTriggeredThisFrame = false;
        topAbilityTriggeredThisFrame = false;
    }

    void UpdateOnlinePrimaryPlayerInput()
    {
        var primaryContext = ResolveOnlinePrimaryInputContext();
        // The context not owned by the local player is reset, so it holds no stale local input.
        var secondaryContext = ReferenceEquals(primaryContext, BottomPlayerInput)
            ? TopPlayerInput
            : BottomPlayerInput;
        secondaryContext.Reset();
        UpdatePrimaryInputContext(primaryContext);
    }

    void UpdateLocalPvPInputs()
    {
        // Clears continuous values only, keeping swipe-completion, launch and ability flags raised
        // by events since the last ClearFrameState.
        PrepareContextForDeviceRefresh(BottomPlayerInput);
        PrepareContextForDeviceRefresh(TopPlayerInput);

        // Any touch activity takes priority, and gamepads and keyboard/mouse are skipped for that
        // frame.
        if (UpdateTouchSplitInputs())
            return;

        // Two or more pads: pad 0 drives bottom and pad 1 drives top. One pad: keyboard/mouse
        // drives bottom and the pad drives top. No pad: only bottom gets keyboard/mouse and top
        // stays cleared.
        var gamepadCount = Gamepad.all.Count;
        if (gamepadCount >= 2)
        {
            UpdateContextFromGamepad(BottomPlayerInput, Gamepad.all[0]);
            UpdateContextFromGamepad(TopPlayerInput, Gamepad.all[1]);
            return;
        }

        if (gamepadCount == 1)
        {
            UpdateContextFromKeyboardMouse(BottomPlayerInput);
            UpdateContextFromGamepad(TopPlayerInput, Gamepad.all[0]);
            return;
        }

        UpdateContextFromKeyboardMouse(BottomPlayerInput);
    }

    static void PrepareContextForDeviceRefresh(PlayerInputContext inputContext)
    {
        inputContext.InputSourceType = InputSourceType.None;
        inputContext.MoveInput = 0f;
        inputContext.PointerPosition = Vector2.zero;
        inputContext.PointerPressed = false;
        inputContext.AimInput = Vector2.zero;
        inputContext.IsTouchActive = false;
        inputContext.CurrentSwipeVector = Vector2.zero;
    }

    void UpdateBottomPlayerFromPrimaryInput()
    {
        UpdatePrimaryInputContext(BottomPlayerInput);
    }

    void UpdatePrimaryInputContext(PlayerInputContext inputContext)
    {
        // Inversion negates move, aim and swipe so the top player's screen-relative input matches
        // their flipped view.
        var invertPerspective = ShouldInvertPerspectiveInput(inputContext.PlayerSlot);
        inputContext.MoveInput = invertPerspective ? -inputManager.CurrentMoveInput : inputManager.CurrentMoveInput;
        inputContext.PointerPosition = inputManager.CurrentPointerPosition;
        inputContext.PointerPressed = inputManager.IsPointerPressed;
        inputContext.AimInput = invertPerspective ? -inputManager.CurrentAimInput : inputManager.CurrentAimInput;
        inputContext.IsTouchActive = inputManager.IsPrimaryTouchActive;
        inputContext.CurrentSwipeVector = invertPerspective
            ? -inputManager.CurrentPrimarySwipeVector
            : inputManager.CurrentPrimarySwipeVector;
        inputContext.LaunchTriggeredThisFrame = primaryLaunchTriggeredThisFrame;
        inputContext.AbilityTriggeredThisFrame = ResolveAbilityTriggered(inputContext.PlayerSlot);

        // Picks the source in priority order: any touch sign, then nonzero aim for gamepad, then
        // pointer press or launch for keyboard/mouse, otherwise None.
        if (inputContext.IsTouchActive ||
            inputContext.CurrentSwipeVector.sqrMagnitude > 0f ||
            inputContext.LastCompletedSwipeVector.sqrMagnitude > 0f ||
            inputContext.AbilityTriggeredThisFrame)
        {
            inputContext.InputSourceType = InputSourceType.Touch;
            // While a finger is down, movement comes from the screen half the touch is on rather
            // than from InputManager's move value.
            if (inputContext.IsTouchActive)
                inputContext.MoveInput = ResolveTouchMoveInput(inputContext.PointerPosition, invertPerspective);
            return;
        }

        if (inputContext.AimInput.sqrMagnitude > 0f)
        {
            inputContext.InputSourceType = InputSourceType.Gamepad;
            return;
        }

        if (inputContext.PointerPressed || inputContext.LaunchTriggeredThisFrame)
        {
            inputContext.InputSourceType = InputSourceType.KeyboardMouse;
            return;
        }

        inputContext.InputSourceType = InputSourceType.None;
    }

    bool UpdateTouchSplitInputs()
    {
        // A completed swipe counts as touch input, so on the frame a finger lifts the touch path
        // still runs and device input does not overwrite that player.
        var hasTouchInput = primaryTouchAssignment.isActive ||
            secondaryTouchAssignment.isActive ||
            BottomPlayerInput.LastCompletedSwipeVector.sqrMagnitude > 0f ||
            TopPlayerInput.LastCompletedSwipeVector.sqrMagnitude > 0f;
        if (!hasTouchInput)
            return false;

        ApplyActiveTouch(ref primaryTouchAssignment, true);
        ApplyActiveTouch(ref secondaryTouchAssignment, false);
        return true;
    }

    /// <summary>
    /// Writes a held finger into the context of the player chosen when the touch began. Example:
    /// start (100,200), current (150,260) gives swipe (50,60), or (-50,-60) when inverted.
    /// </summary>
    void ApplyActiveTouch(ref TouchAssignment assignment, bool isPrimaryTouch)
    {
        if (!assignment.isActive)
            return;

        var inputContext = assignment.playerSlot == PlayerSlot.Bottom ? BottomPlayerInput : TopPlayerInput;
        var currentTouchPosition = isPrimaryTouch
            ? inputManager.CurrentFingerPosition
            : inputManager.CurrentSecondFingerPosition;

        inputContext.InputSourceType = InputSourceType.Touch;
        inputContext.IsTouchActive = true;
        inputContext.PointerPressed = true;
        inputContext.PointerPosition = currentTouchPosition;
        var invertPerspective = ShouldInvertPerspectiveInput(inputContext.PlayerSlot);
        inputContext.CurrentSwipeVector = invertPerspective
            ? assignment.startPosition - currentTouchPosition
            : currentTouchPosition - assignment.startPosition;
        inputContext.MoveInput = ResolveTouchMoveInput(currentTouchPosition, invertPerspective);
    }

    /// <summary>
    /// AimInput is left untouched here, so it stays at the zero set by
    /// PrepareContextForDeviceRefresh.
    /// </summary>
    void UpdateContextFromKeyboardMouse(PlayerInputContext inputContext)
    {
        inputContext.InputSourceType = InputSourceType.KeyboardMouse;
        inputContext.MoveInput = inputManager.CurrentMoveInput;
        inputContext.PointerPosition = inputManager.CurrentPointerPosition;
        inputContext.PointerPressed = inputManager.IsPointerPressed;
        inputContext.LaunchTriggeredThisFrame = primaryLaunchTriggeredThisFrame;
        inputContext.AbilityTriggeredThisFrame = ResolveAbilityTriggered(inputContext.PlayerSlot);
    }

    /// <summary>
    /// Movement takes whichever of the d-pad and the left stick X has the larger magnitude.
    /// Example: d-pad left (-1) and stick 0.4 gives -1; on a tie the stick value wins.
    /// </summary>
    static void UpdateContextFromGamepad(PlayerInputContext inputContext, Gamepad gamepad)
    {
        if (gamepad == null)
            return;

        var leftStickX = gamepad.leftStick.x.ReadValue();
        var dpadX = 0f;
        if (gamepad.dpad.left.isPressed)
            dpadX -= 1f;
        if (gamepad.dpad.right.isPressed)
            dpadX += 1f;

        inputContext.InputSourceType = InputSourceType.Gamepad;
        inputContext.MoveInput = Mathf.Abs(dpadX) > Mathf.Abs(leftStickX) ? dpadX : leftStickX;
        inputContext.AimInput = gamepad.rightStick.ReadValue();
    }

    void HandleLaunchTriggered()
    {
        primaryLaunchTriggeredThisFrame = true;
    }

    void HandleAbilityActivationTriggered()
    {
        // Online, the ability goes to the local player's slot; in every other mode it goes to the
        // bottom player.
        TriggerAbility(PlayerMode == PlayerMode.OnlinePvP ? ResolveOnlinePrimaryPlayerSlot() : PlayerSlot.Bottom);
    }

    /// <summary>
    /// The slot is fixed at touch start: online it is the local slot, in PvAI it is bottom, and in
    /// local PvP it is the screen half where the finger landed.
    /// </summary>
    void HandleTouchStarted(Vector2 position, float time, bool isFirstTouch)
    {
        var assignment = new TouchAssignment
        {
            isActive = true,
            playerSlot = PlayerMode == PlayerMode.OnlinePvP
                ? ResolveOnlinePrimaryPlayerSlot()
                : PlayerMode == PlayerMode.PvAI
                    ? PlayerSlot.Bottom
                    : ResolveTouchPlayerSlot(position),
            startPosition = position
        };

        // A new touch replaces any assignment already stored for that finger index.
        if (isFirstTouch)
            primaryTouchAssignment = assignment;
        else
            secondaryTouchAssignment = assignment;
    }

    /// <summary>
    /// Uses the slot stored at touch start, so a finger that crosses the screen midline still
    /// belongs to its original player.
    /// </summary>
    void HandleTouchEnded(Vector2 position, float time, bool isFirstTouch)
    {
        var assignment = isFirstTouch ? primaryTouchAssignment : secondaryTouchAssignment;
        if (!assignment.isActive)
            return;

        var inputContext = assignment.playerSlot == PlayerSlot.Bottom ? BottomPlayerInput : TopPlayerInput;
        inputContext.InputSourceType = InputSourceType.Touch;
        var invertPerspective = ShouldInvertPerspectiveInput(inputContext.PlayerSlot);
        inputContext.LastCompletedSwipeVector = invertPerspective
            ? assignment.startPosition - position
            : position - assignment.startPosition;
        inputContext.SwipeCompletedThisFrame = true;
        inputContext.IsTouchActive = false;
        inputContext.PointerPressed = false;
        inputContext.CurrentSwipeVector = Vector2.zero;

        if (isFirstTouch)
            primaryTouchAssignment = default;
        else
            secondaryTouchAssignment = default;
    }

    /// <summary>
    /// Right half, including the exact midpoint, gives 1 and left half gives -1. Example: width
    /// 1080, x 540 gives 1, x 539 gives -1, and inverted the signs swap.
    /// </summary>
    static float ResolveTouchMoveInput(Vector2 position, bool invertPerspective = false)
    {
        var moveInput = position.x >= Screen.width * 0.5f ? 1f : -1f;
        return invertPerspective ? -moveInput : moveInput;
    }

    /// <summary>
    /// Unity screen y rises upward, so the upper half of the screen, midline included, maps to the
    /// top player.
    /// </summary>
    static PlayerSlot ResolveTouchPlayerSlot(Vector2 position)
    {
        return position.y >= Screen.height * 0.5f ? PlayerSlot.Top : PlayerSlot.Bottom;
    }

    /// <summary>
    /// True only online, for the top slot, with a session controller present whose local player is
    /// top; local PvP never inverts.
    /// </summary>
    bool ShouldInvertPerspectiveInput(PlayerSlot playerSlot)
    {
        return PlayerMode == PlayerMode.OnlinePvP &&
               playerSlot == PlayerSlot.Top &&
               sessionController &&
               sessionController.LocalPlayerSlot == NetworkPlayerSlot.Top;
    }

    PlayerInputContext ResolveOnlinePrimaryInputContext()
    {
        return ResolveOnlinePrimaryPlayerSlot() == PlayerSlot.Top ? TopPlayerInput : BottomPlayerInput;
    }

    /// <summary>
    /// Falls back to bottom when there is no session controller or the local player is not top.
    /// </summary>
    PlayerSlot ResolveOnlinePrimaryPlayerSlot()
    {
        return sessionController != null && sessionController.LocalPlayerSlot == NetworkPlayerSlot.Top
            ? PlayerSlot.Top
            : PlayerSlot.Bottom;
    }

    /// <summary>
    /// Reads the router-level flag rather than the context flag, so ability triggers survive the
    /// per-frame context refresh.
    /// </summary>
    bool ResolveAbilityTriggered(PlayerSlot playerSlot)
    {
        return playerSlot == PlayerSlot.Top ? topAbilityTriggeredThisFrame : bottomAbilityTriggeredThisFrame;
    }

    struct TouchAssignment
    {
        public bool isActive;
        public PlayerSlot playerSlot;
        public Vector2 startPosition;
    }
}
