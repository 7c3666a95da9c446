/*
 * Converts the game's network messages to and from compact little-endian byte arrays, using
 * BinaryWriter and BinaryReader over a MemoryStream. A transport packet wraps a message: its
 * header carries a version, a message type, session and player strings, sequence, tick and a
 * ushort payload length. The payload bytes come from one of the message-specific Serialize methods
 * and are decoded by the matching Deserialize method. Each pair must write and read the same
 * fields in the same order and width, because nothing in the bytes labels a field. Only the
 * transport decoder catches errors; the message decoders let read failures on truncated input
 * propagate to the caller.
 */
using System;
using System.IO;

public static class NetworkProtocolSerializer
{
    /// <summary>
    /// No method in this class reads this value; the transport header writes whatever
    /// ProtocolVersion the header holds, and the decoder returns the received byte without
    /// comparing it to this constant.
    /// </summary>
    public const byte CurrentProtocolVersion = 4;

    public static byte[] SerializeTransportPacket(NetworkPacketHeader header, byte[] payload)
    {
        // A null payload is treated as empty, so the packet still carries a zero length prefix and
        // the decoder returns an empty array rather than null.
        if (payload == null)
        {
            payload = Array.Empty<byte>();
        }

        using MemoryStream stream = new();
        using BinaryWriter writer = new(stream);
        // Header layout is a version byte, a type byte, two length-prefixed strings, then three
        // 2-byte fields; TryDeserializeTransportPacket reads exactly this order.
        writer.Write(header.ProtocolVersion);
        writer.Write((byte)header.PacketType);
        // Null ids are written as empty strings, each costing a single zero length byte, and come
        // back as empty strings rather than null.
        writer.Write(header.SessionId ?? string.Empty);
        writer.Write(header.PlayerId ?? string.Empty);
        // Sequence and Tick are read back with ReadUInt16, so they must stay 2-byte values here or
        // every later field shifts.
        writer.Write(header.Sequence);
        writer.Write(header.Tick);
        // The length prefix is a ushort, so the payload must stay within 65535 bytes for the
        // prefix to match the bytes that follow; a 70000-byte payload would be announced as 4464.
        writer.Write((ushort)payload.Length);
        // An empty payload writes nothing after its length, so the header is the whole packet.
        if (payload.Length > 0)
        {
            writer.Write(payload);
        }

        return stream.ToArray();
    }

    public static bool TryDeserializeTransportPacket(byte[] packetBytes, out NetworkPacketHeader header, out byte[] payload)
    {
        // Outputs are set up front so that every false return leaves a default header and an empty
        // payload.
        header = default;
        payload = Array.Empty<byte>();
        // Packets shorter than 11 bytes are rejected before any read is attempted.
        if (packetBytes == null || packetBytes.Length < 11)
        {
            return false;
        }

        try
        {
            using MemoryStream stream = new(packetBytes, false);
            using BinaryReader reader = new(stream);
            byte protocolVersion = reader.ReadByte();
            // The type byte is cast without a range check, so unknown values pass through as
            // undefined enum members.
            NetworkMessageType packetType = (NetworkMessageType)reader.ReadByte();
            // If a string's length prefix runs past the end of the buffer, ReadString throws and
            // the catch below turns that into false.
            string sessionId = reader.ReadString();
            string playerId = reader.ReadString();
            ushort sequence = reader.ReadUInt16();
            ushort tick = reader.ReadUInt16();
            ushort payloadLength = reader.ReadUInt16();
            // ReadBytes would return a shorter array at end of stream instead of throwing, so the
            // declared length is checked against the remaining bytes first; e.g. a 20-byte packet
            // at position 14 declaring 10 bytes fails because only 6 remain. Trailing bytes beyond
            // the declared payload are ignored.
            if (payloadLength > stream.Length - stream.Position)
            {
                return false;
            }

            payload = payloadLength > 0 ? reader.ReadBytes(payloadLength) : Array.Empty<byte>();
            // The header keeps the declared payload length, which equals payload.Length once the
            // check above has passed.
            header = new NetworkPacketHeader(protocolVersion, packetType, sessionId, playerId, sequence, tick, payloadLength);
            return true;
        }
        catch (Exception)
        {
            // Any failure inside the try, such as EndOfStreamException on a truncated field, ends
            // in the same false result with outputs reset.
            header = default;
            payload = Array.Empty<byte>();
            return false;
        }
    }

    /// <summary>
    /// Client hello payload is four length-prefixed strings followed by the protocol version byte.
    /// Unlike the other serializers, these strings are written without null substitution, so each
    /// must be non-null.
    /// </summary>
    public static byte[] SerializeClientHello(NetworkClientHello hello)
    {
        using MemoryStream stream = new();
        using BinaryWriter writer = new(stream);
        writer.Write(hello.SessionId);
        writer.Write(hello.PlayerId);
        writer.Write(hello.PlayerToken);
        writer.Write(hello.ClientBuildVersion);
        writer.Write(hello.ProtocolVersion);
        return stream.ToArray();
    }

    /// <summary>
    /// Reads the hello fields in the order they were written; a truncated payload throws instead of
    /// returning a flag, so the caller must handle exceptions.
    /// </summary>
    public static NetworkClientHello DeserializeClientHello(byte[] payload)
    {
        using MemoryStream stream = new(payload, false);
        using BinaryReader reader = new(stream);
        string sessionId = reader.ReadString();
        string playerId = reader.ReadString();
        string playerToken = reader.ReadString();
        string clientBuildVersion = reader.ReadString();
        byte protocolVersion = reader.ReadByte();
        return new NetworkClientHello(sessionId, playerId, playerToken, clientBuildVersion, protocolVersion);
    }

    /// <summary>
    /// Welcome payload is the session id, the slot byte, the tick-rate and snapshot-rate bytes, the
    /// 4-byte match seed, then the bottom and top player tickets.
    /// </summary>
    public static byte[] SerializeServerWelcome(NetworkServerWelcome welcome)
    {
        using MemoryStream stream = new();
        using BinaryWriter writer = new(stream);
        writer.Write(welcome.AcceptedSessionId ?? string.Empty);
        // The slot enum is narrowed to one byte, so only values up to 255 survive the round trip.
        writer.Write((byte)welcome.AssignedPlayerSlot);
        writer.Write(welcome.ServerTickRate);
        writer.Write(welcome.SnapshotRate);
        writer.Write(welcome.MatchSeed);
        // The bottom ticket precedes the top one; the reader relies only on this position to tell
        // them apart.
        SerializePlayerTicket(writer, welcome.BottomPlayerTicket);
        SerializePlayerTicket(writer, welcome.TopPlayerTicket);
        return stream.ToArray();
    }

    public static NetworkServerWelcome DeserializeServerWelcome(byte[] payload)
    {
        using MemoryStream stream = new(payload, false);
        using BinaryReader reader = new(stream);
        string acceptedSessionId = reader.ReadString();
        NetworkPlayerSlot playerSlot = (NetworkPlayerSlot)reader.ReadByte();
        byte serverTickRate = reader.ReadByte();
        byte snapshotRate = reader.ReadByte();
        uint matchSeed = reader.ReadUInt32();
        NetworkPlayerConnectionTicket bottomPlayerTicket = DeserializePlayerTicket(reader);
        NetworkPlayerConnectionTicket topPlayerTicket = DeserializePlayerTicket(reader);
        return new NetworkServerWelcome(
            acceptedSessionId,
            playerSlot,
            serverTickRate,
            snapshotRate,
            matchSeed,
            bottomPlayerTicket,
            topPlayerTicket);
    }

    /// <summary>
    /// Ticket layout is id, token, slot byte, then the four profile strings in the same order
    /// WriteProfileSnapshot uses.
    /// </summary>
    private static void SerializePlayerTicket(BinaryWriter writer, NetworkPlayerConnectionTicket ticket)
    {
        writer.Write(ticket.playerId ?? string.Empty);
        writer.Write(ticket.playerToken ?? string.Empty);
        writer.Write((byte)ticket.playerSlot);
        writer.Write(ticket.profile.displayName ?? string.Empty);
        writer.Write(ticket.profile.profileIconId ?? string.Empty);
        writer.Write(ticket.profile.profileBorderId ?? string.Empty);
        writer.Write(ticket.profile.rankId ?? string.Empty);
    }

    private static NetworkPlayerConnectionTicket DeserializePlayerTicket(BinaryReader reader)
    {
        // Object initializer members are evaluated in written order, so the reads follow the
        // ticket layout; the four profile strings reach the PlayerProfileSnapshot constructor in
        // written order as well.
        return new NetworkPlayerConnectionTicket
        {
            playerId = reader.ReadString(),
            playerToken = reader.ReadString(),
            playerSlot = (NetworkPlayerSlot)reader.ReadByte(),
            profile = new PlayerProfileSnapshot(
                reader.ReadString(),
                reader.ReadString(),
                reader.ReadString(),
                reader.ReadString())
        };
    }

    /// <summary>
    /// Reject reasons, player slots and winning factions each travel as a single byte; only the
    /// first byte is read back, and any extra bytes are ignored.
    /// </summary>
    public static byte[] SerializeServerReject(ServerRejectReason reason)
    {
        return new[] { (byte)reason };
    }

    public static ServerRejectReason DeserializeServerReject(byte[] payload)
    {
        // A null or empty payload decodes as None rather than throwing.
        if (payload == null || payload.Length == 0)
        {
            return ServerRejectReason.None;
        }

        return (ServerRejectReason)payload[0];
    }

    public static byte[] SerializePlayerSlot(NetworkPlayerSlot playerSlot)
    {
        return new[] { (byte)playerSlot };
    }

    public static NetworkPlayerSlot DeserializePlayerSlot(byte[] payload)
    {
        // A null or empty payload maps to NetworkPlayerSlot.None.
        if (payload == null || payload.Length == 0)
        {
            return NetworkPlayerSlot.None;
        }

        return (NetworkPlayerSlot)payload[0];
    }

    /// <summary>
    /// Four bytes in all: the current tick, then the start tick, each a ushort, which is why the
    /// stream starts with capacity 4.
    /// </summary>
    public static byte[] SerializeStartMatch(ushort currentTick, ushort startTick)
    {
        using MemoryStream stream = new(4);
        using BinaryWriter writer = new(stream);
        writer.Write(currentTick);
        writer.Write(startTick);
        return stream.ToArray();
    }

    /// <summary>
    /// A payload shorter than four bytes makes ReadUInt16 throw EndOfStreamException.
    /// </summary>
    public static (ushort CurrentTick, ushort StartTick) DeserializeStartMatch(byte[] payload)
    {
        using MemoryStream stream = new(payload, false);
        using BinaryReader reader = new(stream);
        ushort currentTick = reader.ReadUInt16();
        ushort startTick = reader.ReadUInt16();
        return (currentTick, startTick);
    }

    public static byte[] SerializeWinningFaction(BrickFaction winningFaction)
    {
        return new[] { (byte)winningFaction };
    }

    public static BrickFaction DeserializeWinningFaction(byte[] payload)
    {
        // A null or empty payload is read as Neutral.
        if (payload == null || payload.Length == 0)
        {
            return BrickFaction.Neutral;
        }

        return (BrickFaction)payload[0];
    }

    /// <summary>
    /// Descriptor layout is the match id, three enum bytes, the connected and max player counts,
    /// two player identities, then ten visual loadouts in bottom-then-top pairs, ordered warden,
    /// brick, breaker, fallout, field.
    /// </summary>
    public static byte[] SerializeMatchDescriptor(NetworkMatchDescriptor descriptor)
    {
        using MemoryStream stream = new();
        using BinaryWriter writer = new(stream);
        writer.Write(descriptor.matchId ?? string.Empty);
        writer.Write((byte)descriptor.playerMode);
        writer.Write((byte)descriptor.gameType);
        writer.Write((byte)descriptor.sessionState);
        // Both counts are read back with ReadByte, so they must be single-byte values here.
        writer.Write(descriptor.connectedPlayers);
        writer.Write(descriptor.maxPlayers);
        WritePlayerIdentity(writer, descriptor.bottomPlayerIdentity);
        WritePlayerIdentity(writer, descriptor.topPlayerIdentity);
        // Each loadout is written through its Sanitized copy, so the receiver gets sanitized ids
        // even though the read side applies no sanitizing.
        WriteWardenVisualLoadout(writer, descriptor.bottomWardenVisuals);
        WriteWardenVisualLoadout(writer, descriptor.topWardenVisuals);
        WriteBrickVisualLoadout(writer, descriptor.bottomBrickVisuals);
        WriteBrickVisualLoadout(writer, descriptor.topBrickVisuals);
        WriteBreakerVisualLoadout(writer, descriptor.bottomBreakerVisuals);
        WriteBreakerVisualLoadout(writer, descriptor.topBreakerVisuals);
        WriteFalloutVisualLoadout(writer, descriptor.bottomFalloutVisuals);
        WriteFalloutVisualLoadout(writer, descriptor.topFalloutVisuals);
        WriteFieldVisualLoadout(writer, descriptor.bottomFieldVisuals);
        WriteFieldVisualLoadout(writer, descriptor.topFieldVisuals);
        return stream.ToArray();
    }

    public static NetworkMatchDescriptor DeserializeMatchDescriptor(byte[] payload)
    {
        using MemoryStream stream = new(payload, false);
        using BinaryReader reader = new(stream);
        // The initializer reads through the two identities in written order; the loadouts are read
        // by the separate statements below, which must keep the exact sequence of the writer's
        // calls.
        NetworkMatchDescriptor descriptor = new()
        {
            matchId = reader.ReadString(),
            playerMode = (PlayerMode)reader.ReadByte(),
            gameType = (GameType)reader.ReadByte(),
            sessionState = (NetworkSessionState)reader.ReadByte(),
            connectedPlayers = reader.ReadByte(),
            maxPlayers = reader.ReadByte(),
            bottomPlayerIdentity = ReadPlayerIdentity(reader),
            topPlayerIdentity = ReadPlayerIdentity(reader)
        };
        descriptor.bottomWardenVisuals = ReadWardenVisualLoadout(reader);
        descriptor.topWardenVisuals = ReadWardenVisualLoadout(reader);
        descriptor.bottomBrickVisuals = ReadBrickVisualLoadout(reader);
        descriptor.topBrickVisuals = ReadBrickVisualLoadout(reader);
        descriptor.bottomBreakerVisuals = ReadBreakerVisualLoadout(reader);
        descriptor.topBreakerVisuals = ReadBreakerVisualLoadout(reader);
        descriptor.bottomFalloutVisuals = ReadFalloutVisualLoadout(reader);
        descriptor.topFalloutVisuals = ReadFalloutVisualLoadout(reader);
        descriptor.bottomFieldVisuals = ReadFieldVisualLoadout(reader);
        descriptor.topFieldVisuals = ReadFieldVisualLoadout(reader);
        return descriptor;
    }

    /// <summary>
    /// Two ushort packet intervals, bottom then top, four bytes in all.
    /// </summary>
    public static byte[] SerializeConnectivitySnapshot(NetworkConnectivitySnapshot snapshot)
    {
        using MemoryStream stream = new(4);
        using BinaryWriter writer = new(stream);
        writer.Write(snapshot.bottomPacketIntervalMilliseconds);
        writer.Write(snapshot.topPacketIntervalMilliseconds);
        return stream.ToArray();
    }

    public static NetworkConnectivitySnapshot DeserializeConnectivitySnapshot(byte[] payload)
    {
        using MemoryStream stream = new(payload, false);
        using BinaryReader reader = new(stream);
        // C# evaluates constructor arguments left to right, so the first read is the bottom
        // interval and the second the top.
        return new NetworkConnectivitySnapshot(reader.ReadUInt16(), reader.ReadUInt16());
    }

    /// <summary>
    /// Identity layout is the slot byte, the player id, then the four profile strings;
    /// ReadPlayerIdentity reads the same sequence.
    /// </summary>
    private static void WritePlayerIdentity(BinaryWriter writer, NetworkPlayerIdentity identity)
    {
        writer.Write((byte)identity.playerSlot);
        writer.Write(identity.playerId ?? string.Empty);
        WriteProfileSnapshot(writer, identity.profile);
    }

    private static void WriteWardenVisualLoadout(BinaryWriter writer, WardenVisualLoadout loadout)
    {
        // Only the sanitized copy is serialized; the raw loadout's values never reach the stream.
        WardenVisualLoadout sanitized = loadout.Sanitized();
        writer.Write(sanitized.wardenId);
        writer.Write(sanitized.wardenSkinId);
    }

    private static WardenVisualLoadout ReadWardenVisualLoadout(BinaryReader reader)
    {
        // Reads the warden id, then the skin id, in the order they were written, with no
        // sanitizing on read.
        return new WardenVisualLoadout(reader.ReadString(), reader.ReadString());
    }

    private static void WriteBrickVisualLoadout(BinaryWriter writer, BrickVisualLoadout loadout)
    {
        // Each single-skin loadout is one length-prefixed string taken from its sanitized copy.
        writer.Write(loadout.Sanitized().brickSkinId);
    }

    private static BrickVisualLoadout ReadBrickVisualLoadout(BinaryReader reader)
    {
        // Reads the one string back as is, without sanitizing.
        return new BrickVisualLoadout(reader.ReadString());
    }

    private static void WriteBreakerVisualLoadout(BinaryWriter writer, BreakerVisualLoadout loadout)
    {
        writer.Write(loadout.Sanitized().breakerSkinId);
    }

    private static BreakerVisualLoadout ReadBreakerVisualLoadout(BinaryReader reader)
    {
        return new BreakerVisualLoadout(reader.ReadString());
    }

    private static void WriteFalloutVisualLoadout(BinaryWriter writer, FalloutVisualLoadout loadout)
    {
        writer.Write(loadout.Sanitized().falloutSkinId);
    }

    private static FalloutVisualLoadout ReadFalloutVisualLoadout(BinaryReader reader)
    {
        return new FalloutVisualLoadout(reader.ReadString());
    }

    private static void WriteFieldVisualLoadout(BinaryWriter writer, FieldVisualLoadout loadout)
    {
        // The field skin pair is the last data in the match descriptor payload.
        writer.Write(loadout.Sanitized().fieldSkinId);
    }

    private static FieldVisualLoadout ReadFieldVisualLoadout(BinaryReader reader)
    {
        return new FieldVisualLoadout(reader.ReadString());
    }

    private static NetworkPlayerIdentity ReadPlayerIdentity(BinaryReader reader)
    {
        // Arguments evaluate left to right, matching WritePlayerIdentity: slot byte, id, then
        // profile.
        return new NetworkPlayerIdentity(
            (NetworkPlayerSlot)reader.ReadByte(),
            reader.ReadString(),
            ReadProfileSnapshot(reader));
    }

    /// <summary>
    /// Profile layout is shared with player tickets: display name, icon id, border id, rank id,
    /// with nulls written as empty strings.
    /// </summary>
    private static void WriteProfileSnapshot(BinaryWriter writer, PlayerProfileSnapshot snapshot)
    {
        writer.Write(snapshot.displayName ?? string.Empty);
        writer.Write(snapshot.profileIconId ?? string.Empty);
        writer.Write(snapshot.profileBorderId ?? string.Empty);
        writer.Write(snapshot.rankId ?? string.Empty);
    }

    private static PlayerProfileSnapshot ReadProfileSnapshot(BinaryReader reader)
    {
        // Reads the four profile strings in written order, so the constructor must take them in
        // that same order.
        return new PlayerProfileSnapshot(
            reader.ReadString(),
            reader.ReadString(),
            reader.ReadString(),
            reader.ReadString());
    }

    /// <summary>
    /// The size is fixed at 2 + 3×1 + 6×2 + 1 = 18 bytes, hence the initial capacity of 18; each
    /// field's width must match the reads in DeserializeInputPacket.
    /// </summary>
    public static byte[] SerializeInputPacket(NetworkInputPacket packet)
    {
        // Payload layout:
        // ushort sourceTick, sbyte moveInput, sbyte aimX, sbyte aimY,
        // short pointerPositionX, short pointerPositionY, short swipeX, short swipeY,
        // short paddlePositionX, short paddleVelocityX, byte flags.
        using MemoryStream stream = new(18);
        using BinaryWriter writer = new(stream);
        writer.Write(packet.sourceTick);
        writer.Write(packet.moveInput);
        writer.Write(packet.aimX);
        writer.Write(packet.aimY);
        writer.Write(packet.pointerPositionX);
        writer.Write(packet.pointerPositionY);
        writer.Write(packet.swipeX);
        writer.Write(packet.swipeY);
        writer.Write(packet.paddlePositionX);
        writer.Write(packet.paddleVelocityX);
        writer.Write(packet.flags);
        return stream.ToArray();
    }

    /// <summary>
    /// A payload shorter than 18 bytes throws EndOfStreamException at the first missing field.
    /// </summary>
    public static NetworkInputPacket DeserializeInputPacket(byte[] payload)
    {
        using MemoryStream stream = new(payload, false);
        using BinaryReader reader = new(stream);
        return new NetworkInputPacket
        {
            sourceTick = reader.ReadUInt16(),
            moveInput = reader.ReadSByte(),
            aimX = reader.ReadSByte(),
            aimY = reader.ReadSByte(),
            pointerPositionX = reader.ReadInt16(),
            pointerPositionY = reader.ReadInt16(),
            swipeX = reader.ReadInt16(),
            swipeY = reader.ReadInt16(),
            paddlePositionX = reader.ReadInt16(),
            paddleVelocityX = reader.ReadInt16(),
            flags = reader.ReadByte()
        };
    }

    /// <summary>
    /// Snapshot layout is a ushort tick, then five count-prefixed arrays in the order balls,
    /// paddles, bricks, abilities, ability projectiles.
    /// </summary>
    public static byte[] SerializeSnapshot(NetworkSnapshot snapshot)
    {
        using MemoryStream stream = new();
        using BinaryWriter writer = new(stream);
        writer.Write(snapshot.tick);
        WriteBallStates(writer, snapshot.balls);
        WritePaddleStates(writer, snapshot.paddles);
        WriteBrickStates(writer, snapshot.bricks);
        WriteAbilityStates(writer, snapshot.abilities);
        WriteAbilityProjectileStates(writer, snapshot.abilityProjectiles);
        return stream.ToArray();
    }

    public static NetworkSnapshot DeserializeSnapshot(byte[] payload)
    {
        using MemoryStream stream = new(payload, false);
        using BinaryReader reader = new(stream);
        // Initializer members are read in written order, which must match the writer's section
        // order.
        return new NetworkSnapshot
        {
            tick = reader.ReadUInt16(),
            balls = ReadBallStates(reader),
            paddles = ReadPaddleStates(reader),
            bricks = ReadBrickStates(reader),
            abilities = ReadAbilityStates(reader),
            abilityProjectiles = ReadAbilityProjectileStates(reader)
        };
    }

    private static void WriteBallStates(BinaryWriter writer, NetworkBallState[] states)
    {
        // A null array is written as count zero and decodes as an empty array, not null.
        if (states == null)
        {
            states = Array.Empty<NetworkBallState>();
        }

        // Per-ball layout: byte ballId, short positionX, short positionY, short velocityX,
        // short velocityY, ushort damage, byte flags.
        writer.Write((ushort)states.Length);
        for (int index = 0; index < states.Length; index++)
        {
            NetworkBallState state = states[index];
            // As ReadBallStates reads them, each ball takes 1 + 4×2 + 2 + 1 = 12 bytes, so three
            // balls cost 2 + 36 bytes including the count.
            writer.Write(state.ballId);
            writer.Write(state.positionX);
            writer.Write(state.positionY);
            writer.Write(state.velocityX);
            writer.Write(state.velocityY);
            writer.Write(state.damage);
            writer.Write(state.flags);
        }
    }

    private static NetworkBallState[] ReadBallStates(BinaryReader reader)
    {
        // The count is taken on trust; a count larger than the remaining data makes a later read
        // throw EndOfStreamException.
        int count = reader.ReadUInt16();
        NetworkBallState[] states = new NetworkBallState[count];
        for (int index = 0; index < count; index++)
        {
            states[index] = new NetworkBallState
            {
                ballId = reader.ReadByte(),
                positionX = reader.ReadInt16(),
                positionY = reader.ReadInt16(),
                velocityX = reader.ReadInt16(),
                velocityY = reader.ReadInt16(),
                damage = reader.ReadUInt16(),
                flags = reader.ReadByte()
            };
        }

        return states;
    }

    private static void WritePaddleStates(BinaryWriter writer, NetworkPaddleState[] states)
    {
        if (states == null)
        {
            states = Array.Empty<NetworkPaddleState>();
        }

        // Per-paddle layout: short positionX, short positionY, short velocityX,
        // short velocityY, sbyte moveInput, byte flags.
        writer.Write((ushort)states.Length);
        for (int index = 0; index < states.Length; index++)
        {
            NetworkPaddleState state = states[index];
            // As ReadPaddleStates reads them, each paddle takes 4×2 + 1 + 1 = 10 bytes.
            writer.Write(state.positionX);
            writer.Write(state.positionY);
            writer.Write(state.velocityX);
            writer.Write(state.velocityY);
            writer.Write(state.moveInput);
            writer.Write(state.flags);
        }
    }

    private static NetworkPaddleState[] ReadPaddleStates(BinaryReader reader)
    {
        int count = reader.ReadUInt16();
        NetworkPaddleState[] states = new NetworkPaddleState[count];
        for (int index = 0; index < count; index++)
        {
            states[index] = new NetworkPaddleState
            {
                positionX = reader.ReadInt16(),
                positionY = reader.ReadInt16(),
                velocityX = reader.ReadInt16(),
                velocityY = reader.ReadInt16(),
                moveInput = reader.ReadSByte(),
                flags = reader.ReadByte()
            };
        }

        return states;
    }

    private static void WriteBrickStates(BinaryWriter writer, NetworkBrickState[] states)
    {
        if (states == null)
        {
            states = Array.Empty<NetworkBrickState>();
        }

        // The count is cast to ushort, so the array must stay under 65536 entries to decode
        // correctly.
        writer.Write((ushort)states.Length);
        for (int index = 0; index < states.Length; index++)
        {
            NetworkBrickState state = states[index];
            // Each brick takes 4 bytes: an id byte, a flags byte and a ushort health, so brick ids
            // are limited to 0–255.
            writer.Write(state.brickId);
            writer.Write(state.flags);
            writer.Write(state.health);
        }
    }

    private static NetworkBrickState[] ReadBrickStates(BinaryReader reader)
    {
        int count = reader.ReadUInt16();
        NetworkBrickState[] states = new NetworkBrickState[count];
        for (int index = 0; index < count; index++)
        {
            states[index] = new NetworkBrickState
            {
                brickId = reader.ReadByte(),
                flags = reader.ReadByte(),
                health = reader.ReadUInt16()
            };
        }

        return states;
    }

    private static void WriteAbilityStates(BinaryWriter writer, NetworkWardenAbilityState[] states)
    {
        if (states == null)
        {
            states = Array.Empty<NetworkWardenAbilityState>();
        }

        writer.Write((ushort)states.Length);
        for (int index = 0; index < states.Length; index++)
        {
            NetworkWardenAbilityState state = states[index];
            writer.Write(state.playerSlot);
            writer.Write(state.abilityId);
            writer.Write(state.state);
            writer.Write(state.cooldownRemainingTicks);
            // A null ability payload is written as length zero and comes back as an empty array.
            byte[] payload = state.payload ?? Array.Empty<byte>();
            // The variable part is prefixed with a ushort length so the reader can find where the
            // next ability starts; e.g. a 3-byte payload makes this entry 1 + 1 + 1 + 2 + 2 + 3 =
            // 10 bytes.
            writer.Write((ushort)payload.Length);
            if (payload.Length > 0)
            {
                writer.Write(payload);
            }
        }
    }

    private static NetworkWardenAbilityState[] ReadAbilityStates(BinaryReader reader)
    {
        int count = reader.ReadUInt16();
        NetworkWardenAbilityState[] states = new NetworkWardenAbilityState[count];
        for (int index = 0; index < count; index++)
        {
            NetworkWardenAbilityState state = new()
            {
                playerSlot = reader.ReadByte(),
                abilityId = reader.ReadByte(),
                state = reader.ReadByte(),
                cooldownRemainingTicks = reader.ReadUInt16()
            };
            // The length is read after the four fixed fields; if the payload is cut off, ReadBytes
            // returns a shorter array rather than throwing.
            ushort payloadLength = reader.ReadUInt16();
            state.payload = payloadLength > 0 ? reader.ReadBytes(payloadLength) : Array.Empty<byte>();
            states[index] = state;
        }

        return states;
    }

    private static void WriteAbilityProjectileStates(BinaryWriter writer, NetworkAbilityProjectileState[] states)
    {
        if (states == null)
        {
            states = Array.Empty<NetworkAbilityProjectileState>();
        }

        writer.Write((ushort)states.Length);
        for (int index = 0; index < states.Length; index++)
        {
            NetworkAbilityProjectileState state = states[index];
            // As read back, each projectile takes 12 bytes: a ushort id, an owner byte, a
            // definition byte and four shorts.
            writer.Write(state.projectileId);
            writer.Write(state.ownerSlot);
            writer.Write(state.projectileDefinitionId);
            writer.Write(state.positionX);
            writer.Write(state.positionY);
            writer.Write(state.velocityX);
            writer.Write(state.velocityY);
        }
    }

    private static NetworkAbilityProjectileState[] ReadAbilityProjectileStates(BinaryReader reader)
    {
        int count = reader.ReadUInt16();
        NetworkAbilityProjectileState[] states = new NetworkAbilityProjectileState[count];
        for (int index = 0; index < count; index++)
        {
            states[index] = new NetworkAbilityProjectileState
            {
                projectileId = reader.ReadUInt16(),
                ownerSlot = reader.ReadByte(),
                projectileDefinitionId = reader.ReadByte(),
                positionX = reader.ReadInt16(),
                positionY = reader.ReadInt16(),
                velocityX = reader.ReadInt16(),
                velocityY = reader.ReadInt16()
            };
        }

        return states;
    }
}
