/*
 * Replays a window of energy price history against several curtailment scenarios and ranks them by
 * simulated net profit. Simulate keeps only in-window prices and enabled pools, then checks that
 * the pools are bitcoin-only and that hashprice and hashrate data exist. It then runs each
 * scenario through SimulateScenario, which walks the prices in time order, carries a
 * curtailed/mining state across intervals and adds hours and dollars into a StrategyStats. The
 * scenario named "Current Thresholds" is the baseline for deltas, and the best scenario has the
 * highest net. BuildItem and the format helpers turn each stats object into display text and tone
 * colours.
 */
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;

namespace AlveTia.App.Helpers;

public static class MiningStrategySimulator
{
    /// <summary>
    /// Returned whenever a precondition in Simulate fails, paired with an empty item list.
    /// </summary>
    public static readonly MiningStrategySimulationSummary EmptySummary =
        new(
            HasData: false,
            BestStrategyName: "No Strategy",
            Reason: "Strategy simulation needs enabled pools, price history, hashprice data, and hashrate context.",
            BestProfitText: "$0.00",
            CurrentProfitText: "$0.00",
            ConfidenceText: "No simulation data available.",
            ToneHex: "#888888");

    public static MiningStrategySimulationResult Simulate(MiningStrategySimulationInput input)
    {
        // Sorting matters because each price point lasts until the next one's timestamp; the
        // window bounds are inclusive at both ends.
        var orderedPrices = input.PriceHistory
            .Where(point => point.Timestamp >= input.StartUtc && point.Timestamp <= input.EndUtc)
            .OrderBy(point => point.Timestamp)
            .ToList();

        var enabledPools = input.EnabledPools
            .Where(pool => pool.Enabled)
            .ToList();

        // The Count check is needed because All is true on an empty list; a single enabled pool
        // with a non-BTC profile empties the whole result.
        var bitcoinOnly = enabledPools.Count > 0 &&
                          enabledPools.All(pool => string.Equals(
                              MiningProfileCatalog.NormalizeCode(pool.MiningProfileCode),
                              "BTC",
                              StringComparison.OrdinalIgnoreCase));

        // Hashrate context may come from any history in the dictionary, including pools that are
        // not enabled.
        var hasHashprice = input.HashPriceHistory.Any(point => point.Value > 0) ||
                           input.FallbackHashPriceUsdPerThDay > 0;
        var hasHashrateContext = enabledPools.Any(pool => pool.LastHashrate > 0) ||
                                 input.PoolHashrateHistory.Values.Any(history => history.Any(point => point.Value > 0));

        if (input.EndUtc <= input.StartUtc ||
            orderedPrices.Count == 0 ||
            enabledPools.Count == 0 ||
            !bitcoinOnly ||
            !hasHashprice ||
            !hasHashrateContext ||
            input.Scenarios.Count == 0)
        {
            return new MiningStrategySimulationResult(EmptySummary, Array.Empty<MiningStrategySimulationItem>());
        }

        // The median gap only sets the length of the last price interval. It falls back to the
        // configured poll interval, or 2.5 minutes, when there are fewer than two prices or no gap
        // lies in (0, 60].
        var intervalMinutes = DeriveTypicalIntervalMinutes(orderedPrices);
        if (intervalMinutes <= 0)
        {
            intervalMinutes = input.FallbackPollIntervalMinutes > 0 ? input.FallbackPollIntervalMinutes : 2.5;
        }

        var stats = input.Scenarios
            .Select(scenario => SimulateScenario(
                input,
                scenario,
                orderedPrices,
                enabledPools,
                intervalMinutes))
            .ToList();

        // stats[0] cannot fail here because an empty scenario list returned early. Without a
        // "Current Thresholds" scenario, the first scenario is the baseline.
        var baseline = stats.FirstOrDefault(stat => IsCurrentStrategy(stat.Scenario)) ?? stats[0];
        // Ties on net go to fewer curtailed hours: 12.00 net with 3h curtailed loses to 12.00 net
        // with 1h. OrderBy is stable, so a full tie keeps the earlier scenario.
        var best = stats
            .OrderByDescending(stat => stat.NetProfitUsd)
            .ThenBy(stat => stat.CurtailedHours)
            .First();

        var items = stats
            .Select(stat => BuildItem(stat, baseline, best))
            .ToList();

        // Example: best 10.40 against baseline 10.00 gives a delta of 0.40, so the summary says
        // current thresholds are within $0.50.
        var bestDelta = best.NetProfitUsd - baseline.NetProfitUsd;
        var summaryReason = bestDelta > 0.5
            ? $"{best.Scenario.Name} is ahead by {FormatSignedCurrency(bestDelta)} versus current thresholds in this range."
            : "Current thresholds are within $0.50 of the best simulated strategy in this range.";

        var summary = new MiningStrategySimulationSummary(
            HasData: true,
            BestStrategyName: best.Scenario.Name,
            Reason: summaryReason,
            BestProfitText: FormatCurrency(best.NetProfitUsd),
            CurrentProfitText: FormatCurrency(baseline.NetProfitUsd),
            ConfidenceText: BuildConfidenceText(input, orderedPrices, enabledPools),
            ToneHex: best.NetProfitUsd >= baseline.NetProfitUsd ? "#3C9A28" : "#FFCC66");

        return new MiningStrategySimulationResult(summary, items);
    }

    /// <summary>
    /// Produces four scenarios in a fixed order, and the resume value is clamped so it never
    /// exceeds the curtail value. Example: curtail 40 and resume 45 give 40/40, Conservative 30/30
    /// and Aggressive 50/50. Non-finite input falls back to 50, and a non-finite resume falls back
    /// to the curtail value.
    /// </summary>
    public static IReadOnlyList<MiningStrategyScenario> BuildDefaultScenarios(
        double curtailThresholdMwh,
        double resumeThresholdMwh)
    {
        var current = double.IsFinite(curtailThresholdMwh) ? curtailThresholdMwh : 50;
        var currentResume = double.IsFinite(resumeThresholdMwh) ? resumeThresholdMwh : current;
        currentResume = Math.Min(currentResume, current);

        return
        [
            new MiningStrategyScenario("Always Mine", null, null, "Never curtail in the selected history range."),
            new MiningStrategyScenario("Current Thresholds", current, currentResume, "Use the configured curtail and resume thresholds."),
            new MiningStrategyScenario(
                "Conservative",
                current - 10,
                Math.Min(currentResume - 10, current - 10),
                "Curtail $10/MWh earlier and resume $10/MWh lower."),
            new MiningStrategyScenario(
                "Aggressive",
                current + 10,
                Math.Min(currentResume + 10, current + 10),
                "Curtail $10/MWh later and resume $10/MWh higher.")
        ];
    }

    /// <summary>
    /// isCurtailed carries over from one interval to the next, which is what lets the resume
    /// threshold differ from the curtail threshold.
    /// </summary>
    private static StrategyStats SimulateScenario(
        MiningStrategySimulationInput input,
        MiningStrategyScenario scenario,
        List<DataPoint> orderedPrices,
        List<MiningPool> enabledPools,
        double intervalMinutes)
    {
        var stats = new StrategyStats(scenario);
        var isCurtailed = false;
        // Histories are re-sorted on every scenario call.
        var orderedSitePower = input.SitePowerHistory.OrderBy(point => point.Timestamp).ToList();
        var orderedHashPrice = input.HashPriceHistory.OrderBy(point => point.Timestamp).ToList();
        var orderedPoolHistory = input.PoolHashrateHistory.ToDictionary(
            pair => pair.Key,
            pair => pair.Value.OrderBy(point => point.Timestamp).ToList());

        for (var index = 0; index < orderedPrices.Count; index++)
        {
            var price = orderedPrices[index];
            // Each interval runs from this price to the next one, clipped to the window. Example:
            // a last point at 11:58 with a 2.5-minute interval and EndUtc 12:00 yields 2 minutes.
            var intervalStart = price.Timestamp < input.StartUtc ? input.StartUtc : price.Timestamp;
            var nextTimestamp = index + 1 < orderedPrices.Count
                ? orderedPrices[index + 1].Timestamp
                : price.Timestamp.AddMinutes(intervalMinutes);
            var intervalEnd = nextTimestamp > input.EndUtc ? input.EndUtc : nextTimestamp;

            // Duplicate timestamps produce zero-length intervals, which are skipped before the
            // curtail state is updated.
            if (intervalEnd <= intervalStart)
            {
                continue;
            }

            // The state is decided from this interval's own price before any money is counted for
            // it.
            isCurtailed = ShouldCurtailForInterval(scenario, isCurtailed, price.Value);
            var hours = (intervalEnd - intervalStart).TotalHours;
            var days = (intervalEnd - intervalStart).TotalDays;
            var hashPrice = ResolveAtOrBefore(orderedHashPrice, intervalStart, input.FallbackHashPriceUsdPerThDay);
            var sitePowerW = ResolveAtOrBefore(orderedSitePower, intervalStart, input.FallbackWatts);
            // Each pool's hashrate is looked up at the interval start and summed. Site power is
            // charged as one site-wide draw.
            var enabledHashrateThs = enabledPools.Sum(pool => ResolvePoolHashrate(orderedPoolHistory, pool, intervalStart));
            var enabledPowerW = Math.Max(0, sitePowerW);
            var enabledPowerKw = enabledPowerW / 1000.0;
            var energyKwh = enabledPowerKw * hours;
            // Revenue is TH/s × USD per TH per day × days. Example: 100 TH/s at $0.05 for one hour
            // gives 100 × 0.05 / 24 ≈ $0.21.
            var revenueUsd = Math.Max(0, enabledHashrateThs) * Math.Max(0, hashPrice) * days;
            // Dividing by 1000 converts $/MWh to $/kWh. Example: 1.5 kWh at -20 $/MWh with a
            // threshold of 0 gives no power cost and a credit of 1.5 × 0.02 = $0.03.
            var powerCostUsd = price.Value >= 0 ? energyKwh * (price.Value / 1000.0) : 0;
            var gridCreditUsd = price.Value < input.NegativePriceThresholdMwh
                ? energyKwh * Math.Abs(price.Value / 1000.0)
                : 0;

            // Curtailed intervals book the same amounts as avoided or missed values, which do not
            // enter NetProfitUsd.
            if (isCurtailed)
            {
                stats.CurtailedHours += hours;
                stats.AvoidedCostUsd += powerCostUsd;
                stats.MissedRevenueUsd += revenueUsd;
                stats.MissedGridCreditUsd += gridCreditUsd;
            }
            else
            {
                stats.MiningHours += hours;
                stats.RevenueUsd += revenueUsd;
                stats.PowerCostUsd += powerCostUsd;
                stats.GridCreditUsd += gridCreditUsd;
            }
        }

        return stats;
    }

    /// <summary>
    /// Applies hysteresis to the curtail decision, and a null curtail threshold never curtails.
    /// Example with curtail 50 and resume 40: a price of 55 curtails, 45 stays curtailed, and 40
    /// resumes mining.
    /// </summary>
    private static bool ShouldCurtailForInterval(
        MiningStrategyScenario scenario,
        bool isCurrentlyCurtailed,
        double priceMwh)
    {
        if (scenario.CurtailThresholdMwh == null)
        {
            return false;
        }

        var resumeThreshold = scenario.ResumeThresholdMwh ?? scenario.CurtailThresholdMwh.Value;
        return isCurrentlyCurtailed
            ? priceMwh > resumeThreshold
            : priceMwh >= scenario.CurtailThresholdMwh.Value;
    }

    /// <summary>
    /// A pool with no or empty history uses its LastHashrate clamped to zero. Otherwise it uses the
    /// latest positive sample at or before the timestamp, falling back to LastHashrate.
    /// </summary>
    private static double ResolvePoolHashrate(
        Dictionary<int, List<DataPoint>> poolHistory,
        MiningPool pool,
        DateTime timestampUtc)
    {
        if (!poolHistory.TryGetValue(pool.Id, out var history) || history.Count == 0)
        {
            return Math.Max(0, pool.LastHashrate);
        }

        var historical = ResolveAtOrBefore(history, timestampUtc, pool.LastHashrate);
        return Math.Max(0, historical);
    }

    /// <summary>
    /// Scans the whole list for the latest positive value at or before the timestamp, skipping
    /// non-positive samples. When no sample qualifies, FirstOrDefault yields 0 and the fallback is
    /// used, clamped to zero.
    /// </summary>
    private static double ResolveAtOrBefore(
        List<DataPoint> orderedHistory,
        DateTime timestampUtc,
        double fallback)
    {
        if (orderedHistory.Count == 0)
        {
            return Math.Max(0, fallback);
        }

        var point = orderedHistory
            .Where(candidate => candidate.Timestamp <= timestampUtc && candidate.Value > 0)
            .OrderByDescending(candidate => candidate.Timestamp)
            .Select(candidate => candidate.Value)
            .FirstOrDefault();

        return point > 0 ? point : Math.Max(0, fallback);
    }

    /// <summary>
    /// Reference equality gives the best badge only to the chosen stats object, even if another
    /// scenario has an equal net. The best badge takes precedence over the baseline badge.
    /// </summary>
    private static MiningStrategySimulationItem BuildItem(
        StrategyStats stat,
        StrategyStats baseline,
        StrategyStats best)
    {
        var delta = stat.NetProfitUsd - baseline.NetProfitUsd;
        var isBest = ReferenceEquals(stat, best);
        var isCurrent = IsCurrentStrategy(stat.Scenario);
        var badgeText = isBest
            ? "Best simulated net in this range."
            : isCurrent
                ? "Configured baseline for comparison."
                : $"{FormatSignedCurrency(delta)} versus current thresholds.";

        return new MiningStrategySimulationItem(
            StrategyName: stat.Scenario.Name,
            ThresholdText: FormatThresholds(stat.Scenario),
            MiningDurationText: FormatHours(stat.MiningHours),
            CurtailedDurationText: FormatHours(stat.CurtailedHours),
            RevenueText: FormatCurrency(stat.RevenueUsd),
            PowerCostText: FormatCurrency(stat.PowerCostUsd),
            GridCreditText: FormatCurrency(stat.GridCreditUsd),
            AvoidedCostText: FormatCurrency(stat.AvoidedCostUsd),
            MissedValueText: FormatCurrency(stat.MissedRevenueUsd + stat.MissedGridCreditUsd),
            NetText: FormatCurrency(stat.NetProfitUsd),
            DeltaText: FormatSignedCurrency(delta),
            BadgeText: badgeText,
            ToneHex: isBest ? "#3C9A28" : isCurrent ? "#7FB7FF" : delta >= 0 ? "#A7D96B" : "#FFCC66");
    }

    /// <summary>
    /// Pool samples count positive points from every history in the dictionary, not only enabled
    /// pools. Hours measure the requested window, not the span the prices actually cover.
    /// </summary>
    private static string BuildConfidenceText(
        MiningStrategySimulationInput input,
        List<DataPoint> orderedPrices,
        List<MiningPool> enabledPools)
    {
        var hashpriceSamples = input.HashPriceHistory.Count(point => point.Value > 0);
        var poolSamples = input.PoolHashrateHistory.Values.Sum(history => history.Count(point => point.Value > 0));
        var hours = Math.Max(0, (input.EndUtc - input.StartUtc).TotalHours);
        var poolText = enabledPools.Count == 1 ? "1 pool" : $"{enabledPools.Count} pools";
        return $"{orderedPrices.Count} price samples, {hashpriceSamples} hashprice samples, {poolSamples} pool samples, {poolText}, {hours:F1}h window.";
    }

    /// <summary>
    /// The baseline is matched by name, so renaming this scenario removes the baseline and falls
    /// back to the first scenario.
    /// </summary>
    private static bool IsCurrentStrategy(MiningStrategyScenario scenario) =>
        string.Equals(scenario.Name, "Current Thresholds", StringComparison.OrdinalIgnoreCase);

    private static string FormatThresholds(MiningStrategyScenario scenario) =>
        scenario.CurtailThresholdMwh == null
            ? "No curtail"
            : $"Curtail {scenario.CurtailThresholdMwh.Value:F0}, resume {(scenario.ResumeThresholdMwh ?? scenario.CurtailThresholdMwh.Value):F0}";

    private static string FormatCurrency(double value) =>
        value.ToString("$0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Example: 1.234 becomes "+$1.23" and -0.5 becomes "-$0.50". 0.001 becomes "+$0.00" because
    /// only exact zero skips the sign.
    /// </summary>
    private static string FormatSignedCurrency(double value) =>
        value > 0 ? $"+{FormatCurrency(value)}" : value < 0 ? $"-{FormatCurrency(Math.Abs(value))}" : "$0.00";

    /// <summary>
    /// Under 24h it shows hours and minutes; otherwise it shows whole days and leftover hours,
    /// dropping minutes. Example: 1.75 gives "1h 45m" and 26.5 gives "1d 2h".
    /// </summary>
    private static string FormatHours(double hours)
    {
        var ts = TimeSpan.FromHours(Math.Max(0, hours));
        if (ts.TotalHours >= 24)
        {
            return $"{(int)ts.TotalDays}d {ts.Hours}h";
        }

        return $"{(int)ts.TotalHours}h {ts.Minutes}m";
    }

    /// <summary>
    /// Returns the median of the positive gaps up to 60 minutes, so long outages do not stretch it.
    /// Example: gaps 5, 90, 5, 15 give 5, 5, 15 and a median of 5; gaps 5, 10 give 7.5.
    /// </summary>
    private static double DeriveTypicalIntervalMinutes(List<DataPoint> orderedPrices)
    {
        if (orderedPrices.Count < 2)
        {
            return 0;
        }

        var deltas = new List<double>(orderedPrices.Count - 1);
        for (var index = 1; index < orderedPrices.Count; index++)
        {
            var delta = (orderedPrices[index].Timestamp - orderedPrices[index - 1].Timestamp).TotalMinutes;
            if (delta > 0 && delta <= 60)
            {
                deltas.Add(delta);
            }
        }

        if (deltas.Count == 0)
        {
            return 0;
        }

        deltas.Sort();
        var middle = deltas.Count / 2;
        return deltas.Count % 2 == 0
            ? (deltas[middle - 1] + deltas[middle]) / 2
            : deltas[middle];
    }

    /// <summary>
    /// A mutable accumulator, one per scenario. Net counts only mining intervals: revenue minus
    /// power cost plus grid credit.
    /// </summary>
    private sealed class StrategyStats
    {
        public StrategyStats(MiningStrategyScenario scenario)
        {
            Scenario = scenario;
        }

        public MiningStrategyScenario Scenario { get; }
        public double MiningHours { get; set; }
        public double CurtailedHours { get; set; }
        public double RevenueUsd { get; set; }
        public double PowerCostUsd { get; set; }
        public double GridCreditUsd { get; set; }
        public double AvoidedCostUsd { get; set; }
        public double MissedRevenueUsd { get; set; }
        public double MissedGridCreditUsd { get; set; }
        public double NetProfitUsd => RevenueUsd - PowerCostUsd + GridCreditUsd;
    }
}
