/// <summary>
/// Loads, saves and clears a single AccountLoadout.
/// </summary>
public interface IPlayerLoadoutRepository
{
    AccountLoadout Load();
    void Save(AccountLoadout loadout);
    void Clear();
}
