using System.Globalization;
using System.Net;
using System.Text;
using AlveTia.Core.Models;

namespace AlveTia.Infrastructure.Services;

/// <summary>
/// Renders a report as the HTML body of its e-mail: title and period, summary, metric tiles in
/// their accent colors, then each table. Every text is HTML-encoded.
/// </summary>
public static class ReportHtml
{
    public static string Render(ReportDocument document)
    {
        var html = new StringBuilder();
        html.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>")
            .Append(Encode(document.Title))
            .Append("</title></head><body style=\"font-family:Segoe UI,Arial,sans-serif;background:#1E1E1E;color:#EEEEEE;\">");
        html.Append("<h1>").Append(Encode(document.Title)).Append("</h1>");
        html.Append("<p>")
            .Append(Encode(string.Create(CultureInfo.InvariantCulture, $"{document.StartUtc:yyyy-MM-dd} to {document.EndUtc:yyyy-MM-dd} · generated {document.GeneratedAtUtc:yyyy-MM-dd HH:mm} UTC")))
            .Append("</p>");

        if (!string.IsNullOrWhiteSpace(document.SummaryText))
        {
            html.Append("<p>").Append(Encode(document.SummaryText)).Append("</p>");
        }

        foreach (var metric in document.Metrics)
        {
            html.Append("<div style=\"display:inline-block;margin:4px;padding:8px;border-left:4px solid ")
                .Append(Encode(metric.AccentColor))
                .Append(";\"><div>").Append(Encode(metric.Label)).Append("</div><strong>")
                .Append(Encode(metric.Value)).Append("</strong></div>");
        }

        foreach (var table in document.Tables.Where(table => table.Columns.Count > 0))
        {
            html.Append("<h2>").Append(Encode(table.Name)).Append("</h2><table border=\"1\" cellpadding=\"4\" style=\"border-collapse:collapse;\"><tr>");
            foreach (var column in table.Columns)
            {
                html.Append("<th>").Append(Encode(column)).Append("</th>");
            }

            html.Append("</tr>");
            foreach (var row in table.Rows)
            {
                html.Append("<tr>");
                foreach (var cell in row)
                {
                    html.Append("<td>").Append(Encode(cell)).Append("</td>");
                }

                html.Append("</tr>");
            }

            html.Append("</table>");
        }

        return html.Append("</body></html>").ToString();
    }

    private static string Encode(string? text) => WebUtility.HtmlEncode(text ?? string.Empty);
}
