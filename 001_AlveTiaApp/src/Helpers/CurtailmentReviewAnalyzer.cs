/*
 * Turns a list of negative-price events and the latest curtailment command result into display
 * text for a review panel: one summary and up to eight per-window rows. Build sorts the events
 * newest first, totals them, and passes the same operation and curtailed flag to every row and
 * summary builder. Status, outcome, note, recommendation and colour each come from an ordered
 * chain of checks, and command failures take precedence in every chain. Currency and time
 * formatting use invariant culture, but timestamps are converted to the machine's local zone.
 */
using System.Linq;
using System.Globalization;
using AlveTia.Core.Models;

namespace AlveTia.App.Helpers;

public static class CurtailmentReviewAnalyzer
{
    /// <summary>
    /// Base for an empty range: Build copies it with a `with` expression and replaces only the
    /// command status and recommendation.
    /// </summary>
    public static readonly CurtailmentReviewSummary EmptySummary = new(
        HasEvents: false,
        WindowCountText: "0 windows",
        TotalDurationText: "0h 0m",
        TotalEarningsText: "$0.00",
        LatestText: "No grid bonus windows in range.",
        CommandStatusText: "No curtailment command has run yet.",
        RecommendationText: "No automated curtailment review items in the selected range.",
        StatusColorHex: "#888888");

    /// <summary>
    /// A null event list counts as empty, and a null operation becomes a default
    /// CurtailmentOperationResult, so the private builders never see null. utcNow is used only for
    /// each row's recency check.
    /// </summary>
    public static CurtailmentReviewResult Build(
        IReadOnlyList<NegativePriceEvent> events,
        CurtailmentOperationResult? latestOperation,
        bool isCurtailed,
        bool autoCurtailEnabled,
        DateTime utcNow)
    {
        // Newest first, so index 0 is the latest event and Take(8) keeps the eight most recent.
        var orderedEvents = (events ?? Array.Empty<NegativePriceEvent>())
            .OrderByDescending(item => item.Timestamp)
            .ToList();
        var operation = latestOperation ?? new CurtailmentOperationResult();

        if (orderedEvents.Count == 0)
        {
            return new CurtailmentReviewResult(
                EmptySummary with
                {
                    CommandStatusText = BuildCommandStatus(operation, isCurtailed),
                    RecommendationText = autoCurtailEnabled
                        ? EmptySummary.RecommendationText
                        : "Auto curtailment is off; enable it before relying on automatic review coverage."
                },
                Array.Empty<CurtailmentReviewItem>());
        }

        // Negative durations are clamped to zero so they cannot shrink the total. Earnings are not
        // clamped, so negative earnings do lower the total.
        var totalMinutes = orderedEvents.Sum(item => Math.Max(0, item.DurationMinutes));
        var totalEarnings = orderedEvents.Sum(item => item.GridEarnings);
        var latestEvent = orderedEvents[0];
        // Only eight rows are built, but the count and totals cover every event.
        var items = orderedEvents
            .Take(8)
            .Select(item => BuildItem(item, operation, isCurtailed, utcNow))
            .ToList();

        return new CurtailmentReviewResult(
            new CurtailmentReviewSummary(
                HasEvents: true,
                WindowCountText: orderedEvents.Count == 1 ? "1 window" : $"{orderedEvents.Count} windows",
                TotalDurationText: FormatDuration(totalMinutes),
                TotalEarningsText: FormatCurrency(totalEarnings),
                LatestText: "Latest " + FormatLocalTimestamp(latestEvent.Timestamp) + " in " + FormatZone(latestEvent.ZoneId),
                CommandStatusText: BuildCommandStatus(operation, isCurtailed),
                RecommendationText: BuildRecommendation(orderedEvents, operation, isCurtailed, autoCurtailEnabled),
                StatusColorHex: ResolveStatusColor(operation, isCurtailed, autoCurtailEnabled)),
            items);
    }

    private static CurtailmentReviewItem BuildItem(
        NegativePriceEvent evt,
        CurtailmentOperationResult operation,
        bool isCurtailed,
        DateTime utcNow)
    {
        return new CurtailmentReviewItem(
            EventId: evt.Id,
            OccurredAt: evt.Timestamp,
            LocalTimeText: FormatLocalTimestamp(evt.Timestamp),
            ZoneText: FormatZone(evt.ZoneId),
            CreditRateText: FormatCreditRate(evt.PricePerKwh),
            DurationText: FormatDuration(Math.Max(0, evt.DurationMinutes)),
            ImpactText: FormatWatts(evt.TotalWatts),
            EarningsText: FormatCurrency(evt.GridEarnings),
            OutcomeText: BuildOutcome(evt, operation, isCurtailed, utcNow),
            ReviewNote: BuildReviewNote(operation));
    }

    private static string BuildCommandStatus(CurtailmentOperationResult operation, bool isCurtailed)
    {
        if (operation.ProviderResults.Count == 0)
        {
            return isCurtailed
                ? "Mining is currently curtailed; no provider response has been captured for this session."
                : "No curtailment command has run yet.";
        }

        var runState = operation.IsRunning ? "running" : "complete";
        var activeState = isCurtailed || operation.HasActiveCurtailments
            ? "active curtailment"
            : "no active curtailment";

        // For example, a finished "Curtail" with 3 of 4 successes, 1 failure, 0 skipped and
        // curtailment active gives "Curtail complete: 3/4 responded, 1 failed, 0 skipped; active
        // curtailment."
        return $"{operation.Operation} {runState}: {operation.SuccessCount}/{operation.RequestedCount} responded, {operation.FailedCount} failed, {operation.SkippedCount} skipped; {activeState}.";
    }

    private static string BuildOutcome(
        NegativePriceEvent evt,
        CurtailmentOperationResult operation,
        bool isCurtailed,
        DateTime utcNow)
    {
        // The window ends at its timestamp plus the clamped duration. It counts as recent if it
        // ended no more than ten minutes before utcNow. For example, a 15-minute window starting
        // 12:00 ends 12:15; at 12:20 the cutoff is 12:10, so it is recent. Timestamp must be on
        // the same UTC clock as utcNow for this to hold.
        var eventEnd = evt.Timestamp.AddMinutes(Math.Max(0, evt.DurationMinutes));
        var isRecent = eventEnd >= utcNow.AddMinutes(-10);

        // Apart from recency, the outcome depends only on shared command state, so every row shows
        // the same outcome unless recency differs.
        if (operation.IsRunning)
        {
            return "Command running";
        }

        if (operation.HasFailures)
        {
            return "Needs review";
        }

        if (isCurtailed)
        {
            return "Currently curtailed";
        }

        if (isRecent)
        {
            return "Recent window";
        }

        // Matches the operation name case-insensitively, and only after at least one successful
        // response.
        if (string.Equals(operation.Operation, "Restore", StringComparison.OrdinalIgnoreCase)
            && operation.SuccessCount > 0)
        {
            return "Restored";
        }

        return operation.SuccessCount > 0 ? "Command complete" : "Review only";
    }

    private static string BuildReviewNote(CurtailmentOperationResult operation)
    {
        if (operation.ProviderResults.Count == 0)
        {
            return "Compare this window with manual curtail/restore actions.";
        }

        if (operation.HasFailures)
        {
            return "Resolve latest command failures before trusting automation.";
        }

        // Reached only when there are no failures, and applies only when nothing succeeded.
        if (operation.SkippedCount > 0 && operation.SuccessCount == 0)
        {
            return "Latest command skipped all targets; verify eligibility.";
        }

        if (operation.HasActiveCurtailments)
        {
            return "Confirm pool recovery once prices clear restore thresholds.";
        }

        return "Review pool recovery and earnings after this window.";
    }

    private static string BuildRecommendation(
        IReadOnlyList<NegativePriceEvent> events,
        CurtailmentOperationResult operation,
        bool isCurtailed,
        bool autoCurtailEnabled)
    {
        // Uses the same precedence as ResolveStatusColor: failures first, then auto curtailment
        // off, then active curtailment.
        if (operation.HasFailures)
        {
            return "Resolve curtailment command failures before adjusting thresholds.";
        }

        if (!autoCurtailEnabled)
        {
            return "Auto curtailment is off; use these windows to decide whether staff should enable it.";
        }

        if (isCurtailed || operation.HasActiveCurtailments)
        {
            return "Monitor restore criteria and pool recovery while curtailment is active.";
        }

        // Sums earnings over all events, not just the eight rows. A zero or negative total selects
        // the keep-monitoring message.
        var totalEarnings = events.Sum(item => item.GridEarnings);
        return totalEarnings > 0m
            ? "Review pool recovery against grid credit before changing curtail or resume thresholds."
            : "Keep monitoring for credit windows before changing automation thresholds.";
    }

    private static string ResolveStatusColor(
        CurtailmentOperationResult operation,
        bool isCurtailed,
        bool autoCurtailEnabled)
    {
        if (operation.HasFailures)
        {
            return "#FF5555";
        }

        if (!autoCurtailEnabled)
        {
            return "#FFCC66";
        }

        // The final colour therefore applies only when auto curtailment is on, there are no
        // failures, and either flag reports curtailment.
        if (!isCurtailed && !operation.HasActiveCurtailments)
        {
            return "#3C9A28";
        }

        return "#7FB7FF";
    }

    private static string FormatZone(string? zoneId)
    {
        // A null or blank zone is shown as "Site". Other zones are trimmed.
        return string.IsNullOrWhiteSpace(zoneId) ? "Site" : zoneId.Trim();
    }

    private static string FormatLocalTimestamp(DateTime timestamp)
    {
        // Uses the host machine's time zone, so the same event can display differently on
        // different hosts.
        return timestamp.ToLocalTime().ToString("MMM d HH:mm", CultureInfo.InvariantCulture);
    }

    private static string FormatCreditRate(decimal pricePerKwh)
    {
        // Converts a per-kWh price to per-MWh: 0.045 becomes 45, shown as "$45.00/MWh credit".
        var creditPerMwh = pricePerKwh * 1000m;
        return FormatCurrency(creditPerMwh) + "/MWh credit";
    }

    private static string FormatCurrency(decimal value)
    {
        // The "$" is a literal in a custom format, and the value is rounded to two decimals. A
        // negative value gets a leading minus, as in "-$3.20".
        return value.ToString("$0.00", CultureInfo.InvariantCulture);
    }

    private static string FormatWatts(double watts)
    {
        // For example, 2,500,000 W gives "2.50 MW" and 1500 W gives "1.5 kW". Negative input falls
        // through to the last branch and shows "0 W".
        if (watts >= 1_000_000)
        {
            return $"{watts / 1_000_000:F2} MW";
        }

        if (watts >= 1000)
        {
            return $"{watts / 1000:F1} kW";
        }

        return $"{Math.Max(0, watts):F0} W";
    }

    private static string FormatDuration(int minutes)
    {
        // At 24 hours or more the minutes are dropped: 1500 minutes gives "1d 1h", while 90
        // minutes gives "1h 30m".
        var duration = TimeSpan.FromMinutes(Math.Max(0, minutes));
        return duration.TotalHours >= 24
            ? $"{(int)duration.TotalDays}d {duration.Hours}h"
            : $"{(int)duration.TotalHours}h {duration.Minutes}m";
    }
}
