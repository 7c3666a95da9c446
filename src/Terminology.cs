/*
 * Maps internal term keys to the names shown to players, and supplies fixed help strings for
 * launching and moving. FormatFaction and FormatTier use their own switches rather than the
 * dictionary, so editing a dictionary entry does not change what they return.
 */
using System.Collections.Generic;

public static class Terminology
{
    private static readonly Dictionary<string, string> Terms =
        new()
        {
            ["faction.blue"] = "Azure",
            ["faction.red"] = "Crimson",
            ["faction.neutral"] = "Violet",

            ["paddle"] = "Warden",
            ["ball"] = "Breaker",
            ["tier1"] = "Plate",
            ["tier2"] = "Bastion",
            ["tier3"] = "Citadel",
            ["crown"] = "Crown Row",

            ["brick"] = "Node",
            ["wall"] = "Court Rail",
            ["ball.exit"] = "Outcourt",
            ["fallout"] = "Courtfall",
            ["loss"] = "Court Break",
            ["launch.warden"] = "Warden Launch",
            ["launch.court"] = "Court Launch",
            ["serve"] = "Launch"
        };

    public static string Get(string key)
    {
        // An unknown key comes back unchanged: Get("goal") returns "goal".
        return Terms.GetValueOrDefault(key, key);
    }

    public static string Get(string key, string fallback)
    {
        // Lets callers choose what an unknown key returns, such as an empty string.
        return Terms.GetValueOrDefault(key, fallback);
    }

    public static string FormatFaction(BrickFaction faction)
    {
        // Faction values outside the three listed cases get the final default string.
        return faction switch
        {
            BrickFaction.Blue => "Azure",
            BrickFaction.Red => "Crimson",
            BrickFaction.Neutral => "Violet",
            _ => "Neutral"
        };
    }

    public static string FormatTier(BrickTier tier)
    {
        // Tier values outside the three listed tiers get "Node".
        return tier switch
        {
            BrickTier.Tier1 => "Plate",
            BrickTier.Tier2 => "Bastion",
            BrickTier.Tier3 => "Citadel",
            _ => "Node"
        };
    }

    public static string GetPlatformLaunchHelp()
    {
        return "using the mouse to aim; and left click, or press Space, to launch the Breaker";
    }

    public static string GetPlatformMoveHelp()
    {
        return "pressing A and D or the Left and Right arrow keys to move";
    }
}
