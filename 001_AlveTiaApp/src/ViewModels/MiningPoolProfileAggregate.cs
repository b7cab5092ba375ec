/*
 * Carries preformatted display strings and color values summarizing mining pool profiles, with a
 * shared placeholder for when none exist.
 */
namespace AlveTia.App.ViewModels;

internal sealed record MiningPoolProfileAggregate(
    int PoolCount,
    string TotalHashrate,
    string TotalHashrateColor,
    string ProfileSummary,
    string SiteEfficiency,
    string SiteEfficiencyColor,
    string SiteEfficiencyUnitLabel,
    bool SupportsBtcProfitability)
{
    /// <summary>
    /// A single shared instance with zero pools, "--" placeholders and BTC profitability turned
    /// off.
    /// </summary>
    public static MiningPoolProfileAggregate Empty { get; } = new(
        0,
        "--",
        "#888",
        "No active mining profiles",
        "--",
        "#888",
        "No active profile",
        false);
}
