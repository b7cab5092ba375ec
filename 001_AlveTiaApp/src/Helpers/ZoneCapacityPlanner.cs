/*
 * Projects how adding miners and infrastructure load to an electrical zone changes its peak
 * current and breaker use, and ranks candidate zones for that expansion. Build clamps the inputs,
 * gets an amps-per-kilowatt ratio either from live telemetry or from a phase and voltage estimate,
 * and maps the resulting utilization to a status label, color and recommendation.
 * BuildTargetSuggestions runs Build for each candidate, sorts the plans by status severity and
 * headroom, and formats the top entries for display. The sort reads the exact label strings Build
 * writes, so the two must change together.
 */
using AlveTia.Core.Helpers;

namespace AlveTia.App.Helpers;

public static class ZoneCapacityPlanner
{
    public static ZoneCapacityPlan Build(
        double currentWatts,
        double currentPeakAmps,
        double breakerAmps,
        int phaseCount,
        double nominalVoltage,
        int additionalMinerCount,
        double minerKilowatts,
        double additionalInfrastructureKilowatts)
    {
        // Negative counts and loads clamp to zero, so the added load is never negative.
        var safeMinerCount = Math.Max(0, additionalMinerCount);
        var safeMinerKilowatts = Math.Max(0d, minerKilowatts);
        var safeInfraKilowatts = Math.Max(0d, additionalInfrastructureKilowatts);

        var addedKilowatts = (safeMinerCount * safeMinerKilowatts) + safeInfraKilowatts;
        var currentKilowatts = currentWatts / 1000d;
        var projectedKilowatts = currentKilowatts + addedKilowatts;
        var ampsPerKilowatt = CalculateAmpsPerKilowatt(currentWatts, currentPeakAmps, phaseCount, nominalVoltage);
        var estimatedPeakAmps = projectedKilowatts * ampsPerKilowatt;

        // With live telemetry the measured peak is kept and only the added load is scaled: 20 kW
        // at 80 A gives 4 A/kW, so adding 5 kW yields 80 + 5 × 4 = 100 A.
        if (currentPeakAmps > 0d && currentKilowatts > 0d)
        {
            estimatedPeakAmps = currentPeakAmps + (addedKilowatts * ampsPerKilowatt);
        }

        // Without a breaker rating, utilization and remaining amps stay 0 and the status stays
        // Capacity Unknown.
        var hasBreaker = breakerAmps > 0d;
        var utilizationPercent = hasBreaker ? (estimatedPeakAmps / breakerAmps) * 100d : 0d;
        var remainingAmps = hasBreaker ? breakerAmps - estimatedPeakAmps : 0d;

        var statusLabel = "Capacity Unknown";
        var statusColor = "#888888";
        var recommendation = "Set breaker amps, phase count, and voltage before committing this expansion.";

        if (hasBreaker)
        {
            // Arms are tested top-down, so each band is its lower bound up to the next: 100 A on a
            // 125 A breaker is 80%, which lands in Watch.
            var (label, color, message) = utilizationPercent switch
            {
                >= 100d => ("Over Capacity", "#FF6B6B", "Projected load exceeds breaker capacity. Reduce planned miner count, lower per-miner load, or split the expansion across additional capacity."),
                >= 90d => ("Tight", "#F2994A", "Projected load leaves very little headroom. Keep contingency capacity for startup surges, weather swings, and uneven phase loading."),
                >= 75d => ("Watch", "#F4C95D", "Projected load should fit, but this zone is moving into review territory. Validate live phase balance before committing the expansion."),
                _ => ("Fits", "#7ED957", "Projected load fits with reasonable headroom based on current telemetry. This is a good candidate zone for the proposed expansion.")
            };

            statusLabel = label;
            statusColor = color;
            recommendation = message;
        }

        // This uses the same test as CalculateAmpsPerKilowatt, so the text names the ratio that
        // was actually used.
        var estimateBasis = currentPeakAmps > 0d && currentKilowatts > 0d
            ? $"Using live ratio of {ampsPerKilowatt:F2}A per added kW based on current zone load."
            : $"Using {Math.Max(1, phaseCount)}-phase {nominalVoltage:F0}V estimate of {ampsPerKilowatt:F2}A per added kW.";

        return new ZoneCapacityPlan
        {
            AddedKilowatts = addedKilowatts,
            ProjectedKilowatts = projectedKilowatts,
            EstimatedPeakAmps = estimatedPeakAmps,
            UtilizationPercent = utilizationPercent,
            RemainingAmps = remainingAmps,
            StatusLabel = statusLabel,
            StatusColor = statusColor,
            Recommendation = recommendation,
            EstimateBasis = estimateBasis,
            IsCapacityConfigured = hasBreaker
        };
    }

    /// <summary>
    /// A null candidate list gives an empty result, and a maxSuggestions below 1 is raised to 1.
    /// </summary>
    public static IReadOnlyList<ZoneCapacityTargetSuggestion> BuildTargetSuggestions(
        IEnumerable<ZoneCapacityTargetCandidate> candidates,
        int additionalMinerCount,
        double minerKilowatts,
        double additionalInfrastructureKilowatts,
        int maxSuggestions = 8)
    {
        // Order is status score, then lower utilization with unconfigured zones last, then more
        // remaining amps, then the current zone first, then name ignoring case.
        return (candidates ?? Enumerable.Empty<ZoneCapacityTargetCandidate>())
            .Select(candidate =>
            {
                var plan = Build(
                    candidate.CurrentWatts,
                    candidate.CurrentPeakAmps,
                    candidate.BreakerAmps,
                    candidate.PhaseCount,
                    candidate.NominalVoltage,
                    additionalMinerCount,
                    minerKilowatts,
                    additionalInfrastructureKilowatts);

                // The score is computed once per candidate here so the sort does not recompute it
                // on every comparison.
                return new { Candidate = candidate, Plan = plan, SortScore = GetStatusSortScore(plan) };
            })
            .OrderBy(item => item.SortScore)
            .ThenBy(item => item.Plan.IsCapacityConfigured ? item.Plan.UtilizationPercent : double.MaxValue)
            .ThenByDescending(item => item.Plan.RemainingAmps)
            .ThenByDescending(item => item.Candidate.IsCurrentZone)
            .ThenBy(item => item.Candidate.ZoneName, StringComparer.OrdinalIgnoreCase)
            .Take(Math.Max(1, maxSuggestions))
            .Select(item => BuildSuggestion(item.Candidate, item.Plan))
            .ToList();
    }

    private static ZoneCapacityTargetSuggestion BuildSuggestion(ZoneCapacityTargetCandidate candidate, ZoneCapacityPlan plan)
    {
        // Unconfigured zones show text in place of the zeroed amps and percent values.
        var remainingDisplay = plan.IsCapacityConfigured
            ? $"{plan.RemainingAmps:F1} A"
            : "Capacity not set";

        var utilizationDisplay = plan.IsCapacityConfigured
            ? $"{plan.UtilizationPercent:F0}%"
            : "Unknown";

        // The prefix lets the current zone stand out in the list, since it can sort anywhere.
        var recommendationPrefix = candidate.IsCurrentZone ? "Current zone. " : string.Empty;

        return new ZoneCapacityTargetSuggestion(
            candidate.ZoneId,
            candidate.ZoneName,
            candidate.IsCurrentZone,
            $"{plan.ProjectedKilowatts:F1} kW",
            plan.EstimatedPeakAmps > 0d ? $"{plan.EstimatedPeakAmps:F1} A" : "--",
            remainingDisplay,
            utilizationDisplay,
            plan.StatusLabel,
            plan.StatusColor,
            recommendationPrefix + plan.Recommendation);
    }

    /// <summary>
    /// Any other label, Capacity Unknown included, sorts after every configured status.
    /// </summary>
    private static int GetStatusSortScore(ZoneCapacityPlan plan) => plan.StatusLabel switch
    {
        "Fits" => 0,
        "Watch" => 1,
        "Tight" => 2,
        "Over Capacity" => 3,
        _ => 4
    };

    /// <summary>
    /// Returns a live ratio when peak amps and load are both positive, otherwise an estimate from
    /// phase count and voltage.
    /// </summary>
    private static double CalculateAmpsPerKilowatt(double currentWatts, double currentPeakAmps, int phaseCount, double nominalVoltage)
    {
        var currentKilowatts = currentWatts / 1000d;
        if (currentPeakAmps > 0d && currentKilowatts > 0d)
        {
            return currentPeakAmps / currentKilowatts;
        }

        // Zero or negative voltage falls back to 240 V, and the phase count is at least 1.
        var effectiveVoltage = nominalVoltage > 0d ? nominalVoltage : 240d;
        var effectivePhaseCount = Math.Max(1, phaseCount);
        // MaxKilowatts for a 1 A circuit is kilowatts per amp, so its reciprocal is amps per
        // kilowatt; if it is not positive, 1000 / V is used, e.g. 240 V gives about 4.17 A/kW.
        var unitCapacity = ZoneElectricalCapacity.Calculate(1d, effectivePhaseCount, effectiveVoltage);

        return unitCapacity.MaxKilowatts > 0d
            ? 1d / unitCapacity.MaxKilowatts
            : 1000d / effectiveVoltage;
    }
}
