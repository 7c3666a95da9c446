/// <summary>
/// Supplies a get-or-create player ID, and loads a profile snapshot given fallback display name,
/// icon, border and rank IDs.
/// </summary>
public interface IPlayerProfileRepository
{
    string GetOrCreatePlayerId();
    PlayerProfileSnapshot Load(
        string fallbackDisplayName,
        string fallbackIconId,
        string fallbackBorderId,
        string fallbackRankId);
    void Save(PlayerProfileSnapshot snapshot);
}
