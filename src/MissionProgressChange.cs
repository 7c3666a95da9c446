/// <summary>
/// Pairs one mission's progress before and after an update. CompletedNow is true only for the step
/// that crosses Target, such as 4 to 5 with target 5, not 5 to 6.
/// </summary>
public sealed class MissionProgressChange
{
    public AccountMission Mission { get; }
    public int PreviousProgress { get; }
    public int CurrentProgress { get; }
    public int Target { get; }
    public bool CompletedNow => PreviousProgress < Target && CurrentProgress >= Target;

    public MissionProgressChange(AccountMission mission, int previousProgress, int currentProgress, int target)
    {
        Mission = mission;
        PreviousProgress = previousProgress;
        CurrentProgress = currentProgress;
        Target = target;
    }
}
