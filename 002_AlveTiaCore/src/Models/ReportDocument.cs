namespace AlveTia.Core.Models;

/// <summary>
/// The first five names match ReportType in the same order, so casts between them hold.
/// </summary>
public enum ReportKind
{
    PowerConsumption,
    PriceAnalysis,
    DevicePerformance,
    EnergySummary,
    CostReport,
    DailyExceptions,
    WeeklyZoneCapacity,
    MiningProfitabilitySummary,
    AnalyticsReport,
    ComparisonReport,
    OperationsExceptions,
    UsageSummary
}

/// <summary>
/// Bundle modes choose which reports are grouped in one output.
/// </summary>
public enum ReportBundleMode
{
    Standard,
    OperationsBundle,
    ExecutiveBundle
}
