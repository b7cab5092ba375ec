namespace AlveTia.Core.Models;

// ---------------------------------------------------------------------------
// UsageQuery
// ---------------------------------------------------------------------------

/// <summary>
/// Parameters for a usage report over a breaker/zone/device energy scope and a period grain,
/// interpreted in the service time zone.
/// </summary>
public sealed class UsageQuery
{
    /// <summary>Which energy-scope layer the report rolls its totals up over.</summary>
    public EnergyScopeKind ScopeKind { get; set; }

    /// <summary>
    /// How usage is broken down once a <see cref="ScopeKind"/> is set — per period, per zone, or per
    /// device. Defaults to <see cref="UsageBreakdown.Periods"/>.
    /// </summary>
    public UsageBreakdown Breakdown { get; set; } = UsageBreakdown.Periods;

    /// <summary>The first service-timezone date (inclusive) the report covers.</summary>
    public DateOnly StartLocalDate { get; set; }

    /// <summary>The last service-timezone date (inclusive) the report covers; see <see cref="StartLocalDate"/>.</summary>
    public DateOnly EndLocalDate { get; set; }

    /// <summary>Service-timezone calendar granularity of the report's period rows.</summary>
    public UsagePeriodGrain Grain { get; set; }

    /// <summary>
    /// When set, the report is the hour-of-day profile for this specific service-timezone date,
    /// mirrored onto <see cref="UsageReport.HourlyProfile"/>.
    /// </summary>
    public DateOnly? HourlyProfileDate { get; set; }

    /// <summary>How the report's cost figures are resolved. See <see cref="UsageCostMode"/>.</summary>
    public UsageCostMode CostMode { get; set; }

    /// <summary>
    /// The fixed-rate option's USD/kWh rate, used only with a fixed-rate <see cref="CostMode"/>;
    /// entered by the user rather than derived from an actual tariff.
    /// </summary>
    public double FlatRateUsdPerKwh { get; set; }

    /// <summary>
    /// Opt-in adjacent-period comparison flag. When true the comparison fields
    /// (<see cref="UsageTotals.PreviousWhTotal"/>, <see cref="UsagePeriodRow.PreviousWhTotal"/>) are
    /// filled with the total for the equally-long preceding period. Defaults to false.
    /// </summary>
    public bool IncludeComparison { get; set; }

    /// <summary>
    /// The zone/device IDs rolled up, interpreted per <see cref="ScopeKind"/> (zone IDs for
    /// <see cref="EnergyScopeKind.Zone"/>, device IDs for <see cref="EnergyScopeKind.Device"/>).
    /// </summary>
    public List<int> ScopeIds { get; set; } = new();

    /// <summary>
    /// <see cref="DayOfWeek"/> that starts each week for <see cref="UsagePeriodGrain.Week"/>
    /// periods; defaults to Monday (ISO 8601).
    /// </summary>
    public DayOfWeek WeekStartsOn { get; set; } = DayOfWeek.Monday;
}

// ---------------------------------------------------------------------------
// UsageReport
// ---------------------------------------------------------------------------

/// <summary>
/// Base energy/power figures shared by every row shape in a <see cref="UsageReport"/> — site totals,
/// zone/device totals, period totals, and an hour-of-day bucket. The per-shape fields (zone/device/
/// period/hour identity, comparison delta, etc.) stay on each concrete row type.
/// </summary>
public abstract class UsageEnergyFigures
{
    // -- Energy ------------------------------------------------------------

    /// <summary>Watt-hours of energy actually measured.</summary>
    public double WhMeasured { get; set; }

    /// <summary>Watt-hours of estimated energy, kept separate from <see cref="WhMeasured"/>.</summary>
    public double WhEstimated { get; set; }

    /// <summary>Total watt-hours for the row (measured and estimated energy combined).</summary>
    public double WhTotal { get; set; }

    /// <summary><see cref="WhTotal"/> converted to kWh.</summary>
    public double KwhTotal => WhTotal / 1000.0;

    /// <summary><see cref="WhMeasured"/> converted to kWh.</summary>
    public double KwhMeasured => WhMeasured / 1000.0;

    /// <summary><see cref="WhEstimated"/> converted to kWh.</summary>
    public double KwhEstimated => WhEstimated / 1000.0;

    // -- Power -------------------------------------------------------------

    /// <summary>Average watts over the range.</summary>
    public double WattsAvg { get; set; }

    /// <summary>Minimum watts over the range.</summary>
    public double WattsMin { get; set; }

    /// <summary>Peak watts over the range.</summary>
    public double WattsPeak { get; set; }

    /// <summary>UTC timestamp of the sample that produced <see cref="WattsPeak"/>, when known.</summary>
    public DateTime? PeakAtUtc { get; set; }

    // -- Coverage / quality ------------------------------------------------

    /// <summary>The kind of source the figures were taken from.</summary>
    public PowerSourceKind SourceKind { get; set; }

    /// <summary>Distinct minutes, within the range, where the scope reported data.</summary>
    public int CoverageMinutes { get; set; }

    /// <summary>Denominator for coverage: the number of minutes the range would cover in full.</summary>
    public int ExpectedMinutes { get; set; }

    /// <summary><see cref="CoverageMinutes"/> / <see cref="ExpectedMinutes"/>, clamped to 0..1 (0 if <see cref="ExpectedMinutes"/> is 0).</summary>
    public double CoverageRatio
    {
        // Computed on every read from the two minute counts, so it always follows them.
        // UsageCoverageWarning.CoverageRatio uses the same formula, and the two should change
        // together so a warning and a row with equal counts show equal ratios.
        get
        {
            // The guard also catches a negative denominator. It has to come before the division.
            // Without it, 0/0 gives NaN, and Math.Clamp passes NaN through unchanged. A positive
            // count over 0 gives +Infinity, which the clamp would turn into 1.0 and show as full
            // coverage.
            if (ExpectedMinutes <= 0)
            {
                // A missing denominator reads as 0% coverage here. HasCoverageGap checks
                // ExpectedMinutes > 0 separately, so such a row still gets no incomplete-coverage
                // indicator.
                return 0.0;
            }

            // The cast to double avoids integer division, which would turn every partial day into
            // 0. For example, 1400 of 1440 minutes gives about 0.972. That is under the 0.99
            // threshold, so HasCoverageGap is true. 1430 of 1440 gives about 0.993, which is not
            // flagged. The clamp caps counts above the denominator: 1500 of 1440 would give about
            // 1.04 and is reported as 1.0. A negative CoverageMinutes is reported as 0.
            return Math.Clamp(CoverageMinutes / (double)ExpectedMinutes, 0.0, 1.0);
        }
    }

    // -- Cost --------------------------------------------------------------

    /// <summary>Cost in USD, when resolvable (see <see cref="UsageCostMode"/>); otherwise null.</summary>
    public double? CostUsd { get; set; }

    /// <summary>Average price in USD/MWh over the range, when cost mode resolves one; otherwise null.</summary>
    public double? AvgPriceUsdPerMwh { get; set; }

    // -- Rendering semantics -----------------------------------------------

    /// <summary>
    /// True when this row's figures should be rendered with an "incomplete coverage" indicator —
    /// a known coverage denominator with coverage below 99% of <see cref="ExpectedMinutes"/>.
    /// Callers must not re-derive the threshold from <see cref="CoverageRatio"/> directly.
    /// </summary>
    public bool HasCoverageGap => ExpectedMinutes > 0 && CoverageRatio < 0.99;
}

/// <summary>
/// One period-grain row within the requested range: energy split by measured vs estimated source,
/// min/avg/peak power, the USD cost, and optional adjacent-period deltas.
/// </summary>
public sealed class UsagePeriodRow : UsageEnergyFigures
{
    /// <summary>Inclusive service-timezone start date of this row's period.</summary>
    public DateOnly PeriodStartLocal { get; set; }

    /// <summary>Inclusive service-timezone end date of this row's period.</summary>
    public DateOnly PeriodEndLocal { get; set; }

    /// <summary>Human-readable period label for UI display.</summary>
    public string Label { get; set; } = string.Empty;

    /// <summary>
    /// The equally-long preceding period's <see cref="WhTotal"/>, filled only when
    /// <see cref="UsageQuery.IncludeComparison"/> was requested; null otherwise.
    /// </summary>
    public double? PreviousWhTotal { get; set; }

    /// <summary><see cref="WhTotal"/> minus <see cref="PreviousWhTotal"/> (absolute Wh); null when <see cref="PreviousWhTotal"/> is null.</summary>
    public double? DeltaWh => !PreviousWhTotal.HasValue ? null : WhTotal - PreviousWhTotal.Value;

    /// <summary>
    /// Percentage change versus the equally-long preceding period; null when <see cref="PreviousWhTotal"/> is null
    /// or not positive (avoids division by zero).
    /// </summary>
    public double? DeltaPercent => !PreviousWhTotal.HasValue || PreviousWhTotal.Value <= 0.0
        ? null
        : (WhTotal - PreviousWhTotal.Value) / PreviousWhTotal.Value * 100.0;
}

/// <summary>
/// One zone/device breakdown row (<see cref="UsageReport.Zones"/> or
/// <see cref="UsageReport.Devices"/>) within the requested range: the scope's roll-up, min/avg/peak
/// power, USD cost, and <see cref="ShareOfTotalPercent"/>.
/// </summary>
public sealed class UsageScopeRow : UsageEnergyFigures
{
    /// <summary>Which kind of scope this row belongs to.</summary>
    public EnergyScopeKind ScopeKind { get; set; }

    /// <summary>Zone ID (<see cref="ScopeKind"/> = <see cref="EnergyScopeKind.Zone"/>) or device ID (<see cref="EnergyScopeKind.Device"/>).</summary>
    public int ScopeId { get; set; }

    /// <summary>The zone's or device's display name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>The parent zone's ID, or <see langword="null"/> when there is none.</summary>
    public int? ParentZoneId { get; set; }

    /// <summary>The parent zone's resolved display name, or <see langword="null"/> when unresolved.</summary>
    public string? ParentZoneName { get; set; }

    /// <summary><see cref="WhTotal"/> as a percentage of the report's grand total.</summary>
    public double ShareOfTotalPercent { get; set; }

    /// <summary>Tree depth of a zone row (0 = a top-level zone).</summary>
    public int Depth { get; set; }

    /// <summary>True when this zone's energy is covered by an upstream meter.</summary>
    public bool IsCoveredByUpstreamMeter { get; set; }

    /// <summary>True when this zone's figures were rolled into its parent zone.</summary>
    public bool IsRolledIntoParent { get; set; }
}

/// <summary>One hour-of-day bucket (<see cref="UsageReport.HourlyProfile"/>).</summary>
public sealed class UsageHourRow : UsageEnergyFigures
{
    /// <summary>Service-timezone hour-of-day, 0-23.</summary>
    public int LocalHour { get; set; }

    /// <summary>Distinct service-timezone days that contributed to this bucket.</summary>
    public int DayCount { get; set; }

    /// <summary>
    /// Human-readable hour label for UI display (<see cref="LocalHour"/> formatted as zero-padded
    /// <c>HH:00</c>, e.g. <c>08:00</c>).
    /// </summary>
    public string Label => $"{LocalHour:00}:00";
}

/// <summary>
/// Totals over the whole requested range: the base energy/power/quality figures from
/// <see cref="UsageEnergyFigures"/>, the period count, a per-period average, and the opt-in
/// range-over-range comparison fields (<see cref="PreviousWhTotal"/> / <see cref="DeltaWh"/> /
/// <see cref="DeltaPercent"/>).
/// </summary>
public sealed class UsageTotals : UsageEnergyFigures
{
    /// <summary>Number of periods the totals cover, used as the divisor for <see cref="AverageWhPerPeriod"/>.</summary>
    public int PeriodCount { get; set; }

    /// <summary><see cref="WhTotal"/> divided by <see cref="PeriodCount"/>; <c>0</c> when <see cref="PeriodCount"/> is <c>0</c>.</summary>
    public double AverageWhPerPeriod => PeriodCount > 0 ? WhTotal / PeriodCount : 0;

    /// <summary>
    /// The equally-long preceding period's <see cref="WhTotal"/> — filled only when
    /// <see cref="UsageQuery.IncludeComparison"/> was requested; null otherwise.
    /// </summary>
    public double? PreviousWhTotal { get; set; }

    /// <summary><see cref="WhTotal"/> minus <see cref="PreviousWhTotal"/> (absolute Wh); null when <see cref="PreviousWhTotal"/> is null.</summary>
    public double? DeltaWh => !PreviousWhTotal.HasValue ? null : WhTotal - PreviousWhTotal.Value;

    /// <summary>
    /// Percentage change versus the equally-long preceding period; null when <see cref="PreviousWhTotal"/> is null
    /// or not positive (avoids division by zero).
    /// </summary>
    public double? DeltaPercent => !PreviousWhTotal.HasValue || PreviousWhTotal.Value <= 0.0
        ? null
        : (WhTotal - PreviousWhTotal.Value) / PreviousWhTotal.Value * 100.0;
}

/// <summary>
/// One scope/day pair whose coverage fell below the expected level
/// (<see cref="UsageReport.CoverageWarnings"/>). A warning carries no energy values.
/// </summary>
public sealed class UsageCoverageWarning
{
    /// <summary>The service-timezone date whose coverage fell below the threshold.</summary>
    public DateOnly LocalDate { get; set; }

    /// <summary>The kind of scope whose coverage fell below the threshold.</summary>
    public EnergyScopeKind ScopeKind { get; set; }

    /// <summary>Zone ID or device ID for this scope.</summary>
    public int ScopeId { get; set; }

    /// <summary>The scope's display name at report time.</summary>
    public string ScopeName { get; set; } = string.Empty;

    /// <summary>Distinct reporting minutes actually found for this scope on this date.</summary>
    public int CoverageMinutes { get; set; }

    /// <summary>The number of minutes full coverage would have.</summary>
    public int ExpectedMinutes { get; set; }

    /// <summary><see cref="CoverageMinutes"/> / <see cref="ExpectedMinutes"/>, clamped to 0..1 (0 if <see cref="ExpectedMinutes"/> is 0).</summary>
    public double CoverageRatio => ExpectedMinutes > 0
        ? Math.Clamp(CoverageMinutes / (double)ExpectedMinutes, 0.0, 1.0)
        : 0.0;

    /// <summary>Human-readable text for display.</summary>
    public string Message => $"{ScopeName} has data for {CoverageMinutes} of {ExpectedMinutes} minutes on {LocalDate:yyyy-MM-dd} ({CoverageRatio:P0} coverage).";
}

/// <summary>
/// A historical-usage report: totals and breakdowns for one energy scope over a service-timezone
/// date range.
/// </summary>
public sealed class UsageReport
{
    /// <summary>The query this report was built for.</summary>
    public UsageQuery Query { get; set; } = new();

    /// <summary>The time zone (<c>TimeZoneInfo.Id</c>) the report's date range was interpreted in.</summary>
    public string TimeZoneId { get; set; } = string.Empty;

    /// <summary>Display name of the requested scope, captured at report time.</summary>
    public string ScopeName { get; set; } = string.Empty;

    /// <summary>UTC timestamp the report was assembled at.</summary>
    public DateTime GeneratedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>Totals over the whole requested range.</summary>
    public UsageTotals Totals { get; set; } = new();

    /// <summary>Period rows — the default "Periods" breakdown.</summary>
    public List<UsagePeriodRow> Periods { get; set; } = new();

    /// <summary>Zone breakdown rows.</summary>
    public List<UsageScopeRow> Zones { get; set; } = new();

    /// <summary>Device breakdown rows.</summary>
    public List<UsageScopeRow> Devices { get; set; } = new();

    /// <summary>Hour-of-day buckets.</summary>
    public List<UsageHourRow> HourlyProfile { get; set; } = new();

    /// <summary>Scope/day pairs with low coverage. Empty when every day met the threshold.</summary>
    public List<UsageCoverageWarning> CoverageWarnings { get; set; } = new();

    /// <summary>
    /// Whether <see cref="Totals"/> included estimated energy — i.e. whether
    /// <see cref="UsageEnergyFigures.WhEstimated"/> is nonzero.
    /// </summary>
    public bool IncludesEstimatedEnergy => Totals.WhEstimated > 0.0;

    /// <summary>True when the report has any period, zone, or device row.</summary>
    public bool HasData => Periods.Count > 0 || Zones.Count > 0 || Devices.Count > 0;
}
