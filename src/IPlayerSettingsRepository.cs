/// <summary>
/// Loads and saves a single PlayerSettingsSnapshot.
/// </summary>
public interface IPlayerSettingsRepository
{
    PlayerSettingsSnapshot Load();
    void Save(PlayerSettingsSnapshot settingsSnapshot);
}
