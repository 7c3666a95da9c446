/*
 * Static entry point for profile persistence that forwards every call to one swappable
 * IPlayerProfileRepository, by default the PlayerPrefs implementation. Assigning Repository
 * redirects all later calls, and UseDefaultRepository restores the default.
 */
using System;

public static class PlayerProfilePrefs
{
    private static IPlayerProfileRepository repository = new PlayerPrefsPlayerProfileRepository();

    public static IPlayerProfileRepository Repository
    {
        get => repository;
        // Null is rejected, so the forwarding methods never dereference a null repository.
        set => repository = value ?? throw new ArgumentNullException(nameof(value));
    }

    public static void UseDefaultRepository()
    {
        repository = new PlayerPrefsPlayerProfileRepository();
    }

    public static string GetOrCreatePlayerId()
    {
        return repository.GetOrCreatePlayerId();
    }

    public static PlayerProfileSnapshot Load(string fallbackDisplayName, string fallbackIconId, string fallbackBorderId, string fallbackRankId)
    {
        return repository.Load(fallbackDisplayName, fallbackIconId, fallbackBorderId, fallbackRankId);
    }

    public static void Save(PlayerProfileSnapshot snapshot)
    {
        repository.Save(snapshot);
    }

    public static void SaveDefaultsForNewAccount()
    {
        // A stored display name and rank are kept when present, while icon and border are
        // overwritten below even if already stored; the player ID is not touched.
        var snapshot = repository.Load("Player", "arbiter_core", "wardens_pledge_a", "bronze_3");
        snapshot.profileIconId = "arbiter_core";
        snapshot.profileBorderId = "wardens_pledge_a";
        repository.Save(snapshot);
    }
}
