/*
 * Builds energy usage reports (totals, per-period rows, zone and device breakdowns, an hour-of-day
 * profile and coverage warnings) from the day-grain and hour-grain rows of the energy rollup
 * table. Each public method opens its own DI scope, resolves a TalraRaDbContext and reads with
 * no-tracking queries. GetUsageAsync resolves the selected scope ids, loads day rows once, and
 * passes them to builders that all aggregate through Populate. Populate hands cost to ApplyCost,
 * which picks flat-rate, stored grid or no cost from the query's cost mode. Comparison figures
 * come from the same loaded rows when possible, or from a second query for the previous range.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using AlveTia.Core.Helpers;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;
using AlveTia.Infrastructure.Data;
using System.Globalization;

namespace AlveTia.Infrastructure.Services;

/// <summary>
/// Usage, spend and hour-of-day reporting over the day and hour energy rollups.
/// </summary>
public sealed class EnergyUsageService : IEnergyUsageService
{
    // Display names for the site, its zones and its devices, resolved once per request.
    private sealed record NameLookup(
        string SiteName,
        Dictionary<int, string> ZoneNames,
        Dictionary<int, string> DeviceNames)
    {
        /// <summary>
        /// Site scope returns the site name whatever the id is. A zone or device missing from its
        /// dictionary falls back to a generic label such as "Zone 7". Any other kind is formatted
        /// as the kind followed by the id.
        /// </summary>
        public string For(EnergyScopeKind kind, int id) => kind switch
        {
            EnergyScopeKind.Site => SiteName,
            EnergyScopeKind.Zone => ZoneNames.TryGetValue(id, out var n) ? n : $"Zone {id}",
            EnergyScopeKind.Device => DeviceNames.TryGetValue(id, out var n) ? n : $"Device {id}",
            _ => $"{kind} {id}",
        };
    }

    // One hour-grain row projected out of energy_rollup for the hourly profile.
    private sealed record HourRow(
        int ScopeId,
        DateOnly LocalDate,
        int LocalHour,
        double WhMeasured,
        double WhEstimated,
        double WhTotal,
        double WattsMin,
        double WattsPeak,
        DateTime? PeakAtUtc,
        int CoverageMinutes,
        int ExpectedMinutes,
        double? AvgPriceUsdPerMwh,
        double? CostUsdActual) : IPricedSlice;

    /// <summary>
    /// Used by ApplyCost in flat mode: 2,500 Wh at 0.12 USD/kWh is 2.5 × 0.12 = 0.30 USD.
    /// </summary>
    private const double WhPerKwh = 1_000;
    /// <summary>
    /// Turns a per-kWh flat rate into the per-MWh price field, so 0.12 USD/kWh is reported as 120
    /// USD/MWh.
    /// </summary>
    private const double KwhPerMwh = 1_000;

    /// <summary>
    /// Every method creates a scope from this factory and disposes it on return, so no DbContext is
    /// held between calls.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    public EnergyUsageService(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    public async Task<SiteClock> GetSiteClockAsync(CancellationToken cancellationToken = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();
        // Only the first settings row is read. When there is none, a null time zone id goes to
        // SiteClock.FromId.
        var settings = await db.SiteSettings.AsNoTracking().FirstOrDefaultAsync(cancellationToken);
        return SiteClock.FromId(settings?.TimeZoneId);
    }

    public async Task<(DateOnly StartLocalDate, DateOnly EndLocalDate)?> GetAvailableRangeAsync(
        CancellationToken cancellationToken = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();
        var query = db.EnergyRollups.AsNoTracking().Where(e => (int)e.Grain == (int)EnergyGrain.Day);
        // Checked before MinAsync/MaxAsync, because those throw on an empty sequence of
        // non-nullable dates; the caller gets null instead.
        if (!await query.AnyAsync(cancellationToken))
        {
            return null;
        }
        // The range spans day rows of every scope kind, not only the site scope.
        var earliest = await query.MinAsync(e => e.LocalDate, cancellationToken);
        var latest = await query.MaxAsync(e => e.LocalDate, cancellationToken);
        return (earliest, latest);
    }

    public async Task<UsageReport> GetUsageAsync(UsageQuery query, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);

        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();
        var settings = await db.SiteSettings.AsNoTracking().FirstOrDefaultAsync(cancellationToken);
        var clock = SiteClock.FromId(settings?.TimeZoneId);
        var names = await LoadNamesAsync(db, settings, cancellationToken);

        var report = new UsageReport
        {
            Query = query,
            TimeZoneId = clock.TimeZoneId,
            ScopeName = ResolveScopeName(query, names),
        };

        // A reversed range returns the report with only the query, time zone and scope name filled
        // in. No rows are loaded.
        if (query.EndLocalDate < query.StartLocalDate)
        {
            return report;
        }

        // With comparison on, loading starts one period earlier so BuildPeriods can find each
        // period's predecessor in the same row list. A Month query that starts on the 15th loads
        // from the 1st of the previous month.
        var extendedStart = query.IncludeComparison
            ? ShiftBack(query.StartLocalDate, query.Grain, query.WeekStartsOn) : query.StartLocalDate;
        var primaryScopeIds = await ResolvePrimaryScopeIdsAsync(db, query, cancellationToken);

        // One query loads every scope kind for the extended range. The primary selection is
        // filtered in memory, and the same list feeds the site total and the zone and device
        // breakdowns.
        var dayRows = await LoadDayRowsAsync(db, extendedStart, query.EndLocalDate, cancellationToken);
        var primaryRows = dayRows
            .Where(row => row.ScopeKind == query.ScopeKind && primaryScopeIds.Contains(row.ScopeId))
            .ToList();

        if (query.Breakdown.HasFlag(UsageBreakdown.Periods))
        {
            report.Periods = BuildPeriods(primaryRows, query);
        }

        // Totals skip the extra lookback rows, so only days from StartLocalDate onward count.
        report.Totals = BuildTotals(
            primaryRows.Where(row => row.LocalDate >= query.StartLocalDate).ToList(), query);
        // When no period rows exist (breakdown not requested, or no data), the count comes from
        // the calendar range instead.
        report.Totals.PeriodCount = report.Periods.Count > 0
            ? report.Periods.Count : CountPeriods(query);

        if (query.IncludeComparison)
        {
            // The total comparison uses a same-length range ending the day before the start, not
            // the one-period shift used per period. Its rows therefore need a second query.
            var (previousStart, previousEnd) = PreviousRange(query);
            var previousRows = (await LoadDayRowsAsync(db, previousStart, previousEnd, cancellationToken))
                .Where(row => row.ScopeKind == query.ScopeKind && primaryScopeIds.Contains(row.ScopeId))
                .ToList();
            report.Totals.PreviousWhTotal = previousRows.Sum(row => row.WhTotal);
        }

        var inRangeRows = dayRows.Where(row => row.LocalDate >= query.StartLocalDate).ToList();
        // The site total comes from the site-kind rows in range, whatever scope kind the query
        // selected.
        var siteTotalWh = inRangeRows.Where(row => row.ScopeKind == EnergyScopeKind.Site).Sum(row => row.WhTotal);
        // Share is against the site total; with no site rows in range, against the
        // selection so a zone/device aggregate keeps a meaningful 100% internal split.
        var shareBaseWh = siteTotalWh > 0 ? siteTotalWh : report.Totals.WhTotal;
        // The map is built on every call, even when neither zone nor device breakdown is
        // requested.
        var scopeMap = await BuildScopeMapAsync(db, cancellationToken);
        if (query.Breakdown.HasFlag(UsageBreakdown.Zones))
        {
            // The zone table covers every zone with rows in range, not only the selected zones,
            // because inRangeRows is not filtered by primaryScopeIds.
            report.Zones = BuildScopeRows(inRangeRows, EnergyScopeKind.Zone, names, query, shareBaseWh);
            AnnotateZoneHierarchy(report.Zones, scopeMap);
        }
        if (query.Breakdown.HasFlag(UsageBreakdown.Devices))
        {
            report.Devices = BuildScopeRows(inRangeRows, EnergyScopeKind.Device, names, query, shareBaseWh);
            AnnotateSupersededDevices(report.Devices, scopeMap);
        }

        if (query.Breakdown.HasFlag(UsageBreakdown.HourlyProfile))
        {
            report.HourlyProfile = await BuildHourlyProfileAsync(db, query, primaryScopeIds, clock, cancellationToken);
        }

        // Warnings cover only the selected scope and only days from StartLocalDate onward.
        report.CoverageWarnings = BuildCoverageWarnings(
            primaryRows.Where(row => row.LocalDate >= query.StartLocalDate), query, names);

        return report;
    }

    /// <summary>
    /// Periods exist only where at least one day row exists. A period with no data is absent rather
    /// than zero.
    /// </summary>
    private static List<UsagePeriodRow> BuildPeriods(List<DayRow> rows, UsageQuery query)
    {
        // With comparison on, a week or month that straddles StartLocalDate groups all of its
        // loaded days, including days before the start.
        var periods = rows
            .GroupBy(row => PeriodStartFor(row.LocalDate, query.Grain, query.WeekStartsOn))
            .OrderBy(group => group.Key)
            .Select(group =>
            {
                var dayRows = group.ToList();
                var period = new UsagePeriodRow
                {
                    PeriodStartLocal = group.Key,
                    PeriodEndLocal = PeriodEndFor(group.Key, query.Grain),
                    Label = PeriodLabel(group.Key, query.Grain),
                };
                Populate(period, dayRows, query);
                return period;
            })
            .ToList();

        if (query.IncludeComparison)
        {
            // Keys are unique because they are the GroupBy keys. Previous periods come from the
            // lookback rows loaded in GetUsageAsync.
            var byStart = periods.ToDictionary(period => period.PeriodStartLocal);
            foreach (var period in periods)
            {
                var shifted = ShiftBack(period.PeriodStartLocal, query.Grain, query.WeekStartsOn);
                if (byStart.TryGetValue(shifted, out var previous))
                {
                    period.PreviousWhTotal = previous.WhTotal;
                }
            }
        }

        // Lookback periods are dropped only after the comparison lookup, so they supply
        // PreviousWhTotal without showing as rows.
        return periods.Where(period => period.PeriodEndLocal >= query.StartLocalDate).ToList();
    }

    private static UsageTotals BuildTotals(List<DayRow> rows, UsageQuery query)
    {
        var totals = new UsageTotals();
        // An empty list leaves every figure at its UsageTotals default, because Populate returns
        // early.
        Populate(totals, rows, query);
        return totals;
    }

    // One row per scope of the given kind, largest first. shareBaseWh is the in-range
    // site total (or the selection itself when no site rows are in range), so the zone
    // and device tables share the same share-of-total basis.
    private static List<UsageScopeRow> BuildScopeRows(
        List<DayRow> rows,
        EnergyScopeKind scopeKind,
        NameLookup names,
        UsageQuery query,
        double shareBaseWh)
    {
        return rows
            .Where(row => row.ScopeKind == scopeKind)
            .GroupBy(row => row.ScopeId)
            .Select(group =>
            {
                var scopeRows = group.ToList();
                // The parent zone is taken from the scope's first row. Later days are not
                // consulted.
                var parentZoneId = scopeRows[0].ParentZoneId;
                var scopeRow = new UsageScopeRow
                {
                    ScopeKind = scopeKind,
                    ScopeId = group.Key,
                    Name = names.For(scopeKind, group.Key),
                    ParentZoneId = parentZoneId,
                    ParentZoneName = parentZoneId.HasValue
                        ? names.For(EnergyScopeKind.Zone, parentZoneId.Value) : null,
                };
                Populate(scopeRow, scopeRows, query);
                // A zone with 300 Wh against a 1,200 Wh base shows 25%. A zero base yields 0
                // rather than dividing by zero.
                scopeRow.ShareOfTotalPercent = shareBaseWh > 0
                    ? scopeRow.WhTotal / shareBaseWh * 100
                    : 0;
                return scopeRow;
            })
            .OrderByDescending(row => row.WhTotal)
            .ToList();
    }

    // Hour-of-day profile; an optional single date narrows the window so hour/kWh and
    // coverage match the UI.
    private static async Task<List<UsageHourRow>> BuildHourlyProfileAsync(
        TalraRaDbContext db,
        UsageQuery query,
        HashSet<int> primaryScopeIds,
        SiteClock clock,
        CancellationToken cancellationToken)
    {
        // A set HourlyProfileDate replaces both ends of the window. It is not checked against the
        // query range.
        var startDate = query.HourlyProfileDate ?? query.StartLocalDate;
        var endDate = query.HourlyProfileDate ?? query.EndLocalDate;

        // Kind and date filters run in the database. The scope id filter runs in memory after
        // loading.
        var rawRows = await db.EnergyRollups.AsNoTracking()
            .Where(e => (int)e.Grain == (int)EnergyGrain.Hour
                        && (int)e.ScopeKind == (int)query.ScopeKind
                        && e.LocalDate >= startDate
                        && e.LocalDate <= endDate)
            .Select(e => new HourRow(
                e.ScopeId, e.LocalDate, e.LocalHour ?? 0,
                e.WhMeasured, e.WhEstimated, e.WhTotal,
                e.WattsMin, e.WattsPeak, e.PeakAtUtc,
                e.CoverageMinutes, e.ExpectedMinutes,
                e.AvgPriceUsdPerMwh, e.CostUsdActual))
            .ToListAsync(cancellationToken);

        var rows = rawRows.Where(row => primaryScopeIds.Contains(row.ScopeId)).ToList();
        if (rows.Count == 0)
        {
            // No matching hour rows yields an empty profile rather than 24 zero rows.
            return [];
        }

        // Hourly energy is averaged by active day count so a query spanning N days
        // rolls up one average kWh value per local hour (0–23) instead of summing all
        // N days together; distinct day count is the honest denominator even for
        // sparse data.
        return rows
            .GroupBy(row => row.LocalHour)
            .OrderBy(group => group.Key)
            .Select(group =>
            {
                var hourRows = group.ToList();
                // Per hour, all selected scopes are summed per date. Coverage and expected minutes
                // take the largest value among scopes on that date instead of summing them.
                var dayGroups = hourRows
                    .GroupBy(slice => slice.LocalDate)
                    .Select(dayGroup => new
                    {
                        WhMeasured = dayGroup.Sum(s => s.WhMeasured),
                        WhEstimated = dayGroup.Sum(s => s.WhEstimated),
                        WhTotal = dayGroup.Sum(s => s.WhTotal),
                        Coverage = dayGroup.Max(s => s.CoverageMinutes),
                        Expected = dayGroup.Max(s => s.ExpectedMinutes),
                        CostUsd = dayGroup.Sum(s => s.CostUsdActual ?? 0),
                    })
                    .ToList();
                var dayCount = dayGroups.Count;
                // If hour 18 has rows on 3 dates totalling 400, 500 and 600 Wh, WhTotal is 500 Wh
                // and DayCount is 3. Dates with no row for that hour do not lower the average.
                var avgWh = dayGroups.Average(day => day.WhTotal);
                var avgCoverage = (int)Math.Round(dayGroups.Average(day => day.Coverage));
                // Expected minutes are floored at 1, so a bucket whose days all expect 0 still
                // reports 1.
                var avgExpected = Math.Max((int)Math.Round(dayGroups.Average(day => day.Expected)), 1);

                var hourRow = new UsageHourRow
                {
                    LocalHour = group.Key,
                    DayCount = dayCount,
                    WhMeasured = dayGroups.Average(day => day.WhMeasured),
                    WhEstimated = dayGroups.Average(day => day.WhEstimated),
                    WhTotal = avgWh,
                    WattsMin = hourRows.Min(s => s.WattsMin),
                    WattsPeak = hourRows.Max(s => s.WattsPeak),
                    PeakAtUtc = hourRows.MaxBy(s => s.WattsPeak)?.PeakAtUtc,
                    CoverageMinutes = avgCoverage,
                    ExpectedMinutes = avgExpected,
                    // Average coverage across the days is the denominator for
                    // the hour bucket's average draw.
                    WattsAvg = avgCoverage > 0 ? avgWh / (avgCoverage / 60.0) : 0,
                    SourceKind = ResolveSourceKind(
                        dayGroups.Average(day => day.WhMeasured),
                        dayGroups.Average(day => day.WhEstimated)),
                };

                // Stored cost is averaged per day like energy, while the grid price is weighted
                // over every raw hour row. In flat mode the cost uses the averaged WhTotal already
                // set on hourRow.
                ApplyCost(
                    hourRow,
                    query,
                    dayGroups.Average(day => day.CostUsd),
                    WeightedPrice(hourRows));

                return hourRow;
            })
            .ToList();
    }

    // Depth is the number of ancestors (capped at 64); a zone is rolled into its parent
    // when any of its ancestors is also listed.
    private static void AnnotateZoneHierarchy(
        List<UsageScopeRow> zones,
        EnergyScopeMap scopeMap)
    {
        // Only zones in the table count as rolled-into parents; ancestors missing from the list
        // still add depth.
        var zoneIdsInList = zones.Select(zone => zone.ScopeId).ToHashSet();

        foreach (var zone in zones)
        {
            var depth = 0;
            var rolledIntoParent = false;
            // The walk follows the scope map, not the rollup's ParentZoneId. The cap of 64 steps
            // also ends a cyclic parent chain. It does not stop early when a listed ancestor is
            // found, so depth counts every ancestor.
            for (var parent = scopeMap.ParentOf(zone.ScopeId); parent.HasValue && depth < 64; parent = scopeMap.ParentOf(parent.Value))
            {
                depth++;
                if (zoneIdsInList.Contains(parent.Value))
                {
                    rolledIntoParent = true;
                }
            }
            zone.Depth = depth;
            zone.IsRolledIntoParent = rolledIntoParent;
        }
    }

    // Flags devices whose load is already measured by an upstream meter so the UI can
    // explain the overlap.
    private static void AnnotateSupersededDevices(
        List<UsageScopeRow> devices,
        EnergyScopeMap scopeMap)
    {
        // Devices absent from the superseded set are explicitly set to false.
        var superseded = scopeMap.SupersededDeviceIds.ToHashSet();
        foreach (var device in devices)
        {
            device.IsCoveredByUpstreamMeter = superseded.Contains(device.ScopeId);
        }
    }

    // Builds the zone/device scope map from the current zone tree and device assignments.
    private static async Task<EnergyScopeMap> BuildScopeMapAsync(TalraRaDbContext db, CancellationToken cancellationToken)
    {
        // The map reflects the current zone tree and device assignments, which may differ from the
        // ParentZoneId stored on older rollup rows.
        var zoneNodes = await db.Zones.AsNoTracking()
            .Select(z => new EnergyZoneNode(z.Id, z.ParentZoneId))
            .ToListAsync(cancellationToken);
        var deviceNodes = await db.Devices.AsNoTracking()
            .Select(d => new EnergyDeviceNode(d.Id, d.ZoneId))
            .ToListAsync(cancellationToken);

        return EnergyScopeMap.Build(zoneNodes, deviceNodes);
    }

    private static List<UsageCoverageWarning> BuildCoverageWarnings(
        IEnumerable<DayRow> rows,
        UsageQuery query,
        NameLookup names)
    {
        // With 1,440 expected minutes the threshold is 1,425.6, so 1,425 covered minutes warns and
        // 1,426 does not. Rows expecting 0 minutes are skipped. Each qualifying row gives one
        // warning, so one scope can produce a warning per day.
        return rows
            .Where(row => row.ExpectedMinutes > 0 && row.CoverageMinutes < row.ExpectedMinutes * 0.99)
            .OrderBy(row => row.LocalDate)
            .Select(row => new UsageCoverageWarning
            {
                LocalDate = row.LocalDate,
                ScopeKind = query.ScopeKind,
                ScopeId = row.ScopeId,
                ScopeName = names.For(query.ScopeKind, row.ScopeId),
                CoverageMinutes = row.CoverageMinutes,
                ExpectedMinutes = row.ExpectedMinutes,
            })
            .ToList();
    }

    /// <summary>
    /// Shared by periods, totals, scope rows and nothing else. An empty list leaves the target
    /// untouched, including its cost fields.
    /// </summary>
    private static void Populate(UsageEnergyFigures target, List<DayRow> rows, UsageQuery query)
    {
        if (rows.Count == 0)
        {
            return;
        }

        var peakRow = rows.MaxBy(row => row.WattsPeak);
        target.WhMeasured = rows.Sum(row => row.WhMeasured);
        target.WhEstimated = rows.Sum(row => row.WhEstimated);
        target.WhTotal = rows.Sum(row => row.WhTotal);
        // Minimum and peak come from single rows. Energy fields are sums over every row, across
        // scopes and days.
        target.WattsMin = rows.Min(row => row.WattsMin);
        target.WattsPeak = peakRow?.WattsPeak ?? 0;
        target.PeakAtUtc = peakRow?.PeakAtUtc;

        // Coverage over a rolled-up range: distinct local dates, never double counted.
        var dayGroups = rows.GroupBy(row => row.LocalDate)
            .Select(group => (Coverage: group.Max(row => row.CoverageMinutes), Expected: group.Max(row => row.ExpectedMinutes)))
            .ToList();
        target.CoverageMinutes = dayGroups.Sum(entry => entry.Coverage);
        target.ExpectedMinutes = dayGroups.Sum(entry => entry.Expected);

        // Average power is average watts over the time we actually had coverage for.
        target.WattsAvg = target.CoverageMinutes > 0
            ? target.WhTotal / (target.CoverageMinutes / 60.0) : 0;

        target.SourceKind = ResolveSourceKind(target.WhMeasured, target.WhEstimated);

        // Rows with no stored cost add 0 to the grid-mode cost.
        ApplyCost(target, query, rows.Sum(row => row.CostUsdActual ?? 0), WeightedPrice(rows));
    }

    private static void ApplyCost(
        UsageEnergyFigures target,
        UsageQuery query,
        double storedCostUsd,
        double? weightedPriceUsdPerMwh)
    {
        // Flat mode reads target.WhTotal, so every caller sets WhTotal before calling this. Any
        // mode other than Flat or Grid clears both cost fields to null.
        switch (query.CostMode)
        {
            case UsageCostMode.Flat:
                target.CostUsd = target.WhTotal / WhPerKwh * query.FlatRateUsdPerKwh;
                target.AvgPriceUsdPerMwh = query.FlatRateUsdPerKwh * KwhPerMwh;
                break;
            case UsageCostMode.Grid:
                target.CostUsd = storedCostUsd;
                target.AvgPriceUsdPerMwh = weightedPriceUsdPerMwh;
                break;
            default:
                target.CostUsd = null;
                target.AvgPriceUsdPerMwh = null;
                break;
        }
    }

    // Weight by usage when usage is present; fall back to a simple average when ranges
    // ended up with no weighted energy in either bucket (all pre-coverage, etc).
    private static double? WeightedPrice(IEnumerable<IPricedSlice> slices)
    {
        // Null when no slice carries a price, so grid mode then reports a null price with whatever
        // stored cost was summed.
        var pricedSlices = slices.Where(slice => slice.AvgPriceUsdPerMwh.HasValue).ToList();
        if (pricedSlices.Count == 0)
        {
            return null;
        }
        // 100 USD/MWh on 3,000 Wh and 40 USD/MWh on 1,000 Wh gives (300,000 + 40,000) / 4,000 = 85
        // USD/MWh. Only priced slices count toward the energy weight.
        var totalWh = pricedSlices.Sum(slice => slice.WhTotal);
        return totalWh > 0
            ? pricedSlices.Sum(slice => slice.AvgPriceUsdPerMwh!.Value * slice.WhTotal) / totalWh
            : pricedSlices.Average(slice => slice.AvgPriceUsdPerMwh!.Value);
    }

    // Never label a mixed measured/estimated sum as either pure type.
    private static PowerSourceKind ResolveSourceKind(double measuredWh, double estimatedWh) => (measuredWh, estimatedWh) switch
    {
        ( > 0, > 0) => PowerSourceKind.Mixed,
        ( > 0, _) => PowerSourceKind.Measured,
        (_, > 0) => PowerSourceKind.Inferred,
        _ => PowerSourceKind.Unknown,
    };

    /// <summary>
    /// Day grain, and any grain not listed, uses the date itself as its own period.
    /// </summary>
    internal static DateOnly PeriodStartFor(DateOnly date, UsagePeriodGrain grain, DayOfWeek weekStartsOn) => grain switch
    {
        UsagePeriodGrain.Week => SiteClock.StartOfWeek(date, weekStartsOn),
        UsagePeriodGrain.Month => SiteClock.StartOfMonth(date),
        _ => date,
    };

    /// <summary>
    /// Month end is the last day of the month only because PeriodStartFor always supplies the 1st.
    /// </summary>
    internal static DateOnly PeriodEndFor(DateOnly periodStart, UsagePeriodGrain grain) => grain switch
    {
        UsagePeriodGrain.Week => periodStart.AddDays(6),
        UsagePeriodGrain.Month => periodStart.AddMonths(1).AddDays(-1),
        _ => periodStart,
    };

    /// <summary>
    /// Invariant culture keeps the labels in the same digit and separator form whatever the server
    /// culture is.
    /// </summary>
    internal static string PeriodLabel(DateOnly periodStart, UsagePeriodGrain grain) => grain switch
    {
        UsagePeriodGrain.Week => "Week of " + periodStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        UsagePeriodGrain.Month => periodStart.ToString("yyyy-MM", CultureInfo.InvariantCulture),
        _ => periodStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Week and month results snap to the start of the previous period, so the value can be used
    /// directly as a key from PeriodStartFor.
    /// </summary>
    private static DateOnly ShiftBack(DateOnly date, UsagePeriodGrain grain, DayOfWeek weekStartsOn) => grain switch
    {
        UsagePeriodGrain.Week => SiteClock.StartOfWeek(date, weekStartsOn).AddDays(-7),
        UsagePeriodGrain.Month => SiteClock.StartOfMonth(date).AddMonths(-1),
        _ => date.AddDays(-1),
    };

    // Same-length range ending the day before StartLocalDate — raw day subtraction
    // instead of DateTimeOffset arithmetic so a DST pivot in a custom range can't
    // shift either end by an hour.
    private static (DateOnly Start, DateOnly End) PreviousRange(UsageQuery query)
    {
        // A range from the 10th to the 16th is 7 days long, so the previous range runs from the
        // 3rd to the 9th.
        var length = query.EndLocalDate.DayNumber - query.StartLocalDate.DayNumber + 1;
        var end = query.StartLocalDate.AddDays(-1);
        var start = end.AddDays(-(length - 1));
        return (start, end);
    }

    private static int CountPeriods(UsageQuery query)
    {
        // Week count is calendar days divided by 7 and rounded up, whatever the week alignment: a
        // 10-day range counts 2. Month count is the number of calendar months touched, so a range
        // from the last day of one month to the first of the next counts 2.
        var totalDays = query.EndLocalDate.DayNumber - query.StartLocalDate.DayNumber + 1;
        return query.Grain switch
        {
            UsagePeriodGrain.Week => (int)Math.Ceiling(totalDays / 7.0),
            UsagePeriodGrain.Month =>
                (query.EndLocalDate.Year - query.StartLocalDate.Year) * 12
                + query.EndLocalDate.Month - query.StartLocalDate.Month + 1,
            _ => totalDays,
        };
    }

    // Day-grain rollup rows with both endpoints inclusive, projected to the columns
    // the report builders read.
    private static async Task<List<DayRow>> LoadDayRowsAsync(
        TalraRaDbContext db,
        DateOnly startLocalDate,
        DateOnly endLocalDate,
        CancellationToken cancellationToken)
    {
        // Returns rows of every scope kind; callers filter by kind and id.
        return await db.EnergyRollups.AsNoTracking()
            .Where(e => (int)e.Grain == (int)EnergyGrain.Day
                        && e.LocalDate >= startLocalDate
                        && e.LocalDate <= endLocalDate)
            .Select(e => new DayRow(
                e.ScopeKind, e.ScopeId, e.ParentZoneId, e.LocalDate,
                e.WhMeasured, e.WhEstimated, e.WhTotal,
                e.WattsMin, e.WattsPeak, e.PeakAtUtc,
                e.CoverageMinutes, e.ExpectedMinutes,
                e.AvgPriceUsdPerMwh, e.CostUsdActual))
            .ToListAsync(cancellationToken);
    }

    // Site scope is the single scope id 0. Device scope uses the chosen devices, or
    // every site device when none are chosen. Zone scope uses the chosen zones, or the
    // root zones when none are chosen.
    private static async Task<HashSet<int>> ResolvePrimaryScopeIdsAsync(
        TalraRaDbContext db,
        UsageQuery query,
        CancellationToken cancellationToken)
    {
        if (query.ScopeKind == EnergyScopeKind.Site)
        {
            // The site rollup is keyed by scope id 0.
            return [0];
        }

        // Zones are loaded before the device check because the device path also needs them to
        // build the scope map.
        var zones = await db.Zones.AsNoTracking()
            .Select(z => new { z.Id, z.ParentZoneId })
            .ToListAsync(cancellationToken);
        var parentById = zones.ToDictionary(z => z.Id, z => z.ParentZoneId);

        if (query.ScopeKind == EnergyScopeKind.Device)
        {
            if (query.ScopeIds.Count > 0)
            {
                // Chosen device ids are used as given, with no ancestor or overlap filtering.
                return query.ScopeIds.ToHashSet();
            }
            var deviceNodes = await db.Devices.AsNoTracking()
                .Select(d => new { d.Id, d.ZoneId })
                .ToListAsync(cancellationToken);

            var scopeMap = EnergyScopeMap.Build(
                zones.Select(z => new EnergyZoneNode(z.Id, z.ParentZoneId)),
                deviceNodes.Select(d => new EnergyDeviceNode(d.Id, d.ZoneId)));
            return scopeMap.SiteDeviceIds.ToHashSet();
        }

        // Zone scope — a parent and its child both directly ticked must not
        // double count the child's energy.
        var selected = query.ScopeIds.Count > 0
            ? query.ScopeIds.ToHashSet()
            : zones.Where(z => z.ParentZoneId == null).Select(z => z.Id).ToHashSet();
        // Selecting zone 1 and its child zone 2 keeps only zone 1, since zone 1's figures already
        // cover zone 2's energy.
        return selected.Where(zoneId => !HasSelectedAncestor(zoneId, selected, parentById)).ToHashSet();
    }

    private static bool HasSelectedAncestor(
        int zoneId,
        HashSet<int> selected,
        Dictionary<int, int?> parentById)
    {
        // The walk starts at the zone's parent, so a zone never counts as its own ancestor. An
        // unknown id yields null and ends the walk, and the guard stops a cyclic chain after 64
        // steps.
        var current = parentById.GetValueOrDefault(zoneId);
        for (var guard = 0; current is { } id && guard++ < 64; current = parentById.GetValueOrDefault(id))
        {
            if (selected.Contains(id))
            {
                return true;
            }
        }
        return false;
    }

    private static async Task<NameLookup> LoadNamesAsync(
        TalraRaDbContext db,
        SiteSettings? settings,
        CancellationToken cancellationToken)
    {
        // Names are loaded for every zone and device on each report, not only for the rows being
        // shown.
        var zoneNames = await db.Zones.AsNoTracking()
            .Select(z => new { z.Id, z.Name })
            .ToListAsync(cancellationToken);
        var deviceNames = await db.Devices.AsNoTracking()
            .Select(d => new { d.Id, d.Name })
            .ToListAsync(cancellationToken);

        // A missing, empty or whitespace site name falls back to "Site".
        return new NameLookup(
            string.IsNullOrWhiteSpace(settings?.SiteName) ? "Site" : settings.SiteName!,
            zoneNames.ToDictionary(z => z.Id, z => z.Name),
            deviceNames.ToDictionary(d => d.Id, d => d.Name));
    }

    // Short human label: the site name at Site scope, the scope's own name when a
    // single id is chosen, otherwise a count or "All ...".
    private static string ResolveScopeName(UsageQuery query, NameLookup names)
    {
        if (query.ScopeKind == EnergyScopeKind.Site)
        {
            return names.SiteName;
        }
        if (query.ScopeIds.Count == 1)
        {
            // With exactly one id the label is that scope's own name, using the same fallback as
            // NameLookup.For.
            return names.For(query.ScopeKind, query.ScopeIds[0]);
        }
        // Three chosen zones give "3 Zones", and none give "All Zones".
        return query.ScopeKind switch
        {
            EnergyScopeKind.Zone => query.ScopeIds.Count == 0
                ? "All Zones"
                : $"{query.ScopeIds.Count} Zones",
            EnergyScopeKind.Device => query.ScopeIds.Count == 0
                ? "All Devices"
                : $"{query.ScopeIds.Count} Devices",
            _ => names.SiteName,
        };
    }

    /// <summary>
    /// Lets WeightedPrice accept both day rows and hour rows with one implementation.
    /// </summary>
    private interface IPricedSlice
    {
        double WhTotal { get; }
        double? AvgPriceUsdPerMwh { get; }
    }

    // One day-grain row projected out of energy_rollup — shared by the totals,
    // period and breakdown paths.
    private sealed record DayRow(
        EnergyScopeKind ScopeKind,
        int ScopeId,
        int? ParentZoneId,
        DateOnly LocalDate,
        double WhMeasured,
        double WhEstimated,
        double WhTotal,
        double WattsMin,
        double WattsPeak,
        DateTime? PeakAtUtc,
        int CoverageMinutes,
        int ExpectedMinutes,
        double? AvgPriceUsdPerMwh,
        double? CostUsdActual) : IPricedSlice;
}
