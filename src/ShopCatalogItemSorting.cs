/*
 * Orders shop items in place for display. Wardens and warden skins, when compared with each other,
 * are grouped by the launch roster, with each warden ahead of its skins. Any other pair is ordered
 * by ordinal sort group id, then SortOrder, then DisplayName.
 */
using System;
using System.Collections.Generic;

public static class ShopCatalogItemSorting
{
    public static void Sort(List<ShopCatalogItem> items)
    {
        items.Sort(Compare);
    }

    private static int Compare(ShopCatalogItem left, ShopCatalogItem right)
    {
        // The roster path is used only when both items are warden-type. A warden compared with a
        // non-warden item falls through to the group id comparison.
        bool leftWarden = IsWardenItem(left);
        bool rightWarden = IsWardenItem(right);
        if (leftWarden && rightWarden)
        {
            return CompareWardens(left, right);
        }

        int groupComparison = string.Compare(
            left.SortGroupId,
            right.SortGroupId,
            StringComparison.Ordinal);
        if (groupComparison != 0)
        {
            return groupComparison;
        }

        return CompareWithinGroup(left, right);
    }

    private static int CompareWardens(ShopCatalogItem left, ShopCatalogItem right)
    {
        string leftWardenId = ResolveWardenId(left);
        string rightWardenId = ResolveWardenId(right);

        // Wardens missing from the roster get int.MaxValue and sort after all listed ones, ordered
        // among themselves by ordinal id.
        int rosterComparison = ResolveRosterOrder(leftWardenId)
            .CompareTo(ResolveRosterOrder(rightWardenId));
        if (rosterComparison != 0)
        {
            return rosterComparison;
        }

        int idComparison = string.Compare(
            leftWardenId,
            rightWardenId,
            StringComparison.Ordinal);
        if (idComparison != 0)
        {
            return idComparison;
        }

        // Gives 0 for a Warden and 1 for a WardenSkin. For example, a warden at roster index 0
        // comes before that warden's skins, and they come before a warden at index 1.
        int typeComparison = ResolveWardenTypeOrder(left)
            .CompareTo(ResolveWardenTypeOrder(right));
        if (typeComparison != 0)
        {
            return typeComparison;
        }

        return CompareWithinGroup(left, right);
    }

    private static int CompareWithinGroup(
        ShopCatalogItem left,
        ShopCatalogItem right)
    {
        int orderComparison = left.SortOrder.CompareTo(right.SortOrder);
        // List.Sort is unstable, so items that match on SortOrder and DisplayName may end up in
        // any relative order.
        return orderComparison != 0
            ? orderComparison
            : string.Compare(
                left.DisplayName,
                right.DisplayName,
                StringComparison.Ordinal);
    }

    private static bool IsWardenItem(ShopCatalogItem item)
    {
        return item.ItemType == AccountEntitlementItemType.Warden ||
               item.ItemType == AccountEntitlementItemType.WardenSkin;
    }

    private static string ResolveWardenId(ShopCatalogItem item)
    {
        // A Warden's own visual id names the warden. A skin instead points at its warden through
        // WardenId.
        return item.ItemType == AccountEntitlementItemType.Warden
            ? item.VisualItemId
            : item.WardenId;
    }

    private static int ResolveWardenTypeOrder(ShopCatalogItem item)
    {
        return item.ItemType == AccountEntitlementItemType.WardenSkin ? 1 : 0;
    }

    private static int ResolveRosterOrder(string wardenId)
    {
        IReadOnlyList<string> roster = DuelSharedIds.Wardens.LaunchRoster;
        for (int index = 0; index < roster.Count; index++)
        {
            if (string.Equals(roster[index], wardenId, StringComparison.Ordinal))
            {
                return index;
            }
        }

        return int.MaxValue;
    }
}
