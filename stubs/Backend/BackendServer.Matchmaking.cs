// Stand-in for the game's backend: the matchmaking proxy (ProxyMatchmakingService, ProxyServerWarmupService) and the dedicated servers' registry (DedicatedServerRegistrationService).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

/// <summary>
/// Two waiting tickets are paired into a session on a live registered server with room; the
/// server gets it in its next heartbeat reply and the players get its endpoint once the server
/// reports the session ready. No provider launches servers here: a server is started by hand, and
/// its provisioning request id names the loopback endpoint it was given, "host:port".
/// </summary>
public sealed partial class BackendServer
{
    private const string Waiting = "Waiting";
    private static readonly TimeSpan ServerIdleLimit = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan TicketIdleLimit = TimeSpan.FromSeconds(10);
    private static readonly string[] SideLoadoutFields = { "wardenId", "wardenSkinId", "brickSkinId", "breakerSkinId", "falloutSkinId", "fieldSkinId" };

    private readonly Dictionary<string, GameServer> servers = new Dictionary<string, GameServer>();
    private readonly Dictionary<string, Ticket> tickets = new Dictionary<string, Ticket>();
    private readonly Dictionary<string, MatchSession> sessions = new Dictionary<string, MatchSession>();

    private void AddMatchmakingRoutes()
    {
        Map("POST", "/servers/start", request => new Reply(202, new JsonObject
        {
            ["requestId"] = Guid.NewGuid().ToString("D"),
            ["status"] = FindServerWithRoom() == null ? "pending" : "available",
            ["message"] = "Servers are started by hand here; registered ones take sessions.",
        }));
        Map("POST", "/matchmaking/enqueue", request => WithPlayer(request, player => Enqueue(player, request.Body)));
        Map("GET", "/matchmaking/status/{}", request => WithPlayer(request, player => WithTicket(player, request.Arguments[0], ticket =>
        {
            ticket.LastPolledAt = DateTimeOffset.UtcNow;
            PairWaitingTickets();
            return Ok(TicketJson(ticket));
        })));
        Map("POST", "/matchmaking/cancel", request => WithPlayer(request, player => WithTicket(player, Text(request.Body, "ticketId"), ticket =>
        {
            if (ticket.Status == Waiting)
            {
                ticket.Status = "Cancelled";
            }

            return Ok(new JsonObject { ["ticketId"] = ticket.Id, ["status"] = ticket.Status });
        })));
        Map("GET", "/sessions/{}/connect", request => WithPlayer(request, player => WithTicket(player, request.Query("ticketId"), ticket => Connect(ticket, request))));
        Map("POST", "/servers/register", RegisterServer);
        Map("POST", "/servers/{}/heartbeat", request => WithServer(request, server =>
        {
            PairWaitingTickets();
            return Ok(new JsonObject
            {
                ["assignedSessions"] = new JsonArray(sessions.Values
                    .Where(session => session.Server == server && session.State == "assigned")
                    .Select(session => (JsonNode)AssignedSessionJson(session))
                    .ToArray()),
            });
        }));
        Map("POST", "/servers/{}/session-ready", request => WithServer(request, server => WithServerSession(server, request.Body, session =>
        {
            if (session.State == "assigned")
            {
                session.State = "ready";
            }

            return Ok(new JsonObject { ["sessionId"] = session.Id, ["status"] = session.State });
        })));
        Map("POST", "/servers/{}/session-ended", request => WithServer(request, server => WithServerSession(server, request.Body, session => EndSession(session, request.Body))));
    }

    /// <summary>
    /// A player holds one waiting ticket at a time: a new one cancels the one before it.
    /// </summary>
    private Reply Enqueue(PlayerRecord player, JsonObject body)
    {
        foreach (Ticket earlier in tickets.Values.Where(ticket => ticket.Player == player && ticket.Status == Waiting))
        {
            earlier.Status = "Cancelled";
        }

        JsonObject profile = body["profile"]?.DeepClone() as JsonObject ?? new JsonObject { ["displayName"] = player.DisplayName };
        profile["rankId"] = player.RankId;
        Ticket ticket = new Ticket
        {
            Id = NewToken(),
            Player = player,
            GameType = Number(body, "gameType"),
            Profile = profile,
            Loadout = body["loadout"]?.DeepClone() as JsonObject ?? LoadoutJson(player),
            CreatedAt = DateTimeOffset.UtcNow,
            LastPolledAt = DateTimeOffset.UtcNow,
        };
        tickets[ticket.Id] = ticket;
        PairWaitingTickets();
        return Ok(TicketJson(ticket));
    }

    private Reply WithTicket(PlayerRecord player, string ticketId, Func<Ticket, Reply> action)
    {
        if (ticketId == null || !tickets.TryGetValue(ticketId, out Ticket ticket) || ticket.Player != player)
        {
            return Error(404, "ticket_not_found", "No such ticket for this player.");
        }

        return action(ticket);
    }

    /// <summary>
    /// 202 while the server is still starting the session; the endpoint once it reported ready.
    /// </summary>
    private static Reply Connect(Ticket ticket, Request request)
    {
        MatchSession session = ticket.Session;
        if (session == null || session.Id != request.Arguments[0] || ticket.PlayerToken != request.Query("playerToken"))
        {
            return Error(403, "ticket_not_in_session", "The ticket does not belong to this session.");
        }

        if (session.State == "ended")
        {
            return Error(409, "session_ended", "The session has ended.");
        }

        if (session.State != "ready")
        {
            return new Reply(202, new JsonObject { ["sessionId"] = session.Id, ["status"] = "starting", ["message"] = "The server is starting the session." });
        }

        return Ok(new JsonObject
        {
            ["sessionId"] = session.Id,
            ["status"] = "ready",
            ["serverId"] = session.Server.Id,
            ["ip"] = session.Server.Host,
            ["port"] = session.Server.Port,
            ["playerSlot"] = ticket == session.Bottom ? 1 : 2,
            ["matchSeed"] = session.MatchSeed,
        });
    }

    private GameServer FindServerWithRoom()
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        return servers.Values.FirstOrDefault(server =>
            now - server.LastHeartbeatAt < ServerIdleLimit &&
            sessions.Values.Count(session => session.Server == server && session.State != "ended") < server.MaxSessions);
    }

    /// <summary>
    /// Tickets no longer polled expire (a client that gave up does not cancel), then the oldest
    /// waiting ones are paired while a server has room.
    /// </summary>
    private void PairWaitingTickets()
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        foreach (Ticket stale in tickets.Values.Where(ticket => ticket.Status == Waiting && now - ticket.LastPolledAt > TicketIdleLimit))
        {
            stale.Status = "Expired";
        }

        while (true)
        {
            Ticket[] waiting = tickets.Values.Where(ticket => ticket.Status == Waiting).OrderBy(ticket => ticket.CreatedAt).Take(2).ToArray();
            GameServer server = waiting.Length == 2 ? FindServerWithRoom() : null;
            if (server == null)
            {
                return;
            }

            MatchSession session = new MatchSession
            {
                Id = Guid.NewGuid().ToString("D"),
                Server = server,
                Bottom = waiting[0],
                Top = waiting[1],
                MatchSeed = (uint)Random.Shared.Next(1, int.MaxValue),
                State = "assigned",
            };
            sessions[session.Id] = session;
            foreach (Ticket ticket in waiting)
            {
                ticket.Status = "Matched";
                ticket.Session = session;
                ticket.PlayerToken = NewToken();
            }
        }
    }

    private static JsonObject TicketJson(Ticket ticket)
    {
        JsonObject json = new JsonObject { ["ticketId"] = ticket.Id, ["status"] = ticket.Status, ["gameType"] = ticket.GameType };
        MatchSession session = ticket.Session;
        if (session == null)
        {
            return json;
        }

        json["sessionId"] = session.Id;
        json["playerToken"] = ticket.PlayerToken;
        json["connectedPlayers"] = 2;
        json["maxPlayers"] = 2;
        json["bottomPlayerIdentity"] = SeatJson(session.Bottom, 1, false);
        json["topPlayerIdentity"] = SeatJson(session.Top, 2, false);
        AddSideLoadouts(json, session);
        return json;
    }

    private static JsonObject AssignedSessionJson(MatchSession session)
    {
        JsonObject json = new JsonObject
        {
            ["sessionId"] = session.Id,
            ["playerMode"] = 2,
            ["gameType"] = session.Bottom.GameType,
            ["boardType"] = 2,
            ["maxPlayers"] = 2,
            ["tickRate"] = 60,
            ["snapshotRate"] = 30,
            ["matchSeed"] = session.MatchSeed,
            ["bottomManualAbilityKind"] = AbilityKind(Text(session.Bottom.Loadout, "wardenId")),
            ["topManualAbilityKind"] = AbilityKind(Text(session.Top.Loadout, "wardenId")),
            ["bottomPlayerTicket"] = SeatJson(session.Bottom, 1, true),
            ["topPlayerTicket"] = SeatJson(session.Top, 2, true),
            ["botConfigs"] = new JsonArray(),
        };
        AddSideLoadouts(json, session);
        return json;
    }

    /// <summary>
    /// A seat as NetworkPlayerIdentity, or as NetworkPlayerConnectionTicket with the token.
    /// </summary>
    private static JsonObject SeatJson(Ticket ticket, int slot, bool withToken)
    {
        JsonObject json = new JsonObject { ["playerSlot"] = slot, ["playerId"] = ticket.Player.PlayerId, ["profile"] = ticket.Profile.DeepClone() };
        if (withToken)
        {
            json["playerToken"] = ticket.PlayerToken;
        }

        return json;
    }

    private static void AddSideLoadouts(JsonObject json, MatchSession session)
    {
        foreach ((string side, Ticket ticket) in new[] { ("bottom", session.Bottom), ("top", session.Top) })
        {
            foreach (string field in SideLoadoutFields)
            {
                json[side + char.ToUpperInvariant(field[0]) + field.Substring(1)] = Text(ticket.Loadout, field);
            }
        }
    }

    /// <summary>
    /// The manual ability (WardenAbilityKind) that each launch warden brings.
    /// </summary>
    private static int AbilityKind(string wardenId)
    {
        int index = Array.IndexOf(new[] { "equalizer", "missile", "barrage", "capture", "disruptor" }, wardenId);
        return index < 0 ? 1 : index + 1;
    }

    private Reply RegisterServer(Request request)
    {
        if (string.IsNullOrWhiteSpace(request.Header("X-Ixletor-Server-Registration-Token")))
        {
            return Error(401, "unauthorized", "A server registration token is required.");
        }

        string serverId = Text(request.Body, "serverId");
        string provisioning = Text(request.Body, "provisioningRequestId") ?? string.Empty;
        int separator = provisioning.LastIndexOf(':');
        if (string.IsNullOrWhiteSpace(serverId) ||
            separator <= 0 ||
            !ushort.TryParse(provisioning.Substring(separator + 1), NumberStyles.None, CultureInfo.InvariantCulture, out ushort port) ||
            port == 0)
        {
            return Error(400, "unknown_provisioning_request", "Registration needs a serverId and a provisioningRequestId naming the endpoint as host:port.");
        }

        GameServer server = new GameServer
        {
            Id = serverId,
            Host = provisioning.Substring(0, separator),
            Port = port,
            MaxSessions = Math.Max(1, Number(request.Body, "maxSessions")),
            RuntimeToken = NewToken(),
            LastHeartbeatAt = DateTimeOffset.UtcNow,
        };
        servers[serverId] = server;
        Console.WriteLine("[BackendServer] Server " + serverId + " registered at " + server.Host + ":" + server.Port + ".");
        return Ok(new JsonObject { ["serverId"] = serverId, ["serverToken"] = NewToken(), ["serverRuntimeToken"] = server.RuntimeToken });
    }

    private Reply WithServer(Request request, Func<GameServer, Reply> action)
    {
        if (!servers.TryGetValue(request.Arguments[0], out GameServer server))
        {
            return Error(404, "server_not_found", "No such registered server.");
        }

        if (request.Header("X-Ixletor-Server-Runtime-Token") != server.RuntimeToken)
        {
            return Error(401, "unauthorized", "The server runtime token is wrong.");
        }

        server.LastHeartbeatAt = DateTimeOffset.UtcNow;
        return action(server);
    }

    private Reply WithServerSession(GameServer server, JsonObject body, Func<MatchSession, Reply> action)
    {
        string sessionId = Text(body, "sessionId");
        if (sessionId == null || !sessions.TryGetValue(sessionId, out MatchSession session) || session.Server != server)
        {
            return Error(404, "session_not_found", "No such session on this server.");
        }

        return action(session);
    }

    /// <summary>
    /// A completed session with a winner counts for ranked; any other end only frees the room.
    /// </summary>
    private static Reply EndSession(MatchSession session, JsonObject body)
    {
        if (session.State != "ended" && Text(body, "status") == "completed")
        {
            string winnerId = Text(body, "winnerPlayerId");
            PlayerRecord bottom = session.Bottom.Player;
            PlayerRecord top = session.Top.Player;
            if (winnerId == bottom.PlayerId)
            {
                RecordRankedResult(session, bottom, top);
            }
            else if (winnerId == top.PlayerId)
            {
                RecordRankedResult(session, top, bottom);
            }
        }

        session.State = "ended";
        return Ok(new JsonObject { ["sessionId"] = session.Id, ["status"] = session.State });
    }

    /// <summary>
    /// A registered dedicated server and the endpoint players reach it at.
    /// </summary>
    private sealed class GameServer
    {
        public string Id;
        public string Host;
        public int Port;
        public int MaxSessions;
        public string RuntimeToken;
        public DateTimeOffset LastHeartbeatAt;
    }

    /// <summary>
    /// One player's matchmaking request.
    /// </summary>
    private sealed class Ticket
    {
        public string Id;
        public PlayerRecord Player;
        public int GameType;
        public JsonObject Profile;
        public JsonObject Loadout;
        public string Status = Waiting;
        public MatchSession Session;
        public string PlayerToken;
        public DateTimeOffset CreatedAt;
        public DateTimeOffset LastPolledAt;
    }

    /// <summary>
    /// Two paired tickets on a server: assigned, then ready, then ended.
    /// </summary>
    private sealed class MatchSession
    {
        public string Id;
        public GameServer Server;
        public Ticket Bottom;
        public Ticket Top;
        public uint MatchSeed;
        public string State;
    }
}
