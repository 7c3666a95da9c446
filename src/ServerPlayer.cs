/// <summary>
/// One seat of a ServerSession: its slot and whether a peer currently holds it.
/// </summary>
public sealed class ServerPlayer
{
    public ServerPlayer(NetworkPlayerSlot playerSlot)
    {
        PlayerSlot = playerSlot;
    }

    public NetworkPlayerSlot PlayerSlot { get; }

    public bool IsConnected { get; private set; }

    public void SetConnected(bool isConnected)
    {
        IsConnected = isConnected;
    }
}
