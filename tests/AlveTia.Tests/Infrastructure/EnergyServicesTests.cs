/*
 * Tests the energy aggregation, backfill and usage services together against one SQLite database,
 * with all three registered as singletons in the test container. Minute rollups and price samples
 * are seeded first. Aggregation turns them into hour and day energy rows per device, zone and site
 * for one local date. Backfill runs that aggregation over a date range and reports which dates
 * still lack rows. The usage service reads the aggregated rows back as periods, totals and an
 * hourly profile, which the report composer and writers turn into xlsx, pdf, csv and html output.
 */
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;
using AlveTia.Infrastructure.Services;
using System.Text;
using ClosedXML.Excel;
using Microsoft.Extensions.DependencyInjection;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.Advanced;
using PdfSharpCore.Pdf.IO;

namespace AlveTia.Tests.Infrastructure;

public class EnergyServicesTests : IDisposable
{
    /// <summary>
    /// 2024-05-30 falls on a Thursday; the week label and the month split below depend on it.
    /// </summary>
    private static readonly DateOnly s_thursday = new(2024, 5, 30);
    private readonly TestDatabase _database = new(services =>
    {
        services.AddSingleton<IEnergyAggregationService, EnergyAggregationService>();
        services.AddSingleton<IEnergyBackfillService, EnergyBackfillService>();
        services.AddSingleton<IEnergyUsageService, EnergyUsageService>();
    });

    public void Dispose() => _database.Dispose();

    /// <summary>
    /// A UTC site with zone 1 holding device 10 (and device 11 when asked). Each given day has
    /// hours 0 and 1 metered at 1200 W a device, priced 50 and 100 USD/MWh.
    /// </summary>
    private void SeedSite(string timeZoneId, IEnumerable<DateOnly> days, bool secondDevice = false)
    {
        var rows = new List<object>
        {
            new SiteSettings { Id = 1, TimeZoneId = timeZoneId, PricingZone = "LZ_NORTH" },
            new Zone { Id = 1, Name = "Hall A" },
            new Device { Id = 10, Name = "Meter A", ZoneId = 1 },
        };
        if (secondDevice)
        {
            rows.Add(new Device { Id = 11, Name = "Meter B", ZoneId = 1 });
        }

        foreach (var day in days)
        {
            // Seeded minutes start at UTC midnight, so they line up with local hours only for a
            // UTC site, which is what every caller passes.
            var midnight = day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
            // 120 minutes at 1200 W, 20 Wh each, give 1200 Wh per device in hour 0 and again in
            // hour 1.
            rows.AddRange(Minutes(10, midnight, 120, 1200));
            if (secondDevice)
            {
                rows.AddRange(Minutes(11, midnight, 120, 1200));
            }

            // One price inside each metered hour: 50 for hour 0 and 100 for hour 1.
            rows.Add(new PriceSample { Zone = "LZ_NORTH", TimestampUtc = midnight.AddMinutes(30), Price = 50 });
            rows.Add(new PriceSample { Zone = "LZ_NORTH", TimestampUtc = midnight.AddMinutes(90), Price = 100 });
        }

        _database.Seed(rows.ToArray());
    }

    /// <summary>
    /// Builds minute rows at constant power; WhTotal is one minute's energy, so 1200 W gives 20 Wh
    /// and 600 W gives 10 Wh.
    /// </summary>
    private static IEnumerable<Rollup1m> Minutes(int deviceId, DateTime start, int count, double watts)
        => Enumerable.Range(0, count).Select(minute => new Rollup1m
        {
            DeviceId = deviceId,
            Timestamp = start.AddMinutes(minute),
            WattsAvg = watts,
            WattsMin = watts,
            WattsMax = watts,
            WhTotal = watts / 60
        });

    /// <summary>
    /// Reads every energy row through a new context, so the result reflects what the services
    /// committed.
    /// </summary>
    private List<EnergyRollup> Rollups()
    {
        using var db = _database.CreateContext();
        return db.EnergyRollups.ToList();
    }

    [Fact]
    public async Task AggregateLocalDate_BuildsHourAndDayRowsForDevicesZonesAndTheSite()
    {
        SeedSite("UTC", [s_thursday], secondDevice: true);

        var written = await _database.Get<IEnergyAggregationService>().AggregateLocalDateAsync(s_thursday);

        var rollups = Rollups();
        // Twelve rows: 8 hour rows for two hours times four scopes (two devices, the zone and the
        // site), plus 4 day rows for the same scopes.
        Assert.Equal(12, written);
        Assert.Equal(8, rollups.Count(row => row.Grain == EnergyGrain.Hour));
        var zoneHour = rollups.Single(row => row.Grain == EnergyGrain.Hour && row.ScopeKind == EnergyScopeKind.Zone && row.LocalHour == 0);
        // Zone hour 0 sums both meters: a 2400 W peak and 2400 Wh over 60 covered minutes, and 2.4
        // kWh at 50 USD/MWh costs 0.12.
        Assert.Equal(2400, zoneHour.WattsPeak, 6);
        Assert.Equal(2400, zoneHour.WhTotal, 6);
        Assert.Equal(60, zoneHour.CoverageMinutes);
        Assert.Equal(0.12, zoneHour.CostUsdActual!.Value, 6);
        // The site day holds 4800 Wh; both hours carry equal energy, so the average price is (50 +
        // 100) / 2 = 75 and the cost is 0.12 + 0.24 = 0.36 over 1440 expected minutes.
        var siteDay = rollups.Single(row => row.Grain == EnergyGrain.Day && row.ScopeKind == EnergyScopeKind.Site);
        Assert.Equal(4800, siteDay.WhTotal, 6);
        Assert.Equal(PowerSourceKind.Measured, siteDay.SourceKind);
        Assert.Equal(75, siteDay.AvgPriceUsdPerMwh!.Value, 6);
        Assert.Equal(0.36, siteDay.CostUsdActual!.Value, 6);
        Assert.Equal(1440, siteDay.ExpectedMinutes);
    }

    [Fact]
    public async Task AggregateLocalDate_KeepsMeasuredRowsWhenOnlyEstimatesAreLeft()
    {
        SeedSite("UTC", [s_thursday]);
        var aggregation = _database.Get<IEnergyAggregationService>();
        await aggregation.AggregateLocalDateAsync(s_thursday);
        using (var db = _database.CreateContext())
        {
            // With the minute rows gone, only an estimated zone sample remains for hour 0.
            db.Rollups1m.RemoveRange(db.Rollups1m);
            db.EffectivePowerSamples.Add(new EffectivePowerSample { ZoneId = 1, TimestampUtc = new DateTime(2024, 5, 30, 0, 0, 5), WattsTotal = 900, FallbackWatts = 900, IsRoot = true });
            db.SaveChanges();
        }

        var outcome = await aggregation.AggregateLocalDateAsync(s_thursday, EnergyBackfillSources.Local);

        // The re-run reports two protected periods, and zone hour 0 still holds its measured 1200
        // Wh from the single meter rather than the 900 W estimate.
        Assert.Equal(2, outcome.ProtectedPeriods);
        var zoneHour = Rollups().Single(row => row.Grain == EnergyGrain.Hour && row.ScopeKind == EnergyScopeKind.Zone && row.LocalHour == 0);
        Assert.Equal(PowerSourceKind.Measured, zoneHour.SourceKind);
        Assert.Equal(1200, zoneHour.WhTotal, 6);
    }

    [Fact]
    public async Task AggregateLocalDate_SplitsASpringForwardDayIntoTwentyThreeHours()
    {
        // Chicago moves to daylight time on this date, so local hour 2 does not exist and the day
        // is 23 hours long.
        var day = new DateOnly(2024, 3, 10);
        _database.Seed(
            new SiteSettings { Id = 1, TimeZoneId = "America/Chicago" },
            new Device { Id = 10, Name = "Meter A" });
        // One minute of data at the start of every UTC hour of the local day (06:00 to 05:00 UTC).
        var start = new DateTime(2024, 3, 10, 6, 0, 0, DateTimeKind.Utc);
        // Twenty-three minutes at 600 W, 10 Wh each, make 230 Wh for the day.
        _database.Seed(Enumerable.Range(0, 23).SelectMany(hour => Minutes(10, start.AddHours(hour), 1, 600)).ToArray());

        await _database.Get<IEnergyAggregationService>().AggregateLocalDateAsync(day);

        var rollups = Rollups();
        var siteHours = rollups.Where(row => row.Grain == EnergyGrain.Hour && row.ScopeKind == EnergyScopeKind.Site).ToList();
        Assert.Equal(23, siteHours.Count);
        Assert.DoesNotContain(siteHours, row => row.LocalHour == 2);
        var siteDay = rollups.Single(row => row.Grain == EnergyGrain.Day && row.ScopeKind == EnergyScopeKind.Site);
        // 23 hours times 60 gives 1380 expected minutes.
        Assert.Equal(1380, siteDay.ExpectedMinutes);
        Assert.Equal(230, siteDay.WhTotal, 6);
    }

    [Fact]
    public async Task Backfill_FillsAMissingDayAndSkipsItNextTime()
    {
        SeedSite("UTC", [s_thursday]);
        var backfill = _database.Get<IEnergyBackfillService>();
        var friday = s_thursday.AddDays(1);
        // Before any run, neither day has aggregated rows.
        Assert.Equal(new[] { s_thursday, friday }, await backfill.GetMissingDatesAsync(s_thursday, friday));

        var progress = new List<EnergyBackfillProgress>();
        // Thursday has data and Friday has none.
        var result = await backfill.RunAsync(
            new EnergyBackfillRequest { StartLocalDate = s_thursday, EndLocalDate = friday, Sources = EnergyBackfillSources.LocalHistory },
            new SynchronousProgress<EnergyBackfillProgress>(progress.Add));

        Assert.Equal(2, result.DaysProcessed);
        // Nine rows are written for Thursday alone: 6 hour rows for the device, zone and site in
        // two hours, plus 3 day rows.
        Assert.Equal(9, result.RowsWritten);
        Assert.False(result.IsPartial);
        Assert.Equal(new[] { "Rebuilt", "No data" }, progress.Select(item => item.Status));
        // Friday stays missing because it had no data to aggregate.
        Assert.Equal(new[] { friday }, await backfill.GetMissingDatesAsync(s_thursday, friday));

        // Running Thursday again skips it, since it now has rows.
        var again = await backfill.RunAsync(new EnergyBackfillRequest { StartLocalDate = s_thursday, EndLocalDate = s_thursday });
        Assert.Equal(1, again.DaysSkipped);
        Assert.Equal(0, again.DaysProcessed);
    }

    [Fact]
    public async Task Usage_ReportsDailyWeeklyAndMonthlyPeriodsTheHourlyProfileAndTheRange()
    {
        // Thursday through Sunday: two days in May and two in June, all in the week that starts on
        // Monday 2024-05-27.
        var days = Enumerable.Range(0, 4).Select(offset => s_thursday.AddDays(offset)).ToList();
        SeedSite("UTC", days);
        var aggregation = _database.Get<IEnergyAggregationService>();
        foreach (var day in days)
        {
            await aggregation.AggregateLocalDateAsync(day);
        }

        var usage = _database.Get<IEnergyUsageService>();
        UsageQuery Query(UsagePeriodGrain grain) => new()
        {
            ScopeKind = EnergyScopeKind.Site,
            StartLocalDate = days[0],
            EndLocalDate = days[^1],
            Grain = grain,
            Breakdown = UsageBreakdown.All,
            CostMode = UsageCostMode.PriceWeighted,
        };

        var daily = await usage.GetUsageAsync(Query(UsagePeriodGrain.Daily));
        Assert.Equal(4, daily.Periods.Count);
        // Each day is 2400 Wh from one meter and costs 0.06 + 0.12 = 0.18, so four days give 9600
        // Wh and 0.72 at an energy-weighted 75 USD/MWh.
        Assert.All(daily.Periods, period => Assert.Equal(2400, period.WhTotal, 6));
        Assert.Equal(9600, daily.Totals.WhTotal, 6);
        Assert.Equal(0.72, daily.Totals.CostUsd!.Value, 6);
        Assert.Equal(75, daily.Totals.AvgPriceUsdPerMwh!.Value, 6);
        Assert.Equal(new[] { 0, 1 }, daily.HourlyProfile.Select(hour => hour.LocalHour));
        // Hours 0 and 1 each appear on all four days.
        Assert.All(daily.HourlyProfile, hour => Assert.Equal(4, hour.DayCount));
        Assert.Equal("Hall A", Assert.Single(daily.Zones).Name);

        var weekly = await usage.GetUsageAsync(Query(UsagePeriodGrain.Weekly));
        Assert.Equal("Week of 2024-05-27", Assert.Single(weekly.Periods).Label);

        var monthly = await usage.GetUsageAsync(Query(UsagePeriodGrain.Monthly));
        Assert.Equal(new[] { "2024-05", "2024-06" }, monthly.Periods.Select(period => period.Label));
        // Each month holds two of the days, 4800 Wh.
        Assert.All(monthly.Periods, period => Assert.Equal(4800, period.WhTotal, 6));

        // The available range runs from the first aggregated day to the last.
        Assert.Equal((days[0], days[^1]), await usage.GetAvailableRangeAsync());
    }

    [Fact]
    public async Task Usage_FlatCostIgnoresStoredPrices()
    {
        SeedSite("UTC", [s_thursday]);
        await _database.Get<IEnergyAggregationService>().AggregateLocalDateAsync(s_thursday);

        var report = await _database.Get<IEnergyUsageService>().GetUsageAsync(new UsageQuery
        {
            ScopeKind = EnergyScopeKind.Site,
            StartLocalDate = s_thursday,
            EndLocalDate = s_thursday,
            CostMode = UsageCostMode.Flat,
            FlatRateUsdPerKwh = 0.10,
        });

        // 2.4 kWh at a flat 0.10 USD/kWh costs 0.24, and the same rate reads as 100 USD/MWh.
        Assert.Equal(0.24, report.Totals.CostUsd!.Value, 6);
        Assert.Equal(100, report.Totals.AvgPriceUsdPerMwh!.Value, 6);
    }

    [Fact]
    public async Task Usage_HasNoRangeBeforeAnythingIsAggregated()
    {
        // Null rather than an empty range while no energy rows exist.
        Assert.Null(await _database.Get<IEnergyUsageService>().GetAvailableRangeAsync());
    }

    [Fact]
    public async Task UsageReport_IsComposedAndWrittenAsXlsxAndPdf()
    {
        SeedSite("UTC", [s_thursday]);
        await _database.Get<IEnergyAggregationService>().AggregateLocalDateAsync(s_thursday);
        var report = await _database.Get<IEnergyUsageService>().GetUsageAsync(new UsageQuery
        {
            ScopeKind = EnergyScopeKind.Site,
            StartLocalDate = s_thursday,
            EndLocalDate = s_thursday,
            Breakdown = UsageBreakdown.All,
        });

        // The composed document is the single input for every writer below.
        var document = UsageReportComposer.Compose(report);

        using (var workbook = new XLWorkbook(new MemoryStream(new XlsxReportWriter().Render(document))))
        {
            Assert.Equal(document.Title, workbook.Worksheet("Summary").Cell(1, 1).GetString());
            // One Summary sheet plus one sheet per table.
            Assert.Equal(document.Tables.Count + 1, workbook.Worksheets.Count);
        }

        var pdf = new PdfReportWriter().Render(document);
        Assert.Equal("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
        // PDF writes literal strings in parentheses, so the title shows up as (title) in the
        // decompressed content.
        Assert.Contains($"({document.Title})", PdfText(pdf));
        Assert.Equal("text/csv", document.Attachments[0].ContentType);
        Assert.Contains(document.Title, document.HtmlBody);
    }

    /// <summary>The page content streams of a PDF, decompressed, as text.</summary>
    private static string PdfText(byte[] pdf)
    {
        // Import mode is enough to read the pages; each content element is a reference to a stream
        // dictionary, and UnfilteredValue undoes its compression before the Latin1 decode.
        using var pdfDocument = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
        return string.Concat(pdfDocument.Pages.Cast<PdfPage>()
            .SelectMany(page => page.Contents.Elements.Select(element => ((PdfReference)element).Value))
            .OfType<PdfDictionary>()
            .Select(content => Encoding.Latin1.GetString(content.Stream.UnfilteredValue)));
    }
}
