/*
 * Turns database size metrics and per-table row counts into a storage forecast with growth, prune
 * savings, threshold countdowns, a retention message and the largest tables. Every estimate comes
 * from one average bytes-per-row figure, which is the logical size spread over all tracked rows
 * and then applied to prune-eligible rows.
 */
using AlveTia.Core.Models;

namespace AlveTia.App.Helpers;

public static class StorageForecastAdvisor
{
    public static StorageForecast Build(
        StorageMetrics metrics,
        IReadOnlyDictionary<string, int> tableCounts,
        IReadOnlyDictionary<string, int> pruneEligibleCounts,
        double observedDays)
    {
        // Clamping to 1 keeps the divisions below from hitting zero when every table is empty.
        var totalTrackedRows = Math.Max(tableCounts.Values.Sum(), 1);
        var logicalSizeMb = metrics.LogicalSizeBytes / 1_048_576d;
        var pruneEligibleRows = pruneEligibleCounts.Values.Sum();

        var avgBytesPerRow = metrics.LogicalSizeBytes > 0
            ? metrics.LogicalSizeBytes / (double)totalTrackedRows
            : 0;

        // Since the average times the row count equals the logical size, growth is simply size
        // over observed days: 512 MB over 8 days gives 64 MB per day.
        var estimatedGrowthPerDayMb = observedDays > 0
            ? avgBytesPerRow * totalTrackedRows / observedDays / 1_048_576d
            : 0;

        var estimatedPruneSavingsMb = avgBytesPerRow * pruneEligibleRows / 1_048_576d;

        const double warningThresholdMb = 1024d;
        const double criticalThresholdMb = 2048d;

        // Zero covers both no measurable growth and already past the threshold. From 512 MB at 64
        // MB per day, warning is ceil(512/64)=8 days and critical is ceil(1536/64)=24.
        var daysUntilWarning = estimatedGrowthPerDayMb <= 0 || logicalSizeMb >= warningThresholdMb
            ? 0
            : (int)Math.Ceiling((warningThresholdMb - logicalSizeMb) / estimatedGrowthPerDayMb);

        var daysUntilCritical = estimatedGrowthPerDayMb <= 0 || logicalSizeMb >= criticalThresholdMb
            ? 0
            : (int)Math.Ceiling((criticalThresholdMb - logicalSizeMb) / estimatedGrowthPerDayMb);

        // Prune savings are checked first, so reclaimable pages only matter when savings are 128
        // MB or less.
        var retentionRecommendation = estimatedPruneSavingsMb switch
        {
            > 512 => "High-value prune window detected. Tightening retention will reclaim significant space.",
            > 128 => "A prune run should recover meaningful storage and reduce future vacuum time.",
            _ when metrics.ReclaimableBytes > 64 * 1_048_576L => "Vacuum is likely worthwhile soon because reclaimable pages are already building up.",
            _ => "Current retention looks healthy. No urgent storage action is required."
        };

        // Shares are taken against the total of all tables, not just these five.
        var topContributors = tableCounts
            .OrderByDescending(static kvp => kvp.Value)
            .Take(5)
            .Select(kvp => new StorageContributor
            {
                Name = kvp.Key,
                RecordCount = kvp.Value,
                EstimatedSharePercent = totalTrackedRows == 0 ? 0 : kvp.Value * 100d / totalTrackedRows
            })
            .ToList();

        return new StorageForecast
        {
            EstimatedGrowthPerDayMb = Math.Max(estimatedGrowthPerDayMb, 0),
            EstimatedPruneSavingsMb = Math.Max(estimatedPruneSavingsMb, 0),
            EstimatedReclaimableNowMb = metrics.ReclaimableBytes / 1_048_576d,
            DaysUntilWarningThreshold = daysUntilWarning,
            DaysUntilCriticalThreshold = daysUntilCritical,
            RetentionRecommendation = retentionRecommendation,
            TopContributors = topContributors
        };
    }
}
