/// <summary>
/// Network session states, from Offline through InMatch to Disconnected or Failed.
/// </summary>
public enum NetworkSessionState : byte
{
    Offline = 0,
    Connecting = 1,
    Lobby = 2,
    LoadingMatch = 3,
    InMatch = 4,
    Disconnecting = 5,
    Disconnected = 6,
    Failed = 7
}
