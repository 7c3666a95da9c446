/// <summary>
/// Persists one AuthSession; TryLoad reports whether a stored session exists.
/// </summary>
public interface IAuthSessionRepository
{
    bool TryLoad(out AuthSession session);
    void Save(AuthSession session);
    void Clear();
}
