/*
 * Holds the read-only result of a pool assessment: reliability and hashrate drift, each with a
 * label and color, counts of offline, stale and drifting workers, a summary and an attention flag,
 * with defaults describing the no-data case.
 */
using AlveTia.Core.Models.CKPool;
 
namespace AlveTia.App.Helpers;
 
public sealed class PoolOperationalAssessment
{
    public double ReliabilityPercent { get; init; }
    public string ReliabilityLabel { get; init; } = "Unknown";
    public string ReliabilityColor { get; init; } = "#888888";
    public double HashrateDriftPercent { get; init; }
    public string DriftLabel { get; init; } = "No drift data";
    public string DriftColor { get; init; } = "#888888";
    public int OfflineWorkers { get; init; }
    public int StaleWorkers { get; init; }
    public int WorkerDriftCount { get; init; }
    public string WorkerSummary { get; init; } = "Worker data unavailable.";
    public bool NeedsAttention { get; init; }
    public string Summary { get; init; } = "Pool insight unavailable.";
}
