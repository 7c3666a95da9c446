/// <summary>
/// Immutable catalog entry for a mission. It holds the catalog version, period kind, family, tier,
/// the tracked metric and target, the reward currency and amount, and a sort order. The reconciler
/// compares every one of these fields to detect a changed assignment, and the cache copies them one
/// for one.
/// </summary>
public sealed class AccountMissionDefinition
{
    public string Id { get; }
    public int CatalogVersion { get; }
    public string PeriodKind { get; }
    public string Family { get; }
    public string Tier { get; }
    public string Metric { get; }
    public int Target { get; }
    public string RewardCurrencyId { get; }
    public int RewardAmount { get; }
    public int SortOrder { get; }

    internal AccountMissionDefinition(
        string id,
        int catalogVersion,
        string periodKind,
        string family,
        string tier,
        string metric,
        int target,
        string rewardCurrencyId,
        int rewardAmount,
        int sortOrder)
    {
        Id = id;
        CatalogVersion = catalogVersion;
        PeriodKind = periodKind;
        Family = family;
        Tier = tier;
        Metric = metric;
        Target = target;
        RewardCurrencyId = rewardCurrencyId;
        RewardAmount = rewardAmount;
        SortOrder = sortOrder;
    }
}
