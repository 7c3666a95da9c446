/// <summary>
/// Reasons a server refuses a connection, covering version, session, token, duplicate and capacity
/// checks, with None as 0.
/// </summary>
public enum ServerRejectReason : byte
{
    None = 0,
    InvalidProtocolVersion = 1,
    InvalidBuildVersion = 2,
    UnknownSession = 3,
    InvalidPlayerToken = 4,
    SessionFull = 5,
    SessionAlreadyStarted = 6,
    DuplicatePlayer = 7,
    ServerAtCapacity = 8,
    UnapprovedConnection = 9,
    NoActiveSession = 10
}
