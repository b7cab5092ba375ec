/*
 * Enums for how the app is running and which report to build.
 */
namespace AlveTia.Core.Models;

public enum AppRuntimeMode
{
    Installed,
    Portable,
    Debug
}

public enum ReportType
{
    PowerConsumption,
    PriceAnalysis,
    DevicePerformance,
    EnergySummary,
    CostReport
}
