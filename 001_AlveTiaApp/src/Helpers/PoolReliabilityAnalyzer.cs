/*
 * Turns a pool's recent history samples and its worker list into a display-ready assessment with a
 * reliability percentage, hashrate drift from the expected rate, counts of offline, stale and
 * below-peak workers, labels with hex colors, and summary text. Evaluate does the scoring and
 * calls CalculateReliabilityPercent for the history score. The caller supplies the current UTC
 * time, so results depend only on the inputs and the fixed 15-minute stale threshold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlveTia.Core.Models;

namespace AlveTia.App.Helpers;

public static class PoolReliabilityAnalyzer
{
    private static readonly TimeSpan StaleWorkerThreshold = TimeSpan.FromMinutes(15);

    public static PoolOperationalAssessment Evaluate(
        MiningPool pool,
        IReadOnlyList<PoolHistory> recentHistory,
        IReadOnlyList<Worker> workers,
        DateTime utcNow)
    {
        double reliability = CalculateReliabilityPercent(recentHistory, pool);
        // Signed percent difference: expected 100 and last 85 gives -15. A zero or negative
        // expected rate yields 0 rather than dividing by it.
        double drift = pool.ExpectedHashrate > 0
            ? ((pool.LastHashrate - pool.ExpectedHashrate) / pool.ExpectedHashrate) * 100
            : 0;

        int offlineWorkers = workers.Count(w => w.Status != WorkerStatus.Online);
        // LastSeen is normalised to UTC before comparing with utcNow, which is assumed to already
        // be UTC.
        int staleWorkers = workers.Count(w => (utcNow - w.LastSeen.ToUniversalTime()) > StaleWorkerThreshold);
        // Uses the newest sample's worker count, and falls back to the currently online workers
        // only when there is no history.
        int observedWorkers = recentHistory.Count > 0
            ? recentHistory.OrderByDescending(history => history.Timestamp).First().ActiveWorkers
            : workers.Count(w => w.Status == WorkerStatus.Online);
        int peakActiveWorkers = recentHistory.Count > 0
            ? recentHistory.Max(h => h.ActiveWorkers)
            : workers.Count;
        // A peak of 8 and a latest count of 6 gives 2. The value is clamped so it never goes
        // negative.
        int workerDriftCount = Math.Max(0, peakActiveWorkers - observedWorkers);

        // Any single condition is enough to flag the pool.
        bool attention = reliability < 90 ||
                         drift <= -10 ||
                         offlineWorkers > 0 ||
                         staleWorkers > 0 ||
                         workerDriftCount > 0;

        (string ReliabilityLabel, string ReliabilityColor) reliabilityState = reliability switch
        {
            >= 98 => ("Stable", "#7ED957"),
            >= 92 => ("Watch", "#A7D96B"),
            >= 80 => ("Unsteady", "#F4C95D"),
            >= 60 => ("Degraded", "#F2994A"),
            _ => ("Unstable", "#FF6B6B")
        };

        (string DriftLabel, string DriftColor) driftState = drift switch
        {
            <= -25 => ($"{drift:F0}% below target", "#FF6B6B"),
            <= -10 => ($"{drift:F0}% below target", "#F2994A"),
            <= 10 => ("On target", "#7ED957"),
            _ => ($"+{drift:F0}% above target", "#7ED957")
        };

        var workerSummary = workers.Count == 0
            ? "No worker telemetry has been recorded for this pool yet."
            : $"{offlineWorkers} offline, {staleWorkers} stale, {workerDriftCount} below recent peak.";

        string summary = attention
            ? $"Reliability {reliability:F0}% with {driftState.DriftLabel.ToLowerInvariant()} and {workerSummary.ToLowerInvariant()}"
            : $"Reliability {reliability:F0}% with hashrate on target and workers holding steady.";

        return new PoolOperationalAssessment
        {
            ReliabilityPercent = reliability,
            ReliabilityLabel = reliabilityState.ReliabilityLabel,
            ReliabilityColor = reliabilityState.ReliabilityColor,
            HashrateDriftPercent = drift,
            DriftLabel = driftState.DriftLabel,
            DriftColor = driftState.DriftColor,
            OfflineWorkers = offlineWorkers,
            StaleWorkers = staleWorkers,
            WorkerDriftCount = workerDriftCount,
            NeedsAttention = attention,
            WorkerSummary = workerSummary,
            Summary = summary
        };
    }

    private static double CalculateReliabilityPercent(IReadOnlyList<PoolHistory> recentHistory, MiningPool pool)
    {
        if (recentHistory.Count == 0)
        {
            // With no history the score is all-or-nothing, depending on whether the pool has ever
            // reported a positive hashrate.
            return pool.LastUpdated.HasValue && pool.LastHashrate > 0 ? 100 : 0;
        }

        // Warning samples earn half credit. For example, 3 Active and 1 Warning over 4 samples
        // gives 3.5 / 4 = 87.5%.
        var healthyPoints = recentHistory.Sum(history => history.Status switch
        {
            PoolStatus.Active => 1.0,
            PoolStatus.Warning => 0.5,
            _ => 0.0
        });

        return (healthyPoints / recentHistory.Count) * 100;
    }
}
