/// <summary>
/// Tracks two tutorial flags, prompted and completed, with markers and a full reset.
/// </summary>
public interface ITutorialProgressRepository
{
    bool HasBeenPrompted { get; }

    bool HasBeenCompleted { get; }

    void MarkPrompted();
    void MarkCompleted();
    void ResetAll();
}
