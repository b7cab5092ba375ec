/*
 * Defines the JSON shapes returned by the REST API endpoints named in the summaries; each type is
 * a property bag with no logic of its own. ApiOverviewDto combines the health, power, device,
 * alert, pricing, mining, storage and weather-automation summaries into one response. Each of
 * those sections starts as an empty instance, and string properties start as empty strings rather
 * than null. Several DTOs carry the same group of power-source fields, so a client sees the power
 * figures described the same way on each endpoint.
 */
namespace AlveTia.Core.Models.Api;

/// <summary>Whole-site power, energy, efficiency and uptime over the last day (GET /api/stats/site).</summary>
public sealed class SiteStatsDto
{
    public double TotalPowerW { get; set; }
    /// <summary>
    /// PowerSource, IsEstimatedPower, MeasuredPowerW and FallbackPowerW repeat in MiningStatsDto,
    /// ApiHealthDto and ApiPowerSummaryDto with the same names and types; renaming or retyping one
    /// here should be mirrored there so clients read one shape everywhere.
    /// </summary>
    public string PowerSource { get; set; } = string.Empty;
    public bool IsEstimatedPower { get; set; }
    public double MeasuredPowerW { get; set; }
    public double FallbackPowerW { get; set; }
    public double TotalEnergyTodayKwh { get; set; }
    public double TotalEnergyMonthKwh { get; set; }
    /// <summary>Site watts per TH/s of BTC pool hashrate; 0 without BTC hashrate.</summary>
    public double SiteEfficiency { get; set; }
    public double UptimePercentage { get; set; }
    /// <summary>
    /// ActiveDuration and CurtailedDuration are already formatted text, not TimeSpan values, so
    /// clients show them as given and cannot do arithmetic on them.
    /// </summary>
    public string ActiveDuration { get; set; } = string.Empty;
    public string CurtailedDuration { get; set; } = string.Empty;
    public DateTime LastUpdated { get; set; }
}

/// <summary>Network figures and the site's daily BTC revenue, cost and profit (GET /api/stats/mining).</summary>
public sealed class MiningStatsDto
{
    public double NetworkHashrateEH { get; set; }
    public double BtcPriceUsd { get; set; }
    public double DailyRevenueUsd { get; set; }
    public double DailyCostUsd { get; set; }
    public double DailyProfitUsd { get; set; }
    public double TotalPowerW { get; set; }
    public string PowerSource { get; set; } = string.Empty;
    public bool IsEstimatedPower { get; set; }
    public double MeasuredPowerW { get; set; }
    public double FallbackPowerW { get; set; }
    public string ProfitabilityStatus { get; set; } = string.Empty;
    /// <summary>
    /// The revenue, cost and profit doubles default to 0, so this flag lets a client tell a figure
    /// that was not filled in apart from a real zero.
    /// </summary>
    public bool IsBtcProfitabilityAvailable { get; set; }
    public string ProfitabilityScope { get; set; } = string.Empty;
    public DateTime LastUpdated { get; set; }
}

/// <summary>One snapshot of the whole site for integrations (GET /api/overview).</summary>
public sealed class ApiOverviewDto
{
    public DateTime TimestampUtc { get; set; }
    public string SiteName { get; set; } = string.Empty;
    /// <summary>
    /// Each section is created with new(), so an overview built without filling a section still
    /// serializes it as an object of default values instead of null.
    /// </summary>
    public ApiHealthDto Health { get; set; } = new();
    public ApiPowerSummaryDto Power { get; set; } = new();
    public ApiDeviceSummaryDto Devices { get; set; } = new();
    public ApiAlertSummaryDto Alerts { get; set; } = new();
    public ApiPricingSummaryDto Pricing { get; set; } = new();
    public ApiMiningSummaryDto Mining { get; set; } = new();
    public ApiStorageSummaryDto Storage { get; set; } = new();
    public ApiGigaAirWeatherAutomationDto GigaAirWeatherAutomation { get; set; } = new();
}

/// <summary>The health summary (GET /api/health and /api/status).</summary>
public sealed class ApiHealthDto
{
    public string Status { get; set; } = string.Empty;
    public DateTime TimestampUtc { get; set; }
    public string SiteName { get; set; } = string.Empty;
    public bool ApiRunning { get; set; }
    public bool IsCurtailed { get; set; }
    public double TotalPowerW { get; set; }
    public string PowerSource { get; set; } = string.Empty;
    public bool IsEstimatedPower { get; set; }
    public double MeasuredPowerW { get; set; }
    public double FallbackPowerW { get; set; }
    public int ConfiguredDeviceCount { get; set; }
    public int EnabledDeviceCount { get; set; }
    public int OnlineDeviceCount { get; set; }
    public int StaleDeviceCount { get; set; }
    public int ActiveAlertCount { get; set; }
    public int ActiveMaintenanceCount { get; set; }
    public bool PricingFeedOutage { get; set; }
    /// <summary>
    /// The byte counts are long because file sizes can pass int's limit of about 2.1 GB.
    /// </summary>
    public long DatabaseSizeBytes { get; set; }
}

public sealed class ApiPowerSummaryDto
{
    public double TotalPowerW { get; set; }
    public string PowerSource { get; set; } = string.Empty;
    public bool IsEstimatedPower { get; set; }
    public double MeasuredPowerW { get; set; }
    public double FallbackPowerW { get; set; }
    public double MaxSitePowerWatts { get; set; }
    public double PercentLoad { get; set; }
}

public sealed class ApiDeviceSummaryDto
{
    public int Configured { get; set; }
    public int Enabled { get; set; }
    public int Online { get; set; }
    public int Offline { get; set; }
    public int Stale { get; set; }
}

public sealed class ApiAlertSummaryDto
{
    public int Active { get; set; }
    public int RecentResolved { get; set; }
    public int RecentSuppressed { get; set; }
}

public sealed class ApiPricingSummaryDto
{
    public bool Enabled { get; set; }
    public string Provider { get; set; } = string.Empty;
    public string Zone { get; set; } = string.Empty;
    /// <summary>
    /// Prices here can be zero or negative, so a missing price is null rather than 0; the same
    /// holds for LastUpdateUtc, which is null rather than DateTime.MinValue.
    /// </summary>
    public double? LastPriceUsdPerMwh { get; set; }
    public DateTime? LastUpdateUtc { get; set; }
    public string CurrentStatus { get; set; } = string.Empty;
    public ApiPriceFeedHealthDto FeedHealth { get; set; } = new();
}

/// <summary>The price feed's health as the price service tracks it.</summary>
public sealed class ApiPriceFeedHealthDto
{
    /// <summary>
    /// These five properties copy PriceFeedHealth one for one by name and type, so a field added
    /// there is not exposed through the API until it is also added here.
    /// </summary>
    public bool IsOutageActive { get; set; }
    public int ConsecutiveFailures { get; set; }
    public DateTime? LastSuccessUtc { get; set; }
    public DateTime? LastFailureUtc { get; set; }
    public string StatusMessage { get; set; } = string.Empty;
}

public sealed class ApiMiningSummaryDto
{
    public int PoolCount { get; set; }
    public int OnlinePoolCount { get; set; }
    public int WorkerCount { get; set; }
    public int OnlineWorkerCount { get; set; }
    /// <summary>TH/s of the BTC-profile pools.</summary>
    public double TotalHashrate { get; set; }
    public double BtcPriceUsd { get; set; }
    public double HashPriceUsdPerThDay { get; set; }
    /// <summary>
    /// ByProfile starts as an empty list, so a site with no pools serializes it as [] rather than
    /// null.
    /// </summary>
    public List<ApiMiningProfileSummaryDto> ByProfile { get; set; } = [];
}

public sealed class ApiMiningProfileSummaryDto
{
    public string Code { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Algorithm { get; set; } = string.Empty;
    public string HashrateUnit { get; set; } = string.Empty;
    public int PoolCount { get; set; }
    public int OnlinePoolCount { get; set; }
    /// <summary>
    /// TotalHashrateThs stays in TH/s whatever HashrateUnit says, and only FormattedHashrate is in
    /// the profile's unit. MiningProfileCatalog uses 1,000 units per TH/s for LTC, so 2.5 TH/s
    /// comes out as 2,500 GH/s.
    /// </summary>
    public double TotalHashrateThs { get; set; }
    public string FormattedHashrate { get; set; } = string.Empty;
}

public sealed class ApiStorageSummaryDto
{
    public long DatabaseSizeBytes { get; set; }
    public long WalSizeBytes { get; set; }
    public long ReclaimableBytes { get; set; }
}

/// <summary>
/// Giga Air weather automation as the dashboard banner shows it; IsVisible when automation and
/// weather are on and there are Giga Air devices to drive.
/// </summary>
public sealed class ApiGigaAirWeatherAutomationDto
{
    public bool IsVisible { get; set; }
    public string Status { get; set; } = string.Empty;
    public string StatusMessage { get; set; } = string.Empty;
    public DateTime? LastEvaluatedAtUtc { get; set; }
    /// <summary>
    /// Most fields match GigaAirWeatherAutomationSettings under a Last-prefixed name: Status is
    /// LastStatus, StatusMessage is LastStatusMessage, TargetDeviceCount is LastTargetDeviceCount.
    /// The profile name and error text are nullable, so a run that applied no profile or raised no
    /// error leaves them null.
    /// </summary>
    public string? LastAppliedProfileName { get; set; }
    public int LastSuccessfulDeviceCount { get; set; }
    public int TargetDeviceCount { get; set; }
    public int LastFailedDeviceCount { get; set; }
    public string? LastErrorMessage { get; set; }
}
