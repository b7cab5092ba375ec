/*
 * Declares two immutable records: one carrying a simulation's time window, price, site power,
 * hash-price and per-pool hashrate histories, pools, scenarios and fallback settings, and one
 * holding the outcome as text fields plus a HasData flag.
 */
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;

namespace AlveTia.App.Helpers;

/// <summary>
/// Members are set once through the constructor; record equality compares the collection members
/// with their own Equals.
/// </summary>
public sealed record MiningStrategySimulationInput(
    DateTime StartUtc,
    DateTime EndUtc,
    IReadOnlyList<DataPoint> PriceHistory,
    IReadOnlyList<DataPoint> SitePowerHistory,
    IReadOnlyList<DataPoint> HashPriceHistory,
    IReadOnlyDictionary<int, IReadOnlyList<DataPoint>> PoolHashrateHistory,
    IReadOnlyList<MiningPool> EnabledPools,
    IReadOnlyList<MiningStrategyScenario> Scenarios,
    double FallbackWatts,
    double FallbackHashPriceUsdPerThDay,
    double NegativePriceThresholdMwh,
    double FallbackPollIntervalMinutes);

/// <summary>
/// Every member except HasData is a string, so numbers and colours are formatted before this record
/// is built.
/// </summary>
public sealed record MiningStrategySimulationSummary(
    bool HasData,
    string RecommendedStrategyName,
    string RecommendationText,
    string BestNetText,
    string BaselineNetText,
    string ConfidenceText,
    string StatusColor);
