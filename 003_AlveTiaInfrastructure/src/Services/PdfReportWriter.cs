/*
 * Turns a ReportDocument into PDF bytes with QuestPDF. Render declares one landscape A4 page
 * layout whose header, content and footer are each filled by a static compose method, then
 * generates the bytes. The content stacks three things in order: an optional summary box, a row of
 * metric cards, and one section for each table that has columns. In the tables the first column is
 * wider and left-aligned, and the other columns are right-aligned through the Alignment extension.
 * The static constructor sets the QuestPDF license before any document is generated.
 */
using System;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;

namespace AlveTia.Infrastructure.Services;

/// <summary>
/// Renders <see cref="ReportDocument"/> instances to PDF using native QuestPDF API.
/// </summary>
public sealed class PdfReportWriter : IPdfReportWriter
{
    private const string HeadingColor = "#1F1F1F";
    private const string MutedColor = "#6B6B6B";
    private const string RuleColor = "#D8D8D8";
    private const string HeaderFill = "#F1F1F1";

    public string FileExtension => ".pdf";
    public string ContentType => "application/pdf";

    /// <summary>
    /// A static constructor runs once, before the type is first used, so the license is always set
    /// before Render reaches GeneratePdf.
    /// </summary>
    static PdfReportWriter()
    {
        QuestPDF.Settings.License = LicenseType.Community;
    }

    public byte[] Render(ReportDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        var pdf = Document.Create(container =>
        {
            // QuestPDF splits long content across as many pages as it needs, and the header and
            // footer defined here repeat on each of those pages.
            container.Page(page =>
            {
                page.Size(PageSizes.A4.Landscape());
                page.Margin(28);
                page.DefaultTextStyle(style => style.FontSize(9).FontColor(HeadingColor));

                page.Header().Element(header => ComposeHeader(header, document));
                page.Content().Element(content => ComposeContent(content, document));
                page.Footer().Element(footer => ComposeFooter(footer, document));
            });
        });

        // All layout and rendering happens here, and the result is held in memory as a single byte
        // array.
        return pdf.GeneratePdf();
    }

    private static void ComposeHeader(IContainer container, ReportDocument document)
    {
        container.PaddingBottom(10).Column(column =>
        {
            column.Item().Text(document.Title).FontSize(18).SemiBold();
            column.Item().PaddingTop(2).Text(text =>
            {
                text.Span("Generated ").FontSize(8).FontColor(MutedColor);
                // Invariant culture keeps the digits and separators of the timestamp the same
                // whatever the thread culture is.
                text.Span(document.GeneratedAtUtc.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)).FontSize(8).FontColor(MutedColor);
                text.Span(" UTC  ·  Period ").FontSize(8).FontColor(MutedColor);
                text.Span($"{document.StartUtc:yyyy-MM-dd} to {document.EndUtc:yyyy-MM-dd}").FontSize(8).FontColor(MutedColor);
            });
            column.Item().PaddingTop(8).LineHorizontal(1).LineColor(RuleColor);
        });
    }

    private static void ComposeContent(IContainer container, ReportDocument document)
    {
        container.PaddingVertical(8).Column(column =>
        {
            column.Spacing(14);

            // The box is skipped when the summary is null, empty or only whitespace.
            if (!string.IsNullOrWhiteSpace(document.SummaryText))
            {
                column.Item()
                    .Background("#F7F7F7")
                    .Border(1).BorderColor(RuleColor)
                    .Padding(10)
                    .Text(document.SummaryText)
                    .FontSize(9);
            }

            if (document.Metrics.Count > 0)
            {
                column.Item().Element(metrics => ComposeMetrics(metrics, document));
            }

            // A table with no columns is dropped entirely, heading included, while a table that
            // has columns but no rows still gets its heading and a short note.
            foreach (var table in document.Tables.Where(t => t.Columns.Count > 0))
            {
                column.Item().Element(section => ComposeTable(section, table));
            }
        });
    }

    private static void ComposeMetrics(IContainer container, ReportDocument document)
    {
        container.Row(row =>
        {
            row.Spacing(8);
            // Each card is a RelativeItem of equal weight, so with four metrics each card takes a
            // quarter of the row width, less the 8-point gaps.
            foreach (var metric in document.Metrics)
            {
                row.RelativeItem().Border(1).BorderColor(RuleColor).Padding(8).Column(cell =>
                {
                    cell.Item().Text(metric.Label.ToUpperInvariant()).FontSize(7).FontColor(MutedColor);
                    cell.Item().PaddingTop(3).Text(metric.Value).FontSize(13).SemiBold();
                });
            }
        });
    }

    private static void ComposeTable(IContainer container, ReportTable table)
    {
        container.Column(column =>
        {
            column.Item().PaddingBottom(4).Text(FormatTableName(table.Name)).FontSize(11).SemiBold();

            if (table.Rows.Count == 0)
            {
                column.Item().Text("No rows.").FontSize(8).FontColor(MutedColor);
                return;
            }

            column.Item().Table(grid =>
            {
                grid.ColumnsDefinition(definition =>
                {
                    // The first column gets a weight of 2.4 and every other column a weight of 1,
                    // so with three columns the total weight is 4.4 and the first column gets
                    // about 55% of the width.
                    definition.RelativeColumn(2.4f);
                    for (var index = 1; index < table.Columns.Count; index += 1)
                    {
                        definition.RelativeColumn(1);
                    }
                });

                // A header declared this way repeats at the top of each page when the table breaks
                // across pages.
                grid.Header(header =>
                {
                    for (var index = 0; index < table.Columns.Count; index += 1)
                    {
                        header.Cell()
                            .Background(HeaderFill)
                            .BorderBottom(1).BorderColor(RuleColor)
                            .PaddingVertical(4).PaddingHorizontal(4)
                            .Alignment(isLabelColumn: index == 0)
                            .Text(table.Columns[index])
                            .FontSize(8)
                            .SemiBold();
                    }
                });

                foreach (var row in table.Rows)
                {
                    // The loop counts columns rather than row values. A short row is padded with
                    // empty cells and any values beyond the column count are dropped, so every row
                    // fills exactly one grid line.
                    for (var index = 0; index < table.Columns.Count; index += 1)
                    {
                        var cell = index < row.Count ? row[index] : string.Empty;
                        grid.Cell()
                            .BorderBottom(1).BorderColor("#EDEDED")
                            .PaddingVertical(3).PaddingHorizontal(4)
                            .Alignment(isLabelColumn: index == 0)
                            .Text(cell)
                            .FontSize(8);
                    }
                }
            });
        });
    }

    private static void ComposeFooter(IContainer container, ReportDocument document)
    {
        container.PaddingTop(8).Row(row =>
        {
            row.RelativeItem().Text(document.Source).FontSize(7).FontColor(MutedColor);
            row.RelativeItem().AlignRight().Text(text =>
            {
                text.DefaultTextStyle(style => style.FontSize(7).FontColor(MutedColor));
                // QuestPDF fills in both numbers when it generates the PDF, which gives text such
                // as "2 / 5".
                text.CurrentPageNumber();
                text.Span(" / ");
                text.TotalPages();
            });
        });
    }

    /// <summary>
    /// Underscores become spaces, the text is trimmed and only the first character is uppercased,
    /// so "daily_totals" becomes "Daily totals". A null name, a blank name or one made only of
    /// underscores becomes "Table".
    /// </summary>
    internal static string FormatTableName(string name)
    {
        var clean = (name ?? string.Empty).Replace('_', ' ').Trim();
        if (clean.Length == 0)
            return "Table";

        return char.ToUpperInvariant(clean[0]) + clean[1..];
    }
}

/// <summary>
/// Puts left or right alignment inside the fluent QuestPDF chain, so each table cell takes its
/// alignment from its column index.
/// </summary>
internal static class PdfAlignmentExtensions
{
    public static IContainer Alignment(this IContainer container, bool isLabelColumn)
    {
        // Label column is left-aligned, data columns right-aligned (numbers).
        return isLabelColumn ? container.AlignLeft() : container.AlignRight();
    }
}
