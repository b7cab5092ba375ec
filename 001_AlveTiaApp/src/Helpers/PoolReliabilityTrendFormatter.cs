/*
 * Two immutable records hold text that is already formatted for display: one describes a single
 * pool, and the other gives a summary.
 */
namespace AlveTia.App.Helpers;

/// <summary>
/// Each metric in this record is stored as a string, except for PoolId, NeedsAttention and
/// WorkerAttentionCount.
/// </summary>
public sealed record PoolReliabilityTrendItem(
    int PoolId,
    string PoolName,
    string ReliabilityText,
    string AverageHashrateText,
    string CurrentHashrateText,
    string PeakHashrateText,
    string TargetHashrateText,
    string DriftText,
    string WorkerHealthText,
    string SampleCoverageText,
    string RecommendationText,
    string StatusColor,
    bool NeedsAttention,
    int WorkerAttentionCount);

/// <summary>
/// HasData is the only field here that is not text.
/// </summary>
public sealed record PoolReliabilityTrendSummary(
    bool HasData,
    string PoolsNeedingReviewText,
    string WorkersNeedingReviewText,
    string WorstPoolText,
    string RecommendationText,
    string StatusColor);
