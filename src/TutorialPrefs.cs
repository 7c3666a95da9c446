/*
 * Static forwarder for tutorial progress over one swappable ITutorialProgressRepository,
 * defaulting to PlayerPrefs storage. Assigning Repository changes where every later call reads and
 * writes.
 */
using System;

public static class TutorialPrefs
{
    private static ITutorialProgressRepository repository = new PlayerPrefsTutorialProgressRepository();

    public static ITutorialProgressRepository Repository
    {
        get => repository;
        // Null is rejected, so the forwarding members always have a repository to call.
        set => repository = value ?? throw new ArgumentNullException(nameof(value));
    }

    public static void UseDefaultRepository()
    {
        repository = new PlayerPrefsTutorialProgressRepository();
    }

    public static bool HasBeenPrompted => repository.HasBeenPrompted;
    public static bool HasBeenCompleted => repository.HasBeenCompleted;

    public static void MarkPrompted() => repository.MarkPrompted();
    public static void MarkCompleted() => repository.MarkCompleted();
    public static void ResetAll() => repository.ResetAll();
}
