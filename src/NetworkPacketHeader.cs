/// <summary>
/// Immutable packet header carrying the protocol version, message type, session and player ids,
/// sequence and tick counters, and payload length. The constructor turns null ids into empty
/// strings, so SessionId and PlayerId are never null.
/// </summary>
public readonly struct NetworkPacketHeader
{
  public NetworkPacketHeader(
    byte protocolVersion,
    NetworkMessageType packetType,
    string sessionId,
    string playerId,
    ushort sequence,
    ushort tick,
    ushort payloadLength)
  {
    ProtocolVersion = protocolVersion;
    PacketType = packetType;
    SessionId = sessionId ?? string.Empty;
    PlayerId = playerId ?? string.Empty;
    Sequence = sequence;
    Tick = tick;
    PayloadLength = payloadLength;
  }

  public byte ProtocolVersion { get; }

  public NetworkMessageType PacketType { get; }

  public string SessionId { get; }

  public string PlayerId { get; }

  public ushort Sequence { get; }

  public ushort Tick { get; }

  public ushort PayloadLength { get; }
}
