/*
 * Declares three immutable records that carry computed results for outlet and power planning,
 * mining energy and profit, and cooling load; they hold values only and do no calculation.
 */
namespace AlveTia.Core.Helpers;

/// <summary>
/// Status, StatusColor and Recommendation are free strings, so nothing here limits their values or
/// keeps them consistent.
/// </summary>
public sealed record PduPlanningResult(
    double CurrentKilowatts,
    double CurrentAmps,
    double AddedKilowatts,
    double ProjectedKilowatts,
    int TotalOutlets,
    int OccupiedOutlets,
    int AvailableOutlets,
    int MaxMinersByCapacity,
    int RecommendedAdditionalMiners,
    string Status,
    string StatusColor,
    string Recommendation);

/// <summary>
/// Record equality compares every double exactly, so estimates differing only by rounding are
/// unequal.
/// </summary>
public sealed record MiningEstimate(
    double TotalWatts,
    double TotalKilowatts,
    double DailyKwh,
    double MonthlyKwh,
    double DailyEnergyCost,
    double MonthlyEnergyCost,
    double TotalHashrateThs,
    double DailyRevenue,
    double MonthlyRevenue,
    double DailyProfit,
    double MonthlyProfit,
    double EfficiencyWattsPerTh);

public sealed record CoolingEstimate(
    double HeatWatts,
    double HeatKilowatts,
    double BtuPerHour,
    double CoolingTons,
    double AirflowCfm);
