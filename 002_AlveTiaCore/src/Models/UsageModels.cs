/*
 * Options of a usage report: period length, which breakdowns to include, and how cost is computed.
 */
namespace AlveTia.Core.Models;

public enum UsagePeriodGrain
{
    Daily,
    Weekly,
    Monthly,
    Week = Weekly,
    Month = Monthly
}

/// <summary>
/// The flags combine, so Zones | Devices is 6 and All is 15.
/// </summary>
[Flags]
public enum UsageBreakdown
{
    None            = 0,
    Periods         = 1 << 0,
    Zones           = 1 << 1,
    Devices         = 1 << 2,
    HourlyProfile   = 1 << 3,
    All             = Periods | Zones | Devices | HourlyProfile
}

public enum UsageCostMode
{
    None,
    Flat,
    PriceWeighted,
    Grid = PriceWeighted,
    RecordedPrices = PriceWeighted
}
