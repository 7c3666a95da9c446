/// <summary>
/// Immutable outcome of claiming a mission: the resulting mission state, whether a reward was
/// granted, and the balance afterward.
/// </summary>
public sealed class MissionClaimResult
{
    public AccountMission Mission { get; }
    public bool RewardGranted { get; }
    public int BalanceAfter { get; }

    internal MissionClaimResult(
        AccountMission mission,
        bool rewardGranted,
        int balanceAfter)
    {
        Mission = mission;
        RewardGranted = rewardGranted;
        BalanceAfter = balanceAfter;
    }
}
