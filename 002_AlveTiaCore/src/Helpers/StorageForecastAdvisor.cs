/*
 * Turns database size metrics and per-table row counts into a storage forecast. Build derives an
 * average row size from the logical size and the tracked rows, projects daily growth over the
 * observed history, and estimates how much pruning the eligible rows would free. The private
 * helpers turn those figures into a Healthy, Watch or Critical status and the user-facing texts.
 * The status is computed first and then passed to BuildRecommendedAction, so the recommendation
 * follows the same thresholds. The class keeps no state, and each call works only on its
 * arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlveTia.Core.Models;

namespace AlveTia.Core.Helpers
{
    public static class StorageForecastAdvisor
    {
        /// <summary>
        /// Sizes are divided by 1048576 before they are compared, so these thresholds are in binary
        /// megabytes. They drive the day counts and the status, and both are reported back on the
        /// forecast.
        /// </summary>
        private const double WarningThresholdMb = 1024d;
        private const double CriticalThresholdMb = 2048d;

        public static StorageForecast Build(
            StorageMetrics metrics,
            IReadOnlyDictionary<string, int> tableCounts,
            IReadOnlyDictionary<string, int> pruneEligibleCounts,
            double observedDays,
            int retentionDays,
            CloudHistoryArchiveStatus? archiveStatus = null)
        {
            // A retention below 1 is shown as 1 day in the policy summary and in the prune plan.
            var safeRetentionDays = Math.Max(retentionDays, 1);
            // Clamped to 1 so the per-row average and the share percentages never divide by zero
            // when no rows are tracked.
            var totalTrackedRows = Math.Max(tableCounts.Values.Sum(), 1);
            var logicalMb = metrics.LogicalSizeBytes / 1048576d;

            var totalPruneEligibleRows = pruneEligibleCounts.Values.Sum();
            var averageBytesPerRow = metrics.LogicalSizeBytes > 0
                ? (double)metrics.LogicalSizeBytes / totalTrackedRows
                : 0d;
            // Average bytes per row times tracked rows gives back the logical size, so this
            // spreads the whole logical size over the observed days. For example, 512 MB over 32
            // days gives 16 MB/day. With no observed days, growth is 0, which turns off the day
            // forecasts.
            var growthPerDayMb = observedDays > 0
                ? (averageBytesPerRow * totalTrackedRows / observedDays) / 1048576d
                : 0d;
            // Assumes every eligible row has the average row size.
            var pruneSavingsMb = (averageBytesPerRow * totalPruneEligibleRows) / 1048576d;
            var warningDays = CalculateDaysUntilThreshold(logicalMb, growthPerDayMb, WarningThresholdMb);
            var criticalDays = CalculateDaysUntilThreshold(logicalMb, growthPerDayMb, CriticalThresholdMb);

            // Keeps the five tables with the most rows, and the first of these feeds the
            // largest-contributor summary.
            var topContributors = tableCounts
                .OrderByDescending(kvp => kvp.Value)
                .Take(5)
                .Select(kvp =>
                {
                    // A table missing from the eligible counts leaves eligibleRows at 0.
                    pruneEligibleCounts.TryGetValue(kvp.Key, out var eligibleRows);
                    var sharePercent = kvp.Value * 100d / totalTrackedRows;
                    return new StorageContributor
                    {
                        Name = kvp.Key,
                        RecordCount = kvp.Value,
                        EstimatedSharePercent = sharePercent,
                        PruneEligibleRows = eligibleRows,
                        EstimatedPruneSavingsMb = (averageBytesPerRow * eligibleRows) / 1048576d
                    };
                })
                .ToList();

            var largestContributor = topContributors.FirstOrDefault();
            // The status is built once here and reused by BuildRecommendedAction, so the status
            // and the recommended action always agree.
            var forecastStatus = BuildForecastStatus(logicalMb, warningDays, criticalDays, pruneSavingsMb, metrics.ReclaimableBytes);

            // Growth and savings are clamped to 0 only for display, while the unclamped values
            // drive the day counts and texts. A null archive status reports 0 eligible rows and a
            // fallback message.
            return new StorageForecast
            {
                EstimatedGrowthPerDayMb = Math.Max(growthPerDayMb, 0),
                EstimatedPruneSavingsMb = Math.Max(pruneSavingsMb, 0),
                EstimatedReclaimableNowMb = metrics.ReclaimableBytes / 1048576d,
                DaysUntilWarningThreshold = warningDays,
                DaysUntilCriticalThreshold = criticalDays,
                RetentionRecommendation = BuildRetentionRecommendation(pruneSavingsMb, metrics.ReclaimableBytes),
                TopContributors = topContributors,
                CloudArchiveEligibleRows = archiveStatus?.EligibleRows ?? 0,
                LastCloudArchiveUtc = archiveStatus?.LastArchiveUtc,
                CloudArchiveStatusMessage = archiveStatus?.StatusMessage ?? "Cloud history archive service is unavailable.",
                ObservedHistoryDays = Math.Max(observedDays, 0),
                RetentionDays = safeRetentionDays,
                WarningThresholdMb = WarningThresholdMb,
                CriticalThresholdMb = CriticalThresholdMb,
                ForecastStatus = forecastStatus,
                WarningForecastText = BuildThresholdText("Watch", WarningThresholdMb, logicalMb, growthPerDayMb, warningDays),
                CriticalForecastText = BuildThresholdText("Critical", CriticalThresholdMb, logicalMb, growthPerDayMb, criticalDays),
                RetentionPolicySummary = $"Local history retention is {safeRetentionDays} day{Plural(safeRetentionDays)} before archive/prune eligibility.",
                SafePrunePlan = BuildSafePrunePlan(safeRetentionDays, totalPruneEligibleRows, pruneSavingsMb, metrics.ReclaimableBytes),
                LargestContributorSummary = largestContributor == null
                    ? "No tracked history rows are present yet."
                    : $"{largestContributor.Name} is the largest tracked contributor with {largestContributor.RecordCount:N0} rows ({largestContributor.EstimatedSharePercent:F1}% of tracked rows).",
                RecommendedAction = BuildRecommendedAction(forecastStatus, totalPruneEligibleRows, pruneSavingsMb, metrics.ReclaimableBytes)
            };
        }

        /// <summary>
        /// Returns 0 both when the threshold is already reached and when growth is not positive, so
        /// callers tell these apart by checking size and growth themselves. For example, 512 MB
        /// growing 16 MB/day toward 1024 MB gives ceil(32) = 32 days, and any fraction of a day
        /// rounds up.
        /// </summary>
        private static int CalculateDaysUntilThreshold(double logicalMb, double growthPerDayMb, double thresholdMb)
        {
            if (logicalMb >= thresholdMb || growthPerDayMb <= 0)
            {
                return 0;
            }

            return (int)Math.Ceiling((thresholdMb - logicalMb) / growthPerDayMb);
        }

        private static string BuildForecastStatus(double logicalMb, int warningDays, int criticalDays, double pruneSavingsMb, long reclaimableBytes)
        {
            // A day count of 0 means the threshold is reached or there is no growth, so only
            // positive counts within 14 days count as imminent. A threshold that is already
            // reached is caught by the size check.
            if (logicalMb >= CriticalThresholdMb || (criticalDays > 0 && criticalDays <= 14))
            {
                return "Critical";
            }

            // Any one condition is enough for Watch: size at or above 1024 MB, the warning within
            // 30 days, more than 128 MB prunable, or more than 64 MiB reclaimable. At 512 MB
            // growing 16 MB/day, the 32 warning days alone do not trigger Watch.
            if (logicalMb >= WarningThresholdMb ||
                (warningDays > 0 && warningDays <= 30) ||
                pruneSavingsMb > 128d ||
                reclaimableBytes > 64L * 1024L * 1024L)
            {
                return "Watch";
            }

            return "Healthy";
        }

        private static string BuildThresholdText(string label, double thresholdMb, double logicalMb, double growthPerDayMb, int days)
        {
            // Checks the reached case before the no-growth case because both give a day count of
            // 0.
            if (logicalMb >= thresholdMb)
            {
                return $"{label} threshold already reached.";
            }

            if (growthPerDayMb <= 0)
            {
                return $"{label} threshold not forecast yet.";
            }

            return $"{label} threshold in about {days:N0} day{Plural(days)}.";
        }

        private static string BuildRetentionRecommendation(double pruneSavingsMb, long reclaimableBytes)
        {
            // Tiers are checked from the largest savings down, so only the first match's advice is
            // returned.
            if (pruneSavingsMb > 512d)
            {
                return "High-value prune window detected. Archive and prune during the next quiet operating window.";
            }

            if (pruneSavingsMb > 128d)
            {
                return "A prune run should recover meaningful storage and reduce future vacuum time.";
            }

            if (reclaimableBytes > 64L * 1024L * 1024L)
            {
                return "Vacuum is likely worthwhile soon because reclaimable pages are already building up.";
            }

            return "Current retention looks healthy. No urgent storage action is required.";
        }

        private static string BuildSafePrunePlan(int retentionDays, int eligibleRows, double pruneSavingsMb, long reclaimableBytes)
        {
            // With no eligible rows, the plan stops here and never shows a savings figure for an
            // empty prune.
            if (eligibleRows <= 0)
            {
                return $"No tracked rows are older than the {retentionDays}-day local retention window. Skip prune for now.";
            }

            var vacuumNote = reclaimableBytes > 64L * 1024L * 1024L
                ? " Vacuum afterward is likely worthwhile because reclaimable pages are already building up."
                : " Vacuum can wait unless the database file remains large after pruning.";

            return $"Archive and prune {eligibleRows:N0} eligible row{Plural(eligibleRows)} older than {retentionDays} day{Plural(retentionDays)} to recover about {pruneSavingsMb:F1} MB.{vacuumNote}";
        }

        private static string BuildRecommendedAction(
            string forecastStatus,
            int pruneEligibleRows,
            double pruneSavingsMb,
            long reclaimableBytes)
        {
            // Critical overrides everything else. Otherwise, pruning needs both eligible rows and
            // more than 128 MB of savings before vacuum is considered.
            if (forecastStatus == "Critical")
            {
                return "Schedule Archive & Prune now, then vacuum after the prune completes.";
            }

            if (pruneEligibleRows > 0 && pruneSavingsMb > 128d)
            {
                return "Run Archive & Prune during the next quiet operating window.";
            }

            if (reclaimableBytes > 64L * 1024L * 1024L)
            {
                return "Run Vacuum during a quiet operating window.";
            }

            return "No storage maintenance action is needed right now.";
        }

        /// <summary>
        /// Only exactly 1 is singular, and 0 or any other value gets "s".
        /// </summary>
        private static string Plural(int value) => value == 1 ? string.Empty : "s";
    }
}
