/*
 * Static front over a single PlayerPrefs-backed loadout repository. It adds a way to pick the
 * newer of a local and an account loadout, and a factory for a default loadout.
 */
using System;

public static class PlayerLoadoutPrefs
{
    private static readonly IPlayerLoadoutRepository repository = new PlayerPrefsPlayerLoadoutRepository();

    public static AccountLoadout Load()
    {
        return repository.Load();
    }

    public static void Save(AccountLoadout loadout)
    {
        repository.Save(loadout);
    }

    public static void Clear()
    {
        repository.Clear();
    }

    /// <summary>
    /// A null account loadout returns the local one. When the timestamps are equal the account
    /// loadout wins, because the comparison is strict.
    /// </summary>
    public static AccountLoadout ResolveMostRecent(AccountLoadout accountLoadout)
    {
        var localLoadout = Load();
        if (accountLoadout == null)
        {
            return localLoadout;
        }

        return localLoadout.UpdatedAtUtc > accountLoadout.UpdatedAtUtc
            ? localLoadout
            : accountLoadout;
    }

    public static AccountLoadout CreateDefault(string playerId = null)
    {
        return new AccountLoadout(
            playerId ?? string.Empty,
            wardenId: "equalizer",
            updatedAtUtc: DateTimeOffset.UtcNow);
    }
}
