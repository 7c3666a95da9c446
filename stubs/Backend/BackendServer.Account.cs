// Stand-in for the game's backend: the account routes of AccountClient (bootstrap, profile, delete account and return to guest).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

/// <summary>
/// One player account per signed-in user, created by the first bootstrap. Delete account and
/// return to guest run at once when confirmed; a linked account requests first and confirms with
/// a one-time code, a guest confirms its delete alone.
/// </summary>
public sealed partial class BackendServer
{
    private const string DeleteAccount = "delete_account";
    private const string ReturnToGuest = "return_to_guest";

    private readonly Dictionary<string, PlayerRecord> playersByUser = new Dictionary<string, PlayerRecord>();

    private void AddAccountRoutes()
    {
        Map("POST", "/account/bootstrap", request => WithUser(request, Bootstrap));
        Map("POST", "/account/profile", request => WithPlayer(request, player => UpdateProfile(player, request.Body, false)));
        Map("POST", "/account/profile/cosmetics", request => WithPlayer(request, player => UpdateProfile(player, request.Body, true)));
        Map("POST", "/account/delete/request", request => WithPlayer(request, player => RequestAction(player, DeleteAccount)));
        Map("POST", "/account/return-to-guest/request", request => WithPlayer(request, player => RequestAction(player, ReturnToGuest)));
        Map("POST", "/account/delete/confirm", request => WithPlayer(request, player => ConfirmAction(player, DeleteAccount, request.Body)));
        Map("POST", "/account/return-to-guest/confirm", request => WithPlayer(request, player => ConfirmAction(player, ReturnToGuest, request.Body)));
        Map("POST", "/account/destructive-action/cancel", request => WithPlayer(request, CancelAction));
        Map("GET", "/account/destructive-action/status", request => WithPlayer(request, player => Ok(new JsonObject
        {
            ["accountStatus"] = player.Status,
            ["action"] = player.LastAction?.DeepClone(),
        })));
    }

    /// <summary>
    /// Runs the action for the caller's live account; a deleted or never-bootstrapped one is
    /// account_not_found.
    /// </summary>
    private Reply WithPlayer(Request request, Func<PlayerRecord, Reply> action)
    {
        return WithUser(request, user =>
        {
            if (!playersByUser.TryGetValue(user.Id, out PlayerRecord player) || player.Status == "deleted")
            {
                return Error(404, "account_not_found", "No account for this user.");
            }

            player.LastSeenAt = DateTimeOffset.UtcNow;
            return action(player);
        });
    }

    private Reply Bootstrap(AuthUser user)
    {
        bool created = !playersByUser.TryGetValue(user.Id, out PlayerRecord player);
        if (!created && player.Status == "deleted")
        {
            return Error(404, "account_not_found", "This account was deleted.");
        }

        if (created)
        {
            player = CreatePlayer(user);
            playersByUser[user.Id] = player;
        }

        player.LastSeenAt = DateTimeOffset.UtcNow;
        return Ok(new JsonObject
        {
            ["created"] = created,
            ["player"] = PlayerJson(player),
            ["wallets"] = WalletsJson(player),
            ["entitlements"] = EntitlementsJson(player),
            ["rankState"] = RankStateJson(player),
            ["loadout"] = LoadoutJson(player),
        });
    }

    private static PlayerRecord CreatePlayer(AuthUser user)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        PlayerRecord player = new PlayerRecord
        {
            PlayerId = Guid.NewGuid().ToString("D"),
            PlayerCode = "IX" + NewToken().Substring(0, 8).ToUpperInvariant(),
            User = user,
            DisplayName = string.Empty,
            CreatedAt = now,
            UpdatedAt = now,
            LoadoutUpdatedAt = now,
            RankUpdatedAt = now,
        };
        foreach (string currency in StartingWallets.Keys)
        {
            player.Wallets[currency] = StartingWallets[currency];
        }

        foreach (ShopItem item in ShopItems.Where(item => item.DefaultOwned))
        {
            Grant(player, item, "default");
        }

        player.Loadout["wardenId"] = DefaultWardenId;
        return player;
    }

    private static Reply UpdateProfile(PlayerRecord player, JsonObject body, bool cosmetics)
    {
        string displayName = (Text(body, "displayName") ?? string.Empty).Trim();
        if (displayName.Length == 0)
        {
            return Error(400, "invalid_display_name", "A display name can't be blank.");
        }

        DateTimeOffset now = DateTimeOffset.UtcNow;
        if (displayName != player.DisplayName)
        {
            player.DisplayName = displayName;
            player.DisplayNameUpdatedAt = ParseTime(Text(body, cosmetics ? "updatedAt" : "displayNameUpdatedAt")) ?? now;
        }

        if (cosmetics)
        {
            player.ProfileIconId = Text(body, "profileIconId") ?? player.ProfileIconId;
            player.ProfileBorderId = Text(body, "profileBorderId") ?? player.ProfileBorderId;
        }

        player.UpdatedAt = now;
        return Ok(new JsonObject { ["player"] = PlayerJson(player) });
    }

    private Reply RequestAction(PlayerRecord player, string actionType)
    {
        string email = player.User.Email;
        player.PendingActionType = actionType;
        if (email != null)
        {
            SendCode(actionType + ":" + player.PlayerId, player.User, email);
        }

        return Ok(new JsonObject { ["accepted"] = true, ["requiresOtp"] = email != null, ["email"] = email ?? string.Empty });
    }

    private Reply ConfirmAction(PlayerRecord player, string actionType, JsonObject body)
    {
        // A guest (no e-mail) deletes at once, as the panel asks: no request, no code.
        bool linked = player.User.Email != null;
        if (linked && player.PendingActionType != actionType)
        {
            return Error(409, "action_not_requested", "Request the action before confirming it.");
        }

        if (linked && !TakeCode(actionType + ":" + player.PlayerId, Text(body, "otp"), out _))
        {
            return Error(400, "invalid_otp", "The code is wrong or no longer valid.");
        }

        player.PendingActionType = null;
        JsonObject session = null;
        if (actionType == DeleteAccount)
        {
            player.Status = "deleted";
            // The address is freed, so it can be linked to another account.
            player.User.Email = null;
        }
        else
        {
            // The device leaves this account (still reachable by e-mail login) for a new guest.
            session = GameSession(NewUser());
        }

        player.LastAction = ActionJson(player, actionType, "completed");
        return Ok(new JsonObject
        {
            ["action"] = player.LastAction.DeepClone(),
            ["executed"] = true,
            ["player"] = PlayerJson(player),
            ["session"] = session,
        });
    }

    /// <summary>
    /// Confirmed actions run at once, so only a requested, unconfirmed one can still be cancelled.
    /// </summary>
    private Reply CancelAction(PlayerRecord player)
    {
        if (player.PendingActionType == null)
        {
            return Error(404, "action_not_found", "No pending action.");
        }

        player.LastAction = ActionJson(player, player.PendingActionType, "cancelled");
        player.PendingActionType = null;
        return Ok(new JsonObject { ["action"] = player.LastAction.DeepClone() });
    }

    private static JsonObject ActionJson(PlayerRecord player, string actionType, string status)
    {
        string now = Iso(DateTimeOffset.UtcNow);
        return new JsonObject
        {
            ["actionId"] = Guid.NewGuid().ToString("D"),
            ["playerId"] = player.PlayerId,
            ["actionType"] = actionType,
            ["status"] = status,
            ["executeAfter"] = now,
            ["attemptCount"] = status == "completed" ? 1 : 0,
            ["lastError"] = string.Empty,
            ["createdAt"] = now,
            ["updatedAt"] = now,
            ["completedAt"] = status == "completed" ? now : null,
        };
    }

    private static JsonObject PlayerJson(PlayerRecord player)
    {
        return new JsonObject
        {
            ["playerId"] = player.PlayerId,
            ["playerCode"] = player.PlayerCode,
            ["authUserId"] = player.User.Id,
            ["email"] = player.User.Email,
            ["previousEmail"] = player.User.PreviousEmail,
            ["emailChangedAt"] = Iso(player.User.EmailChangedAt),
            ["displayName"] = player.DisplayName,
            ["displayNameUpdatedAt"] = Iso(player.DisplayNameUpdatedAt),
            ["isAnonymous"] = player.User.IsAnonymous,
            ["status"] = player.Status,
            ["lastSeenAt"] = Iso(player.LastSeenAt),
            ["createdAt"] = Iso(player.CreatedAt),
            ["updatedAt"] = Iso(player.UpdatedAt),
        };
    }

    private static DateTimeOffset? ParseTime(string text)
    {
        return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset time)
            ? time
            : null;
    }

    /// <summary>
    /// Everything the stand-in keeps about one player: profile, wallet, owned items, loadout,
    /// missions and ranked standing.
    /// </summary>
    private sealed class PlayerRecord
    {
        public string PlayerId;
        public string PlayerCode;
        public AuthUser User;
        public string DisplayName;
        public DateTimeOffset? DisplayNameUpdatedAt;
        public string ProfileIconId = ProfileIconDefault;
        public string ProfileBorderId = ProfileBorderDefault;
        public string Status = "active";
        public DateTimeOffset LastSeenAt;
        public DateTimeOffset CreatedAt;
        public DateTimeOffset UpdatedAt;
        public string PendingActionType;
        public JsonObject LastAction;
        public readonly Dictionary<string, int> Wallets = new Dictionary<string, int>();
        public DateTimeOffset WalletsUpdatedAt = DateTimeOffset.UtcNow;
        public readonly List<Entitlement> Entitlements = new List<Entitlement>();
        public readonly HashSet<string> PurchaseKeys = new HashSet<string>();
        public readonly Dictionary<string, string> Loadout = new Dictionary<string, string>();
        public DateTimeOffset LoadoutUpdatedAt;
        public readonly List<MissionAssignment> Missions = new List<MissionAssignment>();
        public string RankId = Ladder[0];
        public int RankProgress;
        public int WinStreak;
        public int LossStreak;
        public int Wins;
        public int Losses;
        public DateTimeOffset RankUpdatedAt;
        public readonly List<JsonObject> MatchHistory = new List<JsonObject>();
    }
}
