/*
 * Builds a report document from one usage snapshot: it fills the header fields, adds metric tiles,
 * then adds up to five tables in a fixed order, skipping any whose source list is empty. It then
 * sets the summary text, adds one CSV attachment per table and renders the HTML body. The class is
 * static and keeps no state; everything is passed through the document being built. The last two
 * steps read the tables and other content already on the document, so they must stay at the end.
 */
namespace AlveTia.Infrastructure.Services;

using System.Globalization;
using AlveTia.Core.Models;

/// <summary>
/// Turns an immutable <see cref="UsageReport"/> snapshot into a neutral
/// <see cref="ReportDocument"/>: metric tiles, readable tables, a CSV per
/// table for the data phase, and a themed HTML body for the email send.
/// Pure and synchronous — the document is composed once and every format
/// is rendered from the same immutable snapshot.
/// </summary>
public static class UsageReportComposer
{
    // Measured energy is green, estimated energy amber, warnings red.
    private const string MeasuredAccent = "#3C9A28";
    private const string EstimatedAccent = "#FFAA33";
    private const string WarningAccent = "#FF5555";

    public static ReportDocument Compose(UsageReport report)
    {
        ArgumentNullException.ThrowIfNull(report);

        var grainLabel = report.Query.Grain.ToString();
        var title = $"{report.ScopeName} Energy Usage";

        // The exclusive end is midnight after the last local date, so a query that ends on day D
        // covers all of D.
        var document = new ReportDocument
        {
            Kind = ReportKind.Usage,
            Title = title,
            Subject = $"{title} - {report.Query.StartLocalDate:yyyy-MM-dd} to {report.Query.EndLocalDate:yyyy-MM-dd}",
            GeneratedAtUtc = report.GeneratedAtUtc,
            // [Start, End) in UTC.
            StartUtc = report.Query.StartLocalDate.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc),
            EndUtc = report.Query.EndLocalDate.AddDays(1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc),
            Source = "Usage",
        };

        // The call order here sets the order of tables in the document, which is also the order of
        // its CSV attachments.
        AddMetrics(document, report);
        AddPeriodTable(document, report, grainLabel);
        AddZoneTable(document, report);
        AddDeviceTable(document, report);
        AddHourlyTable(document, report);
        AddCoverageTable(document, report);

        document.SummaryText = BuildSummary(report, grainLabel);

        // Every table doubles as a CSV so the data phase is never lossy;
        // the CSV embodies what the user sees (formatted, rounded values).
        AddCsvAttachments(document);

        // Rendering runs last so the document it receives already holds every metric, table, the
        // summary and the attachments.
        document.HtmlBody = ReportHtml.Render(document);
        return document;
    }

    /// <summary>
    /// Tiles are conditional. Measured and Estimated appear only when the report includes estimated
    /// energy, Cost only when a total cost exists, the change tile only when a delta exists, and
    /// Data Coverage only when there is a coverage gap. These strings use the current culture,
    /// unlike the invariant-formatted table cells.
    /// </summary>
    private static void AddMetrics(ReportDocument document, UsageReport report)
    {
        var t = report.Totals;

        Add(document, "Total Energy", $"{t.KwhTotal:N2} kWh", MeasuredAccent);

        if (report.IncludesEstimatedEnergy)
        {
            Add(document, "Measured", $"{t.KwhMeasured:N2} kWh", MeasuredAccent);
            Add(document, "Estimated", $"{t.KwhEstimated:N2} kWh", EstimatedAccent);
        }

        Add(document, "Average Load", $"{t.WattsAvg:N0} W", MeasuredAccent);
        Add(document, "Peak Load", $"{t.WattsPeak:N0} W", EstimatedAccent);

        if (t.CostUsd.HasValue)
        {
            Add(document, "Cost", t.CostUsd.Value.ToString("C2", CultureInfo.CurrentCulture), MeasuredAccent);
        }

        if (t.DeltaPercent.HasValue)
        {
            var delta = t.DeltaPercent.Value;
            // The three-section format picks a sign by case: 3.25 shows as "+3.3%" in red, -1.04
            // as "-1.0%" and 0 as "0.0%", both in green. Only an increase gets the warning colour.
            Add(document, "vs Previous Period", $"{delta:+0.0;-0.0;0.0}%",
                delta > 0 ? WarningAccent : MeasuredAccent);
        }

        if (t.HasCoverageGap)
        {
            Add(document, "Data Coverage", $"{t.CoverageRatio:P0}", WarningAccent);
        }
    }

    /// <summary>
    /// The optional Cost and Change headers are appended in the same order as the optional row
    /// cells, so each cell stays under its header. A null cost or missing delta still adds an empty
    /// cell, which keeps every row as wide as the header row.
    /// </summary>
    private static void AddPeriodTable(ReportDocument document, UsageReport report, string grainLabel)
    {
        if (report.Periods.Count == 0)
        {
            return;
        }

        var showCost = report.Query.CostMode != UsageCostMode.None;
        var showDelta = report.Query.IncludeComparison;

        var columns = new List<string>
        {
            grainLabel, "Energy (kWh)", "Measured (kWh)", "Estimated (kWh)",
            "Avg Load (W)", "Peak (W)", "Source", "Coverage",
        };
        if (showCost) columns.Add("Cost");
        if (showDelta) columns.Add("Change");

        var table = new ReportTable { Name = "usage_by_period", Columns = columns };
        foreach (var p in report.Periods)
        {
            var row = new List<string>
            {
                p.Label, Kwh(p.WhTotal), Kwh(p.WhMeasured), Kwh(p.WhEstimated),
                p.WattsAvg.ToString("N0", CultureInfo.InvariantCulture),
                p.WattsPeak.ToString("N0", CultureInfo.InvariantCulture),
                SourceLabel(p.SourceKind),
                Coverage(p),
            };
            if (showCost) row.Add(Money(p.CostUsd));
            // For example, 12.345 becomes "+12.3%" and a missing delta becomes an empty string.
            if (showDelta) row.Add(p.DeltaPercent.HasValue ? p.DeltaPercent.Value.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture) + "%" : string.Empty);
            table.Rows.Add(row);
        }

        document.Tables.Add(table);
    }

    /// <summary>
    /// The rows are sorted by total energy over the whole list, whatever their depth. Each nested
    /// zone is indented by four spaces per level, so a zone at depth 2 gets eight leading spaces.
    /// </summary>
    private static void AddZoneTable(ReportDocument document, UsageReport report)
    {
        if (report.Zones.Count == 0)
        {
            return;
        }

        var showCost = report.Query.CostMode != UsageCostMode.None;

        var columns = new List<string>
        {
            "Zone", "Energy (kWh)", "Measured (kWh)", "Estimated (kWh)",
            "Share", "Peak (W)", "Source", "Coverage", "Note",
        };
        // Inserting at Count - 1 puts Cost just before Note, so Note stays the last column. The
        // row matches this by adding the cost before the note.
        if (showCost) columns.Insert(columns.Count - 1, "Cost");

        var table = new ReportTable { Name = "usage_by_zone", Columns = columns };
        foreach (var z in report.Zones.OrderByDescending(z => z.WhTotal))
        {
            var label = z.Depth > 0 ? new string(' ', z.Depth * 4) + z.Name : z.Name;
            var row = new List<string>
            {
                label, Kwh(z.WhTotal), Kwh(z.WhMeasured), Kwh(z.WhEstimated),
                $"{z.ShareOfTotalPercent:N1}%", z.WattsPeak.ToString("N0", CultureInfo.InvariantCulture),
                SourceLabel(z.SourceKind), Coverage(z),
            };
            if (showCost) row.Add(Money(z.CostUsd));
            row.Add(z.IsRolledIntoParent ? "Included in parent zone total" : string.Empty);
            table.Rows.Add(row);
        }

        document.Tables.Add(table);
    }

    /// <summary>
    /// Devices keep the report's order. A device with no parent zone shows "Unassigned", and the
    /// note marks devices whose energy an upstream meter already counts.
    /// </summary>
    private static void AddDeviceTable(ReportDocument document, UsageReport report)
    {
        if (report.Devices.Count == 0)
        {
            return;
        }

        var showCost = report.Query.CostMode != UsageCostMode.None;

        var columns = new List<string>
        {
            "Device", "Zone", "Energy (kWh)", "Share", "Avg Load (W)", "Peak (W)",
            "Coverage", "Note",
        };
        if (showCost) columns.Insert(columns.Count - 1, "Cost");

        var table = new ReportTable { Name = "usage_by_device", Columns = columns };
        foreach (var d in report.Devices)
        {
            var row = new List<string>
            {
                d.Name, d.ParentZoneName ?? "Unassigned", Kwh(d.WhTotal),
                $"{d.ShareOfTotalPercent:N1}%",
                d.WattsAvg.ToString("N0", CultureInfo.InvariantCulture),
                d.WattsPeak.ToString("N0", CultureInfo.InvariantCulture),
                Coverage(d),
            };
            if (showCost) row.Add(Money(d.CostUsd));
            row.Add(d.IsCoveredByUpstreamMeter ? "Excluded from site total (upstream meter)" : string.Empty);
            table.Rows.Add(row);
        }

        document.Tables.Add(table);
    }

    private static void AddHourlyTable(ReportDocument document, UsageReport report)
    {
        if (report.HourlyProfile.Count == 0)
        {
            return;
        }

        // Multi-day ranges fold the 24 rows into an average day; say so on
        // the column rather than leaving the reader to work it out.
        var energyColumn = report.HourlyProfile[0].DayCount > 1 ? "Avg Energy (kWh)" : "Energy (kWh)";

        // A single-day profile puts its date, with underscores, into the table name, and that name
        // then becomes the CSV file name.
        var table = new ReportTable
        {
            Name = report.Query.HourlyProfileDate is { } day
                ? $"hourly_profile_{day:yyyy_MM_dd}"
                : "hourly_profile_average",
            Columns = ["Hour", energyColumn, "Avg Load (W)", "Peak (W)", "Days"],
        };
        foreach (var h in report.HourlyProfile)
        {
            table.Rows.Add([
                h.Label, Kwh(h.WhTotal),
                h.WattsAvg.ToString("N0", CultureInfo.InvariantCulture),
                h.WattsPeak.ToString("N0", CultureInfo.InvariantCulture),
                h.DayCount.ToString(CultureInfo.InvariantCulture),
            ]);
        }

        document.Tables.Add(table);
    }

    /// <summary>
    /// Each coverage warning becomes one row: its date, its scope, the minutes with data against
    /// the minutes expected, and the ratio as a percentage.
    /// </summary>
    private static void AddCoverageTable(ReportDocument document, UsageReport report)
    {
        if (report.CoverageWarnings.Count == 0)
        {
            return;
        }

        var table = new ReportTable
        {
            Name = "data_coverage_gaps",
            Columns = ["Date", "Scope", "Minutes With Data", "Minutes Expected", "Coverage"],
        };
        foreach (var w in report.CoverageWarnings)
        {
            table.Rows.Add([
                w.LocalDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                w.ScopeName, w.CoverageMinutes.ToString("N0", CultureInfo.InvariantCulture),
                w.ExpectedMinutes.ToString("N0", CultureInfo.InvariantCulture),
                $"{w.CoverageRatio:P0}",
            ]);
        }

        document.Tables.Add(table);
    }

    /// <summary>
    /// The summary always starts with the scope, the date range, the time zone and the totals.
    /// Further sentences are added only when estimated energy, a cost, a delta or coverage warnings
    /// are present.
    /// </summary>
    private static string BuildSummary(UsageReport report, string grainLabel)
    {
        var t = report.Totals;
        var summary =
            $"{grainLabel} energy usage for {report.ScopeName} from " +
            $"{report.Query.StartLocalDate:yyyy-MM-dd} to {report.Query.EndLocalDate:yyyy-MM-dd} " +
            $"({report.TimeZoneId}). Total {t.KwhTotal:N2} kWh, average load {t.WattsAvg:N0} W, " +
            $"peak {t.WattsPeak:N0} W.";

        if (report.IncludesEstimatedEnergy)
        {
            summary += $" Includes {t.KwhEstimated:N2} kWh estimated from ASIC nameplate data for unmetered zones.";
        }

        if (t.CostUsd.HasValue)
        {
            // Any cost mode other than RecordedPrices that still produces a cost is described as
            // the flat rate.
            var basis = report.Query.CostMode == UsageCostMode.RecordedPrices
                ? "recorded market prices"
                : "the configured flat rate";
            summary += $" Cost {t.CostUsd.Value.ToString("C2", CultureInfo.CurrentCulture)} using {basis}.";
        }

        if (t.DeltaPercent.HasValue)
        {
            summary += $" That is {t.DeltaPercent.Value:+0.0;-0.0;0.0}% against the preceding period.";
        }

        if (report.CoverageWarnings.Count > 0)
        {
            // The number of coverage warnings is reported as a number of days.
            summary += $" {report.CoverageWarnings.Count} day(s) had incomplete data, so totals understate actual usage.";
        }

        return summary;
    }

    /// <summary>
    /// Each table gets a file named after it, such as usage_by_period.csv. This runs after every
    /// table has been added, so a table added later would get no attachment.
    /// </summary>
    private static void AddCsvAttachments(ReportDocument document)
    {
        foreach (var table in document.Tables)
        {
            document.Attachments.Add(new ReportAttachment
            {
                FileName = table.Name + ".csv",
                ContentType = "text/csv",
                Content = ReportCsv.Build(table),
            });
        }
    }

    private static void Add(ReportDocument document, string label, string value, string accent = MeasuredAccent) =>
        document.Metrics.Add(new ReportMetric { Label = label, Value = value, AccentColor = accent });

    /// <summary>
    /// Converts Wh to kWh with two decimals in the invariant culture: 1234567 Wh becomes
    /// "1,234.57".
    /// </summary>
    private static string Kwh(double wh) =>
        (wh / 1000.0).ToString("N2", CultureInfo.InvariantCulture);

    /// <summary>
    /// Uses the current culture, so the currency symbol and separators follow the server's culture.
    /// Null gives an empty cell.
    /// </summary>
    private static string Money(double? value) =>
        value.HasValue ? value.Value.ToString("C2", CultureInfo.CurrentCulture) : string.Empty;

    /// <summary>
    /// When no minutes are expected, "n/a" is shown instead of a ratio that has no basis.
    /// </summary>
    private static string Coverage(UsageEnergyFigures figures) =>
        figures.ExpectedMinutes > 0 ? $"{figures.CoverageRatio:P0}" : "n/a";

    /// <summary>
    /// Any kind not matched here, including values added to the enum later, is shown as "No data".
    /// </summary>
    internal static string SourceLabel(PowerSourceKind kind) => kind switch
    {
        PowerSourceKind.Measured => "Measured",
        PowerSourceKind.Estimated => "Estimated",
        PowerSourceKind.Mixed => "Mixed",
        _ => "No data",
    };
}
