/// <summary>
/// Server session lifecycle from Created through InMatch to Completed or Failed, then Disposed.
/// </summary>
public enum ServerSessionState : byte
{
    Created = 0,
    Lobby = 1,
    InMatch = 2,
    Completed = 3,
    Failed = 4,
    Disposed = 5
}
