/// <summary>
/// Play modes: against AI, local two-player, or online two-player.
/// </summary>
public enum PlayerMode : byte
{
    PvAI = 0,
    LocalPvP = 1,
    OnlinePvP = 2
}
