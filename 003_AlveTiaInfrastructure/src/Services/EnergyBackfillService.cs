/*
 * Rebuilds daily energy rollups over an inclusive range of local dates, and lists the dates that
 * still lack a site-level daily row. RunAsync walks the dates in order. Unless Overwrite is set,
 * it skips dates that already have Day/Site rows; every other date is handed to the aggregation
 * service, and the rows written, protected periods and archive-only days are added to one result.
 * Each database read opens its own DI scope, so every query gets a short-lived context instead of
 * one held by this service. Progress is reported after every date, and a failed day is logged and
 * counted without stopping the run, while cancellation ends it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using AlveTia.Core.Helpers;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;
using AlveTia.Infrastructure.Data;

namespace AlveTia.Infrastructure.Services;

public sealed class EnergyBackfillService : IEnergyBackfillService
{
    /// <summary>
    /// Creates a fresh scope for each query, so each read resolves its own TalraRaDbContext and
    /// disposes it when the method returns.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IEnergyAggregationService _aggregationService;
    private readonly ILogger<EnergyBackfillService> _logger;

    public EnergyBackfillService(
        IServiceScopeFactory scopeFactory,
        IEnergyAggregationService aggregationService,
        ILogger<EnergyBackfillService> logger)
    {
        _scopeFactory = scopeFactory;
        _aggregationService = aggregationService;
        _logger = logger;
    }

    public async Task<IReadOnlyList<DateOnly>> GetMissingDatesAsync(
        DateOnly startLocalDate,
        DateOnly endLocalDate,
        CancellationToken cancellationToken = default)
    {
        // An inverted range returns an empty list instead of throwing, and no database scope is
        // opened.
        if (endLocalDate < startLocalDate)
        {
            return Array.Empty<DateOnly>();
        }

        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();

        // Only Day rows with the Site scope mark a day as present. Other grains or scopes on that
        // date leave it listed as missing.
        var existingDates = (await db.EnergyRollups
            .AsNoTracking()
            .Where(e =>
                e.Grain == EnergyGrain.Day &&
                e.ScopeKind == EnergyScopeKind.Site &&
                e.LocalDate >= startLocalDate &&
                e.LocalDate <= endLocalDate)
            .Select(e => e.LocalDate)
            .Distinct()
            .ToListAsync(cancellationToken))
            .ToHashSet();

        // Every date in the inclusive range is checked against the set. For example, 1 to 3 March
        // with only 2 March present gives 1 and 3 March.
        var missing = new List<DateOnly>();
        for (var date = startLocalDate; date <= endLocalDate; date = date.AddDays(1))
        {
            if (!existingDates.Contains(date))
            {
                missing.Add(date);
            }
        }

        return missing;
    }

    public async Task<EnergyBackfillResult> RunAsync(
        EnergyBackfillRequest request,
        IProgress<EnergyBackfillProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var result = new EnergyBackfillResult();
        // An inverted range returns a result with every counter at its default, and no progress is
        // reported.
        if (request.EndLocalDate < request.StartLocalDate)
        {
            return result;
        }

        // With Overwrite off, days that already carry Day rows are skipped: finding the
        // dates that still need a rebuild is the difference between a gap fill and a
        // full recompute.
        HashSet<DateOnly> alreadyAggregated = request.Overwrite
            ? []
            : (await GetPresentDatesAsync(request.StartLocalDate, request.EndLocalDate, cancellationToken)).ToHashSet();

        // The DayNumber difference plus one keeps the count inclusive: 1 to 3 March gives 3, which
        // matches the number of loop passes.
        var totalDays = request.EndLocalDate.DayNumber - request.StartLocalDate.DayNumber + 1;
        var failures = 0;
        var completed = 0;

        for (var date = request.StartLocalDate; date <= request.EndLocalDate; date = date.AddDays(1))
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Skipped and failed dates are counted too, so the last progress report shows
            // DaysCompleted equal to totalDays.
            completed++;
            if (alreadyAggregated.Contains(date))
            {
                result.DaysSkipped++;
                Report(progress, date, completed, totalDays, result.RowsWritten, "Already aggregated");
                continue;
            }

            try
            {
                // Knowing whether a day had local history up front is what lets the
                // summary say how much of a run leaned on the cloud archive.
                var hadLocalHistory = await HasLocalHistoryAsync(date, cancellationToken);

                var outcome = await _aggregationService.AggregateLocalDateAsync(
                    date,
                    request.Sources,
                    cancellationToken);

                var rowsWritten = outcome.RowsWritten;
                result.ProtectedPeriods += outcome.ProtectedPeriods;
                result.RowsWritten += rowsWritten;
                result.DaysProcessed++;
                // A day counts as coming from the archive only when rows were written although no
                // one-minute rollups existed locally for it. A day with no rows either way is
                // reported as "No data" and counted only as processed.
                if (rowsWritten > 0 && !hadLocalHistory)
                {
                    result.DaysFromArchive++;
                }

                Report(progress, date, completed, totalDays, result.RowsWritten,
                    rowsWritten > 0 ? "Rebuilt" : "No data");
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so it ends the whole run. Without this catch, the
                // general handler below would count it as a failed day and carry on.
                throw;
            }
            catch (Exception ex)
            {
                failures++;
                _logger.LogWarning(ex, "Energy backfill failed for {LocalDate}.", date);
                Report(progress, date, completed, totalDays, result.RowsWritten, $"Failed: {ex.Message}");
            }
        }

        // A failure warning is set before the protected-period check, so when both happen the
        // message reports the failure count.
        if (failures > 0)
        {
            result.IsPartial = true;
            result.WarningMessage = $"{failures} of {totalDays} days could not be rebuilt. See the log for details.";
        }

        // Protected periods also mark the run as partial. Their message is used only when no
        // failure warning was set, and its wording depends on whether the Archive flag was among
        // the requested sources.
        if (result.ProtectedPeriods > 0)
        {
            result.IsPartial = true;
            if (string.IsNullOrEmpty(result.WarningMessage))
            {
                result.WarningMessage = request.Sources.HasFlag(EnergyBackfillSources.Archive)
                    ? $"{result.ProtectedPeriods:N0} period(s) kept their existing figures because the cloud archive returned no history for them."
                    : $"{result.ProtectedPeriods:N0} period(s) kept their existing figures because their source history is no longer stored locally. Re-run with the cloud archive enabled to rebuild them.";
            }
        }

        _logger.LogInformation(
            "Energy backfill finished. Days processed {Processed}, skipped {Skipped}, from archive {FromArchive}, rows {Rows}, protected periods {Protected}.",
            result.DaysProcessed, result.DaysSkipped, result.DaysFromArchive, result.RowsWritten, result.ProtectedPeriods);

        return result;
    }

    /// <summary>
    /// Turns the local date into UTC day bounds using the time zone of the first SiteSettings row,
    /// passing null to SiteClock when none exists. It then checks for any one-minute rollup in the
    /// half-open range from start to end.
    /// </summary>
    private async Task<bool> HasLocalHistoryAsync(DateOnly localDate, CancellationToken cancellationToken)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();

        var siteSettings = await db.SiteSettings.AsNoTracking().FirstOrDefaultAsync(cancellationToken);
        var siteClock = SiteClock.FromId(siteSettings?.TimeZoneId);
        var start = siteClock.DayStartUtc(localDate);
        var end = siteClock.DayEndUtc(localDate);

        return await db.Rollups1m
            .AsNoTracking()
            .AnyAsync(r => r.Timestamp >= start && r.Timestamp < end, cancellationToken);
    }

    /// <summary>
    /// Uses the same Day/Site filter as GetMissingDatesAsync but returns the dates that are
    /// present. RunAsync uses them to build its skip set.
    /// </summary>
    private async Task<List<DateOnly>> GetPresentDatesAsync(DateOnly startLocalDate, DateOnly endLocalDate, CancellationToken cancellationToken)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();

        return await db.EnergyRollups
            .AsNoTracking()
            .Where(e => e.Grain == EnergyGrain.Day &&
                        e.ScopeKind == EnergyScopeKind.Site &&
                        e.LocalDate >= startLocalDate &&
                        e.LocalDate <= endLocalDate)
            .Select(e => e.LocalDate)
            .Distinct()
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Does nothing when progress is null. RowsWritten is the running total for the run so far, not
    /// the count for the current day.
    /// </summary>
    private static void Report(
        IProgress<EnergyBackfillProgress>? progress,
        DateOnly date,
        int completed,
        int total,
        int rowsWritten,
        string status)
    {
        progress?.Report(new EnergyBackfillProgress
        {
            CurrentDate = date,
            DaysCompleted = completed,
            TotalDays = total,
            RowsWritten = rowsWritten,
            Status = status
        });
    }
}
