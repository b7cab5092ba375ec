/*
 * Writes a report document to an in-memory .xlsx workbook and returns its bytes. The Summary sheet
 * comes first, then one sheet per table in document order. Cell text is parsed back into numbers,
 * currency, percentages or dates so Excel can sort and filter on them. A case-insensitive set of
 * sheet names is shared across the table sheets so each name is unique. The workbook and stream
 * are disposed when Render returns.
 */
namespace AlveTia.Infrastructure.Services;

using ClosedXML.Excel;
using AlveTia.Core.Helpers;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;

/// <summary>
/// Renders a report document as a real .xlsx: a summary sheet plus one
/// typed, auto-filtered, frozen-header sheet per table. Using ClosedXML
/// keeps the server side free of any office interop dependency.
/// </summary>
public sealed class XlsxReportWriter
    : IReportDocumentWriter, IXlsxReportWriter
{
    // Excel's hard limit on sheet name length.
    private const int MaxSheetNameLength = 31;

    public string FileExtension => ".xlsx";

    public string ContentType =>
        "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

    public byte[] Render(ReportDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        using var workbook = new XLWorkbook();
        AddSummarySheet(workbook, document);

        // Seeding the set with "Summary" stops a table from taking that name: a table named
        // "summary" becomes "summary 2".
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Summary" };
        foreach (var table in document.Tables)
        {
            AddTableSheet(workbook, table, usedNames);
        }

        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    private static void AddSummarySheet(XLWorkbook workbook, ReportDocument document)
    {
        var sheet = workbook.Worksheets.Add("Summary");

        // The layout is: title in row 1, the three timestamps in rows 3 to 5, the optional summary
        // text in row 7, then the metric list after a further blank row.
        var row = 1;
        sheet.Cell(row, 1).Value = document.Title;
        sheet.Cell(row, 1).Style.Font.Bold = true;
        sheet.Cell(row, 1).Style.Font.FontSize = 16;
        row += 2;

        sheet.Cell(row, 1).Value = "Generated (UTC)";
        sheet.Cell(row, 2).Value = document.GeneratedAtUtc;
        sheet.Cell(row, 2).Style.DateFormat.Format = "yyyy-mm-dd hh:mm";
        row++;

        sheet.Cell(row, 1).Value = "Period start (UTC)";
        sheet.Cell(row, 2).Value = document.StartUtc;
        sheet.Cell(row, 2).Style.DateFormat.Format = "yyyy-mm-dd hh:mm";
        row++;

        sheet.Cell(row, 1).Value = "Period end (UTC)";
        sheet.Cell(row, 2).Value = document.EndUtc;
        sheet.Cell(row, 2).Style.DateFormat.Format = "yyyy-mm-dd hh:mm";
        row += 2;

        if (!string.IsNullOrWhiteSpace(document.SummaryText))
        {
            sheet.Cell(row, 1).Value = document.SummaryText;
            sheet.Cell(row, 1).Style.Alignment.WrapText = true;
            // The text is merged across four columns and given a fixed row height so a wrapped
            // paragraph stays visible.
            sheet.Range(row, 1, row, 4).Merge();
            sheet.Row(row).Height = 46;
            row += 2;
        }

        if (document.Metrics.Count > 0)
        {
            sheet.Cell(row, 1).Value = "Metric";
            sheet.Cell(row, 2).Value = "Value";
            sheet.Range(row, 1, row, 2).Style.Font.Bold = true;
            row++;

            foreach (var metric in document.Metrics)
            {
                sheet.Cell(row, 1).Value = metric.Label;

                // Keep the number when the value carries one; the label in
                // the first column still names what it is.
                WriteTypedValue(sheet.Cell(row, 2), metric.Value);
                row++;
            }
        }

        sheet.Column(1).Width = 34;
        sheet.Column(2).Width = 24;
    }

    /// <summary>
    /// A table with no columns gets no sheet and reserves no name. Cells past the header count are
    /// dropped, and short rows leave their trailing cells blank.
    /// </summary>
    private static void AddTableSheet(
        XLWorkbook workbook, ReportTable table, HashSet<string> usedNames)
    {
        if (table.Columns.Count == 0)
        {
            return;
        }

        var sheet = workbook.Worksheets.Add(BuildSheetName(table.Name, usedNames));

        for (var column = 0; column < table.Columns.Count; column++)
        {
            var header = sheet.Cell(1, column + 1);
            header.Value = table.Columns[column];
            header.Style.Font.Bold = true;
            header.Style.Fill.BackgroundColor = XLColor.FromArgb(42, 42, 42);
            header.Style.Font.FontColor = XLColor.White;
        }

        for (var rowIndex = 0; rowIndex < table.Rows.Count; rowIndex++)
        {
            var row = table.Rows[rowIndex];
            for (var column = 0; column < row.Count && column < table.Columns.Count; column++)
            {
                WriteTypedValue(sheet.Cell(rowIndex + 2, column + 1), row[column]);
            }
        }

        // With no data rows, the filter range is just the header row.
        var lastRow = Math.Max(table.Rows.Count + 1, 1);
        sheet.Range(1, 1, lastRow, table.Columns.Count).SetAutoFilter();
        sheet.SheetView.FreezeRows(1);
        // Column widths are measured only over rows 1 to 200, so longer tables are not fully
        // scanned.
        sheet.Columns().AdjustToContents(1, 200);
    }

    /// <summary>
    /// Writes a cell as its native type so sorting, filtering, and chart
    /// creation in Excel work on numbers and dates.
    /// </summary>
    private static void WriteTypedValue(IXLCell cell, string raw)
    {
        var parsed = ReportValueParser.Parse(raw);
        switch (parsed.Kind)
        {
            case ReportValueKind.Number:
                cell.Value = parsed.Number;
                cell.Style.NumberFormat.Format =
                    HasFraction(parsed.Number) ? "#,##0.00" : "#,##0";
                break;
            case ReportValueKind.Currency:
                cell.Value = parsed.Number;
                // The format always uses a dollar sign, whatever culture produced the text.
                cell.Style.NumberFormat.Format = "$#,##0.00";
                break;
            case ReportValueKind.Percent:
                cell.Value = parsed.Number;
                // Excel's % format multiplies the stored value by 100 when it displays it.
                cell.Style.NumberFormat.Format = "0.0%";
                break;
            case ReportValueKind.Date:
                cell.Value = parsed.Date;
                cell.Style.DateFormat.Format = "yyyy-mm-dd";
                break;
            default:
                cell.Value = parsed.Text;
                break;
        }
    }

    /// <summary>
    /// The 1e-9 tolerance treats values a tiny rounding error away from an integer as whole
    /// numbers.
    /// </summary>
    private static bool HasFraction(double value) =>
        Math.Abs(value - Math.Truncate(value)) > 1e-9;

    /// <summary>
    /// Excel rejects : \ / ? * [ ] in sheet names and caps them at 31
    /// characters; duplicates are disambiguated with a numeric suffix.
    /// </summary>
    internal static string BuildSheetName(string rawName, HashSet<string> usedNames)
    {
        // Underscores become spaces before the forbidden characters are removed, so
        // "usage_by_period" becomes "usage by period". A name left empty falls back to "Sheet".
        var cleaned = new string((rawName ?? string.Empty)
            .Replace('_', ' ')
            .Where(c => c is not (':' or '\\' or '/' or '?' or '*' or '[' or ']'))
            .ToArray()).Trim();

        if (cleaned.Length == 0)
        {
            cleaned = "Sheet";
        }

        if (cleaned.Length > MaxSheetNameLength)
        {
            cleaned = cleaned[..MaxSheetNameLength];
        }

        var candidate = cleaned;
        var suffix = 2;
        // Add both checks and reserves the name. On a clash, " 2", " 3" and so on are appended,
        // and the base is cut short so the total stays within 31: a 31-character name keeps 29
        // characters plus " 2".
        while (!usedNames.Add(candidate))
        {
            var tail = $" {suffix++}";
            var keep = cleaned.Length + tail.Length > MaxSheetNameLength
                ? cleaned[..(MaxSheetNameLength - tail.Length)]
                : cleaned;
            candidate = keep + tail;
        }

        return candidate;
    }
}
