/*
 * Immutable envelope for one message passed through the network transport: its type, delivery,
 * sender slot and payload, plus optional session, player, sequence and tick stamps.
 */
using System;

public readonly struct NetworkTransportMessage
{
    public NetworkTransportMessage(
        NetworkMessageType messageType,
        NetworkDeliveryType deliveryType,
        NetworkPlayerSlot senderPlayerSlot,
        byte[] payload,
        string sessionId = "",
        string playerId = "",
        ushort sequence = 0,
        ushort tick = 0)
    {
        MessageType = messageType;
        DeliveryType = deliveryType;
        SenderPlayerSlot = senderPlayerSlot;
        // Nulls become empty values here, so readers of Payload, SessionId and PlayerId never see
        // null; Payload keeps the caller's own array.
        Payload = payload ?? Array.Empty<byte>();
        SessionId = sessionId ?? string.Empty;
        PlayerId = playerId ?? string.Empty;
        Sequence = sequence;
        Tick = tick;
    }

    public NetworkMessageType MessageType { get; }

    public NetworkDeliveryType DeliveryType { get; }

    public NetworkPlayerSlot SenderPlayerSlot { get; }

    public byte[] Payload { get; }

    public string SessionId { get; }

    public string PlayerId { get; }

    public ushort Sequence { get; }

    public ushort Tick { get; }
}
