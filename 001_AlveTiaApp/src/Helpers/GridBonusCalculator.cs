using System;
using System.Collections.Generic;
using System.Linq;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;

namespace AlveTia.App.Helpers;

/// <summary>
/// Computes grid-bonus (negative-pricing) and power-cost totals for an arbitrary time window
/// by walking the pre-fetched price and power streams.
/// </summary>
/// <remarks>
/// Each price sample's duration is clamped to the range boundaries and multiplied against the
/// most-recent watts reading at that moment. That avoids the "full interval at the original rate"
/// overcounting that happens when a sample straddles the range edge.
/// </remarks>
public static class GridBonusCalculator
{
    public static GridBonusCalculationResult Calculate(
        IEnumerable<DataPoint> priceHistory,
        IEnumerable<DataPoint> powerHistory,
        DateTime periodStartUtc,
        DateTime periodEndUtc,
        double negativePriceThresholdMwh,
        double fallbackPowerWatts,
        double fallbackPollIntervalMinutes,
        string zoneId)
    {
        var result = new GridBonusCalculationResult();
        // An empty or inverted window yields a zeroed result with no events.
        if (periodEndUtc <= periodStartUtc) return result;

        // Samples before the window start are dropped rather than clipped, so time between
        // periodStartUtc and the first in-range sample is never counted.
        var orderedPrices = (priceHistory ?? Enumerable.Empty<DataPoint>())
            .Where(p => p.Timestamp >= periodStartUtc && p.Timestamp <= periodEndUtc)
            .OrderBy(p => p.Timestamp)
            .ToList();

        if (orderedPrices.Count == 0) return result;

        var orderedPower = (powerHistory ?? Enumerable.Empty<DataPoint>())
            .Where(p => p.Timestamp >= periodStartUtc && p.Timestamp <= periodEndUtc)
            .OrderBy(p => p.Timestamp)
            .ToList();

        var typicalIntervalMinutes = DeriveTypicalIntervalMinutes(orderedPrices);
        // A non-positive configured interval is replaced by 2.5 minutes, so the final sample
        // always gets some width when fewer than two usable gaps exist.
        var fallbackInterval = fallbackPollIntervalMinutes > 0 ? fallbackPollIntervalMinutes : 2.5;
        var priceIntervalMinutes = typicalIntervalMinutes > 0 ? typicalIntervalMinutes : fallbackInterval;

        var powerIndex = 0;
        for (var i = 0; i < orderedPrices.Count; i++)
        {
            var sample = orderedPrices[i];

            // Clamp the sample window to the requested [start, end]. The final sample's `end`
            // derives from the next sample or a fallback interval, either of which may run past
            // the end (clamp down).
            var rawStart = sample.Timestamp < periodStartUtc ? periodStartUtc : sample.Timestamp;
            // Each sample lasts until the next one starts, so a gap in polling is charged entirely
            // to the price before it. Only the last sample falls back to the derived interval.
            var rawEnd = i + 1 < orderedPrices.Count
                ? orderedPrices[i + 1].Timestamp
                : sample.Timestamp.AddMinutes(priceIntervalMinutes);
            var clampedEnd = rawEnd > periodEndUtc ? periodEndUtc : rawEnd;

            if (clampedEnd <= rawStart) continue;

            var hours = (clampedEnd - rawStart).TotalHours;
            // Rounded to whole minutes with a floor of 1, so a 20-second sliver reports as 1
            // minute. The money totals use the unrounded hours.
            var minutes = Math.Max(1, (int)Math.Round((clampedEnd - rawStart).TotalMinutes));

            // Find the watts reading effective at the clamped sample start by walking the
            // sorted power stream. powerIndex advances monotonically since the prices are
            // sorted ascending too, so a single forward pass is enough across both lists.
            var watts = ResolveWattsAtTimestamp(orderedPower, rawStart, ref powerIndex, fallbackPowerWatts);
            var kilowatts = watts / 1000.0;
            var energyKwh = kilowatts * hours;

            var priceMwh = sample.Value;
            var pricePerKwh = priceMwh / 1000.0;

            // Prices between the threshold and zero fall into neither branch, so they add no bonus
            // and no cost. For example, with a threshold of -10, a price of -5 $/MWh counts
            // nowhere.
            if (priceMwh < negativePriceThresholdMwh)
            {
                // Example: 2000 W over 0.5 h is 1 kWh. At -30 $/MWh that is 0.03 $/kWh, so the
                // bonus is $0.03.
                var earned = (decimal)(energyKwh * Math.Abs(pricePerKwh));
                result.GridBonusUsd += earned;
                result.NegativeHours += hours;
                result.Events.Add(new NegativePriceEvent
                {
                    Timestamp = rawStart,
                    PricePerKwh = (decimal)Math.Abs(pricePerKwh),
                    DurationMinutes = minutes,
                    TotalWatts = watts,
                    GridEarnings = earned,
                    ZoneId = zoneId
                });
            }
            else if (priceMwh >= 0)
            {
                result.PowerCostUsd += (decimal)(energyKwh * pricePerKwh);
            }
        }

        return result;
    }

    /// <summary>
    /// Returns the watts value that was effective at the given timestamp by advancing a forward
    /// cursor through the sorted power stream. Falls back to the configured static value when
    /// the stream is empty or the resolved reading is not positive.
    /// </summary>
    private static double ResolveWattsAtTimestamp(
        List<DataPoint> orderedPower,
        DateTime timestamp,
        ref int powerIndex,
        double fallbackPowerWatts)
    {
        if (orderedPower.Count == 0)
            return Math.Max(0, fallbackPowerWatts);

        // Advance while the NEXT sample is still at or before the target timestamp.
        while (powerIndex + 1 < orderedPower.Count && orderedPower[powerIndex + 1].Timestamp <= timestamp)
            powerIndex++;

        var candidate = orderedPower[powerIndex].Value;
        // This holds only while the cursor is still at index 0. The first power reading is applied
        // backward to earlier prices.
        if (orderedPower[powerIndex].Timestamp > timestamp)
        {
            // Target timestamp precedes the first power sample in the stream; reuse it.
            candidate = orderedPower[0].Value;
        }

        // A zero or negative reading is treated as missing when a positive fallback exists.
        // Otherwise it is floored to 0.
        if (candidate <= 0 && fallbackPowerWatts > 0)
            return fallbackPowerWatts;

        return Math.Max(0, candidate);
    }

    /// <summary>
    /// Estimates the typical spacing between consecutive price samples in minutes. The median of
    /// the inter-sample gaps is used (rather than the mean) so one-off delays or missed polls
    /// don't drag the assumption off. Gaps above 60 minutes are dropped first.
    /// </summary>
    private static double DeriveTypicalIntervalMinutes(List<DataPoint> orderedPrices)
    {
        if (orderedPrices.Count < 2) return 0;

        var gaps = new List<double>(orderedPrices.Count - 1);
        for (var i = 1; i < orderedPrices.Count; i++)
        {
            var gap = (orderedPrices[i].Timestamp - orderedPrices[i - 1].Timestamp).TotalMinutes;
            // Duplicate timestamps (gap 0) and outages longer than an hour are excluded. Example:
            // gaps 5, 5 and 90 give a median of 5.
            if (gap > 0 && gap <= 60) gaps.Add(gap);
        }

        if (gaps.Count == 0) return 0;

        gaps.Sort();
        var mid = gaps.Count / 2;
        // With an even count, the two middle gaps are averaged. For example, gaps 2, 3, 5 and 7
        // give 4.
        return gaps.Count % 2 == 0 ? (gaps[mid - 1] + gaps[mid]) / 2.0 : gaps[mid];
    }
}
