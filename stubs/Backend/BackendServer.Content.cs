// Stand-in for the game's backend: the content routes of AccountContentClient (inventory, warden and shop catalogues, purchases, loadout, daily and weekly missions).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

/// <summary>
/// A small fixed catalogue priced in the game's currencies. Purchases debit the wallet once per
/// idempotency key; missions are assigned per daily and weekly period and pay out once.
/// </summary>
public sealed partial class BackendServer
{
    private const string DefaultWardenId = "equalizer";
    private const string DefaultSkinId = "default";
    private const string ProfileIconDefault = "arbiter_core";
    private const string ProfileBorderDefault = "wardens_pledge_a";
    private const int MissionCatalogVersion = 1;

    private static readonly Dictionary<string, int> StartingWallets = new Dictionary<string, int>
    {
        { "circuit_shard", 1000 },
        { "season_mark", 0 },
        { "crown", 0 },
    };

    /// <summary>
    /// Loadout field and the item type an id in it must be owned as.
    /// </summary>
    private static readonly (string Field, string ItemType)[] LoadoutSlots =
    {
        ("wardenId", "warden"),
        ("wardenSkinId", "warden_skin"),
        ("breakerSkinId", "breaker_skin"),
        ("brickSkinId", "brick_skin"),
        ("wallSkinId", "wall_skin"),
        ("falloutSkinId", "fallout_skin"),
        ("fieldSkinId", "field_skin"),
    };

    private static readonly ShopItem[] ShopItems =
    {
        new ShopItem("equalizer", "warden", "wardens", "equalizer", "Equalizer", 0, DefaultOwned: true),
        new ShopItem("missile", "warden", "wardens", "missile", "Missile", 500),
        new ShopItem("barrage", "warden", "wardens", "barrage", "Barrage", 500),
        new ShopItem("capture", "warden", "wardens", "capture", "Capture", 750),
        new ShopItem("disruptor", "warden", "wardens", "disruptor", "Disruptor", 750),
        new ShopItem("equalizer_ember", "warden_skin", "warden_skins", "equalizer", "Ember Equalizer", 300),
        new ShopItem("missile_frost", "warden_skin", "warden_skins", "missile", "Frost Missile", 300),
        new ShopItem("breaker_comet", "breaker_skin", "breaker_skins", null, "Comet Breaker", 200),
        new ShopItem("brick_obsidian", "brick_skin", "brick_skins", null, "Obsidian Bricks", 200),
        new ShopItem(ProfileIconDefault, "profile_icon", "icons", null, "Arbiter Core", 0, DefaultOwned: true),
        new ShopItem("icon_spark", "profile_icon", "icons", null, "Spark", 100),
        new ShopItem(ProfileBorderDefault, "profile_border", "icon_borders", null, "Warden's Pledge", 0, DefaultOwned: true),
        new ShopItem("border_gilded", "profile_border", "icon_borders", null, "Gilded", 5, CostCurrencyId: "season_mark"),
        new ShopItem("fallout_ash", "fallout_skin", "fallout", null, "Ash Fallout", 200),
        new ShopItem("wall_circuit", "wall_skin", "walls", null, "Circuit Walls", 200),
        new ShopItem("field_nebula", "field_skin", "field", null, "Nebula Field", 250, OnSale: true),
        new ShopItem("bundle_nova", "breaker_skin", "bundle", null, "Nova Bundle", 350, BundleGrants: new[]
        {
            ("breaker_skin", "breaker_nova", "Nova Breaker"),
            ("brick_skin", "brick_nova", "Nova Bricks"),
        }),
    };

    private static readonly MissionDefinition[] MissionDefinitions =
    {
        new MissionDefinition("daily.match_completion", "daily", "matches", "t1", "match_completion", 3, 50, 1),
        new MissionDefinition("daily.breaker_returns", "daily", "returns", "t1", "breaker_returns", 25, 40, 2),
        new MissionDefinition("daily.bricks_converted", "daily", "bricks", "t1", "bricks_converted", 10, 40, 3),
        new MissionDefinition("weekly.match_victory", "weekly", "matches", "t2", "match_victory", 10, 300, 1),
        new MissionDefinition("weekly.actual_brick_damage", "weekly", "bricks", "t2", "actual_brick_damage", 500, 250, 2),
    };

    private void AddContentRoutes()
    {
        Map("GET", "/account/inventory", request => WithPlayer(request, player => Ok(InventoryJson(player))));
        Map("GET", "/catalog/wardens", request => Ok(new JsonObject
        {
            ["wardens"] = new JsonArray(ShopItems.Where(item => item.ItemType == "warden").Select(item => (JsonNode)new JsonObject
            {
                ["wardenId"] = item.ItemId,
                ["displayName"] = item.DisplayName,
                ["costCurrencyId"] = item.CostCurrencyId,
                ["costAmount"] = item.CostAmount,
                ["defaultOwned"] = item.DefaultOwned,
            }).ToArray()),
        }));
        Map("GET", "/catalog/shop", request => Ok(new JsonObject { ["items"] = new JsonArray(ShopItems.Select(ShopItemJson).ToArray()) }));
        Map("POST", "/account/wardens/purchase", request => WithPlayer(request, player => Purchase(
            player,
            ShopItems.FirstOrDefault(item => item.ItemType == "warden" && item.ItemId == Text(request.Body, "wardenId")),
            Text(request.Body, "idempotencyKey"),
            "warden_not_found")));
        Map("POST", "/account/shop/purchase", request => WithPlayer(request, player => Purchase(
            player,
            ShopItems.FirstOrDefault(item => item.ItemId == Text(request.Body, "itemId")),
            Text(request.Body, "idempotencyKey"),
            "shop_item_not_found")));
        Map("POST", "/account/loadout", request => WithPlayer(request, player => UpdateLoadout(player, request.Body)));
        Map("GET", "/missions/active", request => WithPlayer(request, player => Ok(ActiveMissionsJson(player))));
        Map("POST", "/missions/progress", request => WithPlayer(request, player => UpdateMissionProgress(player, request.Body)));
        Map("POST", "/missions/claim", request => WithPlayer(request, player => ClaimMission(player, request.Body)));
    }

    /// <summary>
    /// A key seen before answers with the account as it stands, marked as a replay, without a
    /// second debit.
    /// </summary>
    private static Reply Purchase(PlayerRecord player, ShopItem item, string idempotencyKey, string notFoundError)
    {
        if (item == null)
        {
            return Error(404, notFoundError, "No such item in the catalogue.");
        }

        bool hasKey = !string.IsNullOrWhiteSpace(idempotencyKey);
        if (hasKey && player.PurchaseKeys.Contains(idempotencyKey))
        {
            return PurchaseReply(player, true);
        }

        if (item.ItemType != "warden" && item.WardenId != null && !Owns(player, "warden", item.WardenId))
        {
            return Error(409, "required_warden_not_owned", "Own this warden before buying its skin.");
        }

        if (item.DefaultOwned || item.Grants.All(grant => Owns(player, grant.ItemType, grant.ItemId)))
        {
            return Error(409, "already_owned", "This item is already owned.");
        }

        if (player.Wallets.GetValueOrDefault(item.CostCurrencyId) < item.CostAmount)
        {
            return Error(409, "insufficient_currency", "The balance cannot pay for this item.");
        }

        player.Wallets[item.CostCurrencyId] -= item.CostAmount;
        player.WalletsUpdatedAt = DateTimeOffset.UtcNow;
        Grant(player, item, "purchase");
        if (hasKey)
        {
            player.PurchaseKeys.Add(idempotencyKey);
        }

        return PurchaseReply(player, false);
    }

    private static Reply PurchaseReply(PlayerRecord player, bool replay)
    {
        return Ok(new JsonObject { ["inventory"] = InventoryJson(player), ["purchased"] = true, ["idempotentReplay"] = replay });
    }

    private static void Grant(PlayerRecord player, ShopItem item, string source)
    {
        foreach ((string itemType, string itemId, string _) in item.Grants.Where(grant => !Owns(player, grant.ItemType, grant.ItemId)))
        {
            player.Entitlements.Add(new Entitlement
            {
                EntitlementId = Guid.NewGuid().ToString("D"),
                ItemType = itemType,
                ItemId = itemId,
                Source = source,
                GrantedAt = DateTimeOffset.UtcNow,
            });
        }
    }

    private static bool Owns(PlayerRecord player, string itemType, string itemId)
    {
        return player.Entitlements.Any(entitlement => entitlement.ItemType == itemType && entitlement.ItemId == itemId);
    }

    /// <summary>
    /// The warden must be owned; a skin slot takes "default" (also for blank) or an owned skin.
    /// </summary>
    private static Reply UpdateLoadout(PlayerRecord player, JsonObject body)
    {
        Dictionary<string, string> loadout = new Dictionary<string, string>();
        foreach ((string field, string itemType) in LoadoutSlots)
        {
            string itemId = (Text(body, field) ?? string.Empty).Trim();
            if (itemType != "warden" && (itemId.Length == 0 || itemId == DefaultSkinId))
            {
                continue;
            }

            if (!Owns(player, itemType, itemId))
            {
                return Error(409, "item_not_owned", "The loadout names an item that is not owned: " + field + "=" + itemId + ".");
            }

            loadout[field] = itemId;
        }

        player.Loadout.Clear();
        foreach (KeyValuePair<string, string> slot in loadout)
        {
            player.Loadout[slot.Key] = slot.Value;
        }

        player.LoadoutUpdatedAt = DateTimeOffset.UtcNow;
        return Ok(new JsonObject { ["loadout"] = LoadoutJson(player) });
    }

    private static JsonObject InventoryJson(PlayerRecord player)
    {
        return new JsonObject
        {
            ["wallets"] = WalletsJson(player),
            ["entitlements"] = EntitlementsJson(player),
            ["loadout"] = LoadoutJson(player),
        };
    }

    private static JsonArray WalletsJson(PlayerRecord player)
    {
        return new JsonArray(player.Wallets.Select(wallet => (JsonNode)new JsonObject
        {
            ["playerId"] = player.PlayerId,
            ["currencyId"] = wallet.Key,
            ["balance"] = wallet.Value,
            ["updatedAt"] = Iso(player.WalletsUpdatedAt),
        }).ToArray());
    }

    private static JsonArray EntitlementsJson(PlayerRecord player)
    {
        return new JsonArray(player.Entitlements.Select(entitlement => (JsonNode)new JsonObject
        {
            ["entitlementId"] = entitlement.EntitlementId,
            ["playerId"] = player.PlayerId,
            ["itemType"] = entitlement.ItemType,
            ["itemId"] = entitlement.ItemId,
            ["source"] = entitlement.Source,
            ["grantedAt"] = Iso(entitlement.GrantedAt),
        }).ToArray());
    }

    private static JsonObject LoadoutJson(PlayerRecord player)
    {
        JsonObject loadout = new JsonObject { ["playerId"] = player.PlayerId };
        foreach ((string field, string _) in LoadoutSlots)
        {
            loadout[field] = player.Loadout.GetValueOrDefault(field, DefaultSkinId);
        }

        loadout["updatedAt"] = Iso(player.LoadoutUpdatedAt);
        return loadout;
    }

    private static JsonNode ShopItemJson(ShopItem item)
    {
        return new JsonObject
        {
            ["itemId"] = item.ItemId,
            ["itemType"] = item.ItemType,
            ["category"] = item.Category,
            // The client reads a shop item's wardenId as the warden it needs (a skin's), so a warden itself sends none.
            ["wardenId"] = item.ItemType == "warden" ? string.Empty : item.WardenId ?? string.Empty,
            ["visualItemId"] = item.Grants[0].ItemId,
            ["sortGroupId"] = item.Category,
            ["sortOrder"] = Array.IndexOf(ShopItems, item),
            ["displayName"] = item.DisplayName,
            ["description"] = item.DisplayName + ".",
            ["costCurrencyId"] = item.CostCurrencyId,
            ["costAmount"] = item.CostAmount,
            ["defaultOwned"] = item.DefaultOwned,
            ["onSale"] = item.OnSale,
            ["grants"] = new JsonArray(item.Grants.Select(grant => (JsonNode)new JsonObject
            {
                ["itemType"] = grant.ItemType,
                ["itemId"] = grant.ItemId,
                ["displayName"] = grant.DisplayName,
            }).ToArray()),
        };
    }

    /// <summary>
    /// Replaces the assignments of a period that has ended by fresh ones for the current period.
    /// </summary>
    private static void AssignMissions(PlayerRecord player)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        DateTimeOffset dayStart = new DateTimeOffset(now.UtcDateTime.Date, TimeSpan.Zero);
        DateTimeOffset weekStart = dayStart.AddDays(-(((int)dayStart.DayOfWeek + 6) % 7));
        player.Missions.RemoveAll(mission => mission.EndsAt <= now);
        foreach (MissionDefinition definition in MissionDefinitions)
        {
            if (player.Missions.Any(mission => mission.Definition == definition))
            {
                continue;
            }

            DateTimeOffset startsAt = definition.PeriodKind == "daily" ? dayStart : weekStart;
            player.Missions.Add(new MissionAssignment
            {
                AssignmentId = Guid.NewGuid().ToString("D"),
                Definition = definition,
                StartsAt = startsAt,
                EndsAt = startsAt.AddDays(definition.PeriodKind == "daily" ? 1 : 7),
            });
        }
    }

    private static JsonObject ActiveMissionsJson(PlayerRecord player)
    {
        AssignMissions(player);
        DateTime today = DateTime.UtcNow.Date;
        return new JsonObject
        {
            ["catalogVersion"] = MissionCatalogVersion,
            ["dailyPeriodId"] = today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["weeklyPeriodId"] = ISOWeek.GetYear(today) + "-W" + ISOWeek.GetWeekOfYear(today).ToString("D2", CultureInfo.InvariantCulture),
            ["missions"] = new JsonArray(player.Missions.Select(mission => (JsonNode)MissionJson(mission)).ToArray()),
        };
    }

    /// <summary>
    /// Progress is absolute and never goes back; assignments the player no longer holds are left
    /// out of the reply.
    /// </summary>
    private static Reply UpdateMissionProgress(PlayerRecord player, JsonObject body)
    {
        AssignMissions(player);
        JsonArray updated = new JsonArray();
        foreach (JsonObject update in (body["updates"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            MissionAssignment mission = player.Missions.FirstOrDefault(candidate => candidate.AssignmentId == Text(update, "assignmentId"));
            if (mission == null)
            {
                continue;
            }

            mission.Progress = Math.Min(mission.Definition.Target, Math.Max(mission.Progress, Number(update, "progress")));
            if (mission.Progress >= mission.Definition.Target && mission.CompletedAt == null)
            {
                mission.CompletedAt = DateTimeOffset.UtcNow;
            }

            JsonObject state = MissionJson(mission);
            state.Remove("definition");
            state.Remove("startsAt");
            state.Remove("endsAt");
            updated.Add(state);
        }

        return Ok(new JsonObject { ["missions"] = updated });
    }

    private static Reply ClaimMission(PlayerRecord player, JsonObject body)
    {
        AssignMissions(player);
        MissionAssignment mission = player.Missions.FirstOrDefault(candidate => candidate.AssignmentId == Text(body, "assignmentId"));
        if (mission == null)
        {
            return Error(404, "mission_not_found", "No such mission assignment.");
        }

        bool grant = mission.ClaimedAt == null;
        if (grant && mission.Progress < mission.Definition.Target)
        {
            return Error(409, "mission_not_complete", "The mission is not complete.");
        }

        string currency = mission.Definition.RewardCurrencyId;
        if (grant)
        {
            mission.ClaimedAt = DateTimeOffset.UtcNow;
            player.Wallets[currency] = player.Wallets.GetValueOrDefault(currency) + mission.Definition.RewardAmount;
            player.WalletsUpdatedAt = DateTimeOffset.UtcNow;
        }

        return Ok(new JsonObject
        {
            ["mission"] = MissionJson(mission),
            ["rewardGranted"] = grant,
            ["balanceAfter"] = player.Wallets.GetValueOrDefault(currency),
        });
    }

    private static JsonObject MissionJson(MissionAssignment mission)
    {
        MissionDefinition definition = mission.Definition;
        return new JsonObject
        {
            ["assignmentId"] = mission.AssignmentId,
            ["definition"] = new JsonObject
            {
                ["id"] = definition.Id,
                ["catalogVersion"] = MissionCatalogVersion,
                ["periodKind"] = definition.PeriodKind,
                ["family"] = definition.Family,
                ["tier"] = definition.Tier,
                ["metric"] = definition.Metric,
                ["target"] = definition.Target,
                ["rewardCurrencyId"] = definition.RewardCurrencyId,
                ["rewardAmount"] = definition.RewardAmount,
                ["sortOrder"] = definition.SortOrder,
            },
            ["startsAt"] = Iso(mission.StartsAt),
            ["endsAt"] = Iso(mission.EndsAt),
            ["progress"] = mission.Progress,
            ["target"] = definition.Target,
            ["completedAt"] = Iso(mission.CompletedAt),
            ["claimedAt"] = Iso(mission.ClaimedAt),
        };
    }

    /// <summary>
    /// One catalogue entry; a plain item grants itself, a bundle the items it lists.
    /// </summary>
    private sealed record ShopItem(
        string ItemId,
        string ItemType,
        string Category,
        string WardenId,
        string DisplayName,
        int CostAmount,
        bool DefaultOwned = false,
        bool OnSale = false,
        string CostCurrencyId = "circuit_shard",
        (string ItemType, string ItemId, string DisplayName)[] BundleGrants = null)
    {
        public (string ItemType, string ItemId, string DisplayName)[] Grants => BundleGrants ?? new[] { (ItemType, ItemId, DisplayName) };
    }

    /// <summary>
    /// An item a player owns.
    /// </summary>
    private sealed class Entitlement
    {
        public string EntitlementId;
        public string ItemType;
        public string ItemId;
        public string Source;
        public DateTimeOffset GrantedAt;
    }

    /// <summary>
    /// One mission of the catalogue; its reward is paid in circuit shards.
    /// </summary>
    private sealed record MissionDefinition(string Id, string PeriodKind, string Family, string Tier, string Metric, int Target, int RewardAmount, int SortOrder)
    {
        public string RewardCurrencyId => "circuit_shard";
    }

    /// <summary>
    /// A mission given to one player for one daily or weekly period.
    /// </summary>
    private sealed class MissionAssignment
    {
        public string AssignmentId;
        public MissionDefinition Definition;
        public DateTimeOffset StartsAt;
        public DateTimeOffset EndsAt;
        public int Progress;
        public DateTimeOffset? CompletedAt;
        public DateTimeOffset? ClaimedAt;
    }
}
