/*
 * Builds hourly and daily energy rollup rows for each device, zone and the whole site, then
 * upserts them into the energy rollup table. Each public entry point opens its own DI scope and
 * loads one context: site clock, pricing zone and device/zone topology. It then runs every
 * site-local hour through AggregateHourAsync, which reads minute rollups and effective-power
 * samples, optionally refills empty sources from the cloud archive, prices the hour and upserts
 * the rows. After the hours, daily rows are built from whatever hourly rows are stored. Both
 * grains share UpsertAsync, which keeps a stored row whenever the current pass lacks a source
 * family that the stored row was built from.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using AlveTia.Core.Helpers;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;
using AlveTia.Infrastructure.Data;

namespace AlveTia.Infrastructure.Services;

/// <summary>
/// Aggregates hourly and daily energy rollups for dashboard charts and exports
/// from high-resolution readings, reconstructed historical peaks, and captured NEM prices.
/// </summary>
public sealed class EnergyAggregationService : IEnergyAggregationService
{
    /// <summary>
    /// Divisor that turns watt-hours into megawatt-hours, so a $/MWh price can be applied to a Wh
    /// total in ApplyPrice.
    /// </summary>
    private const double WhPerMwh = 1_000_000.0;
    /// <summary>
    /// Each public call opens its own scope from this factory, so the DbContext lives only for that
    /// call.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<EnergyAggregationService> _logger;

    public EnergyAggregationService(
        IServiceScopeFactory scopeFactory,
        ILogger<EnergyAggregationService> logger)
    {
        // Only the scope factory and logger are stored; all per-run state is passed explicitly
        // between the static helpers.
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    /// <summary>
    /// Rebuilds every site-local hourly row overlapping the run window.
    /// </summary>
    public async Task<int> AggregateWindowAsync(
        DateTime startUtc,
        DateTime endUtc,
        CancellationToken cancellationToken = default)
    {
        // An empty or inverted window writes nothing and never opens a scope.
        if (endUtc <= startUtc)
        {
            return 0;
        }

        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();
        // The context is loaded once and reused for every hour and day in the window.
        var context = await LoadContextAsync(db, cancellationToken);
        var written = 0;
        var protectedRows = 0;

        // Rolling scheduled runs may update today while rows remain protected, but an
        // unmet valley-hour peak must not freeze that live UI day indefinitely.
        foreach (var localDate in EnumerateLocalDates(context.Clock, startUtc, endUtc))
        {
            // Cancellation is checked once per local date here; the queries inside each hour also
            // observe the token.
            cancellationToken.ThrowIfCancellationRequested();
            // Only hours lying wholly inside the window are rebuilt. For a 10:30–13:00 UTC window,
            // the 10:00–11:00 hour is skipped, while 11:00–12:00 and 12:00–13:00 are rebuilt.
            var hours = context.Clock.HoursIn(localDate)
                .Where(hour => hour.StartUtc >= startUtc && hour.EndUtc <= endUtc)
                .ToList();

            foreach (var hour in hours)
            {
                // This path passes no archive, so scheduled runs use only local tables.
                var aggregateOutcome = await AggregateHourAsync(db, context, hour, cancellationToken);
                written += aggregateOutcome.Written;
                protectedRows += aggregateOutcome.Protected;
            }

            // The day is closed only when TryCloseDayAsync finds enough site hours or the day has
            // already ended.
            written += await TryCloseDayAsync(db, context, localDate, cancellationToken);
        }

        // Nothing is logged when a pass neither wrote nor protected any row.
        if (written > 0 || protectedRows > 0)
        {
            _logger.LogInformation(
                "Energy aggregation wrote {RowCount} rows and protected {ProtectedCount} rows for {Start:u} to {End:u}.",
                written,
                protectedRows,
                startUtc,
                endUtc);
        }

        // Protected rows are logged but not counted in the returned total.
        return written;
    }

    /// <summary>
    /// Rebuilds all rows for one site-local date. The caller may enable archived
    /// cloud sources for a repair, while ordinary callers remain local-only.
    /// </summary>
    public async Task<int> AggregateLocalDateAsync(DateOnly localDate, CancellationToken cancellationToken = default) =>
        (await AggregateLocalDateAsync(localDate, EnergyBackfillSources.Local, cancellationToken)).RowsWritten;

    /// <summary>
    /// Rebuilds all rows for one site-local date and reports any source-family peaks
    /// protected by the strict-improvement rule.
    /// </summary>
    public async Task<EnergyAggregationOutcome> AggregateLocalDateAsync(
        DateOnly localDate,
        EnergyBackfillSources sources,
        CancellationToken cancellationToken = default)
    {
        // A fresh scope is created here, separate from any scope opened by AggregateWindowAsync.
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();
        // The archive is resolved only when the Cloud flag is set. GetService returns null when no
        // archive service is registered, and the hour pass then behaves as local-only.
        var archive = sources.HasFlag(EnergyBackfillSources.Cloud)
            ? scope.ServiceProvider.GetService<ICloudHistoryArchiveService>()
            : null;
        var context = await LoadContextAsync(db, cancellationToken);
        var written = 0;
        var protectedPeriods = 0;

        // Every hour of the local date is rebuilt, whether or not it is in the past.
        foreach (var hour in context.Clock.HoursIn(localDate))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var aggregateOutcome = await AggregateHourAsync(db, context, hour, cancellationToken, archive);
            written += aggregateOutcome.Written;
            protectedPeriods += aggregateOutcome.Protected;
        }

        // CloseDayAsync is called directly, skipping the completeness check in TryCloseDayAsync. A
        // rebuild of a date therefore always refreshes its daily rows from whatever hourly rows
        // exist.
        written += await CloseDayAsync(db, context, localDate, cancellationToken);
        return new EnergyAggregationOutcome(written, protectedPeriods);
    }

    /// <summary>
    /// Loads source data for one hour, writes device/zone/site rows from the writable
    /// local retention window, then closes the day if it is complete.
    /// </summary>
    private static async Task<UpsertOutcome> AggregateHourAsync(
        TalraRaDbContext db,
        AggregationContext context,
        EnergyHourWindow hour,
        CancellationToken cancellationToken,
        ICloudHistoryArchiveService? archive = null)
    {
        // Rows are projected to small records so that no entities are tracked. Both queries use a
        // half-open interval, so a point exactly at EndUtc belongs to the next hour.
        var rollups = await db.Rollups1m
            .AsNoTracking()
            .Where(r => r.Timestamp >= hour.StartUtc && r.Timestamp < hour.EndUtc)
            .Select(r => new RollupSlice(r.DeviceId, r.Timestamp, r.WattsAvg, r.WattsMin, r.WattsMax, r.WhTotal))
            .ToListAsync(cancellationToken);

        var effectiveSamples = await db.EffectivePowerSamples
            .AsNoTracking()
            .Where(s => s.TimestampUtc >= hour.StartUtc && s.TimestampUtc < hour.EndUtc)
            .Select(s => new EffectiveSlice(
                s.ZoneId,
                s.TimestampUtc,
                s.WattsTotal,
                s.FallbackWatts,
                s.IsRoot))
            .ToListAsync(cancellationToken);

        // Retention may have trimmed points that belong inside the hour. Recover
        // compact source tables independently so aged device, effective-zone, or
        // pricing peaks remain intact.
        if (rollups.Count == 0 && archive is not null)
        {
            // The archive fills each source only when its local table is completely empty for the
            // hour. A partially trimmed hour is not merged with archived rows.
            rollups = await LoadArchivedRollupsAsync(archive, hour, cancellationToken);
        }

        if (effectiveSamples.Count == 0 && archive is not null)
        {
            effectiveSamples = await LoadArchivedEffectiveSamplesAsync(archive, hour, cancellationToken);
        }

        var hasMeasuredRollups = rollups.Count > 0;
        var hasEffectiveSamples = effectiveSamples.Count > 0;
        if (!hasMeasuredRollups && !hasEffectiveSamples)
        {
            // When neither source has data, no rows are built and existing rows are left alone.
            // The default outcome counts zero written and zero protected.
            return default;
        }

        // A locally captured price wins. The archive is consulted only when the local average is
        // null, and that call also returns null without an archive.
        var avgPriceUsdPerMwh = await GetAveragePriceAsync(
            db,
            context.PricingZone,
            hour.StartUtc,
            hour.EndUtc,
            cancellationToken) ?? await GetArchivedAveragePriceAsync(
            archive,
            context.PricingZone,
            hour,
            cancellationToken);
        // Expected minutes come from the hour window, which is the cap applied to every row's
        // coverage.
        var expectedMinutes = hour.Minutes;
        var rollupsByDevice = rollups
            .GroupBy(r => r.DeviceId)
            .ToDictionary(g => g.Key, g => g.ToList());
        var effectiveByZone = effectiveSamples
            .GroupBy(s => s.ZoneId)
            .ToDictionary(g => g.Key, g => g.ToList());

        var rows = new List<EnergyRollup>();
        // Device rows are produced only for devices that have minute rollups; effective samples
        // never create a device row.
        foreach (var (deviceId, deviceRollups) in rollupsByDevice)
        {
            var deviceRow = BuildMeasuredRow(deviceRollups, expectedMinutes);
            deviceRow.Grain = EnergyGrain.Hour;
            deviceRow.ScopeKind = EnergyScopeKind.Device;
            deviceRow.ScopeId = deviceId;
            // An attributed zone from the scope map takes precedence. Otherwise the device's own
            // zone is used, and GetValueOrDefault yields null for a device that has no zone.
            deviceRow.ParentZoneId =
                context.ScopeMap.AttributedZoneFor(deviceId) ??
                context.ZoneIdByDevice.GetValueOrDefault(deviceId);
            ApplyWindow(deviceRow, hour);
            ApplyPrice(deviceRow, avgPriceUsdPerMwh);
            rows.Add(deviceRow);
        }

        // A zone row is emitted if either its member devices have rollups or effective samples
        // were recorded for that zone id.
        foreach (var zoneId in context.ScopeMap.AllZoneIds)
        {
            var memberRollups = context.ScopeMap.DeviceIdsFor(zoneId)
                .SelectMany(id => rollupsByDevice.TryGetValue(id, out var samples)
                    ? (IEnumerable<RollupSlice>)samples
                    : [])
                .ToList();
            // An empty list keeps BuildZoneRow's sums and CoincidentRange at zero for the
            // effective side.
            var effectiveSamplesForZone = effectiveByZone.TryGetValue(zoneId, out var zoneSamples)
                ? zoneSamples
                : new List<EffectiveSlice>();
            if (memberRollups.Count == 0 && effectiveSamplesForZone.Count == 0)
            {
                continue;
            }

            var zoneRow = BuildZoneRow(memberRollups, effectiveSamplesForZone, expectedMinutes);
            zoneRow.Grain = EnergyGrain.Hour;
            zoneRow.ScopeKind = EnergyScopeKind.Zone;
            zoneRow.ScopeId = zoneId;
            zoneRow.ParentZoneId = context.ScopeMap.ParentOf(zoneId);
            ApplyWindow(zoneRow, hour);
            ApplyPrice(zoneRow, avgPriceUsdPerMwh);
            rows.Add(zoneRow);
        }

        // The site row combines rollups of the scope map's site devices with only those effective
        // samples flagged as root.
        var siteMemberRollups = context.ScopeMap.SiteDeviceIds
            .SelectMany(id => rollupsByDevice.TryGetValue(id, out var samples)
                ? (IEnumerable<RollupSlice>)samples
                : [])
            .ToList();
        var rootEffective = effectiveSamples.Where(s => s.IsRoot).ToList();
        if (siteMemberRollups.Count > 0 || rootEffective.Count > 0)
        {
            var siteRow = BuildZoneRow(siteMemberRollups, rootEffective, expectedMinutes);
            siteRow.Grain = EnergyGrain.Hour;
            siteRow.ScopeKind = EnergyScopeKind.Site;
            // Site rows always use scope id 0 and have no parent, so their upsert key is (Site, 0,
            // hour start).
            siteRow.ScopeId = 0;
            siteRow.ParentZoneId = null;
            ApplyWindow(siteRow, hour);
            ApplyPrice(siteRow, avgPriceUsdPerMwh);
            rows.Add(siteRow);
        }

        // The availability flags describe the whole hour, not each row. For example, if any device
        // had rollups, a zone row stored as Device is still overwritten even when that zone's own
        // members had none this pass.
        var upsertOutcome = await UpsertAsync(
            db,
            rows,
            EnergyGrain.Hour,
            hour.StartUtc,
            hour.EndUtc,
            hasMeasuredRollups,
            hasEffectiveSamples,
            cancellationToken);
        return upsertOutcome;
    }

    /// <summary>
    /// Closes the day once all hourly peaks are eligible, collapsing hourly rows
    /// into exact-energy/actual-price daily rows.
    /// </summary>
    private static async Task<int> TryCloseDayAsync(
        TalraRaDbContext db,
        AggregationContext context,
        DateOnly localDate,
        CancellationToken cancellationToken)
    {
        // The expected count comes from the clock, so it is whatever HoursIn yields for that date.
        var expectedHours = context.Clock.HoursIn(localDate);
        var dayStart = context.Clock.DayStartUtc(localDate);
        var dayEnd = context.Clock.DayEndUtc(localDate);

        // Only site-scope hourly rows are counted, as a proxy for whether the hour has been
        // aggregated at all.
        var hourRows = await db.EnergyRollups
            .AsNoTracking()
            .Where(e => e.Grain == EnergyGrain.Hour &&
                        e.ScopeKind == EnergyScopeKind.Site &&
                        e.PeriodStartUtc >= dayStart &&
                        e.PeriodStartUtc < dayEnd)
            .CountAsync(cancellationToken);

        var dayElapsed = DateTime.UtcNow >= dayEnd;
        // The day closes when it has ended and has at least one site hour, or when it is still
        // running but every expected hour is present. For example, with 24 expected hours, 20 site
        // rows and the day not over, it returns 0.
        if (hourRows == 0 || (hourRows < expectedHours.Count && !dayElapsed))
        {
            return 0;
        }

        return await CloseDayAsync(db, context, localDate, cancellationToken);
    }

    /// <summary>
    /// Rebuilds daily rows for every device/zone/site present in the hourly layer,
    /// preserving measured/estimated watt-hour split and weighting price-only hours
    /// by watt-hours.
    /// </summary>
    private static async Task<int> CloseDayAsync(
        TalraRaDbContext db,
        AggregationContext context,
        DateOnly localDate,
        CancellationToken cancellationToken)
    {
        var dayStart = context.Clock.DayStartUtc(localDate);
        var dayEnd = context.Clock.DayEndUtc(localDate);

        // Every scope's hourly rows for the day are loaded untracked; new day rows are built from
        // them rather than from raw samples.
        var hourRows = await db.EnergyRollups
            .AsNoTracking()
            .Where(e => e.Grain == EnergyGrain.Hour &&
                        e.PeriodStartUtc >= dayStart &&
                        e.PeriodStartUtc < dayEnd)
            .ToListAsync(cancellationToken);

        if (hourRows.Count == 0)
        {
            return 0;
        }

        var expectedDayMinutes = context.Clock.MinutesInDay(localDate);
        var dayRows = new List<EnergyRollup>();
        // Each (ScopeKind, ScopeId) pair yields one daily row, so a scope appears for the day only
        // if at least one of its hours was stored.
        foreach (var scopeGroup in hourRows.GroupBy(row => new { row.ScopeKind, row.ScopeId }))
        {
            var sum = scopeGroup.ToList();
            // The daily peak is taken from the hour with the highest peak. Its PeakAtUtc is that
            // hour's start, as set by ApplyWindow.
            var peakHour = sum.MaxBy(s => s.WattsPeak);
            var totalWh = sum.Sum(s => s.WhTotal);
            var row = new EnergyRollup
            {
                Grain = EnergyGrain.Day,
                ScopeKind = scopeGroup.Key.ScopeKind,
                ScopeId = scopeGroup.Key.ScopeId,
                ParentZoneId = sum[0].ParentZoneId,
                PeriodStartUtc = dayStart,
                PeriodEndUtc = dayEnd,
                LocalDate = localDate,
                LocalHour = null,
                WhMeasured = sum.Sum(s => s.WhMeasured),
                WhEstimated = sum.Sum(s => s.WhEstimated),
                WhTotal = totalWh,
                WattsMin = sum.Min(s => s.WattsMin),
                WattsPeak = peakHour?.WattsPeak ?? 0,
                PeakAtUtc = peakHour?.PeakAtUtc,
                CoverageMinutes = Math.Min(sum.Sum(s => s.CoverageMinutes), expectedDayMinutes),
                ExpectedMinutes = expectedDayMinutes,
                AggregatedAtUtc = DateTime.UtcNow
            };
            // The average is total Wh over summed coverage, not an average of hourly averages. For
            // example, 600 Wh over 120 covered minutes gives 300 W.
            row.WattsAvg = AverageWatts(totalWh, row.CoverageMinutes);
            row.SourceKind = ResolveSourceKind(row.WhMeasured, row.WhEstimated);

            // Missing NEM intervals must not invent a zero.
            var pricedHours = sum.Where(s => s.AvgPriceUsdPerMwh.HasValue).ToList();
            // Hours without a price contribute neither cost nor price. A day with no priced hours
            // keeps a null price and cost.
            if (pricedHours.Count > 0)
            {
                // The daily cost is summed only over priced hours.
                row.CostUsdActual = pricedHours.Sum(s => s.CostUsdActual ?? 0);
                var pricedWh = pricedHours.Sum(s => s.WhTotal);
                // The price is weighted by energy. Hours of 100 Wh at 50 and 300 Wh at 30 give
                // (5000 + 9000) / 400 = 35. When the priced hours have zero Wh, a plain mean is
                // used instead.
                row.AvgPriceUsdPerMwh = pricedWh > 0
                    ? pricedHours.Sum(s => s.AvgPriceUsdPerMwh!.Value * s.WhTotal) / pricedWh
                    : pricedHours.Average(s => s.AvgPriceUsdPerMwh!.Value);
            }

            dayRows.Add(row);
        }
        // Both availability flags are passed as true, so a daily row is never protected and is
        // always overwritten with the recomputed values.
        var dayUpsertOutcome = await UpsertAsync(
            db,
            dayRows,
            EnergyGrain.Day,
            dayStart,
            dayEnd,
            true,
            true,
            cancellationToken);
        return dayUpsertOutcome.Written;
    }

    private static EnergyRollup BuildMeasuredRow(List<RollupSlice> rollups, int expectedMinutes)
    {
        // The peak uses the largest minute maximum, while the trough uses the smallest minute
        // minimum.
        var peak = rollups.MaxBy(r => r.WattsMax);
        // Each minute rollup row counts as one covered minute, capped at the expected minutes for
        // the window.
        var coverage = Math.Min(rollups.Count, expectedMinutes);
        var totalWh = rollups.Sum(r => r.WhTotal);
        return new EnergyRollup
        {
            WhMeasured = totalWh,
            WhEstimated = 0,
            WhTotal = totalWh,
            WattsMin = rollups.Count > 0 ? rollups.Min(r => r.WattsMin) : 0,
            WattsPeak = peak?.WattsMax ?? 0,
            WattsAvg = AverageWatts(totalWh, coverage),
            CoverageMinutes = coverage,
            ExpectedMinutes = expectedMinutes,
            SourceKind = ResolveSourceKind(totalWh, 0),
            AggregatedAtUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Aggregates measured zone history using simultaneous member watts. Peak
    /// power is the largest simultaneous instantaneous readings, while trough
    /// is the lowest simultaneous sum of available minute troughs.
    /// </summary>
    private static EnergyRollup BuildZoneRow(
        List<RollupSlice> memberRollups,
        List<EffectiveSlice> effectiveSamples,
        int expectedMinutes)
    {
        // Measured energy comes straight from the member minute rollups.
        var measuredWh = memberRollups.Sum(r => r.WhTotal);
        // Each effective sample is treated as covering five seconds: watts × 5 s / 3600 gives Wh.
        // For example, 720 samples at 1000 W give 1000 Wh.
        var estimatedWh = effectiveSamples.Sum(s => s.FallbackWatts) * (5.0 / 3600.0);
        // Measured coverage counts distinct minute timestamps, so several devices reporting in the
        // same minute count once.
        var measuredCoverage = memberRollups
            .Select(r => r.Timestamp)
            .Distinct()
            .Count();
        // Effective timestamps are truncated to the minute before counting, so 10:00:05 and
        // 10:00:55 both count as 10:00.
        var effectiveCoverage = effectiveSamples
            .Select(s => new DateTime(
                s.TimestampUtc.Ticks - (s.TimestampUtc.Ticks % TimeSpan.TicksPerMinute),
                s.TimestampUtc.Kind))
            .Distinct()
            .Count();
        // Coverage is the better of the two families, capped at the window length; the two counts
        // are not added together.
        var coverage = Math.Min(Math.Max(measuredCoverage, effectiveCoverage), expectedMinutes);
        var (measuredPeak, measuredInstantTrough) = CoincidentRange(
            memberRollups,
            slice => slice.Timestamp,
            slice => slice.WattsMax,
            slice => slice.WattsMin);
        // Effective samples supply one value per instant, so the same selector is used for both
        // peak and trough.
        var (estimatedPeak, estimatedInstantTrough) = CoincidentRange(
            effectiveSamples,
            slice => slice.TimestampUtc,
            slice => slice.WattsTotal,
            slice => slice.WattsTotal);
        var totalWh = measuredWh + estimatedWh;
        return new EnergyRollup
        {
            WhMeasured = measuredWh,
            WhEstimated = estimatedWh,
            WhTotal = totalWh,
            WattsMin = effectiveSamples.Count > 0 ? estimatedInstantTrough : measuredInstantTrough,
            WattsPeak = Math.Max(measuredPeak, estimatedPeak),
            WattsAvg = AverageWatts(totalWh, coverage),
            CoverageMinutes = coverage,
            ExpectedMinutes = expectedMinutes,
            SourceKind = ResolveSourceKind(measuredWh, estimatedWh),
            AggregatedAtUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Sums each timestamp across members before taking extrema. High is the
    /// largest coincident total; low is the lowest coincident total.
    /// </summary>
    private static (double Peak, double Trough) CoincidentRange<T>(
        List<T> slices,
        Func<T, DateTime> timestampSelector,
        Func<T, double> maxSelector,
        Func<T, double> minSelector)
    {
        // An empty input gives (0, 0), which feeds the Math.Max in BuildZoneRow without affecting
        // the other family.
        if (slices.Count == 0)
        {
            return (0, 0);
        }

        // Values are summed per exact timestamp before the extrema are taken. Devices A and B at
        // 10:00 with maxima of 100 and 200 give 300; at 10:01, 150 and 100 give 250; so the peak
        // is 300.
        var instants = slices
            .GroupBy(timestampSelector)
            .Select(group => (
                Peak: group.Sum(maxSelector),
                Trough: group.Sum(minSelector)))
            .ToList();
        return (instants.Max(instant => instant.Peak), instants.Min(instant => instant.Trough));
    }

    /// <summary>Wh per hour-equivalent, defined only for a non-empty window.</summary>
    private static double AverageWatts(double wh, int coverageMinutes) =>
        coverageMinutes > 0 ? wh / (coverageMinutes / 60.0) : 0;

    /// <summary>
    /// Mixed only when both a meter and a fallback contributed. Energy family is
    /// intentionally separate from whether NEM prices were available.
    /// </summary>
    private static PowerSourceKind ResolveSourceKind(double measuredWh, double estimatedWh) =>
        (measuredWh, estimatedWh) switch
        {
            ( > 0, > 0) => PowerSourceKind.Mixed,
            ( > 0, _) => PowerSourceKind.Device,
            (_, > 0) => PowerSourceKind.Estimated,
            _ => PowerSourceKind.None
        };

    /// <summary>
    /// Fills the hourly period and local labels. PeakAtUtc is set to the hour start, not the exact
    /// instant, and stays null when the peak is zero.
    /// </summary>
    private static void ApplyWindow(EnergyRollup row, EnergyHourWindow hour)
    {
        row.PeriodStartUtc = hour.StartUtc;
        row.PeriodEndUtc = hour.EndUtc;
        row.LocalDate = hour.LocalDate;
        row.LocalHour = hour.LocalHour;
        row.PeakAtUtc = row.WattsPeak > 0 ? hour.StartUtc : null;
    }

    /// <summary>
    /// Without a price, the row keeps whatever price and cost values it had, leaving them unset on
    /// new rows.
    /// </summary>
    private static void ApplyPrice(EnergyRollup row, double? avgPriceUsdPerMwh)
    {
        if (!avgPriceUsdPerMwh.HasValue)
        {
            return;
        }

        row.AvgPriceUsdPerMwh = avgPriceUsdPerMwh.Value;
        // For example, 2,000,000 Wh at 40 per MWh costs 2 × 40 = 80.
        row.CostUsdActual = row.WhTotal / WhPerMwh * avgPriceUsdPerMwh.Value;
    }

    /// <summary>
    /// Restores exact-compatible finalized 1-minute rows only as an aggregation
    /// input.
    /// </summary>
    private static async Task<List<RollupSlice>> LoadArchivedRollupsAsync(
        ICloudHistoryArchiveService archive,
        EnergyHourWindow hour,
        CancellationToken cancellationToken)
    {
        try
        {
            // The archived result is filtered again to the half-open hour, so points at EndUtc are
            // excluded even if the archive returns them.
            var result = await archive.GetRollups1mAsync(hour.StartUtc, hour.EndUtc, null, cancellationToken);
            return result.Items
                .Where(r => r.Timestamp >= hour.StartUtc && r.Timestamp < hour.EndUtc)
                .Select(r => new RollupSlice(r.DeviceId, r.Timestamp, r.WattsAvg, r.WattsMin,
                    r.WattsMax, r.WhTotal))
                .ToList();
        }
        catch (OperationCanceledException)
        {
            // Cancellation still propagates; only other exceptions are turned into an empty
            // result.
            throw;
        }
        catch (Exception)
        {
            // Cloud access must not abort local aggregation or roll-up retention.
            return [];
        }
    }

    /// <summary>
    /// Restores historical fallback zone samples needed for correct estimated
    /// peaks and troughs after raw effective-power retention has aged out.
    /// </summary>
    private static async Task<List<EffectiveSlice>> LoadArchivedEffectiveSamplesAsync(
        ICloudHistoryArchiveService archive,
        EnergyHourWindow hour,
        CancellationToken cancellationToken)
    {
        try
        {
            // The archived effective samples are re-filtered to the hour in the same way as the
            // archived rollups.
            var result = await archive.GetEffectivePowerSamplesAsync(
                hour.StartUtc,
                hour.EndUtc,
                cancellationToken);
            return result.Items
                .Where(s => s.TimestampUtc >= hour.StartUtc && s.TimestampUtc < hour.EndUtc)
                .Select(s => new EffectiveSlice(
                    s.ZoneId,
                    s.TimestampUtc,
                    s.WattsTotal,
                    s.FallbackWatts,
                    s.IsRoot))
                .ToList();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            // A failed cloud fan-out is a restoration gap, not a request failure.
            return [];
        }
    }

    /// <summary>
    /// Used only as the fallback after the local price query returns null.
    /// </summary>
    private static async Task<double?> GetArchivedAveragePriceAsync(
        ICloudHistoryArchiveService? archive,
        string pricingZone,
        EnergyHourWindow hour,
        CancellationToken cancellationToken)
    {
        if (archive is null)
        {
            return null;
        }

        try
        {
            var result = await archive.GetPriceSamplesAsync(
                pricingZone,
                hour.StartUtc,
                hour.EndUtc,
                cancellationToken);
            var prices = result.Items
                .Where(p => p.TimestampUtc >= hour.StartUtc && p.TimestampUtc < hour.EndUtc)
                .Select(p => p.Price)
                .ToList();
            // This is an unweighted mean of the archived samples that fall inside the hour.
            return prices.Count > 0 ? prices.Average() : null;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            // An unavailable archive does not prevent the local energy row from updating.
            return null;
        }
    }

    /// <summary>
    /// Average captured $/MWh for the pricing zone over [start, end). Returns
    /// null when no captured prices cover the hour.
    /// </summary>
    private static async Task<double?> GetAveragePriceAsync(
        TalraRaDbContext db,
        string pricingZone,
        DateTime startUtc,
        DateTime endUtc,
        CancellationToken cancellationToken)
    {
        // The query matches the pricing zone exactly and uses a half-open interval, so a sample at
        // endUtc belongs to the next hour.
        var prices = await db.PriceSamples
            .AsNoTracking()
            .Where(p => p.Zone == pricingZone &&
                        p.TimestampUtc >= startUtc &&
                        p.TimestampUtc < endUtc)
            .Select(p => p.Price)
            .ToListAsync(cancellationToken);

        // Each captured sample weighs the same, whatever interval it covers.
        return prices.Count > 0 ? prices.Average() : null;
    }

    /// <summary>
    /// Inserts new rows or overwrites existing rows for the same scope and period
    /// from computed rows, never downgrading.
    /// </summary>
    private static async Task<UpsertOutcome> UpsertAsync(
        TalraRaDbContext db,
        List<EnergyRollup> rows,
        EnergyGrain grain,
        DateTime windowStartUtc,
        DateTime windowEndUtc,
        bool measuredAvailable,
        bool estimatedAvailable,
        CancellationToken cancellationToken)
    {
        // An empty batch returns without querying or saving.
        if (rows.Count == 0)
        {
            return default;
        }

        // Existing rows are loaded tracked, so values copied into them by CopyValues are persisted
        // by the single SaveChangesAsync call.
        var existing = await db.EnergyRollups
            .Where(e => e.Grain == grain &&
                        e.PeriodStartUtc >= windowStartUtc &&
                        e.PeriodStartUtc < windowEndUtc)
            .ToListAsync(cancellationToken);

        // The key is (scope kind, scope id, period start). Two stored rows with the same key make
        // ToDictionary throw.
        var byKey = existing.ToDictionary(
            e => (e.ScopeKind, e.ScopeId, e.PeriodStartUtc));

        var written = 0;
        var protectedRows = 0;
        foreach (var row in rows)
        {
            // A row not yet stored is always added, with no downgrade check.
            if (!byKey.TryGetValue((row.ScopeKind, row.ScopeId, row.PeriodStartUtc), out var stored))
            {
                db.EnergyRollups.Add(row);
                written++;
                continue;
            }

            // A protected stored row is left entirely untouched, including its price and cost.
            if (WouldDowngrade(stored, measuredAvailable, estimatedAvailable))
            {
                protectedRows++;
                continue;
            }

            // The key fields and Grain are not copied, because they already match the stored row.
            CopyValues(row, stored);
            written++;
        }

        await db.SaveChangesAsync(cancellationToken);
        return new UpsertOutcome(written, protectedRows);
    }

    private static bool WouldDowngrade(
        EnergyRollup stored,
        bool measuredAvailable,
        bool estimatedAvailable)
    {
        // Energy components and peaks are protected independently: a fallback-only pass
        // cannot erase a correct measured peak, and vice versa.
        var storedMeasured = stored.SourceKind is PowerSourceKind.Device or PowerSourceKind.Mixed;
        // A stored Mixed row is protected unless both families are available. A stored None row is
        // never protected.
        var storedEstimated = stored.SourceKind is PowerSourceKind.Estimated or PowerSourceKind.Mixed;
        // For example, a stored Device row hit by an hour pass that had only effective samples is
        // kept and counted as protected.
        return (storedMeasured && !measuredAvailable) || (storedEstimated && !estimatedAvailable);
    }

    private static void CopyValues(EnergyRollup source, EnergyRollup target)
    {
        // Every value field is overwritten, including nulls, so a recomputed row with no price
        // clears a stored price.
        target.ParentZoneId = source.ParentZoneId;
        target.PeriodEndUtc = source.PeriodEndUtc;
        target.LocalDate = source.LocalDate;
        target.LocalHour = source.LocalHour;
        target.WhMeasured = source.WhMeasured;
        target.WhEstimated = source.WhEstimated;
        target.WhTotal = source.WhTotal;
        target.WattsAvg = source.WattsAvg;
        target.WattsMin = source.WattsMin;
        target.WattsPeak = source.WattsPeak;
        target.PeakAtUtc = source.PeakAtUtc;
        target.SourceKind = source.SourceKind;
        target.CoverageMinutes = source.CoverageMinutes;
        target.ExpectedMinutes = source.ExpectedMinutes;
        target.AvgPriceUsdPerMwh = source.AvgPriceUsdPerMwh;
        target.CostUsdActual = source.CostUsdActual;
        target.AggregatedAtUtc = source.AggregatedAtUtc;
    }

    /// <summary>Enumerates site-local dates overlapping [startUtc, endUtc).</summary>
    private static IEnumerable<DateOnly> EnumerateLocalDates(
        SiteClock clock,
        DateTime startUtc,
        DateTime endUtc)
    {
        // Dates come from the site clock, so UTC instants map to site-local calendar days.
        var date = clock.LocalDateOf(startUtc);
        // One tick is subtracted so that an exclusive end falling exactly on local midnight does
        // not add the following day.
        var last = clock.LocalDateOf(endUtc.AddTicks(-1));

        while (date <= last)
        {
            yield return date;
            date = date.AddDays(1);
        }
    }

    /// <summary>
    /// Loads authoritative site time, pricing zone, and physical device-to-zone
    /// topology for every rollup written by this service instance.
    /// </summary>
    private static async Task<AggregationContext> LoadContextAsync(
        TalraRaDbContext db,
        CancellationToken cancellationToken)
    {
        // Normalization needs only immutable topology and one settings row. Keep the
        // context independent from scheduled live-data mutations.
        var settings = await db.SiteSettings.AsNoTracking().FirstOrDefaultAsync(cancellationToken);
        // Zone and device topology are read as plain id pairs and passed to EnergyScopeMap.Build,
        // which supplies the zone, parent and site membership used by the hour pass.
        var zones = await db.Zones
            .AsNoTracking()
            .Select(z => new { z.Id, z.ParentZoneId })
            .ToListAsync(cancellationToken);
        var devices = await db.Devices
            .AsNoTracking()
            .Select(d => new { d.Id, d.ZoneId })
            .ToListAsync(cancellationToken);
        var scopeMap = EnergyScopeMap.Build(
            zones.Select(z => new EnergyZoneNode(z.Id, z.ParentZoneId)),
            devices.Select(d => new EnergyDeviceNode(d.Id, d.ZoneId)));
        // When no settings row exists, the clock id is null. A blank pricing zone falls back to
        // the literal default. Devices without a zone are left out of the fallback map.
        return new AggregationContext(
            SiteClock.FromId(settings?.TimeZoneId),
            string.IsNullOrWhiteSpace(settings?.PricingZone) ? "LZ_NORTH" : settings!.PricingZone,
            scopeMap,
            devices
                .Where(d => d.ZoneId.HasValue)
                .ToDictionary(d => d.Id, d => (int?)d.ZoneId!.Value));
    }

    /// <summary>Immutable context shared by one or more aggregation passes.</summary>
    private sealed record AggregationContext(
        SiteClock Clock,
        string PricingZone,
        EnergyScopeMap ScopeMap,
        Dictionary<int, int?> ZoneIdByDevice);

    /// <summary>
    /// Counts of rows written or updated and of stored rows kept because of the downgrade rule.
    /// </summary>
    private readonly record struct UpsertOutcome(int Written, int Protected);

    /// <summary>
    /// Untracked projection of a minute rollup, whether local or archived.
    /// </summary>
    private sealed record RollupSlice(
        int DeviceId,
        DateTime Timestamp,
        double WattsAvg,
        double WattsMin,
        double WattsMax,
        double WhTotal);

    /// <summary>
    /// Untracked projection of an effective-power sample. IsRoot selects the samples that feed the
    /// site row.
    /// </summary>
    private sealed record EffectiveSlice(
        int ZoneId,
        DateTime TimestampUtc,
        double WattsTotal,
        double FallbackWatts,
        bool IsRoot);
}
